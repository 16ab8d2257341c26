using System.Diagnostics;
using System.Globalization;

namespace MimeLin.Shared
{
    /// <summary>
    /// What a server tick costs: the whole tick and its stages (network, physics, paint,
    /// collisions), in milliseconds, over a window of wall time.
    /// </summary>
    public sealed class TickProfiler
    {
        /// <summary>
        /// Each histogram keeps only the newest 4096 samples for percentiles. Count, mean and max
        /// cover the whole window.
        /// </summary>
        private const int Samples = 4096;

        private long _tickStartedAt;
        private long _stageStartedAt;
        private long _windowStartedAt;

        public TickProfiler()
        {
            // The window starts at construction, so End before any Begin still measures from then.
            _windowStartedAt = Stopwatch.GetTimestamp();
        }

        public Histogram Tick { get; } = new Histogram("tick", Samples);
        public Histogram Network { get; } = new Histogram("network", Samples);
        public Histogram Physics { get; } = new Histogram("physics", Samples);
        public Histogram Paint { get; } = new Histogram("paint", Samples);
        public Histogram Collisions { get; } = new Histogram("collisions", Samples);

        /// <summary>Seconds of wall time the window covered, set by <see cref="End"/>.</summary>
        public double WindowSeconds { get; private set; }

        /// <summary>Starts a measuring window with empty figures.</summary>
        public void Begin() => ResetWindow();

        public void End()
        {
            // End only stamps the window's length. Samples keep accumulating until ResetWindow.
            WindowSeconds = Stopwatch.GetElapsedTime(_windowStartedAt).TotalSeconds;
        }

        /// <summary>Forgets the figures and starts the next window now.</summary>
        public void ResetWindow()
        {
            Tick.Reset();
            Network.Reset();
            Physics.Reset();
            Paint.Reset();
            Collisions.Reset();
            WindowSeconds = 0d;
            _windowStartedAt = Stopwatch.GetTimestamp();
        }

        public void BeginTick() => _tickStartedAt = Stopwatch.GetTimestamp();

        public void EndTick() => Tick.Add(Stopwatch.GetElapsedTime(_tickStartedAt).TotalMilliseconds);

        /// <summary>
        /// There is one shared stage start, so stages must be timed one after another, each with a
        /// BeginStage before its EndStage, never nested.
        /// </summary>
        public void BeginStage() => _stageStartedAt = Stopwatch.GetTimestamp();

        public void EndStage(Histogram stage) => stage.Add(Stopwatch.GetElapsedTime(_stageStartedAt).TotalMilliseconds);

        public string ToJson()
        {
            return "{\"seconds\":" + WindowSeconds.ToString("F3", CultureInfo.InvariantCulture)
                + ",\"tick\":" + Tick.ToJson() + ",\"network\":" + Network.ToJson() + ",\"physics\":" + Physics.ToJson()
                + ",\"paint\":" + Paint.ToJson() + ",\"collisions\":" + Collisions.ToJson() + "}";
        }

        public override string ToString()
        {
            // One line per histogram, each in its ToString layout.
            return string.Join("\n", Tick, Network, Physics, Paint, Collisions);
        }
    }
}
