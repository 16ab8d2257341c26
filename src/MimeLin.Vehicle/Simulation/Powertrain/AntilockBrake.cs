namespace MimeLin.Vehicle.Simulation.Powertrain
{
    using MimeLin.Core;
    using UnityEngine;

    /// <summary>Pure ABS braking-torque authority.</summary>
    public static class AntilockBrake
    {
        public const float TargetSlipRatio = 0.15f;
        public const float FullReleaseExcess = 0.35f;
        public const float MinimumAuthority = 0.15f;
        public const float MinimumSpeedMetresPerSecond = 2f;

        /// <summary>
        /// Scales driver-selected braking torque down while signed slip exceeds the target while braking. This is deliberately a pure
        /// function with no authored/generated distinction; installation gates and sensor policy belong to the supervisory package.
        /// </summary>
        public static float Authority(float slipRatio, float contactSpeed, bool enabled, float targetSlip = TargetSlipRatio)
        {
            // Disabled ABS, non-finite inputs and contact speeds under 2 m/s in either direction
            // all keep full braking torque, so ABS never acts near standstill.
            if (!enabled || !MathUtility.IsFinite(slipRatio) || !MathUtility.IsFinite(contactSpeed)
                || Mathf.Abs(contactSpeed) < MinimumSpeedMetresPerSecond)
            {
                return 1f;
            }

            // The 0.01 floor keeps the threshold positive even when a zero or negative target is
            // passed.
            float target = Mathf.Max(0.01f, targetSlip);
            // Positive slip and braking slip up to the target leave torque untouched.
            if (slipRatio >= -target)
            {
                return 1f;
            }

            float excess = -slipRatio - target;
            // For example, slip −0.325 with target 0.15 gives excess 0.175, which is half of 0.35,
            // so authority is 0.575. Authority bottoms out at 0.15 and never reaches zero.
            return Mathf.Lerp(1f, MinimumAuthority, Mathf.Clamp01(excess / FullReleaseExcess));
        }
    }
}
