using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Converts pump-frame clock time into whole simulation ticks and an interpolation
    /// factor. The accumulator belongs to the clock, not the frame
    /// loop's pump — one pump, one owner of the arithmetic, and the replay recorder
    /// will convert seconds directly.
    ///
    /// A settled moment's state is a pure function.
    /// </summary>
    public sealed class SimulationTickClock
    {
        /// <summary>The rate, in ticks per second.</summary>
        public const int TickRate = 60;

        /// <summary>
        /// <c>1 / 60</c> exactly, to the double the settlement fingerprints were
        /// recorded against — never <c>Time.fixedDeltaTime</c> (the value is fixed at
        /// compile time: a mid-contest read would break ticks-are-sacred).
        /// </summary>
        public const float FixedDeltaTime = 1.0f / 60.0f;

        /// <summary>
        /// The bounded pump's discipline: a step count the
        /// accumulator refuses to catch up past. Carrying the backlog forward would name
        /// a real duration to chase; dropping it and continuing on the seam survives the
        /// hitch, the shortfall counted in <see cref="DroppedSteps"/> — the
        /// realtime-trajectory signal, deferred to wall-seconds.
        /// </summary>
        public const int MaximumStepsPerPump = 8;

        /// <summary>
        /// Seconds carried between pumps. It starts at zero and is left below one step after every
        /// Pump, which keeps Alpha in [0, 1).
        /// </summary>
        private double _accumulator;

        public SimulationTickClock(Tick startTick = default)
        {
            // A new clock has an empty accumulator, so Alpha reads 0 until the first pump.
            CurrentTick = startTick;
        }

        /// <summary>
        /// Where the bodies' states sit on their scheduling clock —
        /// narrowed to the modulo scheduling-substrate pair those states feed, never to
        /// derive math.
        /// </summary>
        public Tick CurrentTick { get; private set; }

        /// <summary>
        /// The steps the pump refused since the count was last cleared
        /// — the realtime trajectory's health signal.
        /// </summary>
        public int DroppedSteps { get; private set; }

        /// <summary>
        /// The interpolation factor the next presentation pump blends between the two
        /// bounding settled states by: the seconds accumulated since the last advance,
        /// over one step. Always in <c>[0, 1)</c>. The prior tick pre-checkpoint is
        /// <c>N</c>'s settled state; the current is the latest the fixed step has
        /// produced — interpolated visually, never read by the simulation.
        /// </summary>
        public float Alpha => (float)(_accumulator / FixedDeltaTime);

        /// <summary>
        /// Adds elapsed seconds and steps out the whole ticks the backlog names — at
        /// most <see cref="MaximumStepsPerPump"/>; an overflow is dropped whole and
        /// counted (<see cref="DroppedSteps"/>), the accumulator left below one step so
        /// the next pump resumes on the seam. Non-positive seconds step nothing. The
        /// method owns the arithmetic alone — loop-heal and deferral interpretation
        /// belong to the pump that reacts.
        /// </summary>
        /// <returns>How many ticks the backlog names (0..<see cref="MaximumStepsPerPump"/>).</returns>
        public int Pump(double elapsedSeconds)
        {
            // Zero or negative elapsed time adds nothing and never rewinds the backlog. The loop
            // below still runs, but it can only find a step left from earlier, and every Pump
            // leaves less than one.
            if (elapsedSeconds > 0.0)
            {
                _accumulator += elapsedSeconds;
            }

            int steps = 0;
            // The step budget stops the loop even when whole steps remain. The block below removes
            // those.
            while (_accumulator >= FixedDeltaTime && steps < MaximumStepsPerPump)
            {
                _accumulator -= FixedDeltaTime;
                steps++;
            }

            // The guard ends exactly at a budget hit (remainder < one step), so this
            // count is precisely what the bounded buffer refused.
            if (_accumulator >= FixedDeltaTime)
            {
                // Example: 0.26 s pumped from empty names 15.6 steps. Eight are stepped, 7 are
                // dropped, and 0.6 of a step stays for Alpha.
                int dropped = Mathf.FloorToInt((float)(_accumulator / FixedDeltaTime));
                // The count accumulates across pumps until ResetDroppedSteps. Neither ResetTo nor
                // Pump clears it.
                DroppedSteps += dropped;
                _accumulator -= dropped * FixedDeltaTime;
            }

            // The tick advances only by stepped ticks, never by dropped ones. After a hitch, ticks
            // lag wall time by the dropped count.
            CurrentTick = CurrentTick.Plus(steps);
            return steps;
        }

        /// <summary>
        /// Re-seats the clock on a tick and empties the accumulator — the qualification
        /// playback's re-seed: after it, the prior tick and current tick are
        /// the same checkpoint and <see cref="Alpha"/> is zero until time is pumped again.
        /// </summary>
        public void ResetTo(Tick tick)
        {
            CurrentTick = tick;
            // Only the accumulator is cleared. DroppedSteps survives the re-seat.
            _accumulator = 0.0;
        }

        /// <summary>
        /// Clears <see cref="DroppedSteps"/> at the armed session's beginning.
        /// Deliberately absent from <see cref="ResetTo"/>: the count
        /// is not a settled field — the settlement fingerprints are untouched; only a
        /// session boundary zeroes.
        /// </summary>
        public void ResetDroppedSteps() => DroppedSteps = 0;
    }
}
