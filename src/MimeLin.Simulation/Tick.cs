using System;

namespace MimeLin.Simulation
{
    /// <summary>
    /// A simulation tick number, as the clock counts it and the wire carries it (a uint).
    /// Ordering is serial-number arithmetic, so it survives the counter wrapping.
    /// </summary>
    public readonly struct Tick : IEquatable<Tick>
    {
        public static readonly Tick Zero = new Tick(0u);

        public Tick(uint value)
        {
            Value = value;
        }

        public uint Value { get; }

        /// <summary>The tick after this one.</summary>
        public Tick Next => new Tick(Value + 1u);

        /// <summary>
        /// Negative steps wrap through the uint cast, so Plus(-1) on tick 5 gives 4, and on tick 0
        /// gives uint.MaxValue.
        /// </summary>
        public Tick Plus(int steps) => new Tick(unchecked(Value + (uint)steps));

        /// <summary>
        /// The wrapped difference is read as signed. With this at 2 and other at uint.MaxValue, 2 -
        /// 4294967295 wraps to 3, so 2 is after. This only holds for ticks less than 2^31 apart; at
        /// exactly 2^31 apart, neither tick is after the other.
        /// </summary>
        public bool IsAfter(Tick other) => unchecked((int)(Value - other.Value)) > 0;

        public bool IsBefore(Tick other) => unchecked((int)(Value - other.Value)) < 0;

        public bool Equals(Tick other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Tick other && Equals(other);
        /// <summary>
        /// The cast keeps every bit of the value, so equal ticks always hash equally.
        /// </summary>
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();

        public static bool operator ==(Tick a, Tick b) => a.Value == b.Value;
        public static bool operator !=(Tick a, Tick b) => a.Value != b.Value;
    }
}
