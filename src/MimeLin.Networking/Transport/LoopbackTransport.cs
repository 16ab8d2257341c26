using System;
using System.Collections.Generic;

namespace MimeLin.Networking.Transport
{
    /// <summary>
    /// Counters a transport keeps regardless of how many layers ride above it, so an
    /// application can report what its own traffic cost on the wire.
    /// </summary>
    public sealed class TransportCounters
    {
        public long BytesSent;
        public long BytesReceived;
        public long PacketsSent;
        public long PacketsReceived;
        public long SendFailures;

        public void Reset()
        {
            BytesSent = 0;
            BytesReceived = 0;
            PacketsSent = 0;
            PacketsReceived = 0;
            SendFailures = 0;
        }

        /// <summary>
        /// The same figures as a flat JSON object.
        /// </summary>
        public string ToJson()
        {
            // Doubled braces are literal braces in string.Format; they give the object's opening
            // and closing brace.
            return string.Format("{{\"bytesSent\":{0},\"bytesReceived\":{1},", BytesSent, BytesReceived) +
                   string.Format("\"packetsSent\":{0},\"packetsReceived\":{1},", PacketsSent, PacketsReceived) +
                   string.Format("\"sendFailures\":{0}}}", SendFailures);
        }
    }

    /// <summary>
    /// How bad the link is. The defaults model nothing, which is what a loopback used
    /// to be; the two presets exist so their behaviour is argued once, named once.
    /// </summary>
    public struct LinkProfile
    {
        public double LatencySeconds;
        public double JitterSeconds;
        public double LossRatio;
        public int ReorderEvery;

        public static LinkProfile Perfect => default(LinkProfile);

        /// <summary>
        /// With the deterministic loss spreading, a ratio of 0.05 drops about every 20th unreliable
        /// send. Every 7th datagram in send order is held back.
        /// </summary>
        public static LinkProfile Poor => new LinkProfile
        {
            LatencySeconds = 0.200,
            JitterSeconds = 0.040,
            LossRatio = 0.05,
            ReorderEvery = 7
        };
    }

    /// <summary>
    /// An in-process link standing between the transport and its sinks, so the whole
    /// session machinery can be driven by tests without opening a socket.
    /// </summary>
    /// <remarks>
    /// Datagram semantics deliberately include what UDP does that a tidier fake would
    /// hide: an unreliable datagram can be lost or arrive out of order, and with a
    /// latency profile each endpoint sees the other at a different moment, which is
    /// what "client prediction" and "server reality" mean once there are two machines.
    /// <para>
    /// Reliable datagrams bypass both impairments — the link models a reliable channel
    /// beneath them, which is how delta control packets are modelled honestly.
    /// </para>
    /// </remarks>
    public sealed class LoopbackTransport
    {
        /// <summary>
        /// One datagram in flight on the link.
        /// </summary>
        /// <remarks>
        /// Ordering matters as much as latency: two datagrams due at the same moment
        /// have an arbitrary order between them, and the sequence number is what
        /// keeps their delivery order stable.
        /// </remarks>
        private sealed class Datagram
        {
            public byte[] Payload;
            public int Length;
            public double DeliverAtSeconds;
            public ConnectionId From;
            public long Order;
        }

        /// <summary>
        /// Imperfection applied to unreliable traffic only — see the class remarks.
        /// </summary>
        public LinkProfile Profile { get; set; }

        /// <summary>
        /// The link's clock, advanced by whichever endpoint pumps first. One shared
        /// clock rather than two is what makes the pair behave like one network.
        /// </summary>
        public double NowSeconds { get; private set; }

        public int DroppedCount { get; private set; }

        public int ReorderedCount { get; private set; }

        private readonly List<Endpoint> _clients = new List<Endpoint>();
        private long _orderCounter;
        private long _sentCount;

        public LoopbackTransport(LinkProfile profile = default(LinkProfile))
        {
            Profile = profile;
            Server = new Endpoint(this, isServer: true);
        }

        private Endpoint Server { get; }

        public INetworkTransport ServerTransport => Server;

