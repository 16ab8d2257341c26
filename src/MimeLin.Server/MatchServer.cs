using System;
using System.Collections.Generic;
using MimeLin.Core;
using MimeLin.Networking.Protocol;
using MimeLin.Simulation;
using MimeLin.Simulation.Paint;
using MimeLin.Shared;
using MimeLin.Vehicle.Config;
using UnityEngine;
namespace MimeLin.Server
{
    /// <summary>
    /// Authoritative match host — one process per match.
    ///
    /// Owns the room, the lifecycle, the clock and the buffer of
    /// player input. Transport-free: callers drive it directly.
    ///
    /// ### Contract for a system tick
    /// `Advance` pumps the clock. Each step it applies the input received
    /// for that tick before stepping the cars. A player who sent nothing
    /// has no new input that tick: the car keeps the input it last ran.
    ///
    /// `Advance` is synchronous and finite.
    /// </summary>
    public sealed class MatchServer
    {
        private readonly PlayerSession[] _sessionsBySlot;
        private readonly CarInput[] _lastInput;
        private readonly PendingInput[] _pendingInputs;
        private readonly bool[] _hasPendingInput;
        private readonly Tick[] _lastReceivedInput;
        private readonly VehicleDefinition _defaultVehicle;
        private readonly VehicleDefinition[] _vehicles;
        private readonly BotSeat[] _bots;
        private double _nowSeconds;
        private double _matchStartedAtSeconds;
        private bool _hasStartedRunning;
        private double _acceptingSinceSeconds;
        private double _countdownEndsAtSeconds;

        public MatchServer(
            MatchConfiguration configuration,
            VehicleDefinition defaultVehicle,
            StructuredLog log,
            MatchSimulation simulation = null)
        {
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _defaultVehicle = defaultVehicle
                              ?? throw new ArgumentNullException(nameof(defaultVehicle));
            Log = log ?? throw new ArgumentNullException(nameof(log));

            Track      = TrackSessionResolver.Resolve(configuration.TrackId,
                                                      configuration.LayoutId);
            Definition = TrackCatalog.At(TrackCatalog.IndexOf(Track.TrackId));

            // Seats are the lower of the configured limit and the track's limit, never below 1.
            // Configured 12 on an 8-place track gives 8, and the cut is logged.
            Capacity = Math.Max(1, Math.Min(configuration.MaxPlayers,
                                            Definition.MaxPlayers));
            if (Capacity < configuration.MaxPlayers)
            {
                Log.Info("capacity_limited_by_track",
                         ("track", Definition.Id),
                         ("configured", configuration.MaxPlayers),
                         ("seats", Capacity));
            }

            // A simulation passed in is used as is; otherwise one is built for the resolved track
            // with Capacity slots.
            Simulation = simulation
                ?? new MatchSimulation(Capacity,
                                       TrackSessionGround.For(Track),
                                       TrackSessionGround.MapFor(Track));
            Log.Info("track_resolved", ("track", Track.ToString()));

            // Paint must exist before any join, because seating registers each car with it.
            Paint = Simulation.EnablePaint(
                TrackSessionGround.PaintGridFor(Track));
            Simulation.EnableCollisions(_defaultVehicle);
            Simulation.CollisionObserver = OnCarContact;
            Simulation.CarLeftTheWorld = OnCarLeftTheWorld;

            // Team seats cannot exceed Capacity. 2 teams of 4 in a 6-seat room give 6, and at
            // least one seat is always kept.
            int seatable = Mathf.Min(Capacity, configuration.TeamCount * configuration.TeamSize);
            Teams = new TeamAssignment(Mathf.Max(1, seatable),
                                       configuration.TeamCount,
                                       configuration.TeamSize);
            Clock = new SimulationTickClock();
            Lifecycle = new MatchLifecycle();

            _sessionsBySlot   = new PlayerSession[Capacity];
            _lastInput        = new CarInput[Capacity];
            _pendingInputs    = new PendingInput[Capacity];
            _hasPendingInput  = new bool[Capacity];
            _lastReceivedInput = new Tick[Capacity];
            _vehicles         = new VehicleDefinition[Capacity];
            _bots             = new BotSeat[Capacity];

            // Subscribed last, because the handler reads Simulation.CurrentTick and Simulation
            // must already be set.
            Lifecycle.Transitioned += OnLifecycleTransitioned;
        }

        private readonly Dictionary<string, PlayerSession> _sessionsByPlayer = new(StringComparer.Ordinal);

        public MatchConfiguration Configuration { get; }

        /// <summary>How many players this match serves.</summary>
        public int Capacity { get; }

        /// <summary>Which track this is.</summary>
        public TrackDefinition Definition { get; }

        public MatchSimulation Simulation { get; }

        /// <summary>Which circuit arrangement this match runs.</summary>
        public TrackSessionDescriptor Track { get; }

        public TeamAssignment Teams { get; }
        public SimulationTickClock Clock { get; }
        public MatchLifecycle Lifecycle { get; }

        /// <summary>
        /// THE ARENA. Paints only while the match is running.
        /// </summary>
        public PaintSimulation Paint { get; }

        public StructuredLog Log { get; }

        /// <summary>System ticks actually simulated this match.</summary>
        public long SimulatedTicks { get; private set; }

        /// <summary>Steps lost to an overrunning host — see the clock.</summary>
        public int DroppedSteps => Clock.DroppedSteps;

        public double ElapsedMatchSeconds
        {
            get
            {
                // Zero until BeginRunning. Afterwards it is capped at the match duration, so a
                // late Advance never reports more than the full match.
                if (!_hasStartedRunning)
                {
                    return 0d;
                }

                return Math.Clamp(_nowSeconds - _matchStartedAtSeconds,
                                  0d,
                                  Configuration.MatchDurationSeconds);
            }
        }

        public IReadOnlyCollection<PlayerSession> Sessions => _sessionsByPlayer.Values;

        /// <summary>Who may begin the session: the first player seated, moving on if they leave.</summary>
        public string HostPlayerId { get; private set; }

        public bool IsHost(string playerId) =>
            !string.IsNullOrEmpty(playerId) &&
            string.Equals(playerId, HostPlayerId, StringComparison.Ordinal);

