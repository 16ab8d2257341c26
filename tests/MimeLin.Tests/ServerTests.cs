/*
 * Exercises the dedicated server at several levels. It covers MatchLifecycle transitions,
 * MatchConfiguration checks, and benchmark mode through DedicatedServerBootstrap and environment
 * variables. It also runs whole matches over a LoopbackTransport. Serve builds those matches, and
 * each token is issued with the same secret "s" that the host's MatchTokenAuthority uses, so the
 * host can accept it. The loopback tests step time by hand in 1/60 s ticks: they pump the client
 * side, then the host, then advance the match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MimeLin.Client.Session;
using MimeLin.Networking.Handshake;
using MimeLin.Networking.Protocol;
using MimeLin.Networking.Transport;
using MimeLin.Server;
using MimeLin.Shared;
using MimeLin.Simulation.Paint;
using MimeLin.Vehicle.Config;
using UnityEngine;
using Xunit;

namespace MimeLin.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// PacketWriter is passed by ref, which the generic Action types cannot express, so Send
        /// takes this delegate for the packet body.
        /// </summary>
        delegate void Body(ref PacketWriter writer);

        [Fact]
        public void LifecycleAllowsOnlyItsChainAndFailuresEndInTerminating()
        {
            var lifecycle = new MatchLifecycle();
            // Running cannot be reached from the starting state; it has to come at the end of the
            // chain below.
            Assert.False(lifecycle.TryTransitionTo(MatchState.Running));
            foreach (MatchState next in new[] { MatchState.Starting, MatchState.Ready, MatchState.AcceptingPlayers, MatchState.Countdown, MatchState.Running })
                lifecycle.TransitionTo(next);
            // Going back from Running to AcceptingPlayers throws.
            Assert.Throws<InvalidOperationException>(() => lifecycle.TransitionTo(MatchState.AcceptingPlayers));
            // Fail rejects Finishing with ArgumentException rather than InvalidOperationException.
            Assert.Throws<ArgumentException>(() => lifecycle.Fail(MatchState.Finishing));

            lifecycle.Fail(MatchState.Crashed);
            // After the crash, Finishing is refused but Terminating is allowed and is terminal.
            Assert.False(lifecycle.CanTransitionTo(MatchState.Finishing));
            lifecycle.TransitionTo(MatchState.Terminating);
            Assert.True(lifecycle.IsTerminal);
        }

        [Fact]
        public void ABadConfigurationNamesEachProblem()
        {
            // The lookup gives "seven" for UDP_PORT and null for every other key, so the result
            // should list both the missing secret and the unparsable port.
            MatchConfiguration bad = MatchConfiguration.FromLookup(key => key == "UDP_PORT" ? "seven" : null);
            Assert.False(bad.IsValid);
            Assert.Contains(bad.Problems, problem => problem.Contains("MATCH_TOKEN_SECRET"));
            Assert.Contains(bad.Problems, problem => problem.Contains("UDP_PORT"));
        }

        [Fact]
        public void BenchmarkModePrintsItsJsonAndQuitsWithZero()
        {
            PlayerLoop.Reset();
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Console output is captured so the benchmark JSON can be checked after the bootstrap
            // runs.
            Console.SetOut(output);
            Environment.SetEnvironmentVariable("AC_MODE", "benchmark");
            Environment.SetEnvironmentVariable("AC_BENCH_BOTS", "2");
            Environment.SetEnvironmentVariable("AC_BENCH_TICKS", "30");
            try
            {
                // Adding the component is all it takes; the assertions below expect the JSON to be
                // written by the time this returns.
                new GameObject("server").AddComponent<DedicatedServerBootstrap>();
            }
            finally
            {
                // The console and environment are restored in finally, so a failure cannot leave
                // later tests running in benchmark mode.
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("AC_MODE", null);
                Environment.SetEnvironmentVariable("AC_BENCH_BOTS", null);
                Environment.SetEnvironmentVariable("AC_BENCH_TICKS", null);
            }

            Assert.Contains("{\"benchmark\":\"rooms-1\",\"rooms\":1,\"botsPerRoom\":2,", output.ToString());
            Assert.Contains("\"tick\":{\"count\":30,", output.ToString());
            // The benchmark should ask the loop to quit with exit code 0.
            Assert.Equal((true, 0), (PlayerLoop.QuitRequested, PlayerLoop.ExitCode));
            PlayerLoop.Reset();
        }

        [Fact]
        public void ServerSeatsALoopbackClientAndItsWelcomeBotDrivesTheMatchToAResult()
        {
            // Short lobby, countdown and match times, so a result can arrive within the loop's 10
            // s of simulated time. BOTS_ON_ENTRY of 1 seats one bot when the player joins.
            var settings = new Dictionary<string, string>
            {
                ["MATCH_TOKEN_SECRET"] = "s", ["BOTS_ON_ENTRY"] = "1", ["LOBBY_TIMEOUT_SECONDS"] = "1",
                ["COUNTDOWN_SECONDS"] = "1", ["MATCH_DURATION_SECONDS"] = "3",
            };
            MatchConfiguration configuration = MatchConfiguration.FromLookup(key => settings.GetValueOrDefault(key));
            using MatchConnectionHost host = Serve(configuration, out MatchServer match, out LoopbackTransport link);

            long unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Valid from now until an hour from now, matching the wall clock that host.Pump is
            // given below.
            MatchConnectionToken token = new MatchTokenAuthority("s").Issue("p1", configuration.MatchId, unix, unix + 3600);
            var client = new HandshakeInitiator(VersionSet.Current, "p1", configuration.MatchId, in token, CarSetupPayload.Factory, 0.1, 10d);
            var inbox = new Inbox();
            var acks = new AckTracker();
            var buffer = new byte[1200];
            ConnectionId server = link.ClientTransport.Connect("loopback", link.ServerTransport.BoundPort);
            void Send(PacketType type, Body body)
            {
                var writer = new PacketWriter(buffer);
                // Each packet takes the next sequence number from acks. Only writer.Position bytes
                // of the shared buffer are sent.
                new PacketHeader(VersionSet.Current.ProtocolVersion, type, acks.TakeNextSequence(), 0, 0, 0, 0).Write(ref writer);
                body(ref writer);
                link.ClientTransport.Send(server, buffer, writer.Position, DeliveryChannel.ReliableOrdered);
            }

            client.Begin(0d);
            ConnectAcceptedPayload accepted = default;
            bool resultReceived = false;
            // Stops at 10 s of simulated time or as soon as a MatchResult event arrives, whichever
            // comes first.
            for (double now = 0d; now < 10d && !resultReceived; now += 1d / 60d)
            {
                link.ClientTransport.Pump(inbox, now);
                foreach (byte[] datagram in inbox.Datagrams)
                {
                    var reader = new PacketReader(datagram, datagram.Length);
                    PacketType type = PacketHeader.Read(ref reader).PacketType;
                    // Each datagram's header is read first; the payload is then parsed by packet
                    // type and handed to the handshake or checked for the result event.
                    if (type == PacketType.ConnectChallenge) client.OnChallenge(ConnectChallengePayload.Read(ref reader), now);
                    if (type == PacketType.ConnectAccepted) client.OnAccepted(accepted = ConnectAcceptedPayload.Read(ref reader));
                    if (type == PacketType.ReliableEvent) resultReceived |= ReliableEvent.ReadHeader(ref reader) == ReliableEventType.MatchResult;
                }
                // Cleared so the same datagrams are not handled again on the next tick.
                inbox.Datagrams.Clear();
                HandshakeAction action = client.Tick(now);
                if (action == HandshakeAction.SendRequest) Send(PacketType.ConnectRequest, (ref PacketWriter w) => client.BuildRequest().Write(ref w));
                if (action == HandshakeAction.SendResponse) Send(PacketType.ConnectResponse, (ref PacketWriter w) => client.BuildResponse().Write(ref w));
                // The host's wall clock in milliseconds is unix × 1000 plus the simulated time, so
                // it stays inside the token's validity window.
                host.Pump(now, (long)(now * 1000d) + unix * 1000L);
                match.Advance(1d / 60d, now);
            }

            Assert.Equal(HandshakeState.Accepted, client.State);
            // The human takes slot 0 and exactly one bot is seated, in slot 1.
            Assert.Equal((0, 1), (accepted.Slot, match.SeatedBots));
            Assert.True(match.IsBot(1));
            // The bot must have driven more than 5 m from its red spawn point.
            Assert.True(Vector3.Distance(match.SpawnPosition(1, TeamId.Red), match.Simulation.GetState(1).Position) > 5f);
            Assert.Equal(MatchState.ResultCommitted, match.Lifecycle.State);
            Assert.True(resultReceived);
            PaintGrid grid = match.Paint.Grid;
            int team = grid.CellsOwnedBy(CellOwner.Blue) + grid.CellsOwnedBy(CellOwner.Red);
            // Coverage is owned cells × 100 / total cells. For example, 300 owned cells out of
            // 1200 gives 25 percent.
            Assert.Equal((float)(team * 100d / grid.CellCount), SoloPaintTestReport.From(match, "p1", team, 0).TeamCoveragePercent);
        }

        [Fact]
        public void ABotThatLeftConnectsAgainOnTheSameConnectionAndGetsItsSeatBack()
        {
            // Only the secret is set; every other setting takes its default.
            MatchConfiguration configuration = MatchConfiguration.FromLookup(key => key == "MATCH_TOKEN_SECRET" ? "s" : null);
            using MatchConnectionHost host = Serve(configuration, out MatchServer match, out LoopbackTransport link);
            long unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            MatchConnectionToken token = new MatchTokenAuthority("s").Issue("bot", configuration.MatchId, unix, unix + 3600);
            var bot = new MatchConnection(link.ClientTransport, VersionSet.Current, "bot", configuration.MatchId, in token, "loopback", link.ServerTransport.BoundPort, CarSetupPayload.Factory);
            double now = 0d;
            // Advances the shared now in 1/60 s steps, pumping bot, host and match each tick. The
            // wall clock stays fixed at unix × 1000, inside the token window.
            void Run(double seconds)
            {
                for (double end = now + seconds; now < end; now += 1d / 60d)
                {
                    bot.Pump(now, unix * 1000L);
                    host.Pump(now, unix * 1000L);
                    match.Advance(1d / 60d, now);
                }
            }

            bot.Connect(now, unix * 1000L);
            Run(1d);
            bot.Leave();
            Run(1d);
            // Connects the same MatchConnection object again after Leave, rather than creating a
            // new one.
            bot.Connect(now, unix * 1000L);
            Run(2d);

            Assert.Equal((MatchConnectionState.Connected, 0), (bot.State, bot.Slot));
            // The host should have counted exactly one full-state send for the Reconnect reason.
            Assert.Equal(1, host.FullStatesByReason[(int)FullStateReason.Reconnect]);
        }

        /// <summary>A started match on a loopback link, its connection host bound, as the server's bootstrap joins them.</summary>
        [Fact]
        public void ABotKeepsItsSeatWhileTheRoomHasRoomButTheWelcomeBotMakesWayForASecondHuman()
        {
            // Builds a started match with p1 seated. The log sink discards every line.
            MatchServer Room(string botsOnEntry)
            {
                var settings = new Dictionary<string, string> { ["MATCH_TOKEN_SECRET"] = "s", ["BOTS_ON_ENTRY"] = botsOnEntry };
                var match = new MatchServer(MatchConfiguration.FromLookup(key => settings.GetValueOrDefault(key)), VehiclePresets.CreateInstance(VehiclePresets.Japan), new StructuredLog((level, line) => { }, LogLevel.Info));
                Assert.True(match.Start(0d));
                match.Join("p1", 0d);
                return match;
            }

            MatchServer hosted = Room("0");
            Assert.Equal(MatchServer.BotRefusal.Granted, hosted.RequestBot("p1", 0d));
            Assert.NotNull(hosted.Join("p2", 0d));
            // SeatedPlayers includes the bot: p1, the bot and p2 make 3.
            Assert.Equal((3, 1), (hosted.SeatedPlayers, hosted.SeatedBots));

            MatchServer welcomed = Room("1");
            Assert.Equal(1, welcomed.SeatedBots);
            // With a welcome bot present, the second human takes its place, leaving 2 players and
            // no bots.
            Assert.NotNull(welcomed.Join("p2", 0d));
            Assert.Equal((2, 0), (welcomed.SeatedPlayers, welcomed.SeatedBots));
        }

        static MatchConnectionHost Serve(MatchConfiguration configuration, out MatchServer match, out LoopbackTransport link)
        {
            match = new MatchServer(configuration, VehiclePresets.CreateInstance(VehiclePresets.Japan), new StructuredLog((level, line) => { }, LogLevel.Info));
            link = new LoopbackTransport();
            var host = new MatchConnectionHost(link.ServerTransport, match, new MatchTokenAuthority("s"), new CryptoNonceSource(), VersionSet.Current);
            // The match is started before the host binds, and the test fails here if Start returns
            // false.
            Assert.True(match.Start(0d));
            host.Bind();
            return host;
        }

        sealed class Inbox : ITransportEventSink
        {
            /// <summary>
            /// Filled by the transport during Pump; the match test reads the list and then clears
            /// it.
            /// </summary>
            public readonly List<byte[]> Datagrams = new List<byte[]>();

            public void OnConnected(ConnectionId connection) { }

            public void OnDisconnected(ConnectionId connection) { }

            /// <summary>
            /// Copies the first length bytes into a fresh array, so each stored datagram is exactly
            /// its payload and does not depend on the buffer passed in.
            /// </summary>
            public void OnData(ConnectionId connection, byte[] buffer, int length) => Datagrams.Add(buffer.AsSpan(0, length).ToArray());
        }
    }
}
