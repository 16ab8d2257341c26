using Clipper2Lib;
using UnityEngine;

namespace MimeLin.Paint.Geometry
{
    /// <summary>
    /// Builds the deterministic shape painted by the drift tube.
    /// A single segment is the convex hull of its two footprint rectangles. A sampled path is the
    /// union of those segment hulls, so a sharp corner cannot be bridged by a straight
    /// chord across open space (the concave region in between is preserved).
    /// </summary>
    public static class SweptFootprintBuilder
    {
        /// <summary>Convex hull over the eight corners of two footprints.</summary>
        public static Path64 BuildSegment(in FootprintPose from, in FootprintPose to, float length, float width)
        {
            var points = new Point64[FootprintGeometry.CornerCount * 2];
            WriteCorners(in from, length, width, points, 0);
            WriteCorners(in to, length, width, points, FootprintGeometry.CornerCount);
            // For straight motion between the two poses, the hull of both rectangles covers every
            // intermediate rectangle position.
            return ConvexHull2D.Compute(points);
        }

        private static void WriteCorners(in FootprintPose pose, float length, float width, Point64[] target, int offset)
        {
            var corners = FootprintGeometry.ComputeCorners(in pose, length, width);
            for (int index = 0; index < FootprintGeometry.CornerCount; index++) target[offset + index] = GeometryScale.ToClipper(corners[index]);
        }

        /// <summary>
        /// Subdivides a transition using the sampling thresholds and returns
        /// one closed hull per consecutive pair of approximation poses.
        /// </summary>
        public static Paths64 BuildSweep(in FootprintPose from, in FootprintPose to, float length, float width,
                                         in SamplingThresholds thresholds)
        {
            var paths = new Paths64();
            // With zero sub-steps the loop never runs and the sweep is empty.
            int subSteps = FootprintSampler.RequiredSubSteps(in from, in to, length, width, in thresholds);

            FootprintPose previousPose = from;
            for (int step = 1; step <= subSteps; step++)
            {
                // With 4 sub-steps, t runs 0.25, 0.5, 0.75, 1, so the last pose is exactly `to`.
                float t = (float)step / subSteps;
                FootprintPose currentPose = FootprintPose.Lerp(from, to, t);
                Path64 segment = BuildSegment(in previousPose, in currentPose, length, width);
                // Degenerate hulls with fewer than three points enclose no area and are skipped.
                if (segment.Count >= 3) paths.Add(segment);
                previousPose = currentPose;
            }

            return paths;
        }

        /// <summary>
        /// Unions multi-segment sweeps into non-overlapping polygons. A single hull is
        /// returned as its original path.
        /// </summary>
        public static Paths64 Merge(Paths64 segments)
        {
            if (segments == null || segments.Count == 0) return new Paths64();
            if (segments.Count == 1)
            {
                // The caller's Path64 is placed in the result as is, not copied; use Clone before
                // mutating it.
                var single = new Paths64();
                single.Add(segments[0]);
                return single;
            }
            // NonZero fills the overlap between consecutive hulls once, leaving non-overlapping
            // output.
            return Clipper.Union(segments, FillRule.NonZero);
        }

        public static Paths64 BuildMergedSweep(in FootprintPose from, in FootprintPose to, float length, float width,
                                               in SamplingThresholds thresholds)
        {
            return Merge(BuildSweep(in from, in to, length, width, in thresholds));
        }

        /// <summary>Axis-aligned bounds of the paths on the Clipper grid.</summary>
        public static Rect64 Bounds(Paths64 paths)
        {
            // Empty input gives a default (zero) rectangle, the same as input with no points.
            if (paths == null || paths.Count == 0) return default;
            long left = long.MaxValue, bottom = long.MaxValue, right = long.MinValue, top = long.MinValue;
            foreach (Path64 path in paths)
            {
                foreach (Point64 point in path)
                {
                    if (point.X < left) left = point.X;
                    if (point.X > right) right = point.X;
                    if (point.Y < bottom) bottom = point.Y;
                    if (point.Y > top) top = point.Y;
                }
            }

            // Paths with no points leave the sentinels crossed, which also yields the default
            // rectangle.
            return left > right || bottom > top
                ? default
                : new Rect64(left, bottom, right, top);
        }

        public static Paths64 Clone(System.Collections.Generic.IEnumerable<Path64> paths)
        {
            var result = new Paths64();
            if (paths == null) return result;
            // Each path is copied, so the result can be edited without touching the source.
            foreach (Path64 path in paths) result.Add(new Path64(path));
            return result;
        }
    }
}