        /// <summary>
        /// Extra peers beyond the first client. The server endpoint finds which client
        /// owns a connection by asking the link rather than by assuming there is only
        /// one client, which is what lets several clients share the link.
        /// </summary>
        public INetworkTransport CreateClient()
        {
            var client = new Endpoint(this, isServer: false);
            _clients.Add(client);
            return client;
        }

        public INetworkTransport ClientTransport
        {
            get
            {
                if (_clients.Count == 0)
                {
                    CreateClient();
                }
                return _clients[0];
            }
        }

        private int _nextConnectionIndex;

        private ConnectionId RegisterConnection(Endpoint client)
        {
            // Generation is always 1. Indices are never reused on this link, so the index alone
            // tells connections apart.
            var id = new ConnectionId(_nextConnectionIndex++, 1);
            _ownerByConnection[id] = client;
            return id;
        }

        private readonly Dictionary<ConnectionId, Endpoint> _ownerByConnection =
            new Dictionary<ConnectionId, Endpoint>();

        private Endpoint OwnerOf(ConnectionId connection)
        {
            return _ownerByConnection.TryGetValue(connection, out Endpoint found) ? found : null;
        }

        private double _lossAccumulator;

        /// <summary>
        /// The accumulator belongs to the link, so loss is spread over the unreliable sends of all
        /// endpoints together. A ratio of 1 or more drops every one.
        /// </summary>
        private bool ShouldDrop()
        {
            if (Profile.LossRatio <= 0)
            {
                return false;
            }
            // Deterministic spreading, not a coin flip: a 5% link drops the same
            // traffic every run, which is what makes a transport bug reproducible.
            _lossAccumulator += Profile.LossRatio;
            if (_lossAccumulator < 1.0)
            {
                return false;
            }
            _lossAccumulator -= 1.0;
            return true;
        }

        private sealed class Endpoint : INetworkTransport, IDisposable
        {
            private readonly LoopbackTransport _link;
            private readonly List<Datagram> _inbox = new List<Datagram>();
            private readonly List<ConnectionId> _pendingConnects = new List<ConnectionId>();
            private readonly List<ConnectionId> _pendingDisconnects = new List<ConnectionId>();
            private readonly HashSet<ConnectionId> _open = new HashSet<ConnectionId>();

            public TransportCounters Counters { get; } = new TransportCounters();

            public Endpoint(LoopbackTransport link, bool isServer)
            {
                _link = link;
                IsServer = isServer;
            }

            public bool IsServer { get; }

            public bool IsBound { get; private set; }

            public int BoundPort { get; private set; }

            public void Bind(int port)
            {
                IsBound = true;
                // Port 0 reports 49152; no socket is opened.
                BoundPort = port == 0 ? 49152 : port;
            }

            public ConnectionId Connect(string host, int port)
            {
                if (IsServer)
                {
                    throw new InvalidOperationException("The server endpoint does not dial out.");
                }
                IsBound = true;
                // A distinct connection per client, so the server can tell who is
                // owed each datagram.
                var id = _link.RegisterConnection(this);
                _open.Add(id);
                _pendingConnects.Add(id);

                // Both ends see it, so a scenario can pump the server without first
                // faking a connect that only the client side knows about.
                _link.Server._open.Add(id);
                _link.Server._pendingConnects.Add(id);
                return id;
            }

            public void Disconnect(ConnectionId connection)
            {
                // Only the peer is told; the caller's own sink never gets OnDisconnected.
                // Datagrams still queued from this connection are then skipped at delivery on both
                // sides.
                if (!_open.Remove(connection))
                {
                    return;
                }
                Endpoint peer = PeerFor(connection);
                if (peer != null && peer._open.Remove(connection))
                {
                    peer._pendingDisconnects.Add(connection);
                }
            }

