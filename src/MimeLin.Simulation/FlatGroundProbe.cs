/*
 * Answers downward ray casts against a level plane clipped to a square and reports the contact
 * point. When run-off grip is on, it also reports grip and surface kind from ArenaLayout's escape
 * depth.
 */
using MimeLin.Core;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// A level slab at a fixed height, bounded by a square half-extent. <see cref="Unbounded"/>
    /// gives a practically infinite slab without run-off grip.
    /// </summary>
    public sealed class FlatGroundProbe : IGroundProbe
    {
        private readonly float _height;
        private readonly float _halfExtent;
        private readonly bool _runOffGrip;

        public FlatGroundProbe(float height = 0f, float halfExtent = ArenaLayout.GroundHalfExtentMeters,
            bool runOffGrip = true)
        {
            _height = height;
            _halfExtent = halfExtent;
            _runOffGrip = runOffGrip;
        }

        public static FlatGroundProbe Unbounded() => new FlatGroundProbe(0f, 100000f, false);

        public bool Probe(Vector3 origin, Vector3 direction, float maxDistance, out GroundHit hit)
        {
            hit = GroundHit.None;
            // Rejects rays that are level or point upward, which also keeps the division below
            // away from zero, and rejects origins already beneath the plane.
            if (direction.y >= -1e-6f || origin.y < _height)
            {
                return false;
            }

            // Distance along the ray to the plane: an origin 0.5 m up casting straight down gives
            // 0.5.
            float distance = (origin.y - _height) / -direction.y;
            if (distance < 0f || distance > maxDistance)
            {
                return false;
            }

            var point = origin + direction * distance;
            // Hits past the square's edge count as no ground; Unbounded's 100000 m half-extent
            // means this practically never triggers.
            if (Mathf.Abs(point.x) > _halfExtent || Mathf.Abs(point.z) > _halfExtent)
            {
                return false;
            }

            hit = new GroundHit
            {
                HasContact = true,
                Point = new Vector3(point.x, _height, point.z),
                Normal = Vector3.up,
                Distance = distance,
                // The same escape-depth test drives both grip and the reported surface.
                GripMultiplier = _runOffGrip
                    ? ArenaLayout.GripMultiplierAt(point.x, point.z)
                    : 1f,
                HasSurface = _runOffGrip,
                Surface = _runOffGrip && ArenaLayout.EscapeDepth(point.x, point.z) > 0f
                    ? SurfaceKind.RunoffAsphalt
                    : SurfaceKind.Asphalt
            };
            return true;
        }
    }
}
