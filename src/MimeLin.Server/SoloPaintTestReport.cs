/*
 * Builds a flat JSON report for a solo paint-test match. From reads the match's paint grid and
 * tick counters to fill the measured fields. ToJson then writes each field in a fixed order after
 * a constant mode entry, using typed Append overloads that each emit one key-value pair with
 * invariant-culture formatting.
 */
using System.Globalization;
using System.Text;
using MimeLin.Simulation.Paint;

namespace MimeLin.Server
{
    // A summary of a solo paint-test match, written as one JSON object.
    //
    // Coverage, territory and tick figures are taken from the running match;
    // the ping, loss and byte figures are filled in separately.
    public sealed class SoloPaintTestReport
    {
        public string MatchId = string.Empty;
        public string PlayerId = string.Empty;
        public string MapId = string.Empty;
        public int DurationSeconds;

        /// <summary>
        /// The painted and repainted totals are passed into From by its caller, while the unique
        /// count is read from the grid.
        /// </summary>
        public long PaintedCells;
        public int UniquePaintedCells;
        public long RepaintedCells;
        public float TeamCoveragePercent;
        public float UnpaintedPercent;
        public float AveragePaintCellsPerSecond;

        public uint FinalTerritoryRevision;
        public ulong FinalTerritoryChecksum;

        public long ServerTicks;
        public int LateTicks;

        public double AveragePingMilliseconds;
        public double P95PingMilliseconds;
        public double PacketLoss;
        public long BytesSent;
        public long BytesReceived;

        public string ToJson()
        {
            // 512 is only the starting capacity, and the builder grows if the text runs longer.
            var sb = new StringBuilder(512);
            // The mode entry opens the object, so every later Append can start with a comma
            // without checking whether it comes first.
            sb.Append("{\"mode\":\"solo-paint-test\"");
            Append(sb, "matchId", MatchId);
            Append(sb, "playerId", PlayerId);
            Append(sb, "mapId", MapId);
            Append(sb, "durationSeconds", DurationSeconds);
            Append(sb, "paintedCells", PaintedCells);
            Append(sb, "uniquePaintedCells", UniquePaintedCells);
            Append(sb, "repaintedCells", RepaintedCells);
            // Float fields go through the double overload, and int and uint fields go through the
            // long overload, since there are no float, int or uint overloads.
            Append(sb, "coveragePercent", TeamCoveragePercent);
            Append(sb, "unpaintedPercent", UnpaintedPercent);
            Append(sb, "averagePaintRate", AveragePaintCellsPerSecond);
            Append(sb, "finalTerritoryRevision", FinalTerritoryRevision);
            Append(sb, "finalTerritoryChecksum", FinalTerritoryChecksum);
            Append(sb, "serverTicks", ServerTicks);
            Append(sb, "lateTicks", LateTicks);
            Append(sb, "averagePingMs", AveragePingMilliseconds);
            Append(sb, "p95PingMs", P95PingMilliseconds);
            Append(sb, "packetLoss", PacketLoss);
            Append(sb, "bytesSent", BytesSent);
            Append(sb, "bytesReceived", BytesReceived);
            sb.Append('}');
            return sb.ToString();
        }

        private static void Append(StringBuilder builder, string key, string value)
        {
            // Double quotes inside the value are escaped with a backslash so they do not end the
            // JSON string early.
            builder.Append(",\"").Append(key).Append("\":\"").Append(value.Replace("\"", "\\\"")).Append('"');
        }

        private static void Append(StringBuilder builder, string key, long value)
        {
            builder.Append(",\"").Append(key).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture));
        }

        private static void Append(StringBuilder builder, string key, ulong value)
        {
            builder.Append(",\"").Append(key).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture));
        }

        private static void Append(StringBuilder builder, string key, double value)
        {
            // F3 always writes three decimals with a dot, so 12.5 becomes 12.500 whatever the
            // server's locale is.
            builder.Append(",\"").Append(key).Append("\":").Append(value.ToString("F3", CultureInfo.InvariantCulture));
        }

        // The measured side of the record, taken from the running match.
        public static SoloPaintTestReport From(MatchServer match, string playerId, long paintedCells, long repainted)
        {
            PaintGrid grid = match.Paint.Grid;
            int blue = grid.CellsOwnedBy(CellOwner.Blue);
            int red = grid.CellsOwnedBy(CellOwner.Red);
            // Counts only cells a team owns at this moment, so a cell painted many times counts
            // once.
            int team = blue + red;
            // Falls back to one second so the paint rate never divides by zero before the match
            // clock has advanced.
            double seconds = match.ElapsedMatchSeconds > 0 ? match.ElapsedMatchSeconds : 1;
            double total = grid.CellCount;
            // With 1000 cells, 250 of them owned and 50 elapsed seconds, coverage is 25, unpainted
            // is 75 and the rate is 5 cells per second.
            return new SoloPaintTestReport
            {
                MatchId = match.Configuration.MatchId,
                PlayerId = playerId,
                MapId = match.Configuration.MapId,
                DurationSeconds = match.Configuration.MatchDurationSeconds,
                PaintedCells = paintedCells,
                UniquePaintedCells = team,
                RepaintedCells = repainted,
                TeamCoveragePercent = (float)(team / total * 100d),
                UnpaintedPercent = (float)((total - team) / total * 100d),
                AveragePaintCellsPerSecond = (float)(team / seconds),
                FinalTerritoryRevision = grid.Revision,
                FinalTerritoryChecksum = grid.Checksum(),
                ServerTicks = match.SimulatedTicks,
                LateTicks = match.DroppedSteps,
            };
        }
    }
}
