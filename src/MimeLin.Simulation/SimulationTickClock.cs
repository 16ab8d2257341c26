using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Converts pump-frame clock time into whole simulation ticks and an interpolation
    /// factor (ADR-0058 §2, §7). The accumulator belongs to the clock, not the frame
    /// loop's pump — one pump, one owner of the arithmetic, and the replay recorder
    /// (ADR-0059 §1) will convert seconds directly.
    ///
    /// A settled moment's state is a pure function (ADR-0048).
    /// </summary>
    public sealed class SimulationTickClock
    {
        /// <summary>The rate, in ticks per second.</summary>
        public const int TickRate = 60;

        /// <summary>
        /// <c>1 / 60</c> exactly, to the double ADR-0048's settlement fingerprints were
        /// recorded against — never <c>Time.fixedDeltaTime</c> (the milestone fixes a
        /// compile-time value: a mid-contest read would break ticks-are-sacred).
        /// </summary>
        public const float FixedDeltaTime = 1.0f / 60.0f;

        /// <summary>
        /// The bounded pump's discipline (ADR-0058 §2, §7): a step count the
        /// accumulator refuses to catch up past. Carrying the backlog forward would name
        /// a real duration to chase; dropping it and continuing on the seam survives the
        /// hitch (ADR-0048), the shortfall counted in <see cref="DroppedSteps"/> — the
        /// realtime-trajectory signal ADR-0049 deferred to wall-seconds.
        /// </summary>
        public const int MaximumStepsPerPump = 8;

        private double _accumulator;

        public SimulationTickClock(Tick startTick = default)
        {
            CurrentTick = startTick;
        }

        /// <summary>
        /// Where the bodies' states sit on their scheduling clock (ADR-0058 §2,
        /// ADR-0061 §7.1) — narrowed to the modulo scheduling-substrate pair (ADR-0052
        /// §3) those states feed, never to derive math.
        /// </summary>
        public Tick CurrentTick { get; private set; }

        /// <summary>
        /// The steps the pump refused since the count was last cleared
        /// (ADR-0058 §7) — the realtime trajectory's health signal.
        /// </summary>
        public int DroppedSteps { get; private set; }

        /// <summary>
        /// The interpolation factor the next presentation pump blends between the two
        /// bounding settled states by: the seconds accumulated since the last advance,
        /// over one step. Always in <c>[0, 1)</c>. The prior tick pre-checkpoint is
        /// <c>N</c>'s settled state; the current is the latest the fixed step has
        /// produced — interpolated visually, never read by the simulation (ADR-0048).
        /// </summary>
        public float Alpha => (float)(_accumulator / FixedDeltaTime);

        /// <summary>
        /// Adds elapsed seconds and steps out the whole ticks the backlog names — at
        /// most <see cref="MaximumStepsPerPump"/>; an overflow is dropped whole and
        /// counted (<see cref="DroppedSteps"/>), the accumulator left below one step so
        /// the next pump resumes on the seam. Non-positive seconds step nothing. The
        /// method owns the arithmetic alone — loop-heal and deferral interpretation
        /// belong to the pump that reacts (ADR-0052).
        /// </summary>
        /// <returns>How many ticks the backlog names (0..<see cref="MaximumStepsPerPump"/>).</returns>
        public int Pump(double elapsedSeconds)
        {
            if (elapsedSeconds > 0.0)
            {
                _accumulator += elapsedSeconds;
            }

            int steps = 0;
            while (_accumulator >= FixedDeltaTime && steps < MaximumStepsPerPump)
            {
                _accumulator -= FixedDeltaTime;
                steps++;
            }

            // The guard ends exactly at a budget hit (remainder < one step), so this
            // count is precisely what the bounded buffer refused (ADR-0058 §2).
            if (_accumulator >= FixedDeltaTime)
            {
                int dropped = Mathf.FloorToInt((float)(_accumulator / FixedDeltaTime));
                DroppedSteps += dropped;
                _accumulator -= dropped * FixedDeltaTime;
            }

            CurrentTick = CurrentTick.Plus(steps);
            return steps;
        }

        /// <summary>
        /// Re-seats the clock on a tick and empties the accumulator — the qualification
        /// playback's re-seed (ADR-0054 §4): after it, the prior tick and current tick are
        /// the same checkpoint and <see cref="Alpha"/> is zero until time is pumped again.
        /// </summary>
        public void ResetTo(Tick tick)
        {
            CurrentTick = tick;
            _accumulator = 0.0;
        }

        /// <summary>
        /// Clears <see cref="DroppedSteps"/> at the armed session's beginning
        /// (ADR-0058 §7, §9). Deliberately absent from <see cref="ResetTo"/>: the count
        /// is not a settled field — ADR-0048's fingerprints are untouched; only a
        /// session boundary zeroes.
        /// </summary>
        public void ResetDroppedSteps() => DroppedSteps = 0;
    }
}
