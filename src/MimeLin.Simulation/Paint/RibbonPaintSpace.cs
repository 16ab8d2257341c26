using System;
using System.Collections.Generic;
using MimeLin.Core;
using MimeLin.Core.Tracks;
using Vec2 = UnityEngine.Vector2;
using UnityEngine;

namespace MimeLin.Simulation.Paint
{
    /// <summary>
    /// The track as the paint grid: rows run along the ribbon's distance, columns across its band.
    ///
    /// A cell belongs to a row by its distance at the cell centre and to a column by its offset at the
    /// cell centre.
    /// </summary>
    public sealed class RibbonPaintSpace : IPaintSpace
    {
        private readonly TrackRibbon _ribbon;
        private readonly IPaintableRegion _paintable;

        /// <summary>
        /// The metres the row window reaches past both projected centres, so the footprint's ends
        /// ahead of and behind its centre are covered.
        /// </summary>
        private const float BoundSlackMeters = 3.0f;

        public RibbonPaintSpace(TrackRibbon ribbon, IPaintableRegion paintable, float cellSizeMeters)
        {
            _ribbon = ribbon ?? throw new System.ArgumentNullException(nameof(ribbon));
            _paintable = paintable ?? ArenaPaintableRegion.Instance;
            CellSizeMeters = cellSizeMeters > 0f ? cellSizeMeters : PaintGrid.ArenaCellSizeMeters;

            // Rounded up to whole chunks so the chunks tile the grid evenly.
            Rows = PaintGrid.RoundToWholeChunks(Mathf.CeilToInt(ribbon.LengthMeters / CellSizeMeters));
            Columns = PaintGrid.RoundToWholeChunks(Mathf.CeilToInt(ribbon.WidthMeters / CellSizeMeters));
            // From the rounded row count, so the rows end exactly at the ribbon's end and each can
            // be shorter than a cell.
            MetersPerRow = ribbon.LengthMeters / Rows;
            // Built from the rounded columns, so the band can be wider than the ribbon itself.
            HalfBandMeters = Columns * CellSizeMeters * 0.5f;
        }

        public int Columns { get; }

        public int Rows { get; }

        public float CellSizeMeters { get; }

        /// <summary>
        /// The metres a row spans along the centreline.
        /// </summary>
        public float MetersPerRow { get; }

        /// <summary>
        /// Half the band width — the column that holds offset zero.
        /// </summary>
        public float HalfBandMeters { get; }

        public TrackRibbon Ribbon => _ribbon;

        public IPaintableRegion PaintableRegion => _paintable;

        /// <summary>
        /// The distance of a row's centre along the centreline, in metres.
        /// </summary>
        public float DistanceOfRow(int row) => (row + 0.5f) * MetersPerRow;

        /// <summary>
        /// The offset of a column across the band, in metres.
        /// </summary>
        public float OffsetOfColumn(int column) =>
            (column + 0.5f) * CellSizeMeters - HalfBandMeters;

        public Vec2 CentreOfCell(int column, int row) =>
            _ribbon.PointAt(DistanceOfRow(row), OffsetOfColumn(column));

        public float AreaOfCell(int column, int row)
        {
            float area = MetersPerRow * CellSizeMeters
                * _ribbon.AreaFactorAt(DistanceOfRow(row), OffsetOfColumn(column));
            return Mathf.Max(0f, area);
        }

        public bool IsPaintable(int column, int row)
        {
            var c = CentreOfCell(column, row);
            return _paintable.IsPaintable(c.x, c.y);
        }

