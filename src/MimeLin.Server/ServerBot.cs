using MimeLin.Core;
using MimeLin.Simulation;
using UnityEngine;

namespace MimeLin.Server
{
    // A scripted driver with no human behind it.
    //
    // Its input is a pure function of match time and its own slot, so two
    // servers given the same slot and the same clock produce the same input.
    // It weaves left and right rather than holding a steady turn.
    public sealed class ServerBot
    {
        // One full weave per period; period, phase and amplitude depend on the slot.
        private readonly float _steerPeriod;
        /// <summary>
        /// Period grows with the slot, so no two slots share a weave rate; slot 0 weaves once every
        /// 4 seconds and slot 1 once every 4.7.
        /// </summary>
        private readonly float _phase;
        private readonly float _steerAmplitude;

        public ServerBot(int slot)
        {
            Slot = slot;
            // Spread the drivers out so a two-car room does not drive in
            // lock-step; the period varies per slot for the same reason.
            _steerPeriod = 4 + slot * 0.7f;
            _phase = slot * 0.9f;
            // The amplitude cycles through three values by slot: 0.45, 0.63 and 0.81, so slot 3
            // steers as hard as slot 0.
            _steerAmplitude = 0.45f + (slot % 3) * 0.18f;
        }

        public int Slot { get; }

        public CarInput Sample(double matchSeconds)
        {
            float t = (float)matchSeconds;
            // For slot 0 the steer peaks at +0.45 one second in and is back at zero two seconds
            // in.
            float steer = Mathf.Sin((t + _phase) / _steerPeriod * Mathf.PI * 2) * _steerAmplitude;

            // For a short moment every seven seconds the throttle drops and
            // the third input is pressed instead.
            bool brakePulse = Mathf.Repeat(t + _phase, 7) < 0.4f;
            // The pulse covers 0.4 s of every 7 s; during it the second argument is zero and the
            // third is 0.8.
            return new CarInput(steer, brakePulse ? 0 : 1, brakePulse ? 0.8f : 0, 0);
        }
    }
}
