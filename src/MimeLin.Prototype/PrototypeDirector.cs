/*
 * Runs a training session: it owns the spawned car, the paint ownership grid with its scoreboard,
 * and the choice of track. Awake builds the ownership service and scoreboard and wires the paint,
 * visual-surface and input collaborators. Start (when AutoStart is set) or BeginTraining then
 * spawns the picked archetype through SelectVehicle. Each FixedUpdate reads input, runs it through
 * the driver aids, steps the controller, counts down the launch hold, keeps the car inside the
 * track and samples paint. SelectTrack rebuilds the ground, clears the canvas and rebuilds the
 * car, so the car's ground probe always matches the active track.
 */
using MimeLin.Audio;
using MimeLin.Core;
using MimeLin.Input;
using MimeLin.Paint.Ownership;
using MimeLin.Paint.Rendering;
using MimeLin.Paint.Scoring;
using MimeLin.PrototypeCamera;
using MimeLin.Simulation;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Presentation;
using MimeLin.Vehicle.Simulation.Contact;
using MimeLin.Vehicle.Tuning;
using MimeLin.Vehicle.Unity;
using UnityEngine;

namespace MimeLin.Prototype
{
    [DisallowMultipleComponent]
    public sealed class PrototypeDirector : MonoBehaviour, IDriverAidReadout, ILocalCarSource
    {
        [SerializeField] private VehicleCatalog _catalog;
        [SerializeField] private ActiveTeamController _teamController;
        [SerializeField] private PrototypeInputReader _input;
        [SerializeField] private VehiclePaintApplicator _paintApplicator;
        [SerializeField] private VisualPaintSurface _visualPaint;
        [SerializeField] private FollowCamera _followCamera;
        /// <summary>
        /// Used only on tracks without a surface map, and only when it sits more than 0.1 m from
        /// the world origin.
        /// </summary>
        [SerializeField] private Transform _spawnPoint;

        [Tooltip("Arena side in metres. Must match the painted surface.")]
        [SerializeField] private float _arenaSizeMeters = 100f;

        [Tooltip("Logical tile side in metres.")]
        [SerializeField] private float _tileSizeMeters = 10f;

        [Tooltip("Index of the archetype spawned when the scene starts.")]
        [SerializeField] private int _initialVehicleIndex;

        [Tooltip("Which renderers stand in for the car. Presentation only.")]
        [SerializeField] private VehicleVisualStyle _visualStyle = VehicleVisualStyle.Prototype;

        /// <summary>
        /// Null before the first SelectVehicle and after EndTraining or OnDestroy, which is why
        /// most members check it first.
        /// </summary>
        private PrototypeVehicleFactory.VehicleInstance _vehicle;
        /// <summary>
        /// Throttle after the driver aids on the last stepped tick, served through
        /// ILocalCarSource.Throttle.
        /// </summary>
        private float _lastThrottle;
        /// <summary>
        /// Carried between ticks by ref through DriverAidChain.Apply; the readout properties and
        /// DescribeAids read whatever the last aided tick left in it.
        /// </summary>
        private DriverAidChain.State _aids;
        private bool _physicsPaused;
        /// <summary>
        /// Lets exactly one FixedUpdate run while paused; FixedUpdate clears it as soon as it
        /// consumes it.
        /// </summary>
        private bool _stepRequested;
        /// <summary>
        /// Guards EnsureInitialised; Configure clears it to force a rebuild with new sizes.
        /// </summary>
        private bool _initialised;
        /// <summary>
        /// The tuned copy of the catalog definition for the current car; SelectVehicle destroys the
        /// previous one when replacing it.
        /// </summary>
        private VehicleDefinition _tunedDefinition;
        private ICarTuningStore _tuningStore;
        /// <summary>
        /// Starts at 0, so ActiveTrack is TrackCatalog.At(0) until SelectTrack changes it.
        /// </summary>
        private int _activeTrackIndex;

        public TiledPaintOwnershipService Ownership { get; private set; }
        public PaintScoreboard Scoreboard { get; private set; }
        public ActiveTeamController TeamController { get { return _teamController; } }
        public VehicleCatalog Catalog { get { return _catalog; } }
        public PrototypeInputReader InputReader { get { return _input; } }
        public VehiclePaintApplicator PaintApplicator { get { return _paintApplicator; } }
        public VisualPaintSurface VisualPaint { get { return _visualPaint; } }
        public VehicleController ActiveVehicle { get { return _vehicle != null ? _vehicle.Controller : null; } }
        public bool IsDriving
        {
            // All three must be present, so a car whose definition is gone counts as not driving.
            get { return _vehicle != null && _vehicle.Controller != null && _vehicle.Definition != null; }
        }

