using UnityEngine;

namespace MimeLin.Core
{
    /// <summary>
    /// Time-shaped ("hydraulic") driver handbrake. The raw input may be a digital 0/1 trigger, so
    /// without shaping the brake levels are binary. This shapes the level into a commanded PRESSURE
    /// with separate rates up and down: a tap rides the small pressure end, a held pull builds to
    /// lockup, and a release eases the pressure instead of dropping it at once.
    /// </summary>
    public static class HydraulicHandbrake
    {
        /// <summary>Rates a caller feeds when it wants the no-op shaper: pressure follows at once.</summary>
        public const float Instant = 0f;

        /// <summary>Hypothesis rates (0->1 ~ 80 ms, 1->0 ~ 133 ms): fast square-off with a smooth
        /// catch - a tap rides the small pressure end, a held pull builds to lockup.</summary>
        public const float HypothesisApplyPerSecond = 12.5f;
        /// <summary>
        /// 1/7.5 gives about 133 ms for a full release from 1 to 0, slower than the 80 ms apply.
        /// </summary>
        public const float HypothesisReleasePerSecond = 7.5f;

        /// <summary>Advances the commanded pressure toward <paramref name="handbrake"/> and
        /// returns it. A non-finite level is treated as zero. Non-finite or non-positive rates,
        /// and a non-positive time step, follow the level directly.</summary>
        public static float Resolve(float handbrake, float applyPerSecond, float releasePerSecond, ref State state, float deltaTime)
        {
            // A NaN or infinite level counts as released, so bad input lets the brake off.
            var target = MathUtility.IsFinite(handbrake) ? Mathf.Clamp01(handbrake) : 0f;
            if (deltaTime <= 0f)
            {
                state.Pressure = target;
                return target;
            }

            // A rising target uses the apply rate; an equal or falling target uses the release
            // rate.
            var rate = target > state.Pressure ? applyPerSecond : releasePerSecond;
            if (!MathUtility.IsFinite(rate) || rate <= 0f)
            {
                state.Pressure = target;
                return target;
            }

            // At 12.5/s and a 0.02 s step, pressure moves 0.25 per step, so 0 to 1 takes four
            // steps. MoveTowards never overshoots the target.
            state.Pressure = Mathf.MoveTowards(state.Pressure, target, rate * deltaTime);
            // Pressure stored out of 0..1 by a caller only moves one step toward the target, so
            // the returned value is clamped.
            return Mathf.Clamp01(state.Pressure);
        }

        /// <summary>Commanded pressure, 0-1.</summary>
        public struct State
        {
            public float Pressure;
        }
    }
}
