using MimeLin.Simulation;
using UnityEngine;

namespace MimeLin.Networking.Interpolation
{
    /// <summary>
    /// The client's model of server time. Each snapshot yields a sample: the tick the server was at for this packet,
    /// against the client's own monotonic clock. A short moving average smooths the offset; a large step — a pause,
    /// focus loss, or frame spike — resyncs it rather than being averaged in.
    ///
    /// Two distinct quantities are derived and deliberately kept separate:
    /// <list type="bullet">
    /// <item><description><see cref="InterpolationDelaySeconds"/> — how far behind the newest server state the rendered
    /// world is held so that snapshots flow smoothly. Grows with jitter, never with RTT directly.</description></item>
    /// <item><description><see cref="PredictionTick"/> — the tick the local car is ticked to, sized from half the RTT
    /// plus jitter with a one-tick margin so its input reaches the server before the tick it targets.</description></item>
    /// </list>
    /// </summary>
    public sealed class NetworkClock
    {
        // Snapshot intervals of interpolation delay held behind the newest server state.
        private const double BaseInterpolationSnapshots = 2.0;

        // Exponential moving average weight for offset smoothing.
        private const double OffsetSmoothing = 0.1;

        // Step larger than this, in ticks, resyncs rather than averaging — a pause or focus loss.
        private const double ResyncThresholdTicks = 20.0;

        private readonly int _tickRate;
        private readonly double _snapshotIntervalSeconds;
        private bool _hasSample;
        private double _offsetTicks;
        private double _lastSampleAtSeconds;

        /// <summary>
        /// With the defaults, the interpolation delay is 2 × 0.05 s × 60 = 6 ticks plus jitter.
        /// </summary>
        public NetworkClock(int tickRate = 60, int snapshotRateHz = 20)
        {
            // Both rates are floored at 1 so the divisions below never see zero.
            _tickRate = Mathf.Max(1, tickRate);
            _snapshotIntervalSeconds = 1.0 / Mathf.Max(1, snapshotRateHz);
        }

        /// <summary>One-way network latency estimate, in ticks.</summary>
        public double HalfRttTicks { get; private set; }

        /// <summary>Round-trip jitter estimate, in ticks.</summary>
        public double JitterTicks { get; private set; }

        /// <summary>True once at least one snapshot sample has arrived.</summary>
        public bool HasSample => _hasSample;

        /// <summary>Number of times the offset was snapped rather than averaged.</summary>
        public int ResyncCount { get; private set; }

        public void OnSnapshotReceived(Tick serverTick, double nowSeconds)
        {
            // Offset of the server tick against local time in ticks. For example, tick 1200
            // received at 10 s on a 60 Hz clock gives 1200 − 600 = 600, so
            // EstimatedServerTick(10.5) is 630.
            double sampleOffset = serverTick.Value - nowSeconds * _tickRate;
            if (!_hasSample)
            {
                // The first sample is adopted as-is. Averaging up from zero would take dozens of
                // snapshots to converge.
                _hasSample = true;
                _offsetTicks = sampleOffset;
            }
            else if (System.Math.Abs(sampleOffset - _offsetTicks) > ResyncThresholdTicks)
            {
                // A step of more than 20 ticks (a third of a second at 60 Hz) snaps the offset so
                // one stall cannot drag the average for seconds.
                _offsetTicks = sampleOffset;
                ResyncCount++;
            }
            else
            {
                // Moves 10% of the way toward each sample. For example, a steady 10-tick
                // discrepancy closes by 1 tick on the first snapshot.
                _offsetTicks += OffsetSmoothing * (sampleOffset - _offsetTicks);
            }

            _lastSampleAtSeconds = nowSeconds;
        }

        /// <summary>Feeds in the latest quality estimate. RTT is mean round-trip, jitter is RTT standard deviation.</summary>
        public void OnQualityUpdated(double meanRttMilliseconds, double jitterMilliseconds)
        {
            // Dividing by 2000 both halves the RTT and converts milliseconds to seconds. For
            // example, 100 ms mean RTT at 60 Hz is 3 ticks, and 20 ms jitter is 1.2 ticks.
            HalfRttTicks = meanRttMilliseconds / 2000.0 * _tickRate;
            JitterTicks = jitterMilliseconds / 1000.0 * _tickRate;
        }

        /// <summary>The server tick the local clock estimates is current, as a continuous value.</summary>
        public double EstimatedServerTick(double nowSeconds) => nowSeconds * _tickRate + _offsetTicks;

        public int TickRate => _tickRate;

        /// <summary>Configured snapshot rate the delay is sized against.</summary>
        public int SnapshotRateHz => Mathf.RoundToInt(1f / (float)_snapshotIntervalSeconds);

        /// <summary>How far behind the newest server state the rendered world is held, in seconds.</summary>
        public double InterpolationDelaySeconds => InterpolationDelayTicks / _tickRate;

        /// <summary>How far behind the newest server state the rendered world is held, in ticks.</summary>
        public double InterpolationDelayTicks => BaseInterpolationSnapshots * _snapshotIntervalSeconds * _tickRate + JitterTicks;

        /// <summary>The continuous tick at which remote cars should be rendered right now.</summary>
        public double InterpolationTick(double nowSeconds) => EstimatedServerTick(nowSeconds) - InterpolationDelayTicks;

        /// <summary>
        /// The tick the local car should be predicted to, as a whole tick able to carry an input: the estimated server
        /// tick now, plus half the RTT, plus jitter, plus one margin tick so the input arrives before the server reaches it.
        /// </summary>
        public Tick PredictionTick(double nowSeconds)
        {
            // For example, estimate 1000.3 + 3 half-RTT + 1.2 jitter + 1 margin = 1005.5, which
            // rounds up to tick 1006.
            double target = EstimatedServerTick(nowSeconds) + HalfRttTicks + JitterTicks + 1.0;
            // Clamped at zero before the uint cast so a negative estimate never reaches the
            // conversion.
            return new Tick((uint)System.Math.Max(0.0, System.Math.Ceiling(target)));
        }

        /// <summary>Time since the last snapshot, in seconds. Infinite before the first one.</summary>
        public double SecondsSinceLastSnapshot(double nowSeconds) =>
            _hasSample ? nowSeconds - _lastSampleAtSeconds : double.PositiveInfinity;

        /// <summary>
        /// _lastSampleAtSeconds is left alone. Clearing _hasSample is enough to make
        /// SecondsSinceLastSnapshot report infinity again.
        /// </summary>
        public void Reset()
        {
            _hasSample = false;
            _offsetTicks = 0.0;
            HalfRttTicks = 0.0;
            JitterTicks = 0.0;
            ResyncCount = 0;
        }
    }
}