            public void Send(ConnectionId connection, byte[] payload, int length, DeliveryChannel channel)
            {
                if (!_open.Contains(connection))
                {
                    return;
                }
                Endpoint peer = PeerFor(connection);
                if (peer == null)
                {
                    return;
                }

                bool reliable = channel == DeliveryChannel.ReliableOrdered;
                // Counted before the drop decision, and for reliable sends too, so the jitter
                // parity below depends on every send.
                _link._sentCount++;

                // Unreliable traffic is subject to loss; reliable traffic never is.
                if (!reliable && _link.ShouldDrop())
                {
                    _link.DroppedCount++;
                    return;
                }

                // A dropped send counts neither here nor in SendFailures; only DroppedCount
                // records it.
                Counters.BytesSent += length;
                Counters.PacketsSent++;

                // Copied so the caller may reuse payload as soon as Send returns.
                var copy = new byte[length];
                Buffer.BlockCopy(payload, 0, copy, 0, length);

                double delay = _link.Profile.LatencySeconds;
                if (!reliable && _link.Profile.JitterSeconds > 0 && (_link._sentCount % 2) == 0)
                {
                    // Jitter on alternate packets, so a profile that asks for jitter
                    // gets it rather than being defeated by coincidence.
                    delay += _link.Profile.JitterSeconds;
                }

                long order = _link._orderCounter++;
                // Order 0 is a multiple too, so with reordering on the very first datagram on the
                // link is held back. The order counter also advances on reliable sends, which
                // shifts which unreliable ones are picked.
                if (!reliable && _link.Profile.ReorderEvery > 0 && (order % _link.Profile.ReorderEvery) == 0)
                {
                    // Held back past everything sent immediately around it.
                    delay += _link.Profile.LatencySeconds > 0 ? _link.Profile.LatencySeconds : 0.001;
                    _link.ReorderedCount++;
                }

                // The due time is measured from the link clock, the latest time any endpoint has
                // pumped, not from the sender's own clock.
                peer._inbox.Add(new Datagram
                {
                    Payload = copy,
                    Length = length,
                    DeliverAtSeconds = _link.NowSeconds + delay,
                    From = connection,
                    Order = order
                });
            }

            public void Pump(ITransportEventSink sink, double nowSeconds)
            {
                // The shared clock only moves forward, whichever endpoint pumps.
                _link.NowSeconds = Math.Max(_link.NowSeconds, nowSeconds);

                // Connects are raised before data and disconnects after, so a sink sees a
                // connection open before its first datagram arrives.
                for (int i = 0; i < _pendingConnects.Count; i++)
                {
                    sink.OnConnected(_pendingConnects[i]);
                }
                _pendingConnects.Clear();

                // Order breaks ties because List.Sort is not stable. Without it, datagrams due at
                // the same moment could swap places between pumps.
                _inbox.Sort(CompareDatagrams);
                int delivered = 0;
                // Compared against this call's own time, not the link clock. An endpoint pumping
                // behind the other sees only what is due by its own time.
                while (delivered < _inbox.Count && _inbox[delivered].DeliverAtSeconds <= nowSeconds)
                {
                    Datagram datagram = _inbox[delivered];
                    delivered++;
                    // Datagrams from a connection closed since sending are consumed without being
                    // counted.
                    if (!_open.Contains(datagram.From))
                    {
                        continue;
                    }
                    Counters.BytesReceived += datagram.Length;
                    Counters.PacketsReceived++;
                    sink.OnData(datagram.From, datagram.Payload, datagram.Length);
                }
                if (delivered > 0)
                {
                    // Only the delivered prefix is removed; later datagrams wait for a later pump.
                    _inbox.RemoveRange(0, delivered);
                }

                for (int i = 0; i < _pendingDisconnects.Count; i++)
                {
                    sink.OnDisconnected(_pendingDisconnects[i]);
                }
                _pendingDisconnects.Clear();
            }

            private Endpoint PeerFor(ConnectionId connection)
            {
                // A client has exactly one server; a server keeps per-client state keyed
                // by connection, and that lookup is what lets several clients coexist.
                if (!IsServer)
                {
                    return _link.Server;
                }
                // An unknown connection yields null, and Send then drops the datagram without
                // counting it.
                return _link.OwnerOf(connection);
            }

            private static int CompareDatagrams(Datagram left, Datagram right)
            {
                int byTime = left.DeliverAtSeconds.CompareTo(right.DeliverAtSeconds);
                return byTime != 0 ? byTime : left.Order.CompareTo(right.Order);
            }

            public void Dispose()
            {
                // Raises no OnDisconnected on either side, and the peer still holds the connection
                // as open.
                _inbox.Clear();
                _open.Clear();
                IsBound = false;
            }
        }
    }
}