        CarState ILocalCarSource.State
        {
            get
            {
                // With no car the source reports default(CarState), not a stale state.
                return _vehicle != null && _vehicle.Controller != null
                    ? _vehicle.Controller.State
                    : default(CarState);
            }
        }

        float ILocalCarSource.Throttle { get { return _lastThrottle; } }

        public CarInput LastInput { get; private set; }
        public CarInput RawInput { get; private set; }

        /// <summary>
        /// These three values come from the last tick that ran the aid chain. Ticks that skip the
        /// chain leave them unchanged.
        /// </summary>
        public float SteeringCeiling { get { return _aids.Assist.Ceiling; } }
        public float SteeringAssistDelta { get { return _aids.Assist.AssistDelta; } }
        public float ThrottleAllowance { get { return _aids.Traction.Allowance; } }

        public string DescribeAids()
        {
            // Builds a five-row text block: pedal, steering, drive-state weights, intent and
            // hydraulic. The signed format always prints a sign, so steer 0.25 shows as "+0.25"
            // and -0.3 as "-0.30".
            CarInput raw = RawInput;
            ThrottleDecision decision = _aids.Throttle.Decision;
            DriveStateWeights weights = _aids.Throttle.Weights;
            return DriverAidFlags.Signature() + "\n"
                 + string.Format("pedal      cru {0:F2}", raw.Throttle)
                 + string.Format("  virtual {0:F2}", _aids.Pedal.Position)
                 + string.Format("  entregue {0:F2}\n", decision.ResolvedThrottle)
                 + string.Format("volante    cru {0:+0.00;-0.00}", raw.Steer)
                 + string.Format("  assist {0:+0.00;-0.00}", _aids.Assist.AssistDelta)
                 + string.Format("  alvo {0:+0.00;-0.00}\n", _aids.Assist.DiagnosticTarget)
                 + string.Format("estado     grip {0:F2}", weights.Grip)
                 + string.Format("  entrada {0:F2}", weights.StartDrift)
                 + string.Format("  drift {0:F2}\n", weights.Drifting)
                 + "intencao   " + (_aids.Throttle.Intent.Acknowledged ? "ARMADA" : "nao")
                 + string.Format(" {0}", _aids.Throttle.Intent.Source)
                 + string.Format("  limite {0}\n", decision.ActiveLimit)
                 + string.Format("hidro      alavanca {0:F2}", raw.Handbrake)
                 + string.Format("  pressao {0:F2}", _aids.Hydraulic.Pressure);
        }

        VehicleDefinition ILocalCarSource.Definition { get { return _vehicle != null ? _vehicle.Definition : null; } }

        public VehicleDefinition ActiveDefinition { get { return _vehicle != null ? _vehicle.Definition : null; } }

        public ICarTuningStore TuningStore
        {
            // Created on first read. Assigning null makes the next read create a fresh PlayerPrefs
            // store.
            get { return _tuningStore ?? (_tuningStore = new PlayerPrefsCarTuningStore()); }
            set { _tuningStore = value; }
        }

        public VehicleVisualStyle VisualStyle
        {
            get { return _visualStyle; }
            set
            {
                // Re-assigning the same style does nothing, so the car is not rebuilt needlessly.
                if (_visualStyle == value) return;
                _visualStyle = value;
                // The style is baked in when PrototypeVehicleFactory.Build runs, so the current
                // car is rebuilt to show the new one. With no car, the style only affects the next
                // spawn.
                if (_vehicle != null && ActiveVehicleIndex >= 0) SelectVehicle(ActiveVehicleIndex);
            }
        }

        public int InitialVehicleIndex
        {
            get { return _initialVehicleIndex; }
            set { _initialVehicleIndex = value; }
        }

        /// <summary>Catalog index of the car currently spawned; -1 before any.</summary>
        public int ActiveVehicleIndex { get; private set; } = -1;

        public void ToggleVisualStyle()
        {
            // Flips between the two named styles; any other style moves to Prototype.
            VisualStyle = _visualStyle == VehicleVisualStyle.Prototype
                ? VehicleVisualStyle.Japan
                : VehicleVisualStyle.Prototype;
        }

        public PaintApplicationResult LastPaintResult
        {
            get
            {
                // Empty when there is no applicator, so callers never get null.
                return _paintApplicator != null ? _paintApplicator.LastResult : PaintApplicationResult.Empty;
            }
        }

        public bool PhysicsPaused { get { return _physicsPaused; } }