        /// <summary>Seats in use — players and bots alike; both count against Capacity.</summary>
        public int SeatedPlayers => Teams.TakenSlots;

        public int SeatedBots
        {
            get
            {
                int bots = 0;
                for (int slot = 0; slot < _bots.Length; slot++)
                {
                    if (_bots[slot] != null)
                    {
                        bots++;
                    }
                }
                return bots;
            }
        }

        /// <summary>
        /// Derived from the team slot count, so a human in the reconnect grace period still counts
        /// as seated.
        /// </summary>
        public int SeatedHumans => SeatedPlayers - SeatedBots;

        public bool IsBot(int slot) => slot >= 0 && slot < _bots.Length && _bots[slot] != null;

        /// <summary>
        /// Which seats are bots, as a bitmask where bit [slot] is set —
        /// the roster uses it so players can tell bots from opponents.
        /// </summary>
        public ushort BotSeatMask()
        {
            int mask = 0;
            // Only slots 0–15 fit in the ushort; higher slots are left out. Bots in slots 1 and 3
            // give 0b1010 = 10.
            for (int slot = 0; slot < _bots.Length && slot < 16; slot++)
            {
                if (_bots[slot] != null)
                {
                    mask |= 1 << slot;
                }
            }
            return (ushort)mask;
        }

        /// <summary>Seated players who have reported ready.</summary>
        public int ReadyPlayers
        {
            get
            {
                int ready = 0;
                for (int slot = 0; slot < _sessionsBySlot.Length; slot++)
                {
                    PlayerSession session = _sessionsBySlot[slot];
                    if (session != null &&
                        session.State != ConnectionState.Closed &&
                        session.IsReady)
                    {
                        ready++;
                    }
                }
                return ready;
            }
        }

        /// <summary>
        /// Everyone seated is ready.
        /// </summary>
        public bool EveryoneIsReady => ReadyPlayers >= SeatedPlayers;

        /// <summary>
        /// Enough players seated and everyone ready — the host's race may
        /// begin.
        /// </summary>
        public bool CanStartNow =>
            Lifecycle.State == MatchState.AcceptingPlayers &&
            SeatedPlayers >= Configuration.MinimumPlayers &&
            EveryoneIsReady;

        /// <summary>
        /// A seat's driver reported they are ready or not. Returns true if
        /// the flag actually changed. Whether everyone is ready NOW is
        /// reported by `EveryoneIsReady`.
        /// </summary>
        public bool ReportReady(string playerId, bool ready, double nowSeconds)
        {
            // Each public entry point records the caller's clock first, so
            // CountdownRemainingSeconds and ElapsedMatchSeconds use the latest time seen.
            _nowSeconds = nowSeconds;
            if (string.IsNullOrEmpty(playerId) ||
                !_sessionsByPlayer.TryGetValue(playerId, out PlayerSession session) ||
                session.State == ConnectionState.Closed)
            {
                return false;
            }
            // Reporting the current value again is a no-op and is not logged.
            if (session.IsReady == ready)
            {
                return false;
            }
            session.ReportReady(ready);
            Log.Info("player_ready",
                     ("player_id", playerId),
                     ("slot", session.Slot),
                     ("ready", ready));
            return true;
        }

        /// <summary>Which seats are ready, as a bitmask — the roster's ready lamps.</summary>
        public ushort ReadySeatMask()
        {
            int mask = 0;
            // Same 16-slot limit as BotSeatMask. Closed sessions never show as ready.
            for (int slot = 0; slot < _sessionsBySlot.Length && slot < 16; slot++)
            {
                PlayerSession session = _sessionsBySlot[slot];
                if (session != null &&
                    session.State != ConnectionState.Closed &&
                    session.IsReady)
                {
                    mask |= 1 << slot;
                }
            }
            return (ushort)mask;
        }

        /// <summary>Seconds until lights out; zero outside the countdown.</summary>
        public double CountdownRemainingSeconds
        {
            get
            {
                if (Lifecycle.State != MatchState.Countdown)
                {
                    return 0d;
                }
                // Clamped at zero: after the deadline passes and before the next Advance starts
                // the race, this reports 0 rather than a negative value.
                return Math.Max(0d, _countdownEndsAtSeconds - _nowSeconds);
            }
        }

        /// <summary>
        /// The host asked for the start. Granted only from the host, only
        /// with enough players seated and everyone ready, only once — any
        /// refusal is logged.
        /// </summary>
        public StartRefusal RequestStart(string playerId, double nowSeconds)
        {
            _nowSeconds = nowSeconds;
            // Checks run in the order host, phase, head count, readiness. The first one that fails
            // is the reason returned and logged.
            if (!IsHost(playerId))
            {
                Log.Warning("start_refused",
                            ("player_id", playerId ?? "unknown"),
                            ("reason", "not_host"));
                return StartRefusal.NotTheHost;
            }
            if (Lifecycle.State != MatchState.AcceptingPlayers)
            {
                Log.Warning("start_refused",
                            ("player_id", playerId),
                            ("reason", "wrong_phase"),
                            ("state", Lifecycle.State));
                return StartRefusal.WrongPhase;
            }
            if (SeatedPlayers < Configuration.MinimumPlayers)
            {
                Log.Warning("start_refused",
                            ("player_id", playerId),
                            ("reason", "not_enough_players"),
                            ("players", SeatedPlayers),
                            ("minimum", Configuration.MinimumPlayers));
                return StartRefusal.NotEnoughPlayers;
            }
            if (!EveryoneIsReady)
            {
                Log.Warning("start_refused",
                            ("player_id", playerId),
                            ("reason", "not_everyone_ready"),
                            ("ready", ReadyPlayers),
                            ("seated", SeatedPlayers));
                return StartRefusal.NotEveryoneReady;
            }

            BeginCountdown(nowSeconds, "host_request");
            return StartRefusal.Granted;
        }

