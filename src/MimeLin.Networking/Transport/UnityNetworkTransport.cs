using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;
using Unity.Jobs;
using Unity.Networking.Transport;

namespace MimeLin.Networking.Transport
{
    /// <summary>
    /// The real UDP backend, kept beside the seam that made it swappable rather than
    /// inside it.
    /// </summary>
    /// <remarks>
    /// This class is the only place in the project that names a transport package;
    /// everything above it sees <see cref="INetworkTransport"/>.
    /// <para>
    /// Connections reach here as driver values and leave as
    /// <see cref="ConnectionId"/>s, because slots are reused and a generation is what
    /// tells a stale handle from a live one.
    /// </para>
    /// </remarks>
    public sealed class UnityNetworkTransport : INetworkTransport, IDisposable
    {
        /// <summary>
        /// The largest datagram this seam will accept.
        /// </summary>
        /// <remarks>
        /// 1,200 bytes stays inside common path MTUs with room to spare, so a packet
        /// is refused at the edge rather than fragmenting or failing inside the driver.
        /// </remarks>
        public const int MaxPayloadBytes = 1200;

        public TransportCounters Counters { get; } = new TransportCounters();

        private NetworkDriver _driver;
        private NetworkPipeline _unreliablePipeline;
        private NetworkPipeline _reliablePipeline;
        private NativeArray<byte> _scratch;
        private byte[] _receiveBuffer;

        private bool _isServer;
        private bool _disposed;

        // Index -> connection, with generations guarding against a slot being
        // reused under a handle still in someone's hands.
        private readonly List<NetworkConnection> _connections = new List<NetworkConnection>();
        private readonly List<int> _generations = new List<int>();
        private readonly List<int> _freeSlots = new List<int>();

        public UnityNetworkTransport()
        {
            _driver = NetworkDriver.Create();

            // A fresh pipeline per channel rather than the default everything-goes
            // pipeline: a reliable stall must not delay unreliable movement traffic.
            _unreliablePipeline = _driver.CreatePipeline(typeof(UnreliableSequencedPipelineStage));
            _reliablePipeline = _driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));

            // Persistent allocation lives until Dispose; one buffer of MaxPayloadBytes serves both
            // the send and receive paths, so neither may hand it out across calls.
            _scratch = new NativeArray<byte>(MaxPayloadBytes, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            _receiveBuffer = new byte[MaxPayloadBytes];
        }

        public bool IsBound { get; private set; }

        public int BoundPort { get; private set; }

        public void Bind(int port)
        {
            ThrowIfDisposed();
            // Port 0 lets the OS pick a free port; BoundPort reads back the port actually taken.
            NetworkEndpoint endpoint = NetworkEndpoint.AnyIpv4.WithPort((ushort)port);
            if (_driver.Bind(endpoint) != 0)
            {
                throw new InvalidOperationException($"Failed to bind UDP port {port}.");
            }
            _driver.Listen();
            // Only a bound listener accepts incoming connections in Pump; a client that binds in
            // Connect never sets this.
            _isServer = true;
            IsBound = true;
            BoundPort = _driver.GetLocalEndpoint().Port;
        }

        public ConnectionId Connect(string host, int port)
        {
            ThrowIfDisposed();
            if (!IsBound)
            {
                // Clients bind too: the driver needs a local socket before it can
                // hand out a connection.
                if (_driver.Bind(NetworkEndpoint.AnyIpv4.WithPort(0)) != 0)
                {
                    throw new InvalidOperationException("Failed to open a local UDP socket.");
                }
                IsBound = true;
                BoundPort = _driver.GetLocalEndpoint().Port;
            }

            // The handle is returned at once, but OnConnected arrives later through a Connect
            // event in Pump.
            NetworkConnection connection = _driver.Connect(Resolve(host, (ushort)port));
            return Register(connection);
        }

