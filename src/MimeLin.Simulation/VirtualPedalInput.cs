using MimeLin.Core;

namespace MimeLin.Simulation
{
    /// <summary>
    /// The helper pedals applied on the way to the controller: a raw-bypassing
    /// release ramp on throttle and on brake, frame rate exposed — never a mutation of the
    /// consuming stage's settled constructor fields.
    ///
    /// The transforms compose with every downstream seam, are recorded exactly because their
    /// inputs are, enter every replay caveat, and surface on the observer.
    /// </summary>
    public static class VirtualPedalInput
    {
        /// <summary>
        /// The throttle channel alone: the throttle is resolved through the pedal ramp and
        /// the other channels pass through.
        /// </summary>
        public static CarInput Apply(
            in CarInput input, in VirtualPedal.Settings settings,
            ref VirtualPedal.State pedal, float deltaTime)
        {
            // Each channel needs its own State. Sharing one between Apply and ApplyBrake would run
            // throttle and brake through a single ramp.
            float throttle = VirtualPedal.Resolve(input.Throttle, settings, ref pedal, deltaTime);
            // Only the throttle is replaced. The argument order is steer, throttle, brake,
            // handbrake.
            return new CarInput(input.Steer, throttle, input.Brake, input.Handbrake);
        }

        /// <summary>
        /// The brake through a brake pedal's own channel (two channels).
        /// </summary>
        public static CarInput ApplyBrake(
            in CarInput input, in VirtualPedal.Settings settings,
            ref VirtualPedal.State pedal, float deltaTime)
        {
            // Only the brake is replaced; steer, throttle and handbrake pass through as given.
            float brake = VirtualPedal.Resolve(input.Brake, settings, ref pedal, deltaTime);
            return new CarInput(input.Steer, input.Throttle, brake, input.Handbrake);
        }
    }
}
