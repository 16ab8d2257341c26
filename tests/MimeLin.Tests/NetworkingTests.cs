/*
 * Checks the wire protocol. A header, a world snapshot and a connect request written back to back
 * must read back whole with no bytes left. Token validation must name each way a token fails, and
 * a client of another protocol version is refused at the first handshake step. Paint changes must
 * stream in packets of at most MaxChunks chunks until the last one marks the sweep complete.
 */
using MimeLin.Networking.Handshake;
using MimeLin.Networking.Protocol;
using MimeLin.Simulation;
using UnityEngine;
using MimeLin.Simulation.Paint;
using Xunit;

namespace MimeLin.Tests
{
    public class NetworkingTests
    {
        /// <summary>
        /// Fixed time in seconds used to issue tokens and to check them.
        /// </summary>
        const long Now = 1_800_000_000;

        [Fact]
        public void PacketsRoundTripThroughWriterAndReader()
        {
            var buffer = new byte[1200];
            var writer = new PacketWriter(buffer);
            new PacketHeader(13, PacketType.WorldSnapshot, 7, 6, 0x5u, 900, 42UL).Write(ref writer);
            var sent = new WorldSnapshot { ServerTick = new Tick(900), Summary = new MatchSummary(5, 30, 150, 412, 388), PaintChecksum = 0xABCDEF0123UL };
            var car = new CarState { Position = new Vector3(1.25f, 0f, -3.5f), Rotation = Quaternion.identity, EngineRpm = 4200f };
            sent.TryAddCar(2, WireTeam.Red, 880, QuantizedCarState.From(in car));
            sent.TryAddEvent(new MatchEvent(MatchEventType.Join, 2, WireTeam.Red, 899));
            sent.Write(ref writer);
            new ConnectRequestPayload(VersionSet.Current, "pilot-é", "1.x.y", "match-1").Write(ref writer);

            var reader = new PacketReader(buffer, writer.Position);
            PacketHeader header = PacketHeader.Read(ref reader);
            var received = new WorldSnapshot();
            received.ReadFrom(ref reader);
            ConnectRequestPayload request = ConnectRequestPayload.Read(ref reader);

            // Zero remaining shows the three reads consumed exactly what was written, with no
            // payload reading too much or too little.
            Assert.Equal(0, reader.Remaining);
            Assert.Equal((PacketType.WorldSnapshot, 7u, 42UL), (header.PacketType, header.Sequence, header.SessionId));
            Assert.Equal(0xABCDEF0123UL, received.PaintChecksum);
            Assert.Equal(388, received.Summary.RedSharePermille);
            Assert.True(received.TryGetCar(2, out CarSnapshotEntry entry));
            Assert.Equal(880u, entry.LastProcessedInputTick);
            // Position comes back through quantization equal to three decimal places.
            Assert.Equal(1.25f, entry.State.ToCarState().Position.x, 3);
            Assert.Equal(MatchEventType.Join, received.Events[0].Type);
            // The non-ASCII player id checks that string encoding round-trips.
            Assert.Equal(("pilot-é", "1.x.y", "match-1"), (request.PlayerId, request.EncodedToken, request.MatchId));
        }

        [Fact]
        public void TokenValidationTellsEachFailure()
        {
            var authority = new MatchTokenAuthority("secret");
            // Identity expires at Now + 3600; the last argument, 60, sets when the token itself
            // expires, so Now + 60 is Expired while Now + 3600 is IdentityExpired.
            MatchConnectionToken token = authority.Issue("p1", "m1", Now, Now + 3600, 60);

            Assert.Equal(TokenValidation.Valid, authority.Validate(in token, "m1", "p1", Now + 10));
            Assert.Equal(TokenValidation.Malformed, authority.Validate(default, "m1", "p1", Now));
            // Another secret gives BadSignature even though player and match ids match.
            Assert.Equal(TokenValidation.BadSignature, new MatchTokenAuthority("other").Validate(in token, "m1", "p1", Now));
            Assert.Equal(TokenValidation.PlayerMismatch, authority.Validate(in token, "m1", "p2", Now));
            Assert.Equal(TokenValidation.WrongMatch, authority.Validate(in token, "m2", "p1", Now));
            Assert.Equal(TokenValidation.Expired, authority.Validate(in token, "m1", "p1", Now + 60));
            Assert.Equal(TokenValidation.IdentityExpired, authority.Validate(in token, "m1", "p1", Now + 3600));
        }

        [Fact]
        public void ServerRefusesAClientOfAnotherProtocolVersion()
        {
            var authority = new MatchTokenAuthority("secret");
            var server = new HandshakeAuthenticator(authority, "m1", VersionSet.Current, new CryptoNonceSource(), new OpenAdmissionPolicy(), 10, 10d);
            MatchConnectionToken token = authority.Issue("p1", "m1", Now, Now + 3600);

            // A VersionSet other than Current, so BeginHandshake rejects with ProtocolMismatch.
            var outdated = new HandshakeInitiator(new VersionSet(12, 1, 1, 1), "p1", "m1", in token, CarSetupPayload.Factory, 0.25, 10d);
            Assert.Equal(DisconnectReason.ProtocolMismatch, server.BeginHandshake(outdated.BuildRequest(), "c3", 1d, Now).RejectionReason);
        }

        [Fact]
        public void PaintStreamSweepsChangedChunksInCappedPacketsAndRaisesTheFloorOnlyAtTheEnd()
        {
            var grid = new PaintGrid();
            // A stamp this long touches more chunks than one packet holds, as the later changed >
            // MaxChunks assertion requires.
            grid.Stamp(new Vector2(0f, 0f), 0f, 100f, 4f, CellOwner.Blue);
            grid.CommitRevision();
            int changed = 0;
            // Chunks with a revision above zero are the ones the stream must send.
            for (int i = 0; i < grid.ChunkCount; i++) if (grid.RevisionOf(i) > 0u) changed++;

            var state = PaintStreamState.Fresh(grid.ChunkCount);
            var delta = new PaintDeltaPacket();
            var scratch = new byte[PaintGrid.CellsPerChunkSide * PaintGrid.CellsPerChunkSide];
            int sent = 0, packets = 0;
            do
            {
                Assert.True(PaintStreamPlanner.Plan(grid, ref state, delta, scratch));
                Assert.InRange(delta.ChunkCount, 1, PaintDeltaPacket.MaxChunks);
                // AcknowledgedRevision stays 0 while the sweep is partial and takes the grid's
                // revision only on the completing packet.
                Assert.Equal(delta.IsComplete ? grid.Revision : 0u, state.AcknowledgedRevision);
                sent += delta.ChunkCount;
                packets++;
            } while (!delta.IsComplete);

            Assert.True(changed > PaintDeltaPacket.MaxChunks, $"{changed} chunks");
            Assert.Equal(changed, sent);
            Assert.True(packets > 1);
            // After the sweep, the receiver-side checksum matches the one the final packet
            // carries.
            Assert.Equal(state.ReceiverChecksum(), delta.Checksum);
            // With nothing newer than the acknowledged revision, Plan returns false.
            Assert.False(PaintStreamPlanner.Plan(grid, ref state, delta, scratch));
        }
    }
}
