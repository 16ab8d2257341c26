/*
 * Runs a headless server for one match. Awake builds a structured log from environment variables,
 * then does one of three things: runs a capacity benchmark and quits, destroys itself for an
 * unrecognised mode, or reads the match configuration and calls Configure. Configure starts a
 * MatchServer, binds a MatchConnectionHost and may create a directory heartbeat. Each Update then
 * pumps the network, advances the match by unscaled frame time, records stage timings, and emits
 * vitals and heartbeats. The process ends through Shutdown when the match turns unhealthy,
 * finishes, or has drained its committed result.
 */
using System;
using MimeLin.Networking.Handshake;
using MimeLin.Networking.Protocol;
using MimeLin.Networking.Transport;
using MimeLin.Shared;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Server
{
    /// <summary>
    /// Dedicated-server entry point. The process reads its configuration, opens one
    /// UDP socket for its single match, and pumps until that match finishes.
    ///
    /// Servers are disposable: one room per process, ended when its match ends.
    ///
    /// Exit code 0 means the match ran to a finished state; any setup failure exits
    /// non-zero.
    /// </summary>
    public sealed class DedicatedServerBootstrap : MonoBehaviour
    {
        public const int ExitOk = 0;
        public const int ExitStartFailed = 78; // EX_CONFIG
        public const int ExitCrashed = 70;     // EX_SOFTWARE

        /// <summary>Once the result has been committed for this long, the
        /// process ends even if players remain connected.</summary>
        public const double FinalResultDrainSeconds = 0.5;

        /// <summary>
        /// Set only by Configure; every other member reads these after Configure has succeeded,
        /// which Update enforces through _running.
        /// </summary>
        MatchConfiguration _configuration;
        MatchServer _match;
        MatchConnectionHost _host;
        DirectoryHeartbeat _heartbeat;
        VehicleDefinition _vehicle;
        StructuredLog _log;
        /// <summary>
        /// Match clock built by summing unscaled frame deltas from zero, so it starts at 0 when
        /// Configure calls Start and is independent of wall time.
        /// </summary>
        double _nowSeconds;
        bool _running;
        bool _shuttingDown;

        /// <summary>Applies configuration and opens the match. Separate from Awake so
        /// tests can drive a server without a real process.</summary>
        public bool Configure(MatchConfiguration configuration, StructuredLog log)
        {
            _configuration = configuration;
            _log = log;

            // An invalid configuration logs every problem it lists and returns false before any
            // match, socket or vehicle is created, so nothing needs disposing.
            if (!_configuration.IsValid)
            {
                foreach (var problem in _configuration.Problems)
                {
                    _log.Error("configuration_invalid", ("problem", problem));
                }

                return false;
            }

            _vehicle = VehiclePresets.CreateInstance(VehiclePresets.Japan);
            _match = new MatchServer(_configuration, _vehicle, _log);
            // A failed Start returns false with only the match and vehicle created; the vehicle is
            // still destroyed in OnApplicationQuit.
            if (!_match.Start(_nowSeconds))
            {
                return false;
            }

            _host = new MatchConnectionHost(
                new UnityNetworkTransport(),
                _match,
                new MatchTokenAuthority(_configuration.MatchTokenSecret),
                new CryptoNonceSource(),
                CurrentVersions(_configuration));

            try
            {
                // Bind errors are caught here so a busy or invalid port becomes a logged false
                // result and the ExitStartFailed path, not an unhandled exception.
                _host.Bind();
            }
            catch (Exception error)
            {
                _log.Error(
                    "bind_failed",
                    ("port", _configuration.UdpPort),
                    ("reason", error.Message));
                return false;
            }

            var directoryUrl = Environment.GetEnvironmentVariable("DIRECTORY_URL");
            // With no directory URL the heartbeat stays null, and every later use goes through a
            // null-conditional call.
            if (!string.IsNullOrWhiteSpace(directoryUrl))
            {
                _heartbeat = new DirectoryHeartbeat(directoryUrl, _configuration.MatchId, _log);
            }
            else
            {
                _log.Info("directory_absent");
            }

            _running = true;
            return true;
        }

        void Awake()
        {
            // Returns early when Configure already succeeded, so a directly configured server
            // keeps its own log and configuration.
            if (_running)
            {
                // Configured directly (tests, benchmark harnesses).
                return;
            }
            _log = new StructuredLog(
                (level, line) =>
                {
                    if (level == LogLevel.Error)
                    {
                        Debug.LogError(line);
                    }
                    else
                    {
                        Debug.Log(line);
                    }
                },
                StructuredLog.ParseLevel(Environment.GetEnvironmentVariable("LOG_LEVEL")))
                .With("build_version", Application.version);

            var mode = Environment.GetEnvironmentVariable("AC_MODE");
            // Benchmark mode is checked before configuration is read, so it needs no match
            // settings and never opens a socket.
            if (string.Equals(mode, "benchmark", StringComparison.OrdinalIgnoreCase))
            {
                RunBenchmarkAndExit();
                return;
            }

            // An unset mode counts as server mode; any other value besides benchmark or server
            // removes this component instead of starting a match.
            if (!string.IsNullOrEmpty(mode)
                && !string.Equals(mode, "server", StringComparison.OrdinalIgnoreCase))
            {
                _log.Info(
                    "mode_deferred",
                    ("mode", mode));
                Destroy(gameObject);
                return;
            }

            var configuration = MatchConfiguration.FromEnvironment();
            // Every later log line, including those from Configure, carries the match id.
            _log = _log.With("match_id", configuration.MatchId);

            // Headless dedicated server: cap the frame rate and keep running unfocused.
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 0;
            Application.runInBackground = true;

            if (Configure(configuration, _log))
            {
                _log.Info(
                    "server_ready",
                    ("port", configuration.UdpPort),
                    ("join_code", configuration.JoinCode),
                    ("tick_rate", 60));
            }
            else
            {
                // Configure has already logged why it failed, so only the exit code is reported
                // here.
                Quit(ExitStartFailed);
            }
        }

        /// <summary>
        /// `AC_MODE=benchmark` runs the multi-room benchmark against the real simulation
        /// and vehicle and exits with the measured capacity in the log.
        /// </summary>
        void RunBenchmarkAndExit()
        {
            // Each count falls back when its variable is missing, unparseable or not positive; for
            // example AC_BENCH_ROOMS=0 runs one room.
            var rooms = ReadInt("AC_BENCH_ROOMS", 1);
            var bots = ReadInt("AC_BENCH_BOTS", 8);
            var ticks = ReadInt("AC_BENCH_TICKS", 3600);

            _log.Info(
                "benchmark_start",
                ("rooms", rooms),
                ("bots", bots),
                ("ticks", ticks));

            var vehicle = VehiclePresets.CreateInstance(VehiclePresets.Japan);
            try
            {
                var benchmark = new CapacityBenchmark(vehicle, rooms, bots, _log);
                benchmark.Run(ticks);
                Debug.Log(benchmark.ToJson($"rooms-{rooms}"));
                foreach (var row in benchmark.ToString().Split('\n'))
                {
                    Debug.Log(row);
                }
            }
            finally
            {
                // The vehicle instance is destroyed even when the benchmark throws, and Quit is
                // reached only on success.
                Destroy(vehicle);
            }

            Quit(ExitOk);
        }

        static int ReadInt(string key, int fallback)
        {
            // Only strictly positive integers are accepted; "-5", "0" and "abc" all return the
            // fallback.
            return int.TryParse(Environment.GetEnvironmentVariable(key), out var value)
                && value > 0
                    ? value
                    : fallback;
        }

        void Update()
        {
            if (!_running || _shuttingDown)
            {
                return;
            }

            // unscaledDeltaTime: the server never slows down, whatever the game clock does.
            // Socket work and the simulation together are one tick's cost.
            var delta = Time.unscaledDeltaTime;
            _nowSeconds += delta;
            // Wall-clock milliseconds go to the host alongside the accumulated match clock, so the
            // two time bases stay separate.
            var nowMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _profiler.BeginTick();

            _profiler.BeginStage();
            _host.Pump(_nowSeconds, nowMilliseconds);
            _profiler.EndStage(_profiler.Network);

            _profiler.BeginStage();
            _match.Advance(delta, _nowSeconds);
            _profiler.EndStage(_profiler.Physics);
            // Collision time is added after the physics stage closes, so it is recorded as its own
            // series.
            _profiler.Collisions.Add(_match.Simulation.LastStepCollisionMilliseconds);
            _profiler.EndTick();

            // Vitals run after EndTick, so a report includes the tick that just completed.
            ReportVitalsIfDue();
            // Finished is reported true both while the result is committed and once the lifecycle
            // is terminal, so the directory sees the end before the drain completes.
            _heartbeat?.Pump(_nowSeconds,
                _match.SeatedHumans,
                _match.Capacity,
                _match.Lifecycle.State == MatchState.Running,
                _match.Lifecycle.State == MatchState.ResultCommitted
                || _match.Lifecycle.IsTerminal);

            // Health is checked after the network, simulation and heartbeat work for this frame,
            // and it overrides every state-based exit.
            if (!_match.IsHealthy)
            {
                _log.Error("match_unhealthy", ("state", _match.Lifecycle.State));
                Shutdown(ExitCrashed);
                return;
            }

            var state = _match.Lifecycle.State;
            if (state == MatchState.ResultCommitted)
            {
                // The deadline is set only on the first frame in ResultCommitted. For example, a
                // commit seen at 120.0 s gives a deadline of 120.5 s, and the first frame at or
                // past 120.5 s calls Shutdown with ExitOk.
                if (double.IsPositiveInfinity(_finalResultDrainEndsAtSeconds))
                {
                    _finalResultDrainEndsAtSeconds =
                        _nowSeconds + FinalResultDrainSeconds;
                    _log.Info(
                        "match_result_draining",
                        ("seconds", FinalResultDrainSeconds),
                        ("players", _match.SeatedPlayers));
                }

                if (_nowSeconds >= _finalResultDrainEndsAtSeconds)
                {
                    Shutdown(ExitOk);
                }

                // While draining, the IsFinished check is skipped, so only the deadline or ill
                // health ends the process.
                return;
            }

            if (IsFinished(state))
            {
                Shutdown(ExitOk);
            }
        }

        readonly TickProfiler _profiler = new TickProfiler();
        /// <summary>
        /// Positive infinity marks that no drain has started yet.
        /// </summary>
        double _finalResultDrainEndsAtSeconds = double.PositiveInfinity;

        /// <summary>-1 until read from the environment, so the first run can begin the window.</summary>
        int _vitalsIntervalSeconds = -1;
        /// <summary>
        /// Meaningful only while _vitalsIntervalSeconds is positive.
        /// </summary>
        double _vitalsDueAtSeconds;

        /// <summary>
        /// Reports what this process is doing once per interval, then starts the next.
        /// Off when VITALS_INTERVAL_SECONDS is unset.
        ///
        /// `rssBytes` is resident memory.
        /// </summary>
        void ReportVitalsIfDue()
        {
            // The interval is read on the first call only. With VITALS_INTERVAL_SECONDS=30 and a
            // first call at 0.016 s, the profiler window begins and the first report falls due at
            // 30.016 s.
            if (_vitalsIntervalSeconds < 0)
            {
                _vitalsIntervalSeconds = Math.Max(
                    0, ReadInt("VITALS_INTERVAL_SECONDS", 0));
                if (_vitalsIntervalSeconds > 0)
                {
                    _profiler.Begin();
                    _vitalsDueAtSeconds = _nowSeconds + _vitalsIntervalSeconds;
                }
            }

            // An interval of zero is both the unset case and the permanent off state after a
            // failed report.
            if (_vitalsIntervalSeconds == 0 || _nowSeconds < _vitalsDueAtSeconds)
            {
                return;
            }

            // The next due time counts from when this report runs, not from the previous due time,
            // so late frames shift the schedule forward.
            _vitalsDueAtSeconds = _nowSeconds + _vitalsIntervalSeconds;
            _profiler.End();

            try
            {
                WriteVitals();
            }
            catch (Exception error)
            {
                // Observation never takes the process down.
                _vitalsIntervalSeconds = 0;
                _log.Error(
                    "vitals_failed",
                    ("error", error.GetType().Name),
                    ("message", error.Message));
                return;
            }

            // Only a measurement that was delivered is discarded.
            _profiler.ResetWindow();
        }

        void WriteVitals()
        {
            // Invariant culture with one decimal keeps the number valid JSON regardless of the
            // machine's locale.
            var uptime = _nowSeconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
            Debug.Log(
                "{\"vitals\":\"match\""
                + $",\"matchId\":\"{_match.Configuration.MatchId}\""
                + $",\"uptimeSeconds\":{uptime}"
                + $",\"state\":\"{_match.Lifecycle.State}\""
                + $",\"players\":{_match.SeatedPlayers}"
                + $",\"ticks\":{_match.SimulatedTicks}"
                + $",\"droppedSteps\":{_match.DroppedSteps}"
                + $",\"contacts\":{_match.Simulation.TotalContacts}"
                + $",\"carsOutsideTheWorld\":{_match.Simulation.CarsOutsideTheWorld}"
                + $",\"peakStepContacts\":{_match.Simulation.PeakStepContacts}"
                + $",\"rssBytes\":{ResidentBytes()}"
                + $",\"paintDeltas\":{_host.PaintDeltasSent}"
                + $",\"paintChunks\":{_host.PaintChunksSent}"
                + $",\"paintPartialDeltas\":{_host.PaintPartialDeltasSent}"
                + $",\"fullStates\":\"{_host.FullStateReasonSummary()}\""
                + $",\"profile\":{_profiler.ToJson()}"
                + "}");
        }

        static long ResidentBytes()
        {
            try
            {
                if (System.IO.File.Exists("/proc/self/statm"))
                {
                    // The second field of /proc/self/statm is the resident page count; for
                    // example, 25000 pages gives 102,400,000 bytes.
                    var fields = System.IO.File.ReadAllText("/proc/self/statm").Split(' ');
                    if (fields.Length > 1
                        && long.TryParse(fields[1], out var pages))
                    {
                        return pages * 4096L;
                    }
                }
            }
            catch (Exception)
            {
                // Not available off Linux.
            }

            // Where statm is missing or unparseable, managed heap size from the garbage collector
            // is reported instead.
            return GC.GetTotalMemory(forceFullCollection: false);
        }

        static bool IsFinished(MatchState state)
        {
            // ResultCommitted is not listed here; Update handles it separately through the drain
            // window.
            return state == MatchState.Aborted
                || state == MatchState.PlayerTimeout
                || state == MatchState.ServerTimeout
                || state == MatchState.Crashed;
        }

        void Shutdown(int exitCode)
        {
            // Shutdown runs once; together with the _shuttingDown check in Update, no further
            // ticks run after it.
            if (_shuttingDown)
            {
                return;
            }

            _shuttingDown = true;

            // Tell everyone still connected that the server is stopping.
            _host.AnnounceShutdown();
            // Connected clients are told about the stop before the match is terminated, and the
            // final seat count is read afterwards.
            _match.Terminate();

            // One last authoritative seat count, so the directory sees the match end.
            _heartbeat?.SendFinal(_match.SeatedHumans);

            _log.Info(
                "server_stopped",
                ("state", _match.Lifecycle.State),
                ("ticks", _match.SimulatedTicks),
                ("dropped_steps", _match.DroppedSteps),
                ("exit_code", exitCode));

            Quit(exitCode);
        }

        void OnApplicationQuit()
        {
            // Null-conditional disposal covers a Configure that failed before creating the
            // heartbeat or host.
            _heartbeat?.Dispose();
            _host?.Dispose();
            if (_vehicle != null)
            {
                Destroy(_vehicle);
            }
        }

        static VersionSet CurrentVersions(MatchConfiguration configuration)
        {
            var current = VersionSet.Current;
            // Only the protocol version comes from configuration; the simulation, map and build
            // versions stay those of this build.
            return new VersionSet(
                configuration.ProtocolVersion,
                current.SimulationVersion,
                current.MapVersion,
                current.BuildVersion);
        }

        static void Quit(int exitCode)
        {
            Application.Quit(exitCode);
        }
    }
}
