/*
 * Fixed-size seven-byte match events: a type byte, a slot byte, a value byte and a 32-bit tick,
 * written and read in that order through the packet writer and reader. Decoding turns any type
 * byte above Disconnect into None rather than an unnamed enum value.
 */
namespace MimeLin.Networking.Protocol
{

    /// <summary>
    /// Kinds of match events on the reliable feed.
    /// </summary>
    public enum MatchEventType : byte
    {
        None = 0,
        PerfectAsked = 1,
        /// <summary>A perfect that was on the table is gone.</summary>
        PerfectRevoked = 2,
        Good = 3,
        ContinueAsked = 4,
        Reset = 5,
        /// <summary>The match state changed; Value is the new state.</summary>
        LifecycleChanged = 6,
        Join = 7,
        Reconnect = 8,
        Disconnect = 9,
    }

    public readonly struct MatchEvent
    {
        /// <summary>
        /// Type, slot and value take one byte each and the tick four; keep this sum in step with
        /// the writes in Write.
        /// </summary>
        public const int SizeInBytes = 1 + 1 + 1 + 4;

        public readonly MatchEventType Type;
        public readonly byte Slot;
        public readonly byte Value;
        public readonly uint Tick;

        public MatchEvent(MatchEventType type, byte slot, byte value, uint tick)
        {
            Type = type;
            Slot = slot;
            Value = value;
            Tick = tick;
        }

        public void Write(ref PacketWriter writer)
        {
            writer.WriteByte((byte)Type);
            writer.WriteByte(Slot);
            writer.WriteByte(Value);
            writer.WriteUInt(Tick);
        }

        public static MatchEvent Read(ref PacketReader reader)
        {
            byte rawType = reader.ReadByte();
            // A raw byte of 12, for example, becomes None; the other three fields are still read,
            // so the reader stays aligned for whatever follows.
            var type = rawType <= (byte)MatchEventType.Disconnect ? (MatchEventType)rawType : MatchEventType.None;
            return new MatchEvent(type, reader.ReadByte(), reader.ReadByte(), reader.ReadUInt());
        }
    }
}
