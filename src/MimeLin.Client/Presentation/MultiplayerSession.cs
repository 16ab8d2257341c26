using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MimeLin.Audio;
using MimeLin.Client.Session;
using MimeLin.Core;
using MimeLin.Networking.Interpolation;
using MimeLin.Networking.Protocol;
using MimeLin.Networking.Transport;
using MimeLin.Shared;
using MimeLin.Simulation;
using MimeLin.Simulation.Paint;
using MimeLin.Client.Identity;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Client.Presentation
{
    /// <summary>Owns the lobby, the match connection, and the presenter that shows it.</summary>
    [DisallowMultipleComponent]
    public sealed class MultiplayerSession : MonoBehaviour
    {
        DirectoryClient _directory;
        TemporaryIdentityProvider _identityProvider;
        TemporaryPlayerIdentity _identity;
        MatchConnection _connection;
        MatchPresenter _presenter;

        /// <summary>
        /// Listing and admitting have separate guards. A room listing may run while a create or
        /// join is pending; IsBusy reports either.
        /// </summary>
        bool _listing;
        bool _admitting;
        /// <summary>
        /// Accumulated from Awake onward and never reset, so every connection shares one monotonic
        /// clock. Connect and Pump both take it.
        /// </summary>
        double _elapsedSeconds;
        
        /// <summary>
        /// Unity does not serialize interface fields, so the component is stored. A component that
        /// does not implement the interface reads back as null, and the setter stores null for any
        /// implementation that is not a MonoBehaviour.
        /// </summary>
        [SerializeField] MonoBehaviour _inputSource;
        /// <summary>The source of local car input.</summary>
        public ICarInputSource InputSource { get => _inputSource as ICarInputSource; set => _inputSource = value as MonoBehaviour; }
        [SerializeField] MonoBehaviour _carViews;
        /// <summary>Creates remote cars.</summary>
        public ICarViewFactory CarViews { get => _carViews as ICarViewFactory; set => _carViews = value as MonoBehaviour; }
        [SerializeField] MonoBehaviour _paintView;
        /// <summary>The surface shared paint is applied to.</summary>
        public IArenaPaintView PaintView { get => _paintView as IArenaPaintView; set => _paintView = value as MonoBehaviour; }
        [SerializeField] MonoBehaviour _scoreView;
        /// <summary>Shows the score, area, and clock during a networked match.</summary>
        public IMatchScoreView ScoreView { get => _scoreView as IMatchScoreView; set => _scoreView = value as MonoBehaviour; }
        [SerializeField] MonoBehaviour _qualityView;
        /// <summary>Shows latency and connection quality during a networked match.</summary>
        public IConnectionQualityView QualityView { get => _qualityView as IConnectionQualityView; set => _qualityView = value as MonoBehaviour; }
        [SerializeField] VehicleDefinition _vehicleDefinition;
        /// <summary>Definition used for every car.</summary>
        public VehicleDefinition VehicleDefinition { get => _vehicleDefinition; set => _vehicleDefinition = value; }

        [SerializeField] NetworkDebugOverlay _overlay;
        /// <summary>Optional probe into the running connection.</summary>
        public NetworkDebugOverlay Overlay { get => _overlay; set => _overlay = value; }
        /// <summary>
        /// Created on first read and cached. Assigning null makes the next read build a fresh flat
        /// floor.
        /// </summary>
        IGroundProbe _groundProbe;
        /// <summary>
        /// Ground the match presenter starts with; a flat floor unless one is assigned.
        /// </summary>
        public IGroundProbe GroundProbe { get => _groundProbe ?? (_groundProbe = new FlatGroundProbe(0f, ArenaDimensions.GroundHalfExtentMeters, true)); set => _groundProbe = value; }
        /// <summary>Track to host from, when the host action is used.</summary>
        public string HostTrackId { get; set; } = string.Empty;
        /// <summary>Layout to host from; empty keeps the track's first layout.</summary>
        public string HostLayoutId { get; set; } = string.Empty;
        /// <summary>Presenter driving the current match, or <c>null</c>.</summary>
        public MatchPresenter Presenter => _presenter;

        /// <summary>
        /// Reused across calls so the overlay does not build a new builder each frame. It must be
        /// cleared before each use.
        /// </summary>
        readonly StringBuilder _timing = new StringBuilder(220);

        /// <summary>Connection for the current match, or <c>null</c>.</summary>
        public MatchConnection Connection => _connection;

        /// <summary>Whether a match is connected.</summary>
        public bool IsConnected => _connection != null && _connection.IsConnected;

        /// <summary>
        /// Cell area that counts toward winning when the territory reports no claimable area.
        /// </summary>
        const float ScoringAreaSquareMetres = 25_600f;

        /// <summary>Whether requests are running.</summary>
        public bool IsBusy => _listing || _admitting;

        /// <summary>How far the match has got this connection, as of the last frame.</summary>
        public MatchReadiness Readiness { get; private set; }

        /// <summary>Raised whenever <see cref="Readiness"/> changes.</summary>
        public event Action<MatchReadiness> ReadinessChanged;

        /// <summary>Status message for the UI.</summary>
        public event Action<string> StatusChanged;

        /// <summary>Raised once a connection exists.</summary>
        public event Action<MatchConnection> Joined;

        /// <summary>Raised when there is no match to show.</summary>
        public event Action Ended;

        /// <summary>Raised when busy state changes.</summary>
        public event Action<bool> BusyChanged;

        /// <summary>Raised when the room state changes.</summary>
        public event Action<RoomStatePayload> RoomChanged;

        /// <summary>Raised when the server announces the finished match.</summary>
        public event Action<MatchResultPayload, int> MatchFinished;

        /// <summary>Seat this client holds, or <c>-1</c>.</summary>
        public int LocalSlot => _connection?.Slot ?? -1;

        /// <summary>Raised with the track id once the room's track is settled.</summary>
        public event Action<string> TrackSettled;

        void Awake()
        {
            _identityProvider = new TemporaryIdentityProvider(new PlayerPrefsTemporaryIdentityStore(), new CryptoIdentitySecretSource(), () => DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 14400);
            // Fetched once; every create and join request sends this identity.
            _identity = _identityProvider.GetOrCreate();
            _directory = new DirectoryClient(DirectoryClient.DefaultBaseUrl, null);
        }

        void Update()
        {
            // Advances even with no connection, so the next match connects at the current clock
            // value.
            _elapsedSeconds += Time.unscaledDeltaTime;
            if (_connection == null)
            {
                return;
            }

            // Unscaled, so the pause menu cannot freeze the connection.
            _connection.Pump(_elapsedSeconds, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // After the connection pump, so the presenter sees this frame's messages.
            _presenter?.Pump(_elapsedSeconds, Time.unscaledDeltaTime);

            // Paint arrives a frame behind the tick it belongs to, so the dirty bytes are
            // collected here rather than in the message handler and uploaded once.
            _presenter?.FlushPaint();
            PublishScore();
            PublishQuality();

            // After the views are updated, so listeners to ReadinessChanged see the same frame's
            // score and ping.
            UpdateReadiness();

            // Read the reason before tearing down, because teardown disposes the connection and
            // sets it to null. Ended is raised last, so its handlers already see no connection.
            if (_connection.State == MatchConnectionState.Disconnected)
            {
                Report($"Desconectado: {_connection.LastDisconnectReason}");
                TeardownConnection();
                Ended?.Invoke();
            }
        }

        /// <summary>
        /// Publishes the transition between connection states, if it moved.
        /// </summary>
        /// <remarks>
        /// Polled rather than raised along each transition: a disconnect tears the
        /// connection down and clears the presenter in the same frame, so several
        /// steps can land between two checks. Comparing against the last published
        /// value is what keeps the consumer to one call per change.
        /// </remarks>
        void UpdateReadiness()
        {
            MatchReadiness next = Evaluate();
            if (next == Readiness)
            {
                return;
            }

            Readiness = next;
            ReadinessChanged?.Invoke(next);
        }

        /// <summary>Whether play can safely begin.</summary>
        public bool IsPrepared => _connection != null
            && _connection.IsConnected
            && _connection.HasRoomState
            && !_connection.World.NeedsTerritoryRecovery
            && _presenter != null
            && _presenter.Driver.IsDriving;

        /// <summary>
        /// The checks form a ladder, and each assumes the ones above it passed. Room.Phase is only
        /// read once HasRoomState is true, and the driver only once a presenter exists.
        /// </summary>
        MatchReadiness Evaluate()
        {
            if (_connection == null)
            {
                return MatchReadiness.Idle;
            }

            if (!_connection.IsConnected)
            {
                return MatchReadiness.Connecting;
            }

            if (!_connection.HasRoomState)
            {
                return MatchReadiness.JoiningRoom;
            }

            if (_connection.World.NeedsTerritoryRecovery)
            {
                return MatchReadiness.LoadingArena;
            }

            if (_presenter == null || !_presenter.Driver.IsDriving)
            {
                return MatchReadiness.Synchronising;
            }

            switch (_connection.Room.Phase)
            {
                case RoomPhase.AcceptingPlayers:
                    return MatchReadiness.WaitingForPlayers;
                case RoomPhase.Countdown:
                    return MatchReadiness.Starting;
                // Any phase other than AcceptingPlayers or Countdown counts as Ready, including
                // later phases.
                default:
                    return MatchReadiness.Ready;
            }
        }

        /// <summary>
        /// Human-readable numbers for the debug overlay, or <c>null</c> when offline.
        /// </summary>
        public string DescribeTiming()
        {
            if (_connection == null || !_connection.IsConnected)
            {
                return null;
            }

            NetworkClock clock = _connection.World.Clock;
            // Cleared because the builder carries the previous call's text.
            _timing.Clear();
            _timing.Append("sim ").Append(clock.TickRate).Append(" Hz    snap ").Append(clock.SnapshotRateHz).Append(" Hz\n");
            // Seconds to whole milliseconds, e.g. 0.1 s prints as 100.
            _timing.Append("interp ").Append((clock.InterpolationDelaySeconds * 1_000d).ToString("F0")).Append(" ms\n");
            _timing.Append("server ").Append(clock.EstimatedServerTick(_elapsedSeconds).ToString("F0"))
                   .Append("   apres ").Append(clock.InterpolationTick(_elapsedSeconds).ToString("F0")).Append('\n');
            _timing.Append("snap idade ").Append((clock.SecondsSinceLastSnapshot(_elapsedSeconds) * 1_000d).ToString("F0")).Append(" ms\n");
            // With no presenter, the queue depth and tick range print as zero.
            _timing.Append("fila tinta ").Append(_presenter?.RemotePaintQueueDepth ?? 0)
                   .Append("  ticks ").Append(_presenter?.OldestPendingPaintTick ?? 0u)
                   .Append("..").Append(_presenter?.NewestPendingPaintTick ?? 0u);
            return _timing.ToString();
        }

        void PublishQuality()
        {
            IConnectionQualityView view = QualityView;
            if (view == null)
            {
                return;
            }

            if (_connection == null || !_connection.IsConnected)
            {
                view.ShowOffline();
                return;
            }

            view.ShowPing(_connection.Quality.LatestRttMilliseconds);
        }

        void PublishScore()
        {
            IMatchScoreView view = ScoreView;
            // Clearing the score on disconnect is left to TeardownConnection; this only draws
            // while connected.
            if (view == null || _connection == null || !_connection.IsConnected)
            {
                return;
            }

            Simulation.Paint.PaintGrid territory = _connection.World.Territory;
            MatchSummary summary = _connection.World.Summary;

            // Zero or less falls back to ScoringAreaSquareMetres, so the view always gets a
            // positive total.
            float claimable = territory.ClaimableAreaSquareMeters;
            // The clock values are truncated by the int cast, e.g. 59.9 s shows as 59.
            view.ShowMatch(
                territory.AreaOf(CellOwner.Blue),
                territory.AreaOf(CellOwner.Red),
                claimable > 0f ? claimable : ScoringAreaSquareMetres,
                (int)summary.ElapsedSeconds,
                (int)summary.RemainingSeconds);
        }

        /// <summary>Asks the directory for open rooms.</summary>
        public async Task<IReadOnlyList<RoomListing>> ListRoomsAsync()
        {
            // A second call while one is running returns an empty list at once rather than
            // waiting. Only the status tells it apart from "no rooms".
            if (_listing)
            {
                Report("Ainda terminando o pedido anterior…");
                return Array.Empty<RoomListing>();
            }

            _listing = true;
            AnnounceBusy();
            Report("Procurando salas…");
            try
            {
                List<RoomListing> rooms = await _directory.ListRoomsAsync();
                // A null list is treated as failure, and the directory's own error text is
                // preferred when it has one.
                if (rooms == null)
                {
                    Report(Failure("Não deu para falar com o diretório."));
                    return Array.Empty<RoomListing>();
                }

                Report(rooms.Count == 0
                    ? "Nenhuma sala aberta. Crie uma e compartilhe o código."
                    : rooms.Count == 1 ? "1 sala aberta." : $"{rooms.Count} salas abertas.");
                return rooms;
            }
            catch (Exception ex)
            {
                Report("Erro inesperado: " + ex.Message);
                return Array.Empty<RoomListing>();
            }
            finally
            {
                // Runs on every exit, including exceptions, so the guard cannot stay set.
                _listing = false;
                AnnounceBusy();
            }
        }

        /// <summary>
        /// Sizes the replicated ownership and the presenter's terrain data from the joined room.
        /// Derived from the room rather than guessed, so the grid, the block indices, and the
        /// centring here cannot drift apart.
        /// </summary>
        void ConfigurePaintForSession()
        {
            // Sized from the track the room is on - never from a build-time constant. A
            // server with a different card, or none at all, must still produce a grid the
            // client reads with the block indexing the host wrote it with.
            TrackSessionDescriptor track = _connection != null
                ? _connection.Track
                : TrackSessionDescriptor.Arena;

            // With no connection this falls back to the arena descriptor.
            PaintGrid grid = TrackSessionGround.PaintGridFor(in track);

            // The connection's paint factory reached for the same libraries at connect
            // time; this covers the case where it didn't, so remote paint from the very
            // first block lands on the card that was actually raced.
            _connection?.World.AdoptTerritory(grid);

            // Read back from the world rather than using grid, so the presenter is sized to
            // whatever territory the world holds after adoption.
            PaintGrid session = _connection != null ? _connection.World.Territory : grid;

            // Ribbons adapt the mat as well as the surface, so a curved circuit follows its road
            // rather than only gaining bands drawn into it.
            if (session.Space is RibbonPaintSpace ribbon)
            {
                // Both callers only reach this method with a presenter in place, which this line
                // relies on.
                _presenter.ConfigurePaintRibbon(
                    ribbon.Ribbon, session.Columns, session.Rows, session.CellSizeMeters, ribbon.HalfBandMeters);
            }
            else
            {
                // Floored on the paintable region, not on which mesh the track supplied: a
                // road wider than the arena lands in this presenter whichever mesh the colliders
                // carry.
                float floor = session.PaintableRegion is ArenaPaintableRegion ? ArenaDimensions.ScoringHalfExtentMeters : 0f;
                // Floor is the scoring half-extent for arena regions and zero otherwise.
                PaintGrid practice = TrackSessionGround.PracticePaintGridFor(in track, floor);

                // The wider of the two grids contains both, so the overrun the server announced
                // always has a canvas to land on. Plain derivation, run entirely on the client -
                // the host wrote blocks with this same shape when it built its presenter.
                PaintGrid layout = PaintGrid.Encompassing(session, practice);

                _presenter.ConfigurePaintGrid(
                    layout.Columns,
                    layout.Rows,
                    layout.CellSizeMeters,
                    // Carried by the grid, so arena and ribbon views cannot drift into owning
                    // their own centre.
                    session.Cartesian?.CentreMeters ?? Vector2.zero,
                    floor);
            }
        }

        /// <summary>
        /// The surface the room's track is wearing, or <c>null</c> when there is no usable
        /// track to clamp against - no room yet, no track chosen, or a card id this client
        /// does not recognise.
        /// </summary>
        TrackSurfaceMap TrackForSession()
        {
            string trackId = _connection != null ? _connection.Track.TrackId : string.Empty;
            if (string.IsNullOrEmpty(trackId))
            {
                return null;
            }

            // A negative index means this client does not know the track.
            int index = TrackCatalog.IndexOf(trackId);
            return index >= 0 ? TrackCatalog.At(index).SurfaceMap : null;
        }

        /// <summary>Creates a room through the directory.</summary>
        public async Task<bool> CreateRoomAsync()
        {
            return await Attempt("Criando uma sala…", async () => await _directory.CreateRoomAsync(
                _identity.PlayerId, _identity.ExpiresAtUnixSeconds, true, HostTrackId, HostLayoutId));
        }

        /// <summary>Joins an existing room by its typed code.</summary>
        public async Task<bool> JoinAsync(string typedCode)
        {
            // The normalized code is what gets shown and sent, not the typed text.
            if (!JoinCode.TryNormalize(typedCode, out string code))
            {
                Report("Esse código não é válido.");
                return false;
            }

            return await Attempt($"Entrando em {code}…", async () => await _directory.JoinRoomAsync(
                code, _identity.PlayerId, _identity.ExpiresAtUnixSeconds));
        }

        async Task<bool> Attempt(string message, Func<Task<RoomAdmission>> request)
        {
            // A request already in flight makes this return false without waiting for it.
            if (_admitting)
            {
                Report("Ainda terminando o pedido anterior…");
                return false;
            }

            _admitting = true;
            AnnounceBusy();
            Report(message);
            try
            {
                RoomAdmission admission = await request();
                if (!admission.IsValid)
                {
                    Report(Failure("Não deu certo."));
                    return false;
                }

                // Dial runs inside the try. A failure while building the connection is reported as
                // an unexpected error and returns false, and the busy flag is still cleared.
                Dial(in admission);
                return true;
            }
            catch (Exception ex)
            {
                Report("Erro inesperado: " + ex.Message);
                return false;
            }
            finally
            {
                _admitting = false;
                AnnounceBusy();
            }
        }

        string Failure(string fallback)
        {
            // An empty or null LastError uses the caller's fallback text.
            return string.IsNullOrEmpty(_directory.LastError) ? fallback : _directory.LastError;
        }

        void Dial(in RoomAdmission admission)
        {
            // Only one connection exists at a time. A new admission drops any match already in
            // progress.
            TeardownConnection();

            // The car the server will step is the one this client steps, so both start
            // from the same definition rather than each client's scene defaults.
            CarSetupPayload setup = CarSetupPayload.From(VehicleDefinition);
            // Applying the payload back means the local car uses exactly the values the payload
            // carries.
            setup.ApplyTo(VehicleDefinition);
            
            _connection = new MatchConnection(
                new UnityNetworkTransport(),
                VersionSet.Current,
                _identity.PlayerId,
                admission.MatchId,
                in admission.Token,
                admission.Host,
                admission.UdpPort,
                in setup);
            _connection.StartRefused += reason => Report($"Não dá para começar: {Explain(reason)}");
            _connection.TeamRefused += reason => Report(Explain(reason));
            _connection.RoomStateChanged += room => RoomChanged?.Invoke(room);
            // LocalSlot is read when the result arrives, not when dialling.
            _connection.MatchResultArrived += result => MatchFinished?.Invoke(result, LocalSlot);
            _connection.TrackSettled += OnTrackSettled;

            // The presenter needs views and a definition; without them there is nothing honest
            // to show, and an empty stage would read as a crashed game.
            if (CarViews != null && VehicleDefinition != null && GroundProbe != null)
            {
                _presenter = new MatchPresenter(_connection, InputSource, CarViews, PaintView, VehicleDefinition, GroundProbe);
                
                // Before the first block arrives: applying a snapshot against the construction
                // size reads past the end of a card laid out differently.
                ConfigurePaintForSession();
                // Subscribed only after the grid is configured, so no block reaches an unsized
                // presenter. TeardownConnection removes it again.
                _connection.World.TerritoryBlockChanged += _presenter.ApplyPaintBlock;
                Overlay?.Observe(_connection, _presenter.Driver);
            }

            // Connects whether or not a presenter was built. Without one, Readiness stops at
            // Synchronising for the life of the connection. Handlers and the presenter are wired
            // first, so anything the connection raises from here on has a listener.
            _connection.Connect(_elapsedSeconds, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Report($"Sala {admission.JoinCode} — conectando…");
            // Raised right after Connect, so handlers get a connection that is not yet connected.
            Joined?.Invoke(_connection);
        }

        /// <summary>
        /// Rebuilds the paint grid and the ground once the room's track is settled.
        /// </summary>
        void OnTrackSettled(TrackSessionDescriptor track)
        {
            // Without a presenter only the TrackSettled event is raised.
            if (_presenter != null)
            {
                ConfigurePaintForSession();

                // The ground follows the track when this client knows it, and a flat floor otherwise.
                TrackSurfaceMap map = TrackForSession();
                if (map != null)
                {
                    // Replaces the probe the presenter was constructed with.
                    _presenter.Driver.UseGroundProbe(new TrackGroundProbe(map, 0f));
                }
                else
                {
                    _presenter.Driver.UseGroundProbe(new FlatGroundProbe(0f, ArenaDimensions.GroundHalfExtentMeters, true));
                }
            }

            // A null track id is passed on as an empty string.
            TrackSettled?.Invoke(track.TrackId ?? string.Empty);
        }

        /// <summary>
        /// Unlisted reasons fall to a generic message, so new enum values still produce text.
        /// </summary>
        static string Explain(StartRefusedReason reason)
        {
            switch (reason)
            {
                case StartRefusedReason.NotHost: return "só o anfitrião começa";
                case StartRefusedReason.NotEnoughPlayers: return "ainda faltam jogadores";
                case StartRefusedReason.NotReady: return "alguém ainda está carregando";
                case StartRefusedReason.WrongPhase: return "a partida já começou";
                default: return "o servidor recusou";
            }
        }

        static string Explain(TeamRefusedReason reason)
        {
            switch (reason)
            {
                case TeamRefusedReason.TeamFull:
                    return "Esse time está cheio.";
                case TeamRefusedReason.WrongPhase:
                    return "O time só muda antes da partida começar.";
                case TeamRefusedReason.AlreadyOnTeam:
                    return "Você já está nesse time.";
                default:
                    return "O servidor recusou a troca de time.";
            }
        }

        /// <summary>Asks the server to start the match.</summary>
        public bool RequestStart()
        {
            // A connection that refuses to send reports the same status as having no connection.
            if (_connection == null || !_connection.RequestStart())
            {
                Report("Sem conexão.");
                return false;
            }

            return true;
        }

        /// <summary>Asks the server to add the host's bot.</summary>
        public bool AddBot()
        {
            if (_connection == null || !_connection.RequestBot())
            {
                Report("Sem conexão.");
                return false;
            }

            return true;
        }

        /// <summary>Asks the server to switch team.</summary>
        public bool ChooseTeam(byte team)
        {
            if (_connection == null || !_connection.RequestTeam(team))
            {
                Report("Sem conexão.");
                return false;
            }

            return true;
        }

        /// <summary>Leaves the room and tears down the connection.</summary>
        public void Leave()
        {
            // The server is told before teardown disposes the connection.
            _connection?.Leave();
            TeardownConnection();
            Report("Você saiu da sala.");
            Ended?.Invoke();
        }

        void TeardownConnection()
        {
            ScoreView?.ShowNoMatch();
            QualityView?.ShowOffline();
            PaintView?.Clear();
            // Raised only on a real change. Afterwards the next UpdateReadiness finds Idle already
            // published and stays quiet.
            if (Readiness != MatchReadiness.Idle)
            {
                Readiness = MatchReadiness.Idle;
                ReadinessChanged?.Invoke(Readiness);
            }

            if (_presenter != null)
            {
                // With no connection or presenter, every step below does nothing, so repeated
                // calls are harmless.
                _presenter.Hide();
                if (_connection != null)
                {
                    // Unhooked before the presenter reference is dropped, and before the
                    // connection is disposed below.
                    _connection.World.TerritoryBlockChanged -= _presenter.ApplyPaintBlock;
                }

                _presenter = null;
                Overlay?.Observe(null, null);
            }

            _connection?.Dispose();
            _connection = null;
        }

        void AnnounceBusy()
        {
            BusyChanged?.Invoke(IsBusy);
        }

        /// <summary>How far a match has got on this connection.</summary>
        public enum MatchReadiness
        {
            /// <summary>
            /// Declaration order is not the order Evaluate walks. LoadingArena and Synchronising
            /// come before WaitingForPlayers there, so readiness values cannot be compared by
            /// ordinal.
            /// </summary>
            Idle,
            Connecting,
            JoiningRoom,
            WaitingForPlayers,
            Starting,
            LoadingArena,
            Synchronising,
            Ready,
        }

        void Report(string message)
        {
            StatusChanged?.Invoke(message);
        }

        void OnDestroy()
        {
            // Torn down before the directory is disposed, so the match ends before the directory
            // client goes.
            TeardownConnection();
            _directory?.Dispose();
        }
    }
}
