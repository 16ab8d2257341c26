using System;
using MimeLin.Core;
using MimeLin.Networking.Handshake;
using MimeLin.Networking.Protocol;
using MimeLin.Networking.Transport;
using MimeLin.Shared;
using MimeLin.Simulation;

namespace MimeLin.Client.Session
{
    /// <summary>
    /// One authoritative-match connection, from cold start through disposal.
    ///
    /// This is the single place the Unity client talks to the wire. Scenes ask
    /// it for state and feed it input; they never touch the transport or the
    /// serializers directly.
    ///
    /// Its lifecycle is: Connect, then Pump every frame until Connected or
    /// Disconnected.
    /// </summary>
    public sealed class MatchConnection : ITransportEventSink, IDisposable
    {
        /// <summary>
        /// At one ping a second, the 10 s timeout spans ten ping intervals.
        /// </summary>
        public const double PingIntervalSeconds = 1.0;
        public const double ServerTimeoutSeconds = 10.0;

        private readonly INetworkTransport _transport;
        private readonly HandshakeInitiator _handshake;
        private readonly WorldView _world;
        private readonly NetworkQualityTracker _quality = new NetworkQualityTracker();
        private readonly WorldSnapshot _inboundSnapshot = new WorldSnapshot();
        private readonly PaintDeltaPacket _inboundPaint = new PaintDeltaPacket();
        private readonly FullStateSnapshotPacket _inboundFullState = new FullStateSnapshotPacket();
        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// Not readonly: each Connect replaces it.
        /// </summary>
        private AckTracker _acks = new AckTracker();
        private readonly byte[] _sendBuffer = new byte[UnityNetworkTransport.MaxPayloadBytes];

        private ConnectionId _connection = ConnectionId.None;
        private double _nowSeconds;
        private long _nowMilliseconds;
        private double _lastPingAtSeconds;
        private double _lastReceivedAtSeconds;
        private uint _pingSequence;
        private bool _disposed;
        private bool _reportedReady;

        // When we last asked for recovery; requests are throttled.
        public const double RecoveryRequestIntervalSeconds = 3.0;
        /// <summary>
        /// Negative infinity lets the first recovery request go out at once, whatever the clock
        /// reads.
        /// </summary>
        private double _lastRecoveryRequestAtSeconds = double.NegativeInfinity;

        public MatchConnection(
            INetworkTransport transport,
            VersionSet versions,
            string playerId,
            string matchId,
            in MatchConnectionToken token,
            string host,
            int port,
            in CarSetupPayload car)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _handshake = new HandshakeInitiator(
                versions, playerId, matchId, in token, in car,
                0.25, ServerTimeoutSeconds);
            _host = host;
            _port = port;

            PlayerId = playerId;
            Car = car;
            Versions = versions;
            // Default rates until the server's accept tells us the match's own.
            _world = new WorldView(16, 60, 20);
        }

        public string PlayerId { get; }
        public CarSetupPayload Car { get; }
        public VersionSet Versions { get; }
        public NetworkQualityTracker Quality => _quality;
        public INetworkTransport Transport => _transport;
        public WorldView World => _world;
        public RoomStatePayload Room { get; private set; }
        public bool HasRoomState { get; private set; }

        public bool IsHost => HasRoomState && Room.RecipientIsHost;

        /// <summary>Raised on every authoritative room state.</summary>
        public event Action<RoomStatePayload> RoomStateChanged;

        /// <summary>Raised when the host's start request is rejected.</summary>
        public event Action<StartRefusedReason> StartRefused;

        /// <summary>Raised when a team can't be taken.</summary>
        public event Action<TeamRefusedReason> TeamRefused;

        public MatchConnectionState State { get; private set; }
        public DisconnectReason LastDisconnectReason { get; private set; } = DisconnectReason.None;

        // ------------------------------------------------------------------
        // What the server told us about ourselves
        // ------------------------------------------------------------------

        /// <summary>
        /// -1 until the server accepts.
        /// </summary>
        public int Slot { get; private set; } = -1;

        /// <summary>Assigned by the server on acceptance.</summary>
        public byte Team { get; private set; }

        public ulong SessionId { get; private set; }
        public Tick ServerTick { get; private set; }
        public int ServerTickRate { get; private set; }
        public int ServerSnapshotRate { get; private set; }
        public int ReconnectWindowSeconds { get; private set; }

