/*
 * Builds a full-screen Unity UI menu at runtime and moves the player between its pages through one
 * Show method, which sets every screen's visibility from the current Page. The screen objects
 * raise events that Build wires either to navigation or to calls on a MultiplayerSession. The
 * session's own events (status, join, room state, readiness, match end, track settlement) come
 * back in through Subscribe and move the menu between pages. Training skips the network: the track
 * picker raises the training and track UnityEvents, and the HUD and pause overlay read a local car
 * source instead. EnsureBuilt must run before Show or any handler, because every screen field is
 * null until Build.
 */
using MimeLin.Client.Session;
using MimeLin.Core;
using MimeLin.Networking.Protocol;
using MimeLin.Networking.Transport;
using MimeLin.Simulation;
using MimeLin.UI;
using MimeLin.Vehicle.Unity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// The game's face: a full-screen menu shell wired to the live session.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Canvas))]
    [RequireComponent(typeof(CanvasScaler))]
    [RequireComponent(typeof(GraphicRaycaster))]
    public sealed class MenuShell : MonoBehaviour
    {
        /// <summary>
        /// Stored as set; the BackgroundArt setter rebuilds the background from it once the
        /// background rect exists.
        /// </summary>
        [SerializeField] private Sprite _backgroundArt;

        //  Training is single-player, so it is the one Play route with no
        //  network at all: this raises the local-drive hooks a training
        //  mode listens for instead.
        [SerializeField] private UnityEvent _trainingBegan = new();
        /// <summary>
        /// Raised only by ExitToHome, and only while _inTraining is set, so it fires once per
        /// training session.
        /// </summary>
        [SerializeField] private UnityEvent _trainingEnded = new();
        /// <summary>
        /// Invoked on every Show call, with true only for the Playing page, so listeners get false
        /// on each non-drive page and not just on transitions.
        /// </summary>
        [SerializeField] private DrivingSurfaceEvent _drivingSurfaceChanged = new();
        /// <summary>
        /// Fed from two places: the training pick passes the picker's id as is, and OnTrackSettled
        /// maps an empty id to "arena".
        /// </summary>
        [SerializeField] private TrackChosenEvent _trackChosen = new();
        /// <summary>
        /// Set when the track picker starts training and cleared by ExitToHome; networked play
        /// never sets it.
        /// </summary>
        private bool _inTraining;
        /// <summary>
        /// True only after a Starting readiness. It gates both the countdown banner in Show and the
        /// local tick in Update.
        /// </summary>
        private bool _countingDown;
        /// <summary>
        /// Seeded from each room snapshot in OnRoomChanged and run down locally in Update between
        /// snapshots.
        /// </summary>
        private float _countdownSeconds;

        public UnityEvent TrainingBegan => _trainingBegan;
        public UnityEvent TrainingEnded => _trainingEnded;

        public DrivingSurfaceEvent DrivingSurfaceChanged => _drivingSurfaceChanged;

        //  True during the drive, paused or not.
        public bool IsPlaying => Current == Page.Playing || Current == Page.Paused;

        /// <summary>
        /// Fires once the player picks a track, before the arena loads. It
        /// carries the track id as a string.
        /// </summary>
        public TrackChosenEvent TrackChosen => _trackChosen;
        /// <summary>
        /// May be null; every call on it below checks first, and training works without it.
        /// </summary>
        [SerializeField] private MultiplayerSession _session;
        private HomeScreen _home;
        private RoomsScreen _rooms;
        private ConnectingScreen _connecting;
        private CountdownScreen _countdown;
        private LobbyScreen _lobby;
        private PauseScreen _pause;
        private TrackScreen _track;
        /// <summary>
        /// True while the picker was opened from Create room. It decides whether a pick hosts a
        /// room or starts training, and where Back goes. Show clears it on any page other than
        /// Track.
        /// </summary>
        private bool _hostingChoice;
        private DriveHud _driveHud;
        /// <summary>
        /// Kept as a MonoBehaviour so it can be serialized; TrainingCar and RefreshDashboard cast
        /// it to ILocalCarSource.
        /// </summary>
        [SerializeField] private MonoBehaviour _trainingCar;
        private GarageScreen _tuning;
        private ControlsScreen _controls;
        /// <summary>
        /// Serialized as a MonoBehaviour for the same reason and read back through the CarStage
        /// cast.
        /// </summary>
        [SerializeField] private MonoBehaviour _carStage;
        private DynoScreen _dyno;

        //  Created on first read.
        private Vehicle.Tuning.ICarTuningStore _tuningStore;
        private Vehicle.Config.VehicleDefinition[] _tuningArchetypes;
        private ResultScreen _result;
        private RectTransform _background;
        private Button _pauseButton;

        /// <summary>
        /// The getter yields null if the component does not implement ICarStage. Build passes the
        /// value current at that moment to the garage screen.
        /// </summary>
        public Core.ICarStage CarStage
        {
            get => _carStage as Core.ICarStage;
            set => _carStage = value as MonoBehaviour;
        }

        /// <summary>
        /// The store the menu tunes against. Shared with training, so a car
        /// built in the garage is the car that drives.
        /// </summary>
        public Vehicle.Tuning.ICarTuningStore TuningStore
        {
            // Created lazily on first read. Build hands the store current at that time to the
            // garage screen.
            get => _tuningStore ?? (_tuningStore = new Vehicle.Tuning.PlayerPrefsCarTuningStore());
            set => _tuningStore = value;
        }

        /// <summary>
        /// The cars tuning starts from — one runtime copy per preset, built
        /// on first read.
        /// </summary>
        public Vehicle.Config.VehicleDefinition[] TuningArchetypes
        {
            get
            {
                // Cached after the first read, so the garage, BuildTunedCar and the dyno all share
                // the same archetype instances.
                if (_tuningArchetypes != null) return _tuningArchetypes;
                // One slot per preset. With no presets the array is empty, and BuildTunedCar then
                // returns null.
                _tuningArchetypes = new Vehicle.Config.VehicleDefinition[Vehicle.Config.VehiclePresets.All.Length];
                for (int i = 0; i < _tuningArchetypes.Length; i++)
                {
                    // Each preset is passed by readonly reference and turned into its own runtime
                    // instance.
                    _tuningArchetypes[i] = Vehicle.Config.VehiclePresets.CreateInstance(
                        in Vehicle.Config.VehiclePresets.All[i]);
                }

                return _tuningArchetypes;
            }
        }

        /// <summary>
        /// The car the next drive runs: the saved build over its archetype,
        /// materialised once when the session starts.
        /// </summary>
        public Vehicle.Config.VehicleDefinition PreparedCar { get; private set; }

        /// <summary>
        /// Builds the car once, at the moment a session starts — a race or
        /// training — and hands it to the multiplayer session.
        /// </summary>
        private void PrepareCarForSession()
        {
            // Destroys the previous session's car so each session gets a freshly materialised one;
            // Destroy means the definition is a Unity object.
            if (PreparedCar != null) Destroy(PreparedCar);

            PreparedCar = BuildTunedCar();
            // The session receives the car only when one was built and a session exists; training
            // reads PreparedCar directly.
            if (PreparedCar != null && _session != null)
                _session.VehicleDefinition = PreparedCar;
        }

        /// <summary>
        /// Turns the garage selection into a playable car: the last-selected
        /// build over its archetype.
        /// </summary>
        public Vehicle.Config.VehicleDefinition BuildTunedCar()
        {
            var all = TuningArchetypes;
            if (all.Length == 0) return null;

            string id = TuningStore.SelectedCarId;
            // Falls back to the first archetype when the saved id matches none, for example when
            // it is null or names a preset no longer present.
            var archetype = all[0];
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Id != id) continue;
                archetype = all[i];
                break;
            }

            // Applies the saved build from the store over the chosen archetype; each call produces
            // a new car.
            return Vehicle.Tuning.CarTuning.Materialise(TuningStore, archetype);
        }

        public Sprite BackgroundArt
        {
            get => _backgroundArt;
            set
            {
                _backgroundArt = value;
                // A no-op before Build, since ApplyBackgroundArt returns while _background is
                // null.
                ApplyBackgroundArt();
            }
        }

        public MultiplayerSession Session
        {
            get => _session;
            set
            {
                // Assigning the same session again does nothing, so its handlers are never added
                // twice. A different session first has the old one's handlers removed.
                if (_session == value) return;
                Unsubscribe();
                _session = value;
                Subscribe();
            }
        }

        /// <summary>
        /// Tells the shell whose car the pause overlay should read when a
        /// training session is open. Training has no
        /// <see cref="MatchPresenter"/>, so the overlay reads this source instead.
        /// </summary>
        public void AttachTrainingCar(MonoBehaviour source)
        {
            // Only stored here. TrainingCar reads it as null when the source does not implement
            // ILocalCarSource.
            _trainingCar = source;
        }

        public ILocalCarSource TrainingCar => _trainingCar as ILocalCarSource;

        public Page Current { get; private set; }
        public RoomsScreen Rooms => _rooms;
        public LobbyScreen Lobby => _lobby;
        public ConnectingScreen Connecting => _connecting;
        public CountdownScreen Countdown => _countdown;
        public HomeScreen Home => _home;
        public PauseScreen Pause => _pause;
        public ResultScreen Result => _result;

        private void Awake()
        {
            // Builds in Awake so the pages exist before any session event can reach them.
            EnsureBuilt();
        }

        /// <summary>Safe to call before the first frame.</summary>
        public void EnsureBuilt()
        {
            // _home doubles as the built flag, so any repeat call returns at once.
            if (_home != null) return;
            Build();
            Show(Page.Home);
            // Removing before adding leaves exactly one set of handlers, even when the Session
            // setter had already subscribed before the build.
            Unsubscribe();
            Subscribe();
            ReportTextHealth();
        }

        private void OnDestroy()
        {
            // Detaches from the session so it stops calling into a destroyed menu.
            Unsubscribe();
        }

        // ---------------- navigation ----------------

        public void Show(Page page)
        {
            // Every screen's visibility is recomputed from the page on each call, so the result
            // depends on the target page alone and not on the previous one.
            Current = page;
            _home.SetVisible(page == Page.Home);
            _rooms.SetVisible(page == Page.Rooms);
            _connecting.SetVisible(page == Page.Connecting);
            //  The banner only shows on a live drive that is counting down.
            _countdown.SetVisible(page == Page.Playing && _countingDown);
            _lobby.SetVisible(page == Page.Lobby);
            _pause.SetVisible(page == Page.Paused);
            _tuning.SetVisible(page == Page.Garage);
            _controls.SetVisible(page == Page.Controls);
            _track.SetVisible(page == Page.Track);

            //  A page that is not the track picker never carries the
            //  hosting flag.
            if (page != Page.Track) _hostingChoice = false;
            // The dyno gets a freshly built tuned car each time its page is shown, separate from
            // PreparedCar.
            if (page == Page.Dyno) _dyno.Open(BuildTunedCar());
            _dyno.SetVisible(page == Page.Dyno);
            if (_driveHud != null) _driveHud.SetVisible(page == Page.Playing);
            _result.SetVisible(page == Page.Result);

            // The key art shows only behind these four pages; the garage, controls, dyno, pause,
            // result and connecting pages draw without it.
            _background.gameObject.SetActive(
                page == Page.Home || page == Page.Rooms || page == Page.Lobby ||
                page == Page.Track);
            // The pause button exists only during an unpaused drive.
            _pauseButton.gameObject.SetActive(page == Page.Playing);
            _drivingSurfaceChanged?.Invoke(page == Page.Playing);

            if (page == Page.Garage) _tuning.Open();
            _driveHud?.SetVisible(page == Page.Playing);

            if (page == Page.Paused)
            {
                // Networked means connected. In a networked session the diagnostics get null
                // definitions and reset is off. In training they read the training car's
                // definition, and reset is offered only if a training car is attached.
                bool networked = _session != null && _session.IsConnected;
                _pause.Describe(networked
                    ? "Sair encerra a partida e devolve a sala."
                    : "Seu treino não está sendo pontuado.");

                _pause.Diagnostics?.SetResistanceDefinition(networked ? null : TrainingCar?.Definition);

                _pause.SetResetAvailable(!networked && TrainingCar != null);

                _pause.Diagnostics?.SetHandlingDefinition(networked ? null : TrainingCar?.Definition);
            }
        }

        /// <summary>
        /// The player left the drive entirely. A networked session is told
        /// to leave, and a training session reports that it ended.
        /// </summary>
        public void ExitToHome()
        {
            // Leaving a connected session and ending training are checked separately, and both run
            // when both apply.
            if (_session != null && _session.IsConnected) _session.Leave();

            if (_inTraining)
            {
                _inTraining = false;
                _trainingEnded?.Invoke();
            }

            Show(Page.Home);
        }

        private void Subscribe()
        {
            // With no session nothing is subscribed, and the menu still serves training and the
            // garage.
            if (_session == null) return;
            _session.StatusChanged += OnStatus;
            _session.Joined += OnJoined;
            _session.Ended += ApplySessionEnded;
            _session.BusyChanged += OnBusyChanged;
            _session.RoomChanged += OnRoomChanged;
            _session.ReadinessChanged += ApplyReadiness;
            _session.MatchFinished += OnMatchFinished;
            _session.TrackSettled += OnTrackSettled;
        }

        private void Unsubscribe()
        {
            if (_session == null) return;
            _session.StatusChanged -= OnStatus;
            _session.Joined -= OnJoined;
            _session.Ended -= ApplySessionEnded;
            _session.BusyChanged -= OnBusyChanged;
            _session.RoomChanged -= OnRoomChanged;
            _session.ReadinessChanged -= ApplyReadiness;
            _session.MatchFinished -= OnMatchFinished;
            _session.TrackSettled -= OnTrackSettled;
        }

        /// <summary>
        /// The authoritative track pick, passed on as the chosen track.
        /// </summary>
        private void OnTrackSettled(string trackId)
        {
            // Maps an empty or null id to "arena", the reverse of HostOn, which sends "arena" to
            // the session as an empty string.
            _trackChosen?.Invoke(string.IsNullOrEmpty(trackId) ? "arena" : trackId);
        }

        /// <summary>
        /// A finished match: the verdict goes on screen.
        /// </summary>
        private void OnMatchFinished(MatchResultPayload result, int localSlot)
        {
            // Makes sure the result screen exists before it is filled. Clearing _countingDown
            // keeps the banner from coming back.
            EnsureBuilt();
            _countingDown = false;
            _result.Show(result, localSlot);
            Show(Page.Result);
        }

        private void OnStatus(string message)
        {
            // Status goes to whichever of the connecting or lobby pages is showing; every other
            // page, Home and Playing included, writes to the rooms screen.
            if (Current == Page.Connecting) _connecting.SetStatus(message);
            else if (Current == Page.Lobby) _lobby.SetStatus(message);
            else _rooms.SetStatus(message);
        }

        private void OnBusyChanged(bool busy)
        {
            // Disables the room browser while the session reports busy.
            _rooms.SetInteractable(!busy);
        }

        private void OnJoined(MatchConnection connection)
        {
            _connecting.SetStatus("Conectando…");
            _connecting.Describe("Falando com a sala.");
            // A join always shows the connecting page first; readiness updates then move on to the
            // lobby or the drive.
            Show(Page.Connecting);
        }

        private void OnRoomChanged(RoomStatePayload room)
        {
            // The slot is -1 when there is no session or no connection yet.
            _lobby.Apply(room, _session != null && _session.Connection != null
                ? _session.Connection.Slot
                : -1);

            if (room.Phase == RoomPhase.Countdown)
            {
                // Each countdown snapshot resets the local timer, for example 3500 ms gives 3.5 s.
                _countdownSeconds = room.CountdownMilliseconds / 1000f;
                _countdown.Show(_countdownSeconds);
            }
        }

        private void Update()
        {
            // Pushed every frame; without a session the timing text becomes null.
            if (_pause != null && _pause.Diagnostics != null)
                _pause.Diagnostics.NetworkTiming = _session?.DescribeTiming();
            RefreshDashboard();

            // Unscaled time keeps the dyno running even when the game's time scale is zero.
            if (_dyno != null && _dyno.IsVisible)
                _dyno.Tick(Time.unscaledDeltaTime);

            //  Local countdown between room snapshots.
            if (!_countingDown || _countdown == null || !_countdown.IsVisible) return;
            // Clamped at zero: with 0.01 s left and a 0.016 s frame the banner shows 0, not a
            // negative value.
            _countdownSeconds = Mathf.Max(0f, _countdownSeconds - Time.unscaledDeltaTime);
            _countdown.Show(_countdownSeconds);
        }

        /// <summary>
        /// Mirrors the live car onto the driving overlay. A multiplayer
        /// session reads its own presenter, a training session reads the
        /// local source.
        /// </summary>
        public void RefreshDashboard()
        {
            // The HUD updates only on the Playing page; while paused it keeps the last values.
            if (_driveHud == null || Current != Page.Playing) return;

            var presenter = _session?.Presenter;
            // A networked presenter whose driver is driving takes precedence; otherwise the
            // training car is read.
            if (presenter != null && presenter.Driver.IsDriving)
            {
                _driveHud.Show(presenter.Definition, presenter.Driver.Car.State, presenter.Driver.LastThrottle);
                return;
            }

            // Nothing is drawn when there is no local source, it is not driving, or it has no
            // definition yet.
            if (!(_trainingCar is ILocalCarSource car) || !car.IsDriving) return;
            if (car.Definition == null) return;
            _driveHud.Show(car.Definition, car.State, car.Throttle);
        }

        public void ApplyReadiness(MultiplayerSession.MatchReadiness readiness)
        {
            //  The pause overlay owns the screen until the player leaves.
            if (Current == Page.Paused) return;
            // Readiness is ignored outside match pages, so a late update cannot pull the player
            // off Home, the garage or the track picker.
            if (!InMatch) return;

            switch (readiness)
            {
                case MultiplayerSession.MatchReadiness.WaitingForPlayers:
                    _countingDown = false;
                    Show(Page.Lobby);
                    break;
                // Starting shows the drive with the countdown banner; Ready shows it without.
                case MultiplayerSession.MatchReadiness.Starting:
                    _countingDown = true;
                    Show(Page.Playing);
                    break;
                case MultiplayerSession.MatchReadiness.Ready:
                    _countingDown = false;
                    Show(Page.Playing);
                    break;
                // Idle only stops the countdown and leaves the page alone.
                case MultiplayerSession.MatchReadiness.Idle:
                    _countingDown = false;
                    break;
                // Any other state shows the connecting page with its headline and description. A
                // drive already in progress stays on screen instead.
                default:
                    _countingDown = false;
                    if (Current == Page.Playing) return;
                    _connecting.SetStatus(Headline(readiness));
                    _connecting.Describe(Explain(readiness));
                    Show(Page.Connecting);
                    break;
            }
        }

        /// <summary>
        /// Paused counts through IsPlaying, though ApplyReadiness has already returned on that
        /// page.
        /// </summary>
        private bool InMatch => Current == Page.Connecting ||
            Current == Page.Lobby || IsPlaying;

        /// <summary>
        /// Starting gets its own headline; every other state reads as preparing.
        /// </summary>
        private static string Headline(MultiplayerSession.MatchReadiness readiness)
        {
            switch (readiness)
            {
                case MultiplayerSession.MatchReadiness.Starting: return "Começando…";
                default: return "Preparando…";
            }
        }

        /// <summary>
        /// States with no entry get an empty description.
        /// </summary>
        private static string Explain(MultiplayerSession.MatchReadiness readiness)
        {
            switch (readiness)
            {
                case MultiplayerSession.MatchReadiness.Connecting: return "Criando a sala no servidor.";
                case MultiplayerSession.MatchReadiness.JoiningRoom: return "Entrando na sala.";
                case MultiplayerSession.MatchReadiness.Starting: return "A partida vai começar.";
                case MultiplayerSession.MatchReadiness.LoadingArena: return "Carregando a arena.";
                case MultiplayerSession.MatchReadiness.Synchronising: return "Sincronizando o seu carro.";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// The network let go mid-race. Without this the menu would keep
        /// showing an arena that will never tick again.
        /// </summary>
        public void ApplySessionEnded()
        {
            //  A match that ended properly has already put the verdict on
            //  screen.
            if (Current == Page.Result) return;

            // Only match pages fall back to the room browser; menu pages such as Home or the
            // garage are left as they are.
            if (IsPlaying || Current == Page.Lobby || Current == Page.Connecting)
                Show(Page.Rooms);
        }

        // ---------------- actions ----------------

        private async void RefreshRooms()
        {
            // Without a session the browser only shows a status and no request is made.
            if (_session == null)
            {
                _rooms.SetStatus("Sem conexão com o diretório.");
                return;
            }

            var listings = await _session.ListRoomsAsync();
            _rooms.Show(listings);
        }

        /// <summary>
        /// Opens the picker for a room the player runs themselves.
        /// </summary>
        private void CreateRoom()
        {
            // Set before Show(Page.Track), which keeps the flag because the target page is Track.
            _hostingChoice = true;
            _track.Describe("Escolha a pista da sala");
            Show(Page.Track);
        }

        /// <summary>Creates the room on the track the picker returned.</summary>
        private async void HostOn(string trackId)
        {
            if (_session == null) return;
            // "arena" is sent as an empty id and the layout is always cleared.
            _session.HostTrackId = trackId == "arena" ? string.Empty : trackId;
            _session.HostLayoutId = string.Empty;

            // Looked up only for the display name on the connecting page.
            int index = TrackCatalog.IndexOf(trackId);
            var track = TrackCatalog.At(index);

            _connecting.SetStatus("Criando a sala…");
            _connecting.Describe("Preparando " + track.DisplayName + ".");
            Show(Page.Connecting);

            // On failure the player stays on the connecting page with a hint; its Cancel button
            // leads to LeaveRoom.
            bool started = await _session.CreateRoomAsync();
            if (!started)
            {
                _connecting.Describe("Cancele para voltar e tentar de novo.");
            }
        }

        private async void JoinRoom(string code)
        {
            if (_session == null) return;
            await _session.JoinAsync(code);
        }

        private void ChooseTeam(byte team)
        {
            _session?.ChooseTeam(team);
        }

        private void AddBot()
        {
            _session?.AddBot();
        }

        private void RequestStart()
        {
            _session?.RequestStart();
        }

        private void LeaveRoom()
        {
            // With a session the page is not changed here; without one the player goes straight
            // back to the room browser.
            if (_session != null)
                _session.Leave();
            else
                Show(Page.Rooms);
        }

        // ---------------- construction ----------------

        private void Build()
        {
            // Require reuses the components the attributes guarantee and adds one only if it is
            // missing.
            var canvas = Require<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sort order 100 draws this overlay above overlay canvases with a lower order.
            canvas.sortingOrder = 100;

            var scaler = Require<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Matching fully on height scales by screen height against 900, so a 1080-pixel-tall
            // screen gets a factor of 1.2.
            scaler.referenceResolution = new Vector2(1600f, 900f);
            scaler.matchWidthOrHeight = 1f;

            Require<GraphicRaycaster>();

            // Created first and outside the safe area, so it fills the whole screen and draws
            // beneath every page.
            _background = MenuWidgets.Fill(transform, "Background", typeof(RectTransform));
            ApplyBackgroundArt();

            //  The pages sit inside a rect that tracks the display's safe
            //  area.
            var safe = MenuWidgets.Fill(transform, "SafeArea", typeof(RectTransform));
            safe.gameObject.AddComponent<SafeAreaFitter>();

            // Screens are siblings under the safe area; ones created later draw on top.
            _home = new HomeScreen(safe);
            _home.MultiplayerChosen += () => Show(Page.Rooms);
            _home.TuningChosen += () => Show(Page.Garage);
            _home.ControlsChosen += () => Show(Page.Controls);
            // Training goes through the track picker with the hosting flag off, since Show cleared
            // it on the way to Home.
            _home.TrainingChosen += () =>
            {
                _track.Describe("Escolha a pista do treino");
                Show(Page.Track);
            };

            _track = new TrackScreen(safe);
            // Back returns to the room browser when hosting and to Home when training.
            _track.BackRequested += () => Show(_hostingChoice ? Page.Rooms : Page.Home);
            // For training the order is: track event, flag, car build, TrainingBegan, then the
            // drive page, so TrainingBegan listeners can already read PreparedCar.
            _track.TrackChosen += track =>
            {
                if (_hostingChoice)
                {
                    HostOn(track);
                    return;
                }

                _trackChosen?.Invoke(track);
                _inTraining = true;
                PrepareCarForSession();
                _trainingBegan?.Invoke();
                Show(Page.Playing);
            };

            // The browser is built with a count of 6, passed as given.
            _rooms = new RoomsScreen(safe, 6);
            _rooms.RefreshRequested += RefreshRooms;
            _rooms.CreateRequested += CreateRoom;
            _rooms.JoinRequested += JoinRoom;
            // Create and Join each have two handlers that run in subscription order, so the car is
            // prepared right after the room action starts; Create builds it before a track is even
            // picked.
            _rooms.CreateRequested += PrepareCarForSession;
            _rooms.JoinRequested += _ => PrepareCarForSession();
            _rooms.BackRequested += () => Show(Page.Home);

            _connecting = new ConnectingScreen(safe);
            // Cancel runs the same leave path as the lobby.
            _connecting.CancelRequested += LeaveRoom;

            _countdown = new CountdownScreen(safe);

            _lobby = new LobbyScreen(safe);
            _lobby.TeamChosen += ChooseTeam;
            _lobby.BotRequested += AddBot;
            _lobby.StartRequested += RequestStart;
            _lobby.LeaveRequested += LeaveRoom;

            _pause = new PauseScreen(safe);
            _pause.ResumeRequested += () => Show(Page.Playing);
            _pause.LeaveRequested += ExitToHome;
            // Reset respawns the training car and goes straight back to the drive.
            _pause.ResetRequested += () =>
            {
                TrainingCar?.RespawnCar();
                Show(Page.Playing);
            };

            // The garage is built from the store, archetypes and stage current at this point.
            _tuning = new GarageScreen(safe, TuningStore, TuningArchetypes, CarStage);
            _tuning.BackRequested += () => Show(Page.Home);

            _controls = new ControlsScreen(safe);
            _controls.BackRequested += () => Show(Page.Home);

            _dyno = new DynoScreen(safe);
            // The dyno is reached only from the garage and returns there.
            _dyno.BackRequested += () => Show(Page.Garage);
            _tuning.DynoRequested += () => Show(Page.Dyno);

            _result = new ResultScreen(safe);
            // Leaving the result page goes through ExitToHome, which also ends a training session
            // if one is open.
            _result.LeaveRequested += ExitToHome;

            // The pause button and HUD are created last, so they draw above every page.
            _pauseButton = BuildPauseButton(safe);

            _driveHud = new DriveHud(safe);
        }

        /// <summary>
        /// Builds a 96 by 96 square anchored and pivoted at the safe area's top-right corner.
        /// </summary>
        private Button BuildPauseButton(Transform parent)
        {
            var go = new GameObject("PauseButton", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(96f, 96f);

            var image = go.GetComponent<Image>();
            image.color = HudTheme.Surface;

            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            // Pressing it only switches to the Paused page; the pause screen's own handlers resume
            // or leave.
            button.onClick.AddListener(() => Show(Page.Paused));

            //  The pause symbol is drawn as text: two bars.
            var glyph = MenuWidgets.Label(go.transform, "Glyph", "II", 26,
                HudTheme.TextPrimary, TextAnchor.MiddleCenter);
            // Stretches the glyph over the whole button so the bars sit centred.
            var glyphRect = (RectTransform)glyph.transform;
            glyphRect.anchorMin = Vector2.zero;
            glyphRect.anchorMax = Vector2.one;
            glyphRect.offsetMin = Vector2.zero;
            glyphRect.offsetMax = Vector2.zero;

            return button;
        }

        /// <summary>
        /// Logs when the UI font cannot draw, or when a label was left blank.
        /// </summary>
        private void ReportTextHealth()
        {
            // When the font cannot draw, the per-label check is skipped, since every label would
            // fail it.
            if (!HudTheme.CanDrawText)
            {
                Debug.LogError("[MimeLin] UI font cannot draw: every label will be blank.");
                return;
            }

            // Includes inactive children. Only objects whose name ends in "Label" and whose text
            // is empty are reported.
            foreach (var text in GetComponentsInChildren<Text>(true))
            {
                if (text.name.EndsWith("Label", System.StringComparison.Ordinal) &&
                    string.IsNullOrEmpty(text.text))
                {
                    Debug.LogError($"[MimeLin] {text.name} is a blank control.");
                }
            }
        }

        /// <summary>
        /// Returns the existing component if there is one, otherwise adds it.
        /// </summary>
        private T Require<T>() where T : Component
        {
            var existing = GetComponent<T>();
            return existing != null ? existing : gameObject.AddComponent<T>();
        }

        /// <summary>
        /// Rebuilds the background: the key art with a scrim over it.
        /// </summary>
        private void ApplyBackgroundArt()
        {
            // Before Build there is no background, so a setter call made that early only stores
            // the sprite.
            if (_background == null) return;

            // Runs backwards so removals do not shift the indices still to visit. DestroyImmediate
            // removes old children before the new ones are added.
            for (int i = _background.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(_background.GetChild(i).gameObject);

            // Key art first, then the scrim, so the scrim draws over the art.
            MenuWidgets.CoverImage(_background, "KeyArt", _backgroundArt);
            MenuWidgets.Scrim(_background, "Scrim", HudTheme.MenuScrim);
        }

        /// <summary>
        /// Unity will not serialize a generic UnityEvent directly. A named
        /// subclass with the parameter baked in is the standard workaround.
        /// </summary>
        [System.Serializable]
        public sealed class TrackChosenEvent : UnityEvent<string>
        {
        }

        /// <summary>
        /// Carries true only while the Playing page is shown.
        /// </summary>
        [System.Serializable]
        public sealed class DrivingSurfaceEvent : UnityEvent<bool>
        {
        }

        /// <summary>
        /// Show maps each value to one screen; Playing and Paused together count as the drive.
        /// </summary>
        public enum Page
        {
            Home,
            Rooms,
            Connecting,
            Lobby,
            Playing,
            Paused,
            Garage,
            Controls,
            Track,
            Dyno,
            Result,
        }
    }
}
