namespace MimeLin.Networking.Protocol
{
    /// <summary>One present slot of a <see cref="FullStateSnapshotPacket"/>.</summary>
    public struct PlayerSlotEntry
    {
        /// <summary>
        /// Absent seats get no entry at all, so Slot values in a snapshot can have gaps.
        /// </summary>
        public byte Slot;
        /// <summary>A <see cref="WireTeam"/> byte.</summary>
        public byte Team;
        /// <summary>The seat's connection state as a byte.</summary>
        public byte ConnectionState;
        public uint LastProcessedInputTick;
    }
}
