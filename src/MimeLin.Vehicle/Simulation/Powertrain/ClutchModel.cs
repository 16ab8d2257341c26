using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Powertrain
{
    /// <summary>Pure centrifugal-clutch coupling policy.</summary>
    public static class ClutchModel
    {
        public const float ReengagementPressure = 0.33f;
        public const float GrabSeconds = 0.2f;
        public const float ReleaseSeconds = 0.05f;

        /// <summary>The declutching centrifugal clutch holds roughly 1.4x the engine's peak torque.</summary>
        public const float CapacityFactor = 1.4f;

        /// <summary>Gap over which an engaged clutch ramps from rigid coupling to transmitting its full torque.</summary>
        public const float FullSlipRpm = 1500f;

        /// <returns>Engaged fraction; absent the declutching centrifugal it is always engaged.</returns>
        public static float Coupling(
            float handbrakePressure,
            Config.Drivetrain drivetrain,
            float reengagementPressure = ReengagementPressure)
        {
            // Drivetrains whose handbrake does not declutch are always fully coupled.
            if (!DrivetrainModel.HandbrakeDeclutches(drivetrain))
            {
                return 1f;
            }

            // A non-finite pressure counts as released.
            float pressure = MathUtility.IsFinite(handbrakePressure) ? Mathf.Clamp01(handbrakePressure) : 0f;
            if (!MathUtility.IsFinite(reengagementPressure) || reengagementPressure <= 0f)
            {
                // With no usable threshold, any pressure at all declutches fully.
                return pressure > 0f ? 0f : 1f;
            }

            // Coupling falls linearly with pressure. With 0.33, a pressure of 0.165 gives 0.5, and
            // 0.33 or more gives 0.
            return pressure >= reengagementPressure ? 0f : 1f - pressure / reengagementPressure;
        }

        /// <returns>The engine speed, blended from the wheel-driven speed towards the throttle-demanded speed as the clutch separates.</returns>
        public static float EngineRpm(
            float kinematicRpm,
            float coupling,
            float throttle,
            float idleRpm,
            float redlineRpm)
        {
            float engaged = Mathf.Clamp01(coupling);
            if (engaged >= 1f || !MathUtility.IsFinite(kinematicRpm))
            {
                // A fully engaged clutch, or a non-finite kinematic speed, passes the kinematic
                // speed through unchanged.
                return kinematicRpm;
            }

            // Free-spinning engines sit between idle and the throttle-demanded speed, and never drop below what the wheels drag them to.
            float demanded = Mathf.Lerp(idleRpm, redlineRpm, Mathf.Clamp01(throttle));
            // For example, idle 1000, redline 7000 and throttle 0.5 demand 4000. With kinematic
            // 2000 and coupling 0.25, this gives Lerp(2000, 4000, 0.75) = 3500.
            return Mathf.Lerp(kinematicRpm, Mathf.Max(kinematicRpm, demanded), 1f - engaged);
        }

        /// <returns>The free engine speed moved towards the kinematic speed by as much as the clutch's torque capacity allows this step.</returns>
        public static float Synchronise(
            float freeRpm,
            float kinematicRpm,
            float clampLevel,
            Config.VehicleDefinition definition,
            float deltaSeconds)
        {
            float engaged = Mathf.Clamp01(clampLevel);
            if (engaged <= 0f)
            {
                return freeRpm;
            }

            if (engaged >= 1f)
            {
                return kinematicRpm;
            }

            // Without usable inertia or a time step, the two speeds are simply blended by
            // engagement.
            if (definition == null || definition.EngineInertia <= 0f || deltaSeconds <= 0f)
            {
                return Mathf.Lerp(freeRpm, kinematicRpm, engaged);
            }

            // The clutch's holding torque bounds how far the engine speed can be pulled this step.
            float capacity = engaged * CapacityFactor * definition.PeakEngineTorque
                / definition.EngineInertia * deltaSeconds / FlywheelModel.RadiansPerSecondPerRpm;
            // The capacity is in rpm: torque over inertia gives rad/s², times the step gives
            // rad/s, divided by rad/s per rpm gives rpm. MoveTowards never overshoots the
            // kinematic speed.
            return Mathf.MoveTowards(freeRpm, kinematicRpm, capacity);
        }

        /// <returns>The clutch's torque reaction in N·m; zero when fully declutched.</returns>
        public static float TransmittedTorque(
            float freeRpm,
            float kinematicRpm,
            float clampLevel,
            Config.VehicleDefinition definition,
            float deltaSeconds)
        {
            float engaged = Mathf.Clamp01(clampLevel);
            if (engaged <= 0f || definition == null || deltaSeconds <= 0f || definition.EngineInertia <= 0f
                || !MathUtility.IsFinite(freeRpm) || !MathUtility.IsFinite(kinematicRpm))
            {
                return 0f;
            }

            float slipSigned = freeRpm - kinematicRpm;
            // Only an engine turning faster than the wheels passes torque. Zero or negative slip
            // returns zero.
            if (slipSigned <= 0f)
            {
                return 0f;
            }

            // The centrifugal's own holding torque bounds what it passes, even where Synchronise already stopped the engine.
            float capacity = engaged * CapacityFactor * Mathf.Max(0f, definition.PeakEngineTorque);

            // Torque needed to bring the crankshaft down to the kinematic speed within this step.
            float synchroniseLimit = definition.EngineInertia * slipSigned * FlywheelModel.RadiansPerSecondPerRpm / deltaSeconds;
            // The torque never exceeds what would close the slip within this step, so the
            // crankshaft is not driven past the kinematic speed.
            return Mathf.Min(capacity, synchroniseLimit);
        }

        /// <returns>The drag the centrifugal holds in reserve at its current engagement, distinct from what it transmits at the present slip.</returns>
        public static float SlipTorque(
            float freeEngineRpm,
            float kinematicRpm,
            float coupling,
            float peakEngineTorque)
        {
            float engagement = Mathf.Clamp01(coupling);
            if (engagement <= 0f || !MathUtility.IsFinite(freeEngineRpm) || !MathUtility.IsFinite(kinematicRpm))
            {
                return 0f;
            }

            float slip = freeEngineRpm - kinematicRpm;
            if (slip <= 0f)
            {
                return 0f;
            }

            float peak = Mathf.Max(0f, peakEngineTorque) * CapacityFactor * engagement;
            // Drag ramps linearly to full at 1500 rpm of slip. For example, peak torque 300 at
            // full engagement gives 420, and 750 rpm of slip gives 210.
            return Mathf.Clamp01(slip / FullSlipRpm) * peak;
        }
    }
}
