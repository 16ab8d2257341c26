using System;
using MimeLin.Core;
using MimeLin.Vehicle.Simulation.Contact;
using MimeLin.Simulation.Paint;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Match simulation: per-slot cars stepped at a fixed tick rate from Core inputs, with no
    /// UnityEngine.Physics queries.
    /// </summary>
    public sealed class MatchSimulation
    {
        private readonly CarState[] _states;
        private readonly CarInput[] _inputs;
        private readonly CarStepTelemetry[] _telemetry;
        private readonly bool[] _occupied;
        private readonly SimulationContext[] _contexts;
        private bool _carsHeldOnGrid;
        /// <summary>
        /// Allocated on the first call to TrackCarsOutsideTheWorld, not in the constructor.
        /// </summary>
        private bool[] _reportedOutside;

        public const int StagePhysics = 0;
        public const int StagePaint = 1;

        /// <summary>
        /// Half the side of the world's ground, in metres. Derived from the barrier map when one
        /// is given.
        /// </summary>
        public float GroundHalfExtentMeters { get; set; } = ArenaLayout.GroundHalfExtentMeters;
        private readonly System.Diagnostics.Stopwatch _collisionClock = new System.Diagnostics.Stopwatch();
        private MimeLin.Vehicle.Config.VehicleDefinition _collisionDefinition;
        /// <summary>Set by <see cref="EnableCollisions"/> from the single car definition: cars are the same shape as the player's.</summary>
        public bool CollisionsEnabled { get; private set; }
        /// <summary>Overlaps resolved by the most recent <see cref="Step"/>. Zero when collisions are off.</summary>
        public int LastStepContacts { get; private set; }
        /// <summary>Every overlap resolved since creation.</summary>
        public long TotalContacts { get; private set; }
        /// <summary>Highest <see cref="LastStepContacts"/> seen.</summary>
        public int PeakStepContacts { get; private set; }
        /// <summary>Time spent in the last step's collision pass.</summary>
        public double LastStepCollisionMilliseconds { get; private set; }
        /// <summary>
        /// Cars whose centre is past the ground edge or below the ground, as of the last step.
        /// </summary>
        public int CarsOutsideTheWorld { get; private set; }
        /// <summary>
        /// Fired once per car the moment it leaves the ground, with its slot index and position.
        /// </summary>
        public Action<int, Vector3> CarLeftTheWorld { get; set; }
        /// <summary>Boundary resolutions since creation — a wall that is always active is suspect.</summary>
        public long BoundaryHits { get; private set; }
        /// <summary>Receives every contact resolved by the collision pass.</summary>
        public Action<CollisionEvent> CollisionObserver { get; set; }
        public int MaxPlayers { get; }
        /// <summary>The ground every car probes.</summary>
        public IGroundProbe GroundProbe { get; }
        /// <summary>
        /// The track's surface map, when it has one. Cars are then contained by its barriers
        /// instead of the square arena wall.
        /// </summary>
        public TrackSurfaceMap Barriers { get; }
        public float DeltaTime { get; }
        public Tick CurrentTick { get; private set; }
        public int OccupiedSlots { get; private set; }

        /// <summary>
        /// Returns false for out-of-range slots rather than throwing, unlike GetState, which
        /// indexes the array directly. Step passes it to paint.
        /// </summary>
        public bool IsOccupied(int slot) => slot >= 0 && slot < MaxPlayers && _occupied[slot];
        public CarState GetState(int slot) => _states[slot];

        /// <summary>
        /// Last step's per-axle / average grip used during solve for <paramref name="slot"/>.
        /// This is the source for the HUD traction readout.
        /// </summary>
        public CarStepTelemetry GetTelemetry(int slot) => _telemetry[slot];
        public CarInput GetInput(int slot) => _inputs[slot];

        public MatchSimulation(int maxPlayers, IGroundProbe groundProbe,
            TrackSurfaceMap barriers = null, float deltaTime = 1f / 60f)
        {
            if (maxPlayers <= 0) { throw new ArgumentOutOfRangeException(nameof(maxPlayers)); }
            MaxPlayers = maxPlayers;
            GroundProbe = groundProbe ?? throw new ArgumentNullException(nameof(groundProbe));
            Barriers = barriers;
            DeltaTime = deltaTime;
            if (barriers != null)
            {
                // The map's side decides the ground envelope.
                GroundHalfExtentMeters = barriers.SideMeters * 0.5f;
            }
            _states = new CarState[maxPlayers];
            _inputs = new CarInput[maxPlayers];
            _telemetry = new CarStepTelemetry[maxPlayers];
            _occupied = new bool[maxPlayers];
            _contexts = new SimulationContext[maxPlayers];
        }

        /// <summary>
        /// Occupies <paramref name="slot"/> with a car built from <paramref name="definition"/>.
        /// </summary>
        public void Spawn(int slot, MimeLin.Vehicle.Config.VehicleDefinition definition, Vector3 groundPosition, Quaternion rotation)
        {
            RequireSlot(slot);
            if (definition == null) { throw new ArgumentNullException(nameof(definition)); }
            // Spawning into an already occupied slot replaces the car without counting it twice.
            if (!_occupied[slot]) { OccupiedSlots++; }
            _occupied[slot] = true;
            // The context takes the hold flag as it stands now. Later changes reach it through the
            // CarsHeldOnGrid setter.
            _contexts[slot] = new SimulationContext(definition, GroundProbe, DeltaTime,
                new Vector3(0f, -9.81f, 0f), 0.05f, _carsHeldOnGrid, true);
            _states[slot] = CarState.AtRest(definition, groundPosition, rotation);
            _inputs[slot] = CarInput.Neutral;
            _telemetry[slot] = default;
        }

        public void Despawn(int slot)
        {
            RequireSlot(slot);
            if (!_occupied[slot]) { return; }
            _occupied[slot] = false;
            OccupiedSlots--;
            _states[slot] = default;
            _inputs[slot] = CarInput.Neutral;
            _telemetry[slot] = default;
        }

        public void SetInput(int slot, in CarInput input)
        {
            RequireSlot(slot);
            // Inputs may be set on an empty slot. They are kept until Spawn or Despawn resets
            // them, and Step reads them only for occupied slots.
            _inputs[slot] = input;
        }

        /// <summary>
        /// Replaces a slot's state wholesale (used by rollback and snapshot application).
        /// </summary>
        public void SetState(int slot, in CarState state)
        {
            RequireSlot(slot);
            _states[slot] = state;
        }

        public PaintSimulation Paint { get; private set; }
        public bool IsPainting { get; set; }

        /// <summary>True while held cars stay planted on the grid.</summary>
        public bool CarsHeldOnGrid
        {
            get => _carsHeldOnGrid;
            set
            {
                if (_carsHeldOnGrid == value) { return; }
                _carsHeldOnGrid = value;
                for (int slot = 0; slot < MaxPlayers; slot++)
                {
                    // Every slot is updated, so cars spawned before the change follow the new
                    // value too.
                    _contexts[slot] = _contexts[slot].Holding(value);
                }
            }
        }

        public PaintSimulation EnablePaint()
        {
            return Paint ?? (Paint = new PaintSimulation(MaxPlayers));
        }

        /// <summary>
        /// Opts the match into paint on a caller-supplied grid.
        /// </summary>
        public PaintSimulation EnablePaint(PaintGrid grid)
        {
            return Paint ?? (Paint = new PaintSimulation(MaxPlayers, grid));
        }

        /// <summary>
        /// Makes the overlap pass part of the tick.
        ///
        /// Takes the match's single car definition: cars are the same shape as the player's.
        /// A null definition turns collisions off.
        /// </summary>
        public void EnableCollisions(MimeLin.Vehicle.Config.VehicleDefinition definition)
        {
            _collisionDefinition = definition;
            CollisionsEnabled = definition != null;
        }
        public Action StageBegin { get; set; }
        public Action<int> StageEnd { get; set; }

        /// <summary>
        /// Counts cars outside the ground and reports each one on the first step it is out.
        /// </summary>
        private void TrackCarsOutsideTheWorld()
        {
            if (_reportedOutside == null)
            {
                _reportedOutside = new bool[MaxPlayers];
            }
            int outside = 0;
            for (int slot = 0; slot < MaxPlayers; slot++)
            {
                if (!_occupied[slot])
                {
                    // Clearing the flag for empty and inside cars means a car that leaves again,
                    // or a new car in the slot, is reported afresh.
                    _reportedOutside[slot] = false;
                    continue;
                }
                var position = _states[slot].Position;
                // Uses this instance's half-extent, which a barrier map may have set. A car more
                // than 1 m below height zero also counts as outside.
                bool isOutside = Mathf.Abs(position.x) > GroundHalfExtentMeters
                    || Mathf.Abs(position.z) > GroundHalfExtentMeters
                    || position.y < -1f;
                if (!isOutside)
                {
                    _reportedOutside[slot] = false;
                    continue;
                }
                outside++;
                if (!_reportedOutside[slot])
                {
                    _reportedOutside[slot] = true;
                    CarLeftTheWorld?.Invoke(slot, position);
                }
            }
            CarsOutsideTheWorld = outside;
        }
        public void Step()
        {
            StageBegin?.Invoke();
            for (int slot = 0; slot < MaxPlayers; slot++)
            {
                if (_occupied[slot])
                {
                    // Each car is stepped only from its own state and input, so the slot order
                    // does not change this pass.
                    _states[slot] = CarSimulation.Step(in _states[slot], in _inputs[slot],
                        in _contexts[slot], out _telemetry[slot]);
                }
            }

            // Overlaps are resolved BEFORE the boundary, so a crash that pushes a car through a
            // wall is still clipped afterwards.
            if (CollisionsEnabled)
            {
                _collisionClock.Restart();
                LastStepContacts = CarCollisions.Resolve(_states, _occupied, _collisionDefinition, CollisionObserver);
                _collisionClock.Stop();
                LastStepCollisionMilliseconds = _collisionClock.Elapsed.TotalMilliseconds;
                TotalContacts += LastStepContacts;
                if (LastStepContacts > PeakStepContacts) { PeakStepContacts = LastStepContacts; }
            }
            else
            {
                LastStepContacts = 0;
                LastStepCollisionMilliseconds = 0d;
            }

            for (int slot = 0; slot < MaxPlayers; slot++)
            {
                if (!_occupied[slot])
                {
                    continue;
                }
                var state = _states[slot];
                var position = state.Position;
                var velocity = state.LinearVelocity;
                // With collisions off there is no definition, so the wall test treats the car as a
                // point.
                var bodySize = _collisionDefinition != null
                    ? new Vector2(_collisionDefinition.OverallWidth, _collisionDefinition.OverallLength)
                    : Vector2.zero;
                bool clipped = Barriers != null
                    ? TrackBarriers.Contain(Barriers, ref position, ref velocity, bodySize,
                        state.Rotation.eulerAngles.y, ArenaLayout.WallRestitution,
                        SimulationTickClock.FixedDeltaTime, ArenaLayout.WallTangentialDampingPerSecond)
                    : ArenaLayout.Contain(ref position, ref velocity, bodySize,
                        state.Rotation.eulerAngles.y, ArenaLayout.WallRestitution,
                        SimulationTickClock.FixedDeltaTime, ArenaLayout.WallTangentialDampingPerSecond,
                        ArenaLayout.WallHalfExtentMeters);
                // States are written back only when the wall moved the car. Untouched cars keep
                // the state produced by the step and the collision pass.
                if (clipped)
                {
                    state.Position = position;
                    state.LinearVelocity = velocity;
                    _states[slot] = state;
                    BoundaryHits++;
                }
            }
            // Runs after containment, so the outside count uses final positions.
            TrackCarsOutsideTheWorld();
            StageEnd?.Invoke(StagePhysics);

            StageBegin?.Invoke();
            // Paint runs after physics and reads the contained states.
            Paint?.Step(IsOccupied, GetState, IsPainting);
            StageEnd?.Invoke(StagePaint);
            // The tick advances last, so a Hash taken after Step includes the new tick.
            CurrentTick = CurrentTick.Next;
        }

        /// <summary>Rewinds only the tick clock; callers re-apply authoritative states and re-step.</summary>
        public void RewindTo(Tick tick)
        {
            // States are not touched here.
            CurrentTick = tick;
        }

        /// <summary>
        /// Folds the tick, then every slot in ascending order (zero for an empty slot), into a
        /// single FNV-1a-64 value.
        /// </summary>
        public ulong Hash()
        {
            // The first argument is the FNV-1a 64-bit offset basis.
            ulong hash = StateHash.Combine(14695981039346656037UL, (ulong)CurrentTick.Value);
            for (int slot = 0; slot < MaxPlayers; slot++)
            {
                // Slots are folded in index order, so the same cars in different slots produce a
                // different hash.
                hash = StateHash.Combine(hash,
                    _occupied[slot] ? StateHash.Of(in _states[slot]) : 0UL);
            }
            return hash;
        }

        public bool IsFinite()
        {
            for (int slot = 0; slot < MaxPlayers; slot++)
            {
                // Empty slots are skipped, so their default state never fails the check.
                if (_occupied[slot] && !_states[slot].IsFinite()) { return false; }
            }
            return true;
        }

        private void RequireSlot(int slot)
        {
            if (slot < 0 || slot >= MaxPlayers)
            {
                throw new ArgumentOutOfRangeException(nameof(slot), slot,
                    $"Slot must be in [0, {MaxPlayers}).");
            }
        }
    }
}
