using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Tire;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Resolves the driven wheels' slip against the vehicle's grip and runs the assist
    /// against it, per body, per tick. Reads the body state and its definition;
    /// holds its own per-body controller state (the one legitimate channel-internal state).
    /// </summary>
    public static class TractionControlInput
    {
        /// <summary>
        /// Leaves the input untouched without a definition, with traction control off, or
        /// while the handbrake is held.
        /// </summary>
        public static CarInput Apply(
            in CarInput input,
            in CarState state,
            VehicleDefinition definition,
            TractionControlLevel level,
            ref TractionControl.State controller,
            float deltaTime)
        {
            // No definition, or traction control off, leaves the input as given with the
            // controller state untouched.
            if (definition == null || level == TractionControlLevel.Off)
            {
                return input;
            }

            // The handbrake owns the rear tyres mid-manoeuvre: the throttle
            // passes through untouched.
            if (input.Handbrake > 0.0f)
            {
                // The controller state is not stepped while the handbrake is held.
                return input;
            }

            // Velocity is split onto the body's own axes so that slip is measured along and across
            // the car.
            Vector3 forward = state.Rotation * Vector3.forward;
            Vector3 lateral = state.Rotation * Vector3.right;
            float forwardSpeed = Vector3.Dot(state.LinearVelocity, forward);
            float lateralSpeed = Vector3.Dot(state.LinearVelocity, lateral);

            // The worst — greatest — slip across the axle the drivetrain actually pushes
            // through, since that is the one with anything to clamp.
            bool drivenFront = definition.Drivetrain == Drivetrain.FrontWheelDrive;
            // Starting at zero means the reported slip is never negative.
            float slipRatio = 0.0f;
            // Four wheels indexed by WheelId 0..3 are assumed, and WheelAngularVelocity must hold
            // at least four entries.
            for (int wheel = 0; wheel < 4; wheel++)
            {
                WheelId id = (WheelId)wheel;
                // Any drivetrain other than FrontWheelDrive reads the rear wheels only.
                if (WheelIds.IsFront(id) != drivenFront)
                {
                    continue;
                }

                float surface = SlipCalculator.SurfaceSpeed(
                    state.WheelAngularVelocity[wheel], definition.RadiusFor(id));
                slipRatio = Mathf.Max(slipRatio, SlipCalculator.SlipRatio(
                    surface, forwardSpeed, definition.LowSpeedReference));
            }

            // Drift is an angle between the two body axes: the arctangent
            // of the lateral speed over the forward speed.
            float bodySlipDegrees = Mathf.Abs(forwardSpeed) < 2.0f
                ? 0.0f
                : Mathf.Atan2(lateralSpeed, Mathf.Abs(forwardSpeed)) * Mathf.Rad2Deg;

            // The drive force's own reach, so the controller clamps nothing the wheels still
            // need.
            return new CarInput(
                steer: input.Steer,
                throttle: TractionControl.Resolve(
                    input.Throttle, slipRatio, bodySlipDegrees,
                    level, ref controller, deltaTime, AllowanceFloor(state, definition)),
                brake: input.Brake,
                handbrake: input.Handbrake);
        }

        /// <summary>
        /// Throttle's own reach in drive units, so the allowance never clamps below what the
        /// wheels still need: the drive force at unit throttle in the current
        /// gear against half the car's grip load.
        /// </summary>
        public static float AllowanceFloor(in CarState state, VehicleDefinition definition)
        {
            // Without gear data the floor falls back to a fixed 0.25.
            if (definition == null || definition.GearRatios == null || definition.GearRatios.Length == 0)
            {
                return 0.25f;
            }

            // The gear reads as a 0-based index, clamped so that values below the first gear or
            // past the last one use the nearest ratio.
            int gearIndex = Mathf.Clamp((int)state.CurrentGear, 0, definition.GearRatios.Length - 1);
            float drivenRadius = definition.DrivenWheelRadius;
            // Written as !(r > 0), this also rejects NaN, not just zero and negatives.
            if (!(drivenRadius > 0.0f))
            {
                return 0.25f;
            }

            // For example, 300 Nm × ratio 3 × final drive 4 × efficiency 0.8 ÷ 0.3 m gives 9600 N
            // at full throttle.
            float driveAtUnitThrottle = definition.PeakEngineTorque
                * definition.GearRatios[gearIndex] * definition.FinalDriveRatio
                * definition.DrivetrainEfficiency / drivenRadius;
            // For example, friction 1.0 × 1200 kg × 9.81 × 0.5 gives 5886 N: half the car's weight
            // as grip.
            float drivenLoad = definition.FrictionCoefficient * definition.Mass
                * 9.81f * 0.5f;
            return TractionControl.AllowanceFloor(driveAtUnitThrottle, drivenLoad);
        }
    }
}
