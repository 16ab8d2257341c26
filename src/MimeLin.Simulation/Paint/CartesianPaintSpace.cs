/*
 * Maps world X/Z positions onto a rectangle of equal square cells centred on CentreMeters, and
 * turns a vehicle footprint swept between two poses into flat cell indices (row * Columns +
 * column). CollectSweep has SweptHull build a convex outline of the sweep. ScanConvex then walks
 * every grid row whose centre line crosses that outline and appends each cell whose centre lies
 * inside and that the region reports as paintable. Column and row counts are rounded by
 * PaintGrid.RoundToWholeChunks, and all extent and index maths uses the rounded values.
 */
using System;
using System.Collections.Generic;
using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Simulation.Paint
{
    /// <summary>
    /// O espaço de pintura regular: um retângulo de células quadradas do mesmo tamanho.
    /// </summary>
    public sealed class CartesianPaintSpace : IPaintSpace
    {
        private readonly IPaintableRegion _paintable;

        public CartesianPaintSpace(
            IPaintableRegion paintable,
            float cellSizeMeters,
            Vector2 centreMeters,
            int columns,
            int rows)
        {
            // A null region falls back to ArenaPaintableRegion.Instance, so _paintable is never
            // null after construction.
            _paintable = paintable ?? ArenaPaintableRegion.Instance;
            // A zero, negative or NaN size becomes 0.1 m, so ColumnOf and RowOf never divide by
            // zero or flip sign.
            CellSizeMeters = cellSizeMeters > 0f ? cellSizeMeters : 0.1f;
            CentreMeters = centreMeters;
            Columns = PaintGrid.RoundToWholeChunks(columns);
            Rows = PaintGrid.RoundToWholeChunks(rows);
        }

        public int Columns { get; }

        public int Rows { get; }

        public float CellSizeMeters { get; }

        /// <summary>
        /// The y component holds world Z, not height.
        /// </summary>
        public Vector2 CentreMeters { get; }

        public IPaintableRegion PaintableRegion => _paintable;

        public float CellAreaSquareMeters => CellSizeMeters * CellSizeMeters;

        public float ExtentXMeters => Columns * CellSizeMeters;

        public float ExtentZMeters => Rows * CellSizeMeters;

        /// <summary>
        /// Shifts x so the grid's left edge is 0, divides by the cell size and floors. For a 5 m
        /// wide grid centred at x = 0 with 0.5 m cells, x = -2.4 gives 0.2, which is column 0, and
        /// x = -2.6 gives -0.2, which is column -1. Results can fall outside 0..Columns-1, so
        /// callers clamp them.
        /// </summary>
        public int ColumnOf(float worldX) =>
            Mathf.FloorToInt((worldX - CentreMeters.x + (ExtentXMeters * 0.5f)) / CellSizeMeters);

        public int RowOf(float worldZ) =>
            Mathf.FloorToInt((worldZ - CentreMeters.y + (ExtentZMeters * 0.5f)) / CellSizeMeters);

        /// <summary>
        /// Inverse of ColumnOf and RowOf at the cell middle. In the 5 m example, column 0 is
        /// centred at 0.25 - 2.5 = -2.25.
        /// </summary>
        public Vector2 CentreOfCell(int column, int row) => new(
            ((column + 0.5f) * CellSizeMeters) - (ExtentXMeters * 0.5f) + CentreMeters.x,
            ((row + 0.5f) * CellSizeMeters) - (ExtentZMeters * 0.5f) + CentreMeters.y);

        /// <summary>
        /// Every cell is the same size, so the indices are ignored.
        /// </summary>
        public float AreaOfCell(int column, int row) => CellAreaSquareMeters;

        /// <summary>
        /// Paintability is judged only at the cell centre, not over the whole cell.
        /// </summary>
        public bool IsPaintable(int column, int row)
        {
            Vector2 centre = CentreOfCell(column, row);
            return _paintable.IsPaintable(centre.x, centre.y);
        }

        public void CollectSweep(
            Vector2 fromCentre,
            float fromHeadingRadians,
            Vector2 toCentre,
            float toHeadingRadians,
            float length,
            float width,
            List<int> cells)
        {
            Span<Vector2> sourceCorners = stackalloc Vector2[8];
            Span<Vector2> corners = stackalloc Vector2[16];
            // The hull points go into the 16-slot buffer, and count tells how many of them are
            // valid.
            int count = SweptHull.Build(
                fromCentre,
                fromHeadingRadians,
                toCentre,
                toHeadingRadians,
                length,
                width,
                sourceCorners,
                corners);
            // Fewer than three points enclose no area, so nothing is appended. The list is never
            // cleared here; callers own its contents.
            if (count < 3)
            {
                return;
            }

            ScanConvex(corners.Slice(0, count), cells);
        }

        /// <summary>
        /// Percorre o invólucro convexo linha a linha: os cruzamentos das arestas com o centro
        /// de cada linha dão o intervalo de colunas, e cada célula pintável dentro dele entra.
        /// </summary>
        private void ScanConvex(Span<Vector2> hull, List<int> destination)
        {
            // The hull's Z range limits which rows can be touched.
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            for (int i = 0; i < hull.Length; i++)
            {
                lowest = Mathf.Min(lowest, hull[i].y);
                highest = Mathf.Max(highest, hull[i].y);
            }

            // Both ends are clamped to the grid. If the hull lies wholly outside it, firstRow ends
            // above lastRow and no row is scanned.
            int firstRow = Mathf.Max(0, RowOf(lowest));
            int lastRow = Mathf.Min(Rows - 1, RowOf(highest));
            for (int row = firstRow; row <= lastRow; row++)
            {
                // Each row is sampled only along its centre line. Any column gives the same Z.
                float z = CentreOfCell(0, row).y;
                float left = float.MaxValue;
                float right = float.MinValue;
                for (int edge = 0; edge < hull.Length; edge++)
                {
                    Vector2 from = hull[edge];
                    Vector2 to = hull[(edge + 1) % hull.Length];
                    // One endpoint must be at or below z and the other strictly above. This skips
                    // horizontal edges, so the division below never has a zero denominator, and a
                    // vertex lying exactly on z is not counted twice by one edge.
                    if (from.y <= z && to.y > z || to.y <= z && from.y > z)
                    {
                        // Linear interpolation along the edge. From (0,0) to (2,4) with z = 1,
                        // fraction = 0.25 and x = 0.5.
                        float fraction = (z - from.y) / (to.y - from.y);
                        float x = from.x + (fraction * (to.x - from.x));
                        left = Mathf.Min(left, x);
                        right = Mathf.Max(right, x);
                    }
                }

                // No crossing means the row's centre line misses the hull, even if the hull
                // overlaps part of the row.
                if (left > right)
                {
                    continue;
                }

                int firstColumn = Mathf.Max(0, ColumnOf(left));
                int lastColumn = Mathf.Min(Columns - 1, ColumnOf(right));
                int rowStart = row * Columns;
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    Vector2 centre = CentreOfCell(column, row);
                    // Flooring in ColumnOf can pick a first column whose centre lies left of
                    // `left`. This test keeps only cells whose centre is inside the span.
                    if (centre.x >= left && centre.x <= right &&
                        _paintable.IsPaintable(centre.x, centre.y))
                    {
                        // Appends without de-duplication, so repeated calls on the same list can
                        // add the same index more than once.
                        destination.Add(rowStart + column);
                    }
                }
            }
        }
    }
}
