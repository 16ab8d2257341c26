using System;
using System.Collections.Generic;
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// How <see cref="TrackGeometryBaker"/> rasterises geometry.
    /// </summary>
    public struct TrackBakeOptions
    {
        /// <summary>Metres per texel. One cell is what the sampler treats as "the road".</summary>
        public float MetresPerTexel;
        /// <summary>Open ground around the tightest geometry. See <see cref="TrackGrid"/>.</summary>
        public float MarginMetres;
        /// <summary>Band rasterised around the out-of-bounds frame.</summary>
        public float FrameThicknessMetres;
        /// <summary>Hard cap on the grid's side. Area, and so memory and bake time, is its square.</summary>
        public int MaximumCellsPerSide;
        /// <summary>
        /// Which layout's start to resolve a position and heading for; empty resolves the
        /// first layout in order.
        /// </summary>
        public string LayoutId;

        /// <summary>A quarter of a metre per texel.</summary>
        public static TrackBakeOptions Default
        {
            get
            {
                return new TrackBakeOptions
                {
                    MetresPerTexel = 0.25f,
                    MarginMetres = 12f,
                    FrameThicknessMetres = 3f,
                    MaximumCellsPerSide = 4096,
                    LayoutId = ""
                };
            }
        }

        /// <summary>
        /// The same options with every invalid field replaced by the one from <see cref="Default"/>.
        /// </summary>
        public TrackBakeOptions Validated()
        {
            TrackBakeOptions defaults = Default;
            // Only MarginMetres may be zero; the other numeric fields must be strictly positive to
            // be kept.
            return new TrackBakeOptions
            {
                MetresPerTexel = MetresPerTexel > 0f ? MetresPerTexel : defaults.MetresPerTexel,
                MarginMetres = MarginMetres >= 0f ? MarginMetres : defaults.MarginMetres,
                FrameThicknessMetres = FrameThicknessMetres > 0f ? FrameThicknessMetres : defaults.FrameThicknessMetres,
                MaximumCellsPerSide = MaximumCellsPerSide > 0 ? MaximumCellsPerSide : defaults.MaximumCellsPerSide,
                LayoutId = LayoutId ?? ""
            };
        }
    }

    /// <summary>
    /// Rasterises authored geometry into a <see cref="TrackSurfaceMap"/>.
    ///
    /// Surfaces are painted one at a time, in their authored order. Kerbs and barriers are
    /// stamps painted after the surfaces, and the out-of-bounds frame is painted last.
    /// </summary>
    public static class TrackGeometryBaker
    {
        public const int BakerVersion = 1;

        public static TrackSurfaceMap Bake(TrackGeometry geometry, TrackBakeOptions settings)
        {
            // Validated never rejects; it swaps a zero, negative or NaN field for the default (NaN
            // fails every comparison), so the grid always gets a positive texel size and cap, and
            // a null LayoutId arrives here as "".
            settings = settings.Validated();
            TrackBounds bounds = geometry.Bounds();
            // A geometry whose bounds have no value is refused before any grid is allocated.
            if (!bounds.HasValue)
            {
                throw new ArgumentException(
                    "track '" + geometry.TrackId + "' has no geometry to bake — no surfaces and no barriers",
                    nameof(geometry));
            }

            TrackGrid grid = TrackGrid.Covering(
                bounds, settings.MetresPerTexel, settings.MarginMetres, settings.MaximumCellsPerSide);
            // One byte per cell, square grid: at the default cap of 4096 a side that is 16,777,216
            // bytes.
            var cells = new byte[grid.CellsPerSide * grid.CellsPerSide];

            // Cells no authored geometry paints keep this value.
            const byte unpainted = 7;
            for (int c = 0; c < cells.Length; c++)
            {
                cells[c] = unpainted;
            }

            // Surfaces come first so every kerb and barrier stamp lands after all fills, and the
            // frame after those.
            foreach (TrackSurface surface in Ordered(geometry.Surfaces))
            {
                TrackRasteriser.Fill(surface, in grid, cells);
            }

            foreach (TrackKerb kerb in geometry.Kerbs)
            {
                TrackRasteriser.Stamp(kerb, in grid, cells);
            }

            foreach (TrackBarrier barrier in geometry.Barriers)
            {
                TrackRasteriser.Stamp(barrier, in grid, cells);
            }

            // The frame is painted over whatever the file authored at the margin.
            TrackRasteriser.Frame(in grid, cells, settings.FrameThicknessMetres);

            // This runs after the frame is painted, so the on-road test and the clearance search
            // both see the final cells.
            ResolveStart(geometry, settings.LayoutId, cells, in grid, out Vector2 start, out float heading);

            // A null or empty display name falls back to the track id.
            return TrackSurfaceMap.Create(
                geometry.TrackId,
                string.IsNullOrEmpty(geometry.DisplayName) ? geometry.TrackId : geometry.DisplayName,
                grid.SideMetres, grid.CellsPerSide, cells,
                start, heading,
                grid.CentreMetres, geometry.Revision);
        }

        /// <summary>
        /// Sorting indices with the index as the final tie-break makes the unstable List.Sort
        /// stable. Orders [2, 1, 2] yield indices 1, 0, 2.
        /// </summary>
        private static IEnumerable<TrackSurface> Ordered(List<TrackSurface> surfaces)
        {
            // Stable by the authored order: equal-order surfaces keep file order.
            var indices = new List<int>(surfaces.Count);
            for (int i = 0; i < surfaces.Count; i++)
            {
                indices.Add(i);
            }

            indices.Sort((a, b) =>
            {
                int byOrder = surfaces[a].Order.CompareTo(surfaces[b].Order);
                return byOrder != 0 ? byOrder : a.CompareTo(b);
            });

            foreach (int index in indices)
            {
                yield return surfaces[index];
            }
        }

        /// <summary>
        /// The layout's authored start when one exists and lands on the road it says it does.
        /// Falling back to the widest passable cell rather than the first road-coloured one
        /// keeps a hand-written position that has drifted onto a kerb from becoming a spawn
        /// inside a wall, while leaving a correct one untouched.
        /// </summary>
        private static void ResolveStart(
            TrackGeometry geometry, string layoutId, byte[] cells, in TrackGrid grid,
            out Vector2 position, out float headingDegrees)
        {
            // With no layouts and no id, layout is null and the widest-road search decides the
            // start.
            TrackLayout layout = string.IsNullOrEmpty(layoutId)
                ? (geometry.Layouts.Count > 0 ? geometry.Layouts[0] : null)
                : geometry.Layout(layoutId);

            // The authored start is kept on asphalt or pit lane; the fallback below looks only at
            // asphalt.
            if (layout != null && IsOnRoad(layout.StartPosition, cells, in grid))
            {
                position = layout.StartPosition;
                headingDegrees = layout.StartHeadingDegrees;
                return;
            }

            WidestRoad(cells, in grid, out position, out headingDegrees);
        }

        private static bool IsOnRoad(Vector2 point, byte[] cells, in TrackGrid grid)
        {
            int column = grid.ColumnOf(point.x);
            int row = grid.RowOf(point.y);
            // A start outside the grid counts as off the road.
            if (!grid.Holds(column, row))
            {
                return false;
            }

            SurfaceKind kind = (SurfaceKind)cells[grid.Index(column, row)];
            return kind == SurfaceKind.Asphalt || kind == SurfaceKind.PitLane;
        }

        /// <summary>
        /// The road cell farthest from anything that is not road, and the heading of the
        /// longest passable run through it.
        ///
        /// <para>The painted road — after holes, kerbs and barriers — is what is measured,
        /// not the raw tarmac fill, so the point chosen has clearance from an actual edge.</para>
        /// </summary>
        private static void WidestRoad(
            byte[] cells, in TrackGrid grid, out Vector2 position, out float headingDegrees)
        {
            var road = new bool[cells.Length];
            var notRoad = new bool[cells.Length];
            for (int c = 0; c < cells.Length; c++)
            {
                road[c] = cells[c] == (byte)SurfaceKind.Asphalt;
                // Pit lane counts as not-road here, so clearance is measured to it as well and the
                // fallback never picks a pit lane cell.
                notRoad[c] = !road[c];
            }

            float[] distance = EuclideanDistanceTransform.DistanceToMask(notRoad, grid.CellsPerSide, grid.CellsPerSide);

            int best = -1;
            float bestDistance = 0f;
            // Strict ">" keeps the first cell in row-major order on ties. A road cell wins only
            // with a distance above zero.
            for (int c = 0; c < distance.Length; c++)
            {
                if (road[c] && distance[c] > bestDistance)
                {
                    bestDistance = distance[c];
                    best = c;
                }
            }

            // Reached when no asphalt cell has a positive distance, which includes a grid with no
            // asphalt at all.
            if (best < 0)
            {
                // No road at all: returning the grid's centre keeps the bake total.
                position = grid.CentreMetres;
                headingDegrees = 0f;
                return;
            }

            // Row-major index: with 400 cells a side, index 1203 is column 3, row 3.
            int column = best % grid.CellsPerSide;
            int row = best / grid.CellsPerSide;
            position = grid.CellCentre(column, row);
            headingDegrees = LongestRunDegrees(road, in grid, column, row);
        }

        /// <summary>
        /// Heading along the longest straight run of passable road through a point, walked
        /// in both senses of every candidate direction. A clearance maximum does not identify
        /// a heading — a hairpin entry has almost as much clearance as its middle — so the
        /// straightest consecutive stretch of road is measured instead. Ties go to the first
        /// (smallest) angle.
        /// </summary>
        private static float LongestRunDegrees(bool[] road, in TrackGrid grid, int column, int row)
        {
            const float step = 5f;
            float bestDegrees = 0f;
            float bestRun = -1f;
            // 36 steps of 5° cover 0° to 175°. Walking both senses covers the other half, so 180°
            // would only repeat 0°.
            for (int i = 0; i < 36; i++)
            {
                float degrees = i * step;
                float radians = degrees * Mathf.Deg2Rad;
                // x uses sine and z cosine: 0° runs along increasing rows, 90° along increasing
                // columns.
                float dx = Mathf.Sin(radians);
                float dz = Mathf.Cos(radians);
                // Each sense contributes one extra step for the cell that stops it. That adds the
                // same 2 to every direction, so the comparison is unaffected.
                float run = RunLength(road, in grid, column, row, dx, dz)
                          + RunLength(road, in grid, column, row, -dx, -dz);
                if (run > bestRun)
                {
                    bestRun = run;
                    bestDegrees = degrees;
                }
            }

            return bestDegrees;
        }

        /// <summary>
        /// Returns the first step that leaves the road or the grid: road at steps 1 to 4 and
        /// off-road at 5 gives 5.
        /// </summary>
        private static float RunLength(bool[] road, in TrackGrid grid, int column, int row, float dx, float dz)
        {
            for (int r = 1; r < grid.CellsPerSide; r++)
            {
                // Rounding makes diagonal walks step through a staircase of cells.
                int c = column + Mathf.RoundToInt(dx * r);
                int z = row + Mathf.RoundToInt(dz * r);
                if (!grid.Holds(c, z) || !road[grid.Index(c, z)])
                {
                    return r;
                }
            }

            // A run that survives to the grid's edge has been measured as far as it can be.
            return grid.CellsPerSide;
        }
    }
}