        public bool IsConnected => State == MatchConnectionState.Connected;

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        public void Connect(double nowSeconds, long nowUnixMilliseconds)
        {
            _nowSeconds = nowSeconds;
            _nowMilliseconds = nowUnixMilliseconds;
            // The timeout is measured from the connect, not from whenever the clock started.
            _lastReceivedAtSeconds = nowSeconds;
            // A fresh tracker per Connect, so sequences and acks from an earlier attempt don't
            // carry over.
            _acks = new AckTracker();
            // Readiness is reported afresh on every connection.
            _reportedReady = false;

            _connection = _transport.Connect(_host, _port);
            _handshake.Begin(nowSeconds);
            State = MatchConnectionState.Connecting;
        }

        /// <summary>
        /// Drive the connection. Transport events, then the handshake, then
        /// ordinary traffic. Safe to call before `Connect` and after
        /// disconnection - it simply does nothing.
        /// </summary>
        public void Pump(double nowSeconds, long nowUnixMilliseconds)
        {
            if (State == MatchConnectionState.Idle || State == MatchConnectionState.Disconnected)
            {
                return;
            }

            _nowSeconds = nowSeconds;
            _nowMilliseconds = nowUnixMilliseconds;

            // Inbound events first, so a challenge or accept received in this call is seen by the
            // handshake tick below.
            _transport.Pump(this, nowSeconds);

            // The handshake and the ordinary channel share one state; the
            // order inside this tick matters because either can kill it.
            HandshakeAction action = _handshake.Tick(nowSeconds);
            if (action == HandshakeAction.SendRequest)
            {
                ConnectRequestPayload request = _handshake.BuildRequest();
                Send(PacketType.ConnectRequest, DeliveryChannel.ReliableOrdered,
                     (ref PacketWriter writer) => request.Write(ref writer));
            }
            else if (action == HandshakeAction.SendResponse)
            {
                ConnectResponsePayload response = _handshake.BuildResponse();
                Send(PacketType.ConnectResponse, DeliveryChannel.ReliableOrdered,
                     (ref PacketWriter writer) => response.Write(ref writer));
            }

            // A rejected handshake ends the connection before any connected-state traffic goes
            // out.
            if (_handshake.State == HandshakeState.Rejected)
            {
                Fail(_handshake.FailureReason);
                return;
            }

            if (State == MatchConnectionState.Connected)
            {
                PublishReadiness();
                MaybeRequestRecovery(nowSeconds);
                MaybeSendPing(nowSeconds);

                // Any datagram that passes the version and duplicate checks resets this timer; ten
                // seconds without one ends the match as a server timeout.
                if (nowSeconds - _lastReceivedAtSeconds > ServerTimeoutSeconds)
                {
                    Fail(DisconnectReason.ServerTimedOut);
                }
            }
        }

        // ------------------------------------------------------------------
        // Outbound
        // ------------------------------------------------------------------

        /// <summary>Send one tick of local input.</summary>
        public void SendInput(in MimeLin.Networking.Protocol.InputBundle bundle)
        {
            if (State != MatchConnectionState.Connected)
            {
                return;
            }

            // Copied to a local because a lambda cannot capture an in parameter.
            var local = bundle;
            Send(PacketType.InputBundle, DeliveryChannel.UnreliableSequenced,
                 (ref PacketWriter writer) => local.Write(ref writer));
        }

        /// <summary>Send one tick's single input as a one-slot bundle.</summary>
        public void SendInput(Tick tick, in MimeLin.Core.CarInput input)
        {
            InputBundle bundle = InputBundle.Single(tick, in input);
            SendInput(in bundle);
        }

        /// <summary>
        /// One car, where it should be drawn now.
        /// </summary>
        public bool TryGetCar(int slot, double nowSeconds, out CarState state) =>
            _world.TryGetCar(slot, nowSeconds, out state);

        /// <summary>
        /// The free-running match clock used for local prediction.
        /// </summary>
        public Tick PredictionTick(double nowSeconds) => _world.Clock.PredictionTick(nowSeconds);

        /// <summary>Tell the server we're leaving, then close.</summary>
        public void Leave()
        {
            // Also works mid-handshake, so an accept naming an unusable track can still leave.
            if (State != MatchConnectionState.Connected && State != MatchConnectionState.Connecting)
            {
                return;
            }

            // The farewell goes out before the transport closes the connection that would carry
            // it.
            var payload = new DisconnectPayload(DisconnectReason.ClientRequested, null);
            Send(PacketType.Disconnect, DeliveryChannel.ReliableOrdered,
                 (ref PacketWriter writer) => payload.Write(ref writer));
            _transport.Disconnect(_connection);
            Fail(DisconnectReason.ClientRequested);
        }

        // ------------------------------------------------------------------
        // ITransportEventSink
        // ------------------------------------------------------------------

