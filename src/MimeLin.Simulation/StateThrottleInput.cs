using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Tire;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Owns one body's state-indexed throttle control loop across Physics ticks:
    /// observe-then-store lagged observables, intent with
    /// release-only smoothing, mode weights, the filtered-error loop, and drift-mode demand
    /// raises. Stores the <see cref="ThrottleDecision"/> for the telemetry presentation
    /// reader, which never recomputes it.
    ///
    /// When the model is <see cref="DriveStateModel.Off"/>, <see cref="ResolveIntent"/>
    /// publishes the gripping singleton weights (so the exposed state is the byte-for-byte
    /// pre-slice truth) and <see cref="Apply"/> returns its input untouched.
    /// </summary>
    public static class StateThrottleInput
    {
        /// <summary>Everything the per-body state threads across Physics ticks.</summary>
        public struct State
        {
            /// <summary>Current-intent feature state (release-only rate limiting).</summary>
            public DriveIntent.State Intent;
            /// <summary>Error window + integral - owned, persists.</summary>
            public StateThrottleController.State Controller;
            /// <summary>Previous-tick body slip, degrees (finite-difference source).</summary>
            public float PreviousBodySlipDegrees;
            /// <summary>Previous-tick raw steering (finite-difference source).</summary>
            public float PreviousSteer;
            /// <summary>Previous-tick raw throttle (finite-difference source).</summary>
            public float PreviousThrottle;
            /// <summary>False until the first observation so the finite differences read zero.</summary>
            public bool Started;
            /// <summary>Resolved weights published by <see cref="ResolveIntent"/> for presentation.</summary>
            public DriveStateWeights Weights;
            /// <summary>Decision published by <see cref="Apply"/> for presentation readers.</summary>
            public ThrottleDecision Decision;
            /// <summary>The composite state-observable bus the weights were resolved from.</summary>
            public DriveObservables Raw;
        }

        /// <summary>
        /// Reads the lagged body observables and resolves the mode weights — observe then store,
        /// then current-intent release-only rate limiting. Disabled: publishes
        /// the gripping singletons without advancing any state.
        /// </summary>
        public static DriveStateWeights ResolveIntent(
            in CarInput rawInput,
            in CarState carState,
            VehicleDefinition definition,
            DriveStateModel model,
            ref State state,
            float deltaTime)
        {
            // The disabled path writes only Weights. Raw, Intent and the previous-tick values keep
            // whatever the last enabled tick stored.
            if (definition == null || model == DriveStateModel.Off)
            {
                state.Weights = DriveStateWeights.Gripping;
                return state.Weights;
            }

            // Observe runs first so Resolve reads this tick's bus. Raw is kept in state because
            // Apply reads it later in the same tick.
            state.Raw = Observe(rawInput, carState, definition, ref state, deltaTime);
            state.Weights = DriveIntent.Resolve(ref state.Raw, model, ref state.Intent, deltaTime);
            return state.Weights;
        }

        /// <summary>
        /// Runs the control loop after steering has resolved this tick (the replay step is
        /// earlier). Disabled model: returns the input untouched — byte-for-byte the pre-slice
        /// throttle, no allocation.
        /// </summary>
        public static CarInput Apply(
            in CarInput resolvedInput,
            VehicleDefinition definition,
            DriveStateModel model,
            in StateThrottleController.Settings settings,
            ref State state,
            float deltaTime)
        {
            // Apply reads state.Raw and state.Weights as ResolveIntent left them. ResolveIntent
            // must run earlier in the same tick, or the loop acts on the previous tick's values.
            if (definition == null || model == DriveStateModel.Off)
            {
                return resolvedInput;
            }

            // Decision is published only when the model is on. The disabled path leaves the last
            // published decision in place.
            state.Decision = StateThrottleController.Resolve(
                resolvedInput.Throttle, ref state.Raw, ref state.Weights, settings,
                ref state.Controller, deltaTime);

            // Only throttle is replaced. Steer, brake and handbrake pass through unchanged.
            return new CarInput(resolvedInput.Steer, state.Decision.ResolvedThrottle,
                resolvedInput.Brake, resolvedInput.Handbrake);
        }

        /// <summary>
        /// Publishes this tick's raw body observables into <see cref="DriveObservables"/> — the
        /// every-frame observe-then-store half of the control loop (the lag is architectural:
        /// the read is last tick's / just-updated current). Pure but for the <see cref="State"/>.
        /// </summary>
        public static DriveObservables Observe(
            in CarInput input, in CarState carState, VehicleDefinition definition,
            ref State state, float deltaTime)
        {
            Vector3 forward = carState.Rotation * Vector3.forward;
            Vector3 lateral = carState.Rotation * Vector3.right;
            float forwardSpeed = Vector3.Dot(carState.LinearVelocity, forward);
            float lateralSpeed = Vector3.Dot(carState.LinearVelocity, lateral);
            // Below 2 m/s forward the slip angle is forced to 0, because atan2 over a tiny forward
            // speed swings wildly. Abs keeps the angle within ±90° when reversing. Example: 5 m/s
            // forward with 5 m/s lateral gives 45°.
            float bodySlip = Mathf.Abs(forwardSpeed) < 2.0f
                ? 0.0f
                : Mathf.Atan2(lateralSpeed, Mathf.Abs(forwardSpeed)) * Mathf.Rad2Deg;

            // Only the driven axle counts. A wheel is skipped when its front or rear position
            // differs from the driven axle.
            bool drivenFront = definition.Drivetrain == Drivetrain.FrontWheelDrive;
            float slipRatio = 0.0f;
            for (int wheel = 0; wheel < 4; wheel++)
            {
                if (WheelIds.IsFront((WheelId)wheel) != drivenFront)
                {
                    continue;
                }

                float surface = SlipCalculator.SurfaceSpeed(
                    carState.WheelAngularVelocity[wheel], definition.RadiusFor((WheelId)wheel));
                // Takes the largest ratio across the driven wheels. Because it starts from 0, a
                // value never reads below zero.
                slipRatio = Mathf.Max(slipRatio,
                    SlipCalculator.SlipRatio(surface, forwardSpeed, definition.LowSpeedReference));
            }

            float bodySlipRate = 0.0f;
            float steeringRate = 0.0f;
            float throttleRate = 0.0f;
            // Rates stay zero on the first observation and whenever deltaTime is not positive.
            // Example: steer going from 0.2 to 0.5 over 1/60 s gives a rate of 18 per second.
            if (state.Started && deltaTime > 0.0f)
            {
                bodySlipRate = (bodySlip - state.PreviousBodySlipDegrees) / deltaTime;
                steeringRate = (input.Steer - state.PreviousSteer) / deltaTime;
                throttleRate = (input.Throttle - state.PreviousThrottle) / deltaTime;
            }

            // Previous values are stored even when the rates were skipped, so the next tick
            // differences against this one.
            state.PreviousBodySlipDegrees = bodySlip;
            state.PreviousSteer = input.Steer;
            state.PreviousThrottle = input.Throttle;
            state.Started = true;

            // Friction times 9.81 is the grip-limited acceleration in m/s². A μ of 1.2 gives
            // 11.772. This uses a fixed 9.81, not the context's gravity.
            return new DriveObservables(
                input.Steer, steeringRate, input.Throttle, input.Handbrake,
                forwardSpeed, bodySlip, bodySlipRate, slipRatio,
                carState.YawRateDegreesPerSecond,
                definition.FrictionCoefficient * 9.81f, throttleRate);
        }
    }
}
