using System;
using System.Collections.Generic;
using MimeLin.Simulation.Paint;

namespace MimeLin.Server
{
    public readonly struct PlayerAreaResult
    {
        public readonly int Slot;
        public readonly TeamId Team;
        public readonly int Cells;
        /// <summary>Physical area of one cell at the time of the match (metres²).</summary>
        public readonly float CellAreaSquareMeters;
        public PlayerAreaResult(int slot, TeamId team, int cells, float cellAreaSquareMeters)
        { Slot = slot; Team = team; Cells = cells; CellAreaSquareMeters = cellAreaSquareMeters; }

        /// <summary>
        /// Example: 40 cells at 0.25 m² each give 10 m².
        /// </summary>
        public float AreaSquareMeters => Cells * CellAreaSquareMeters;
    }

    /// <summary>
    /// The frozen outcome of a ranked match: team totals plus each painter's
    /// contribution. Built from the authoritative grid at finalize — never from a client.
    /// </summary>
    public sealed class MatchResult
    {
        public readonly float CellAreaSquareMeters;

        public MatchResult(TeamId winner, int blueCells, int redCells,
            IReadOnlyList<PlayerAreaResult> players, float cellAreaSquareMeters)
        {
            Winner = winner;
            BlueCells = blueCells;
            RedCells = redCells;
            Players = players ?? Array.Empty<PlayerAreaResult>();
            CellAreaSquareMeters = cellAreaSquareMeters;
        }

        public TeamId Winner { get; }
        public int BlueCells { get; }
        public int RedCells { get; }

        /// <summary>Slots that have a team or painted at least one cell, sorted by cells
        /// descending (then by slot for a deterministic tie-break).</summary>
        public IReadOnlyList<PlayerAreaResult> Players { get; }

        public float BlueAreaSquareMeters => BlueCells * CellAreaSquareMeters;
        public float RedAreaSquareMeters => RedCells * CellAreaSquareMeters;

        /// <summary>Top painter's slot, or -1 when nobody painted.</summary>
        public int TopSlot => Players.Count > 0 && Players[0].Cells > 0 ? Players[0].Slot : -1;

        /// <param name="teams">Optional. When given, each painter's team is filled in;
        /// otherwise every entry's team is <see cref="TeamId.None"/>.</param>
        public static MatchResult From(PaintGrid grid, TeamAssignment teams, int maxPlayers)
        {
            // Kept at one entry or more, so a zero or negative player count still yields a usable
            // buffer.
            var counts = new int[Math.Max(1, maxPlayers)];
            var areas = new float[counts.Length];
            grid.CountCellsByPainter(counts, areas);

            var list = new List<PlayerAreaResult>(counts.Length);
            for (int slot = 0; slot < counts.Length; slot++)
            {
                TeamId team = teams != null ? teams.TeamOf(slot) : TeamId.None;
                // A slot with no team but with painted cells is still listed, with team None.
                if (team == TeamId.None && counts[slot] == 0) continue; // spectator / never joined
                // A painter's cell size is the mean over what that slot's cells covered: 12 m²
                // over 48 cells gives 0.25 m². With no cells, the grid's nominal size is used.
                float cellArea = counts[slot] > 0 ? areas[slot] / counts[slot] : grid.CellAreaSquareMeters;
                list.Add(new PlayerAreaResult(slot, team, counts[slot], cellArea));
            }
            // Most cells first; equal counts are ordered by the lower slot.
            list.Sort((a, b) => a.Cells != b.Cells ? b.Cells - a.Cells : a.Slot - b.Slot);

            int blue = grid.CellsOwnedBy(CellOwner.Blue);
            int red = grid.CellsOwnedBy(CellOwner.Red);
            // Equal counts, including zero against zero, are a draw (None).
            TeamId winner = blue == red ? TeamId.None : blue > red ? TeamId.Blue : TeamId.Red;
            // The team-wide cell size is the mean over both colours' cells. It falls back to the
            // grid's nominal size when nothing is painted.
            float cell = (blue + red) > 0
                ? (grid.AreaOf(CellOwner.Blue) + grid.AreaOf(CellOwner.Red)) / (blue + red)
                : grid.CellAreaSquareMeters;
            return new MatchResult(winner, blue, red, list, cell);
        }
    }
}
