/*
 * Carries the end-of-match outcome: the winning team byte, each team's claimed cell count, and up
 * to 16 per-player entries of slot, team and cells. Cell counts convert to square metres at 0.01
 * per cell. Write emits the fixed header, then a count byte and six bytes per entry, and Read
 * consumes the same layout, so a result with three players takes 10 + 18 = 28 bytes.
 */
using System;

namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// One player's final area, as carried on the wire.
    /// </summary>
    /// <remarks>
    /// `Team` is a `WireTeam` byte.
    /// </remarks>
    public readonly struct PlayerAreaEntry
    {
        public readonly byte Slot;
        public readonly byte Team;
        public readonly uint Cells;

        public PlayerAreaEntry(byte slot, byte team, uint cells)
        {
            Slot = slot;
            Team = team;
            Cells = cells;
        }

        /// <summary>
        /// Each cell counts as 0.01 square metres, so 250 cells give 2.5.
        /// </summary>
        public float AreaSquareMeters => Cells * 0.01f;
    }

    /// <summary>
    /// Who won, by how much, and each player's individual share.
    /// </summary>
    public readonly struct MatchResultPayload
    {
        public const int MaxPlayers = 16;

        public readonly byte Winner;              // WireTeam.Blue/Red/None(draw)
        public readonly uint BlueCells;
        public readonly uint RedCells;
        public readonly PlayerAreaEntry[] Players;   // sorted, largest first

        public MatchResultPayload(byte winner, uint blueCells, uint redCells, PlayerAreaEntry[] players)
        {
            Winner = winner;
            BlueCells = blueCells;
            RedCells = redCells;
            // A null array becomes empty, so Players.Length, TopSlot and Write can index without
            // null checks.
            Players = players ?? Array.Empty<PlayerAreaEntry>();
        }

        public float BlueAreaSquareMeters => BlueCells * 0.01f;
        public float RedAreaSquareMeters => RedCells * 0.01f;
        public bool IsDraw => Winner == WireTeam.None;

        /// <summary>
        /// The slot of the player with the largest individual area. Returns -1
        /// when nobody has any area at all.
        /// </summary>
        public int TopSlot
        {
            get
            {
                // Reads Players[0] as given; the largest-first order has to come from whoever
                // builds the array. A leading entry with zero cells yields -1, just as an empty
                // list does.
                if (Players.Length == 0 || Players[0].Cells <= 0u) return -1;
                return Players[0].Slot;
            }
        }

        public void Write(ref PacketWriter writer)
        {
            writer.WriteByte(Winner);
            writer.WriteUInt(BlueCells);
            writer.WriteUInt(RedCells);
            // Only the first 16 entries are written, and the count byte equals the number of
            // entries that follow.
            int count = Math.Min(Players.Length, MaxPlayers);
            writer.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                writer.WriteByte(Players[i].Slot);
                writer.WriteByte(Players[i].Team);
                writer.WriteUInt(Players[i].Cells);
            }
        }

        public static MatchResultPayload Read(ref PacketReader reader)
        {
            byte winner = reader.ReadByte();
            uint blueCells = reader.ReadUInt();
            uint redCells = reader.ReadUInt();
            // The count is clamped to MaxPlayers, the same cap Write applies.
            int count = Math.Min((int)reader.ReadByte(), MaxPlayers);
            var players = new PlayerAreaEntry[count];
            for (int i = 0; i < count; i++)
                players[i] = new PlayerAreaEntry(reader.ReadByte(), reader.ReadByte(), reader.ReadUInt());
            return new MatchResultPayload(winner, blueCells, redCells, players);
        }
    }
}
