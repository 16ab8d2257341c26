using System.Collections.Generic;
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// Polygon-to-bitmap rasterisation for the surface map bake.
    ///
    /// Each row is filled from the sorted crossings of a scanline with the outer ring and every
    /// hole, which is the even-odd rule applied a row at a time.
    ///
    /// The scanline is placed at the *centre* of each row, and the same half-open comparison as
    /// the ray test decides which edges it crosses, so an edge lying exactly on a row centre is
    /// not counted at all.
    /// </summary>
    public static class TrackRasteriser
    {
        /// <summary>
        /// Fills every cell whose centre the surface contains. Writes straight into the caller's
        /// array.
        /// </summary>
        public static void Fill(TrackSurface surface, in TrackGrid grid, byte[] cells)
        {
            // Fewer than three vertices enclose no area, and nothing is written.
            if (surface.Outer == null || surface.Outer.Count < 3)
            {
                return;
            }

            var crossings = new List<float>(32);
            // Cells hold the surface kind as a byte and are overwritten unconditionally, so where
            // surfaces overlap the later Fill wins.
            byte kind = (byte)surface.Kind;

            // Only scan the band the surface actually occupies. Without this, every rotated
            // keep-out polygon would be walked across the full height of the map.
            var range = TrackBounds.Empty;
            foreach (Vector2 v in surface.Outer)
            {
                range = range.Encapsulate(v);
            }

            // Rows are clamped to the grid, so a surface partly off the map only scans the rows
            // inside it.
            int lo = Mathf.Max(0, grid.RowOf(range.MinZ));
            int hi = Mathf.Min(grid.CellsPerSide - 1, grid.RowOf(range.MaxZ));

            for (int row = lo; row <= hi; row++)
            {
                float y = grid.CellCentre(0, row).y;

                crossings.Clear();
                CollectCrossings(surface.Outer, y, crossings);
                // Hole crossings join the same list. After sorting, the pairs alternate inside and
                // outside, and a hole's interior falls between pairs.
                foreach (List<Vector2> hole in surface.Holes)
                {
                    CollectCrossings(hole, y, crossings);
                }

                // A row touching the ring at most once has no span to fill.
                if (crossings.Count < 2)
                {
                    continue;
                }

                crossings.Sort();

                // Crossings are taken in pairs (0,1), (2,3) and so on. An odd crossing left at the
                // end is ignored.
                for (int i = 0; i + 1 < crossings.Count; i += 2)
                {
                    // The end columns come from the crossings, so their centres may fall outside
                    // the span. The check below drops those cells.
                    int first = Mathf.Max(0, grid.ColumnOf(crossings[i]));
                    int last = Mathf.Min(grid.CellsPerSide - 1, grid.ColumnOf(crossings[i + 1]));

                    int rowBase = row * grid.CellsPerSide;
                    for (int col = first; col <= last; col++)
                    {
                        float x = grid.CellCentre(col, row).x;

                        // A run can be one cell wide; cells outside the true span stay untouched.
                        if (x < crossings[i] || x > crossings[i + 1])
                        {
                            continue;
                        }
                        cells[rowBase + col] = kind;
                    }
                }
            }
        }

        /// <summary>x positions where a horizontal line at height <paramref name="y"/> enters or leaves the ring.</summary>
        private static void CollectCrossings(List<Vector2> ring, float y, List<float> crossings)
        {
            if (ring == null || ring.Count < 3)
            {
                return;
            }

            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Vector2 a = ring[i];
                Vector2 b = ring[j];

                // Half-open test: an edge counts only when exactly one end lies above y.
                // Horizontal edges never count, and a vertex exactly on y is counted once between
                // its two edges.
                if ((a.y > y) == (b.y > y))
                {
                    continue;
                }

                // a.y and b.y differ here, because one is above y and the other is not, so the
                // division is never by zero.
                crossings.Add((b.x - a.x) * (y - a.y) / (b.y - a.y) + a.x);
            }
        }

        /// <summary>
        /// Stamps a barrier's thickened footprint into the cells, whatever surface the authoring
        /// put underneath it.
        /// </summary>
        public static void Stamp(TrackBarrier barrier, in TrackGrid grid, byte[] cells)
        {
            StampBand(barrier.Points, barrier.Closed, barrier.ThicknessMetres, SurfaceKind.Barrier, in grid, cells);
        }

        /// <summary>Stamps a kerb band into the cells, whatever surface lies underneath it.</summary>
        public static void Stamp(TrackKerb kerb, in TrackGrid grid, byte[] cells)
        {
            StampBand(kerb.Points, kerb.Closed, kerb.WidthMetres, SurfaceKind.Kerb, in grid, cells);
        }

        /// <summary>
        /// Shared band stamp: every cell whose centre lies within half the band's width of one of
        /// its segments takes the band's surface.
        /// </summary>
        private static void StampBand(
            List<Vector2> points,
            bool closed,
            float widthMetres,
            SurfaceKind surface,
            in TrackGrid grid,
            byte[] cells)
        {
            if (points == null || points.Count < 2)
            {
                return;
            }

            // At least one cell wide, so a band narrower than a cell still stamps the cells it
            // runs through rather than rounding its own outline down to nothing.
            float half = Mathf.Max(grid.CellSizeMetres, widthMetres) * 0.5f;
            byte kind = (byte)surface;

            // A closed band adds the segment from the last point back to the first.
            int segments = closed ? points.Count : points.Count - 1;
            for (int s = 0; s < segments; s++)
            {
                Vector2 from = points[s];
                Vector2 to = points[(s + 1) % points.Count];

                // Each segment's box is grown by half the width on every side and clamped to the
                // grid.
                int colLow = Mathf.Max(0, grid.ColumnOf(Mathf.Min(from.x, to.x) - half));
                int colHigh = Mathf.Min(grid.CellsPerSide - 1, grid.ColumnOf(Mathf.Max(from.x, to.x) + half));
                int rowLow = Mathf.Max(0, grid.RowOf(Mathf.Min(from.y, to.y) - half));
                int rowHigh = Mathf.Min(grid.CellsPerSide - 1, grid.RowOf(Mathf.Max(from.y, to.y) + half));

                for (int row = rowLow; row <= rowHigh; row++)
                {
                    int rowBase = row * grid.CellsPerSide;
                    for (int col = colLow; col <= colHigh; col++)
                    {
                        // Each segment stamps a capsule, so joints come out rounded and
                        // overlapping cells are simply written twice.
                        if (DistanceToSegment(grid.CellCentre(col, row), from, to) > half)
                        {
                            continue;
                        }
                        // Written whatever lies underneath, so whichever stamp runs last wins.
                        cells[rowBase + col] = kind;
                    }
                }
            }
        }

        /// <summary>Distance from a point to a segment, clamped at both ends.</summary>
        private static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float denominator = ab.sqrMagnitude;
            // A segment of near-zero length is treated as a point, which avoids dividing by almost
            // nothing.
            if (denominator <= 1e-9f)
            {
                return Vector2.Distance(point, a);
            }

            // Clamping t keeps the nearest point on the segment. A projection past b snaps to b.
            float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / denominator);
            return Vector2.Distance(point, a + ab * t);
        }

        /// <summary>
        /// Stamps the keep-out frame: every cell within <paramref name="thicknessMetres"/> of the
        /// map edge, at least one cell deep.
        ///
        /// Applied on top of whatever the authored surfaces produced, so an asphalt band running
        /// into the canvas edge cannot put the car flush against it.
        /// </summary>
        public static void Frame(in TrackGrid grid, byte[] cells, float thicknessMetres)
        {
            // A 3 m frame on 0.5 m cells is 6 cells deep. A zero thickness still gives 1 cell.
            int frameCells = Mathf.Max(1, Mathf.CeilToInt(thicknessMetres / grid.CellSizeMetres));
            byte nothing = (byte)SurfaceKind.OutOfBounds;
            int last = grid.CellsPerSide - 1;

            for (int row = 0; row < grid.CellsPerSide; row++)
            {
                // On a 100-cell side with a 6-cell frame, this covers rows 0–5 and 94–99.
                bool rowInFrame = row < frameCells || row > last - frameCells;
                int rowBase = row * grid.CellsPerSide;
                for (int col = 0; col < grid.CellsPerSide; col++)
                {
                    bool colInFrame = col < frameCells || col > last - frameCells;
                    if (rowInFrame || colInFrame)
                    {
                        cells[rowBase + col] = nothing;
                    }
                }
            }
        }
    }
}
