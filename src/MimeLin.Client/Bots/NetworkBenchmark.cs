using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using MimeLin.Core;
using MimeLin.Networking.Protocol;
using MimeLin.Networking.Transport;
using MimeLin.Shared;
using MimeLin.Client.Session;
using MimeLin.Simulation;
using MimeLin.Vehicle.Simulation.Contact;
using MimeLin.Vehicle.Config;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace MimeLin.Client.Bots
{
    /// <summary>
    /// A headless player: a real <see cref="MatchConnection"/> over the real Unity transport, driven by a
    /// real <see cref="LocalDriver"/>. It is a client in every observable way the server can see, so the
    /// numbers it produces measure the product rather than a simulation of it.
    /// </summary>
    public sealed class NetworkBot : IDisposable
    {
        private readonly MatchConnection _connection;
        private readonly LocalDriver _driver;
        private readonly int _slot;
        private readonly BotPattern _pattern;
        private readonly float _phase;

        public NetworkBot(
            string playerId,
            string matchId,
            MatchConnectionToken token,
            string host,
            int port,
            VehicleDefinition vehicle,
            IGroundProbe groundProbe,
            int index,
            BotPattern pattern,
            INetworkTransport transport = null)
        {
            _slot = index;
            _pattern = pattern;
            // A per-slot time offset, so roaming bots do not steer and brake in unison.
            _phase = index * 0.9f;
            // Uses the Unity transport when none is injected.
            _connection = new MatchConnection(
                transport ?? new UnityNetworkTransport(),
                VersionSet.Current,
                playerId,
                matchId,
                token,
                host,
                port,
                CarSetupPayload.From(vehicle));
            _driver = new LocalDriver(_connection, vehicle, groundProbe);
        }

        public MatchConnection Connection
        {
            get { return _connection; }
        }

        public LocalDriver Driver
        {
            get { return _driver; }
        }

        public bool IsConnected
        {
            get { return _connection.IsConnected; }
        }

        public TransportCounters Counters
        {
            get { return _connection.Transport.Counters; }
        }

        public void Connect(double nowSeconds, long unixMilliseconds)
        {
            _connection.Connect(nowSeconds, unixMilliseconds);
        }

        public void RequestStart()
        {
            _connection.RequestStart();
        }

        public void Pump(double nowSeconds, float deltaSeconds, long unixMilliseconds)
        {
            _connection.Pump(nowSeconds, unixMilliseconds);
            _driver.Pump(nowSeconds, deltaSeconds, Sample(nowSeconds));
        }

        /// <summary>
        /// Input without a human, shaped by the pattern. Roaming waves gently and pauses so bots drift
        /// apart exactly as people do; the other patterns keep them together instead, precisely because
        /// that is what makes the worst case.
        /// </summary>
        public CarInput Sample(double nowSeconds)
        {
            float t = (float)nowSeconds;
            switch (_pattern)
            {
                case BotPattern.Intersection:
                    return TowardsPoint(Vector3.zero, t);

                case BotPattern.Pack:
                    return TowardsPoint(
                        new Vector3(Mathf.Sin(t * 0.4f) * 5f, 0, Mathf.Cos(t * 0.4f) * 5f), t);

                case BotPattern.HeadOn:
                {
                    // Two convoys drive at each other through a shared cell. Alternating lanes keep
                    // them from passing through one another the whole time.
                    float side = _connection.Team == 2 ? -1f : 1f;
                    // Integer division pairs slots into lanes 6 m apart: slots 0–1 at −9, 2–3 at
                    // −3, 4–5 at 3 and 6–7 at 9.
                    float lane = (_slot / 2 - 1.5f) * 6f;
                    // The target flips between z = ±60 every 4 s of an 8 s cycle. Team 2 takes the
                    // opposite sign, so the two convoys cross.
                    float advance = (Mathf.Repeat(t, 8f) < 4f) ? -side : side;
                    float target = 60f;
                    return TowardsPoint(new Vector3(lane, 0, advance * target), t, 1f);
                }

                case BotPattern.Chaos:
                {
                    // Deterministic per time step, so a failing run reproduces. Every bot picks a new aim
                    // point at once, which is the thrashing case.
                    uint bits = (uint)(_slot * 2654435761L ^ (uint)(t * 3f) * 2246822519u);
                    bits ^= bits >> 13;
                    bits *= 2654435761u;
                    bits ^= bits >> 16;
                    // The low 16 bits give x and the high 16 bits give z. Each is mapped to −1..1
                    // and scaled to ±12 m.
                    float roll = ((bits & 0xFFFFu) / 65535f) * 2f - 1f;
                    float range = 12f;
                    return TowardsPoint(
                        new Vector3(roll * range, 0, (((bits >> 16) & 0xFFFFu) / 65535f * 2f - 1f) * range),
                        t,
                        1f);
                }

                default:
                    // The steering period is 4 s plus 0.7 s per slot, and the amplitude is 0.45,
                    // 0.63 or 0.81 by slot mod 3, so neighbouring slots steer differently.
                    float steer = Mathf.Sin((t + _phase) / (4f + _slot * 0.7f) * 2f * Mathf.PI) * (0.45f + (_slot % 3) * 0.18f);
                    // Brakes for 0.4 s in every 7 s, shifted per slot by the phase.
                    bool brakes = Mathf.Repeat(t + _phase, 7f) < 0.4f;
                    return new CarInput(steer, brakes ? 0 : 1, brakes ? 0.8f : 0f, 0f);
            }
        }

        private CarInput TowardsPoint(Vector3 target, float t, float closeThrottle = 0.55f)
        {
            // The car state below is read only once the driver is driving.
            if (!_driver.IsDriving)
            {
                return new CarInput(0, 1, 0, 0);
            }

            CarState state = _driver.Car.State;
            Vector3 to = target - state.Position;
            to.y = 0;
            // Full lock is reached 45° off the target bearing, signed about world up.
            float steer = Mathf.Clamp(Vector3.SignedAngle(state.Rotation * Vector3.forward, to, Vector3.up) / 45f, -1f, 1f);
            // Full throttle beyond 6 m from the point, closeThrottle within it.
            float throttle = to.magnitude > 6f ? 1f : closeThrottle;
            return new CarInput(steer, throttle, 0, 0);
        }

        public void Dispose()
        {
            // The driver is disposed before the connection it was built on.
            _driver.Dispose();
            _connection.Dispose();
        }
    }

    public enum BotPattern
    {
        /// <summary>Spread out, wandering.</summary>
        Roaming,
        /// <summary>Converge on one intersection.</summary>
        Intersection,
        /// <summary>Move as a tight group.</summary>
        Pack,
        /// <summary>Two convoys driving at each other.</summary>
        HeadOn,
        /// <summary>Re-aim constantly, deterministically.</summary>
        Chaos
    }

    /// <summary>
    /// A bank of network bots and their aggregate measurements. This is the product’s network overhead,
    /// measured where it is actually paid: real connections from real
    /// client transports, so the per-player bytes-per-second it reports are the server’s real answer
    /// to “how badly do 100 players load networking”.
    /// </summary>
    public sealed class NetworkBenchmark : IDisposable
    {
        private readonly List<NetworkBot> _bots = new List<NetworkBot>();
        private readonly List<VehicleDefinition> _owned = new List<VehicleDefinition>();
        private readonly Histogram _frame = new Histogram("botFrame", 4096);
        private readonly VehicleDefinition _vehicle;
        private bool _measuring;

        public NetworkBenchmark(
            string host,
            int port,
            string matchId,
            string secret,
            int botCount,
            BotPattern pattern,
            VehicleDefinition vehicle,
            string[] carIds = null)
        {
            Pattern = pattern;
            _vehicle = vehicle;
            MatchTokenAuthority authority = new MatchTokenAuthority(secret);
            // One timestamp for every bot, so all tokens share an issue time.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // One flat ground probe shared by every bot: a per-bot copy would make no behavioural
            // difference at all.
            IGroundProbe sharedProbe = new FlatGroundProbe(0f, 1024f / 10f, true);
            for (int i = 0; i < botCount; i++)
            {
                // The suffix from the clock's low digits keeps ids from different runs apart. D2
                // pads the index to two digits.
                string playerId = string.Format("bot-{0:D2}-{1}", i, now % 100000);

                // A mixed fleet is the honest test of the handshake: if the server or any peer still
                // assumed one tune per match, a rwd bot and a fwd bot could produce two different
                // simulations of the same match. They cannot any more, because the tune travels with
                // the seat - and these bots are the proof, driven through it exactly as players are.
                VehicleDefinition botVehicle = vehicle;
                if (carIds != null && carIds.Length > 0)
                {
                    // Car ids cycle across the bots. For example, 5 bots over 2 ids drive ids 0,
                    // 1, 0, 1, 0.
                    VehiclePresets.Preset preset = VehiclePresets.ById(carIds[i % carIds.Length]);
                    VehicleDefinition instance = VehiclePresets.CreateInstance(ref preset);
                    // An id that yields no instance leaves this bot on the caller's vehicle.
                    if (instance != null)
                    {
                        // Tracked so Dispose destroys only the instances created here; the
                        // caller's vehicle is not destroyed.
                        _owned.Add(instance);
                        botVehicle = instance;
                    }
                }

                _bots.Add(new NetworkBot(
                    playerId,
                    matchId,
                    authority.Issue(playerId, matchId, now, now + 14400, MatchTokenAuthority.DefaultLifetimeSeconds),
                    host,
                    port,
                    botVehicle,
                    sharedProbe,
                    i,
                    pattern));
            }
        }

        public BotPattern Pattern { get; }

        public IReadOnlyList<NetworkBot> Bots
        {
            get { return _bots; }
        }

        public int Connected
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _bots.Count; i++)
                {
                    if (_bots[i].IsConnected) { count++; }
                }
                return count;
            }
        }

        public void ConnectAllAsync(double nowSeconds, long unixMilliseconds)
        {
            // Launch order, not network concurrency: every bot starts connecting in the same call,
            // so "simultaneous" is what the server sees. A burst of 100 is the scenario the spec asks about.
            for (int i = 0; i < _bots.Count; i++)
            {
                _bots[i].Connect(nowSeconds, unixMilliseconds);
            }
        }

        public void ReconnectAll(double nowSeconds, long unixMilliseconds)
        {
            for (int i = 0; i < _bots.Count; i++)
            {
                if (!_bots[i].IsConnected)
                {
                    _bots[i].Connect(nowSeconds, unixMilliseconds);
                }
            }
        }

        /// <summary>
        /// If no bot reports being host, the first bot asks.
        /// </summary>
        public void RequestStart()
        {
            // Any one bot's request starts the match; the host is just the first.
            if (_bots.Count > 0)
            {
                (_bots.Find(b => b.Connection.IsHost) ?? _bots[0]).RequestStart();
            }
        }

        /// <summary>Pump every bot once, timing the lot: this is the per-frame cost of the headless client.</summary>
        public void Step(double nowSeconds, float deltaSeconds)
        {
            // One wall-clock stamp per frame, shared by all bots.
            long unix = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Times all the bots together, so each sample is the whole headless frame's pump cost.
            Stopwatch sw = Stopwatch.StartNew();
            for (int i = 0; i < _bots.Count; i++)
            {
                _bots[i].Pump(nowSeconds, deltaSeconds, unix);
            }
            sw.Stop();
            // Pumping runs in every phase; only the timing is gated.
            if (_measuring)
            {
                _frame.Add(sw.Elapsed.TotalMilliseconds);
            }
        }

        public void BeginMeasuring()
        {
            for (int i = 0; i < _bots.Count; i++)
            {
                // Counters are zeroed so traffic from before this window is not counted in it.
                _bots[i].Counters.Reset();
            }
            _frame.Reset();
            _measuring = true;
        }

        public void EndMeasuring(double seconds)
        {
            _measuring = false;
            // The caller supplies the window length, and ToJson divides every rate by it.
            MeasuredSeconds = seconds;
        }

        public double MeasuredSeconds { get; private set; }

        /// <summary>Disconnect the first N: the reconnect-burst measurement reconnects them again.</summary>
        public void DisconnectSome(int count)
        {
            // Bounded by the bot count, so a larger count disconnects every bot.
            for (int i = 0; i < count && i < _bots.Count; i++)
            {
                _bots[i].Connection.Leave();
            }
        }

        /// <summary>
        /// The number a managed service puts on the bill. Rates are reported per player and per
        /// second, because that is the only form in which "is this fine for N players" has an answer.
        /// </summary>
        public string ToJson(string label)
        {
            long txBytes = 0;
            long rxBytes = 0;
            long txPackets = 0;
            long rxPackets = 0;
            long failures = 0;
            double rtt = 0;
            double jitter = 0;
            double loss = 0;
            int rollbacks = 0;
            int reconciliations = 0;
            int fullStates = 0;
            int deltas = 0;
            int gaps = 0;
            int mismatches = 0;
            // Seven reason slots, each named in the output by FullStateReasons.NameOf.
            int[] reasons = new int[7];
            float errorMeters = 0;
            int connected = 0;

            // Transport counters are summed over every bot. Quality and simulation figures are
            // summed only over connected ones.
            for (int i = 0; i < _bots.Count; i++)
            {
                TransportCounters c = _bots[i].Counters;
                txBytes += c.BytesSent;
                rxBytes += c.BytesReceived;
                txPackets += c.PacketsSent;
                rxPackets += c.PacketsReceived;
                failures += c.SendFailures;

                if (_bots[i].IsConnected)
                {
                    connected++;
                    rtt += _bots[i].Connection.Quality.MeanRttMilliseconds;
                    jitter += _bots[i].Connection.Quality.JitterMilliseconds;
                    loss += _bots[i].Connection.Quality.EstimatedLoss;
                    rollbacks += _bots[i].Driver.Car.RollbackCount;
                    reconciliations += _bots[i].Driver.Car.ReconciliationCount;
                    errorMeters += _bots[i].Driver.Car.MeanErrorMeters;
                    fullStates += _bots[i].Connection.World.FullStatesApplied;
                    deltas += _bots[i].Connection.World.TerritoryDeltasApplied;
                    gaps += _bots[i].Connection.World.TerritoryGapCount;
                    mismatches += _bots[i].Connection.World.ChecksumMismatchCount;
                    for (int f = 0; f < reasons.Length; f++)
                    {
                        reasons[f] += _bots[i].Connection.World.FullStatesByReason[f];
                    }
                }
            }

            // The floors keep the divisions defined with no bot connected or a zero window.
            // Example: 120,000 bytes sent over 60 s with 8 connected is 2000 B/s in total and 250
            // B/s per player.
            int perPlayer = Math.Max(1, connected);
            double seconds = Math.Max(0.001, MeasuredSeconds);
            StringBuilder b = new StringBuilder(768);
            b.Append("{\"benchmark\":\"").Append(label).Append('"');
            b.Append(",\"pattern\":\"").Append(Pattern).Append('"');
            b.Append(",\"bots\":").Append(_bots.Count);
            b.Append(",\"connected\":").Append(connected);
            b.Append(",\"seconds\":").Append(F(seconds));
            b.Append(",\"clientTxBytesPerSecond\":").Append(F(txBytes / seconds));
            b.Append(",\"clientRxBytesPerSecond\":").Append(F(rxBytes / seconds));
            b.Append(",\"txBytesPerPlayerPerSecond\":").Append(F((txBytes / seconds) / perPlayer));
            b.Append(",\"rxBytesPerPlayerPerSecond\":").Append(F((rxBytes / seconds) / perPlayer));
            b.Append(",\"packetsOutPerSecond\":").Append(F(txPackets / seconds));
            b.Append(",\"packetsInPerSecond\":").Append(F(rxPackets / seconds));
            b.Append(",\"sendFailures\":").Append(failures);
            // These are averages over connected bots; the counts that follow are totals.
            b.Append(",\"rttMs\":").Append(F(rtt / perPlayer));
            b.Append(",\"jitterMs\":").Append(F(jitter / perPlayer));
            b.Append(",\"loss\":").Append(F(loss / perPlayer));
            b.Append(",\"rollbacks\":").Append(rollbacks);
            b.Append(",\"reconciliations\":").Append(reconciliations);
            b.Append(",\"predictionErrorMeters\":").Append(F(errorMeters / perPlayer));
            b.Append(",\"fullStates\":").Append(fullStates);
            b.Append(",\"fullStateReasons\":{");
            for (int f = 0; f < reasons.Length; f++)
            {
                if (f > 0) { b.Append(','); }
                b.Append('"').Append(FullStateReasons.NameOf(f)).Append("\":").Append(reasons[f]);
            }
            b.Append('}');
            b.Append(",\"paintDeltas\":").Append(deltas);
            b.Append(",\"territoryGaps\":").Append(gaps);
            b.Append(",\"checksumMismatches\":").Append(mismatches);
            b.Append(",\"botFrame\":").Append(_frame.ToJson());
            b.Append('}');
            return b.ToString();
        }

        private static string F(double value)
        {
            // Invariant culture keeps the decimal separator a point, as JSON requires.
            return value.ToString("F2", CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            // Bots are disposed before the vehicle instances they drive are destroyed.
            for (int i = 0; i < _bots.Count; i++)
            {
                _bots[i].Dispose();
            }
            _bots.Clear();
            for (int i = 0; i < _owned.Count; i++)
            {
                if (_owned[i] != null)
                {
                    // Unity's Object.Destroy removes the instance at the end of the frame, not
                    // immediately.
                    UnityEngine.Object.Destroy(_owned[i]);
                }
            }
            _owned.Clear();
        }

        /// <summary>
        /// The car each seat drives, as reported by the first bot that has received the seat table:
        /// "seat:carId" pairs, comma-separated. Empty when no bot has it.
        /// </summary>
        public string DescribeSeatCars()
        {
            for (int i = 0; i < _bots.Count; i++)
            {
                MatchConnection connection = _bots[i].Connection;
                if (connection == null || !connection.HasSeatCars)
                {
                    continue;
                }

                StringBuilder b = new StringBuilder(128);
                // Only seats 0 to 15 are scanned, and seats without a car id are left out.
                for (int seat = 0; seat < 16; seat++)
                {
                    string carId = connection.SeatCars.CarOf(seat);
                    if (!string.IsNullOrEmpty(carId))
                    {
                        // The comma goes only between entries, so the list never starts with one.
                        b.Append(b.Length == 0 ? string.Empty : ",").Append(seat).Append(':').Append(carId);
                    }
                }
                return b.ToString();
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// The headless network load test. It is an ordinary scene: the shell
    /// only needs somewhere to run, not graphics. It runs N bots against a running match server and
    /// prints per-player network overhead, so “how much does 100 players cost” has a measured answer that
    /// is not tied to an editor figure or to a laptop.
    /// </summary>
    public sealed class NetworkBotBootstrap : MonoBehaviour
    {
        private enum Phase { Connecting, Starting, Measuring, Disconnected, Reconnecting, Done }

        private NetworkBenchmark _benchmark;
        private VehicleDefinition _vehicle;
        private Phase _phase;
        private double _now;
        private double _phaseStarted;
        private int _seconds;
        private int _disconnect;

        private void Awake()
        {
            // runInBackground keeps frames, and so pumping, going without focus; the 60-frame
            // target sets the pump rate.
            Application.targetFrameRate = 60;
            Application.runInBackground = true;

            string host = Read("AC_BOT_HOST", "127.0.0.1");
            int port = ReadInt("AC_BOT_PORT", 7777);
            string matchId = Read("MATCH_ID", "local-match");
            string secret = Read("MATCH_TOKEN_SECRET", string.Empty);
            int count = ReadInt("AC_BOT_COUNT", 8);
            // ReadInt returns the default for negative or unparsable text.
            _seconds = ReadInt("AC_BOT_SECONDS", 60);
            // 0 skips the reconnect-burst phase.
            _disconnect = ReadInt("AC_BOT_RECONNECT", 0);
            if (string.IsNullOrEmpty(secret))
            {
                Debug.LogError("{\"error\":\"MATCH_TOKEN_SECRET is required\"}");
                // A nonzero exit lets the launching shell see the failure; nothing runs without
                // the secret.
                Quit(78);
                return;
            }

            BotPattern pattern;
            // Parsing is case-insensitive, and text that does not parse falls back to Roaming.
            pattern = Enum.TryParse(Read("AC_BOT_PATTERN", "Roaming"), true, out pattern) ? pattern : BotPattern.Roaming;

            // A preset vehicle class rather than a debugging shape.
            _vehicle = VehiclePresets.CreateInstance(VehiclePresets.Japan);

            // AC_BOT_CARS lets one shell drive a mixed fleet: the ids are the presets', cycled across
            // the bots, so "24 bots" becomes "two of every tune" by setting one variable.
            string carsSpec = Read("AC_BOT_CARS", string.Empty);
            // Blank or unset means every bot drives the single preset vehicle.
            string[] cars = string.IsNullOrWhiteSpace(carsSpec)
                ? null
                : carsSpec.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (cars != null)
            {
                for (int i = 0; i < cars.Length; i++)
                {
                    // Trimmed so that "a, b" yields ids without spaces.
                    cars[i] = cars[i].Trim();
                }
                Debug.Log("{\"botCars\":\"" + string.Join(",", cars) + "\"}");
            }

            _benchmark = new NetworkBenchmark(host, port, matchId, secret, count, pattern, _vehicle, cars);
            // Time 0 matches _now, which starts at 0 and counts only unscaled frame time.
            _benchmark.ConnectAllAsync(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Debug.Log("{\"botsLaunched\":" + count + ",\"host\":\"" + host + "\",\"port\":" + port + ","
                + "\"pattern\":\"" + pattern + "\",\"seconds\":" + _seconds + "}");
        }

        private void Update()
        {
            if (_benchmark == null || _phase == Phase.Done)
            {
                return;
            }

            float delta = Time.unscaledDeltaTime;
            // Phase timing accumulates unscaled deltas, so the time scale cannot stretch the
            // phases.
            _now += delta;
            // Bots are pumped every frame in every phase, not only while measuring.
            _benchmark.Step(_now, delta);

            double together = _now - _phaseStarted;
            switch (_phase)
            {
                case Phase.Connecting:
                    // Moves on after 25 s even if some bots never connect; the logged count shows
                    // how many did.
                    if (_benchmark.Connected == _benchmark.Bots.Count || together > 25)
                    {
                        Debug.Log("{\"connected\":" + _benchmark.Connected + "}");
                        _benchmark.RequestStart();
                        Advance(Phase.Starting);
                    }
                    break;

                case Phase.Starting:
                    // Give the loading hand-off time to finish on every bot before counting anything,
                    // so setup traffic is not billed to the steady-state cost.
                    if (together > 10)
                    {
                        _benchmark.BeginMeasuring();
                        Advance(Phase.Measuring);
                    }
                    break;

                case Phase.Measuring:
                    if (together > _seconds)
                    {
                        // Passes the real elapsed time, which runs slightly past _seconds because
                        // the check happens once per frame.
                        _benchmark.EndMeasuring(together);
                        Debug.Log(_benchmark.ToJson("netbots-" + _benchmark.Bots.Count + "-" + _benchmark.Pattern));
                        if (_disconnect > 0)
                        {
                            // The reconnect-burst number: every player a service would lose to a brief
                            // outage, coming back at once, and what that costs the network.
                            _benchmark.DisconnectSome(_disconnect);
                            // Measuring restarts at the moment of disconnect, so the burst window
                            // covers both the outage and the reconnection.
                            _benchmark.BeginMeasuring();
                            Advance(Phase.Disconnected);
                        }
                        else
                        {
                            Finish();
                        }
                    }
                    break;

                case Phase.Disconnected:
                    // The disconnected bots stay offline for 5 s before reconnecting.
                    if (together > 5)
                    {
                        _benchmark.ReconnectAll(_now, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        Advance(Phase.Reconnecting);
                    }
                    break;

                case Phase.Reconnecting:
                    if (together > 20)
                    {
                        // together restarted at Advance, so the disconnected phase's 5 s are added
                        // back, making the window about 25 s.
                        _benchmark.EndMeasuring(together + 5);
                        Debug.Log(_benchmark.ToJson("reconnect-burst-" + _disconnect));
                        Finish();
                    }
                    break;
            }
        }

        private void Advance(Phase next)
        {
            _phase = next;
            _phaseStarted = _now;
        }

        private void Finish()
        {
            _phase = Phase.Done;

            // Proof of identity transport over the network load: which tune each seat actually
            // drove in this run. Empty when no bot has received the seat table.
            string seat = _benchmark.DescribeSeatCars();
            Debug.Log("{\"seatCars\":\"" + seat + "\"}");

            // Disposal comes after the seat table is read, because it clears the bot list.
            _benchmark.Dispose();
            if (_vehicle != null)
            {
                // Destroyed only after the bots are disposed, since bots without a preset drive
                // it.
                Destroy(_vehicle);
            }
            Quit(0);
        }

        private static string Read(string key, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(key);
            // A whitespace-only value counts as unset.
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
        }

        private static int ReadInt(string key, int fallback)
        {
            int value;
            return int.TryParse(Environment.GetEnvironmentVariable(key), out value) && value >= 0 ? value : fallback;
        }

        private static void Quit(int code)
        {
            // Unity only honours an exit code through Application.Quit(int).
            Application.Quit(code);
        }
    }
}
