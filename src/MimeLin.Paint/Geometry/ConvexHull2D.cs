/*
 * Computes a convex hull by Andrew's monotone chain: the points are copied, sorted by X then Y and
 * stripped of duplicates, then a lower chain and an upper chain are built in one array, popping
 * the last point whenever it fails to make a strict left turn. Fewer than three distinct points,
 * or input that is all collinear, yields an empty path.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using UnityEngine;

namespace MimeLin.Paint.Geometry
{
    /// <summary>
    /// Andrew monotone chain convex hull solver over Clipper 2 points. Used here to
    /// build compact paint hulls derived from the swept footprint vertices.
    /// </summary>
    public static class ConvexHull2D
    {
        public static Path64 Compute(IReadOnlyList<Point64> points)
        {
            // Null or too-short input returns an empty path instead of throwing.
            if (points == null || points.Count < 3) return new Path64();

            var sorted = new List<Point64>(points);
            sorted.Sort(ComparePoints);

            // Remove duplicates before hull construction.
            int unique = 1;
            // Sorting puts equal points next to each other, so comparing each point with the last
            // kept one removes every duplicate in place.
            for (int index = 1; index < sorted.Count; index++)
            {
                if (sorted[index].X != sorted[unique - 1].X || sorted[index].Y != sorted[unique - 1].Y)
                    sorted[unique++] = sorted[index];
            }
            sorted.RemoveRange(unique, sorted.Count - unique);
            if (sorted.Count < 3) return new Path64();

            var hull = new Point64[sorted.Count * 2];
            int hullCount = 0;

            // Lower hull
            for (int pointIndex = 0; pointIndex < sorted.Count; pointIndex++)
            {
                // A cross product of zero also pops, so collinear points never become hull
                // vertices.
                while (hullCount >= 2 && Cross(hull[hullCount - 2], hull[hullCount - 1], sorted[pointIndex]) <= 0)
                    hullCount--;
                hull[hullCount++] = sorted[pointIndex];
            }

            // Upper hull
            int bottomCount = hullCount + 1;
            // The upper chain starts at the second-to-last point because the last point already
            // ends the lower chain, and the pop guard stops at one past the lower chain so it is
            // never cut back.
            for (int pointIndex = sorted.Count - 2; pointIndex >= 0; pointIndex--)
            {
                while (hullCount >= bottomCount && Cross(hull[hullCount - 2], hull[hullCount - 1], sorted[pointIndex]) <= 0)
                    hullCount--;
                hull[hullCount++] = sorted[pointIndex];
            }

            // The upper chain ends on the first point again, so the final entry is dropped: a unit
            // square fills five entries and gives a four-point path.
            var path = new Path64(hullCount - 1);
            for (int hullIndex = 0; hullIndex < hullCount - 1; hullIndex++) path.Add(hull[hullIndex]);
            return path.Count >= 3 ? path : new Path64();
        }

        private static int ComparePoints(Point64 a, Point64 b)
        {
            if (a.X != b.X) return a.X < b.X ? -1 : 1;
            if (a.Y != b.Y) return a.Y < b.Y ? -1 : 1;
            return 0;
        }

        private static long Cross(Point64 o, Point64 a, Point64 b)
        {
            long abx = a.X - o.X;
            long aby = a.Y - o.Y;
            long acx = b.X - o.X;
            long acy = b.Y - o.Y;
            return abx * acy - aby * acx;
        }
    }
}
