using UnityEngine;

namespace MimeLin.Core
{
    /// <summary>
    /// Steering assist as a pure shaping of the final steer axis. Nothing
    /// here reads input, owns physics, or touches the car: the filter hands
    /// over a raw −1..1 intent, the host supplies what the car did last tick,
    /// and this returns where the wheels should point.
    /// </summary>
    public static class SteeringAssist
    {
        /// <summary>Exponent of the shaping curve. Gamma 1 is no shaping.</summary>
        public const float DefaultGamma = 1.4f;

        /// <summary>Neutral steering speed. The assist is slewed in
        /// proportion to it.</summary>
        public const float DefaultSteerSpeed = 1.0f;

        /// <summary>How far the lock ceiling closes with speed, from 0 (never)
        /// to 1 (fully).</summary>
        public const float DefaultSpeedSensitivity = 0.75f;

        /// <summary>Speed at which the ceiling reaches its most restricted
        /// value when the car reports no grip figures.</summary>
        public const float SpeedSensitivityReference = 40.0f;

        /// <summary>Rates at which the published ceiling closes and opens.</summary>
        public const float CeilingClosePerSecond = 1.5f;
        /// <summary>
        /// Opening faster than closing means the ceiling gives lock back sooner than it took it
        /// away.
        /// </summary>
        public const float CeilingOpenPerSecond = 2.5f;

        /// <summary>Scale applied to the front-axle slip when forming the
        /// assist's target.</summary>
        public const float DefaultTargetSlipAngle = 0.95f;

        /// <summary>Share of the shaped input added to the assist's target.</summary>
        public const float DefaultCountersteerResponse = 0.4f;

        /// <summary>Default way of combining the target with the player's input.</summary>
        public const SteeringComposition DefaultComposition = SteeringComposition.Reference;

        /// <summary>Share of the shaped input added to the target in the
        /// reference composition.</summary>
        public const float DefaultPlayerAuthority = 0.75f;

        /// <summary>Lateral load, as a fraction of peak lateral acceleration,
        /// over which the ceiling is released.</summary>
        public const float SaturationThreshold = 0.8f;
        /// <summary>
        /// Together with SaturationThreshold, this bounds the load band: a ratio of 0.8 releases
        /// nothing, 1.05 or more releases fully, and 0.925 releases half.
        /// </summary>
        public const float SaturationFull = 1.05f;

        /// <summary>Slide fade: zero up to 4° of body slip, full from 14°.</summary>
        public const float SlideThresholdDegrees = 4.0f;
        public const float SlideFullDegrees = 14.0f;

        /// <summary>Below this forward speed the assist is silent; it is at
        /// full strength from the confident speed.</summary>
        public const float MinimumSpeed = 2.0f;
        public const float ConfidentSpeed = 8.0f;

        /// <summary>Assist strength is published over this, so the perceived
        /// steering ramps in and out rather than stepping.</summary>
        public const float AssistSlewPerSecond = 3.0f;

