/*
 * Drives the client session against an in-process server half. Host owns a LoopbackTransport,
 * answers the handshake with a HandshakeAuthenticator and stamps each packet it sends with an
 * AckTracker sequence. Join builds a MatchConnection on the link and steps both sides until it
 * leaves Connecting. Step advances a shared Clock by one 60 Hz tick, pumps the client, runs any
 * client action, then pumps the server side. The tests check snapshot ordering in WorldView,
 * refusal of a token signed with the wrong secret, and LocalDriver prediction and rollback.
 */
using System;
using MimeLin.Client.Session;
using MimeLin.Core;
using MimeLin.Networking.Handshake;
using MimeLin.Networking.Protocol;
using MimeLin.Networking.Transport;
using MimeLin.Simulation;
using MimeLin.Vehicle.Config;
using UnityEngine;
using Xunit;

namespace MimeLin.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Fixed time in seconds for issuing and checking tokens; the client is given it in
        /// milliseconds as Now * 1000.
        /// </summary>
        const long Now = 1_800_000_000;

        /// <summary>
        /// One car in slot 0 on the blue team, whose last processed input tick equals the snapshot
        /// tick.
        /// </summary>
        static WorldSnapshot Snapshot(uint tick, Vector3 position)
        {
            var car = new CarState { Position = position, Rotation = Quaternion.identity };
            var snapshot = new WorldSnapshot { ServerTick = new Tick(tick) };
            snapshot.TryAddCar(0, WireTeam.Blue, tick, QuantizedCarState.From(in car));
            return snapshot;
        }

        [Fact]
        public void WorldViewAppliesSnapshotsInOrderAndDropsOlderOnes()
        {
            var view = new WorldView(16);
            view.Apply(Snapshot(10, Vector3.zero), 0.0);
            view.Apply(Snapshot(12, Vector3.zero), 0.1);
            // Tick 11 arrives after 12 and is older, so it is not applied: the count stays at 2
            // and both the newest tick and slot 0's processed input stay at 12.
            view.Apply(Snapshot(11, Vector3.zero), 0.2);

            Assert.Equal(2, view.SnapshotsApplied);
            Assert.Equal(new Tick(12), view.Buffer.NewestTick);
            Assert.Equal(new Tick(12), view.LastProcessedInput(0));
        }

        [Fact]
        public void MatchConnectionJoinsThroughTheHandshakeAndIsRefusedAWrongSecret()
        {
            var host = new Host("secret");
            MatchConnection client = host.Join("p1", "secret");
            MatchConnection stranger = host.Join("p2", "wrong");

            // The host's ConnectAccepted carries session 7, slot 0 and the blue team, so these are
            // the values the client must adopt.
            Assert.Equal((MatchConnectionState.Connected, 0, WireTeam.Blue, 7UL), (client.State, client.Slot, client.Team, client.SessionId));
            // A token signed with another secret is rejected in BeginHandshake, and the Disconnect
            // the host sends reaches the client as InvalidToken.
            Assert.Equal((MatchConnectionState.Disconnected, DisconnectReason.InvalidToken), (stranger.State, stranger.LastDisconnectReason));
        }

        [Fact]
        public void LocalDriverPredictsFromTheServersCarAndReconcilesToALaterSnapshot()
        {
            var host = new Host("secret");
            MatchConnection client = host.Join("p1", "secret");
            var driver = new LocalDriver(client, VehiclePresets.CreateInstance(VehiclePresets.Japan), new FlatGroundProbe(0f, 102.4f, true));
            // A RoomState event in the Running phase is sent ahead of the first snapshot.
            host.Send(PacketType.ReliableEvent, DeliveryChannel.ReliableOrdered, (ref PacketWriter w) =>
            {
                ReliableEvent.WriteHeader(ref w, ReliableEventType.RoomState);
                new RoomStatePayload("", 0, 1, 0, 1, 0, 1, 8, (byte)RoomPhase.Running, 0, true, false).Write(ref w);
            });
            host.Send(PacketType.WorldSnapshot, DeliveryChannel.UnreliableSequenced, Snapshot(100, Vector3.zero).Write);
            var input = new CarInput(0f, 1f, 0f, 0f);
            // Six steps from the tick-100 snapshot put the prediction at tick 106, one tick per
            // step; the host counting input bundles shows Pump also sends input.
            for (int i = 0; i < 6; i++) host.Step(() => driver.Pump(host.Clock, 1f / 60f, in input));

            Assert.Equal(new Tick(106), driver.PredictedTick);
            Assert.True(host.Inputs > 0);

            // A snapshot for tick 103, inside the predicted range, puts the car 5 along x. The
            // driver must roll back once and re-simulate, so both the measured error and the
            // corrected x land near 5.
            host.Send(PacketType.WorldSnapshot, DeliveryChannel.UnreliableSequenced, Snapshot(103, new Vector3(5f, 0f, 0f)).Write);
            host.Step(() => driver.Pump(host.Clock, 1f / 60f, in input));

            Assert.Equal(1, driver.Car.RollbackCount);
            Assert.InRange(driver.Car.LastErrorMeters, 4f, 6f);
            Assert.InRange(driver.Car.State.Position.x, 4f, 6f);
        }

        /// <summary>The server's half of a join, over LoopbackTransport, done the way MatchConnectionHost does it.</summary>
        sealed class Host : ITransportEventSink
        {
            readonly LoopbackTransport _link = new LoopbackTransport();
            readonly HandshakeAuthenticator _handshake;
            /// <summary>
            /// One 1200-byte buffer is reused by every Send; the transport is given the written
            /// length each time.
            /// </summary>
            readonly byte[] _buffer = new byte[1200];
            /// <summary>
            /// Created anew by each Join, so sequences and acks restart for each client.
            /// </summary>
            AckTracker _acks;
            /// <summary>
            /// Set by OnConnected; Send always targets the last peer that connected.
            /// </summary>
            ConnectionId _peer;
            MatchConnection _client;
            public double Clock;
            public int Inputs;

            public Host(string secret)
            {
                _handshake = new HandshakeAuthenticator(new MatchTokenAuthority(secret), "m1", VersionSet.Current,
                    new CryptoNonceSource(), new OpenAdmissionPolicy(), 10, 10d);
            }

            public MatchConnection Join(string playerId, string secret)
            {
                MatchConnectionToken token = new MatchTokenAuthority(secret).Issue(playerId, "m1", Now, Now + 3600);
                _acks = new AckTracker();
                _client = new MatchConnection(_link.CreateClient(), VersionSet.Current, playerId, "m1", in token, "127.0.0.1", 7777, CarSetupPayload.Factory);
                _client.Connect(Clock, Now * 1000);
                // At most ten steps. A refused join ends as soon as the state leaves Connecting.
                for (int i = 0; i < 10 && _client.State == MatchConnectionState.Connecting; i++) Step(null);
                return _client;
            }

            public void Step(Action client)
            {
                Clock += 1.0 / 60.0;
                _client.Pump(Clock, Now * 1000);
                client?.Invoke();
                // The server side is pumped after the client and its action, so packets the client
                // sent this step are handled within the same Step.
                _link.ServerTransport.Pump(this, Clock);
            }

            public void Send(PacketType type, DeliveryChannel channel, PayloadWriter payload)
            {
                var writer = new PacketWriter(_buffer);
                // The header carries the current protocol version, the next own sequence, the acks
                // of what was received, and session 7 to match ConnectAccepted.
                new PacketHeader(VersionSet.Current.ProtocolVersion, type, _acks.TakeNextSequence(), _acks.OutgoingAck, _acks.OutgoingAckBits, 100, 7UL).Write(ref writer);
                payload(ref writer);
                _link.ServerTransport.Send(_peer, _buffer, writer.Position, channel);
            }

            public void OnConnected(ConnectionId connection) => _peer = connection;
            public void OnDisconnected(ConnectionId connection) { }

            public void OnData(ConnectionId connection, byte[] buffer, int length)
            {
                var reader = new PacketReader(buffer, length);
                PacketHeader header = PacketHeader.Read(ref reader);
                // A sequence that RecordReceived rejects drops the packet before it is counted or
                // answered.
                if (!_acks.RecordReceived(header.Sequence)) return;
                if (header.PacketType == PacketType.InputBundle) Inputs++;
                if (header.PacketType == PacketType.ConnectRequest)
                {
                    HandshakeChallengeResult result = _handshake.BeginHandshake(ConnectRequestPayload.Read(ref reader), connection.ToString(), Clock, Now);
                    // A rejected request is answered with a Disconnect carrying the rejection
                    // reason. Otherwise the challenge is sent, and the client's ConnectResponse is
                    // then checked by CompleteHandshake below.
                    if (result.IsRejected) Send(PacketType.Disconnect, DeliveryChannel.ReliableOrdered, new DisconnectPayload(result.RejectionReason).Write);
                    else Send(PacketType.ConnectChallenge, DeliveryChannel.ReliableOrdered, result.Challenge.Write);
                }
                else if (header.PacketType == PacketType.ConnectResponse
                    && _handshake.CompleteHandshake(ConnectResponsePayload.Read(ref reader), connection.ToString(), Clock, Now).IsAccepted)
                {
                    Send(PacketType.ConnectAccepted, DeliveryChannel.ReliableOrdered, new ConnectAcceptedPayload(7UL, 0, WireTeam.Blue, 100, 60, 60, 30, false).Write);
                }
            }
        }

        /// <summary>
        /// Has the shape of the payloads' Write(ref PacketWriter) methods, so those can be passed
        /// to Send as method groups.
        /// </summary>
        delegate void PayloadWriter(ref PacketWriter writer);
    }
}