        public event System.Action<VehicleController> VehicleChanged;
        public event System.Action<TrackDefinition> TrackChanged;

        /// <summary>Track currently built, by index into <see cref="TrackCatalog"/>.</summary>
        public int ActiveTrackIndex { get { return _activeTrackIndex; } }

        /// <summary>Track on the ground this moment.</summary>
        public TrackDefinition ActiveTrack { get { return TrackCatalog.At(_activeTrackIndex); } }

        /// <summary>
        /// Build <paramref name="index"/> from the catalog. Out of range does nothing. Rescales
        /// the painted surface, draws the surrounds and, on a shaped circuit, the geometry.
        /// </summary>
        public TrackDefinition SelectTrack(int index)
        {
            // An out-of-range index returns the current track with nothing rebuilt.
            if (index < 0 || index >= TrackCatalog.Count) return ActiveTrack;
            _activeTrackIndex = index;
            TrackDefinition track = ActiveTrack;
            // Order matters. The ground is resized first, then painting is switched on or off for
            // the track and the canvas is cleared. The car is rebuilt after _activeTrackIndex
            // changes, so GroundProbeFor sees the new track.
            ResizeGround(track);
            if (_paintApplicator != null) _paintApplicator.enabled = track.PaintsTerritory;
            ClearCanvas();
            if (_vehicle != null && ActiveVehicleIndex >= 0) SelectVehicle(ActiveVehicleIndex);
            // SelectVehicle places the car but does not begin the launch hold; this respawn lifts
            // it to resting height and starts the hold. With no car it returns at once.
            RespawnVehicle();
            // Fires after the car rebuild, so VehicleChanged listeners hear first.
            if (TrackChanged != null) TrackChanged(track);
            return track;
        }

        /// <summary>By identifier. Does nothing on an unknown id.</summary>
        public TrackDefinition SelectTrack(string id)
        {
            int index = TrackCatalog.IndexOf(id);
            // An unknown id gives IndexOf < 0, and the current track is returned unchanged.
            return index < 0 ? ActiveTrack : SelectTrack(index);
        }

        public void SelectTrackById(string id)
        {
            // Void wrapper that discards the returned track.
            SelectTrack(id);
        }

        /// <summary>
        /// Rebuild the ground for <paramref name="track"/>. The arena keeps the kerb ring and the
        /// boundary wall; a circuit needs neither, since its asphalt covers the whole footprint
        /// and its grandstands cover the outside.
        /// </summary>
        private void ResizeGround(TrackDefinition track)
        {
            Transform surface = _visualPaint != null ? _visualPaint.transform : null;
            if (surface == null) return;
            // Only the two in-plane axes are scaled; for example a 100 m side gives (100, 100, 1).
            surface.localScale = new Vector3(track.SideMeters, track.SideMeters, 1f);

            // Both the arena dressing and the track surface view are looked up under the paint
            // surface's parent.
            Transform arenaRoot = surface.parent;
            DressForTrack(track, arenaRoot);
            ShowTrackSurface(track, arenaRoot);
            // The camera is told the new half extent so it can fit the footprint.
            _followCamera?.SetWorldHalfExtent(track.HalfExtentMeters);
        }

        /// <summary>The surface a track is driven on.</summary>
        private static IGroundProbe GroundProbeFor(TrackDefinition track)
        {
            TrackSurfaceMap map = track.SurfaceMap;
            // A track with a surface map is probed through that map.
            if (map != null) return new TrackGroundProbe(map);
            // Without a map the ground is flat, and run-off grip is enabled only for the track
            // with id "arena".
            return new FlatGroundProbe(runOffGrip: track.Id == "arena");
        }

        private const string TrackSurfaceName = "TrackSurface";
        private const string ArenaVisualName = "ArenaVisual";
        /// <summary>
        /// Cached after the first lookup or creation. It stays null while only map-less,
        /// geometry-less tracks have been shown.
        /// </summary>
        private TrackSurfaceView _trackSurface;

        private void ShowTrackSurface(TrackDefinition track, Transform arenaRoot)
        {
            TrackSurfaceMap map = track.SurfaceMap;
            if (_trackSurface == null)
            {
                // Only a track with a surface map or geometry needs the surface view; create it
                // on first use and reuse it from then on.
                if (map == null && track.Geometry == null) return;
                // With no arena root the view is neither found nor created, and nothing is shown.
                if (arenaRoot == null) return;
                // A child already under the arena root is reused before a new quad is created, so
                // repeated scene loads do not stack duplicates.
                Transform existing = arenaRoot.Find(TrackSurfaceName);
                _trackSurface = existing != null ? existing.GetComponent<TrackSurfaceView>() : null;
                if (_trackSurface == null)
                {
                    GameObject surface = PrimitiveMeshes.CreateRenderer(TrackSurfaceName, PrimitiveType.Quad, arenaRoot, null);
                    _trackSurface = surface.AddComponent<TrackSurfaceView>();
                }
            }

            // Once the view exists, every later track is passed to Show, including tracks with
            // neither map nor geometry.
            _trackSurface.Show(track);
        }