        /// <summary>
        /// The car's motion, as the assist needs to see it.
        /// </summary>
        public readonly struct CarMotion
        {
            /// <summary>
            /// ForwardSpeed is in m/s and YawRate is in radians per second. FrontAxleTravelDegrees
            /// and CeilingRelease combine YawRate with speed and wheelbase without converting it.
            /// </summary>
            public readonly float ForwardSpeed;
            public readonly float LateralSpeed;
            public readonly float YawRate;
            public readonly float Wheelbase;
            public readonly float MaximumLockDegrees;
            public readonly float PeakLateralAcceleration;
            public readonly float PeakSlipDegrees;

            /// <summary>
            /// This constructor leaves the grip figures at zero, so LockCeiling uses the speed-only
            /// fallback.
            /// </summary>
            public CarMotion(float forwardSpeed, float lateralSpeed, float yawRate,
                float wheelbase, float maximumLockDegrees)
            {
                ForwardSpeed = forwardSpeed;
                LateralSpeed = lateralSpeed;
                YawRate = yawRate;
                Wheelbase = wheelbase;
                MaximumLockDegrees = maximumLockDegrees;
                PeakLateralAcceleration = 0f;
                PeakSlipDegrees = 0f;
            }

            public CarMotion(float forwardSpeed, float lateralSpeed, float yawRate,
                float wheelbase, float maximumLockDegrees,
                float peakLateralAcceleration, float peakSlipDegrees)
                : this(forwardSpeed, lateralSpeed, yawRate, wheelbase, maximumLockDegrees)
            {
                PeakLateralAcceleration = Mathf.Max(0f, peakLateralAcceleration);
                PeakSlipDegrees = Mathf.Max(0f, peakSlipDegrees);
            }

            /// <summary>
            /// Lock, in degrees, that still uses the grip available at this
            /// speed. Zero when the car reports no peak lateral acceleration.
            /// </summary>
            public float UsefulLockDegrees
            {
                get
                {
                    if (PeakLateralAcceleration <= 0f) return 0f;
                    // Speed is floored at 1 m/s so that v² never approaches zero near a
                    // standstill. For example, wheelbase 2.6 m, peak 10 m/s² and 20 m/s give
                    // atan(26/400) ≈ 3.7°, plus the peak slip.
                    var speed = Mathf.Max(1f, Mathf.Abs(ForwardSpeed));
                    return Mathf.Atan2(Wheelbase * PeakLateralAcceleration,
                               speed * speed) * Mathf.Rad2Deg
                           + PeakSlipDegrees;
                }
            }

            /// <summary>Signed body slip in degrees; zero below the minimum speed.</summary>
            public float BodySlipDegrees
            {
                get
                {
                    if (Mathf.Abs(ForwardSpeed) < MinimumSpeed) return 0f;
                    return Mathf.Atan2(LateralSpeed, Mathf.Abs(ForwardSpeed))
                           * Mathf.Rad2Deg;
                }
            }

            /// <summary>
            /// Direction of travel at the front axle, in degrees: lateral
            /// velocity plus yaw rate at half the wheelbase, over forward speed.
            /// </summary>
            public float FrontAxleTravelDegrees
            {
                get
                {
                    var speed = Mathf.Abs(ForwardSpeed);
                    if (speed < MinimumSpeed) return 0f;
                    return Mathf.Atan2(
                               LateralSpeed + YawRate * (Wheelbase * 0.5f),
                               speed) * Mathf.Rad2Deg;
                }
            }
        }

        /// <summary>State carried between ticks.</summary>
        public struct State
        {
            /// <summary>The assist's own lock movement: published output
            /// minus the shaped manual intent. Rate-limited as a whole, so
            /// the assist turns in and back out smoothly.</summary>
            public float AssistDelta;
            /// <summary>
            /// Zero means unset, which makes the next Ceiling call snap instead of ramping up from
            /// zero.
            /// </summary>
            public float Ceiling;

            // Diagnostics for the harness only; not part of the contract.
            public float DiagnosticShaped;
            public float DiagnosticTarget;
            public float DiagnosticTrim;
            public float DiagnosticAuthority;
        }

        /// <summary>Assist settings.</summary>
        public readonly struct Settings
        {
            public readonly SteeringAssistLevel Level;
            public readonly float Gamma;
            public readonly float SteerSpeed;
            public readonly float SpeedSensitivity;
            public readonly float TargetSlipAngle;
            public readonly float CountersteerResponse;

            /// <summary>How the assist's target and the player's shaped input
            /// are combined.</summary>
            public readonly SteeringComposition Composition;

            public readonly float PlayerAuthority;

            public Settings(SteeringAssistLevel level, float gamma, float steerSpeed,
                float speedSensitivity, float targetSlipAngle,
                float countersteerResponse,
                SteeringComposition composition = DefaultComposition,
                float playerAuthority = DefaultPlayerAuthority)
            {
                Level = level;
                Gamma = Mathf.Clamp(gamma, 1f, 3f);
                SteerSpeed = Mathf.Clamp(steerSpeed, 0.2f, 1f);
                SpeedSensitivity = Mathf.Clamp01(speedSensitivity);
                TargetSlipAngle = Mathf.Clamp(targetSlipAngle, 0.5f, 1.2f);
                CountersteerResponse = Mathf.Clamp01(countersteerResponse);
                Composition = composition;
                PlayerAuthority = Mathf.Clamp01(playerAuthority);
            }

            public static Settings Default => new Settings(
                SteeringAssistLevel.Off, DefaultGamma, DefaultSteerSpeed,
                DefaultSpeedSensitivity, DefaultTargetSlipAngle,
                DefaultCountersteerResponse, DefaultComposition,
                DefaultPlayerAuthority);

            public float Authority
            {
                get
                {
                    // Any level other than Weak or Strong, Off included, gives no authority.
                    switch (Level)
                    {
                        case SteeringAssistLevel.Weak: return 0.5f;
                        case SteeringAssistLevel.Strong: return 1.0f;
                        default: return 0.0f;
                    }
                }
            }
        }

