using System;
using MimeLin.Core;
using MimeLin.Networking.Handshake;
using MimeLin.Networking.Protocol;
using MimeLin.Networking.Transport;
using MimeLin.Shared;
using MimeLin.Simulation.Paint;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Server
{
    /// <summary>
    /// Owns the network edge of one match: the UDP socket, every peer connection, the admission
    /// handshake, input ingestion, acknowledgment/ping maintenance and the snapshot broadcast
    /// at 60 Hz.
    ///
    /// It is deliberately not a Unity object: the caller drives it through <see cref="Pump"/>.
    /// </summary>
    public sealed class MatchConnectionHost : ITransportEventSink, IAdmissionPolicy, IDisposable
    {
        /// <summary>A peer that has not been heard from for this long is dropped; the seat stays.</summary>
        public const double ConnectionTimeoutSeconds = 10d;

        /// <summary>How long a rejected peer lingers so the final reliable packet can be retried.</summary>
        public const double CloseLingerSeconds = 1d;

        /// <summary>
        /// At 60 Hz the interval is 1/60 ≈ 0.0167 s.
        /// </summary>
        public const int SnapshotRateHz = 60;
        public const double SnapshotIntervalSeconds = 1d / SnapshotRateHz;

        /// <summary>Match events are redundant rather than numbered: repeating them over several
        /// snapshots survives a lost packet without reliability machinery or ordering.</summary>
        public const int EventRepeatCount = 4;

        readonly INetworkTransport _transport;
        readonly MatchServer _match;
        readonly HandshakeAuthenticator _authenticator;
        readonly StructuredLog _log;
        readonly VersionSet _versions;

        double _nowSeconds;
        long _nowMilliseconds;
        bool _disposed;

        /// <summary>Every peer the transport currently knows. A connection here may still be
        /// <see cref="PeerConnection.IsAuthenticated"/> false, which means the handshake is in progress.</summary>
        readonly System.Collections.Generic.Dictionary<ConnectionId, PeerConnection> _peers =
            new System.Collections.Generic.Dictionary<ConnectionId, PeerConnection>();

        readonly System.Collections.Generic.Dictionary<string, ConnectionId> _connectionByPlayer =
            new System.Collections.Generic.Dictionary<string, ConnectionId>(StringComparer.Ordinal);

        // Scratch buffers reused every cycle so a busy server produces no garbage.
        readonly System.Collections.Generic.List<ConnectionId> _scratchConnections =
            new System.Collections.Generic.List<ConnectionId>();
        /// <summary>
        /// This one buffer serves every Send. Each packet is written from the start and handed to
        /// the transport before the next Send overwrites it.
        /// </summary>
        readonly byte[] _sendBuffer = new byte[UnityNetworkTransport.MaxPayloadBytes];
        readonly WorldSnapshot _snapshot = new WorldSnapshot();
        readonly PaintDeltaPacket _paintDelta = new PaintDeltaPacket();
        readonly FullStateSnapshotPacket _fullState = new FullStateSnapshotPacket();
        readonly byte[] _chunkScratch = new byte[1024];
        readonly System.Collections.Generic.List<PendingEvent> _pendingEvents =
            new System.Collections.Generic.List<PendingEvent>();

        /// <summary>
        /// Negative infinity makes the very first Pump broadcast a snapshot.
        /// </summary>
        double _lastSnapshotAtSeconds = double.NegativeInfinity;
        ulong _nextSessionId = 1;

        /// <summary>Authoritative Full States sent, by reason, over the whole match.</summary>
        public readonly int[] FullStatesByReason = new int[7];

        public MatchConnectionHost(
            INetworkTransport transport,
            MatchServer match,
            MatchTokenAuthority tokenAuthority,
            INonceSource nonceSource,
            VersionSet versions)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _match = match ?? throw new ArgumentNullException(nameof(match));
            _log = match.Log;
            _versions = versions;
            _authenticator = new HandshakeAuthenticator(
                tokenAuthority ?? throw new ArgumentNullException(nameof(tokenAuthority)),
                match.Configuration.MatchId,
                versions,
                nonceSource ?? throw new ArgumentNullException(nameof(nonceSource)),
                this,
                10,
                ConnectionTimeoutSeconds);

            // A lifecycle event has no seat. It carries slot 0, and the new state rides in the
            // byte other events use for the team.
            match.Lifecycle.Transitioned += (_, to) => Enqueue(new MatchEvent(
                MatchEventType.LifecycleChanged,
                0, (byte)to, _match.Simulation.CurrentTick.Value));
        }

        /// <summary>Number of peers whose admission handshake has completed.</summary>
        public int AuthenticatedPeerCount
        {
            get
            {
                // Counts by walking every peer, so each read costs time proportional to the peer
                // count.
                var count = 0;
                foreach (var peer in _peers.Values)
                {
                    if (peer.IsAuthenticated) count++;
                }

                return count;
            }
        }

        /// <summary>Number of peers the transport currently knows, authenticated or not.</summary>
        public int PeerCount => _peers.Count;

        public void Bind()
        {
            _transport.Bind(_match.Configuration.UdpPort);
            _log.Info("udp_bound", ("port", _transport.BoundPort));
        }

        /// <summary>
        /// One network cycle of the match: receive and dispatch packets, expire silent peers and
        /// broadcast the latest simulated state if the snapshot rate is due. The caller drives the
        /// gameplay tick separately, after this, so packets that arrived this cycle are available
        /// to it.
        /// </summary>
        public void Pump(double nowSeconds, long nowUnixMilliseconds)
        {
            _nowSeconds = nowSeconds;
            _nowMilliseconds = nowUnixMilliseconds;

            // Packets are taken in first, so the timeout check below sees this cycle's
            // LastReceivedAtSeconds.
            _transport.Pump(this, nowSeconds);
            EnforceTimeouts(nowSeconds);
            // Closures run before any broadcast, so nothing below sends to a peer that has just
            // been dropped.
            CloseLingeringConnections(nowSeconds);
            BroadcastRoomState();
            BroadcastMatchResult();
            BroadcastPaint();
            BroadcastSnapshotIfDue(nowSeconds);
        }

        // -------------------------------------------------------------------------
        // Transport events
        // -------------------------------------------------------------------------

        public void OnConnected(ConnectionId connection)
        {
            // The slot is not claimed here: a connection that never completes the handshake must
            // not hold a seat. Only an authenticated Join does.
            _peers[connection] = new PeerConnection(connection, _nowSeconds,
                _match.Paint?.Grid.ChunkCount ?? 0);
            _log.Debug("peer_connected", ("connection", connection.ToString()));
        }

        public void OnDisconnected(ConnectionId connection)
        {
            // Close calls the transport and then this method. If the transport also reports the
            // disconnect, the second call finds no entry and returns here.
            if (!_peers.TryGetValue(connection, out var peer)) return;

            _peers.Remove(connection);
            if (peer.IsAuthenticated)
            {
                // Removing the player mapping ends the DuplicatePlayerId refusal in
                // RejectAdmission, so the same player can reconnect.
                _connectionByPlayer.Remove(peer.PlayerId);
                _authenticator.Abandon(peer.PlayerId);

                // The slot and team are read before _match.Disconnect runs, while the session
                // still describes the seat.
                var session = _match.SessionOf(peer.PlayerId);
                if (session != null)
                {
                    Enqueue(new MatchEvent(MatchEventType.Disconnect, (byte)session.Slot,
                        (byte)session.Team, _match.Simulation.CurrentTick.Value));
                }

                _match.Disconnect(peer.PlayerId, _nowSeconds);
            }

            _log.Debug("peer_disconnected", ("connection", connection.ToString()));
        }

        public void OnData(ConnectionId connection, byte[] buffer, int length)
        {
            // Data from a connection that was never reported as connected, or was already dropped,
            // is ignored.
            if (!_peers.TryGetValue(connection, out var peer)) return;

            try
            {
                Dispatch(peer, buffer, length);
            }
            catch (MalformedPacketException malformed)
            {
                // A malformed packet from a peer is a hostile-client signal, not a server fault.
                // It is logged and the peer is left to time out — no reply, so no reflection.
                _log.Debug("packet_rejected",
                    ("connection", connection.ToString()), ("reason", malformed.Message));
            }
        }

        // -------------------------------------------------------------------------
        // Packets
        // -------------------------------------------------------------------------

        void Dispatch(PeerConnection peer, byte[] buffer, int length)
        {
            // Once a peer is rejected, nothing more it sends is processed, not even its
            // acknowledgements.
            if (peer.IsClosing) return;

            var reader = new PacketReader(buffer, length);
            var header = PacketHeader.Read(ref reader);

            // A datagram from a different build is refused with a coded reason so the client can
            // say why instead of timing out in silence.
            if (header.ProtocolVersion != _versions.ProtocolVersion)
            {
                // The version is checked before any acknowledgement state is touched. A foreign
                // build's sequence numbers never enter the per-peer window.
                Reject(peer, DisconnectReason.ProtocolMismatch);
                return;
            }

            // Duplicates and older datagrams must neither re-run an action nor shrink the window
            // of acknowledgements being sent back: both are per-peer, so a misbehaving client
            // corrupts nobody else.
            if (!peer.Acks.RecordReceived(header.Sequence)) return;
            peer.Acks.RecordPeerAck(header.Ack, header.AckBits);
            // Every accepted packet refreshes liveness, including packets from a peer whose
            // handshake has not finished.
            peer.LastReceivedAtSeconds = _nowSeconds;

            switch (header.PacketType)
            {
                case PacketType.ConnectRequest:
                    HandleConnectRequest(peer, ref reader);
                    break;

                case PacketType.ConnectResponse:
                    HandleConnectResponse(peer, ref reader);
                    break;

                case PacketType.InputBundle:
                    HandleInputBundle(peer, ref reader);
                    break;

                case PacketType.Ping:
                    HandlePing(peer, ref reader);
                    break;

                case PacketType.ReliableEvent:
                    HandleReliableEvent(peer, ref reader);
                    break;

                case PacketType.Disconnect:
                    HandleDisconnect(peer, ref reader);
                    break;

                default:
                    _log.Debug("packet_ignored",
                        ("connection", peer.Connection.ToString()), ("type", header.PacketType));
                    break;
            }
        }

        void HandleConnectRequest(PeerConnection peer, ref PacketReader reader)
        {
            var request = ConnectRequestPayload.Read(ref reader);

            // Arriving again while already admitted just re-issues the acceptance: the request
            // may be a retransmission of one whose response was lost.
            if (peer.IsAuthenticated)
            {
                SendAcceptance(peer, isReconnect: true);
                return;
            }

            // The authenticator works in whole Unix seconds, truncated: 1,234,999 ms becomes 1,234
            // s.
            var result = _authenticator.BeginHandshake(
                request, peer.Connection.ToString(), _nowSeconds,
                ToUnixSeconds(_nowMilliseconds));

            if (result.IsRejected)
            {
                _log.Info("handshake_rejected", ("player_id", request.PlayerId),
                    ("reason", result.RejectionReason), ("stage", "request"));
                Reject(peer, result.RejectionReason);
                return;
            }

            Send(peer, PacketType.ConnectChallenge, DeliveryChannel.ReliableOrdered,
                (ref PacketWriter writer) => result.Challenge.Write(ref writer));
        }

        void HandleConnectResponse(PeerConnection peer, ref PacketReader reader)
        {
            var response = ConnectResponsePayload.Read(ref reader);

            if (peer.IsAuthenticated)
            {
                SendAcceptance(peer, isReconnect: true);
                return;
            }

            var result = _authenticator.CompleteHandshake(
                response, peer.Connection.ToString(), _nowSeconds,
                ToUnixSeconds(_nowMilliseconds));

            if (!result.IsAccepted)
            {
                _log.Info("handshake_rejected", ("player_id", response.PlayerId),
                    ("reason", result.RejectionReason), ("stage", "response"));
                Reject(peer, result.RejectionReason);
                return;
            }

            // A handshake can succeed and still find no seat. The peer is then rejected as full,
            // and its PlayerId stays unset.
            var session = _match.Join(result.PlayerId, _nowSeconds, response.Car);

            if (session == null)
            {
                _log.Info("handshake_rejected", ("player_id", result.PlayerId),
                    ("reason", DisconnectReason.ServerFull), ("stage", "join"));
                Reject(peer, DisconnectReason.ServerFull);
                return;
            }

            // A session that was joined before means Join handed back an existing seat.
            var isReconnect = session.ReconnectCount > 0;

            // PlayerId and SessionId are set before anything is sent. SendAcceptance looks the
            // session up by PlayerId, and Send stamps SessionId into the header.
            peer.PlayerId = result.PlayerId;
            peer.SessionId = _nextSessionId++;
            _connectionByPlayer[result.PlayerId] = peer.Connection;

            Enqueue(new MatchEvent(
                isReconnect ? MatchEventType.Reconnect : MatchEventType.Join,
                (byte)session.Slot, (byte)session.Team, _match.Simulation.CurrentTick.Value));

            _log.Info("handshake_accepted",
                ("player_id", result.PlayerId), ("slot", session.Slot),
                ("team_id", session.Team), ("session_id", peer.SessionId),
                ("reconnect", isReconnect));

            SendAcceptance(peer, isReconnect);

            // A Full State is authoritative and self-contained: whatever the client believed
            // before — predictions, paint, timing — is replaced rather than reconciled.
            SendFullState(peer, isReconnect ? FullStateReason.Reconnect : FullStateReason.Join);
        }

        /// <summary>
        /// Sends the authoritative rebase a peer needs. The reason is carried so operators can
        /// tell the causes apart.
        ///
        /// The peer's territory assembly is forgotten at the same time: the next delta re-sends
        /// every non-empty chunk.
        /// </summary>
        public void SendFullState(PeerConnection peer, FullStateReason reason)
        {
            var session = _match.SessionOf(peer.PlayerId);
            // A peer without a seat gets nothing, and the counters stay unchanged.
            if (session == null) return;

            var grid = _match.Paint.Grid;

            _fullState.Clear();
            _fullState.ServerTick = _match.Simulation.CurrentTick;
            _fullState.Summary = BuildSummary();
            _fullState.TerritoryChecksum = grid.Checksum();
            _fullState.TerritoryRevision = grid.Revision;
            _fullState.RecipientSlot = (byte)session.Slot;
            _fullState.Reason = reason;

            for (var slot = 0; slot < _match.Configuration.MaxPlayers; slot++)
            {
                var occupant = _match.SessionAt(slot);
                // Slots without a session are left out. A seated player without a car in the
                // simulation is listed with a default car state.
                if (occupant == null) continue;

                var occupied = _match.Simulation.IsOccupied(slot);
                var player = new PlayerSlotEntry
                {
                    Slot = (byte)slot,
                    Team = (byte)occupant.Team,
                    ConnectionState = (byte)occupant.State,
                    LastProcessedInputTick = occupant.LastProcessedInput.Value
                };

                _fullState.TryAdd(in player, occupied,
                    occupied ? QuantizedCarState.From(_match.Simulation.GetState(slot)) : default);
            }

            Send(peer, PacketType.FullStateSnapshot, DeliveryChannel.ReliableOrdered,
                (ref PacketWriter writer) => _fullState.Write(ref writer));

            // The reset comes after the send. The Full State then precedes the re-sent chunks on
            // the same ordered channel.
            peer.Paint.ResetToEmpty();
            peer.FullStatesByReason[(int)reason]++;
            FullStatesByReason[(int)reason]++;

            _log.Info("full_state_sent",
                ("player_id", peer.PlayerId), ("slot", session.Slot),
                ("reason", FullStateReasons.NameOf(reason)),
                ("server_tick", _fullState.ServerTick.Value),
                ("territory_revision", grid.Revision),
                ("territory_checksum", _fullState.TerritoryChecksum));
        }

        /// <summary>Compact per-reason totals for the match summary.</summary>
        public string FullStateReasonSummary()
        {
            var builder = new System.Text.StringBuilder();
            for (var reason = 0; reason < FullStatesByReason.Length; reason++)
            {
                if (FullStatesByReason[reason] == 0) continue;

                if (builder.Length > 0) builder.Append(' ');
                builder.Append(FullStateReasons.NameOf(reason)).Append('=')
                    .Append(FullStatesByReason[reason]);
            }

            // "none" when no Full State has been sent at all.
            return builder.Length > 0 ? builder.ToString() : "none";
        }

        void SendAcceptance(PeerConnection peer, bool isReconnect)
        {
            var session = _match.SessionOf(peer.PlayerId);
            if (session == null) return;

            var payload = new ConnectAcceptedPayload(
                peer.SessionId,
                (byte)session.Slot,
                (byte)session.Team,
                _match.Simulation.CurrentTick.Value,
                SnapshotRateHz,
                SnapshotRateHz,
                _match.Configuration.ReconnectWindowSeconds,
                isReconnect,
                _match.Track.TrackId,
                _match.Track.LayoutId,
                _match.Track.GeometryRevision,
                _match.Track.SimulationBakeHash);

            Send(peer, PacketType.ConnectAccepted, DeliveryChannel.ReliableOrdered,
                (ref PacketWriter writer) => payload.Write(ref writer));
        }

        void HandleInputBundle(PeerConnection peer, ref PacketReader reader)
        {
            if (!peer.IsAuthenticated) return;   // Input before admission is meaningless and ignored.

            var bundle = InputBundle.Read(ref reader);
            for (var i = 0; i < bundle.Count; i++)
            {
                var queued = bundle[i];
                var command = queued.ToCarInput();
                _match.SubmitInput(peer.PlayerId, queued.TickNumber, command, _nowSeconds);
            }
        }

        void HandlePing(PeerConnection peer, ref PacketReader reader)
        {
            var ping = PingPayload.Read(ref reader);

            // The reply goes out in the same cycle the ping was received, so both server
            // timestamps are the same value.
            var pong = new PongPayload(
                ping.ClientSendTimestampMilliseconds,
                serverReceiveTimestampMilliseconds: _nowMilliseconds,
                serverSendTimestampMilliseconds: _nowMilliseconds,
                serverTick: _match.Simulation.CurrentTick.Value,
                echoedClientSequence: ping.ClientSequence);

            // Unreliable delivery: a lost pong only costs one latency sample.
            Send(peer, PacketType.Pong, DeliveryChannel.UnreliableSequenced,
                (ref PacketWriter writer) => pong.Write(ref writer));
        }

        void HandleReliableEvent(PeerConnection peer, ref PacketReader reader)
        {
            var eventType = ReliableEvent.ReadHeader(ref reader);
            // The event type is read even from an unadmitted peer, but such a peer's event is then
            // dropped.
            if (!peer.IsAuthenticated) return;

            if (eventType == ReliableEventType.RecoveryRequest)
            {
                // The requested reason rides in the packet so the log says why the peer
                // asked; an absent or unknown value falls back to an explicit request.
                var reason = FullStateReason.ExplicitRequest;
                if (reader.Remaining >= 1)
                {
                    // Only 1..6 are taken as a reason. A 0, or a value such as 9, stays
                    // ExplicitRequest.
                    var asByte = reader.ReadByte();
                    if (asByte > 0 && asByte <= 6)
                        reason = (FullStateReason)asByte;
                }

                _log.Info("full_state_requested",
                    ("player_id", peer.PlayerId), ("reason", FullStateReasons.NameOf(reason)));
                SendFullState(peer, reason);
            }
            else if (eventType == ReliableEventType.TeamRequest)
            {
                HandleTeamChoice(peer, ref reader);
            }
            else if (eventType == ReliableEventType.BotRequest)
            {
                var refusal = _match.RequestBot(peer.PlayerId, _nowSeconds);
                if (refusal == MatchServer.BotRefusal.Granted)
                {
                    // A seat change is announced to everyone rather than only the requester.
                    BroadcastRoomState(force: true);
                }
            }
            else if (eventType == ReliableEventType.Ready)
            {
                // A missing byte reads as "not ready".
                var ready = reader.Remaining >= 1 && reader.ReadByte() != 0;
                if (_match.ReportReady(peer.PlayerId, ready, _nowSeconds))
                {
                    BroadcastRoomState(force: true);
                }
            }
            else if (eventType == ReliableEventType.StartRequest)
            {
                var refusal = _match.RequestStart(peer.PlayerId, _nowSeconds);
                if (refusal == MatchServer.StartRefusal.Granted)
                {
                    _log.Info("start_granted", ("player_id", peer.PlayerId),
                        ("players", _match.SeatedPlayers));
                    BroadcastRoomState(force: true);
                }
                else
                {
                    // A request that is refused is still news the requester should see; answering
                    // it reliably with a dedicated code lets the client say why.
                    var denial = refusal switch
                    {
                        MatchServer.StartRefusal.NotTheHost => StartRefusedReason.NotHost,
                        MatchServer.StartRefusal.NotEnoughPlayers => StartRefusedReason.NotEnoughPlayers,
                        MatchServer.StartRefusal.NotEveryoneReady => StartRefusedReason.NotReady,
                        MatchServer.StartRefusal.WrongPhase => StartRefusedReason.WrongPhase,
                        _ => StartRefusedReason.Unknown
                    };

                    Send(peer, PacketType.ReliableEvent, DeliveryChannel.ReliableOrdered,
                        (ref PacketWriter writer) =>
                        {
                            ReliableEvent.WriteHeader(ref writer, ReliableEventType.StartRefused);
                            writer.WriteByte((byte)denial);
                        });
                }
            }
        }

        void HandleTeamChoice(PeerConnection peer, ref PacketReader reader)
        {
            // A missing team byte is read as 0 and goes through the same playability check.
            var wireTeam = reader.Remaining >= 1 ? reader.ReadByte() : (byte)0;
            if (!WireTeam.IsPlayable(wireTeam))
            {
                SendTeamRefused(peer, TeamRefusedReason.UnknownTeam);
                return;
            }

            // Wire value 2 maps to Red and any other playable value to Blue, matching ToWireTeam
            // (1 Blue, 2 Red).
            var team = wireTeam == 2 ? TeamId.Red : TeamId.Blue;
            var refusal = _match.RequestTeam(peer.PlayerId, team, _nowSeconds);

            if (refusal == MatchServer.TeamRefusal.Granted)
            {
                // The change moves this seat's colour, the room's fullness and possibly whether
                // the host can start — everyone sees it immediately.
                BroadcastRoomState(force: true);
                return;
            }

            // Refused choices are answered rather than ignored, for the same reason Start
            // refusals are: a lobby that swallows the click reads as a broken button.
            SendTeamRefused(peer, refusal switch
            {
                MatchServer.TeamRefusal.TeamFull => TeamRefusedReason.TeamFull,
                MatchServer.TeamRefusal.WrongPhase => TeamRefusedReason.WrongPhase,
                MatchServer.TeamRefusal.AlreadyOnTeam => TeamRefusedReason.AlreadyOnTeam,
                _ => TeamRefusedReason.UnknownTeam
            });
        }

        void SendTeamRefused(PeerConnection peer, TeamRefusedReason reason)
        {
            Send(peer, PacketType.ReliableEvent, DeliveryChannel.ReliableOrdered,
                (ref PacketWriter writer) =>
                {
                    ReliableEvent.WriteHeader(ref writer, ReliableEventType.TeamRefused);
                    writer.WriteByte((byte)reason);
                });
        }

        /// <summary>
        /// Sends every authenticated peer the roster, the seat bitmasks, readiness, the lobby
        /// phase and whether the match can start, so lobby UI updates from server truth.
        /// </summary>
        void BroadcastRoomState(bool force = false)
        {
            foreach (var peer in _peers.Values)
            {
                if (!peer.IsAuthenticated || peer.IsClosing) continue;

                var state = BuildRoomState(peer);

                // Without force a peer is only re-sent the room state once it has changed.
                if (!force && peer.HasRoomState && !state.DiffersFrom(peer.LastRoomState)) continue;

                peer.LastRoomState = state;
                peer.HasRoomState = true;

                Send(peer, PacketType.ReliableEvent, DeliveryChannel.ReliableOrdered,
                    (ref PacketWriter writer) =>
                    {
                        ReliableEvent.WriteHeader(ref writer, ReliableEventType.RoomState);
                        state.Write(ref writer);
                    });
            }

            // The seat cars follow the room state with the same force flag, so a forced room
            // update always re-sends the cars too.
            BroadcastSeatCars(force);
        }

        /// <summary>
        /// Sends every peer the vehicle sitting at each seat, so the lobby shows the actual car
        /// and the preview and the spawn have one source of truth. Without force a peer is only
        /// re-sent the list once it has changed.
        /// </summary>
        void BroadcastSeatCars(bool force)
        {
            var cars = BuildSeatCars();
            // The payload is built once for all peers. Send still writes a separate header, with
            // the peer's own sequence, in front of it for each one.
            var encoded = new PayloadWriter((ref PacketWriter writer) =>
            {
                ReliableEvent.WriteHeader(ref writer, ReliableEventType.SeatCars);
                cars.Write(ref writer);
            });

            foreach (var peer in _peers.Values)
            {
                if (!peer.IsAuthenticated || peer.IsClosing) continue;
                if (!force && peer.HasSeatCars && !cars.DiffersFrom(peer.LastSeatCars)) continue;

                peer.LastSeatCars = cars;
                peer.HasSeatCars = true;
                Send(peer, PacketType.ReliableEvent, DeliveryChannel.ReliableOrdered, encoded);
            }
        }

        SeatCarsPayload BuildSeatCars()
        {
            // A fixed 16 entries. An empty seat stays null, while an occupied seat with no vehicle
            // gets an empty string, so a client can tell the two apart.
            var car = new string[16];
            var count = Mathf.Min(car.Length, _match.Capacity);

            for (var slot = 0; slot < count; slot++)
            {
                if (!_match.Simulation.IsOccupied(slot)) continue;

                var vehicle = _match.VehicleFor(slot);
                car[slot] = vehicle != null ? vehicle.Id : string.Empty;
            }

            return new SeatCarsPayload(car);
        }

        /// <summary>
        /// Announces the final result once to every peer — the server is authoritative, so a
        /// client never counts its own way to the same result.
        /// </summary>
        void BroadcastMatchResult()
        {
            var result = _match.Result;
            if (result == null) return;

            foreach (var peer in _peers.Values)
            {
                // The flag is per peer and set before sending. Each peer gets the result exactly
                // once, including a peer that is admitted after the match ended.
                if (!peer.IsAuthenticated || peer.IsClosing || peer.HasMatchResult) continue;

                peer.HasMatchResult = true;
                var payload = BuildMatchResult(result);

                Send(peer, PacketType.ReliableEvent, DeliveryChannel.ReliableOrdered,
                    (ref PacketWriter writer) =>
                    {
                        ReliableEvent.WriteHeader(ref writer, ReliableEventType.MatchResult);
                        payload.Write(ref writer);
                    });
            }
        }

        static MatchResultPayload BuildMatchResult(MatchResult result)
        {
            // At most 16 entries are sent. Negative cell counts are clamped to 0 before the cast;
            // otherwise -3 would wrap to 4,294,967,293.
            var count = Mathf.Min(result.Players.Count, 16);
            var players = new PlayerAreaEntry[count];

            for (var i = 0; i < count; i++)
            {
                var area = result.Players[i];
                players[i] = new PlayerAreaEntry((byte)area.Slot, ToWireTeam(area.Team),
                    (uint)Mathf.Max(0, area.Cells));
            }

            return new MatchResultPayload(ToWireTeam(result.Winner),
                (uint)Mathf.Max(0, result.BlueCells), (uint)Mathf.Max(0, result.RedCells), players);
        }

        static byte ToWireTeam(TeamId team)
        {
            switch (team)
            {
                case TeamId.Blue: return 1;
                case TeamId.Red: return 2;
                // Any team other than Blue or Red goes on the wire as 0.
                default: return 0;
            }
        }

        RoomStatePayload BuildRoomState(PeerConnection peer)
        {
            var hostSession = _match.SessionOf(_match.HostPlayerId);

            return new RoomStatePayload(
                joinCode: _match.Configuration.JoinCode,
                hostSlot: hostSession != null ? (byte)hostSession.Slot : RoomStatePayload.NoHost,
                blueSeats: _match.Teams.SeatMaskOf(TeamId.Blue),
                redSeats: _match.Teams.SeatMaskOf(TeamId.Red),
                readySeats: _match.ReadySeatMask(),
                botSeats: _match.BotSeatMask(),
                minimumPlayers: (byte)_match.Configuration.MinimumPlayers,
                maximumPlayers: (byte)_match.Capacity,
                lifecycleState: (byte)_match.Lifecycle.State,
                countdownMilliseconds: (ushort)Math.Clamp(
                    _match.CountdownRemainingSeconds * 1000d, 0d, ushort.MaxValue),
                recipientIsHost: _match.IsHost(peer.PlayerId),
                canStartNow: _match.CanStartNow);
        }

        void HandleDisconnect(PeerConnection peer, ref PacketReader reader)
        {
            var disconnect = DisconnectPayload.Read(ref reader);
            _log.Info("peer_requested_disconnect",
                ("player_id", peer.PlayerId ?? "anonymous"), ("reason", disconnect.Reason));
            // The peer asked to leave, so it is closed at once, with no linger.
            Close(peer);
        }

        // -------------------------------------------------------------------------
        // Snapshots and painting
        // -------------------------------------------------------------------------

        /// <summary>Snapshots broadcast since construction, for the end-of-match summary.</summary>
        public int SnapshotsSent { get; private set; }

        void BroadcastSnapshotIfDue(double nowSeconds)
        {
            // At most one snapshot per Pump, with no catch-up. The next one is timed from now.
            // Pumping every 0.01 s, the 0.01 s gap misses the 0.0167 s interval, so snapshots go
            // out every 0.02 s (50 Hz).
            if (nowSeconds - _lastSnapshotAtSeconds < SnapshotIntervalSeconds) return;

            _lastSnapshotAtSeconds = nowSeconds;

            // This counts every known peer, authenticated or not.
            if (_peers.Count == 0)
            {
                // Nobody is listening, so an empty snapshot is pure waste. The events still age
                // out, otherwise a long empty interval would replay them into the next player
                // to arrive.
                AgeEvents();
                return;
            }

            BuildSnapshot();

            foreach (var peer in _peers.Values)
            {
                if (!peer.IsAuthenticated || peer.IsClosing) continue;
                Send(peer, PacketType.WorldSnapshot, DeliveryChannel.UnreliableSequenced,
                    (ref PacketWriter writer) => _snapshot.Write(ref writer));
            }

            // Counted once per broadcast, not once per recipient.
            SnapshotsSent++;
            // Ageing after the build puts each event in EventRepeatCount consecutive snapshots: 4
            // × 0.0167 s ≈ 67 ms at full rate.
            AgeEvents();
        }

        /// <summary>
        /// Sends each authenticated peer the chunks of the territory grid that have changed since
        /// its own last acknowledged delta. Snapshots stay player-state only; the canvas never
        /// rides inside them.
        /// </summary>
        void BroadcastPaint()
        {
            var grid = _match.Paint.Grid;
            // The revision is committed once, before any peer is planned, so every peer in this
            // cycle plans against the same revision.
            grid.CommitRevision();

            foreach (var peer in _peers.Values)
            {
                if (!peer.IsAuthenticated || peer.IsClosing) continue;
                SendPaintTo(peer, grid);
            }
        }

        void SendPaintTo(PeerConnection peer, PaintGrid grid)
        {
            // Nothing is sent when the planner finds nothing this peer still needs.
            if (!PaintStreamPlanner.Plan(grid, ref peer.Paint, _paintDelta, _chunkScratch))
                return;

            _paintDelta.ServerTick = _match.Simulation.CurrentTick.Value;

            // Each chunk is copied out only as it is serialised, so the scratch holds exactly
            // one chunk at a time.
            Send(peer, PacketType.PaintDelta, DeliveryChannel.ReliableOrdered,
                (ref PacketWriter writer) =>
                {
                    _paintDelta.WriteHeader(ref writer);
                    for (var i = 0; i < _paintDelta.ChunkCount; i++)
                    {
                        grid.CopyChunk(_paintDelta.Chunks[i].ChunkIndex, _chunkScratch);
                        writer.WriteUShort(_paintDelta.Chunks[i].ChunkIndex);
                        writer.WriteBool(_paintDelta.Chunks[i].IsRaw);
                        if (_paintDelta.Chunks[i].IsRaw)
                            writer.WriteBytes(_chunkScratch, 0, _chunkScratch.Length);
                        else
                            CellRunLength.Encode(_chunkScratch, _chunkScratch.Length, ref writer);
                    }
                });

            PaintDeltasSent++;
            PaintChunksSent += _paintDelta.ChunkCount;
            if (!_paintDelta.IsComplete) PaintPartialDeltasSent++;
        }

        /// <summary>Paint deltas sent since construction; read back by the server for its summary.</summary>
        public long PaintDeltasSent { get; private set; }
        public long PaintChunksSent { get; private set; }
        public long PaintPartialDeltasSent { get; private set; }

        MatchSummary BuildSummary()
        {
            // After time runs out this goes negative; the clamp below sends it as 0.
            var remaining = _match.Configuration.MatchDurationSeconds - _match.ElapsedMatchSeconds;

            return new MatchSummary(
                (byte)_match.Lifecycle.State,
                (ushort)Math.Clamp(_match.ElapsedMatchSeconds, 0d, ushort.MaxValue),
                (ushort)Math.Clamp(remaining, 0d, ushort.MaxValue),
                _match.Paint.Grid.SharePermille(CellOwner.Blue),
                _match.Paint.Grid.SharePermille(CellOwner.Red));
        }

        void BuildSnapshot()
        {
            _snapshot.Clear();
            _snapshot.ServerTick = _match.Simulation.CurrentTick;
            _snapshot.Summary = BuildSummary();
            _snapshot.PaintChecksum = _match.Paint.Grid.Checksum();

            for (var slot = 0; slot < _match.Configuration.MaxPlayers; slot++)
            {
                var session = _match.SessionAt(slot);
                // A car appears only when its seat has both a session and an occupied simulation
                // slot.
                if (session == null || !_match.Simulation.IsOccupied(slot)) continue;

                _snapshot.TryAddCar(
                    (byte)slot,
                    (byte)session.Team,
                    session.LastProcessedInput.Value,
                    QuantizedCarState.From(_match.Simulation.GetState(slot)));
            }

            for (var i = 0; i < _pendingEvents.Count; i++)
            {
                var pending = _pendingEvents[i];
                _snapshot.TryAddEvent(in pending.Event);
            }
        }

        void Enqueue(in MatchEvent matchEvent)
        {
            _pendingEvents.Add(new PendingEvent { Event = matchEvent, RemainingRepeats = EventRepeatCount });
        }

        void AgeEvents()
        {
            // The loop runs backwards, so RemoveAt does not skip the next element.
            for (var i = _pendingEvents.Count - 1; i >= 0; i--)
            {
                var pending = _pendingEvents[i];
                pending.RemainingRepeats--;

                if (pending.RemainingRepeats <= 0)
                {
                    _pendingEvents.RemoveAt(i);
                }
                else
                {
                    // PendingEvent is a struct, and the list indexer returns a copy. The
                    // decremented value must be stored back, or the event would never age.
                    _pendingEvents[i] = pending;
                }
            }
        }

        // -------------------------------------------------------------------------
        // Admission
        // -------------------------------------------------------------------------

        /// <summary>
        /// Decides whether a player may be admitted. A player who is already connected gets
        /// <see cref="DisconnectReason.DuplicatePlayerId"/>: one player never occupies two seats.
        /// A player who still holds a non-closed seat may take it again; new players are refused
        /// once play has begun or when both teams are full.
        /// </summary>
        public DisconnectReason? RejectAdmission(string playerId)
        {
            // This is checked first: a player who is already connected is refused even if it holds
            // a seat.
            if (_connectionByPlayer.ContainsKey(playerId))
                return DisconnectReason.DuplicatePlayerId;

            var session = _match.SessionOf(playerId);

            if (session != null)
            {
                // The player's connection entry is gone but its seat still exists: only that
                // path may use it again.
                return session.State != ConnectionState.Closed
                    ? null
                    : DisconnectReason.ReconnectWindowExpired;
            }

            // Once play has begun there is no room to be slotted into, so a new player is
            // refused and may retry for the next match.
            if (!_match.Lifecycle.IsAcceptingPlayers)
                return DisconnectReason.ReconnectWindowExpired;

            return _match.Teams.IsFull
                ? DisconnectReason.ServerFull
                : null;
        }

        // -------------------------------------------------------------------------
        // Output and lifecycle
        // -------------------------------------------------------------------------

        void Send(PeerConnection peer, PacketType type, DeliveryChannel channel,
            PayloadWriter payload)
        {
            var writer = new PacketWriter(_sendBuffer);
            var header = new PacketHeader(
                _versions.ProtocolVersion,
                type,
                peer.Acks.TakeNextSequence(),
                peer.Acks.OutgoingAck,
                peer.Acks.OutgoingAckBits,
                _match.Simulation.CurrentTick.Value,
                peer.SessionId);

            header.Write(ref writer);
            payload(ref writer);

            _transport.Send(peer.Connection, _sendBuffer, writer.Position, channel);
        }

        void Reject(PeerConnection peer, DisconnectReason reason)
        {
            var payload = new DisconnectPayload(reason);
            Send(peer, PacketType.Disconnect, DeliveryChannel.ReliableOrdered,
                (ref PacketWriter writer) => payload.Write(ref writer));

            // Close after a short linger rather than immediately, so the reliable rejection is
            // retried here before the transport forgets the connection.
            peer.IsClosing = true;
            peer.CloseAtSeconds = _nowSeconds + CloseLingerSeconds;
        }

        void Close(PeerConnection peer)
        {
            _transport.Disconnect(peer.Connection);
            // The transport is told first, then local state is torn down through the same path a
            // transport-reported disconnect takes.
            OnDisconnected(peer.Connection);
        }

        void CloseLingeringConnections(double nowSeconds)
        {
            // Connections are collected first because Close removes them from _peers. Removing
            // during the foreach would throw InvalidOperationException.
            _scratchConnections.Clear();
            foreach (var peer in _peers.Values)
            {
                if (peer.IsClosing && nowSeconds >= peer.CloseAtSeconds)
                    _scratchConnections.Add(peer.Connection);
            }

            for (var i = 0; i < _scratchConnections.Count; i++)
                Close(_peers[_scratchConnections[i]]);
        }

        void EnforceTimeouts(double nowSeconds)
        {
            _scratchConnections.Clear();
            foreach (var peer in _peers.Values)
            {
                if (peer.IsClosing) continue;
                // Strictly more than 10 s of silence. A peer silent for exactly 10 s survives this
                // cycle.
                if (nowSeconds - peer.LastReceivedAtSeconds > ConnectionTimeoutSeconds)
                    _scratchConnections.Add(peer.Connection);
            }

            for (var i = 0; i < _scratchConnections.Count; i++)
            {
                var peer = _peers[_scratchConnections[i]];
                _log.Info("peer_timed_out",
                    ("player_id", peer.PlayerId ?? "anonymous"),
                    ("silent_for", nowSeconds - peer.LastReceivedAtSeconds));

                // The seat stays Disconnected inside the reconnect window; terminal closure
                // belongs to the match-wide lifecycle, not to an individual socket.
                Close(peer);
            }
        }

        /// <summary>Tells every peer the match is ending, so they announce it instead of stalling.</summary>
        public void AnnounceShutdown()
        {
            // This goes to every known peer, including unadmitted and closing ones, as a
            // ServerShutdown packet carrying a Disconnect payload.
            foreach (var peer in _peers.Values)
            {
                var payload = new DisconnectPayload(DisconnectReason.ServerShutdown);
                Send(peer, PacketType.ServerShutdown, DeliveryChannel.ReliableOrdered,
                    (ref PacketWriter writer) => payload.Write(ref writer));
            }
        }

        static long ToUnixSeconds(long milliseconds) => milliseconds / 1000L;

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;

            // The maps are cleared without OnDisconnected. No disconnect events are queued, and
            // the match is not told about the players.
            _peers.Clear();
            _connectionByPlayer.Clear();
            _transport.Dispose();
        }

        /// <summary>
        /// Action&lt;T&gt; cannot take a ref parameter, so payload writers need their own delegate
        /// to write into the caller's PacketWriter.
        /// </summary>
        delegate void PayloadWriter(ref PacketWriter writer);

        /// <summary>
        /// A value type, so ageing an entry means writing the modified copy back into the list.
        /// </summary>
        struct PendingEvent
        {
            public MatchEvent Event;
            public int RemainingRepeats;
        }
    }
}
