using System;
using System.Collections.Generic;
using MimeLin.Client.Session;
using MimeLin.Core;
using MimeLin.Core.Tracks;
using MimeLin.Networking.Protocol;
using MimeLin.Simulation;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// Shows one networked match: the local car predicted by its <see cref="LocalDriver"/>, every other
    /// seat interpolated from the <see cref="WorldView"/>, and the streamed paint landed on the arena
    /// view once the tick it belongs to is on screen.
    /// </summary>
    public sealed class MatchPresenter
    {
        readonly MatchConnection _connection;
        readonly ICarInputSource _input;
        readonly ICarViewFactory _views;
        readonly IArenaPaintView _paint;
        readonly LocalDriver _driver;
        readonly Dictionary<int, Shown> _shown = new Dictionary<int, Shown>();
        readonly List<int> _gone = new List<int>();
        readonly Queue<PaintBlock> _pendingPaint = new Queue<PaintBlock>();
        uint _newestPendingTick;
        double _nowSeconds;

        public MatchPresenter(MatchConnection connection, ICarInputSource input, ICarViewFactory views,
            IArenaPaintView paint, VehicleDefinition definition, IGroundProbe groundProbe)
        {
            _connection = connection;
            _input = input;
            _views = views;
            _paint = paint;
            Definition = definition;
            _driver = new LocalDriver(connection, definition, groundProbe);
        }

        /// <summary>Predicts and sends the local car.</summary>
        public LocalDriver Driver => _driver;

        /// <summary>The local car's definition.</summary>
        public VehicleDefinition Definition { get; }

        /// <summary>Paint blocks received but not yet on screen.</summary>
        public int RemotePaintQueueDepth => _pendingPaint.Count;

        /// <summary>
        /// Both tick readouts are 0 while the queue is empty.
        /// </summary>
        public uint OldestPendingPaintTick => _pendingPaint.Count > 0 ? _pendingPaint.Peek().Tick : 0u;

        /// <summary>
        /// _newestPendingTick is not cleared on flush, so it is only read while blocks remain.
        /// </summary>
        public uint NewestPendingPaintTick => _pendingPaint.Count > 0 ? _newestPendingTick : 0u;

        /// <summary>One frame: local input to the driver, then every car's pose to its view.</summary>
        public void Pump(double nowSeconds, float deltaSeconds)
        {
            _nowSeconds = nowSeconds;
            CarInput input = _input != null ? _input.ReadInput() : default;
            _driver.Pump(nowSeconds, deltaSeconds, in input);
            ShowCars(nowSeconds);
        }

        void ShowCars(double nowSeconds)
        {
            // Until a snapshot arrives, the views are left as they are.
            WorldSnapshot latest = _connection.World.Buffer.Newest;
            if (latest == null)
            {
                return;
            }

            // Starts with every shown slot. Slots in the snapshot are struck out, and the rest are
            // released after the loop.
            _gone.Clear();
            _gone.AddRange(_shown.Keys);
            for (int i = 0; i < latest.CarCount; i++)
            {
                CarSnapshotEntry entry = latest.Cars[i];
                _gone.Remove(entry.Slot);
                bool local = entry.Slot == _connection.Slot;
                CarState state;
                if (local)
                {
                    // A skipped local car was already struck from _gone, so its view is kept
                    // rather than released.
                    if (!_driver.IsDriving)
                    {
                        continue;
                    }
                    state = _driver.Car.State;
                    // The render pose replaces the predicted state's position and rotation.
                    _driver.GetRenderPose(out state.Position, out state.Rotation);
                }
                else if (!_connection.World.TryGetCar(entry.Slot, nowSeconds, out state))
                {
                    // A remote car with no state this frame is skipped but keeps its view.
                    continue;
                }

                ICarView view = ViewFor(entry.Slot, entry.Team, local);
                // The state's position is offset by the view's centre-of-mass offset, rotated into
                // world space, to place the view's origin.
                view.SetPose(state.Position - state.Rotation * view.CentreOfMassOffset, state.Rotation);
                view.SetWheelAngles(state.WheelSpinAngle.FrontLeft, state.WheelSpinAngle.FrontRight,
                    state.WheelSpinAngle.RearLeft, state.WheelSpinAngle.RearRight);
                // Remote cars always get zero throttle for engine sound.
                view.SetEngineSound(state.EngineRpm, local ? _driver.LastThrottle : 0f, 0f, 0f, 0f, 0f);
            }

            foreach (int slot in _gone)
            {
                _views.Release(slot);
                _shown.Remove(slot);
            }
        }

        /// <summary>The seat's view, acquired again when the car the seat announced changes.</summary>
        ICarView ViewFor(int slot, int team, bool local)
        {
            // Without seat cars, or for an unknown slot, the id is empty. A change of id or team
            // reacquires the view.
            string carId = _connection.HasSeatCars ? _connection.SeatCars.CarOf(slot) ?? string.Empty : string.Empty;
            if (_shown.TryGetValue(slot, out Shown shown) && shown.CarId == carId && shown.Team == team)
            {
                return shown.View;
            }

            if (_shown.ContainsKey(slot))
            {
                // Releases the old view before acquiring a new one for the same slot.
                _views.Release(slot);
            }

            ICarView view = _views.Acquire(slot, team, local, carId);
            _shown[slot] = new Shown(view, carId, team);
            return view;
        }

        /// <summary>Lays the paint view along a track's ribbon.</summary>
        public void ConfigurePaintRibbon(TrackRibbon ribbon, int columns, int rows, float cellSizeMeters, float halfBandMeters)
        {
            _paint?.ConfigureRibbon(ribbon, columns, rows, cellSizeMeters, halfBandMeters);
        }

        /// <summary>Lays the paint view as a square grid.</summary>
        public void ConfigurePaintGrid(int columns, int rows, float cellSizeMeters, Vector2 centreMeters, float scoringExtentMeters)
        {
            _paint?.ConfigureGrid(columns, rows, cellSizeMeters, centreMeters, scoringExtentMeters);
        }

        /// <summary>
        /// Keeps a block of authoritative paint until its tick is presented. The owners are copied:
        /// the world reuses its buffer for the next chunk.
        /// </summary>
        public void ApplyPaintBlock(int firstColumn, int firstRow, int size, byte[] owners, uint serverTick)
        {
            // owners must hold at least size × size bytes, or BlockCopy throws.
            var copy = new byte[size * size];
            Buffer.BlockCopy(owners, 0, copy, 0, copy.Length);
            _pendingPaint.Enqueue(new PaintBlock(firstColumn, firstRow, size, copy, serverTick));
            // FlushPaint stops at the first block whose tick is ahead, so blocks are expected in
            // tick order.
            _newestPendingTick = serverTick;
        }

        /// <summary>Hands the view every block whose tick the remote cars have reached, then uploads once.</summary>
        public void FlushPaint()
        {
            // Uses the interpolation tick, so paint lands in step with the remote cars rather than
            // ahead of them.
            double presented = _connection.World.Clock.InterpolationTick(_nowSeconds);
            bool applied = false;
            while (_pendingPaint.Count > 0 && _pendingPaint.Peek().Tick <= presented)
            {
                PaintBlock block = _pendingPaint.Dequeue();
                _paint?.ApplyBlock(block.FirstColumn, block.FirstRow, block.Size, block.Owners, block.Tick);
                applied = true;
            }

            // Uploads once per call, and only if a block was applied.
            if (applied)
            {
                _paint?.Flush();
            }
        }

        /// <summary>Takes every car off the stage and stops driving.</summary>
        public void Hide()
        {
            _views.ReleaseAll();
            _shown.Clear();
            // Pending paint is dropped and the local driver is disposed.
            _pendingPaint.Clear();
            _driver.Dispose();
        }

        readonly struct Shown
        {
            public readonly ICarView View;
            public readonly string CarId;
            public readonly int Team;

            public Shown(ICarView view, string carId, int team)
            {
                View = view;
                CarId = carId;
                Team = team;
            }
        }

        readonly struct PaintBlock
        {
            public readonly int FirstColumn;
            public readonly int FirstRow;
            public readonly int Size;
            public readonly byte[] Owners;
            public readonly uint Tick;

            public PaintBlock(int firstColumn, int firstRow, int size, byte[] owners, uint tick)
            {
                FirstColumn = firstColumn;
                FirstRow = firstRow;
                Size = size;
                Owners = owners;
                Tick = tick;
            }
        }
    }
}
