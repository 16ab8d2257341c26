using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Powertrain
{
    /// <summary>
    /// Burnout makes Next hold the current gear. Drift makes it upshift only near redline and near
    /// the gear's top speed.
    /// </summary>
    public enum DrivingCondition
    {
        Normal,
        Burnout,
        Drift,
    }

    /// <summary>
    /// The gearbox's own shift and classification rules, kept free of
    /// UnityEngine.Object so tests exercise the same code that runs in the
    /// simulation.
    /// </summary>
    public static class GearPolicy
    {
        // === Load-aware shifting ===
        // The upshift boundary is a fraction of redline that slides with the
        // throttle: full load holds the gear longer, light load shifts earlier.
        // These are calibration, not measurements.
        public const float UpshiftFractionAtFullThrottle = 0.95f;
        public const float UpshiftFractionOffThrottle = 0.72f;
        public const float DownshiftFraction = 0.45f;
        public const float DownshiftRoadSpeedAllowance = 1.15f;
        public const float MinimumHysteresis = 0.15f;

        // A burnout holds the gear, so the revs flare instead of the box hunting.
        public const float BurnoutMaximumRoadSpeed = 3.0f;

        // Driven slip large enough to say the tyres are not following the road.
        public const float SpinningSlipRatio = 0.35f;

        // A drift needs road speed, body sideslip and driven slip together.
        public const float DriftMinimumRoadSpeed = 4.0f;
        public const float DriftMinimumSlipAngleDegrees = 12.0f;

        // While drifting, an upshift waits for near-redline and for most of the
        // gear's top speed.
        public const float UpshiftRoadSpeedAllowance = 0.85f;
        public const float DriftUpshiftRpmFraction = 0.98f;
        public const float DriftUpshiftSpeedFraction = 0.85f;

        /// <summary>
        /// Burnout is tested first, so low-speed wheelspin counts as a burnout even at a large slip
        /// angle. Between 3 and 4 m/s neither rule applies, and the result is Normal.
        /// </summary>
        public static DrivingCondition Condition(
            float roadSpeed,
            float bodySlipAngleDegrees,
            float drivenSlipRatio)
        {
            float road = Mathf.Abs(roadSpeed);
            float slip = Mathf.Abs(drivenSlipRatio);

            if (road < BurnoutMaximumRoadSpeed && slip > SpinningSlipRatio)
            {
                return DrivingCondition.Burnout;
            }

            if (road >= DriftMinimumRoadSpeed
                && Mathf.Abs(bodySlipAngleDegrees) > DriftMinimumSlipAngleDegrees
                && slip > SpinningSlipRatio)
            {
                return DrivingCondition.Drift;
            }

            return DrivingCondition.Normal;
        }

        /// <summary>
        /// Body sideslip angle. A near-stationary body has no well-defined
        /// sideslip angle, so while the forward and lateral speeds together stay
        /// under 0.1 m/s this is defined to be zero; otherwise it follows
        /// <c>atan2(|lateral|, |forward|)</c>.
        /// </summary>
        public static float BodySlipAngleDegrees(float forwardSpeed, float lateralSpeed)
        {
            if (Mathf.Abs(forwardSpeed) + Mathf.Abs(lateralSpeed) < 0.1f)
            {
                return 0.0f;
            }

            float degrees = Mathf.Atan2(Mathf.Abs(lateralSpeed), Mathf.Abs(forwardSpeed)) * Mathf.Rad2Deg;
            // Both arguments are non-negative, so the angle lies in 0–90°.
            return Core.MathUtility.IsFinite(degrees) ? degrees : 0.0f;
        }

        public static int Next(
            int currentGear,
            DrivingCondition condition,
            float engineRpm,
            float roadSpeed,
            float throttleCommand,
            float[] gearRatios,
            float finalDriveRatio,
            float redlineRpm,
            float wheelRadius)
        {
            // With no gears or no usable redline, the first gear is reported.
            if (gearRatios == null || gearRatios.Length == 0 || redlineRpm <= 0.0f)
            {
                return 0;
            }

            int topGear = gearRatios.Length - 1;
            // An out-of-range current gear is clamped before use, so the index below is always
            // valid.
            int gear = Mathf.Clamp(currentGear, 0, topGear);
            float fraction = engineRpm / redlineRpm;

            if (condition == DrivingCondition.Burnout)
            {
                return gear;
            }

            if (condition == DrivingCondition.Drift)
            {
                // Requires at least 0.98 of redline and at least 0.85 of this gear's top speed
                // together.
                bool driftShift = fraction >= DriftUpshiftRpmFraction
                                  && Mathf.Abs(roadSpeed) >= DriftUpshiftSpeedFraction
                                     * GearboxModel.TopSpeedForGear(
                                         gearRatios[gear],
                                         finalDriveRatio,
                                         redlineRpm,
                                         wheelRadius);

                return driftShift && gear < topGear ? gear + 1 : gear;
            }

            // For example, half throttle gives an upshift point at 0.835 of redline.
            float upshiftFraction = Mathf.Lerp(
                UpshiftFractionOffThrottle,
                UpshiftFractionAtFullThrottle,
                Mathf.Clamp01(throttleCommand));

            // Road speed must also reach the same fraction of the gear's top speed times 0.85. At
            // half throttle that is about 0.71 of top speed, so revs raised by wheelspin alone do
            // not upshift.
            bool speedForUpshift = Mathf.Abs(roadSpeed)
                                   >= upshiftFraction * UpshiftRoadSpeedAllowance
                                      * GearboxModel.TopSpeedForGear(
                                          gearRatios[gear],
                                          finalDriveRatio,
                                          redlineRpm,
                                          wheelRadius);

            if (gear < topGear && fraction >= upshiftFraction && speedForUpshift)
            {
                return gear + 1;
            }

            // A downshift needs rpm at or below 0.45 of redline and road speed at or below about
            // 0.52 of this gear's top speed. The gap to the upshift point stops the box hunting
            // between gears.
            bool speedForDownshift = Mathf.Abs(roadSpeed)
                                     <= DownshiftRoadSpeedAllowance * DownshiftFraction
                                        * GearboxModel.TopSpeedForGear(
                                            gearRatios[gear],
                                            finalDriveRatio,
                                            redlineRpm,
                                            wheelRadius);

            // Only one step is taken per call, so a large drop in speed takes several calls to
            // reach a low gear.
            if (gear > 0 && fraction <= DownshiftFraction && speedForDownshift)
            {
                return gear - 1;
            }

            return gear;
        }
    }
}
