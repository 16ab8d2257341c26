using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Vehicle.Tuning
{
    /// <summary>
    /// The "angle kit" stages: the three front-end dials applied together,
    /// from the plain geometry up to the drift setup.
    /// </summary>
    public static class FrontEndKit
    {
        /// <summary>Camber comparison tolerance, as a fraction of the deepest
        /// camber a setup can hold.</summary>
        public const float Tolerance = 0.02f;

        /// <summary>
        /// Applies the kit to a profile at a level, leaving the archetype
        /// untouched. Overwrites any other edits to the three dials.
        /// </summary>
        public static void ApplyTo(CarTuningProfile profile, VehicleDefinition archetype, float level)
        {
            if (profile == null || archetype == null) return;
            // Level is clamped to 0..1. Any level above 0 fits the angle kit, and exactly 0
            // removes it.
            var t = Mathf.Clamp01(level);
            profile.SetUpgrade(AngleKitUpgrade.UpgradeId, t > 0f);
            // Example at 0.5: track +0.04, and caster 8.5° when the archetype has 5°. An archetype
            // caster of 0 or less starts from 5°.
            profile.FrontTrackIncrease = Mathf.Lerp(0f, 0.08f, t);
            profile.FrontCaster = Mathf.Lerp(
                archetype.FrontCasterDegrees > 0f ? archetype.FrontCasterDegrees : 5f, 12f, t);
            profile.FrontCamber = Mathf.Lerp(archetype.FrontCamberDegrees, CarTuningProfile.DriftCamberDegrees, t);
        }

        /// <summary>
        /// The kit level the profile currently sits at, or -1 when the three
        /// dials are not where the kit would leave them.
        /// </summary>
        public static float LevelOf(CarTuningProfile profile, VehicleDefinition archetype)
        {
            if (profile == null || archetype == null) return -1f;
            // The level is read back from track alone, e.g. 0.04 gives 0.5. The other dials are
            // then checked against it.
            var level = Mathf.Clamp01(profile.FrontTrackIncrease / 0.08f);
            // Works on a copy so reading the level never changes the profile.
            var probe = profile.Clone();
            ApplyTo(probe, archetype, level);
            // True when any dial differs. Caster may be off by 0.24° and camber by Tolerance × 6 =
            // 0.12°. The negated "<=" makes a NaN dial count as a mismatch.
            var matches = probe.HasUpgrade(AngleKitUpgrade.UpgradeId) != profile.HasUpgrade(AngleKitUpgrade.UpgradeId)
                || !(Mathf.Abs(probe.FrontCaster - profile.FrontCaster) <= 0.24f)
                || !(Mathf.Abs(probe.FrontCamber - profile.FrontCamber) <= Tolerance * 6f);
            return matches ? -1f : level;
        }
    }
}
