using UnityEngine;

namespace MimeLin.Core
{
    /// <summary>
    /// A seconds-based driver trim: cuts the driven wheels only while measured wheel slip is past
    /// a settable limit. All scalar — no taxonomy, no vectors.
    /// </summary>
    public static class TractionControl
    {
        /// <summary>The slip, as a fraction of the measured limit, the trim holds the drivetrain
        /// at.</summary>
        public const float TargetSlipRatio = 0.12f;

        /// <summary>What <see cref="TractionControlLevel.Weak"/> buys: this much more slip before
        /// the trim takes any throttle off — enough for real deliberate wheelspin.</summary>
        public const float WeakTolerance = 2.5f;

        /// <summary>How fast the allowance is taken once slip exceeds the target.</summary>
        public const float CutPerSecond = 6f;

        /// <summary>How fast it recovers back to full once slip is in hand again.</summary>
        public const float ReleasePerSecond = 1.5f;

        /// <summary>The allowance floor used when the drive or grip force is not known.</summary>
        public const float MinimumAllowance = 0.25f;
        public const float LeastAllowance = 0.05f;

        /// <summary>How fast the throttle multiplier takes authority back.</summary>
        public const float MultiplierPerSecond = 1.2f;
        /// <summary>Across a safe-hand drop, the requested reduction settles in this long.</summary>
        public const float MultiplierSettleSeconds = 0.45f;

        /// <summary>The immediate cap: 80% of the grip force over the force the wheels can turn
        /// into accelerating force.</summary>
        public static float AllowanceFloor(float wheelForceNewtons, float gripNewtons)
        {
            // Written as !(x > 0) so that NaN also falls back to the default.
            if (!(wheelForceNewtons > 0f) || !(gripNewtons > 0f))
            {
                return MinimumAllowance;
            }
            // Example: 4000 N of grip against 8000 N at the wheels gives 0.4, held within [0.05,
            // 1].
            return Mathf.Clamp(0.8f * gripNewtons / wheelForceNewtons, LeastAllowance, 1f);
        }

        /// <summary>A fractional reduction also slows enough to bridge the move into its floor
        /// inside <see cref="MultiplierSettleSeconds"/>; already-low floors are unchanged.</summary>
        public static float MultiplierCutPerSecond(float floor) => Mathf.Max(
            MultiplierPerSecond,
            (1f - Mathf.Clamp01(floor)) / MultiplierSettleSeconds);

        /// <summary>
        /// One tick of the trim. <paramref name="drivenSlipRatio"/> is the slip of the wheels being
        /// driven, as a fraction of its measured limit — positive when the drive wheels out-spin
        /// their contact. <paramref name="bodySlipDegrees"/> is the body's slip angle: in a real
        /// slide the trim steps aside (the same courtesy <see cref="SteeringAssist"/> shows).
        /// <paramref name="minimumAllowance"/> is the controller's immediate force-derived floor —
        /// the allowance is never driven under it. Returns the throttle to apply.
        /// </summary>
        public static float Resolve(
            float throttle,
            float drivenSlipRatio,
            float bodySlipDegrees,
            TractionControlLevel level,
            ref State state,
            float deltaTime,
            float minimumAllowance = MinimumAllowance)
        {
            float floor = Mathf.Clamp(minimumAllowance, LeastAllowance, 1f);
            // Off or a non-positive tick resets both stages to full, so the trim starts uncut when
            // it acts again.
            if (level == TractionControlLevel.Off || deltaTime <= 0f)
            {
                state.Allowance = 1f;
                state.Multiplier = 1f;
                return throttle;
            }

            // A default (zeroed) State reads as full allowance and multiplier.
            float allowance = state.Allowance <= 0f ? 1f : state.Allowance;
            float multiplier = state.Multiplier <= 0f ? 1f : state.Multiplier;
            // turning scales the trim's authority: at 0 the cut target is 1, the rate is the
            // release rate, and the throttle is left whole.
            float turning = 1f - SteeringAssist.SlideFade(bodySlipDegrees);
            float tolerance = level == TractionControlLevel.Weak ? WeakTolerance : 1f;
            // Weak raises the target from 0.12 to 0.3.
            float target = TargetSlipRatio * tolerance;
            // Negative slip (a braking wheel) is not this trim's business.
            float excess = Mathf.Max(0f, drivenSlipRatio) - target;
            // Over target, the allowance heads for the floor at 6 per second, so 1 to 0.25 takes
            // 0.125 s. Otherwise it returns to 1 at 1.5 per second, taking 0.5 s from the same
            // floor.
            float cut = excess > 0f ? floor : 1f;
            float release = excess > 0f ? CutPerSecond : ReleasePerSecond;
            cut = Mathf.Lerp(1f, cut, turning);
            release = Mathf.Lerp(ReleasePerSecond, release, turning);
            state.Allowance = Mathf.Clamp(
                Mathf.MoveTowards(allowance, cut, release * deltaTime),
                floor,
                1f);

            // Second stage: the multiplier follows the allowance at its own rate, so throttle
            // changes are smoothed a second time.
            float requested = Mathf.Lerp(1f, state.Allowance, turning);
            float rate = requested < multiplier
                ? MultiplierCutPerSecond(floor)
                : MultiplierPerSecond;
            state.Multiplier = Mathf.MoveTowards(multiplier, requested, rate * deltaTime);
            return throttle * state.Multiplier;
        }

        public struct State
        {
            public float Allowance;
            public float Multiplier;
        }
    }
}