        /// <summary>
        /// The seat picks its team. Lobby only, refused from unseated
        /// players and from a full team. The car respawns at its new
        /// team's start.
        /// </summary>
        public TeamRefusal RequestTeam(string playerId, TeamId team, double nowSeconds)
        {
            _nowSeconds = nowSeconds;
            if (string.IsNullOrEmpty(playerId) ||
                !_sessionsByPlayer.TryGetValue(playerId, out PlayerSession session) ||
                session.State == ConnectionState.Closed)
            {
                return TeamRefusal.NotSeated;
            }
            if (Lifecycle.State != MatchState.AcceptingPlayers)
            {
                Log.Warning("team_refused",
                            ("player_id", playerId),
                            ("reason", "wrong_phase"),
                            ("state", Lifecycle.State));
                return TeamRefusal.WrongPhase;
            }
            if (team == TeamId.None)
            {
                return TeamRefusal.NotSeated;   // nobody asked for a spectator colour
            }
            if (session.Team == team)
            {
                return TeamRefusal.AlreadyOnTeam;
            }
            // The team table is moved first. On a full team, the session, car and paint colour
            // stay as they were.
            if (!Teams.TryMove(session.Slot, team))
            {
                Log.Warning("team_refused",
                            ("player_id", playerId),
                            ("reason", "team_full"),
                            ("team_id", team),
                            ("on_team", Teams.CountOn(team)),
                            ("team_size", Configuration.TeamSize));
                return TeamRefusal.TeamFull;
            }

            // The car respawns at the new team's start with the seat's current vehicle and is
            // re-registered for paint. Any colour other than Red paints Blue.
            session.MoveToTeam(team);
            VehicleDefinition vehicle = VehicleFor(session.Slot);
            Simulation.Spawn(session.Slot, vehicle,
                             SpawnPosition(session.Slot, team),
                             SpawnRotation(session.Slot, team));
            Paint.Register(session.Slot, vehicle,
                           team == TeamId.Red ? CellOwner.Red : CellOwner.Blue);

            Log.Info("team_changed",
                     ("player_id", playerId),
                     ("slot", session.Slot),
                     ("team_id", team));
            return TeamRefusal.Granted;
        }

        /// <summary>
        /// Host request, lobby timeout, or the room filling up. Running
        /// begins when the countdown ends.
        /// </summary>
        public void BeginCountdown(double nowSeconds, string reason)
        {
            _nowSeconds = nowSeconds;
            // Silently ignored outside AcceptingPlayers, so a second trigger in the same pass
            // cannot restart the countdown.
            if (Lifecycle.State != MatchState.AcceptingPlayers)
            {
                return;
            }
            Lifecycle.TransitionTo(MatchState.Countdown);
            // Example: called at 100 s with a 5 s countdown, the race starts on the first Advance
            // at or after 105 s.
            _countdownEndsAtSeconds = nowSeconds + Configuration.CountdownSeconds;

            Log.Info("countdown_started",
                     ("reason", reason),
                     ("players", SeatedPlayers),
                     ("seconds", Configuration.CountdownSeconds),
                     ("host_id", HostPlayerId ?? "none"));
        }

        /// <summary>Back to the room while we wait.</summary>
        public void CancelCountdown(double nowSeconds, string reason)
        {
            _nowSeconds = nowSeconds;
            if (Lifecycle.State != MatchState.Countdown)
            {
                return;
            }
            // The lobby timeout restarts from the cancel, not from when the room first opened.
            Lifecycle.TransitionTo(MatchState.AcceptingPlayers);
            _countdownEndsAtSeconds = 0d;
            _acceptingSinceSeconds = nowSeconds;
            Log.Info("countdown_cancelled",
                     ("reason", reason),
                     ("players", SeatedPlayers));
        }

        /// <summary>
        /// If the host left, the first still-seated human takes over.
        /// </summary>
        private void ReassignHostIfNeeded()
        {
            // A host in the reconnect grace period keeps the role; only a closed session hands it
            // on.
            if (!string.IsNullOrEmpty(HostPlayerId))
            {
                PlayerSession current = SessionOf(HostPlayerId);
                if (current != null && current.State != ConnectionState.Closed)
                {
                    return;
                }
            }

            HostPlayerId = null;
            // The lowest slot wins and bots are never host. With no human left, the host stays
            // null until the next join.
            for (int slot = 0; slot < _sessionsBySlot.Length; slot++)
            {
                PlayerSession session = _sessionsBySlot[slot];
                if (session != null &&
                    session.State != ConnectionState.Closed &&
                    !session.IsBot)
                {
                    HostPlayerId = session.PlayerId;
                    Log.Info("host_assigned",
                             ("player_id", HostPlayerId),
                             ("slot", slot));
                    return;
                }
            }
        }

        /// <summary>The room's clock: lobby timeouts, full rooms, count-down.</summary>
        private void AdvanceRoom(double nowSeconds)
        {
            ReassignHostIfNeeded();

            // During the countdown, a drop below the minimum cancels before the deadline is
            // checked, so a shrinking room never starts.
            if (Lifecycle.State == MatchState.Countdown)
            {
                // too few to race anymore → back to the room
                if (SeatedPlayers < Configuration.MinimumPlayers)
                {
                    CancelCountdown(nowSeconds, "below_minimum");
                    return;
                }

                if (nowSeconds >= _countdownEndsAtSeconds)
                {
                    // The match clock starts from this Advance's time, which may be slightly after
                    // the countdown deadline.
                    BeginRunning(nowSeconds);
                }
                return;
            }

            if (Lifecycle.State != MatchState.AcceptingPlayers)
            {
                return;
            }

            // BOTS DON'T HOLD A RACE OPEN: with the last human gone the room
            // empties out
            ReleaseBotsWithNobodyHere();

            // FULL: every seat taken by a human and everyone ready -> the
            // room decides for itself.
            if (SeatedHumans >= Capacity && EveryoneIsReady)
            {
                // Only humans count here, so a room filled partly by bots never starts itself this
                // way.
                BeginCountdown(nowSeconds, "room_full");
                return;
            }

            // A timeout of zero or less disables this. The wait is measured from the room opening
            // or from the last countdown cancel.
            if (Configuration.LobbyTimeoutSeconds <= 0 ||
                nowSeconds - _acceptingSinceSeconds < Configuration.LobbyTimeoutSeconds)
            {
                return;
            }

            // TIME'S UP, AND THE HOST DIDN'T ACT — a room with enough players
            // starts anyway; one without is abandoned.
            if (SeatedPlayers >= Configuration.MinimumPlayers)
            {
                BeginCountdown(nowSeconds, "lobby_timeout");
                return;
            }

            Log.Info("lobby_abandoned",
                     ("players", SeatedPlayers),
                     ("waited", nowSeconds - _acceptingSinceSeconds));
            // After this the lifecycle is no longer accepting or simulating, so joins are refused
            // and Advance runs no steps.
            Lifecycle.Fail(MatchState.Aborted);
        }