        public void OnConnected(ConnectionId connection)
        {
            // The socket being up says nothing about whether the server
            // validates us. The handshake does.
            _connection = connection;
        }

        public void OnDisconnected(ConnectionId connection)
        {
            // Events for any other connection, such as one from an earlier attempt, are ignored.
            if (connection != _connection)
            {
                return;
            }

            // A deliberate `Leave` already failed locally as ClientRequested;
            // do not let the transport's echo stomp that reason.
            Fail(State == MatchConnectionState.Connected
                 ? DisconnectReason.ServerTimedOut
                 : DisconnectReason.None);
        }

        public void OnData(ConnectionId connection, byte[] buffer, int length)
        {
            if (connection != _connection)
            {
                return;
            }
            try
            {
                Dispatch(buffer, length);
            }
            catch (MalformedPacketException)
            {
                // A malformed datagram is dropped and isn't a reason to tear
                // the match down. Everything we read off the wire is untrusted.
            }
        }

        // ------------------------------------------------------------------
        // Dispatch
        // ------------------------------------------------------------------

        /// <summary>
        /// The single inbound path; nothing else reads the wire.
        /// </summary>
        private void Dispatch(byte[] buffer, int length)
        {
            var reader = new PacketReader(buffer, length);
            PacketHeader header = PacketHeader.Read(ref reader);

            // Checked before ack bookkeeping, so a datagram of another protocol version is never
            // recorded as received.
            if (header.ProtocolVersion != Versions.ProtocolVersion)
            {
                Fail(DisconnectReason.ProtocolMismatch);
                return;
            }

            // Acknowledgement bookkeeping runs *before* any handshake
            // handling: a connection's first datagram is a `ConnectAccepted`
            // whose header acks the request that preceded it.
            if (!_acks.RecordReceived(header.Sequence))
            {
                return;   // duplicate - already dispatched
            }
            _acks.RecordPeerAck(header.Ack, header.AckBits);
            // Only datagrams past the version and duplicate checks count as signs of life from the
            // server.
            _lastReceivedAtSeconds = _nowSeconds;

            // Only ever move the clock *forward*. Unreliable packets arrive
            // out of order, an older datagram's header tick is older, and the
            // display clock must not be dragged backwards by it.
            if (header.Tick.IsAfter(ServerTick))
            {
                ServerTick = header.Tick;
            }

            // Packet types not listed here are read no further and dropped.
            switch (header.PacketType)
            {
                case PacketType.ConnectChallenge:
                    ConnectChallengePayload challenge = ConnectChallengePayload.Read(ref reader);
                    _handshake.OnChallenge(in challenge, _nowSeconds);
                    break;

                case PacketType.ConnectAccepted:
                    ConnectAcceptedPayload accepted = ConnectAcceptedPayload.Read(ref reader);
                    HandleAccepted(in accepted);
                    break;

                case PacketType.WorldSnapshot:
                    // Every snapshot is read into the same reused instance, overwriting the
                    // previous one.
                    _inboundSnapshot.ReadFrom(ref reader);
                    _world.Apply(_inboundSnapshot, _nowSeconds);
                    break;

                case PacketType.FullStateSnapshot:
                    _inboundFullState.ReadFrom(ref reader);
                    _world.ApplyFullState(_inboundFullState);
                    break;

                case PacketType.PaintDelta:
                    _inboundPaint.ReadHeader(ref reader);
                    _world.ApplyTerritoryDelta(_inboundPaint, ref reader);
                    break;

                case PacketType.ReliableEvent:
                    HandleReliableEvent(ref reader);
                    break;

                case PacketType.Pong:
                    PongPayload pong = PongPayload.Read(ref reader);
                    _quality.RecordPong(in pong, _nowMilliseconds);
                    // Feed the latest rtt and jitter to the clock.
                    _world.Clock.OnQualityUpdated(_quality.MeanRttMilliseconds, _quality.JitterMilliseconds);
                    break;

                case PacketType.Disconnect:
                case PacketType.ServerShutdown:
                    // The server's reason is kept; Fail ignores any later reason once
                    // disconnected.
                    Fail(DisconnectPayload.Read(ref reader).Reason);
                    break;
            }
        }

        // ------------------------------------------------------------------

        public SeatCarsPayload SeatCars { get; private set; }
        public bool HasSeatCars { get; private set; }

