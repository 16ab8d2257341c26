/*
 * Limits the driver's throttle with a multiplier that drops when driven-wheel slip exceeds a
 * target, and the target shrinks while cornering. Resolve runs every step with the same State, and
 * the first call seeds it at full throttle. The slip response is scaled by GripAuthority and the
 * Grip weight. StartDrift and Drifting weights ask for full throttle, and the multiplier moves
 * toward the blend at a bounded rate.
 */
using UnityEngine;

namespace MimeLin.Core
{
    public readonly struct ThrottleDecision
    {
        public readonly float ResolvedThrottle;
        public readonly float RequestedThrottle;
        public readonly float Multiplier;
        public readonly float LateralUse;
        public readonly float EffectiveSlipTarget;
        public readonly ThrottleLimitSource ActiveLimit;

        public ThrottleDecision(float resolvedThrottle, float requestedThrottle, float multiplier, float lateralUse, float effectiveSlipTarget, ThrottleLimitSource activeLimit)
        {
            ResolvedThrottle = resolvedThrottle;
            RequestedThrottle = requestedThrottle;
            Multiplier = multiplier;
            LateralUse = lateralUse;
            EffectiveSlipTarget = effectiveSlipTarget;
            ActiveLimit = activeLimit;
        }

        /// <summary>
        /// Throttle removed by the limiter: request 0.8 at multiplier 0.5 resolves to 0.4, so
        /// intervention is 0.4.
        /// </summary>
        public float Intervention => Mathf.Abs(RequestedThrottle - ResolvedThrottle);
    }

    public static class StateThrottleController
    {
        public const float DefaultSlipTarget = 0.12f;
        public const float DefaultCorneringSensitivity = 0.75f;
        public const float DefaultGripAuthority = 1f;
        public const float MinimumAllowance = 0.2f;
        public const float DefaultCutPerSecond = 6f;
        public const float DefaultReleasePerSecond = 1.5f;
        public const float MultiplierPerSecond = 1.2f;
        public const float MinimumSpeed = 3f;

        public readonly struct Settings
        {
            public readonly float GripAuthority;
            public readonly float SlipTarget;
            public readonly float CorneringSensitivity;
            public readonly float CutPerSecond;
            public readonly float ReleasePerSecond;

            public Settings(float gripAuthority, float slipTarget, float corneringSensitivity, float cutPerSecond, float releasePerSecond)
            {
                GripAuthority = gripAuthority;
                SlipTarget = slipTarget;
                CorneringSensitivity = corneringSensitivity;
                CutPerSecond = cutPerSecond;
                ReleasePerSecond = releasePerSecond;
            }

            /// <summary>
            /// Zero grip authority and zero rates: the slip allowance never moves, so only the
            /// weight blend shapes the multiplier.
            /// </summary>
            public static Settings Off => new Settings(0f, DefaultSlipTarget, 0f, 0f, 0f);

            public static Settings Baseline => new Settings(
                DefaultGripAuthority,
                DefaultSlipTarget,
                DefaultCorneringSensitivity,
                DefaultCutPerSecond,
                DefaultReleasePerSecond);
        }

        public struct State
        {
            public float Allowance;
            public float Multiplier;
            public bool Started;
        }

        public static ThrottleDecision Resolve(
            float requested,
            in DriveObservables observables,
            in DriveStateWeights weights,
            in Settings settings,
            ref State state,
            float deltaTime)
        {
            var input = MathUtility.IsFinite(requested) ? Mathf.Clamp01(requested) : 0f;
            // First call only: start unrestricted so the limiter cuts in from full throttle, not
            // from zero.
            if (!state.Started)
            {
                state.Allowance = 1f;
                state.Multiplier = 1f;
                state.Started = true;
            }

            var dt = Mathf.Max(0f, deltaTime);
            var gripAuthority = Mathf.Clamp01(settings.GripAuthority) * Mathf.Clamp01(weights.Grip);
            var lateralUse = 0f;
            // Below speed 3, or without a usable peak, lateral use stays 0. Otherwise speed 20 at
            // 30°/s (0.524 rad/s) gives about 10.5, which against a peak of 15 is 0.70.
            if (Mathf.Abs(observables.ForwardSpeed) >= MinimumSpeed && observables.PeakLateralAcceleration > 0.001f)
            {
                var yawRate = observables.YawRateDegreesPerSecond * Mathf.Deg2Rad;
                lateralUse = Mathf.Clamp01(Mathf.Abs(observables.ForwardSpeed * yawRate) / observables.PeakLateralAcceleration);
            }

            // Cornering lowers the slip target, floored at 0.01; with the defaults 0.12 × (1 −
            // 0.75 × 0.70) ≈ 0.057.
            var slipTarget = Mathf.Max(
                0.01f,
                settings.SlipTarget * (1f - Mathf.Clamp01(settings.CorneringSensitivity) * lateralUse));

            var slip = Mathf.Max(0f, observables.DrivenSlipRatio);
            var slipHigh = slip > slipTarget;
            // Allowance is target over slip, clamped to 0.2..1: slip 0.24 against target 0.12 asks
            // for 0.5, and slip 1.0 asks for 0.12, held at 0.2.
            var desiredAllowance = slipHigh
                ? Mathf.Clamp(slipTarget / Mathf.Max(slipTarget, slip), MinimumAllowance, 1f)
                : 1f;
            var rate = slipHigh ? settings.CutPerSecond : settings.ReleasePerSecond;

            // At zero grip authority the desired allowance is 1 and the rate is the release rate,
            // so no cut is applied.
            desiredAllowance = Mathf.Lerp(1f, desiredAllowance, gripAuthority);
            rate = Mathf.Lerp(settings.ReleasePerSecond, rate, gripAuthority);
            if (rate > 0f && dt > 0f)
            {
                state.Allowance = Mathf.Clamp(Mathf.MoveTowards(state.Allowance, desiredAllowance, rate * dt), MinimumAllowance, 1f);
            }

            // Only the Grip weight takes the allowance. With GripAuthority 1, Grip 0.5, Drifting
            // 0.5 and allowance 0.4, the effective authority is 0.5, the weighted allowance 0.7,
            // and the target is 0.5 × 0.7 + 0.5 = 0.85.
            var weightedAllowance = Mathf.Lerp(1f, state.Allowance, gripAuthority);
            var desiredMultiplier =
                weights.Grip * weightedAllowance +
                weights.StartDrift * 1f +
                weights.Drifting * 1f;
            // At most 1.2 per second, i.e. 0.02 in a 1/60 s step; a zero step jumps straight to
            // the target.
            var maximumChange = MultiplierPerSecond * dt;
            state.Multiplier = dt > 0f
                ? Mathf.MoveTowards(state.Multiplier, desiredMultiplier, maximumChange)
                : desiredMultiplier;
            state.Multiplier = Mathf.Clamp01(state.Multiplier);

            var resolved = input * state.Multiplier;
            var activeLimit = ThrottleLimitSource.None;
            // Reported as cornering when lateral use exceeds 0.25 with cornering sensitivity on,
            // otherwise as slip.
            if (state.Multiplier < 0.999f)
            {
                activeLimit = lateralUse > 0.25f && settings.CorneringSensitivity > 0f
                    ? ThrottleLimitSource.Cornering
                    : ThrottleLimitSource.Slip;
            }

            return new ThrottleDecision(resolved, input, state.Multiplier, lateralUse, slipTarget, activeLimit);
        }
    }
}
