/*
 * Derives score figures from the ownership service's area totals: painted area, each team's share
 * of the painted area or of the scoring area, and the current leader. It holds no state of its
 * own, so every read reflects the ownership service at that moment.
 */
using System;
using MimeLin.Paint.Ownership;

namespace MimeLin.Paint.Scoring
{
    public sealed class PaintScoreboard
    {
        private readonly TiledPaintOwnershipService _ownership;

        public PaintScoreboard(TiledPaintOwnershipService ownership)
        {
            _ownership = ownership ?? throw new ArgumentNullException(nameof(ownership));
        }

        public double TeamAArea => _ownership.TeamAArea;
        public double TeamBArea => _ownership.TeamBArea;
        public double BlankArea => _ownership.BlankArea;
        public double ArenaArea => _ownership.ArenaArea;
        public double ScoringArea => _ownership.ScoringArea;
        public double PaintedArea => TeamAArea + TeamBArea;

        /// <summary>
        /// Returns zero when nothing is painted. Example: TeamA 30 and TeamB 10 give TeamA 0.75.
        /// </summary>
        public double ShareOfPainted(PaintOwner owner)
        {
            var painted = PaintedArea;
            if (painted <= 0d)
            {
                return 0d;
            }

            return _ownership.AreaOf(owner) / painted;
        }

        /// <summary>
        /// Divides by ScoringArea rather than ArenaArea, and returns zero when ScoringArea is not
        /// positive.
        /// </summary>
        public double ShareOfArena(PaintOwner owner)
        {
            if (ScoringArea <= 0d)
            {
                return 0d;
            }

            return _ownership.AreaOf(owner) / ScoringArea;
        }

        public PaintOwner Leader
        {
            get
            {
                var difference = TeamAArea - TeamBArea;
                // Differences within 1e-6 count as a tie, so floating-point noise does not flip
                // the leader.
                if (Math.Abs(difference) <= 1e-6)
                {
                    return PaintOwner.None;
                }

                return difference > 0d ? PaintOwner.TeamA : PaintOwner.TeamB;
            }
        }
    }
}