        public PlayerSession SessionOf(string playerId)
        {
            // A null id throws ArgumentNullException from the dictionary lookup.
            return _sessionsByPlayer.TryGetValue(playerId, out PlayerSession session)
                ? session : null;
        }

        /// <summary>Whose car is in a seat — paint claiming and HUD attribution.</summary>
        public PlayerSession SessionAt(int slot)
        {
            return slot < 0 || slot >= _sessionsBySlot.Length ? null : _sessionsBySlot[slot];
        }

        /// <summary>
        /// Validates the configuration and opens the room for players.
        /// Returns false, and fails the lifecycle, when the configuration
        /// is invalid.
        /// </summary>
        public bool Start(double nowSeconds)
        {
            _nowSeconds = nowSeconds;
            // An invalid configuration logs every problem and moves straight to StartFailed.
            if (!Configuration.IsValid)
            {
                foreach (string problem in Configuration.Problems)
                {
                    Log.Error("configuration_invalid", ("problem", problem));
                }
                Lifecycle.Fail(MatchState.StartFailed);
                return false;
            }

            // Starting is legal only from Allocating, so a second call to Start throws here.
            Lifecycle.TransitionTo(MatchState.Starting);
            Log.Info("server_starting", ("configuration", Configuration.ToString()));

            Lifecycle.TransitionTo(MatchState.Ready);

            // No lobby window yet: the room opens for players the moment it
            // is ready to take them.
            Lifecycle.TransitionTo(MatchState.AcceptingPlayers);
            // The lobby timeout counts from here.
            _acceptingSinceSeconds = nowSeconds;
            Log.Info("room_open",
                     ("join_code", Configuration.JoinCode),
                     ("minimum_players", Configuration.MinimumPlayers),
                     ("maximum_players", Configuration.MaxPlayers));
            return true;
        }

        public bool IsReady =>
            Lifecycle.State != MatchState.Allocating &&
            Lifecycle.State != MatchState.Starting &&
            Lifecycle.State != MatchState.StartFailed &&
            Configuration.IsValid &&
            Simulation != null;

        /// <summary>
        /// Checks the simulation too, so a diverged state reads as unhealthy even before the next
        /// Advance fails the lifecycle.
        /// </summary>
        public bool IsHealthy => !Lifecycle.IsTerminal && Simulation.IsFinite();

        /// <summary>
        /// Starts the match clock and moves the match to running — from the
        /// open room it passes through the countdown first.
        /// </summary>
        public void BeginRunning(double nowSeconds)
        {
            _nowSeconds = nowSeconds;
            _matchStartedAtSeconds = nowSeconds;
            _hasStartedRunning = true;
            // Legal from AcceptingPlayers (through Countdown) or from Countdown; any other state
            // throws from TransitionTo.
            if (Lifecycle.State == MatchState.AcceptingPlayers)
            {
                Lifecycle.TransitionTo(MatchState.Countdown);
            }
            Lifecycle.TransitionTo(MatchState.Running);
            Log.Info("match_running", ("players", Teams.TakenSlots));
        }

        /// <summary>
        /// Scores the finished round and logs the result. Idempotent — the
        /// result is committed at most once, whatever flow got here.
        /// </summary>
        public void Finish()
        {
            // Once committed or terminating this returns at once, so a Terminate after a natural
            // finish does not score twice.
            if (Lifecycle.State == MatchState.ResultCommitted || Lifecycle.IsTerminal)
            {
                return;
            }

            // The return values are ignored. Outside Running the state stays where it is, yet the
            // result is still built from the grid and logged.
            Lifecycle.TryTransitionTo(MatchState.Finishing);
            Result = MatchResult.From(Paint.Grid, Teams, Configuration.MaxPlayers);
            Log.Info("match_result",
                     ("server_tick", Simulation.CurrentTick.Value),
                     ("ticks", SimulatedTicks),
                     ("blue_area_m2", Paint.Grid.AreaOf(CellOwner.Blue)),
                     ("red_area_m2", Paint.Grid.AreaOf(CellOwner.Red)),
                     ("winner", Winner()),
                     ("top_slot", Result.TopSlot),
                     ("paint_checksum", Paint.Grid.Checksum()),
                     ("state_hash", Simulation.Hash()));
            Lifecycle.TryTransitionTo(MatchState.ResultCommitted);
        }

        /// <summary>The round's tally — null until the round is finished.</summary>
        public MatchResult Result { get; private set; }

        /// <summary>
        /// Which team holds more ground — a dead heat is NOBODY's win.
        /// </summary>
        public TeamId Winner()
        {
            // Same tie rule as MatchResult: equal counts, including zero each, give no winner.
            int blue = Paint.Grid.CellsOwnedBy(CellOwner.Blue);
            int red = Paint.Grid.CellsOwnedBy(CellOwner.Red);
            return blue == red ? TeamId.None : (blue > red ? TeamId.Blue : TeamId.Red);
        }

        /// <summary>
        /// Graceful shutdown: resolve the match, then move to terminating.
        /// </summary>
        public void Terminate()
        {
            // Finish runs first so a result is logged before Terminating. Terminating is reachable
            // from every failure state as well.
            Finish();
            Lifecycle.TryTransitionTo(MatchState.Terminating);
            Log.Info("server_terminating", ("dropped_steps", DroppedSteps));
        }

        /// <summary>
        /// Seats a player with the default car — or `Join(id, t, setup)` below
        /// for one asking for anything else. A player arriving for the second
        /// time does NOT open a second seat: the session that already owns a
        /// car is resumed instead.
        /// </summary>
        /// <returns>The session, or `null` if the room cannot take the player.</returns>
        public PlayerSession Join(string playerId, double nowSeconds) =>
            Join(playerId, nowSeconds, CarSetupPayload.Factory);