        private static void DressForTrack(TrackDefinition track, Transform arenaRoot)
        {
            Transform visual = arenaRoot != null ? arenaRoot.Find(ArenaVisualName) : null;
            // Without an ArenaVisual child there is nothing to dress, and the method leaves the
            // scene untouched.
            if (visual == null) return;

            bool arena = track.Id == "arena";

            if (track.IsShaped)
            {
                // A shaped circuit brings its own surface, so the arena dressing is hidden.
                SetActive(visual, "Kerbs", false);
                SetActive(visual, "Wall", false);
                SetActive(visual, "GroundDecals", false);
                SetActive(visual, "Floor", false);
                SetActive(visual, "Surrounds", false);
                return;
            }

            // A flat track that is not the arena keeps the floor and surrounds, but hides kerbs,
            // wall and decals.
            SetActive(visual, "Floor", true);
            SetActive(visual, "Surrounds", true);
            SetActive(visual, "Kerbs", arena);
            SetActive(visual, "Wall", arena);
            SetActive(visual, "GroundDecals", arena);

            // The arena keeps its authored size. Other flat tracks scale by their half extent over
            // the scoring half extent; a track twice as wide as the scoring area gives 2.
            float scale = arena ? 1f : track.HalfExtentMeters / ArenaDimensions.ScoringHalfExtentMeters;
            Transform floor = visual.Find("Floor");
            if (floor != null)
            {
                Rescale(floor.Find("Asphalt"), scale);
                Rescale(floor.Find("Runoff"), scale);
            }
            Transform surrounds = visual.Find("Surrounds");
            if (surrounds != null)
            {
                // Grass is enlarged 20% beyond the floor and never shrinks below authored size:
                // scale 0.5 gives max(1, 0.6) = 1, and scale 2 gives 2.4.
                Rescale(surrounds.Find("Surrounds_Grass"), Mathf.Max(1f, scale * 1.2f));
            }
        }

        private static void SetActive(Transform parent, string child, bool active)
        {
            Transform target = parent.Find(child);
            // A missing child is skipped silently, so a partly dressed scene still works.
            if (target != null) target.gameObject.SetActive(active);
        }

        /// <summary>
        /// Scaling is about the parent's origin, which here is the centre of the footprint, so
        /// the ring widens symmetrically and its relationship to the surface outside is kept.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Transform, Vector3> AuthoredScales
            = new System.Collections.Generic.Dictionary<Transform, Vector3>();

        /// <summary>
        /// The first scale seen for a piece is stored as its baseline, so calls do not compound.
        /// From (1,1,1), scaling by 2 then 3 ends at (3,3,3), not (6,6,6). The dictionary is static
        /// and shared by every instance.
        /// </summary>
        private static void Rescale(Transform piece, float scale)
        {
            if (piece == null) return;
            Vector3 baseline;
            if (!AuthoredScales.TryGetValue(piece, out baseline))
            {
                baseline = piece.localScale;
                AuthoredScales[piece] = baseline;
            }
            piece.localScale = baseline * scale;
        }

        /// <summary>
        /// Wire dependencies injected at composition time without relying on scene serialization.
        /// </summary>
        public void Configure(
            VehicleCatalog catalog,
            ActiveTeamController teamController,
            PrototypeInputReader input,
            VehiclePaintApplicator paintApplicator,
            VisualPaintSurface visualPaint,
            FollowCamera followCamera,
            Transform spawnPoint,
            float arenaSizeMeters,
            float tileSizeMeters)
        {
            _catalog = catalog;
            _teamController = teamController;
            _input = input;
            _paintApplicator = paintApplicator;
            _visualPaint = visualPaint;
            _followCamera = followCamera;
            _spawnPoint = spawnPoint;
            _arenaSizeMeters = arenaSizeMeters;
            _tileSizeMeters = tileSizeMeters;
            // After initialisation, Ownership and Scoreboard are rebuilt from the new sizes and
            // the collaborators are rebound. Before Awake the values are only stored and take
            // effect there.
            if (_initialised) { _initialised = false; EnsureInitialised(); }
        }

