using MimeLin.Core;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Planar ground probe whose surface type comes from a <see cref="TrackSurfaceMap"/> — the
    /// same map the renderer draws from, which keeps "drivable" and "visible" from diverging.
    /// Grip and rolling resistance come from the surface profile at the hit point.
    /// </summary>
    public sealed class TrackGroundProbe : IGroundProbe
    {
        /// <summary>The map this probe reads. Shared, never copied.</summary>
        public TrackSurfaceMap Map => _map;

        private readonly TrackSurfaceMap _map;
        private readonly float _height;

        public TrackGroundProbe(TrackSurfaceMap map, float height = 0f)
        {
            _map = map;
            _height = height;
        }

        public bool Probe(Vector3 origin, Vector3 direction, float maxDistance, out GroundHit hit)
        {
            hit = GroundHit.None;

            // Same plane geometry as FlatGroundProbe: contact where the ray crosses `_height`.
            if (direction.y >= -1e-6f || origin.y < _height)
            {
                // Rays pointing up, flat or nearly flat never hit, and neither do rays starting
                // below the plane. The tolerance keeps the division below away from near-zero
                // divisors.
                return false;
            }
            // direction.y is below -1e-6 here, so the distance is finite. For example, an origin
            // 1.5 m above the plane with direction.y -0.5 gives 3 m along the ray.
            float distance = (origin.y - _height) / -direction.y;
            // A plane further along the ray than maxDistance counts as no contact, and hit stays
            // GroundHit.None.
            if (distance < 0f || distance > maxDistance)
            {
                return false;
            }

            var point = origin + direction * distance;

            // The surface descriptor comes from TrackSurfaceMap.SurfaceAt; without a map the
            // ground reads as tarmac.
            var surface = _map != null ? _map.SurfaceAt(point.x, point.z) : SurfaceKind.Asphalt;
            // Grip and extra rolling resistance are looked up per surface kind, so each surface
            // kind always yields the same numbers.
            var profile = SurfaceProfile.Of(surface);
            // The point is pinned to the plane height, so float error in the distance never lifts
            // the contact. HasSurface is false without a map, even though Surface still reports
            // Asphalt.
            hit = new GroundHit
            {
                HasContact = true,
                Point = new Vector3(point.x, _height, point.z),
                Normal = Vector3.up,
                Distance = distance,
                Surface = surface,
                HasSurface = _map != null,
                GripMultiplier = profile.GripMultiplier,
                ExtraRollingResistance = profile.ExtraRollingResistance
            };
            return true;
        }
    }
}
