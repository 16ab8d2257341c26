/*
 * Covers the client side of joining a room. It checks join-code normalization and the temporary
 * identity kept in PlayerPrefs. A full join is also run: a MultiplayerSession gets a token from an
 * HTTP directory on loopback, then connects over UDP to a real MatchServer behind
 * MatchConnectionHost. That join test does all the pumping itself: each frame it steps the host,
 * advances the match and runs the player loop until the session reaches the lobby.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MimeLin.Client.Identity;
using MimeLin.Client.Presentation;
using MimeLin.Client.Session;
using MimeLin.Networking.Handshake;
using MimeLin.Networking.Protocol;
using MimeLin.Networking.Transport;
using MimeLin.Prototype;
using MimeLin.Server;
using MimeLin.Shared;
using MimeLin.Vehicle.Config;
using UnityEngine;
using Xunit;

namespace MimeLin.Tests
{
    public class MultiplayerTests
    {
        [Fact]
        public void JoinCodeDropsSpacesAndDashesUpperCasesAndRefusesOtherCharacters()
        {
            // Spaces and dashes are dropped and letters are upper-cased, so " lo-cal 1 " becomes
            // LOCAL1. A string with nothing left, or with "!", is refused.
            Assert.True(JoinCode.TryNormalize(" lo-cal 1 ", out string code));
            Assert.Equal("LOCAL1", code);
            Assert.False(JoinCode.TryNormalize(" - ", out _));
            Assert.False(JoinCode.TryNormalize("LOCAL!", out _));
        }

        [Fact]
        public void TemporaryIdentityComesBackAfterARestartUntilItExpires()
        {
            TestSetup.FreshDataPath();
            long now = 1_800_000_000;
            // Each provider reads the clock through the now variable with a 100-second lifetime,
            // so the test moves time by changing now.
            TemporaryIdentityProvider Provider() =>
                new TemporaryIdentityProvider(new PlayerPrefsTemporaryIdentityStore(), new CryptoIdentitySecretSource(), () => now, 100);

            TemporaryPlayerIdentity first = Provider().GetOrCreate();
            // Reloading PlayerPrefs and building a new provider mimics a restart, so the identity
            // must come from storage.
            PlayerPrefs.Reload();
            TemporaryIdentityProvider restarted = Provider();
            // At 99 s of 100 the stored identity is still valid and is returned unchanged.
            now += 99;
            Assert.Equal(first.PlayerId, restarted.GetOrCreate().PlayerId);
            Assert.False(restarted.LastCallGeneratedNewIdentity);

            // At exactly 100 s it has expired, so a new identity is made, expiring at now + 100.
            now += 1;
            TemporaryPlayerIdentity renewed = restarted.GetOrCreate();
            Assert.True(restarted.LastCallGeneratedNewIdentity);
            Assert.NotEqual(first.PlayerId, renewed.PlayerId);
            Assert.Equal(now + 100, renewed.ExpiresAtUnixSeconds);
        }

        [Fact]
        public async Task SessionJoinsARoomByItsTypedCodeAndWaitsInTheLobby()
        {
            TestSetup.FreshDataPath();
            PlayerLoop.Reset();
            // UDP port 0 lets the system pick a free port, which the directory reply later reads
            // as BoundPort.
            var settings = new Dictionary<string, string> { ["MATCH_TOKEN_SECRET"] = "s", ["UDP_PORT"] = "0", ["LOBBY_TIMEOUT_SECONDS"] = "0" };
            MatchConfiguration configuration = MatchConfiguration.FromLookup(key => settings.GetValueOrDefault(key));
            VehicleDefinition car = VehiclePresets.CreateInstance(VehiclePresets.Japan);
            var match = new MatchServer(configuration, car, new StructuredLog((level, line) => { }, LogLevel.Info));
            var transport = new UnityNetworkTransport();
            using var host = new MatchConnectionHost(transport, match, new MatchTokenAuthority("s"), new CryptoNonceSource(), VersionSet.Current);
            Assert.True(match.Start(0d));
            host.Bind();

            // A TcpListener on port 0 finds a free port for the HttpListener and is stopped at
            // once so that port can be taken.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int directoryPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var directory = new HttpListener();
            directory.Prefixes.Add($"http://127.0.0.1:{directoryPort}/");
            directory.Start();
            string joinedPath = null;
            // Answers one directory request. It records the path, takes playerId from the JSON
            // body and replies with a token for local-match, the join code and the server's UDP
            // port.
            Task answer = Task.Run(() =>
            {
                HttpListenerContext context = directory.GetContext();
                joinedPath = context.Request.Url.AbsolutePath;
                string playerId = JsonDocument.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()).RootElement.GetProperty("playerId").GetString();
                long unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                MatchConnectionToken token = new MatchTokenAuthority("s").Issue(playerId, "local-match", unix, unix + 3600);
                // HandshakeInitiator is built here only to get the token in its encoded form.
                string encoded = new HandshakeInitiator(VersionSet.Current, playerId, "local-match", in token, CarSetupPayload.Factory, 1d, 1d).EncodedToken;
                byte[] reply = Encoding.UTF8.GetBytes($"{{\"token\":\"{encoded}\",\"joinCode\":\"LOCAL1\",\"host\":\"127.0.0.1\",\"udpPort\":{transport.BoundPort},\"matchId\":\"local-match\"}}");
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            });

            // Set only around JoinAsync and cleared in finally, so other tests do not see this
            // directory.
            Environment.SetEnvironmentVariable("AC_DIRECTORY_URL", $"http://127.0.0.1:{directoryPort}");
            MultiplayerSession session;
            try
            {
                var bridge = new GameObject("bridge").AddComponent<MultiplayerSceneBridge>();
                bridge.Configure(car);
                session = new GameObject("session").AddComponent<MultiplayerSession>();
                session.CarViews = bridge;
                session.VehicleDefinition = car;
                // The typed code "local 1" normalizes to LOCAL1, which the directory path
                // assertion below expects.
                Assert.True(await session.JoinAsync("local 1"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("AC_DIRECTORY_URL", null);
            }
            await answer;

            RoomStatePayload room = default;
            session.RoomChanged += state => room = state;
            double now = 0d;
            // Up to 600 frames with 5 ms sleeps give the UDP traffic real time. Each frame pumps
            // the host with wall-clock milliseconds for token checks, then advances the match,
            // then runs the client's player loop.
            for (int frame = 0; frame < 600 && session.Readiness != MultiplayerSession.MatchReadiness.WaitingForPlayers; frame++)
            {
                Thread.Sleep(5);
                now += 1d / 60d;
                host.Pump(now, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                match.Advance(1d / 60d, now);
                PlayerLoop.RunFrame(1f / 60f);
            }

            Assert.Equal("/rooms/LOCAL1/join", joinedPath);
            Assert.Equal(MultiplayerSession.MatchReadiness.WaitingForPlayers, session.Readiness);
            // The first player gets slot 0, and the room state tells it that it is the host.
            Assert.Equal((0, "LOCAL1", true), (session.LocalSlot, room.JoinCode, room.RecipientIsHost));
            session.Leave();
            PlayerLoop.Reset();
        }
    }
}
