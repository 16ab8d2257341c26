using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Tire
{
    /// <summary>
    /// Steering lock limits derived from the factory lock angle and the track increase.
    /// </summary>
    public static class SteeringGeometry
    {
        /// <summary>
        /// Factory rack angle plus roughly 380 degrees per metre of track increase.
        /// </summary>
        public const float ClearanceDegreesPerMetreOfTrack = 380f;
        public const float FactoryClearanceMargin = 1.2f;
        public const float MaximumTrackIncreaseMetres = 0.08f;
        public const float MaximumLockDegrees = 75f;
        public const float FactoryCasterDegrees = 5f;
        public const float FactoryInclinationDegrees = 13f;
        public const float MinimumCasterDegrees = 3f;
        public const float MaximumCasterDegrees = 12f;

        /// <returns>The arc ceiling supportable by the factory steering geometry with the given track divergence.</returns>
        public static float ClearanceLimitDegrees(float factoryLockDegrees, float trackIncreaseMetres)
        {
            // For example, a 35° factory lock with a 0.05 m track increase gives 42 + 19 = 61°. A
            // track decrease adds nothing.
            return factoryLockDegrees * FactoryClearanceMargin + Mathf.Max(0f, trackIncreaseMetres) * ClearanceDegreesPerMetreOfTrack;
        }

        public static float UsableLockDegrees(float rackLockDegrees, float factoryLockDegrees, float trackIncreaseMetres)
        {
            float limit = ClearanceLimitDegrees(factoryLockDegrees, trackIncreaseMetres);
            // The result is the smaller of the rack lock and the clearance limit, held within
            // 0–75°.
            return Mathf.Clamp(
                Mathf.Min(rackLockDegrees, limit),
                0f,
                MaximumLockDegrees);
        }

        public static bool ClearanceLimits(float rackLockDegrees, float factoryLockDegrees, float trackIncreaseMetres)
        {
            // The 0.05° tolerance stops near-equal values from reporting a limit, whereas
            // UsableLockDegrees clamps without a tolerance.
            return ClearanceLimitDegrees(factoryLockDegrees, trackIncreaseMetres) < rackLockDegrees - 0.05f;
        }
    }
}
