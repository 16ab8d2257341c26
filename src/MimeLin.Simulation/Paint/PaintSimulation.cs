using System;
using MimeLin.Core;
using Vec2 = UnityEngine.Vector2;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Simulation.Paint
{
    /// <summary>
    /// The painting itself, as one pure step over the grid.
    ///
    /// Each player stamps their footprint in their owner's colour. Each player's last centre and heading
    /// are remembered: when one has moved, the area it passed over between the two stamps is filled too.
    /// Left out, a car crossing faster than its own length between ticks would simply not paint what it
    /// crossed.
    ///
    /// Holds nothing network-shaped: the caller feeds it the bodies it stepped, and the same input gives
    /// the same grid.
    /// </summary>
    public sealed class PaintSimulation
    {
        private readonly PaintGrid _grid;

        private readonly Vec2[] _previousCentre;
        private readonly float[] _previousHeading;
        private readonly bool[] _hasPrevious;
        private readonly CellOwner[] _owner;

        // The footprint of each slot, set when a player registers; the stamp reads it back from here.
        private readonly float[] _footprintLength;
        private readonly float[] _footprintWidth;

        public PaintSimulation(int maxPlayers) : this(maxPlayers, new PaintGrid())
        {
        }

        /// <summary>Builds the layer over a grid whose shape the caller chose — a track's ribbon grid.</summary>
        public PaintSimulation(int maxPlayers, PaintGrid grid)
        {
            // A null grid gets a default-shaped one, so the layer always has a grid to paint.
            _grid = grid ?? new PaintGrid();
            _grid.TrackPainters();
            MaxPlayers = maxPlayers;
            // Every per-slot array is sized by maxPlayers, so a slot must lie in 0..maxPlayers-1
            // in every method here.
            _previousCentre = new Vec2[maxPlayers];
            _previousHeading = new float[maxPlayers];
            _hasPrevious = new bool[maxPlayers];
            _owner = new CellOwner[maxPlayers];
            _footprintLength = new float[maxPlayers];
            _footprintWidth = new float[maxPlayers];
        }

        public int MaxPlayers { get; }

        public PaintGrid Grid => _grid;

        /// <summary>How many cells the most recent step changed.</summary>
        public int LastStepCellsChanged { get; private set; }

        /// <summary>
        /// Assigns a player's colour and footprint. A caller overwrites these numbers when a different
        /// player takes the slot over rather than tearing the slot down.
        /// </summary>
        public void Register(int slot, VehicleDefinition definition, CellOwner owner)
        {
            _owner[slot] = owner;
            _footprintLength[slot] = definition.FootprintLength;
            _footprintWidth[slot] = definition.FootprintWidth;
            // A new occupant starts without a trail, so its first stamp is not swept from where
            // the slot's previous player last stood.
            _hasPrevious[slot] = false;
        }

        public void Unregister(int slot)
        {
            // With no owner, Step keeps tracking the slot's pose but never stamps for it.
            _owner[slot] = CellOwner.None;
            _hasPrevious[slot] = false;
        }

        public CellOwner OwnerOf(int slot) => _owner[slot];

        /// <summary>
        /// Forgets where a player's last stamp was, so nothing gets painted between where a car was and
        /// where it is placed next.
        /// </summary>
        public void BreakTrail(int slot) => _hasPrevious[slot] = false;

        /// <summary>
        /// Stamps every occupied slot that has an owner while <paramref name="painting"/> — swept from
        /// its last pose when it has one — and remembers every occupied slot's pose. An empty slot
        /// forgets its trail.
        /// </summary>
        public void Step(Func<int, bool> isOccupied, Func<int, CarState> stateOf, bool painting)
        {
            LastStepCellsChanged = 0;
            for (int slot = 0; slot < MaxPlayers; slot++)
            {
                if (!isOccupied(slot))
                {
                    // An empty slot drops its pose, so whoever next fills it is not swept from the
                    // old position.
                    _hasPrevious[slot] = false;
                    continue;
                }

                CarState state = stateOf(slot);
                // The ground plane: world x and z become the grid's x and y.
                var centre = new Vec2(state.Position.x, state.Position.z);
                float heading = HeadingRadians(state.Rotation);

                if (painting && _owner[slot] != CellOwner.None)
                {
                    // Set before either stamp call, so the stamp sees this slot as the painter.
                    _grid.CurrentPainter = (byte)slot;
                    int changed = _hasPrevious[slot]
                        ? _grid.Stamp(_previousCentre[slot], _previousHeading[slot], centre, heading,
                            _footprintLength[slot], _footprintWidth[slot], _owner[slot])
                        : _grid.Stamp(centre, heading, _footprintLength[slot], _footprintWidth[slot], _owner[slot]);
                    LastStepCellsChanged += changed;
                }

                // Remembered even when not painting or unowned, so once painting resumes the sweep
                // starts from the previous step's pose rather than an older one.
                _previousCentre[slot] = centre;
                _previousHeading[slot] = heading;
                _hasPrevious[slot] = true;
            }
        }

        /// <summary>
        /// The heading of a rotation on the ground plane: the angle of its forward vector from +z
        /// towards +x, matching a footprint's nose of (sin, cos).
        /// </summary>
        public static float HeadingRadians(Quaternion rotation)
        {
            Vector3 forward = rotation * Vector3.forward;
            // Facing +z gives 0, facing +x gives π/2 and facing -x gives -π/2; the result lies in
            // -π..π.
            return Mathf.Atan2(forward.x, forward.z);
        }

        /// <summary>Clears the grid and forgets every trail.</summary>
        public void Clear()
        {
            // Owners and footprints are kept, so registered slots paint again on the next step.
            _grid.Clear();
            for (int slot = 0; slot < MaxPlayers; slot++)
            {
                _hasPrevious[slot] = false;
            }
        }
    }
}
