// Stands in for Unity Transport (Unity.Networking.Transport): the handle, endpoint, pipeline and stream types UnityNetworkTransport uses.
using System;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using Unity.Collections;

namespace Unity.Networking.Transport
{
    /// <summary>A driver's handle on one connection; the default value is no connection.</summary>
    public struct NetworkConnection : IEquatable<NetworkConnection>
    {
        internal int Id;

        public bool IsCreated => Id != 0;

        public bool Equals(NetworkConnection other) => Id == other.Id;
        public override bool Equals(object obj) => obj is NetworkConnection other && Equals(other);
        public override int GetHashCode() => Id;

        public static bool operator ==(NetworkConnection a, NetworkConnection b) => a.Id == b.Id;
        public static bool operator !=(NetworkConnection a, NetworkConnection b) => a.Id != b.Id;
    }

    public struct NetworkEvent
    {
        public enum Type
        {
            Empty = 0,
            Data = 1,
            Connect = 2,
            Disconnect = 3,
        }
    }

    /// <summary>An IPv4 address and port.</summary>
    public struct NetworkEndpoint
    {
        internal IPAddress Address;

        public ushort Port { get; private set; }

        public static NetworkEndpoint AnyIpv4 => new NetworkEndpoint { Address = IPAddress.Any };

        public NetworkEndpoint WithPort(ushort port)
        {
            return new NetworkEndpoint { Address = Address, Port = port };
        }

        /// <summary>Parses a literal IPv4 address; a host name does not parse.</summary>
        public static bool TryParse(string address, ushort port, out NetworkEndpoint endpoint)
        {
            endpoint = default;
            if (!IPAddress.TryParse(address, out IPAddress parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            endpoint = new NetworkEndpoint { Address = parsed, Port = port };
            return true;
        }
    }

    /// <summary>A delivery kind made by <see cref="NetworkDriver.CreatePipeline"/>.</summary>
    public struct NetworkPipeline
    {
        internal DeliveryMethod Method;
    }

    /// <summary>Delivered, once, in order.</summary>
    public struct ReliableSequencedPipelineStage
    {
    }

    /// <summary>May be lost; a packet older than one already delivered is dropped.</summary>
    public struct UnreliableSequencedPipelineStage
    {
    }

    /// <summary>One datagram being written between BeginSend and EndSend.</summary>
    public struct DataStreamWriter
    {
        internal byte[] Buffer;
        internal int Length;
        internal NetworkConnection Connection;
        internal NetworkPipeline Pipeline;

        public bool WriteBytes(NativeArray<byte> value)
        {
            if (Buffer == null || Length + value.Length > Buffer.Length)
            {
                return false;
            }
            NativeArray<byte>.Copy(value, 0, Buffer, Length, value.Length);
            Length += value.Length;
            return true;
        }
    }

    /// <summary>One received datagram, whole.</summary>
    public struct DataStreamReader
    {
        internal byte[] Buffer;
        private int _read;

        internal DataStreamReader(byte[] buffer)
        {
            Buffer = buffer;
            _read = 0;
        }

        public int Length => Buffer == null ? 0 : Buffer.Length;

        public int GetBytesRead() => _read;

        public void ReadBytes(NativeArray<byte> array)
        {
            NativeArray<byte>.Copy(Buffer, _read, array, 0, array.Length);
            _read += array.Length;
        }
    }
}
