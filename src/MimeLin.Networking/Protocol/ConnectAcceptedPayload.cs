/*
 * Carries the server's join confirmation as an immutable value and serialises it field by field
 * through PacketWriter and PacketReader. Write and Read list the same twelve fields in the same
 * order, so a change to one needs the same change in the other, or every later field is read from
 * the wrong offset. The tick and snapshot rates, the reconnect window and the track revision
 * travel as 16-bit values, so only 0 to 65535 round-trips unchanged.
 */
using MimeLin.Simulation;

namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// The server confirms a join and tells the client which rates and map the
    /// session uses, so the client never has to assume the defaults.
    /// </summary>
    public readonly struct ConnectAcceptedPayload
    {
        public readonly ulong SessionId;
        public readonly byte Slot;
        public readonly byte Team;
        public readonly uint ServerTick;
        public readonly int TickRateHz;
        public readonly int SnapshotRateHz;
        public readonly int ReconnectWindowSeconds;
        public readonly bool IsReconnect;

        /// <summary>
        /// The authoritative layout this room was built from.
        /// </summary>
        public readonly string TrackId;
        public readonly string LayoutId;
        public readonly int TrackRevision;
        public readonly ulong TrackBakeHash;

        public ConnectAcceptedPayload(
            ulong sessionId,
            byte slot,
            byte team,
            uint serverTick,
            int tickRateHz,
            int snapshotRateHz,
            int reconnectWindowSeconds,
            bool isReconnect,
            string trackId = "",
            string layoutId = "",
            int trackRevision = 0,
            ulong trackBakeHash = 0)
        {
            // Null track and layout ids become empty strings, so Write always has a string to
            // send, and a payload built without them reads back as two empty strings.
            TrackId = trackId ?? string.Empty;
            LayoutId = layoutId ?? string.Empty;
            TrackRevision = trackRevision;
            TrackBakeHash = trackBakeHash;
            SessionId = sessionId;
            Slot = slot;
            Team = team;
            ServerTick = serverTick;
            TickRateHz = tickRateHz;
            SnapshotRateHz = snapshotRateHz;
            ReconnectWindowSeconds = reconnectWindowSeconds;
            IsReconnect = isReconnect;
        }

        public void Write(ref PacketWriter writer)
        {
            writer.WriteULong(SessionId);
            writer.WriteByte(Slot);
            writer.WriteByte(Team);
            writer.WriteUInt(ServerTick);
            // The cast keeps only the low 16 bits: a rate of 60 is sent as 60, while 70000 would
            // arrive as 4464.
            writer.WriteUShort((ushort)TickRateHz);
            writer.WriteUShort((ushort)SnapshotRateHz);
            writer.WriteUShort((ushort)ReconnectWindowSeconds);
            writer.WriteBool(IsReconnect);
            writer.WriteString(TrackId);
            writer.WriteString(LayoutId);
            writer.WriteUShort((ushort)TrackRevision);
            writer.WriteULong(TrackBakeHash);
        }

        public static ConnectAcceptedPayload Read(ref PacketReader reader)
        {
            ulong sessionId = reader.ReadULong();
            byte slot = reader.ReadByte();
            byte team = reader.ReadByte();
            uint serverTick = reader.ReadUInt();
            // The unsigned 16-bit value widens into an int, so these fields are never negative
            // after a read.
            int tickRateHz = reader.ReadUShort();
            int snapshotRateHz = reader.ReadUShort();
            int reconnectWindow = reader.ReadUShort();
            // Any nonzero byte reads as true.
            bool isReconnect = reader.ReadBool();
            string trackId = reader.ReadString();
            string layoutId = reader.ReadString();
            int trackRevision = reader.ReadUShort();
            ulong trackBakeHash = reader.ReadULong();

            return new ConnectAcceptedPayload(
                sessionId,
                slot,
                team,
                serverTick,
                tickRateHz,
                snapshotRateHz,
                reconnectWindow,
                isReconnect,
                trackId,
                layoutId,
                trackRevision,
                trackBakeHash);
        }
    }
}