        public void CollectSweep(
            Vec2 fromCentre, float fromHeadingRadians,
            Vec2 toCentre, float toHeadingRadians,
            float length, float width,
            List<int> cells)
        {
            Span<Vec2> corners = stackalloc Vec2[8];
            Span<Vec2> hull = stackalloc Vec2[16];
            int hullCount = SweptHull.Build(
                fromCentre, fromHeadingRadians, toCentre, toHeadingRadians,
                length, width, corners, hull);
            // Fewer than three points enclose no area, so there is nothing to fill.
            if (hullCount < 3)
            {
                return;
            }

            // Project both ends onto the centreline.
            if (!_ribbon.TryProject(fromCentre, out float fromDistance, out _)
                || !_ribbon.TryProject(toCentre, out float toDistance, out _))
            {
                return;
            }

            float lap = _ribbon.LengthMeters;
            if (_ribbon.IsClosed)
            {
                // Pick the representative of the far end nearer the near end — so a hull between
                // lap-end 400 and lap-start 10 fills across 400..410, not down through the whole lap.
                float delta = toDistance - fromDistance;
                if (delta > lap * 0.5f) toDistance -= lap;
                else if (delta < -lap * 0.5f) toDistance += lap;
            }

            float minDistance = Mathf.Min(fromDistance, toDistance) - BoundSlackMeters;
            float maxDistance = Mathf.Max(fromDistance, toDistance) + BoundSlackMeters;
            // Floor keeps rows below zero negative: with 0.5 m rows, a window starting at -2.5 m
            // begins at row -5.
            int firstRow = Mathf.FloorToInt(minDistance / MetersPerRow);
            int lastRow = Mathf.FloorToInt(maxDistance / MetersPerRow);

            // The hull's own rotation fixes which side is inside its edges.
            float orientation = SignedArea(hull.Slice(0, hullCount)) >= 0f ? 1f : -1f;

            for (int row = firstRow; row <= lastRow; row++)
            {
                int lapRow;
                if (_ribbon.IsClosed)
                {
                    // Rows past either end of the lap wrap round (negative rows by euclidean modulo).
                    lapRow = row % Rows;
                    // C# % keeps the dividend's sign, so -5 % Rows is -5 and needs Rows added.
                    if (lapRow < 0) lapRow += Rows;
                }
                else
                {
                    // An open ribbon has no cells past its ends, so those rows are dropped.
                    if (row < 0 || row >= Rows)
                    {
                        continue;
                    }

                    lapRow = row;
                }
                FillRow(lapRow, hull.Slice(0, hullCount), orientation, cells);
            }
        }

        /// <summary>
        /// The columns of one row the convex hull fills, clipped to the band against each hull edge in
        /// turn, and appended as global cell indices when paintable.
        /// </summary>
        private void FillRow(int row, System.Span<Vec2> hull, float orientation, List<int> cells)
        {
            float distance = DistanceOfRow(row);
            // The row is treated as a straight line, centre + left * offset; the hull is clipped
            // to an interval of offsets along it.
            var centre = _ribbon.PointAt(distance, 0f);
            var left = _ribbon.LeftAt(distance);
            float start = -HalfBandMeters;
            float end = HalfBandMeters;

            for (int i = 0; i < hull.Length; i++)
            {
                var a = hull[i];
                var b = hull[(i + 1) % hull.Length];
                float edgeX = b.x - a.x;
                float edgeY = b.y - a.y;

                // How fast the inside value grows per metre of offset; its sign says which end of
                // the interval this edge bounds.
                float slope = orientation * (edgeX * left.y - edgeY * left.x);
                float levelDistance = centre.y - a.y;
                float inside = orientation * (edgeX * levelDistance - edgeY * (centre.x - a.x));
                if (Mathf.Abs(slope) < 1e-7f)
                {
                    // An edge parallel to the row keeps one inside value all along it; outside
                    // means the whole row is empty.
                    if (inside < 0f)
                    {
                        return;
                    }

                    continue;
                }

                float offset = -inside / slope;
                if (slope > 0f)
                {
                    // Increasing offset moves the point further inside the edge.
                    if (offset > start)
                    {
                        start = offset;
                    }
                }
                else if (offset < end)
                {
                    end = offset;
                }

                if (start > end)
                {
                    return;
                }
            }

            // First and last columns whose centre lies in start..end: with 0.5 m cells, a 4 m half
            // band and start -1.0, 3 / 0.5 - 0.5 = 5.5 gives column 6, centre -0.75 m.
            int first = Mathf.Max(0, Mathf.CeilToInt((start + HalfBandMeters) / CellSizeMeters - 0.5f));
            int last = Mathf.Min(Columns - 1, Mathf.FloorToInt((end + HalfBandMeters) / CellSizeMeters - 0.5f));

            // Cells are indexed row-major: row * Columns + column.
            int rowBase = row * Columns;
            for (int column = first; column <= last; column++)
            {
                // Tested on the same straight line the hull was clipped against.
                var point = centre + left * OffsetOfColumn(column);
                if (_paintable.IsPaintable(point.x, point.y))
                {
                    cells.Add(rowBase + column);
                }
            }
        }

        /// <summary>
        /// The signed area, counter-clockwise positive — the shoelace formula.
        /// </summary>
        private static float SignedArea(System.Span<Vec2> polygon)
        {
            float area = 0f;
            for (int i = 0; i < polygon.Length; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Length];
                area += a.x * b.y - b.x * a.y;
            }

            return area * 0.5f;
        }
    }
}