        /// <summary>
        /// One stateless evaluation: no ceiling or assist slewing.
        /// </summary>
        public static float Resolve(float intent, in CarMotion motion, in Settings settings)
        {
            // A fresh state with deltaTime 0 means neither the ceiling nor the assist is slewed,
            // and the state is discarded.
            var state = default(State);
            return Resolve(intent, in motion, in settings, ref state, 0f);
        }

        /// <summary>
        /// The published steering, in the same final -1..1 unit as before.
        /// `state` persists the rate-limited ceiling; `deltaTime` slews it.
        /// </summary>
        public static float Resolve(float intent, in CarMotion motion, in Settings settings,
            ref State state, float deltaTime)
        {
            var shaped = Shape(intent, settings.Gamma);
            var ceiling = Ceiling(in motion, in settings, ref state, deltaTime);

            var slide = SlideFade(in motion);

            var selected = shaped;
            var authority = settings.Authority * slide * SpeedFade(in motion);
            state.DiagnosticShaped = shaped;
            state.DiagnosticAuthority = authority;
            state.DiagnosticTarget = 0f;
            state.DiagnosticTrim = 0f;

            if (authority > 0f && motion.MaximumLockDegrees > 0f)
            {
                // Aims the wheels along the front axle's travel, scaled and expressed as a
                // fraction of full lock. For example, 10° × 0.95 over a 30° lock gives 0.32.
                var target = Mathf.Clamp(
                    motion.FrontAxleTravelDegrees * settings.TargetSlipAngle
                    / motion.MaximumLockDegrees, -1f, 1f);

                var trim = shaped * settings.CountersteerResponse;
                state.DiagnosticTarget = target;
                state.DiagnosticTrim = trim;

                if (settings.Composition == SteeringComposition.Reference)
                {
                    var reference = Mathf.Clamp(target + shaped * settings.PlayerAuthority, -1f, 1f);
                    // This overwrites the trim recorded above, so the diagnostic shows the share
                    // actually used here.
                    state.DiagnosticTrim = shaped * settings.PlayerAuthority;
                    selected = Mathf.Lerp(shaped, reference, authority);
                }
                else
                {
                    selected = Mathf.Lerp(shaped,
                        Mathf.Clamp(target + trim, -1f, 1f), authority);
                }
            }

            // Slew the assist, not the published axis. Slewing the output would
            // delay the player's own input by the slew time.
            var wanted = selected - shaped;
            if (deltaTime > 0f)
            {
                // Settings already clamp SteerSpeed to at least 0.2, so the 0.1 floor does not
                // bind for them. At speed 1 and dt 0.02, the assist moves at most 0.06 per tick.
                var rate = AssistSlewPerSecond
                           * Mathf.Max(0.1f, settings.SteerSpeed);
                wanted = Mathf.MoveTowards(state.AssistDelta, wanted, rate * deltaTime);
            }
            state.AssistDelta = wanted;
            // The ceiling clamps the sum, so at speed it limits manual input as well as the
            // assist.
            return Mathf.Clamp(shaped + wanted, -ceiling, ceiling);
        }

        /// <summary>
        /// The lock ceiling, rate-limited: closing and opening each at their
        /// own rate.
        /// </summary>
        private static float Ceiling(in CarMotion motion, in Settings settings,
            ref State state, float deltaTime)
        {
            var ceiling = LockCeiling(in motion, in settings);
            // State.Ceiling starts at 0 and LockCeiling never returns below 0.15. So only the
            // first call snaps, and every later one slews. Closing from 1 to 0.4 takes 0.4 s.
            if (deltaTime > 0f && state.Ceiling > 0f)
            {
                var rate = ceiling < state.Ceiling ? CeilingClosePerSecond : CeilingOpenPerSecond;
                ceiling = Mathf.MoveTowards(state.Ceiling, ceiling, rate * deltaTime);
            }
            state.Ceiling = ceiling;
            return ceiling;
        }

