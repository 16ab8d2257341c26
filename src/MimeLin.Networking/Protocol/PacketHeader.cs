/*
 * Defines the fixed-size header at the start of each packet, written and read in the same field
 * order through PacketWriter and PacketReader. Read checks the type byte against the known range
 * before casting it to PacketType, so a header parsed from the wire never holds an undeclared
 * type.
 */
using MimeLin.Simulation;
namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// Wire header, all little-endian, 27 bytes:
    /// protocol version (2), type (1), sequence (4), ack (4), ack bits (4), sender tick
    /// (4), session id (8).
    /// </summary>
    public readonly struct PacketHeader
    {
        /// <summary>
        /// 2 + 1 + 4×4 + 8 = 27 bytes, matching the field list; this sum has to change whenever a
        /// field is added.
        /// </summary>
        public const int SizeInBytes = sizeof(ushort) + sizeof(byte) + (sizeof(uint) * 4) + sizeof(ulong);

        public readonly ushort ProtocolVersion;
        public readonly PacketType PacketType;
        public readonly uint Sequence;
        public readonly uint Ack;
        public readonly uint AckBits;
        public readonly uint SenderTick;
        public readonly ulong SessionId;

        public PacketHeader(
            ushort protocolVersion,
            PacketType packetType,
            uint sequence,
            uint ack,
            uint ackBits,
            uint senderTick,
            ulong sessionId)
        {
            ProtocolVersion = protocolVersion;
            PacketType = packetType;
            Sequence = sequence;
            Ack = ack;
            AckBits = ackBits;
            SenderTick = senderTick;
            SessionId = sessionId;
        }

        public Tick Tick => new Tick(SenderTick);

        public void Write(ref PacketWriter writer)
        {
            writer.WriteUShort(ProtocolVersion);
            writer.WriteByte((byte)PacketType);
            writer.WriteUInt(Sequence);
            writer.WriteUInt(Ack);
            writer.WriteUInt(AckBits);
            writer.WriteUInt(SenderTick);
            writer.WriteULong(SessionId);
        }

        /// <summary>
        /// The protocol version is returned as read and is not compared here.
        /// </summary>
        public static PacketHeader Read(ref PacketReader reader)
        {
            ushort protocolVersion = reader.ReadUShort();
            byte rawType = reader.ReadByte();
            // Validity is checked before conversion. Casting an undeclared byte to the
            // enum would produce a value no switch arm matches; reject it here instead.
            if (!IsKnownPacketType(rawType))
            {
                // The packet is rejected before the sequence, ack, tick or session fields are
                // read.
                throw new MalformedPacketException($"Unknown packet type {rawType}.");
            }

            PacketType packetType = (PacketType)rawType;
            uint sequence = reader.ReadUInt();
            uint ack = reader.ReadUInt();
            uint ackBits = reader.ReadUInt();
            uint senderTick = reader.ReadUInt();
            ulong sessionId = reader.ReadULong();

            return new PacketHeader(protocolVersion, packetType, sequence, ack, ackBits, senderTick, sessionId);
        }

        public static bool IsKnownPacketType(byte value)
        {
            // The known types are the contiguous range 1 to 13, so 0 and 14 both fail; adding a
            // packet type means raising this upper bound.
            return value >= 1 && value <= 13;
        }

        public override string ToString()
        {
            return $"type={PacketType} seq={Sequence} ack={Ack} tick={SenderTick} session={SessionId}";
        }
    }
}
