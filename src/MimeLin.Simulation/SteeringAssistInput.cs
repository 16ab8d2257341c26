using MimeLin.Core;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Resolves driver steering through the steering assist before the tyre and channel
    /// observers read it. The assist reads the body's motion and the
    /// car's geometry and grip from <see cref="VehicleDefinition"/>; without a definition
    /// the raw input passes through.
    /// </summary>
    public static class SteeringAssistInput
    {
        /// <summary>
        /// A single pass with a fresh assist state and a zero delta-time.
        /// </summary>
        public static CarInput Apply(
            in CarInput input,
            in CarState state,
            VehicleDefinition definition,
            in SteeringAssist.Settings settings)
        {
            // A fresh state with zero delta-time means nothing carries between calls. Any
            // rate-based behaviour in the assist sees no elapsed time.
            var assistState = default(SteeringAssist.State);
            return Apply(in input, in state, definition, in settings, ref assistState, 0.0f);
        }

        public static CarInput Apply(
            in CarInput input,
            in CarState state,
            VehicleDefinition definition,
            in SteeringAssist.Settings settings,
            ref SteeringAssist.State assistState,
            float deltaTime)
        {
            // Without a definition the input returns unchanged, and assistState is not touched.
            if (definition == null)
            {
                return input;
            }

            // The assist reads the body's forward and lateral speed and yaw rate, with the
            // car's wheelbase, steering lock and grip limits.
            Vector3 forward = state.Rotation * Vector3.forward;
            Vector3 right = state.Rotation * Vector3.right;
            // Yaw rate is taken directly from AngularVelocity.y. The last argument is μ ×
            // StaticCornerLoad / CorneringStiffness, turned into degrees. Example: 1.0 × 4000 /
            // 80000 = 0.05, which is about 2.86°.
            var motion = new SteeringAssist.CarMotion(
                Vector3.Dot(state.LinearVelocity, forward),
                Vector3.Dot(state.LinearVelocity, right),
                state.AngularVelocity.y,
                definition.Wheelbase,
                definition.MaximumSteeringAngleDegrees,
                definition.FrictionCoefficient * 9.81f,
                MathUtility.SafeDivide(
                    definition.FrictionCoefficient * definition.StaticCornerLoad,
                    definition.CorneringStiffness, 0.0f) * Mathf.Rad2Deg);
            // Only steering is resolved. Throttle, brake and handbrake pass through unchanged.
            return new CarInput(
                SteeringAssist.Resolve(input.Steer, ref motion, settings, ref assistState,
                    deltaTime),
                input.Throttle,
                input.Brake,
                input.Handbrake);
        }
    }
}
