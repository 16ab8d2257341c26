/*
 * Holds the ownership side of paint. PaintTile keeps each team's coverage in one grid cell as
 * Clipper Paths64, with cached areas in square metres. PaintOwners maps an owner to its opponent
 * and a display name, and PaintApplicationResult carries the figures that one stamp produced. The
 * cached areas change only in SetCoverage, RecalculateAreas and Clear. Code that edits the TeamA
 * or TeamB lists in place must call RecalculateAreas afterwards. Owners that are not teams get
 * empty coverage, zero area and no opponent.
 */
using MimeLin.Paint.Geometry;
using Clipper2Lib;

namespace MimeLin.Paint.Ownership
{
    /// <summary>
    /// Outcome of applying one paint stamp, as area figures per category and
    /// per-team deltas.
    /// </summary>
    public readonly struct PaintApplicationResult
    {
        public readonly PaintOwner Owner;
        public readonly double AppliedArea;
        public readonly double RepaintedOwnArea;
        public readonly double StolenArea;
        public readonly double NewBlankArea;
        public readonly double TeamADelta;
        public readonly double TeamBDelta;

        public PaintApplicationResult(PaintOwner owner, double appliedArea, double repaintedOwnArea,
            double stolenArea, double newBlankArea, double teamADelta, double teamBDelta)
        {
            Owner = owner;
            AppliedArea = appliedArea;
            RepaintedOwnArea = repaintedOwnArea;
            StolenArea = stolenArea;
            NewBlankArea = newBlankArea;
            TeamADelta = teamADelta;
            TeamBDelta = teamBDelta;
        }

        /// <summary>
        /// Owner is None and every figure is zero.
        /// </summary>
        public static PaintApplicationResult Empty =>
            new PaintApplicationResult(PaintOwner.None, 0d, 0d, 0d, 0d, 0d, 0d);

        /// <summary>Human-readable summary for tests and logs.</summary>
        public override string ToString() =>
            $"{PaintOwners.DisplayName(Owner)}: applied {AppliedArea:F2} m², blank {NewBlankArea:F2}, " +
            $"stolen {StolenArea:F2}, repaint {RepaintedOwnArea:F2}, ΔA {TeamADelta:F2}, ΔB {TeamBDelta:F2}";
    }

    public static class PaintOwners
    {
        /// <summary>
        /// TeamA's opponent is TeamB and conversely. Any other owner has no
        /// opponent and yields None.
        /// </summary>
        public static PaintOwner Opponent(this PaintOwner owner)
        {
            // Only the two teams map to each other; None, and any other enum value, falls to the
            // default.
            switch (owner)
            {
                case PaintOwner.TeamA: return PaintOwner.TeamB;
                case PaintOwner.TeamB: return PaintOwner.TeamA;
                default: return PaintOwner.None;
            }
        }

        /// <summary>
        /// True only for TeamA and TeamB, so None and any other value are rejected.
        /// </summary>
        public static bool IsTeam(this PaintOwner owner) =>
            owner == PaintOwner.TeamA || owner == PaintOwner.TeamB;

        public static string DisplayName(this PaintOwner owner)
        {
            switch (owner)
            {
                case PaintOwner.TeamA: return "Team A";
                case PaintOwner.TeamB: return "Team B";
                default: return "None";
            }
        }
    }

    /// <summary>
    /// One fixed cell of the gameplay paint grid.
    ///
    /// Paint is stored as one Paths64 per team, with the painted area of each
    /// team cached alongside.
    /// </summary>
    public sealed class PaintTile
    {
        public PaintTile(int columnIndex, int rowIndex, Rect64 bounds)
        {
            ColumnIndex = columnIndex;
            RowIndex = rowIndex;
            Bounds = bounds;
            BoundsPath = RectanglePath(bounds);
            TeamA = new Paths64();
            TeamB = new Paths64();
        }

        public int ColumnIndex { get; }
        public int RowIndex { get; }
        public Rect64 Bounds { get; }
        public Paths64 BoundsPath { get; }
        public Paths64 TeamA { get; private set; }
        public Paths64 TeamB { get; private set; }
        public double TeamAArea { get; private set; }
        public double TeamBArea { get; private set; }

        public Paths64 CoverageOf(PaintOwner owner)
        {
            switch (owner)
            {
                case PaintOwner.TeamA: return TeamA;
                case PaintOwner.TeamB: return TeamB;
                // A fresh empty list is built on each call, so anything added to it never reaches
                // the tile.
                default: return new Paths64();
            }
        }

        public double AreaOf(PaintOwner owner)
        {
            switch (owner)
            {
                case PaintOwner.TeamA: return TeamAArea;
                case PaintOwner.TeamB: return TeamBArea;
                default: return 0d;
            }
        }

        public void SetCoverage(Paths64 teamA, Paths64 teamB)
        {
            // A null argument becomes an empty Paths64, so TeamA and TeamB are never null. The
            // tile keeps the caller's list references, so later edits to those lists change the
            // tile's coverage without updating its areas.
            TeamA = teamA ?? new Paths64();
            TeamB = teamB ?? new Paths64();
            // Areas are derived from the new paths here, so the cache matches the coverage just
            // set.
            RecalculateAreas();
        }

        public void Clear()
        {
            TeamA = new Paths64();
            TeamB = new Paths64();
            // The areas are set to zero directly, because the new empty paths have no area to
            // measure.
            TeamAArea = 0d;
            TeamBArea = 0d;
        }

        public void RecalculateAreas()
        {
            // Each area is recomputed from the whole path list, so the cost grows with the number
            // of stored paths.
            TeamAArea = GeometryScale.PathsAreaSquareMeters(TeamA);
            TeamBArea = GeometryScale.PathsAreaSquareMeters(TeamB);
        }

        public static Paths64 RectanglePath(Rect64 bounds)
        {
            // The corners go left-top, right-top, right-bottom, left-bottom, giving one closed
            // four-point outline of the tile bounds.
            Path64 boundary = new Path64(4)
            {
                new Point64(bounds.left, bounds.top),
                new Point64(bounds.right, bounds.top),
                new Point64(bounds.right, bounds.bottom),
                new Point64(bounds.left, bounds.bottom)
            };

            // The outline is wrapped as a single-path Paths64 so that it can be passed wherever a
            // Paths64 is expected.
            Paths64 boundaries = new Paths64();
            boundaries.Add(boundary);
            return boundaries;
        }
    }
}