        private static VehicleVisualStyle VisualStyleFromCommandLine(VehicleVisualStyle fallback)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so the flag needs a following value. For
            // example "-ac-vehicle-visual X" parses "X", while the flag as the last argument
            // leaves the fallback in place.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-ac-vehicle-visual")
                    return VehicleVisualStyles.Parse(args[i + 1]);
            return fallback;
        }

        private void Awake()
        {
            EnsureInitialised();
        }

        private void EnsureInitialised()
        {
            if (_initialised) return;
            // The flag is set before any work, so a re-entrant call during initialisation returns
            // at once.
            _initialised = true;

            // The command line overrides the serialized style each time initialisation runs.
            _visualStyle = VisualStyleFromCommandLine(_visualStyle);
            // The grid is sized from the configured arena and tile sides. The scoreboard is built
            // on this same ownership instance, so both see the same tiles.
            Ownership = new TiledPaintOwnershipService(_arenaSizeMeters, _tileSizeMeters);
            Scoreboard = new PaintScoreboard(Ownership);
            BindDependencies();
        }

        private void BindDependencies()
        {
            // Without ownership there is nothing to hand the applicator, so nothing is wired.
            if (Ownership == null) return;

            if (_paintApplicator != null) _paintApplicator.Configure(Ownership);
            // The visual surface needs the team palette. The applicator is linked to it only when
            // both surface and team controller exist.
            if (_visualPaint != null && _teamController != null)
            {
                Renderer surfaceRenderer = _visualPaint.GetComponent<Renderer>();
                _visualPaint.Configure(surfaceRenderer, _teamController.Palette, _arenaSizeMeters);
                _paintApplicator?.SetVisualSurface(_visualPaint);
            }
            if (_input != null)
            {
                // Handlers are removed before being added, so binding twice does not
                // double-subscribe.
                DetachInput();
                _input.RespawnRequested += RespawnVehicle;
                _input.ClearCanvasRequested += ClearCanvas;
                _input.ToggleTeamRequested += ToggleTeam;
                _input.TogglePauseRequested += TogglePhysicsPause;
                _input.StepPhysicsRequested += RequestSingleStep;
            }
        }

        private void DetachInput()
        {
            if (_input == null) return;
            _input.RespawnRequested -= RespawnVehicle;
            _input.ClearCanvasRequested -= ClearCanvas;
            _input.ToggleTeamRequested -= ToggleTeam;
            _input.TogglePauseRequested -= TogglePhysicsPause;
            _input.StepPhysicsRequested -= RequestSingleStep;
        }

        private void OnDestroy()
        {
            DetachInput();
            // Disposing the car releases what the factory built; the field is nulled so later
            // calls see no car.
            _vehicle?.Dispose();
            _vehicle = null;
        }

        /// <summary>
        /// Serialized so scenes can opt out of starting on Start and wait for an explicit
        /// BeginTraining.
        /// </summary>
        [SerializeField] private bool _autoStart = true;

        /// <summary>When set, training begins on <c>Start</c>; otherwise wait for <see cref="BeginTraining"/>.</summary>
        public bool AutoStart { get { return _autoStart; } set { _autoStart = value; } }

        /// <summary>How long the car rests on the grid before the player can move it.</summary>
        public float LaunchHoldSeconds = 3f;

        /// <summary>True while the car is being driven; false at the main menu.</summary>
        public bool IsTraining { get; private set; }

        private void Start()
        {
            if (AutoStart) BeginTraining();
        }

        /// <summary>
        /// Spawn the archetype the player picked — resolved through the tuning store by stable
        /// id, so the highlighted card is the one that spawns — and start driving it.
        /// </summary>
        public void BeginTraining()
        {
            // Ownership must exist before SelectVehicle and the paint wiring it triggers.
            EnsureInitialised();
            IsTraining = true;
            // The saved car id picks the index, falling back to the configured initial index.
            int index = SelectedVehicleIndex();
            if (_catalog != null && _catalog.Count > 0
                && index != ActiveVehicleIndex)
            {
                // A different pick rebuilds the car.
                SelectVehicle(index);
                return;
            }
            // The same index with no car, as after EndTraining, which keeps ActiveVehicleIndex,
            // also rebuilds.
            if (_vehicle == null && _catalog != null && _catalog.Count > 0)
            {
                SelectVehicle(index);
                return;
            }
            // The same car already spawned is just sent back to the grid. With an empty catalog
            // and no car, this returns without effect.
            RespawnVehicle();
        }

        private int SelectedVehicleIndex()
        {
            return SelectedVehicleIndex(_catalog, TuningStore != null ? TuningStore.SelectedCarId : null,
                _initialVehicleIndex);
        }

