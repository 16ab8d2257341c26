using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Powertrain
{
    /// <summary>
    /// A four-stroke spark engine: torque peaks at one engine speed and falls
    /// away on either side, then fades out above redline. The curve is a
    /// calibration, not a measurement.
    /// </summary>
    public static class EngineModel
    {
        /// <summary>Default steepness of the curve around its peak.</summary>
        public const float DefaultCurveFalloff = 1.1f;

        /// <summary>Lowest fraction of peak torque an atmospheric or supercharged engine gives.</summary>
        public const float MinimumTorqueFraction = 0.35f;

        /// <summary>
        /// Turbo: steep below the peak, gentle above it, with a lower floor.
        /// </summary>
        public const float TurboLowEndFalloff = 3.0f;
        public const float TurboHighEndFalloff = 0.65f;
        public const float TurboMinimumTorqueFraction = 0.18f;

        /// <summary>
        /// Supercharged: as atmospheric below the peak, gentler above it.
        /// </summary>
        public const float SuperchargedHighEndFalloff = 0.8f;

        /// <summary>
        /// Torque falls linearly from full at redline to zero this many rpm above it. For example,
        /// with redline 7000, 7100 rpm gives a factor of 0.5 and 7200 rpm gives 0.
        /// </summary>
        public const float RevLimiterSpanRpm = 200.0f;

        /// <summary>
        /// Where the peak sits as a fraction of the idle-to-redline range: near
        /// the bottom, near the middle or near the top.
        /// </summary>
        public const float LowEndBand = 0.35f;
        public const float StockBand = 0.58f;
        public const float HighEndBand = 0.80f;

        /// <summary>
        /// The fall-off below and above the peak and the torque floor for an
        /// induction type.
        /// </summary>
        public static void FalloffFor(
            Induction induction,
            float authored,
            out float below,
            out float above,
            out float floor)
        {
            // The authored falloff scales both sides of the peak. With the default 1.1, turbo
            // becomes 3.3 below the peak and 0.715 above it, and supercharged becomes 1.1 below
            // and 0.88 above.
            switch (induction)
            {
                case Induction.Turbo:
                    below = authored * TurboLowEndFalloff;
                    above = authored * TurboHighEndFalloff;
                    floor = TurboMinimumTorqueFraction;
                    return;

                case Induction.Supercharged:
                    below = authored;
                    above = authored * SuperchargedHighEndFalloff;
                    floor = MinimumTorqueFraction;
                    return;

                default:
                    below = authored;
                    above = authored;
                    floor = MinimumTorqueFraction;
                    return;
            }
        }

        /// <summary>
        /// Peak torque RPM for a band, as a fraction of the idle-to-redline range.
        /// </summary>
        public static float PeakRpmFor(float band, float idleRpm, float redlineRpm)
        {
            // Clamp01 keeps the peak between idle and redline whatever band is passed.
            return Mathf.Lerp(idleRpm, redlineRpm, Mathf.Clamp01(band));
        }

        /// <summary>
        /// Fraction of peak torque available at an engine speed. The falloff is
        /// quadratic in the distance from the peak, asymmetric above and below
        /// it, and never drops under the induction's floor.
        /// </summary>
        public static float TorqueFraction(
            float rpm,
            float idleRpm,
            float peakTorqueRpm,
            float redlineRpm,
            float falloff = DefaultCurveFalloff,
            Induction induction = Induction.Atmospheric)
        {
            float span = redlineRpm - idleRpm;
            // A zero or inverted idle-to-redline range would divide by zero or flip the curve, so
            // it is treated as flat at full torque.
            if (span <= 1e-6f)
            {
                return 1f;
            }

            FalloffFor(induction, falloff, out float below, out float above, out float floor);

            // Normalised distance from the peak, in units of the whole range.
            float distance = (rpm - peakTorqueRpm) / span;
            float steepness = distance < 0f ? below : above;
            // For example, idle 1000, redline 7000 and peak 4480 (the stock band): at 1000 rpm the
            // distance is -0.58, giving 1 - 1.1 · 0.3364 ≈ 0.63. Far from the peak the clamp holds
            // the result at the floor.
            return Mathf.Clamp(1f - steepness * distance * distance, floor, 1f);
        }

        /// <summary>
        /// Fades the torque out over <see cref="RevLimiterSpanRpm"/> above redline.
        /// </summary>
        public static float RevLimiterFactor(float rpm, float redlineRpm)
        {
            // A non-positive redline disables the limiter instead of cutting torque at every
            // speed.
            if (redlineRpm <= 0f)
            {
                return 1f;
            }

            // Below redline the subtracted term is negative, so the clamp returns 1.
            return Mathf.Clamp01(1f - (rpm - redlineRpm) / RevLimiterSpanRpm);
        }

        /// <summary>
        /// Gross engine torque before the throttle request and drive are applied —
        /// exposed so the curve can be projected without driving a simulation.
        /// </summary>
        public static float Torque(
            float rpm,
            float peakTorque,
            float idleRpm,
            float peakTorqueRpm,
            float redlineRpm,
            float falloff = DefaultCurveFalloff,
            Induction induction = Induction.Atmospheric)
        {
            // Below idle the curve and limiter are evaluated at idle, so a slow crank gets idle
            // torque rather than an extrapolated value.
            float limited = Mathf.Max(rpm, idleRpm);
            return peakTorque
                   * TorqueFraction(
                         limited,
                         idleRpm,
                         peakTorqueRpm,
                         redlineRpm,
                         falloff,
                         induction)
                   * RevLimiterFactor(limited, redlineRpm);
        }
    }
}