        /// <summary>
        /// Turns what an operator typed into an endpoint the driver can use.
        /// </summary>
        /// <remarks>
        /// A literal address is parsed directly; anything else is looked up and its
        /// first IPv4 address used. Every failure becomes an
        /// <see cref="ArgumentException"/> the caller can act on.
        /// </remarks>
        public static NetworkEndpoint Resolve(string host, ushort port)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentException("A host is required.", nameof(host));
            }

            // A literal address skips the DNS lookup entirely.
            if (NetworkEndpoint.TryParse(host, port, out NetworkEndpoint endpoint))
            {
                return endpoint;
            }
            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(host);
            }
            catch (Exception ex)
            {
                // Any lookup failure, including socket errors, is reported as ArgumentException
                // with the original message kept.
                throw new ArgumentException($"Could not resolve '{host}': {ex.Message}", nameof(host));
            }
            foreach (IPAddress address in addresses)
            {
                // The local socket is always bound on IPv4, so IPv6 results are skipped even when
                // listed first.
                if (address.AddressFamily == AddressFamily.InterNetwork &&
                    NetworkEndpoint.TryParse(address.ToString(), port, out endpoint))
                {
                    return endpoint;
                }
            }
            throw new ArgumentException(
                $"'{host}' resolved to {addresses.Length} address(es), none of them a usable IPv4.",
                nameof(host));
        }

        public void Disconnect(ConnectionId connection)
        {
            ThrowIfDisposed();
            // An unknown or stale id is ignored rather than reported, so a repeated Disconnect is
            // harmless.
            if (!TryResolve(connection, out NetworkConnection handle))
            {
                return;
            }
            _driver.Disconnect(handle);
            // The generation is not bumped here but on reuse in Register, which is what
            // invalidates the old id.
            Release(connection.Index);
        }

        public void Send(ConnectionId connection, byte[] payload, int length, DeliveryChannel channel)
        {
            ThrowIfDisposed();
            if (length > MaxPayloadBytes)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(length),
                    $"A {length}-byte packet exceeds the {MaxPayloadBytes}-byte limit.");
            }
            // A packet to a stale or closed id is dropped without counting a send failure.
            if (!TryResolve(connection, out NetworkConnection handle))
            {
                return;
            }

            // Every channel other than ReliableOrdered goes through the unreliable pipeline.
            NetworkPipeline pipeline = channel == DeliveryChannel.ReliableOrdered
                ? _reliablePipeline
                : _unreliablePipeline;

            // When BeginSend fails, the writer is unusable and nothing is queued.
            if (_driver.BeginSend(pipeline, handle, out DataStreamWriter writer) != 0)
            {
                Counters.SendFailures++;
                return;
            }

            // One native scratch buffer serves every send, which is what keeps the
            // hot path allocation-free.
            NativeArray<byte>.Copy(payload, 0, _scratch, 0, length);
            writer.WriteBytes(_scratch.GetSubArray(0, length));
            if (_driver.EndSend(writer) < 0)
            {
                Counters.SendFailures++;
                return;
            }

            Counters.BytesSent += length;
            Counters.PacketsSent++;
        }

        public void Pump(ITransportEventSink sink, double nowSeconds)
        {
            ThrowIfDisposed();
            if (!IsBound)
            {
                return;
            }

            // Complete blocks until the driver update job finishes, so the accept and event queues
            // are filled before they are read.
            _driver.ScheduleUpdate().Complete();

            if (_isServer)
            {
                NetworkConnection accepted;
                // Clients never accept; they learn of their own connection through a Connect event
                // below.
                while ((accepted = _driver.Accept()) != default)
                {
                    sink.OnConnected(Register(accepted));
                }
            }

            // Released slots stay in the list as defaults, so indices, and the ids built from
            // them, remain stable during the loop.
            for (int i = 0; i < _connections.Count; i++)
            {
                NetworkConnection connection = _connections[i];
                if (!connection.IsCreated)
                {
                    continue;
                }
                // The id is built before popping events, so a Disconnect reports the id the sink
                // already knew.
                ConnectionId id = new ConnectionId(i, _generations[i]);

                NetworkEvent.Type type;
                DataStreamReader reader;
                while ((type = _driver.PopEventForConnection(connection, out reader)) != NetworkEvent.Type.Empty)
                {
                    switch (type)
                    {
                        case NetworkEvent.Type.Connect:
                            sink.OnConnected(id);
                            break;
                        case NetworkEvent.Type.Data:
                            // Empty or oversized data events are dropped without touching the
                            // counters.
                            int available = reader.Length - reader.GetBytesRead();
                            if (available > 0 && available <= MaxPayloadBytes)
                            {
                                reader.ReadBytes(_scratch.GetSubArray(0, available));
                                NativeArray<byte>.Copy(_scratch, 0, _receiveBuffer, 0, available);
                                Counters.BytesReceived += available;
                                Counters.PacketsReceived++;
                                // _receiveBuffer is overwritten by the next data event; a sink
                                // that keeps the bytes must copy them before returning.
                                sink.OnData(id, _receiveBuffer, available);
                            }
                            break;
                        case NetworkEvent.Type.Disconnect:
                            // Released before the callback, so the id already fails TryResolve
                            // inside OnDisconnected.
                            Release(i);
                            sink.OnDisconnected(id);
                            break;
                    }
                    // The sink may have called Disconnect on this slot during the callback;
                    // re-reading stops popping events for a freed slot.
                    connection = _connections[i];
                    if (!connection.IsCreated)
                    {
                        break;
                    }
                }
            }
        }

        private ConnectionId Register(NetworkConnection connection)
        {
            if (_freeSlots.Count > 0)
            {
                // Slots are reused last-freed-first.
                int slot = _freeSlots[_freeSlots.Count - 1];
                _freeSlots.RemoveAt(_freeSlots.Count - 1);
                _connections[slot] = connection;
                // Reuse bumps the generation: slot 3 at generation 1, once released and reused,
                // becomes (3, 2), so a held (3, 1) no longer resolves.
                _generations[slot]++;
                return new ConnectionId(slot, _generations[slot]);
            }

            _connections.Add(connection);
            _generations.Add(1);
            return new ConnectionId(_connections.Count - 1, 1);
        }

        private void Release(int index)
        {
            // Guards against double release, which would put one slot into _freeSlots twice and
            // hand it to two connections.
            if (index < 0 || index >= _connections.Count || !_connections[index].IsCreated)
            {
                return;
            }
            _connections[index] = default;
            _freeSlots.Add(index);
        }

        private bool TryResolve(ConnectionId id, out NetworkConnection connection)
        {
            connection = default;
            if (!id.IsValid || id.Index >= _connections.Count || _generations[id.Index] != id.Generation)
            {
                return false;
            }
            connection = _connections[id.Index];
            return connection.IsCreated;
        }

        public int ConnectionCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _connections.Count; i++)
                {
                    if (_connections[i].IsCreated)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(UnityNetworkTransport));
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // Set first so a second Dispose returns early and every later call throws.
            _disposed = true;
            if (_scratch.IsCreated)
            {
                _scratch.Dispose();
            }
            if (_driver.IsCreated)
            {
                _driver.Dispose();
            }
            _connections.Clear();
            _generations.Clear();
            _freeSlots.Clear();
            _receiveBuffer = null;
        }
    }
}
