using UnityEngine;

namespace MimeLin.Core
{
    /// <summary>
    /// A per-car filter between the raw player intent and the drivetrain solve, whose only job is
    /// to give the player a pedal instead of a switch. All scalar — no vectors, no taxonomy.
    /// </summary>
    public static class VirtualPedal
    {
        /// <summary>A rate of this value means "no filtering" — the demand passes through the same tick.</summary>
        public const float Instant = 0f;
        public const float MaximumTravelSeconds = 2f;

        public static float Resolve(float demand, in Settings settings, ref State state, float deltaTime)
        {
            // A NaN or infinite demand counts as the pedal released.
            float target = MathUtility.IsFinite(demand) ? Mathf.Clamp01(demand) : 0f;
            if (deltaTime <= 0f)
            {
                // A non-positive tick snaps the pedal straight to the demand.
                state.Position = target;
                return target;
            }

            // Rising toward a higher demand uses the rise time; anything else uses the fall time.
            float rate = target > state.Position ? settings.RiseSeconds : settings.FallSeconds;
            // A zero rate (Instant, Digital) or an invalid one passes the demand through the same
            // tick.
            if (!MathUtility.IsFinite(rate) || rate <= 0f)
            {
                state.Position = target;
                return target;
            }

            // Rates are seconds for full travel, capped at 2 s. A rise of 0.4 s moves 2.5 per
            // second, which is 0.1 in 40 ms. A 5 s setting behaves as 2 s.
            float travel = 1f / Mathf.Min(rate, MaximumTravelSeconds);
            state.Position = Mathf.MoveTowards(state.Position, target, travel * deltaTime);
            return Mathf.Clamp01(state.Position);
        }

        public readonly struct Settings
        {
            public readonly float RiseSeconds;
            public readonly float FallSeconds;

            public Settings(float riseSeconds, float fallSeconds)
            {
                RiseSeconds = riseSeconds;
                FallSeconds = fallSeconds;
            }

            public static Settings Digital => new Settings(0f, 0f);

            /// <summary>
            /// One named hypothesis for pedal feel: the pedal takes 0.4 s to come all the way in
            /// and 0.15 s to come all the way off.
            /// </summary>
            public static Settings Hypothesis => new Settings(riseSeconds: 0.4f, fallSeconds: 0.15f);
        }

        public struct State
        {
            public float Position;
        }
    }
}
