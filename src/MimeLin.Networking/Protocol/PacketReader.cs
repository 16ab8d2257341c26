/*
 * Parses little-endian values from a received buffer, limited to a declared length that may be
 * shorter than the buffer. Every read of the buffer goes through Require, which throws
 * MalformedPacketException before any index past the declared length is touched. Wider reads are
 * built from narrower ones: signed variants reinterpret the unsigned bits, ULong is two UInts with
 * the low half first, and floats, vectors and quaternions are sequences of four-byte reads. The
 * struct is mutable, so it is passed by ref, as the payload Read methods do; otherwise a copy's
 * position would advance instead.
 */
using System;
using System.Text;
using UnityEngine;
namespace MimeLin.Networking.Protocol
{
    /// <summary>Thrown when a datagram does not parse. Every datagram is hostile input on a public internet.</summary>
    public sealed class MalformedPacketException : Exception
    {
        public MalformedPacketException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Every read checks the remaining byte count first. A truncated packet is a normal
    /// event on UDP and must never index past the buffer, even if the caller ignores
    /// the exception and keeps reading.
    /// </summary>
    public struct PacketReader
    {
        private readonly byte[] _buffer;
        private readonly int _length;
        private int _position;

        public PacketReader(byte[] buffer, int length)
        {
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            // A length past the end of the buffer would let reads go beyond it, so it is refused;
            // zero is allowed and makes every read throw.
            if (length < 0 || length > buffer.Length)
            {
                throw new MalformedPacketException($"Declared length {length} does not fit the buffer.");
            }
            _length = length;
            _position = 0;
        }

        public int Position => _position;
        public int Remaining => _length - _position;

        private void Require(int bytes)
        {
            if (_position + bytes > _length)
            {
                throw new MalformedPacketException(
                    $"Packet claims {bytes} more bytes at offset {_position} but only {Remaining} remain.");
            }
        }

        public byte ReadByte()
        {
            Require(1);
            return _buffer[_position++];
        }

        public sbyte ReadSByte()
        {
            return (sbyte)ReadByte();
        }

        public bool ReadBool()
        {
            return ReadByte() != 0;
        }

        public ushort ReadUShort()
        {
            Require(2);
            // Low byte first: the bytes 0x34 then 0x12 give 0x1234.
            ushort value = (ushort)(_buffer[_position] | (_buffer[_position + 1] << 8));
            _position += 2;
            return value;
        }

        public short ReadShort()
        {
            return (short)ReadUShort();
        }

        public uint ReadUInt()
        {
            Require(4);
            // The bytes are combined in an int; the byte at +3 shifted by 24 can set the sign bit,
            // and the cast to uint gives back the unsigned value.
            int value = _buffer[_position]
                        | (_buffer[_position + 1] << 8)
                        | (_buffer[_position + 2] << 16)
                        | (_buffer[_position + 3] << 24);
            _position += 4;
            return (uint)value;
        }

        public int ReadInt()
        {
            return (int)ReadUInt();
        }

        public ulong ReadULong()
        {
            ulong low = ReadUInt();
            ulong high = ReadUInt();
            return low | (high << 32);
        }

        public long ReadLong()
        {
            return (long)ReadULong();
        }

        public float ReadFloat()
        {
            return BitConverter.Int32BitsToSingle((int)ReadUInt());
        }

        public Vector3 ReadVector3()
        {
            return new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        }

        public Quaternion ReadQuaternion()
        {
            return new Quaternion(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
        }

        public string ReadString()
        {
            // Strings carry a one-byte length prefix, so a string holds at most 255 UTF-8 bytes;
            // the prefix counts bytes, not characters.
            byte length = ReadByte();
            Require(length);
            string value = Encoding.UTF8.GetString(_buffer, _position, length);
            _position += length;
            return value;
        }

        public void ReadBytes(byte[] destination, int offset, int count)
        {
            Require(count);
            Buffer.BlockCopy(_buffer, _position, destination, offset, count);
            _position += count;
        }
    }
}