        private void HandleReliableEvent(ref PacketReader reader)
        {
            switch (ReliableEvent.ReadHeader(ref reader))
            {
                case ReliableEventType.RoomState:
                    Room = RoomStatePayload.Read(ref reader);
                    HasRoomState = true;
                    // Adopt the seat team from the authoritative roster, not
                    // just ConnectAccepted.
                    if (Slot >= 0)
                    {
                        byte assigned = Room.TeamOf(Slot);
                        // A zero from the roster leaves the current team unchanged.
                        if (assigned != 0)
                        {
                            Team = assigned;
                        }
                    }
                    RoomStateChanged?.Invoke(Room);
                    break;
                case ReliableEventType.SeatCars:
                    SeatCars = SeatCarsPayload.Read(ref reader);
                    HasSeatCars = true;
                    break;
                case ReliableEventType.TeamRefused:
                {
                    var reason = (TeamRefusedReason)reader.ReadByte();
                    // A reason byte outside the enum is reported as the enum's default rather than
                    // as an unnamed value.
                    TeamRefused?.Invoke(Enum.IsDefined(typeof(TeamRefusedReason), reason)
                                        ? reason : default(TeamRefusedReason));
                    break;
                }
                case ReliableEventType.StartRefused:
                {
                    var reason = (StartRefusedReason)reader.ReadByte();
                    StartRefused?.Invoke(Enum.IsDefined(typeof(StartRefusedReason), reason)
                                         ? reason : default(StartRefusedReason));
                    break;
                }
                case ReliableEventType.MatchResult:
                    Result = MatchResultPayload.Read(ref reader);
                    HasResult = true;
                    MatchResultArrived?.Invoke(Result);
                    break;
            }
        }

        /// <summary>
        /// The match result, once the server sends it. Kept here and also
        /// raised as an event on delivery.
        /// </summary>
        public MatchResultPayload Result { get; private set; }
        public bool HasResult { get; private set; }
        public event Action<MatchResultPayload> MatchResultArrived;

        /// <summary>
        /// The track the server's accept named.
        /// </summary>
        public TrackSessionDescriptor Track { get; private set; } = TrackSessionDescriptor.Arena;

        /// <summary>
        /// Raised when the accepted track can't be used here; the connection
        /// is then left.
        /// </summary>
        public event Action<TrackCompatibility> TrackRefused;

        /// <summary>
        /// The accepted track, handed to the gameplay scene.
        /// </summary>
        public event Action<TrackSessionDescriptor> TrackSettled;

        private void HandleAccepted(in ConnectAcceptedPayload accepted)
        {
            _handshake.OnAccepted(in accepted);

            Track = new TrackSessionDescriptor(
                accepted.TrackId, accepted.LayoutId, accepted.TrackRevision, accepted.TrackBakeHash);
            TrackSessionDescriptor descriptor = Track;
            TrackCompatibility trackVerdict = TrackSessionResolver.Validate(in descriptor);
            // The track is checked before the slot, team and rates are taken; on refusal State is
            // still Connecting, so Leave sends the disconnect and Slot stays -1.
            if (trackVerdict != TrackCompatibility.Compatible)
            {
                TrackRefused?.Invoke(trackVerdict);
                Leave();
                return;
            }
            TrackSettled?.Invoke(Track);

            SessionId = accepted.SessionId;
            Slot = accepted.Slot;
            Team = accepted.Team;
            ServerTickRate = accepted.TickRateHz;
            ServerSnapshotRate = accepted.SnapshotRateHz;
            // What the *match* runs at, not the defaults the view started with.
            _world.AdoptServerRates(accepted.TickRateHz, accepted.SnapshotRateHz);
            ReconnectWindowSeconds = accepted.ReconnectWindowSeconds;
            // Moves the clock forward only, as in Dispatch.
            if (new Tick(accepted.ServerTick).IsAfter(ServerTick))
            {
                ServerTick = new Tick(accepted.ServerTick);
            }

            // Set last, so nothing sees Connected while the slot and rates are still unset.
            State = MatchConnectionState.Connected;

            // Pinging starts now, at most one interval in.
            _lastPingAtSeconds = _nowSeconds - PingIntervalSeconds;
        }

        // ------------------------------------------------------------------
        // Readiness
        // ------------------------------------------------------------------

        public bool EnvironmentIsReady =>
            IsConnected && HasRoomState && !_world.NeedsTerritoryRecovery;

        /// <summary>
        /// Report readiness whenever it changes. Called from `Pump`.
        /// </summary>
        private void PublishReadiness()
        {
            bool ready = EnvironmentIsReady;
            // Only a report that was actually sent is remembered; a refused one is tried again on
            // the next Pump.
            if (ready != _reportedReady && ReportReady(ready))
            {
                _reportedReady = ready;
            }
        }

