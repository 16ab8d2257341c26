/*
 * Tracks team ownership of the square scoring area as integer-grid polygons split across a grid of
 * square tiles, so each paint application clips only against the tiles its bounds touch. Apply
 * normalizes the incoming shape to the scoring square, then for each tile adds it to the painter's
 * coverage and removes it from the opponent's. The before/after tile area differences are summed
 * into running Team A and Team B totals. RecalculateScores rebuilds those totals from the tiles,
 * OverlapArea measures where the two coverages intersect, and Clear resets tiles and totals
 * together.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using MimeLin.Core;
using MimeLin.Paint.Geometry;
using UnityEngine;

namespace MimeLin.Paint.Ownership
{
    /// <summary>
    /// Tiled ownership authority for the player-facing scoring area. It subdivides the
    /// arena into fixed-size cells, keeps per-tile TeamA/TeamB coverage, and
    /// exposes the per-application and whole-arena territory totals.
    ///
    /// Every polygon is executed on Clipper2's <see cref="GeometryScale.UnitsPerMeter"/>
    /// integer grid.
    /// </summary>
    public sealed class TiledPaintOwnershipService
    {
        /// <summary>
        /// These defaults apply when the constructor receives zero or a negative value for the
        /// matching argument.
        /// </summary>
        public const double DefaultTileSizeMeters = 10d;
        public static readonly double DefaultArenaSizeMeters = ArenaDimensions.BoundarySideMeters;

        // Tolerance in grid units used when simplifying coverage before clipping.
        public const double SimplificationEpsilonUnits = 2d;

        public double ArenaSizeMeters { get; }
        public double TileSizeMeters { get; }
        public int TilesPerSide { get; }
        public long HalfArenaUnits { get; }
        public long TileSizeUnits { get; }
        /// <summary>
        /// Half-side of the scoring square in grid units, capped at HalfArenaUnits so scoring never
        /// reaches beyond the arena.
        /// </summary>
        public long ScoringHalfUnits { get; }
        public Rect64 ScoringBounds { get; }
        public Paths64 ScoringBoundsPath { get; }
        public Rect64 ArenaBounds { get; }
        public Paths64 ArenaBoundsPath { get; }

        /// <summary>
        /// Row-major: the tile at (column, row) sits at row * TilesPerSide + column, with column 0
        /// and row 0 at the minimum X and Y corner.
        /// </summary>
        private readonly PaintTile[] _tiles;

        /// <summary>Allowed overlap between the teams, relative to the total painted area.</summary>
        public const double ExclusivityToleranceFraction = 0.001d;
        /// <summary>
        /// Absolute floor for the overlap tolerance, so an empty board still compares against a
        /// positive limit.
        /// </summary>
        public const double ExclusivityToleranceSquareMeters = 0.000001d;
        /// <summary>
        /// Reused by Apply to collect touched tiles without allocating a new list on every call.
        /// </summary>
        private readonly List<PaintTile> _scratchTiles = new List<PaintTile>(16);

        public TiledPaintOwnershipService(double arenaSizeMeters = 0d, double tileSizeMeters = 0d, double scoringHalfExtentMeters = 0d)
        {
            if (arenaSizeMeters <= 0d) arenaSizeMeters = DefaultArenaSizeMeters;
            if (tileSizeMeters <= 0d) tileSizeMeters = DefaultTileSizeMeters;

            ArenaSizeMeters = arenaSizeMeters;
            TileSizeMeters = tileSizeMeters;
            // Ceiling makes the grid cover the whole arena: a 105 m arena with 10 m tiles gets 11
            // tiles per side, and the last column and row reach past the arena edge.
            TilesPerSide = (int)Math.Ceiling(arenaSizeMeters / tileSizeMeters);
            if (TilesPerSide <= 0) throw new ArgumentException("The arena must contain at least one tile.", nameof(tileSizeMeters));

            // The grid is centred on the origin; at 1000 units per metre a 100 m arena gives
            // HalfArenaUnits 50000 and bounds from -50000 to 50000.
            HalfArenaUnits = GeometryScale.MetersToUnits(arenaSizeMeters * 0.5d);
            TileSizeUnits = GeometryScale.MetersToUnits(tileSizeMeters);
            ArenaBounds = new Rect64(-HalfArenaUnits, -HalfArenaUnits, HalfArenaUnits, HalfArenaUnits);
            ArenaBoundsPath = PaintTile.RectanglePath(ArenaBounds);

            double scoringExtent = scoringHalfExtentMeters > 0d ? scoringHalfExtentMeters : ArenaDimensions.ScoringHalfExtentMeters;
            ScoringHalfUnits = Math.Min(HalfArenaUnits, GeometryScale.MetersToUnits(scoringExtent));
            ScoringBounds = new Rect64(-ScoringHalfUnits, -ScoringHalfUnits, ScoringHalfUnits, ScoringHalfUnits);
            ScoringBoundsPath = PaintTile.RectanglePath(ScoringBounds);

            // Each tile starts at -HalfArenaUnits plus a whole number of tile sides, so
            // neighbouring tiles share edges exactly on the integer grid.
            _tiles = new PaintTile[TilesPerSide * TilesPerSide];
            for (int row = 0; row < TilesPerSide; row++)
            {
                for (int column = 0; column < TilesPerSide; column++)
                {
                    long left = -HalfArenaUnits + column * TileSizeUnits;
                    long bottom = -HalfArenaUnits + row * TileSizeUnits;
                    Rect64 bounds = new Rect64(left, bottom, left + TileSizeUnits, bottom + TileSizeUnits);
                    _tiles[row * TilesPerSide + column] = new PaintTile(column, row, bounds);
                }
            }
        }

        public double ArenaArea => ArenaSizeMeters * ArenaSizeMeters;
        public double ScoringArea
        {
            get
            {
                // Uses the quantized half-extent, so the area matches the square that Normalize
                // clips against.
                double side = GeometryScale.UnitsToMeters(ScoringHalfUnits * 2L);
                return side * side;
            }
        }

        public IReadOnlyList<PaintTile> Tiles => _tiles;

        public double TeamAArea { get; private set; }
        public double TeamBArea { get; private set; }
        /// <summary>
        /// Clamped at zero so floating residue in the team totals cannot make the blank area
        /// negative.
        /// </summary>
        public double BlankArea => Math.Max(0d, ScoringArea - TeamAArea - TeamBArea);

        public double AreaOf(PaintOwner owner)
        {
            return owner switch
            {
                PaintOwner.TeamA => TeamAArea,
                PaintOwner.TeamB => TeamBArea,
                _ => BlankArea
            };
        }

        public event Action<PaintTile> TileChanged;
        public event Action Cleared;

        /// <summary>
        /// Cleared fires only after every tile and both totals are reset, so listeners see an empty
        /// board.
        /// </summary>
        public void Clear()
        {
            foreach (PaintTile tile in _tiles) tile.Clear();
            TeamAArea = 0d;
            TeamBArea = 0d;
            Cleared?.Invoke();
        }

        public PaintTile TileAt(int column, int row)
        {
            // Out-of-range coordinates return null instead of throwing; CollectTiles skips these
            // nulls.
            if (column < 0 || column >= TilesPerSide || row < 0 || row >= TilesPerSide) return null;
            return _tiles[row * TilesPerSide + column];
        }

        public int ColumnOf(long x)
        {
            // Floor then clamp maps points on or beyond the outer edges to the border tiles: with
            // half 50000 and tile 10000, x = -50000 gives column 0 and x = 50000 gives 10, clamped
            // to 9.
            int column = (int)Math.Floor((x + HalfArenaUnits) / (double)TileSizeUnits);
            return Math.Min(TilesPerSide - 1, Math.Max(0, column));
        }

        public int RowOf(long y)
        {
            int row = (int)Math.Floor((y + HalfArenaUnits) / (double)TileSizeUnits);
            return Math.Min(TilesPerSide - 1, Math.Max(0, row));
        }

        /// <summary>
        /// Applies a swept polygon for the owner. Returns the area metrics and the
        /// per-team score deltas.
        /// </summary>
        public PaintApplicationResult Apply(Paths64 polygon, PaintOwner owner)
        {
            // Non-team owners and null or empty input return the all-zero result and leave tiles
            // and totals untouched.
            if (!PaintOwners.IsTeam(owner) || polygon == null || polygon.Count == 0) return PaintApplicationResult.Empty;
            Paths64 normalized = Normalize(polygon);
            if (normalized.Count == 0) return PaintApplicationResult.Empty;

            // SweptFootprintBuilder.Bounds passes the minimum Y into Rect64's top slot, so here
            // top is the smallest Y and bottom the largest; a footprint that only touches the
            // arena edge still passes.
            var footprintBounds = MimeLin.Paint.Geometry.SweptFootprintBuilder.Bounds(normalized);
            // Only a footprint lying wholly outside the arena is blocked.
            if (footprintBounds.right < -HalfArenaUnits || footprintBounds.left > HalfArenaUnits ||
                footprintBounds.bottom < -HalfArenaUnits || footprintBounds.top > HalfArenaUnits)
                return PaintApplicationResult.Empty;

            PaintOwner opponent = PaintOwners.Opponent(owner);
            double attempted = 0d;
            double valid = 0d;
            double overwrite = 0d;
            double newPaint = 0d;
            double selfDelta = 0d;
            double opponentDelta = 0d;

            // Only tiles under the footprint's bounding box are visited; the intersection below
            // skips those that the shape misses.
            CollectTiles(footprintBounds, _scratchTiles);
            foreach (PaintTile tile in _scratchTiles)
            {
                // Clipping to the tile square keeps each tile's coverage inside its own bounds, so
                // per-tile areas add up without counting any region twice.
                Paths64 validShape = Clipper.Intersect(normalized, tile.BoundsPath, FillRule.NonZero);
                if (validShape.Count == 0) continue;
                double validArea = GeometryScale.PathsAreaSquareMeters(validShape);
                if (validArea <= 0d) continue;

                // Coverages and areas are read before SetCoverage, so the deltas below compare the
                // same tile before and after.
                Paths64 ownBefore = tile.CoverageOf(owner);
                Paths64 opponentBefore = tile.CoverageOf(opponent);
                double overwriteArea = GeometryScale.PathsAreaSquareMeters(Clipper.Intersect(validShape, ownBefore, FillRule.NonZero));
                double overwrittenArea = GeometryScale.PathsAreaSquareMeters(Clipper.Intersect(validShape, opponentBefore, FillRule.NonZero));
                double beforeOwner = tile.AreaOf(owner);
                double beforeOpponent = tile.AreaOf(opponent);

                Paths64 afterOwn = Clipper.Union(ownBefore, validShape, FillRule.NonZero);
                Paths64 afterOpponent = Clipper.Difference(opponentBefore, validShape, FillRule.NonZero);
                // A second difference against the whole new own coverage also strips opponent
                // paint that overlapped the painter's older coverage, keeping the two sets
                // disjoint; when either side is empty it has nothing to remove.
                if (afterOpponent.Count > 0 && afterOwn.Count > 0) afterOpponent = Clipper.Difference(afterOpponent, afterOwn, FillRule.NonZero);
                // SetCoverage takes Team A first, so the argument order flips with the painter.
                if (owner == PaintOwner.TeamA) tile.SetCoverage(afterOwn, afterOpponent);
                else tile.SetCoverage(afterOpponent, afterOwn);

                attempted += validArea;
                valid += overwriteArea;
                overwrite += overwrittenArea;
                newPaint += Math.Max(0d, validArea - overwriteArea - overwrittenArea);
                // Score changes come from the tile's own areas before and after, so shape area
                // already covered by the painter adds nothing.
                double ownDelta = tile.AreaOf(owner) - beforeOwner;
                double opponentTileDelta = tile.AreaOf(opponent) - beforeOpponent;
                // Whichever team paints, selfDelta collects the Team A change and opponentDelta
                // the Team B change, which is how both are added to the totals and reported.
                if (owner == PaintOwner.TeamA)
                {
                    selfDelta += ownDelta;
                    opponentDelta += opponentTileDelta;
                }
                else
                {
                    opponentDelta += ownDelta;
                    selfDelta += opponentTileDelta;
                }
                TileChanged?.Invoke(tile);
            }

            // The totals move only by these increments; RecalculateScores rebuilds them from the
            // tiles.
            TeamAArea += selfDelta;
            TeamBArea += opponentDelta;

            // Guard against monotonic floating residue from large numbers of polygon operations.
            if (TeamAArea < 0d) TeamAArea = 0d;
            // The clamp runs after the result's deltas are fixed, so the returned deltas stay
            // unclamped.
            if (TeamBArea < 0d) TeamBArea = 0d;

            return new PaintApplicationResult(owner, attempted, valid, overwrite, newPaint,
                                               selfDelta, opponentDelta);
        }

        /// <summary>Recomputes the team totals from the per-tile areas.</summary>
        public void RecalculateScores()
        {
            double a = 0d, b = 0d;
            foreach (PaintTile tile in _tiles)
            {
                // Each tile recalculates its own areas before they are summed, so the new totals
                // replace any drift left by Apply.
                tile.RecalculateAreas();
                a += tile.TeamAArea;
                b += tile.TeamBArea;
            }
            TeamAArea = a;
            TeamBArea = b;
        }

        /// <summary>Exact whole-arena exclusivity check using the same authoritative ownership tiles as scoring and rendering.</summary>
        public bool SatisfiesExclusivityInvariant()
        {
            double total = TeamAArea + TeamBArea;
            // The tolerance grows with painted area but never drops below the floor: 50 m² of
            // paint allows 0.05 m² of overlap, and an empty board allows 0.000001 m².
            double tolerance = Math.Max(ExclusivityToleranceSquareMeters, total * ExclusivityToleranceFraction);
            return OverlapArea() <= tolerance;
        }

        /// <summary>Returns square metres where both teams claim paint.</summary>
        public double OverlapArea()
        {
            double overlap = 0d;
            foreach (PaintTile tile in _tiles)
            {
                // A tile missing either team's coverage cannot overlap and skips the intersection.
                if (tile.TeamA.Count == 0 || tile.TeamB.Count == 0) continue;
                overlap += GeometryScale.PathsAreaSquareMeters(Clipper.Intersect(tile.TeamA, tile.TeamB, FillRule.NonZero));
            }
            return overlap;
        }

        /// <summary>
        /// Clears the destination first, then fills it row by row with the tiles covering the
        /// bounds, clamped to the grid by ColumnOf and RowOf.
        /// </summary>
        public void CollectTiles(Rect64 bounds, List<PaintTile> destination)
        {
            destination.Clear();
            int minColumn = ColumnOf(bounds.left);
            int maxColumn = ColumnOf(bounds.right);
            // Rows run from the smaller Y, held in top, to the larger Y, held in bottom, matching
            // the bounds built in SweptFootprintBuilder.
            int minRow = RowOf(bounds.top);
            int maxRow = RowOf(bounds.bottom);
            for (int row = minRow; row <= maxRow; row++)
            {
                for (int column = minColumn; column <= maxColumn; column++)
                {
                    PaintTile tile = TileAt(column, row);
                    if (tile != null) destination.Add(tile);
                }
            }
        }

        private Paths64 Normalize(Paths64 polygon)
        {
            // A self-union under NonZero merges overlapping segment hulls into disjoint outlines,
            // so overlapped parts are not counted twice.
            Paths64 clean = Clipper.Union(polygon, FillRule.NonZero);
            if (clean.Count == 0) return clean;

            // Remove near-duplicate vertices generated by a stationary visual centre and
            // rotation interpolation.
            Paths64 simplified = Clipper.SimplifyPaths(clean, SimplificationEpsilonUnits);
            // If simplification removes everything, the unsimplified union is kept so the
            // application is not lost.
            if (simplified.Count == 0) simplified = clean;

            // Clip the result to the scoring bounds.
            return Clipper.Intersect(simplified, ScoringBoundsPath, FillRule.NonZero);
        }
    }
}
