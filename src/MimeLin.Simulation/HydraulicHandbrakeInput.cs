using MimeLin.Core;
using MimeLin.Vehicle.Config;

namespace MimeLin.Simulation
{
    /// <summary>
    /// The vehicle-side resolution step. Between the binding destination (held
    /// amount from any device) and the vehicle's <c>CarInput.Handbrake</c> — never in
    /// the binding vocabulary, so no rebinding flow gains a hydraulic-ramp row.
    ///
    /// One state-owner, two consumers: this runs once in
    /// <c>VehicleController.Simulate</c>, so the observer telemetry row reads the finished
    /// circuit position <c>AfterActuation</c> reports and can never disagree with the
    /// force's own lowered angle.
    /// </summary>
    public static class HydraulicHandbrakeInput
    {
        /// <summary>
        /// Returns <paramref name="input"/> when <paramref name="definition"/> is null
        /// (harnesses that build inputs without a configured car — the parking-brake
        /// instant's discipline); otherwise the resolved amount replaces the held amount.
        /// </summary>
        /// <param name="input">The body's plan input this Physics tick (steer and throttle pass through untouched).</param>
        /// <param name="definition">The car being driven.</param>
        /// <param name="circuit">The per-car circuit position this resolution advances.</param>
        /// <param name="deltaTime">The Physics tick delta-time.</param>
        public static CarInput Apply(
            in CarInput input, VehicleDefinition definition,
            ref HydraulicHandbrake.State circuit, float deltaTime)
        {
            // With no definition, the handbrake amount passes through as held and the circuit
            // state is left untouched.
            if (definition == null)
            {
                return input;
            }

            // Both rates are per second — the mechanical handbrake's definition-configured
            // engagement rate, a device constant:
            // - The authored rates are the flow's restriction (steady overshoot, the
            //   shadow's discipline); the snap's are its ramp, set where the snap is
            //   turned on (`DriverAidFlags.HydraulicRamp`).
            // - The release rate has no convention: its magnitude (7.5/s) is the
            //   response the release observer plotted and re-based against the
            //   held-amount lag — still above this authored engagement rate, so a
            //   released lever is shed faster than it is taken, the lever lifting off
            //   its stop.
            float apply = MimeLin.Core.DriverAidFlags.HydraulicRamp.Value > 0f
                ? MimeLin.Core.DriverAidFlags.HydraulicRamp.Value
                : definition.HandbrakeApplyPerSecond;
            float release = MimeLin.Core.DriverAidFlags.HydraulicRamp.Value > 0f
                ? HydraulicHandbrake.HypothesisReleasePerSecond
                : definition.HandbrakeReleasePerSecond;
            // Resolve advances the circuit through the ref argument, so each extra call in the
            // same tick moves it further.
            float resolved = HydraulicHandbrake.Resolve(
                input.Handbrake, apply, release, ref circuit, deltaTime);
            // Only the handbrake amount is replaced. Steer, throttle and brake are copied through
            // unchanged.
            return new CarInput(input.Steer, input.Throttle, input.Brake, resolved);
        }
    }
}