        /// <summary>
        /// Seats a player with the car they built — the payload's archetype,
        /// then its tuning on top, validated before the simulation sees it.
        /// A refused setup is logged and the player gets the factory car.
        /// </summary>
        public PlayerSession Join(string playerId, double nowSeconds, in CarSetupPayload setup)
        {
            _nowSeconds = nowSeconds;
            if (string.IsNullOrWhiteSpace(playerId))
            {
                return null;
            }

            // A known player is resumed before the phase check, so a driver can return mid-race.
            // The setup argument is then ignored and the existing car is kept.
            if (_sessionsByPlayer.TryGetValue(playerId, out PlayerSession existing))
            {
                // A session closed by an expired reconnect window stays in the map, so that player
                // is refused for the rest of the match.
                if (existing.State == ConnectionState.Closed)
                {
                    return null;
                }
                existing.Reconnect(nowSeconds);
                Log.Info("player_reconnected",
                         ("player_id", playerId),
                         ("slot", existing.Slot),
                         ("team_id", existing.Team),
                         ("reconnect_count", existing.ReconnectCount));
                return existing;
            }

            if (!Lifecycle.IsAcceptingPlayers)
            {
                Log.Warning("join_rejected",
                            ("player_id", playerId),
                            ("reason", "not_accepting"));
                return null;
            }

            // A ROOM THAT HAS BOTS IN IT: the human comes first — the welcome
            // bot makes way for a second human, and a bot gives its slot back
            // rather than the join being turned away.
            bool yieldedBot = Configuration.BotsOnEntry > 0 && SeatedHumans == 1 && SeatedBots == 1 && YieldOneBot();
            // With bots-on-entry on and exactly one human and one bot seated, that bot was already
            // yielded above, so the second human takes the freed seat.
            bool seated = Teams.TryAssign(out int slot, out TeamId team);
            // Another bot is yielded only when assignment failed. The |= keeps any yield made by
            // the first rule recorded.
            yieldedBot |= !seated && SeatedBots > 0 && YieldOneBot();

            // The retry runs only after a bot actually gave up its seat; otherwise the room is
            // full.
            if (!seated && !(yieldedBot && Teams.TryAssign(out slot, out team)))
            {
                Log.Warning("join_rejected",
                            ("player_id", playerId),
                            ("reason", "match_full"));
                return null;
            }
            if (yieldedBot)
            {
                Log.Info("bot_yielded_seat",
                         ("player_id", playerId),
                         ("slot", slot));
            }
            var session = new PlayerSession(playerId, slot, team, nowSeconds, isBot: false);
            session.MarkConnected(nowSeconds);
            _sessionsByPlayer[playerId] = session;
            _sessionsBySlot[slot] = session;
            // The slot may have held someone before, so its input buffers are reset before the car
            // is spawned.
            _lastInput[slot] = CarInput.Neutral;
            _hasPendingInput[slot] = false;
            _lastReceivedInput[slot] = Tick.Zero;

            // An unknown or refused setup falls back to the default car; the join itself is never
            // refused over it.
            VehicleDefinition vehicle = BuildVehicle(slot, setup);
            Simulation.Spawn(slot, vehicle,
                             SpawnPosition(slot, team), SpawnRotation(slot, team));
            Paint.Register(slot, vehicle,
                           team == TeamId.Red ? CellOwner.Red : CellOwner.Blue);

            // THE HOST IS THE FIRST PLAYER SEATED.
            if (string.IsNullOrEmpty(HostPlayerId))
            {
                HostPlayerId = playerId;
                Log.Info("host_assigned",
                         ("player_id", playerId),
                         ("slot", slot));
            }

            Log.Info("player_joined",
                     ("player_id", playerId),
                     ("slot", slot),
                     ("team_id", team),
                     ("is_host", IsHost(playerId)),
                     ("car_id", vehicle.Id),
                     ("steer_lock_deg", vehicle.MaximumSteeringAngleDegrees),
                     ("front_camber_deg", vehicle.FrontCamberDegrees));

            // Runs after seating, so the first human gets one bot companion, which a second
            // human's join then yields.
            SeatTheWelcomeBot(nowSeconds);
            return session;
        }

        public void Disconnect(string playerId, double nowSeconds)
        {
            _nowSeconds = nowSeconds;
            // A null id throws from the dictionary lookup. An unknown player is ignored.
            if (!_sessionsByPlayer.TryGetValue(playerId, out PlayerSession session))
            {
                return;
            }
            // Seat, car and team are kept through the grace window. ExpireSessions releases them
            // once the session reports expired.
            session.BeginGracePeriod(nowSeconds, Configuration.ReconnectWindowSeconds);
            // A buffered command is dropped so the car switches to the disconnected policy instead
            // of running it.
            _hasPendingInput[session.Slot] = false;
            Log.Info("player_disconnected",
                     ("player_id", playerId),
                     ("slot", session.Slot),
                     ("reconnect_deadline", session.ReconnectDeadlineSeconds));
        }

        /// <summary>
        /// Buffers input ahead of time — it is applied at a FUTURE system
        /// tick, not the one in flight when it arrives.
        /// </summary>
        /// <returns>`false` for an unknown player, a stale tick or a closed session.</returns>
        public bool SubmitInput(string playerId, Tick tick, in CarInput input, double nowSeconds)
        {
            _nowSeconds = nowSeconds;
            if (!_sessionsByPlayer.TryGetValue(playerId, out PlayerSession session))
            {
                return false;
            }
            // Input is taken only in Countdown or Running. Lobby input is refused, not queued.
            if (session.State == ConnectionState.Closed || !Lifecycle.IsSimulating)
            {
                return false;
            }

            // Touched even when the tick is then rejected as stale.
            session.Touch(nowSeconds);
            // A last tick of zero means nothing has arrived since seating or release, so any first
            // tick is accepted. After that, ticks must be strictly newer.
            int slot = session.Slot;

            // Ticks must strictly advance: a late packet for a tick already
            // applied would otherwise replay over everything since.
            if (!tick.IsAfter(_lastReceivedInput[slot]) && _lastReceivedInput[slot].Value != 0u)
            {
                Log.Debug("input_stale",
                          ("player_id", playerId),
                          ("tick", tick.Value));
                return false;
            }

            // Only one command is buffered per slot. A newer one arriving before the next step
            // replaces the older.
            _pendingInputs[slot] = new PendingInput(tick, input);
            _hasPendingInput[slot] = true;
            _lastReceivedInput[slot] = tick;
            return true;
        }

