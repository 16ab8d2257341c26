/*
 * SweptHull builds the convex region a rectangular footprint covers between two poses.
 * WriteCorners writes each pose's four corners into the first and second halves of an eight-point
 * span. ConvexHull then sorts those points in place and runs a monotone chain into the hull span,
 * returning the vertex count.
 */
using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Simulation.Paint
{
    /// <summary>
    /// The region a body sweeps between two poses.
    ///
    /// Stamping each tick's footprint on its own leaves a trail with holes in it behind whatever moves
    /// quickly enough between ticks, so a sweep is the convex hull of the two footprints instead.
    /// </summary>
    public static class SweptHull
    {
        /// <summary>
        /// Corners needs at least eight slots. The hull span must hold the chain's intermediate
        /// points, up to fifteen for eight corners, which is why the ribbon space passes sixteen.
        /// </summary>
        public static int Build(
            Vector2 fromCentre, float fromHeadingRadians,
            Vector2 toCentre, float toHeadingRadians,
            float length, float width,
            System.Span<Vector2> corners, System.Span<Vector2> hull)
        {
            WriteCorners(corners.Slice(0, 4), fromCentre, fromHeadingRadians, length, width);
            WriteCorners(corners.Slice(4, 4), toCentre, toHeadingRadians, length, width);
            // The sort inside ConvexHull reorders corners, so they no longer stay in pose order
            // afterwards.
            return ConvexHull(corners, hull);
        }

        public static void WriteCorners(
            System.Span<Vector2> destination, Vector2 centre,
            float headingRadians, float length, float width)
        {
            float sinHeading = Mathf.Sin(headingRadians);
            float cosHeading = Mathf.Cos(headingRadians);
            float halfLength = length * 0.5f;
            float halfWidth = width * 0.5f;

            // Heading 0 gives nose (0, 1) and right (1, 0). Corners run front-right, front-left,
            // rear-left, rear-right.
            var nose = new Vector2(sinHeading, cosHeading);
            var right = new Vector2(cosHeading, -sinHeading);
            destination[0] = centre + nose * halfLength + right * halfWidth;
            destination[1] = centre + nose * halfLength - right * halfWidth;
            destination[2] = centre - nose * halfLength - right * halfWidth;
            destination[3] = centre - nose * halfLength + right * halfWidth;
        }

        /// <summary>Andrew's monotone chain, counter-clockwise, collinear points dropped.</summary>
        public static int ConvexHull(System.Span<Vector2> points, System.Span<Vector2> hull)
        {
            int pointCount = points.Length;

            // Insertion sort by x, then y.
            for (int i = 1; i < pointCount; i++)
            {
                var key = points[i];
                int j = i - 1;
                while (j >= 0 && (points[j].x > key.x || (points[j].x == key.x && points[j].y > key.y)))
                {
                    points[j + 1] = points[j];
                    j--;
                }

                points[j + 1] = key;
            }

            int count = 0;

            for (int i = 0; i < pointCount; i++)
            {
                // Popping on Cross <= 0 removes every non-left turn, so collinear points drop out
                // and the chain stays counter-clockwise.
                while (count >= 2 && Cross(hull[count - 2], hull[count - 1], points[i]) <= 0)
                {
                    count--;
                }

                hull[count++] = points[i];
            }

            // This keeps the upper pass from popping the lower chain's last point.
            int lowerLimit = count + 1;
            for (int i = pointCount - 2; i >= 0; i--)
            {
                while (count >= lowerLimit && Cross(hull[count - 2], hull[count - 1], points[i]) <= 0)
                {
                    count--;
                }

                hull[count++] = points[i];
            }

            // The final push repeats the first point, so it is dropped. Eight identical corners
            // return 2, which callers treat as no hull.
            return Mathf.Max(0, count - 1);
        }

        /// <summary>
        /// This is positive when origin, a, b turn counter-clockwise.
        /// </summary>
        public static float Cross(Vector2 origin, Vector2 a, Vector2 b) =>
            (a.x - origin.x) * (b.y - origin.y) - (a.y - origin.y) * (b.x - origin.x);
    }
}