        /// <summary>
        /// Which archetype should spawn: the player's saved pick when it names something the
        /// catalog still has, otherwise the configured fallback index clamped to the catalog,
        /// or 0 for an empty catalog.
        /// </summary>
        public static int SelectedVehicleIndex(VehicleCatalog catalog,
            string selectedCarId, int fallbackIndex)
        {
            // For example a 3-car catalog with fallback 5 clamps to 2, and a null or empty catalog
            // gives 0.
            int fallback = catalog == null || catalog.Count == 0
                ? 0
                : Mathf.Clamp(fallbackIndex, 0, catalog.Count - 1);
            if (string.IsNullOrEmpty(selectedCarId) || catalog == null) return fallback;
            int index = catalog.IndexOf(selectedCarId);
            // A saved id found at index 1 gives 1. An id the catalog no longer has falls back to
            // the clamped index.
            return index >= 0 ? index : fallback;
        }

        /// <summary>Stop driving and take the car off the horizon until training starts again.</summary>
        public void EndTraining()
        {
            IsTraining = false;
            _vehicle?.Dispose();
            _vehicle = null;
            // Runs with _vehicle already null, so SelectTrack only rebuilds the ground and clears
            // the canvas.
            SelectTrack("arena");
        }

        public VehicleController SelectVehicle(int index)
        {
            EnsureInitialised();
            // Invalid input returns null and leaves the current car in place.
            if (_catalog == null || index < 0 || index >= _catalog.Count) return null;

            VehicleDefinition source = _catalog.At(index);
            if (source == null) return null;

            // The player's saved tuning from the store is applied on top of the catalog
            // definition.
            VehicleDefinition tuned = CarTuning.Materialise(TuningStore, source);

            // The old car is disposed and the previous tuned definition destroyed before the new
            // one is built.
            _vehicle?.Dispose();
            _vehicle = null;
            if (_tunedDefinition != null) Destroy(_tunedDefinition);
            _tunedDefinition = tuned;

            ResolveSpawn(out Vector3 spawnPosition, out Quaternion spawnRotation);

            // The car is parented under this component and given the active track's ground probe
            // and the current visual style.
            _vehicle = PrototypeVehicleFactory.Build(
                tuned, spawnPosition, spawnRotation, transform, GroundProbeFor(ActiveTrack), _visualStyle);
            // AutoStep is off because FixedUpdate steps the car itself after applying the driver
            // aids.
            _vehicle.Controller.AutoStep = false;
            _vehicle.VisualRig?.SetBodyColour(tuned.BodyColor);
            if (_teamController != null)
                _vehicle.VisualRig?.SetTeamColour(_teamController.ActiveColor);

            // The spawn report is written only in debug builds.
            if (Debug.isDebugBuild) CarSpawnReport.Write(tuned, TuningStore);

            // Set only after a successful build, so a rejected index keeps the old value.
            ActiveVehicleIndex = index;
            if (_paintApplicator != null) _paintApplicator.SetVehicle(_vehicle.FootprintProvider);
            if (_followCamera != null) _followCamera.SetTarget(_vehicle.Root.transform);

            // A new audio synth is added to each new root, bound to its controller and car id.
            _vehicle.Root.AddComponent<VehicleAudioSynth>().Bind(_vehicle.Controller, tuned.Id);

            VehicleChanged?.Invoke(_vehicle.Controller);
            return _vehicle.Controller;
        }

        public VehicleController SelectVehicle(string id)
        {
            if (_catalog == null) return null;
            int index = _catalog.IndexOf(id);
            // An unknown id returns null without touching the current car.
            return index < 0 ? null : SelectVehicle(index);
        }

        /// <summary>UI command for returning an altered isolated car to the grid.</summary>
        public void RespawnCar()
        {
            RespawnVehicle();
        }

        /// <summary>
        /// Below this height the car has left the surface and is past help, once it has stayed
        /// there for <see cref="FallingTicksBeforeRecovery"/> physics ticks in a row.
        /// </summary>
        public const float BelowTheWorldMetres = -1f;
        /// <summary>
        /// With a 0.02 s fixed step, 30 ticks is 0.6 s below the threshold.
        /// </summary>
        public const int FallingTicksBeforeRecovery = 30;
        private int _fallingTicks;