        /// <summary>
        /// Pumps the clock and runs every due system tick. Input is applied
        /// once per tick at the top of the tick, then the cars are stepped
        /// in slot order — deterministic for a fixed input stream.
        /// </summary>
        /// <returns>How many system ticks ran.</returns>
        public int Advance(double elapsedSeconds, double nowSeconds)
        {
            _nowSeconds = nowSeconds;
            // Expiry runs before the room pass, so a seat freed in this call already counts as
            // gone for host, bot and timeout decisions.
            ExpireSessions(nowSeconds);
            AdvanceRoom(nowSeconds);

            // The clock is pumped even outside simulation; those steps are discarded, not run.
            int steps = Clock.Pump(elapsedSeconds);
            if (!Lifecycle.IsSimulating)
            {
                return 0;
            }

            // Paint only while running; the cars are held on the grid
            // during the countdown. Per pass, every step reads the same flag.
            Simulation.IsPainting = Lifecycle.State == MatchState.Running;
            Simulation.CarsHeldOnGrid = Lifecycle.State == MatchState.Countdown;

            for (int step = 0; step < steps; step++)
            {
                ApplyPendingInputs();
                ApplyDisconnectedPolicies(nowSeconds);
                ApplyBotInputs();
                Simulation.Step();
                SimulatedTicks++;
            }

            // Checked once per Advance, after all steps. A divergence fails the match and skips
            // the finish check.
            if (!Simulation.IsFinite())
            {
                Log.Error("simulation_diverged",
                          ("server_tick", Simulation.CurrentTick.Value));
                Lifecycle.Fail(MatchState.Crashed);
                return steps;
            }

            // Duration is measured on the wall time passed in, not on SimulatedTicks, so dropped
            // steps still count toward the end.
            if (Lifecycle.State == MatchState.Running &&
                ElapsedMatchSeconds >= Configuration.MatchDurationSeconds)
            {
                Finish();
            }

            return steps;
        }

        /// <summary>
        /// Applies each connected seat's pending human command once.
        /// </summary>
        private void ApplyPendingInputs()
        {
            for (int slot = 0; slot < _sessionsBySlot.Length; slot++)
            {
                PlayerSession session = _sessionsBySlot[slot];
                // Grace-period and closed sessions are skipped here even with input pending.
                if (session == null || session.State != ConnectionState.Connected ||
                    !_hasPendingInput[slot])
                {
                    continue;
                }

                // The buffered tick is not compared with the simulation's tick; whatever is
                // pending is applied at the next step.
                PendingInput pending = _pendingInputs[slot];
                _hasPendingInput[slot] = false;
                _lastInput[slot] = pending.Input;
                Simulation.SetInput(slot, pending.Input);
                session.RecordProcessedInput(pending.Tick);
            }
        }

        /// <summary>
        /// Bots set their car's input once per tick, like humans.
        /// </summary>
        private void ApplyBotInputs()
        {
            for (int slot = 0; slot < _bots.Length; slot++)
            {
                BotSeat bot = _bots[slot];
                // A bot whose car is not in the simulation is skipped.
                if (bot == null || !Simulation.IsOccupied(slot))
                {
                    continue;
                }

                CarInput input = bot.Drive(Simulation.GetState(slot),
                                           Simulation.GroundProbe,
                                           Simulation.GetTelemetry(slot),
                                           bot.NeuralCar);
                _lastInput[slot] = input;
                Simulation.SetInput(slot, input);
            }
        }

        /// <summary>
        /// A car whose driver is in the reconnect grace period runs the
        /// session's disconnected input, derived from its last command.
        /// </summary>
        private void ApplyDisconnectedPolicies(double nowSeconds)
        {
            for (int slot = 0; slot < _sessionsBySlot.Length; slot++)
            {
                PlayerSession session = _sessionsBySlot[slot];
                if (session == null || session.State != ConnectionState.DisconnectedGracePeriod)
                {
                    continue;
                }

                // Derived from the last command the seat ran. nowSeconds is the Advance time, the
                // same for every step of one pass.
                CarInput replacement = session.DisconnectedInput(_lastInput[slot], nowSeconds);
                Simulation.SetInput(slot, replacement);
            }
        }

        private void ExpireSessions(double nowSeconds)
        {
            for (int slot = 0; slot < _sessionsBySlot.Length; slot++)
            {
                PlayerSession session = _sessionsBySlot[slot];
                if (session != null && session.HasExpired(nowSeconds))
                {
                    // ReleaseSeat only nulls this slot, so the rest of the scan is unaffected.
                    ReleaseSeat(session, "reconnect_window_expired");
                }
            }
        }

        private void ReleaseSeat(PlayerSession session, string reason)
        {
            int slot = session.Slot;
            // Closed before anything is freed. The session stays in _sessionsByPlayer unless the
            // caller removes it, as YieldOneBot does.
            session.Close();
            Teams.Release(slot);
            Simulation.Despawn(slot);
            Paint.Unregister(slot);
            // Every per-slot buffer is reset, so the slot's next occupant starts from neutral
            // input with no tick history.
            _sessionsBySlot[slot] = null;
            _bots[slot] = null;
            _hasPendingInput[slot] = false;
            _lastReceivedInput[slot] = Tick.Zero;
            _lastInput[slot] = CarInput.Neutral;
            // Destroys a built car clone. The shared default car is never stored per slot, so it
            // is never destroyed here.
            DiscardVehicle(slot);
            Log.Info("slot_released",
                     ("player_id", session.PlayerId),
                     ("slot", slot),
                     ("was_bot", session.IsBot),
                     ("reason", reason));
        }