        /// <summary>
        /// Assist strength by speed: zero up to the minimum speed, full from
        /// the confident speed.
        /// </summary>
        public static float SpeedFade(in CarMotion motion)
        {
            // For example, 5 m/s gives half strength.
            return Mathf.Clamp01((Mathf.Abs(motion.ForwardSpeed) - MinimumSpeed) / (ConfidentSpeed - MinimumSpeed));
        }

        /// <summary>
        /// The shaping curve. Gamma above 1 compresses small inputs; the sign
        /// of the intent is kept.
        /// </summary>
        public static float Shape(float intent, float gamma)
        {
            var magnitude = Mathf.Clamp01(Mathf.Abs(intent));
            // Gamma at or below 1, or a zero intent, passes the clamped intent through unshaped.
            if (gamma <= 1f || magnitude <= 0f) return Mathf.Clamp(intent, -1f, 1f);
            // For example, 0.5 with gamma 1.4 gives about 0.38, and full deflection stays at 1.
            return Mathf.Sign(intent) * Mathf.Pow(magnitude, gamma);
        }

        /// <summary>
        /// The speed restriction on the axis, never below 0.15. With grip
        /// figures it follows the useful lock; without them it closes with
        /// speed up to the reference speed. Either way it is released as the
        /// car slides or nears its lateral grip limit.
        /// </summary>
        public static float LockCeiling(in CarMotion motion, in Settings settings)
        {
            var speedFraction = Mathf.Clamp01(Mathf.Abs(motion.ForwardSpeed) / SpeedSensitivityReference);
            var release = CeilingRelease(in motion);
            var usefulLock = motion.UsefulLockDegrees;
            if (usefulLock <= 0f || motion.MaximumLockDegrees <= 0f)
            {
                // Without grip figures, the ceiling closes linearly with speed up to 40 m/s. At 20
                // m/s, sensitivity 0.75 and no release, it is 0.625.
                return Mathf.Clamp(1f - settings.SpeedSensitivity * speedFraction * (1f - release), 0.15f, 1f);
            }

            // For example, 6° of useful lock over a 30° maximum gives 0.2. Sensitivity 0.75 then
            // makes the ceiling 1 − 0.75 × 0.8 = 0.4.
            var gripCeiling = Mathf.Clamp01(usefulLock / motion.MaximumLockDegrees);
            gripCeiling = Mathf.Lerp(gripCeiling, 1f, release);
            return Mathf.Clamp(Mathf.Lerp(1f, gripCeiling, settings.SpeedSensitivity), 0.15f, 1f);
        }

        /// <summary>
        /// Body slip fade on [0, 1]: zero below the threshold, full from the
        /// top of the 14° band.
        /// </summary>
        public static float SlideFade(in CarMotion motion)
        {
            return SlideFade(motion.BodySlipDegrees);
        }

        /// <summary>
        /// How far the ceiling steps aside: the larger of the slide fade and
        /// the lateral load's approach to the car's peak lateral acceleration.
        /// </summary>
        public static float CeilingRelease(in CarMotion motion)
        {
            var slide = SlideFade(in motion);
            if (motion.PeakLateralAcceleration <= 0f) return slide;

            var load = Mathf.Clamp01(
                (Mathf.Abs(motion.ForwardSpeed * motion.YawRate) / motion.PeakLateralAcceleration
                 - SaturationThreshold) / (SaturationFull - SaturationThreshold));
            return Mathf.Max(slide, load);
        }

        /// <summary>
        /// Slide fade for a body slip in degrees.
        /// </summary>
        public static float SlideFade(float bodySlipDegrees)
        {
            // For example, 9° of body slip gives 0.5.
            return Mathf.Clamp01((Mathf.Abs(bodySlipDegrees) - SlideThresholdDegrees)
                / (SlideFullDegrees - SlideThresholdDegrees));
        }
    }
}
