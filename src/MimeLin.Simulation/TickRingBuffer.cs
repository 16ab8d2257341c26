using System;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Values stored by tick with O(1), allocation-free lookup. Capacity is rounded up to a power
    /// of two so slot selection is a mask, never a modulo.
    /// </summary>
    public sealed class TickRingBuffer<T>
    {
        private readonly T[] _values;
        private readonly Tick[] _ticks;
        private readonly bool[] _occupied;
        private readonly uint _mask;

        public TickRingBuffer(int capacity)
        {
            if (capacity <= 0) { throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Capacity must be positive."); }
            // Rounds up, for example a capacity of 100 becomes 128.
            int rounded = 1;
            while (rounded < capacity) { rounded <<= 1; }
            Capacity = rounded;
            _mask = (uint)(rounded - 1);
            _values = new T[rounded];
            _ticks = new Tick[rounded];
            _occupied = new bool[rounded];
        }

        public int Capacity { get; }
        public Tick NewestTick { get; private set; }
        public bool HasAny { get; private set; }

        /// <summary>Stores <paramref name="value"/> at <paramref name="tick"/>, overwriting whatever tick aliased the slot.</summary>
        public void Set(Tick tick, in T value)
        {
            // Ticks that differ by a multiple of Capacity share a slot.
            uint slot = tick.Value & _mask;
            _values[slot] = value;
            _ticks[slot] = tick;
            _occupied[slot] = true;
            // NewestTick only moves forward. Writing an older tick stores it but leaves NewestTick
            // alone.
            if (!HasAny || tick.IsAfter(NewestTick))
            {
                NewestTick = tick;
                HasAny = true;
            }
        }

        /// <summary>
        /// False when the slot holds nothing for this exact tick — either never written or already
        /// overwritten by a newer tick that aliased it.
        /// </summary>
        public bool TryGet(Tick tick, out T value)
        {
            uint slot = tick.Value & _mask;
            // The occupied flag stops a never-written slot from matching whatever tick its default
            // entry equals.
            if (_occupied[slot] && _ticks[slot] == tick)
            {
                value = _values[slot];
                return true;
            }
            value = default;
            return false;
        }

        public bool Contains(Tick tick) => TryGet(tick, out _);

        /// <summary>Oldest tick still addressable, assuming contiguous writes each tick. Zero when empty.</summary>
        public Tick OldestAddressableTick => HasAny ? NewestTick.Plus(-(Capacity - 1)) : Tick.Zero;

        public void Clear()
        {
            // _ticks is left as is, because the cleared occupied flags already make every slot
            // miss.
            Array.Clear(_occupied, 0, _occupied.Length);
            Array.Clear(_values, 0, _values.Length);
            HasAny = false;
            NewestTick = Tick.Zero;
        }
    }
}