        /// <summary>
        /// The add-a-bot button. Seated humans only, and only while the
        /// match is still taking entries.
        /// </summary>
        public BotRefusal RequestBot(string playerId, double nowSeconds)
        {
            _nowSeconds = nowSeconds;
            // Bots cannot add bots; the caller must be a seated human with an open session.
            if (string.IsNullOrEmpty(playerId) ||
                !_sessionsByPlayer.TryGetValue(playerId, out PlayerSession session) ||
                session.State == ConnectionState.Closed ||
                session.IsBot)
            {
                return BotRefusal.NotSeated;
            }
            if (Lifecycle.State != MatchState.AcceptingPlayers)
            {
                Log.Warning("bot_refused",
                            ("player_id", playerId),
                            ("reason", "wrong_phase"),
                            ("state", Lifecycle.State));
                return BotRefusal.WrongPhase;
            }
            // AddBot re-checks the phase, so a null here means no free team slot.
            if (AddBot(nowSeconds) == null)
            {
                Log.Warning("bot_refused",
                            ("player_id", playerId),
                            ("reason", "room_full"),
                            ("seated", SeatedPlayers),
                            ("seats", Capacity));
                return BotRefusal.RoomFull;
            }
            return BotRefusal.Granted;
        }

        /// <summary>
        /// Seats a bot in the first free slot — or null while the room cannot
        /// take one. Bots are registered and spawned at a team start like
        /// humans. The acceptance window stays open for the humans that follow.
        /// </summary>
        public PlayerSession AddBot(double nowSeconds)
        {
            _nowSeconds = nowSeconds;
            if (Lifecycle.State != MatchState.AcceptingPlayers)
            {
                return null;
            }
            // The team table is the only seat limit; unlike Join, no bot is yielded to make room.
            if (!Teams.TryAssign(out int slot, out TeamId team))
            {
                return null;
            }

            // The id is derived from the slot, so it is unique among seated bots.
            string botId = BotSeat.IdOf(slot);
            var session = new PlayerSession(botId, slot, team, nowSeconds, isBot: true);
            session.MarkConnected(nowSeconds);
            _sessionsByPlayer[botId] = session;
            _sessionsBySlot[slot] = session;
            _lastInput[slot] = CarInput.Neutral;
            _hasPendingInput[slot] = false;
            _lastReceivedInput[slot] = Tick.Zero;

            // The same position goes both to the bot and to the spawn.
            Vector3 spawnPosition = SpawnPosition(slot, team);
            BotSeat bot = BotSeat.For(slot, _defaultVehicle, Definition,
                                      Track.LayoutId, Simulation.DeltaTime,
                                      spawnPosition);
            // A bot drives its neural car when it has one, else the shared default. Either way the
            // car is not stored in _vehicles.
            VehicleDefinition vehicle = bot.NeuralCar ?? _defaultVehicle;
            Simulation.Spawn(slot, vehicle, spawnPosition, SpawnRotation(slot, team));
            Paint.Register(slot, vehicle,
                           team == TeamId.Red ? CellOwner.Red : CellOwner.Blue);
            _bots[slot] = bot;

            Log.Info("bot_seated",
                     ("player_id", botId),
                     ("slot", slot),
                     ("team_id", team),
                     ("track", Definition.Id),
                     ("follows_route", _bots[slot].FollowsARoute),
                     ("neural", _bots[slot].IsNeural),
                     ("seated", SeatedPlayers),
                     ("seats", Capacity));
            return session;
        }

