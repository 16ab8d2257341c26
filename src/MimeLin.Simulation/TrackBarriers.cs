using MimeLin.Core;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Barrier resolution driven by the active <see cref="TrackSurfaceMap"/>. The shared square
    /// boundary is not used on this path: cars are clipped only by the map's barriers.
    /// </summary>
    public static class TrackBarriers
    {
        /// <summary>
        /// Clips an oriented car footprint at the nearest barrier, using the footprint's WORST
        /// corner — one corner's distance is misleading once the hull is yawed. Returns true when
        /// any correction was made.
        /// </summary>
        public static bool Contain(TrackSurfaceMap map, ref Vector3 position, ref Vector3 velocity,
            Vector2 bodySizeMeters, float yawDegrees, float restitution = 0.18f,
            float deltaTimeSeconds = 1f / 60f, float tangentialDampingPerSecond = 2.5f)
        {
            if (map == null)
            {
                // No map → no barrier to clip against.
                return false;
            }

            // Yaw 0 faces +Z. forward and right are the car's axes in XZ.
            float yaw = yawDegrees * Mathf.Deg2Rad;
            float s = Mathf.Sin(yaw);
            float c = Mathf.Cos(yaw);
            var forward = new Vector2(s, c);
            var right = new Vector2(c, -s);
            float halfLength = Mathf.Max(0f, bodySizeMeters.x) * 0.5f;
            float halfWidth = Mathf.Max(0f, bodySizeMeters.y) * 0.5f;
            var horizontal = new Vector2(position.x, position.z);

            // Negative barrier distance means penetration. On ties the first corner sampled is
            // kept.
            float worst = float.MaxValue;
            var worstPoint = horizontal;
            for (int i = 0; i < 4; i++)
            {
                // The loop visits all four sign combinations, so each footprint corner is sampled
                // once.
                float e = i == 0 || i == 1 ? halfWidth : -halfWidth;
                float n = i == 0 || i == 3 ? halfLength : -halfLength;
                var corner = horizontal + forward * e + right * n;
                float distance = map.BarrierDistanceAt(corner.x, corner.y);
                if (distance < worst)
                {
                    worst = distance;
                    worstPoint = corner;
                }
            }

            // Touching a barrier at distance zero is allowed.
            if (worst >= 0f)
            {
                return false;
            }

            var outward = map.AwayFromBarrierAt(worstPoint.x, worstPoint.y);
            if (outward == Vector2.zero)
            {
                // No way out reported — back off toward the centre.
                outward = horizontal.sqrMagnitude > 1e-6f ? -horizontal.normalized : Vector2.up;
            }

            // Only the worst point's penetration is reverted: the car stays flush, not embedded.
            var correction = horizontal + outward * -worst;
            position.x = correction.x;
            position.z = correction.y;

            var flat = new Vector2(velocity.x, velocity.z);
            float along = Vector2.Dot(flat, outward);
            // Only an inward velocity is reflected. -5 becomes +0.9 with restitution 0.18.
            if (along < 0f)
            {
                flat -= outward * (along * (1f + restitution));
            }

            // These defaults are literals that match ArenaLayout's constants. Changing one set
            // does not change the other.
            float damping = Mathf.Exp(-Mathf.Max(0f, tangentialDampingPerSecond)
                                      * Mathf.Max(0f, deltaTimeSeconds));
            var normalVelocity = outward * Vector2.Dot(flat, outward);
            var tangentialVelocity = flat - normalVelocity;
            // Only the motion along the barrier is damped. The rebound off it is kept.
            flat = normalVelocity + tangentialVelocity * damping;

            velocity.x = flat.x;
            velocity.z = flat.y;
            return true;
        }
    }
}
