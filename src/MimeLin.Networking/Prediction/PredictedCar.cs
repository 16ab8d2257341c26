using MimeLin.Core;
using MimeLin.Simulation;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Networking.Prediction
{
    /// <summary>Result of applying one authoritative server state to the prediction.</summary>
    public readonly struct ReconciliationResult
    {
        /// <summary>Position distance in metres between the authoritative state and the local prediction of that tick.</summary>
        public readonly float PositionErrorMeters;

        /// <summary>Number of ticks that were re-simulated. Zero when the local history already agreed.</summary>
        public readonly int RollbackDepth;

        /// <summary>True when the prediction was adjusted (threshold exceeded, or the server was ahead).</summary>
        public readonly bool RolledBack;

        public ReconciliationResult(float positionErrorMeters, int rollbackDepth, bool rolledBack)
        {
            PositionErrorMeters = positionErrorMeters;
            RollbackDepth = rollbackDepth;
            RolledBack = rolledBack;
        }
    }

    /// <summary>
    /// Client-side prediction with server reconciliation for one owned car.
    ///
    /// Every predicted tick the car stores its authoritative-model state and the input that produced it, then
    /// integrates exactly as the server does. When an owned snapshot arrives the prediction compares itself against
    /// the stored state at the snapshot's tick; when separation exceeds the tolerance (or the tick is already past
    /// the local prediction) the client rewinds and re-simulates the recorded inputs forward. Car contacts
    /// correct against the most recent snapshot of the other cars, held via <see cref="SetNeighbour"/>; deeper
    /// divergence is absorbed by reconciliation.
    /// </summary>
    public sealed class PredictedCar
    {
        /// <summary>
        /// At 60 Hz this is about 2.1 s of history. Snapshots older than that are adopted rather
        /// than compared.
        /// </summary>
        public const int HistoryTicks = 128;

        /// <summary>Position error below which a snapshot is accepted without rollback, metres.</summary>
        public const float PositionToleranceMeters = 0.02f;

        /// <summary>Rotation error below which a snapshot is accepted without rollback, degrees.</summary>
        public const float RotationToleranceDegrees = 1f;

        /// <summary>
        /// States and inputs are keyed by tick, so replay can pair each tick's input with the state
        /// before it.
        /// </summary>
        private readonly TickRingBuffer<CarState> _states = new TickRingBuffer<CarState>(HistoryTicks);
        private readonly TickRingBuffer<CarInput> _inputs = new TickRingBuffer<CarInput>(HistoryTicks);

        /// <summary>The last tick the prediction produced.</summary>
        public Tick CurrentTick { get; private set; }

        /// <summary>The current predicted (or last reconciled) state.</summary>
        public CarState State { get; private set; }

        /// <summary>True once a spawn or authoritative state established the simulation context.</summary>
        public bool HasContext => _hasContext;

        /// <summary>Rollbacks since <see cref="ResetMetrics"/>.</summary>
        public int RollbackCount { get; private set; }

        /// <summary>Sum of replayed ticks across rollbacks since <see cref="ResetMetrics"/>.</summary>
        public long TotalRollbackDepth { get; private set; }

        /// <summary>Position error of the most recent reconciliation, metres.</summary>
        public float LastErrorMeters { get; private set; }

        /// <summary>Running mean of prediction error across reconciliations, metres.</summary>
        public float MeanErrorMeters { get; private set; }

        /// <summary>Peak prediction error since <see cref="ResetMetrics"/>, metres.</summary>
        public float PeakErrorMeters { get; private set; }

        /// <summary>Reconciliations performed since <see cref="ResetMetrics"/>.</summary>
        public int ReconciliationCount { get; private set; }

        /// <summary>Average replayed ticks per rollback.</summary>
        public float AverageRollbackDepth => RollbackCount == 0 ? 0f : (float)TotalRollbackDepth / RollbackCount;

        /// <summary>Fraction of reconciliations that required a rollback.</summary>
        public float RollbackRatio => ReconciliationCount == 0 ? 0f : (float)RollbackCount / ReconciliationCount;

        private SimulationContext _context;
        private bool _hasContext;

        public PredictedCar()
        {
            Reset();
        }

        /// <summary>Adopts an authoritative state as the new prediction origin and discards all history.</summary>
        public void Adopt(Tick tick, in CarState state, in SimulationContext context)
        {
            // Adopting clears both histories, so inputs recorded for ticks after the adopted one
            // are discarded.
            _context = context;
            _hasContext = true;
            _states.Clear();
            _inputs.Clear();
            CurrentTick = tick;
            State = state;
            // The adopted state is stored at its tick so a later Reconcile for that tick has
            // something to compare against.
            _states.Set(tick, state);
        }

        /// <summary>
        /// Toggles the structurally held flag on the established context — for example when the car drove out of the
        /// nearby paint area. No-op before a context is established.
        /// </summary>
        public void SetHeldOnGrid(bool held)
        {
            if (!_hasContext) return;
            _context = _context.Holding(held);
        }

        /// <summary>Advances the prediction one tick with the given input and records both.</summary>
        public CarState Predict(Tick tick, in CarInput input)
        {
            // Without a context nothing is stepped or recorded.
            if (!_hasContext) return State;

            // The input is recorded before stepping so a replay can feed exactly the same input.
            _inputs.Set(tick, input);
            CarState next = State;
            // State is a property and cannot be passed by ref, so a local copy is stepped.
            next = CarSimulation.Step(ref next, in input, in _context);
            // Contacts are resolved here and in Replay alike, so a replay reproduces the same
            // per-tick work as prediction.
            State = ResolveContacts(in next);
            CurrentTick = tick;
            _states.Set(tick, State);
            return State;
        }

        /// <summary>
        /// Applies the authoritative state for <paramref name="serverTick"/>: compares it to the stored prediction at
        /// that tick, and replays recorded inputs forward when the difference exceeds tolerance or the local
        /// prediction has not yet reached that tick.
        /// </summary>
        public ReconciliationResult Reconcile(Tick serverTick, in CarState serverState)
        {
            if (!_hasContext)
                return new ReconciliationResult(0f, 0, false);

            // Counted before the early returns, so adoptions also add to the denominator of
            // RollbackRatio.
            ReconciliationCount++;

            // Adopting here reports RolledBack with zero error and zero depth, because there is no
            // local state to compare.
            if (serverTick.IsAfter(CurrentTick))
            {
                // The client has not simulated this tick yet — adopt it and let the next Predict call continue.
                Adopt(serverTick, serverState, _context);
                RollbackCount++;
                return new ReconciliationResult(0f, 0, true);
            }

            // Missing when the tick has fallen out of the 128-tick history or was cleared by an
            // Adopt.
            if (!_states.TryGet(serverTick, out CarState predicted))
            {
                // Too old to compare; accept the authoritative state directly.
                Adopt(serverTick, serverState, _context);
                RollbackCount++;
                return new ReconciliationResult(0f, 0, true);
            }

            float position = Vector3.Distance(predicted.Position, serverState.Position);
            float rotation = Quaternion.Angle(predicted.Rotation, serverState.Rotation);
            LastErrorMeters = position;
            PeakErrorMeters = Mathf.Max(PeakErrorMeters, position);
            // Exponential average with weight 0.1, not an arithmetic mean over all
            // reconciliations.
            MeanErrorMeters += 0.1f * (position - MeanErrorMeters);

            // Both limits must hold. For example, 0.015 m and 0.5° are accepted, while 0.03 m or
            // 1.5° triggers a replay.
            if (position <= PositionToleranceMeters && rotation <= RotationToleranceDegrees)
            {
                // The stored entry takes the authoritative value, but the current State is not
                // touched.
                _states.Set(serverTick, serverState);
                return new ReconciliationResult(position, 0, false);
            }

            return Replay(serverTick, serverState, position);
        }

        private ReconciliationResult Replay(Tick serverTick, in CarState serverState, float positionError)
        {
            // The end tick is captured before the loop. It is restored afterwards, so the
            // prediction finishes on the same tick it was on.
            Tick end = CurrentTick;
            CarState state = serverState;
            _states.Set(serverTick, state);
            int depth = 0;
            // Replays serverTick+1 through end inclusive. For example, server 100 and current 105
            // replay 101..105, depth 5. If serverTick equals end, the state is just replaced with
            // depth 0.
            for (Tick tick = serverTick.Next; !tick.IsAfter(end); tick = tick.Next)
            {
                // A tick with no recorded input is replayed with CarInput.Neutral.
                CarInput input = _inputs.TryGet(tick, out CarInput recorded) ? recorded : CarInput.Neutral;
                CarState next = state;
                next = CarSimulation.Step(ref next, in input, in _context);
                // Neighbours still hold their latest received states, not their states at the
                // replayed tick.
                state = ResolveContacts(in next);
                _states.Set(tick, state);
                depth++;
            }

            State = state;
            CurrentTick = end;
            RollbackCount++;
            TotalRollbackDepth += depth;
            return new ReconciliationResult(positionError, depth, true);
        }

        // --- Car-collision prediction ------------------------------------------------------------

        /// <summary>
        /// Neighbour cars for collision resolution, indexed by match slot with the local car itself always at index 0.
        /// Other entries hold the most recent authoritative state received for that slot; a new non-local state only
        /// replaces the entry.
        /// </summary>
        public CarState[] Neighbours { get; private set; }

        /// <summary>Whether the matching <see cref="Neighbours"/> entry holds a real car.</summary>
        public bool[] NeighboursOccupied { get; private set; }

        /// <summary>Enables car-vs-car collisions with the given definition. Sizes storage for <paramref name="maxPlayers"/> remote cars.</summary>
        public void EnableCollisions(VehicleDefinition definition, int maxPlayers)
        {
            _collisionDefinition = definition;
            // One extra entry because index 0 is reserved for the local car.
            Neighbours = new CarState[maxPlayers + 1];
            NeighboursOccupied = new bool[maxPlayers + 1];
        }

        /// <summary>Stores the authoritative state of another occupied match slot as a collision neighbour.</summary>
        public void SetNeighbour(int index, in CarState state, bool occupied)
        {
            // Index 0 and out-of-range indices are ignored. Before EnableCollisions the call does
            // nothing.
            if (Neighbours == null || index <= 0 || index >= Neighbours.Length) return;
            Neighbours[index] = state;
            NeighboursOccupied[index] = occupied;
        }

        private VehicleDefinition _collisionDefinition;

        private CarState ResolveContacts(in CarState state)
        {
            if (_collisionDefinition == null || Neighbours == null) return state;

            // The local car is written into index 0 on every call, and the resolved result is read
            // back from that same index.
            Neighbours[0] = state;
            NeighboursOccupied[0] = true;
            CarCollisions.Resolve(Neighbours, NeighboursOccupied, _collisionDefinition, null);
            return Neighbours[0];
        }

        /// <summary>Returns the recorded predicted state at a tick, if still within history.</summary>
        public bool TryGetStateAt(Tick tick, out CarState state) => _states.TryGet(tick, out state);

        /// <summary>Resets rollback and error counters without touching prediction state.</summary>
        public void ResetMetrics()
        {
            RollbackCount = 0;
            TotalRollbackDepth = 0;
            ReconciliationCount = 0;
            PeakErrorMeters = 0f;
            MeanErrorMeters = 0f;
            LastErrorMeters = 0f;
        }

        /// <summary>
        /// Collision settings and neighbour entries survive a reset; only prediction state and
        /// metrics are cleared.
        /// </summary>
        public void Reset()
        {
            _states.Clear();
            _inputs.Clear();
            _hasContext = false;
            CurrentTick = Tick.Zero;
            State = default;
            ResetMetrics();
        }
    }
}
