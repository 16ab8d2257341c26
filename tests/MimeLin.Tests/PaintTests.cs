/*
 * Checks that polygon paint ownership is exclusive between teams and that the scoreboard's shares
 * follow it. A 4 by 2 footprint gives team A an area of 8.
 */
using MimeLin.Paint.Geometry;
using MimeLin.Paint.Ownership;
using MimeLin.Paint.Scoring;
using Xunit;

namespace MimeLin.Tests
{
    public class PaintTests
    {
        [Fact]
        public void StampGivesAreaAndTheOtherTeamTakesIt()
        {
            var ownership = new TiledPaintOwnershipService(204.8, 6.4);
            var scoreboard = new PaintScoreboard(ownership);
            var square = new Clipper2Lib.Paths64 { FootprintGeometry.ToPath(new FootprintPose(0f, 0f, 0f), 4f, 2f) };

            PaintApplicationResult first = ownership.Apply(square, PaintOwner.TeamA);
            Assert.Equal(8d, ownership.TeamAArea, 2);
            Assert.Equal(8d, first.TeamADelta, 2);

            var half = new Clipper2Lib.Paths64 { FootprintGeometry.ToPath(new FootprintPose(0f, 2f, 0f), 2f, 2f) };
            // Team B's 2 by 2 footprint, offset by 2, overlaps 2 of A's area and takes it: A keeps
            // 8 − 2 = 6 and B holds 4, so A still leads.
            PaintApplicationResult stolen = ownership.Apply(half, PaintOwner.TeamB);
            Assert.Equal(2d, stolen.StolenArea, 2);
            Assert.Equal(6d, ownership.TeamAArea, 2);
            Assert.Equal(4d, ownership.TeamBArea, 2);
            Assert.True(ownership.SatisfiesExclusivityInvariant());

            Assert.Equal(1d, scoreboard.ShareOfPainted(PaintOwner.TeamA) + scoreboard.ShareOfPainted(PaintOwner.TeamB), 6);
            Assert.Equal(PaintOwner.TeamA, scoreboard.Leader);
        }
    }
}
