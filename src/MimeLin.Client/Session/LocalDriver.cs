using MimeLin.Core;
using MimeLin.Networking.Prediction;
using MimeLin.Networking.Protocol;
using MimeLin.Simulation;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Client.Session
{
    /// <summary>
    /// Turns local input into a send, and server snapshots into corrections.
    /// </summary>
    public sealed class LocalDriver
    {
        private readonly MatchConnection _connection;
        private readonly PredictedCar _car = new PredictedCar();
        private readonly PredictionSmoothing _smoothing = new PredictionSmoothing();
        private VehicleDefinition _definition;
        private IGroundProbe _groundProbe;

        /// <summary>Lets the ground probe arrive after the driver. A null probe is ignored.</summary>
        public void UseGroundProbe(IGroundProbe groundProbe)
        {
            if (groundProbe != null) _groundProbe = groundProbe;
        }
        /// <summary>
        /// Each bundle carries up to this many of the most recent inputs, oldest first, so one
        /// tick's input rides in up to three consecutive sends.
        /// </summary>
        private const int RedundantInputs = 3;
        // The simulation's fixed step: 60 ticks per second.
        private const float TickSeconds = SimulationTickClock.FixedDeltaTime;
        /// <summary>
        /// At 60 ticks per second, eight ticks cover a frame of about 133 ms; time beyond that in
        /// one frame is dropped below rather than run.
        /// </summary>
        private const int MaxPredictionStepsPerFrame = 8;

        private readonly System.Collections.Generic.Queue<QuantizedCarInput> _recentInputs =
            new System.Collections.Generic.Queue<QuantizedCarInput>(RedundantInputs);

        private double _accumulatorSeconds;
        /// <summary>
        /// The simulated state before the most recent predicted tick.
        ///
        /// Kept so the rendered pose can be interpolated across the tick that produced it
        /// (<see cref="RenderPoseInterpolation"/>); <see cref="Car"/> keeps only the latest state.
        /// </summary>
        private CarState _previousState;
        private bool _hasPreviousState;
        private float _renderAlpha;

        private bool _started;
        private Tick _lastAppliedServerTick;
        private float _lastThrottle;

        public LocalDriver(MatchConnection connection, VehicleDefinition definition,
                           IGroundProbe groundProbe)
        {
            _connection = connection;
            _definition = definition;
            _groundProbe = groundProbe;
            _car.EnableCollisions(definition, 16);

            // A full state from the server replaces the local car outright.
            _connection.World.FullStateApplied += OnFullState;
        }

        private void OnFullState(FullStateSnapshotPacket state)
        {
            if (!state.TryGetCar(state.RecipientSlot, out QuantizedCarState own))
            {
                _started = false;  // nothing left to drive
                return;
            }

            // Everything built on the old prediction goes with it: smoothing would otherwise ease
            // toward a car that was replaced, and queued inputs and owed time belong to the
            // discarded timeline.
            _car.Adopt(state.ServerTick, own.ToCarState(), SimulationContext.Standard(_definition, _groundProbe));
            _smoothing.Reset();
            _recentInputs.Clear();
            _accumulatorSeconds = 0d;
            _lastAppliedServerTick = state.ServerTick;
            _started = true;
            FullStateRecoveries++;
        }

        /// <summary>How many times the server has replaced the local car outright rather than
        /// sending a delta to correct it. Zero is the ordinary case.</summary>
        public int FullStateRecoveries { get; private set; }

        public void Dispose()
        {
            _connection.World.FullStateApplied -= OnFullState;
        }

        public PredictedCar Car => _car;
        public PredictionSmoothing Smoothing => _smoothing;
        public Tick PredictedTick => _car.CurrentTick;
        public bool IsDriving => _started;

        public float LastThrottle => _lastThrottle;

        /// <summary>
        /// Ticks worth of prediction discarded rather than run.
        ///
        /// A rising number means the machine cannot keep up with its own fixed step.
        /// </summary>
        public int DroppedPredictionSteps { get; private set; }

        public void Pump(double nowSeconds, float deltaSeconds, in CarInput input)
        {
            _lastThrottle = input.Throttle;

            // Not connected, no seat yet, or the result is in: nothing is predicted or sent.
            if (!_connection.IsConnected || _connection.Slot < 0 || _connection.HasResult)
            {
                // Once the result is in, no owed time is carried.
                if (_connection.HasResult) _accumulatorSeconds = 0d;
                return;
            }

            ApplyServerState();
            // Only Adopt is handed a simulation context here; until the car holds one there is
            // nothing to predict from.
            if (!_car.HasContext) return;

            // The server simulates nothing before the room begins, so neither does the client:
            // no dynamics run and nothing accumulates against a world that is not moving.
            if (!_connection.HasRoomState || !_connection.Room.HasBegun)
            {
                _accumulatorSeconds = 0d;
                _recentInputs.Clear();
                return;
            }

            RefreshNeighbours(nowSeconds);
            // Ticks still run in the countdown, with the car held on the grid.
            _car.SetHeldOnGrid(_connection.Room.Phase == RoomPhase.Countdown);

            _accumulatorSeconds += deltaSeconds;

            // Render-side motion advances once per FRAME, independently of how many predicted ticks
            // this frame owes. Driving it from inside the fixed-step loop would re-run the easing
            // once per tick the machine catches up on.
            _smoothing.Advance(deltaSeconds);

            int stepsThisFrame = 0;

            while (_accumulatorSeconds >= TickSeconds
                   && stepsThisFrame < MaxPredictionStepsPerFrame)
            {
                _accumulatorSeconds -= TickSeconds;
                stepsThisFrame++;

                // Captured before every tick, so after the loop it is the state before the last
                // tick, the pair the render pose interpolates between.
                _previousState = _car.State;
                _hasPreviousState = true;

                Tick tick = _car.CurrentTick.Next;
                // Predicting with the quantized input keeps the local simulation on the same
                // rounded values that are sent, not on the raw analogue ones.
                var quantized = QuantizedCarInput.From(tick, in input);

                CarInput predicted = quantized.ToCarInput();
                _car.Predict(tick, in predicted);
                Remember(in quantized);
            }

            // The remainder of the step, after every tick that could run this frame has run.
            // It is the share of the next tick that has already been simulated and would
            // otherwise be displayed a full tick late.
            _renderAlpha = RenderPoseInterpolation.Alpha(_accumulatorSeconds, TickSeconds);

            // Time this machine cannot simulate is discarded, not owed, rather than compressed
            // into a catch-up burst.
            if (_accumulatorSeconds >= TickSeconds)
            {
                // For example, a 0.21 s frame owes 12.6 ticks: eight run, floor(4.6) = 4 are
                // dropped, and 0.6 of a tick (0.01 s) is kept.
                int dropped = (int)System.Math.Floor(_accumulatorSeconds / TickSeconds);
                DroppedPredictionSteps += dropped;
                _accumulatorSeconds -= dropped * TickSeconds;
            }

            // Only frames that predicted at least one tick send.
            if (stepsThisFrame > 0)
            {
                // A frame too short for a tick sends nothing; the queue still holds what the last
                // send carried.
                var bundle = BuildBundle();
                _connection.SendInput(in bundle);
            }
        }

        private void ApplyServerState()
        {
            // The authority's current position for this seat. Predictions made since are kept and
            // corrected (their inputs are still known) rather than discarded.
            WorldSnapshot latest = _connection.World.Buffer.Newest;

            // A snapshot without this seat leaves the prediction untouched.
            if (latest != null && latest.TryGetCar(_connection.Slot, out CarSnapshotEntry own))
            {
                CarState absolute = own.State.ToCarState();

                if (!_started)
                {
                    // Bootstrapping from the first position the server reports for this seat.
                    _car.Adopt(latest.ServerTick, absolute, SimulationContext.Standard(_definition, _groundProbe));
                    _lastAppliedServerTick = latest.ServerTick;
                    _started = true;
                }
                else if (latest.ServerTick.IsAfter(_lastAppliedServerTick))
                {
                    _lastAppliedServerTick = latest.ServerTick;

                    // The disagreement this client may have been showing, measured against its own
                    // current motion before correcting it. Reconciliation decides what each tick
                    // would have PRODUCED; this decides what the screen shows about it.
                    CarState before = _car.State;

                    ReconciliationResult outcome = _car.Reconcile(latest.ServerTick, absolute);
                    // Smoothing absorbs only a rollback; without one there is no jump on screen to
                    // ease out.
                    if (outcome.RolledBack)
                    {
                        CarState after = _car.State;
                        _smoothing.AbsorbCorrection(ref before, ref after);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes where the other cars are each frame, so collision and drafting respond to
        /// them as they actually are now. A stale position is felt as a wall in empty space.
        /// </summary>
        private void RefreshNeighbours(double nowSeconds)
        {
            WorldSnapshot latest = _connection.World.Buffer.Newest;
            // With no snapshot or no neighbour table yet, neighbours are left as they are.
            if (latest == null || _car.NeighboursOccupied == null) return;

            // Cleared wholesale: a car that has stopped streaming must not keep blocking the
            // return path long after it was last seen.
            for (int i = 1; i < _car.NeighboursOccupied.Length; i++)
                _car.NeighboursOccupied[i] = false;

            for (int i = 0; i < latest.CarCount; i++)
            {
                int slot = latest.Cars[i].Slot;
                if (slot == _connection.Slot) continue;
                // A car the view cannot place at this time is skipped and stays cleared.
                if (!_connection.World.TryGetCar(slot, nowSeconds, out CarState state)) continue;

                _car.SetNeighbour(slot + 1, in state, true);
            }
        }

        private void Remember(in QuantizedCarInput input)
        {
            _recentInputs.Enqueue(input);
            while (_recentInputs.Count > RedundantInputs) _recentInputs.Dequeue();
        }

        private InputBundle BuildBundle()
        {
            // Oldest first.
            return InputBundle.FromOldestFirst(_recentInputs.ToArray());
        }

        public float RenderAlpha => _renderAlpha;

        /// <summary>
        /// The pose to draw, at the share of this frame's simulation step the display has reached.
        ///
        /// The remaining prediction correction is applied after interpolation, so both corrections
        /// stay continuous across simulation ticks as well as server frames.
        /// </summary>
        public void GetRenderPose(out Vector3 position, out Quaternion rotation)
        {
            if (!_hasPreviousState)
            {
                // Before the first predicted tick there is exactly one fixed simulation state to
                // present.
                CarState current = _car.State;
                _smoothing.Apply(ref current, out position, out rotation);
                return;
            }

            CarState latest = _car.State;
            RenderPoseInterpolation.Between(
                in _previousState, in latest, _renderAlpha,
                out Vector3 interpolatedPosition, out Quaternion interpolatedRotation);

            // Only position and rotation come from the interpolation; every other field is the
            // latest state's.
            CarState presented = _car.State;
            presented.Position = interpolatedPosition;
            presented.Rotation = interpolatedRotation;
            _smoothing.Apply(ref presented, out position, out rotation);
        }

        /// <summary>
        /// The simulator's body origin, derived from the render pose and the vehicle's
        /// centre-of-mass offset.
        /// </summary>
        public Vector3 RenderBodyOrigin()
        {
            GetRenderPose(out Vector3 position, out Quaternion rotation);
            // The render pose sits at the centre of mass; subtracting the offset rotated into
            // world space gives the body origin. With an offset of (0, 0.5, 0) and no rotation,
            // the origin lies 0.5 below the pose.
            return position - rotation * _definition.CenterOfMassLocalPosition;
        }

        public void Reset()
        {
            _car.Reset();
            _smoothing.Reset();
            _recentInputs.Clear();
            _accumulatorSeconds = 0d;
            // Cleared so the next render pose is not interpolated from a state before the reset.
            _hasPreviousState = false;
            _renderAlpha = 0f;
            DroppedPredictionSteps = 0;
            _started = false;
            // With _started false, the next snapshot for this seat is adopted outright rather than
            // reconciled.
            _lastAppliedServerTick = Tick.Zero;
        }
    }
}
