using System.Collections.Generic;
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// Planar predicates over a <see cref="TrackSurface"/>'s rings.
    ///
    /// The even-odd rule is why holes work without anyone thinking about cut vertices or bridge
    /// edges: a point lies on the surface iff it is inside the outer ring and inside none of the
    /// holes.
    ///
    /// Inside and outside are topological here; winding order is not consulted by the
    /// containment tests.
    /// </summary>
    public static class TrackPolygon
    {
        /// <summary>Horizontal ray crossing test against one ring.</summary>
        public static bool ContainsRing(List<Vector2> ring, Vector2 point)
        {
            // A null ring or one with fewer than three vertices encloses nothing, so every point
            // is reported outside.
            if (ring == null || ring.Count < 3)
            {
                return false;
            }

            bool inside = false;
            // j trails i and starts at the last vertex, so the closing edge from last back to
            // first is tested too; rings need not repeat their first vertex.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Vector2 a = ring[i];
                Vector2 b = ring[j];

                // The half-open comparison counts a vertex level with the ray exactly once and
                // keeps edges *along* the ray out of the count entirely.
                bool spans = (a.y > point.y) != (b.y > point.y);
                if (!spans)
                {
                    continue;
                }

                // Where the edge meets the ray's line. spans guarantees a.y and b.y differ, so the
                // divisor is never zero. For a=(0,0), b=(4,2) and point.y=1, x = 4·1/2 + 0 = 2.
                float x = (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x;
                if (point.x < x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>Inside the outer ring and outside every hole.</summary>
        public static bool Contains(TrackSurface surface, Vector2 point)
        {
            if (!ContainsRing(surface.Outer, point))
            {
                return false;
            }

            foreach (List<Vector2> hole in surface.Holes)
            {
                if (ContainsRing(hole, point))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Shoelace signed area, positive for a counter-clockwise ring in this file's 2D space.
        /// </summary>
        public static float SignedArea(List<Vector2> ring)
        {
            if (ring == null || ring.Count < 3)
            {
                return 0f;
            }

            float sum = 0f;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                // The unit square (0,0),(1,0),(1,1),(0,1) sums to 2, giving an area of 1.
                sum += ring[j].x * ring[i].y - ring[i].x * ring[j].y;
            }
            return sum * 0.5f;
        }

        /// <summary>Net area: the outer area less every hole, orientation notwithstanding.</summary>
        public static float Area(TrackSurface surface)
        {
            // Magnitudes make the result independent of ring winding; the clamp stops holes that
            // together cover more than the outer ring from giving a negative area.
            float area = Mathf.Abs(SignedArea(surface.Outer));
            foreach (List<Vector2> hole in surface.Holes)
            {
                area -= Mathf.Abs(SignedArea(hole));
            }
            return Mathf.Max(0f, area);
        }
    }
}
