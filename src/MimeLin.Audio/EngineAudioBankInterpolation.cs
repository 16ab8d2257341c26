using UnityEngine;

namespace MimeLin.Audio
{
    /// <summary>Which of a bank's samples sound at an rpm, and at what pitch each plays.</summary>
    public static class EngineAudioBankInterpolation
    {
        /// <summary>The two samples whose grid rpms bracket <paramref name="rpm"/>, crossfaded
        /// linearly; past either end of the grid, the end sample alone. The bank's samples are
        /// recorded at one load, so <paramref name="load"/> picks none of them.</summary>
        public static EngineAudioBlend Evaluate(EngineAudioBank bank, float rpm, float load)
        {
            var rpms = bank.Rpms;
            var last = rpms.Length - 1;
            // Needs a non-empty, strictly ascending grid, which TryValidate requires before a bank
            // is bound.
            if (rpm <= rpms[0]) return new EngineAudioBlend(0);
            if (rpm >= rpms[last]) return new EngineAudioBlend(last);
            // The scan cannot run past the end, because the return above guarantees rpm <
            // rpms[last]. Example: grid 1000/3000/5000 at rpm 3500 gives samples 1 and 2, weighted
            // 0.75 and 0.25.
            var upper = 1;
            while (rpms[upper] < rpm) upper++;
            return new EngineAudioBlend(upper - 1, upper, Mathf.InverseLerp(rpms[upper - 1], rpms[upper], rpm));
        }

        /// <summary>The playback pitch that makes a sample recorded at <paramref name="measuredRpm"/>
        /// sound at <paramref name="rpm"/>.</summary>
        public static float LocalPitch(float rpm, float measuredRpm) => rpm / measuredRpm;
    }
}
