/*
 * Defines the square arena: a scoring area shaped as a rounded square, an escape band around it
 * where grip fades, and a square wall at its outer edge that cars cannot pass. ScoringDistance is
 * the shared measure, and IsScoring, EscapeDepth and GripMultiplierAt are all derived from it.
 * ArenaPaintableRegion allows paint only where IsScoring holds. Contain clamps a car's position
 * and velocity against the wall, using the axis-aligned extents from FootprintHalfExtents.
 */
using UnityEngine;

namespace MimeLin.Simulation
{
    public static class ArenaLayout
    {
        public const float ScoringHalfExtentMeters = 80f;
        public const float BoundaryHalfExtentMeters = 102.4f;
        public const float GroundHalfExtentMeters = BoundaryHalfExtentMeters;
        /// <summary>
        /// Equals ScoringHalfExtentMeters plus EscapeWidthMeters, so along each axis the escape
        /// depth reaches 1 exactly at the wall.
        /// </summary>
        public const float WallHalfExtentMeters = 101.950005f;
        public const float EscapeWidthMeters = 21.950005f;
        public const float MinimumGripMultiplier = 0.35f;
        public const float WallRestitution = 0.18f;
        public const float WallTangentialDampingPerSecond = 2.5f;

        /// <summary>
        /// Signed distance to a square of half-extent 70 rounded by a 10 m radius: negative inside
        /// and zero on the edge. For (75, 0), outsideX is 5 and outsideZ is -70, giving 5 + 0 - 10
        /// = -5, which is scoring. For the corner (80, 80) it is sqrt(200) - 10 ≈ 4.14, which is
        /// not scoring, so the corners are rounded off.
        /// </summary>
        public static float ScoringDistance(float worldX, float worldZ)
        {
            const float innerHalfExtent = ScoringHalfExtentMeters - 10f;
            float outsideX = Mathf.Abs(worldX) - innerHalfExtent;
            float outsideZ = Mathf.Abs(worldZ) - innerHalfExtent;
            float outsideDistance = Mathf.Sqrt(
                Mathf.Max(outsideX, 0f) * Mathf.Max(outsideX, 0f) +
                Mathf.Max(outsideZ, 0f) * Mathf.Max(outsideZ, 0f));
            float inside = Mathf.Min(Mathf.Max(outsideX, outsideZ), 0f);
            return outsideDistance + inside - 10f;
        }

        public static bool IsScoring(float worldX, float worldZ) => ScoringDistance(worldX, worldZ) <= 0f;

        public static bool IsScoring(Vector3 position) => IsScoring(position.x, position.z);

        public static float EscapeDepth(float worldX, float worldZ)
        {
            float outside = ScoringDistance(worldX, worldZ);
            // Zero inside the scoring area, then linear across the escape band and clamped at 1;
            // on an axis, x = 90.975 gives 10.975 / 21.95 = 0.5.
            return outside <= 0f ? 0f : Mathf.Clamp01(outside / EscapeWidthMeters);
        }

        public static float GripMultiplierAt(float worldX, float worldZ)
        {
            float depth = EscapeDepth(worldX, worldZ);
            // Falls linearly from full grip to MinimumGripMultiplier, so a depth of 0.5 gives
            // 0.675.
            return depth <= 0f ? 1f : Mathf.Lerp(1f, MinimumGripMultiplier, depth);
        }

        public static float GripMultiplierAt(Vector3 position) =>
            GripMultiplierAt(position.x, position.z);

        /// <summary>
        /// Half-extents of the axis-aligned box that encloses the rotated footprint. At 90 degrees
        /// of yaw the two axes swap, and negative sizes count as zero.
        /// </summary>
        public static Vector2 FootprintHalfExtents(Vector2 bodySizeMeters, float yawDegrees)
        {
            float yawRadians = yawDegrees * Mathf.Deg2Rad;
            float absoluteCos = Mathf.Abs(Mathf.Cos(yawRadians));
            float absoluteSin = Mathf.Abs(Mathf.Sin(yawRadians));
            float length = Mathf.Max(0f, bodySizeMeters.x) * 0.5f;
            float width = Mathf.Max(0f, bodySizeMeters.y) * 0.5f;
            return new Vector2(
                length * absoluteCos + width * absoluteSin,
                length * absoluteSin + width * absoluteCos);
        }

        /// <summary>
        /// Shape-aware impenetrable wall resolution. An oriented footprint stops at its own
        /// projected support extent, so a yawed car is held flush against the square wall.
        /// </summary>
        public static bool Contain(ref Vector3 position, ref Vector3 velocity,
            Vector2 bodySizeMeters, float yawDegrees,
            float restitution = WallRestitution,
            float deltaTimeSeconds = 1f / 60f,
            float tangentialDampingPerSecond = WallTangentialDampingPerSecond,
            float wallHalfExtentMeters = WallHalfExtentMeters)
        {
            var extents = FootprintHalfExtents(bodySizeMeters, yawDegrees);
            float limitX = Mathf.Max(0f, wallHalfExtentMeters - extents.x);
            float limitZ = Mathf.Max(0f, wallHalfExtentMeters - extents.y);
            bool hitX = false;
            bool hitZ = false;

            if (Mathf.Abs(position.x) > limitX)
            {
                position.x = Mathf.Sign(position.x) * limitX;
                // Velocity is reflected only while it still points into the wall, so a car already
                // moving away keeps its speed.
                if (Mathf.Sign(velocity.x) == Mathf.Sign(position.x))
                {
                    velocity.x = -velocity.x * restitution;
                }
                hitX = true;
            }
            if (Mathf.Abs(position.z) > limitZ)
            {
                position.z = Mathf.Sign(position.z) * limitZ;
                if (Mathf.Sign(velocity.z) == Mathf.Sign(position.z))
                {
                    velocity.z = -velocity.z * restitution;
                }
                hitZ = true;
            }

            if (!hitX && !hitZ)
            {
                return false;
            }

            // At 60 Hz with the default 2.5 per second this is exp(-2.5/60) ≈ 0.959. It applies to
            // the velocity along the wall, so an X hit damps Z speed and a Z hit damps X speed.
            float damping = Mathf.Exp(-Mathf.Max(0f, tangentialDampingPerSecond) * Mathf.Max(0f, deltaTimeSeconds));
            if (hitX)
            {
                velocity.z *= damping;
            }
            if (hitZ)
            {
                velocity.x *= damping;
            }
            return true;
        }
    }

    /// <summary>Paint is legal in the scoring band and illegal only in the symmetric escape area.</summary>
    public sealed class ArenaPaintableRegion : Core.IPaintableRegion
    {
        public static readonly ArenaPaintableRegion Instance = new ArenaPaintableRegion();

        ArenaPaintableRegion()
        {
        }

        public bool IsPaintable(float worldX, float worldZ)
        {
            return ArenaLayout.IsScoring(worldX, worldZ);
        }
    }
}
