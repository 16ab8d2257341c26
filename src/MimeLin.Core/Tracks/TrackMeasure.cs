using System.Collections.Generic;
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>Lengths of authored polylines, metres.</summary>
    public static class TrackMeasure
    {
        /// <summary>Sum of the segments; a closed line adds the one from the last point back to the first.</summary>
        public static float PolylineLength(IReadOnlyList<Vector2> points, bool closed)
        {
            // Fewer than two points make no segment, so null, empty and single-point lines all
            // measure zero.
            if (points == null || points.Count < 2)
            {
                return 0f;
            }

            float length = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                length += Vector2.Distance(points[i - 1], points[i]);
            }

            // A closed line adds the segment from the last point back to the first. For a unit
            // square's four corners, that is 3 m open and 4 m closed.
            return closed ? length + Vector2.Distance(points[points.Count - 1], points[0]) : length;
        }
    }

    /// <summary>
    /// A smooth curve through authored points: a Catmull-Rom spline sampled at most
    /// <c>spacingMetres</c> apart along each span, so the corners of a hand-drawn line round off.
    /// </summary>
    public static class TrackCurve
    {
        /// <summary>A loop; a last point repeating the first is the same point and is dropped.</summary>
        public static List<Vector2> ResampleClosed(IReadOnlyList<Vector2> points, float spacingMetres)
        {
            int count = points.Count;
            // A repeated closing point would make the wrap-around span zero long. Span still emits
            // one sample for it, so the loop would carry a doubled point.
            if (count > 1 && points[count - 1] == points[0])
            {
                count--;
            }

            var curve = new List<Vector2>();
            for (int i = 0; i < count; i++)
            {
                // Indices wrap modulo the point count, so the first span takes the last point as
                // its outer neighbour and the last span ends on the first point.
                Span(points[(i + count - 1) % count], points[i], points[(i + 1) % count], points[(i + 2) % count],
                    spacingMetres, curve);
            }

            return curve;
        }

        /// <summary>From the first point to the last, both kept.</summary>
        public static List<Vector2> ResampleOpen(IReadOnlyList<Vector2> points, float spacingMetres)
        {
            int last = points.Count - 1;
            var curve = new List<Vector2>();
            for (int i = 0; i < last; i++)
            {
                // At each open end the missing neighbour is clamped to the end point itself, which
                // keeps the curve ending exactly on the first and last points.
                Span(points[Mathf.Max(0, i - 1)], points[i], points[i + 1], points[Mathf.Min(last, i + 2)],
                    spacingMetres, curve);
            }

            // Span never emits its own end point, so the final point has to be added here.
            curve.Add(points[last]);
            return curve;
        }

        /// <summary>The span from <paramref name="p1"/> to <paramref name="p2"/>, its end left to the next span.</summary>
        private static void Span(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float spacingMetres, List<Vector2> curve)
        {
            // Samples per span: a 5 m span at 2 m spacing gives ceil(2.5) = 3 samples, at t = 0,
            // 1/3 and 2/3. The minimum of one still emits p1 for coincident points.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(p1, p2) / spacingMetres));
            for (int s = 0; s < steps; s++)
            {
                float t = (float)s / steps;
                // Uniform Catmull-Rom form: at t = 0 this gives exactly p1, and at t = 1 it would
                // give p2, which is the next span's first sample.
                curve.Add((p1 * 2f + (p2 - p0) * t + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * (t * t)
                    + (p1 * 3f - p0 - p2 * 3f + p3) * (t * t * t)) * 0.5f);
            }
        }
    }
}
