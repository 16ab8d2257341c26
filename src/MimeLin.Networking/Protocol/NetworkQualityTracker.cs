using System;
namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// Folds pong replies into the connection's latency and loss estimates.
    ///
    /// Loss is the share of pings sent that have no pong yet, so a ping still in
    /// flight counts as lost until its pong arrives.
    /// </summary>
    public sealed class NetworkQualityTracker
    {
        // Classic SRTT smoothing: heavier weight on history damps a single spike.
        private const double SmoothingFactor = 0.125;
        private const double JitterSmoothingFactor = 0.25;

        private bool _hasSample;
        private int _sent;
        private int _acknowledged;

        public double LatestRttMilliseconds { get; private set; }
        public double MeanRttMilliseconds { get; private set; }
        public double JitterMilliseconds { get; private set; }
        public uint LastServerTick { get; private set; }

        /// <summary>
        /// Estimated clock offset between the server and this machine, for displaying
        /// and diagnosing skew.
        /// </summary>
        public double ClockOffsetMilliseconds { get; private set; }

        /// <summary>Fraction of pings sent since the last reset that got no pong, 0..1.</summary>
        public double EstimatedLoss => _sent == 0 ? 0d : Math.Max(0d, 1d - ((double)_acknowledged / _sent));

        public int PingsSent => _sent;
        public int PongsReceived => _acknowledged;

        public void RecordPingSent()
        {
            _sent++;
        }

        /// <summary>
        /// Round-trip time is this machine's own clock differenced from the ping's send
        /// time to now, less the time the server held the ping. Clock offset compares
        /// the server's receive time with the local midpoint of that round trip.
        /// </summary>
        public void RecordPong(in PongPayload pong, long nowMilliseconds)
        {
            // Pongs are counted without matching them to pings, so a duplicate pong counts again.
            // EstimatedLoss clamps at zero when pongs outnumber pings.
            _acknowledged++;
            LastServerTick = pong.ServerTick;

            long roundTrip = nowMilliseconds - pong.EchoedClientTimestampMilliseconds;
            long serverBusy = pong.ServerSendTimestampMilliseconds - pong.ServerReceiveTimestampMilliseconds;
            // Example: sent at 1000, pong at 1100, and the server held it 10 ms, so rtt is 90. A
            // negative hold time counts as zero, and the result never drops below zero.
            double rttMs = Math.Max(0d, roundTrip - Math.Max(0L, serverBusy));

            LatestRttMilliseconds = rttMs;

            // The first sample seeds the mean directly; starting from zero would take many samples
            // to reach the real latency.
            if (!_hasSample)
            {
                _hasSample = true;
                MeanRttMilliseconds = rttMs;
                JitterMilliseconds = 0d;
            }
            else
            {
                // Jitter is updated before the mean, so the deviation is measured against the
                // previous mean.
                double deviation = Math.Abs(rttMs - MeanRttMilliseconds);
                JitterMilliseconds += JitterSmoothingFactor * (deviation - JitterMilliseconds);
                // Example: a mean of 80 and a sample of 120 move the mean to 85.
                MeanRttMilliseconds += SmoothingFactor * (rttMs - MeanRttMilliseconds);
            }

            // offset = server receive time minus the local midpoint of the round trip.
            double localMidpoint = pong.EchoedClientTimestampMilliseconds + (rttMs / 2d);
            // Continuing the example, a server receive time of 5040 against a midpoint of 1045
            // gives an offset of 3995.
            ClockOffsetMilliseconds = pong.ServerReceiveTimestampMilliseconds - localMidpoint;
        }

        public void Reset()
        {
            _hasSample = false;
            _sent = 0;
            _acknowledged = 0;
            LatestRttMilliseconds = 0d;
            MeanRttMilliseconds = 0d;
            JitterMilliseconds = 0d;
            ClockOffsetMilliseconds = 0d;
            LastServerTick = 0;
        }

        public override string ToString()
        {
            return $"rtt={LatestRttMilliseconds:F1}ms mean={MeanRttMilliseconds:F1}ms "
                   + $"jitter={JitterMilliseconds:F1}ms loss={EstimatedLoss:P1} "
                   + $"offset={ClockOffsetMilliseconds:F1}ms";
        }
    }
}
