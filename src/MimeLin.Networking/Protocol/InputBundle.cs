/*
 * Holds one to three quantised car inputs in three fixed fields plus a count, so the struct
 * carries no array and the indexer maps 0, 1 and 2 onto those fields. FromOldestFirst and Read
 * both reject counts outside 1..3, so a bundle built by either always has a newest input; a
 * default instance has a count of zero, and its Newest throws. Write sends the count byte and then
 * each input in order, and Read consumes exactly that shape.
 */
using System;
using MimeLin.Core;
using MimeLin.Simulation;
namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// Several unacknowledged inputs in one packet, newest last. A dropped packet then
    /// loses nothing: the next one carries the missing input again.
    /// </summary>
    public readonly struct InputBundle
    {
        public const int MaxInputs = 3;
        public const int MaxSizeInBytes = 34;

        private readonly QuantizedCarInput _first;
        private readonly QuantizedCarInput _second;
        private readonly QuantizedCarInput _third;
        private readonly byte _count;

        private InputBundle(byte count, QuantizedCarInput first, QuantizedCarInput second, QuantizedCarInput third)
        {
            _count = count;
            _first = first;
            _second = second;
            _third = third;
        }

        public int Count => _count;

        public QuantizedCarInput this[int index]
        {
            get
            {
                if (index < 0 || index >= _count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                // This line is reached only after the range check, so any index other than 0 or 1
                // must be 2.
                return index == 0 ? _first : index == 1 ? _second : _third;
            }
        }

        public QuantizedCarInput Newest => this[_count - 1];

        public static InputBundle FromOldestFirst(params QuantizedCarInput[] inputs)
        {
            if (inputs == null || inputs.Length == 0)
            {
                throw new ArgumentException("An input bundle needs at least one input.", nameof(inputs));
            }
            if (inputs.Length > MaxInputs)
            {
                throw new ArgumentException(
                    $"An input bundle carries at most {MaxInputs} inputs, got {inputs.Length}.",
                    nameof(inputs));
            }

            byte count = (byte)inputs.Length;
            QuantizedCarInput first = inputs[0];
            // Unused slots stay default and are hidden by the count; two inputs leave the third
            // field default.
            QuantizedCarInput second = inputs.Length > 1 ? inputs[1] : default;
            QuantizedCarInput third = inputs.Length > 2 ? inputs[2] : default;
            return new InputBundle(count, first, second, third);
        }

        public static InputBundle Single(Tick tick, in CarInput input)
        {
            return FromOldestFirst(QuantizedCarInput.From(tick, in input));
        }

        public void Write(ref PacketWriter writer)
        {
            writer.WriteByte(_count);
            // Only the first count fields are written: a two-input bundle sends the count byte and
            // then two encoded inputs.
            for (int i = 0; i < _count; i++)
            {
                this[i].Write(ref writer);
            }
        }

        public static InputBundle Read(ref PacketReader reader)
        {
            byte count = reader.ReadByte();
            // A zero count is refused as well as more than three, so a decoded bundle always has a
            // newest input.
            if (count == 0 || count > MaxInputs)
            {
                throw new MalformedPacketException(
                    $"Input bundle declares {count} inputs; 1..{MaxInputs} allowed.");
            }

            QuantizedCarInput first = QuantizedCarInput.Read(ref reader);
            QuantizedCarInput second = count > 1 ? QuantizedCarInput.Read(ref reader) : default;
            QuantizedCarInput third = count > 2 ? QuantizedCarInput.Read(ref reader) : default;
            return new InputBundle(count, first, second, third);
        }
    }
}
