/*
 * Writes fixed-width integers and short strings into one byte array through a single write cursor.
 * Each field first checks that it fits, so a field that would overrun throws before any of its
 * bytes are stored. Signed, bool and wider types all go through the unsigned byte, two-byte and
 * four-byte writers. Because the writer is a struct, a copy keeps its own cursor: writing through
 * a copy fills the same array but leaves the original's Position where it was.
 */
using System;
using System.Text;
namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// The mirror of <see cref="PacketReader"/>: little-endian fields written into a
    /// caller-owned buffer, strings as a length byte and UTF-8 bytes.
    /// </summary>
    public struct PacketWriter
    {
        /// <summary>
        /// The caller's array itself, written in place; its length is the hard limit on the
        /// datagram.
        /// </summary>
        private readonly byte[] _buffer;
        private int _position;

        public PacketWriter(byte[] buffer)
        {
            // A default(PacketWriter) skips this constructor and so has no buffer.
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            _position = 0;
        }

        /// <summary>Bytes written so far: the datagram's length.</summary>
        public int Position => _position;

        private void Require(int bytes)
        {
            // For example, 2 bytes at offset 7 of an 8-byte buffer needs 9 > 8, so it throws and
            // the cursor stays at 7.
            if (_position + bytes > _buffer.Length)
            {
                throw new InvalidOperationException(
                    $"Writing {bytes} bytes at offset {_position} overruns the {_buffer.Length}-byte buffer.");
            }
        }

        public void WriteByte(byte value)
        {
            Require(1);
            _buffer[_position++] = value;
        }

        public void WriteSByte(sbyte value)
        {
            WriteByte((byte)value);
        }

        public void WriteBool(bool value)
        {
            WriteByte(value ? (byte)1 : (byte)0);
        }

        public void WriteUShort(ushort value)
        {
            Require(2);
            // Low byte first: 0x1234 is stored as 0x34, then 0x12.
            _buffer[_position] = (byte)value;
            _buffer[_position + 1] = (byte)(value >> 8);
            _position += 2;
        }

        public void WriteShort(short value)
        {
            WriteUShort((ushort)value);
        }

        public void WriteUInt(uint value)
        {
            Require(4);
            _buffer[_position] = (byte)value;
            _buffer[_position + 1] = (byte)(value >> 8);
            _buffer[_position + 2] = (byte)(value >> 16);
            _buffer[_position + 3] = (byte)(value >> 24);
            _position += 4;
        }

        public void WriteInt(int value)
        {
            WriteUInt((uint)value);
        }

        public void WriteULong(ulong value)
        {
            // The low 32 bits come first, so eight bytes in all stay little-endian.
            WriteUInt((uint)value);
            WriteUInt((uint)(value >> 32));
        }

        public void WriteLong(long value)
        {
            WriteULong((ulong)value);
        }

        /// <summary>A length byte, then the UTF-8 bytes; null is written as empty.</summary>
        public void WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            // The limit is 255 encoded bytes, not characters, so a string of non-ASCII text can
            // fail well short of 255 characters.
            if (bytes.Length > byte.MaxValue)
            {
                throw new InvalidOperationException($"A {bytes.Length}-byte string does not fit a length byte.");
            }
            // The length byte is written before the payload's own room check, so a payload that
            // then fails leaves the length byte written and the cursor one further on.
            WriteByte((byte)bytes.Length);
            WriteBytes(bytes, 0, bytes.Length);
        }

        public void WriteBytes(byte[] source, int offset, int count)
        {
            Require(count);
            // Buffer.BlockCopy throws on an offset or count outside the source array.
            Buffer.BlockCopy(source, offset, _buffer, _position, count);
            _position += count;
        }
    }
}