        /// <summary>
        /// Dissolves one bot's seat, highest slot first; returns false when
        /// there is no bot to give up.
        /// </summary>
        private bool YieldOneBot()
        {
            // Highest slot first, so the lowest-slot bots are the last to go.
            for (int slot = _bots.Length - 1; slot >= 0; slot--)
            {
                PlayerSession session = _sessionsBySlot[slot];
                if (_bots[slot] != null && session != null)
                {
                    // Removed from the player map here, because ReleaseSeat alone would leave the
                    // closed session behind.
                    _sessionsByPlayer.Remove(session.PlayerId);
                    ReleaseSeat(session, "yielded_to_player");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Once the last human leaves, the bots go too rather than racing on.
        /// </summary>
        private void ReleaseBotsWithNobodyHere()
        {
            if (SeatedBots == 0 || SeatedHumans > 0)
            {
                return;
            }
            // Each pass frees one bot; the loop ends when none are left.
            while (YieldOneBot())
            {
            }
            Log.Info("bots_cleared", ("reason", "nobody_here"));
        }

        private void SeatTheWelcomeBot(double nowSeconds)
        {
            // Only when no bot is seated yet, at most one human is, and a seat is free. AddBot's
            // result is not checked.
            if (Configuration.BotsOnEntry <= 0 ||
                SeatedBots > 0 || SeatedHumans > 1 ||
                SeatedPlayers >= Capacity)
            {
                return;
            }
            AddBot(nowSeconds);
        }

        /// <summary>The car a seat rolls with — its own build, or the server's default. Read-only.</summary>
        public VehicleDefinition VehicleFor(int slot) =>
            slot < 0 || slot >= _vehicles.Length ? _defaultVehicle : _vehicles[slot] ?? _defaultVehicle;

        /// <summary>
        /// The car a player BUILT: the payload's own archetype, then its tuning
        /// on top. A refused build costs them the design, never the seat — they
        /// get the factory car.
        ///
        /// The clone is made here and held until the seat it was built for is
        /// released: a rebuild discards the old one first.
        /// </summary>
        private VehicleDefinition BuildVehicle(int slot, in CarSetupPayload setup)
        {
            // Any earlier build for this slot is destroyed first, so a slot never holds two
            // clones.
            DiscardVehicle(slot);

            VehicleDefinition archetype = setup.CreateArchetype();
            if (setup.HasCar && archetype == null)
            {
                Log.Warning("car_unknown",
                            ("slot", slot), ("car_id", setup.CarId));
            }
            // A FACTORY car with no archetype: nothing was asked, nothing
            // unasked is handed over.
            if (archetype == null && setup.IsFactory)
            {
                // The shared default asset is returned uncloned and not stored, so DiscardVehicle
                // never destroys it.
                return _defaultVehicle;
            }

            VehicleDefinition vehicle = archetype ?? _defaultVehicle;
            // the archetype's own runtime clone, or one off the server's
            // asset — the gear ratios of the latter must not be shared
            var catalogClone = archetype ?? UnityEngine.Object.Instantiate(_defaultVehicle);
            catalogClone.name = vehicle.name;
            if (archetype == null && _defaultVehicle.GearRatios != null)
            {
                catalogClone.GearRatios = (float[])_defaultVehicle.GearRatios.Clone();
            }

            setup.ApplyTo(catalogClone);
            // A null result means the build is accepted.
            string refusal = catalogClone.Validate();
            if (refusal != null)
            {
                // numbers that fail validation — refused, not raced broken.
                Log.Warning("car_setup_refused",
                            ("slot", slot), ("reason", refusal));
                // The refused clone is destroyed and the slot keeps no vehicle, so VehicleFor
                // falls back to the default.
                Discard(catalogClone);
                return _defaultVehicle;
            }
            _vehicles[slot] = catalogClone;
            return catalogClone;
        }

        private void DiscardVehicle(int slot)
        {
            if (slot < 0 || slot >= _vehicles.Length)
            {
                return;
            }
            Discard(_vehicles[slot]);
            _vehicles[slot] = null;
        }

        private static void Discard(VehicleDefinition vehicle)
        {
            if (vehicle == null)
            {
                return;
            }
            // Destroy is deferred and meant for play mode; outside play mode DestroyImmediate is
            // needed.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(vehicle);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(vehicle);
            }
        }

        /// <summary>
        /// Lane offset for the slot within its team. Teams spawn on opposite
        /// sides of the arena, four lanes each, two metres apart.
        ///
        /// ON A TRACK GROUND the start is the grid itself
        /// (`TrackStartingGrid.PlaceOf`).
        /// </summary>
        public Vector3 SpawnPosition(int slot, TeamId team)
        {
            TrackSurfaceMap track = Simulation.Barriers;
            if (track != null)
            {
                // With a track map the arena pads are not used at all.
                TrackStartingGrid.PlaceOf(track, GridPlaceOf(slot, team), out Vector3 position, out Quaternion _);
                return position;
            }

            Vector3 basePosition = BasePosition(team);
            // A negative index, meaning a slot on no team, is placed as the team's first car.
            int index = Math.Max(0, Teams.IndexWithinTeam(slot));
            int lane = index % SpawnLanes;
            int row = index / SpawnLanes;

            // With 4 lanes 2 m apart, lanes 0–3 sit at −3, −1, +1 and +3 m. Index 5 is lane 1, row
            // 1: −1 m sideways and 5.5 m one row further in.
            float lateral = (lane - (SpawnLanes - 1) / 2f) * SpawnLaneMeters;
            // Rows step toward x = 0 from either pad; Mathf.Sign gives 1 at 0, so a pad at x = 0
            // steps toward −x. Lateral uses the same sign, so the two sides' lane orders mirror
            // each other.
            float into = -Mathf.Sign(basePosition.x);
            return basePosition + new Vector3(into * row * SpawnRowMeters, 0f, into * lateral);
        }

        /// <summary>
        /// Seat order → grid place (`TrackStartingGrid.PlaceOf`): a team's
        /// i-th car takes place 2i, Red on the odd ones.
        /// </summary>
        private int GridPlaceOf(int slot, TeamId team) =>
            Math.Max(0, Teams.IndexWithinTeam(slot)) * 2 + (team == TeamId.Red ? 1 : 0);

        private static ArenaSpawnSide SideOf(TeamId team) =>
            team == TeamId.Red ? ArenaSpawnSide.East : ArenaSpawnSide.West;

        /// <summary>
        /// The pad a team's cars stand on — the arena's own, in world metres.
        /// </summary>
        public Vector3 BasePosition(TeamId team) => ArenaSpawn.PositionOf(SideOf(team));

        /// <summary>The team's spawn heading.</summary>
        public Quaternion SpawnRotation(TeamId team) => ArenaSpawn.RotationOf(SideOf(team));

        /// <summary>
        /// Heading for the slot's place on the grid. Without a track map:
        /// the team heading.
        /// </summary>
        public Quaternion SpawnRotation(int slot, TeamId team)
        {
            TrackSurfaceMap track = Simulation.Barriers;
            if (track == null)
            {
                return SpawnRotation(team);
            }
            TrackStartingGrid.PlaceOf(track, GridPlaceOf(slot, team), out Vector3 _, out Quaternion rotation);
            return rotation;
        }

        private void OnCarContact(CollisionEvent contact)
        {
            // Contacts with an impact speed below 3 are not logged.
            if (contact.ImpactSpeed >= 3f)
            {
                Log.Debug("car_contact",
                          ("slot_a", contact.SlotA),
                          ("slot_b", contact.SlotB),
                          ("impact_speed", contact.ImpactSpeed));
            }
        }

        private void OnCarLeftTheWorld(int slot, Vector3 position)
        {
            Log.Warning("car_left_the_world",
                        ("slot", slot),
                        ("x", position.x),
                        ("y", position.y),
                        ("z", position.z));
        }

        private void OnLifecycleTransitioned(MatchState from, MatchState to)
        {
            Log.Info("match_state",
                     ("from", from),
                     ("to", to),
                     ("server_tick", Simulation.CurrentTick.Value));
        }

        public enum BotRefusal
        {
            Granted,
            NotSeated,
            WrongPhase,
            RoomFull,
        }

        /// <summary>Why a start request was refused.</summary>
        public enum StartRefusal
        {
            Granted,
            NotTheHost,
            NotEnoughPlayers,
            WrongPhase,
            NotEveryoneReady,
        }

        public enum TeamRefusal
        {
            Granted,
            /// UNSEATED OR UNKNOWN — spectators choose no colours.
            NotSeated,
            /// Colours are pickable only while the room is open.
            WrongPhase,
            /// That team is at `TeamSize`.
            TeamFull,
            AlreadyOnTeam,
        }

        /// <summary>
        /// In this class these are used only by the arena fallback in SpawnPosition; track grids
        /// ignore them.
        /// </summary>
        public const float SpawnLaneMeters = 2f;
        public const int SpawnLanes = 4;
        public const float SpawnRowMeters = 5.5f;
        /// <summary>
        /// The tick is kept so the session can record which command was processed.
        /// </summary>
        private readonly struct PendingInput
        {
            public PendingInput(Tick tick, in CarInput input)
            {
                Tick = tick;
                Input = input;
            }

            public Tick Tick { get; }
            public CarInput Input { get; }
        }
    }
}
