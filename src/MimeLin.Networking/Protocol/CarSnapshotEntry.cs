namespace MimeLin.Networking.Protocol
{
    /// <summary>One car of a <see cref="WorldSnapshot"/>.</summary>
    public struct CarSnapshotEntry
    {
        /// <summary>
        /// Mutable struct: change it through an array element or a ref, not a copy.
        /// </summary>
        public byte Slot;
        /// <summary>A <see cref="WireTeam"/> byte.</summary>
        public byte Team;
        /// <summary>The newest input tick of this slot the server has simulated.</summary>
        public uint LastProcessedInputTick;
        public QuantizedCarState State;
    }
}