        /// <summary>
        /// Returns to the grid once the car has held below the world for the whole window. A
        /// single low tick never triggers it.
        /// </summary>
        private bool RecoverIfItLeftTheWorld()
        {
            if (_vehicle?.Controller == null) return false;
            // Any tick above -1 m resets the count. A height of exactly -1 m counts as falling.
            if (_vehicle.Controller.State.Position.y > BelowTheWorldMetres)
            {
                _fallingTicks = 0;
                return false;
            }
            // The pre-increment means the 30th consecutive low tick is the one that triggers
            // recovery.
            if (++_fallingTicks < FallingTicksBeforeRecovery) return false;

            Debug.Log($"[treino] o carro caiu para {_vehicle.Controller.State.Position.y:F1} m — "
                      + "a recomeçar na grelha.");
            _fallingTicks = 0;
            RespawnVehicle();
            // Returning true makes FixedUpdate skip stepping on the recovery tick.
            return true;
        }

        public void RespawnVehicle()
        {
            // With no car there is nothing to move.
            if (_vehicle?.Controller == null) return;

            ResolveSpawn(out Vector3 position, out Quaternion rotation);
            // The spawn point is ground level, so the root is raised by the definition's resting
            // height.
            _vehicle.Controller.Respawn(
                position + Vector3.up * _vehicle.Definition.RestingRootHeight,
                rotation);
            _paintApplicator?.ResetStroke();
            // Every respawn, manual or from recovery, restarts the launch hold.
            BeginLaunchHold();
        }

        /// <summary>Seconds left in the pre-race hold; zero once the car may move.</summary>
        public float LaunchHoldRemaining { get { return _launchHoldRemaining; } }

        /// <summary>
        /// Counts down in AdvanceLaunchHold. Zero means the car is free to move.
        /// </summary>
        private float _launchHoldRemaining;

        private void BeginLaunchHold()
        {
            if (_vehicle?.Controller == null) return;
            // A negative LaunchHoldSeconds clamps to 0, and a zero hold leaves the car free at
            // once.
            _launchHoldRemaining = Mathf.Max(0f, LaunchHoldSeconds);
            _vehicle.Controller.HeldOnGrid = _launchHoldRemaining > 0f;
        }

        /// <summary>
        /// Releases the hold when its time is up.
        /// </summary>
        private void AdvanceLaunchHold(float deltaTime)
        {
            if (_launchHoldRemaining <= 0f) return;
            // It counts down by the fixed step: a 3 s hold at 0.02 s per tick releases after 150
            // ticks. Only FixedUpdate calls this, and only with a car present.
            _launchHoldRemaining = Mathf.Max(0f, _launchHoldRemaining - deltaTime);
            if (_launchHoldRemaining <= 0f) _vehicle.Controller.HeldOnGrid = false;
        }

        /// <summary>
        /// Keeps the car on the driveable footprint: a circuit is held by its barriers, the
        /// arena by its square bounds. Position and velocity are corrected only when contained.
        /// </summary>
        private void ContainWithinArena()
        {
            VehicleController controller = _vehicle?.Controller;
            if (controller == null || _vehicle.Definition == null) return;

            VehicleDefinition definition = _vehicle.Definition;
            CarState state = controller.State;
            Vector3 position = state.Position;
            Vector3 velocity = state.LinearVelocity;
            // The footprint is width by length; it is passed together with the yaw in degrees.
            var footprint = new Vector2(definition.OverallWidth, definition.OverallLength);
            TrackSurfaceMap trackMap = ActiveTrack.SurfaceMap;
            // Tracks with a surface map use their barriers. Others use the square arena bound at
            // the active track's half extent.
            bool contained = trackMap != null
                ? TrackBarriers.Contain(trackMap, ref position, ref velocity, footprint,
                    state.Rotation.eulerAngles.y)
                : ArenaLayout.Contain(ref position, ref velocity, footprint,
                    state.Rotation.eulerAngles.y, wallHalfExtentMeters: ActiveTrack.HalfExtentMeters);
            // An unchanged car is left alone. Only a corrected position and velocity are written
            // back through the controller.
            if (!contained) return;

            state.Position = position;
            state.LinearVelocity = velocity;
            controller.State = state;
        }

        /// <summary>
        /// A circuit spawns at its map's grid position. In the arena a placed spawn point wins;
        /// otherwise the selected team decides which end of the arena to stand at.
        /// </summary>
        private void ResolveSpawn(out Vector3 position, out Quaternion rotation)
        {
            // TeamB maps to side 1; every other case, including no team controller, maps to side
            // 0.
            int side = _teamController != null && _teamController.ActiveTeam == MimeLin.Paint.Ownership.PaintOwner.TeamB ? 1 : 0;
            ArenaSpawnSide spawn = ArenaSpawn.SideOf(side);
            TrackSurfaceMap map = ActiveTrack.SurfaceMap;
            // A map's grid position overrides both the team side and the scene spawn point.
            if (map != null)
            {
                position = map.SpawnPosition;
                rotation = Quaternion.Euler(0f, map.SpawnHeadingDegrees, 0f);
                return;
            }
            // sqrMagnitude > 0.01 means more than 0.1 m from the origin, so a spawn point left at
            // the origin counts as unplaced.
            bool scenePlaced = _spawnPoint != null
                               && _spawnPoint.position.sqrMagnitude > 0.01f;
            position = scenePlaced ? _spawnPoint.position : ArenaSpawn.PositionOf(spawn);
            rotation = scenePlaced ? _spawnPoint.rotation : ArenaSpawn.RotationOf(spawn);
        }

