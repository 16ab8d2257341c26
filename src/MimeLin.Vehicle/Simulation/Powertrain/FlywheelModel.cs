using MimeLin.Vehicle.Config;

namespace MimeLin.Vehicle.Simulation.Powertrain
{
    /// <summary>
    /// Speed of the engine's own flywheel, integrated independently of the wheels
    /// from combustion torque, internal friction and the clutch load.
    /// </summary>
    public static class FlywheelModel
    {
        /// <summary>
        /// Viscous internal friction on the crank, charged in proportion to its
        /// angular speed.
        /// </summary>
        public const float InternalFrictionNewtonMetresPerRadianPerSecond = 0.30f;

        /// <summary>2π / 60, kept with the model rather than re-deriving it beside every use.</summary>
        public const float RadiansPerSecondPerRpm = 0.10471976f;

        /// <summary>
        /// Returns crank rpm after one step. The net torque is throttle-scaled combustion minus
        /// viscous friction minus clutch load, divided by engine inertia and integrated over the
        /// step.
        /// </summary>
        public static float Advance(
            float rpm,
            float throttle,
            float clutchTorque,
            VehicleDefinition definition,
            float deltaSeconds)
        {
            // A missing definition, non-positive step or non-positive inertia leaves rpm
            // unchanged. Zero inertia would otherwise divide by zero.
            if (definition == null || deltaSeconds <= 0.0f || definition.EngineInertia <= 0.0f)
            {
                return rpm;
            }

            float limited = UnityEngine.Mathf.Max(rpm, definition.IdleRpm);
            float angular = limited * RadiansPerSecondPerRpm;

            float combustion = UnityEngine.Mathf.Clamp01(throttle)
                               * EngineModel.Torque(
                                     limited,
                                     definition.PeakEngineTorque,
                                     definition.IdleRpm,
                                     definition.PeakTorqueRpm,
                                     definition.RedlineRpm,
                                     induction: definition.Induction);

            float friction = InternalFrictionNewtonMetresPerRadianPerSecond * angular;
            float net = combustion - friction - clutchTorque;

            angular += net / definition.EngineInertia * deltaSeconds;

            // The result stays between idle and 1.05 × redline. For redline 7000 that cap is 7350
            // rpm, above the 7200 rpm where the rev limiter has already removed all torque.
            return UnityEngine.Mathf.Clamp(
                angular / RadiansPerSecondPerRpm,
                definition.IdleRpm,
                definition.RedlineRpm * 1.05f);
        }
    }
}
