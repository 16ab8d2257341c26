namespace MimeLin.Networking.Protocol
{

    /// <summary>
    /// The wire form of a running match's summary: the lifecycle phase, the
    /// elapsed and remaining match clock in seconds, and both teams' claimed
    /// area shares in permille, named Blue and Red. Nine bytes.
    /// </summary>
    public readonly struct MatchSummary
    {
        /// <summary>
        /// One state byte plus four ushorts, 9 in all. Keep this in step with the field order in
        /// Write and Read.
        /// </summary>
        public const int SizeInBytes = 1 + 2 + 2 + 2 + 2;

        public readonly byte LifecycleState;
        public readonly ushort ElapsedSeconds;
        public readonly ushort RemainingSeconds;
        /// <summary>
        /// Permille: 425 is 42.5% of the area.
        /// </summary>
        public readonly ushort BlueSharePermille;
        public readonly ushort RedSharePermille;

        public MatchSummary(
            byte lifecycleState,
            ushort elapsedSeconds,
            ushort remainingSeconds,
            ushort blueSharePermille,
            ushort redSharePermille)
        {
            LifecycleState = lifecycleState;
            ElapsedSeconds = elapsedSeconds;
            RemainingSeconds = remainingSeconds;
            BlueSharePermille = blueSharePermille;
            RedSharePermille = redSharePermille;
        }

        /// <summary>
        /// The write order is the wire order, and Read must consume the same sequence.
        /// </summary>
        public void Write(ref PacketWriter writer)
        {
            writer.WriteByte(LifecycleState);
            writer.WriteUShort(ElapsedSeconds);
            writer.WriteUShort(RemainingSeconds);
            writer.WriteUShort(BlueSharePermille);
            writer.WriteUShort(RedSharePermille);
        }

        public static MatchSummary Read(ref PacketReader reader)
        {
            return new MatchSummary(
                reader.ReadByte(),
                reader.ReadUShort(),
                reader.ReadUShort(),
                reader.ReadUShort(),
                reader.ReadUShort());
        }
    }
}