        public void ClearCanvas()
        {
            // Input or UI can call this before Awake; this guarantees Ownership is not null.
            EnsureInitialised();
            Ownership.Clear();
            _paintApplicator?.ResetStroke();
            _visualPaint?.Clear();
        }

        public void ToggleTeam()
        {
            // Only the car's team colour changes now; the spawn end follows the new team at the
            // next respawn.
            _teamController?.Toggle();
            if (_teamController != null)
                _vehicle?.VisualRig?.SetTeamColour(_teamController.ActiveColor);
        }

        // Pausing stops FixedUpdate from stepping the car; a single step can be requested.

        public void TogglePhysicsPause()
        {
            _physicsPaused = !_physicsPaused;
        }

        public void RequestSingleStep()
        {
            _stepRequested = true;
        }

        // The car is stepped here at the fixed physics rate: input is read, passed through the
        // driver aids and handed to the controller.

        private void FixedUpdate()
        {
            // Without a car there is nothing to step.
            if (_vehicle?.Controller == null) return;

            if (_physicsPaused && !_stepRequested)
            {
                // Clear throttle while the step is held so a held key cannot keep
                // accelerating once FixedUpdate resumes to step.
                _vehicle.Controller.SetInput(CarInput.Neutral);
                return;
            }
            // The request is consumed here, so a paused game advances exactly one tick.
            _stepRequested = false;

            // A car that is recovered this tick is not stepped or painted until the next tick.
            if (RecoverIfItLeftTheWorld()) return;

            float fixedDeltaTime = Time.fixedDeltaTime;
            CarInput input = _input != null ? _input.Read(fixedDeltaTime) : CarInput.Neutral;
            // A canonical driver may declare its own aids. Without that declaration, its input
            // passes through unaided.
            bool canonicalDriver = _input != null && _input.Canonical != null;
            RawInput = input;
            var declared = _input?.Canonical as IDeclaresDriverAids;
            SteeringAssist.Settings? steeringAssist = declared?.DeclaredAssist;
            // The tuned definition is preferred, falling back to the instance's definition.
            VehicleDefinition definition = _tunedDefinition != null
                                               ? _tunedDefinition
                                               : _vehicle.Definition;
            // There are three cases: a canonical driver that declares an assist gets the aid chain
            // with its declared assist and traction, a canonical driver without one gets raw
            // input, and the reader otherwise gets the chain with its own steering settings, or
            // defaults when no reader exists.
            input = canonicalDriver
                ? (steeringAssist.HasValue
                    ? DriverAidChain.Apply(input, _vehicle.Controller.State, definition,
                        steeringAssist.Value, declared.DeclaredTraction, ref _aids, fixedDeltaTime)
                    : input)
                : DriverAidChain.Apply(input, _vehicle.Controller.State, definition,
                    _input != null ? _input.SteeringSettings
                                   : SteeringAssist.Settings.Default,
                    ref _aids, fixedDeltaTime);
            // LastInput and the throttle readout hold input after the aids; RawInput holds it
            // before.
            _lastThrottle = input.Throttle;
            LastInput = input;
            _vehicle.Controller.SetInput(input);
            _vehicle.Controller.Step(fixedDeltaTime);
            // The hold is advanced after the step, so the tick on which it expires was still held.
            AdvanceLaunchHold(fixedDeltaTime);
            // Containment runs after the step, correcting wherever the step left the car.
            ContainWithinArena();

            // On a respawn tick the flag is cleared and the stroke reset, and painting is skipped.
            if (_vehicle.Controller.IsRespawning)
            {
                _vehicle.Controller.ClearRespawnFlag();
                _paintApplicator?.ResetStroke();
                return;
            }

            // Painting samples only on tracks that paint territory, for the active team.
            if (_paintApplicator != null && _teamController != null && ActiveTrack.PaintsTerritory)
                _paintApplicator.Sample(_teamController.ActiveTeam, fixedDeltaTime);
        }
    }
}
