using MimeLin.Networking.Protocol;
using MimeLin.Simulation;
using UnityEngine;

namespace MimeLin.Networking.Interpolation
{
    /// <summary>
    /// Buffer of recent authoritative snapshots used to render remote cars between server ticks. It holds at most
    /// <see cref="Capacity"/> snapshots and rejects ones that arrive out of order. Rendering samples the buffer at a
    /// continuous server tick (see <see cref="NetworkClock.InterpolationTick"/>) and blends the two snapshots that
    /// straddle it.
    ///
    /// Remote cars are latency-delayed copies of the world, not predictions: there is no local command to extrapolate
    /// from, so a missing snapshot leaves a car with its last received pose rather than inventing motion.
    /// </summary>
    public sealed class SnapshotInterpolationBuffer
    {
        /// <summary>Snapshots retained — a little over a second at the 20 Hz rate.</summary>
        public const int Capacity = 24;

        /// <summary>
        /// Slots are owned by the buffer and filled by copying, so callers may reuse the snapshot
        /// they pass to Insert.
        /// </summary>
        private readonly WorldSnapshot[] _snapshots = new WorldSnapshot[Capacity];
        private int _count;

        public SnapshotInterpolationBuffer()
        {
            // Every slot is allocated up front so CopyTo always has a target and inserts never
            // allocate.
            for (int i = 0; i < Capacity; i++) _snapshots[i] = new WorldSnapshot();
        }

        /// <summary>Number of snapshots currently held.</summary>
        public int Count => _count;

        /// <summary>Tick of the newest held snapshot, or Zero when empty.</summary>
        public Tick NewestTick => _count > 0 ? _snapshots[_count - 1].ServerTick : Tick.Zero;

        /// <summary>Tick of the oldest held snapshot, or Zero when empty.</summary>
        public Tick OldestTick => _count > 0 ? _snapshots[0].ServerTick : Tick.Zero;

        /// <summary>Snapshots rejected for arriving out of order since <see cref="Clear"/>.</summary>
        public int OutOfOrderCount { get; private set; }

        /// <summary>The newest held snapshot, or null when empty.</summary>
        public WorldSnapshot Newest => _count > 0 ? _snapshots[_count - 1] : null;

        /// <summary>
        /// Inserts a snapshot. Returns false when the snapshot is older than the newest held one; a snapshot for the
        /// same tick as the newest one overwrites it, so the most recent snapshot always wins.
        /// </summary>
        public bool Insert(WorldSnapshot snapshot)
        {
            if (_count > 0)
            {
                Tick newest = _snapshots[_count - 1].ServerTick;
                if (snapshot.ServerTick.IsBefore(newest))
                {
                    OutOfOrderCount++;
                    return false;
                }

                // Neither before nor after means the tick equals the newest one.
                if (!snapshot.ServerTick.IsAfter(newest))
                {
                    // Equal tick: overwrite.
                    snapshot.CopyTo(_snapshots[_count - 1]);
                    return true;
                }
            }

            if (_count == Capacity)
            {
                // When full, the oldest slot object is moved to the end and reused. The shift
                // keeps index 0 the oldest and ticks ascending by index.
                WorldSnapshot recycled = _snapshots[0];
                for (int i = 1; i < Capacity; i++) _snapshots[i - 1] = _snapshots[i];
                _snapshots[Capacity - 1] = recycled;
                _count = Capacity;
            }
            else
            {
                _count++;
            }

            snapshot.CopyTo(_snapshots[_count - 1]);
            return true;
        }

        /// <summary>
        /// Samples a car at a continuous server tick. The two held snapshots that straddle the tick are blended; a
        /// tick past the newest or before the oldest snapshot uses that snapshot's pose. Returns false when the slot
        /// is absent from the snapshots consulted.
        /// </summary>
        public bool TrySample(int slot, double continuousTick, out CarState state)
        {
            state = default;
            if (_count == 0) return false;

            if (_count == 1) return TryReadCar(_snapshots[0], slot, out state);

            // Walks newest-first because the render tick normally sits near the newest end of the
            // buffer.
            for (int i = _count - 1; i > 0; i--)
            {
                WorldSnapshot newer = _snapshots[i];
                WorldSnapshot older = _snapshots[i - 1];
                double newerTick = newer.ServerTick.Value;
                double olderTick = older.ServerTick.Value;

                // Past the newest snapshot the newest pose is held, with no extrapolation.
                if (continuousTick > newerTick) return TryReadCar(newer, slot, out state);
                if (continuousTick >= olderTick)
                {
                    bool olderHas = TryReadCar(older, slot, out CarState from);
                    bool newerHas = TryReadCar(newer, slot, out CarState to);
                    // When only one side of the pair has the slot, its pose is returned unblended,
                    // preferring the newer snapshot.
                    if (!olderHas || !newerHas) return TryReadCar(newer, slot, out state) || TryReadCar(older, slot, out state);

                    double span = newerTick - olderTick;
                    // For example, older 100, newer 103 and tick 101.5 give alpha 0.5. A
                    // non-positive span falls back to the newer pose.
                    float alpha = span <= 0.0 ? 1f : Mathf.Clamp01((float)((continuousTick - olderTick) / span));
                    state = Interpolate(from, to, alpha);
                    return true;
                }
            }

            // Older than the whole buffer.
            return TryReadCar(_snapshots[0], slot, out state);
        }

        private static bool TryReadCar(WorldSnapshot snapshot, int slot, out CarState state)
        {
            if (snapshot.TryGetCar(slot, out CarSnapshotEntry entry))
            {
                state = entry.State.ToCarState();
                return true;
            }

            state = default;
            return false;
        }

        /// <summary>
        /// WheelSpinAngle is not blended and comes out as default.
        /// </summary>
        private static CarState Interpolate(in CarState from, in CarState to, float alpha) => new CarState
        {
            Position = Vector3.Lerp(from.Position, to.Position, alpha),
            Rotation = Quaternion.Slerp(from.Rotation, to.Rotation, alpha),
            LinearVelocity = Vector3.Lerp(from.LinearVelocity, to.LinearVelocity, alpha),
            AngularVelocity = Vector3.Lerp(from.AngularVelocity, to.AngularVelocity, alpha),
            WheelAngularVelocity = new WheelSpin
            {
                FrontLeft = Mathf.Lerp(from.WheelAngularVelocity.FrontLeft, to.WheelAngularVelocity.FrontLeft, alpha),
                FrontRight = Mathf.Lerp(from.WheelAngularVelocity.FrontRight, to.WheelAngularVelocity.FrontRight, alpha),
                RearLeft = Mathf.Lerp(from.WheelAngularVelocity.RearLeft, to.WheelAngularVelocity.RearLeft, alpha),
                RearRight = Mathf.Lerp(from.WheelAngularVelocity.RearRight, to.WheelAngularVelocity.RearRight, alpha)
            },
            WheelSpinAngle = default
        };

        /// <summary>
        /// Slot objects stay allocated for reuse; only the count is reset.
        /// </summary>
        public void Clear()
        {
            _count = 0;
            OutOfOrderCount = 0;
        }
    }
}
