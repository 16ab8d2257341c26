using System;

namespace MimeLin.Networking.Transport
{
    /// <summary>
    /// A transport's handle on one connection: a slot index and the generation the slot had
    /// when the connection took it, so a handle kept past its connection never reaches the
    /// next occupant. Generations start at 1; <see cref="None"/> (all zero) is no connection.
    /// </summary>
    public readonly struct ConnectionId : IEquatable<ConnectionId>
    {
        public static readonly ConnectionId None = default(ConnectionId);

        public ConnectionId(int index, int generation)
        {
            Index = index;
            Generation = generation;
        }

        public int Index { get; }

        public int Generation { get; }

        /// <summary>
        /// Generation 0 is never valid, so None and any default value fail this check even though
        /// index 0 is a real slot.
        /// </summary>
        public bool IsValid => Index >= 0 && Generation > 0;

        /// <summary>
        /// Both fields must match: the same slot under a new generation is a different connection.
        /// </summary>
        public bool Equals(ConnectionId other) => Index == other.Index && Generation == other.Generation;
        public override bool Equals(object obj) => obj is ConnectionId other && Equals(other);
        public override int GetHashCode() => (Index * 397) ^ Generation;
        public override string ToString() => $"{Index}:{Generation}";

        public static bool operator ==(ConnectionId a, ConnectionId b) => a.Equals(b);
        public static bool operator !=(ConnectionId a, ConnectionId b) => !a.Equals(b);
    }
}