        /// <summary>
        /// Claim a team. The server decides it; a refusal arrives as its own
        /// event.
        /// </summary>
        public bool RequestTeam(byte team)
        {
            // An unplayable team is refused locally and never reaches the wire.
            if (State != MatchConnectionState.Connected || !WireTeam.IsPlayable(team))
            {
                return false;
            }
            Send(PacketType.ReliableEvent, DeliveryChannel.ReliableOrdered, (ref PacketWriter writer) =>
            {
                ReliableEvent.WriteHeader(ref writer, ReliableEventType.TeamRequest);
                writer.WriteByte(team);
            });
            return true;
        }

        /// <summary>
        /// Ask the server to open the match. The server may refuse and says why.
        /// </summary>
        public bool RequestStart()
        {
            if (State != MatchConnectionState.Connected)
            {
                return false;
            }
            Send(PacketType.ReliableEvent, DeliveryChannel.ReliableOrdered, (ref PacketWriter writer) =>
                ReliableEvent.WriteHeader(ref writer, ReliableEventType.StartRequest));
            return true;
        }

        /// <summary>
        /// Ask the server to fill an empty seat with a bot.
        /// </summary>
        public bool RequestBot()
        {
            if (State != MatchConnectionState.Connected)
            {
                return false;
            }
            Send(PacketType.ReliableEvent, DeliveryChannel.ReliableOrdered, (ref PacketWriter writer) =>
                ReliableEvent.WriteHeader(ref writer, ReliableEventType.BotRequest));
            return true;
        }

        public bool ReportReady(bool ready)
        {
            if (State != MatchConnectionState.Connected)
            {
                return false;
            }
            Send(PacketType.ReliableEvent, DeliveryChannel.ReliableOrdered, (ref PacketWriter writer) =>
            {
                ReliableEvent.WriteHeader(ref writer, ReliableEventType.Ready);
                writer.WriteByte(ready ? (byte)1 : (byte)0);
            });
            return true;
        }

        /// <summary>
        /// How many times we have asked the server for full-state recovery.
        /// </summary>
        public int RecoveryRequests { get; private set; }

        // ------------------------------------------------------------------
        // Keeping the current territory current
        // ------------------------------------------------------------------

        private void MaybeRequestRecovery(double nowSeconds)
        {
            if (!_world.NeedsTerritoryRecovery)
            {
                return;
            }
            // At a 3 s interval, a need first seen at 10.0 s sends then, and not again before 13.0
            // s while it lasts.
            if (nowSeconds - _lastRecoveryRequestAtSeconds < RecoveryRequestIntervalSeconds)
            {
                return;
            }

            _lastRecoveryRequestAtSeconds = nowSeconds;
            RecoveryRequests++;
            FullStateReason reason = _world.RecoveryReason;

            Send(PacketType.ReliableEvent, DeliveryChannel.ReliableOrdered, (ref PacketWriter writer) =>
            {
                ReliableEvent.WriteHeader(ref writer, ReliableEventType.RecoveryRequest);
                writer.WriteByte((byte)reason);
            });
        }

        private void MaybeSendPing(double nowSeconds)
        {
            if (nowSeconds - _lastPingAtSeconds < PingIntervalSeconds)
            {
                return;
            }
            _lastPingAtSeconds = nowSeconds;

            // The pong is measured against the wall-clock milliseconds of its arrival.
            var ping = new PingPayload(_nowMilliseconds, _pingSequence++, ServerTick.Value);
            _quality.RecordPingSent();

            Send(PacketType.Ping, DeliveryChannel.UnreliableSequenced,
                 (ref PacketWriter writer) => ping.Write(ref writer));
        }

        private delegate void PayloadWriter(ref PacketWriter writer);

        /// <summary>
        /// The only way this client sends anything.
        /// </summary>
        private void Send(PacketType type, DeliveryChannel channel, PayloadWriter payload)
        {
            // All sends share one buffer sized to the transport's largest payload; each Send
            // overwrites what the previous one wrote.
            var writer = new PacketWriter(_sendBuffer);
            new PacketHeader(Versions.ProtocolVersion, type,
                             _acks.TakeNextSequence(), _acks.OutgoingAck, _acks.OutgoingAckBits,
                             ServerTick.Value, SessionId)
                .Write(ref writer);
            payload(ref writer);

            _transport.Send(_connection, _sendBuffer, writer.Position, channel);
        }

        private void Fail(DisconnectReason reason)
        {
            // The first reason recorded wins; later failures change nothing.
            if (State == MatchConnectionState.Disconnected)
            {
                return;
            }
            State = MatchConnectionState.Disconnected;
            LastDisconnectReason = reason;
        }

        // ------------------------------------------------------------------

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The transport must implement IDisposable, or this cast throws.
            _disposed = true;
            ((IDisposable)_transport).Dispose();
        }
    }
}
