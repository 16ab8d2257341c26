using System;
using System.Collections.Generic;
using UnityEngine;

namespace MimeLin.Core
{
    /// <summary>
    /// The track's surface as a grid: every point of the course is a cell holding a
    /// <see cref="SurfaceKind"/>, which the engine samples for grip, rolling resistance and
    /// whether the point is paintable. Anything off the map reads as
    /// <see cref="SurfaceKind.Barrier"/>.
    ///
    /// <para>
    /// Cells are stored run-length-encoded and edited as a byte array; a signed distance field to
    /// the barrier cells is built on first use and clamped to <see cref="BarrierBandMeters"/>.
    /// </para>
    /// </summary>
    public sealed class TrackSurfaceMap : ScriptableObject, ISerializationCallbackReceiver, IPaintableRegion
    {
        /// <summary>The cell size the engine aims for, metres.</summary>
        public const float TargetCellSizeMeters = 0.25f;
        /// <summary>How far from a barrier, in metres, the cached distance field is measured
        /// before it is clamped.</summary>
        public const float BarrierBandMeters = 12f;
        /// <summary>Clamp for the cached distance field's centimetre storage.</summary>
        public const short FarFromBarrierCentimetres = (short)(BarrierBandMeters * 100f);

        /// <summary>
        /// Caps a run so its count fits in the 16 bits above the cell value. Runs also restart at
        /// every row, so a run is never longer than CellsPerSide in practice.
        /// </summary>
        private const int MaximumRunLength = 0xFFFF;

        [SerializeField]
        private string _id;
        [SerializeField]
        private string _displayName;
        [SerializeField]
        private float _sideMeters;
        [SerializeField]
        private Vector2 _centreMeters;
        [SerializeField]
        private int _cellsPerSide;
        [SerializeField]
        private int[] _surfaceRuns;
        // Rebuilt from the run-length form after a reload; the distance field is rebuilt lazily.
        [NonSerialized]
        private byte[] _surfaces;
        [NonSerialized]
        private short[] _barrierDistanceCentimetres;
        [SerializeField]
        private ulong _contentHash;
        [SerializeField]
        private Vector2 _spawnPositionMeters;
        [SerializeField]
        private float _spawnHeadingDegrees;

        /// <summary>
        /// Geometry revision of this map.
        /// </summary>
        [SerializeField]
        private int _geometryRevision = 1;

        public string Id => _id;
        public string DisplayName => _displayName;

        public float SideMeters => _sideMeters;

        public float HalfExtentMeters => _sideMeters * 0.5f;

        /// <summary>World XZ the map is centred on.</summary>
        public Vector2 CentreMeters => _centreMeters;

        public int GeometryRevision => _geometryRevision;

        public int CellsPerSide => _cellsPerSide;

        public ulong ContentHash => _contentHash;

        public float CellSizeMeters => _sideMeters / _cellsPerSide;

        /// <summary>Where a run starts, metres, XZ.</summary>
        public Vector3 SpawnPosition => new Vector3(_spawnPositionMeters.x, 0f, _spawnPositionMeters.y);
        public float SpawnHeadingDegrees => _spawnHeadingDegrees;

        public static TrackSurfaceMap Create(
            string id,
            string displayName,
            float sideMeters,
            int cellsPerSide,
            byte[] surfaces,
            Vector2 spawnPositionMeters = default,
            float spawnHeadingDegrees = 0f,
            Vector2 centreMeters = default,
            int geometryRevision = 1)
        {
            // Cells are row-major, at index row * cellsPerSide + column, so there must be exactly
            // cellsPerSide squared of them. A null array is reported as 0 cells.
            if (surfaces == null || surfaces.Length != cellsPerSide * cellsPerSide)
            {
                throw new ArgumentException($"a {cellsPerSide}×{cellsPerSide} map needs {cellsPerSide * cellsPerSide} " +
                    $"surface cells, was given {(surfaces == null ? 0 : surfaces.Length)}", nameof(surfaces));
            }
            var map = CreateInstance<TrackSurfaceMap>();
            map._id = id;
            map._displayName = displayName;
            map._sideMeters = sideMeters;
            map._cellsPerSide = cellsPerSide;
            // The map keeps the caller's array, not a copy. ContentHash is computed once here, so
            // later edits to that array change what the map reads but not the hash.
            map._surfaces = surfaces;
            map._centreMeters = centreMeters;
            map._geometryRevision = geometryRevision;
            // Id, display name, spawn and geometry revision are not hashed, so two maps that
            // differ only in those share a hash.
            map._contentHash = HashOf(sideMeters, cellsPerSide, surfaces, centreMeters);
            map._spawnPositionMeters = spawnPositionMeters;
            map._spawnHeadingDegrees = spawnHeadingDegrees;
            map.name = id;
            return map;
        }

        /// <summary>
        /// A 64-bit FNV-1a fingerprint of the map — cheap enough to recompute on load, strong
        /// enough to tell two tracks apart.
        /// </summary>
        public static ulong HashOf(float sideMeters, int cellsPerSide, byte[] surfaces, Vector2 centreMeters = default)
        {
            // These are the 64-bit FNV-1a offset basis and prime. Bytes go in as centre x, centre
            // y, side, cells per side, then every cell. Changing this order changes every stored
            // hash.
            const ulong Seed = 0xcbf29ce484222325UL;
            const ulong Prime = 0x100000001b3UL;
            ulong hash = Seed;
            // The multiply is meant to wrap modulo 2^64.
            unchecked
            {
                foreach (var f in new[] { centreMeters.x, centreMeters.y })
                {
                    // Floats are hashed by their bit pattern, low byte first, so 0 and -0 hash
                    // differently.
                    uint bits = (uint)BitConverter.SingleToInt32Bits(f);
                    for (int i = 0; i < 4; i++)
                    {
                        hash ^= (byte)(bits >> (i * 8));
                        hash *= Prime;
                    }
                }
                uint sideBits = (uint)BitConverter.SingleToInt32Bits(sideMeters);
                for (int i = 0; i < 4; i++)
                {
                    hash ^= (byte)(sideBits >> (i * 8));
                    hash *= Prime;
                }
                uint cpsBits = (uint)cellsPerSide;
                for (int i = 0; i < 4; i++)
                {
                    hash ^= (byte)(cpsBits >> (i * 8));
                    hash *= Prime;
                }
                for (int i = 0; i < surfaces.Length; i++)
                {
                    hash ^= surfaces[i];
                    hash *= Prime;
                }
            }
            return hash;
        }

        /// <summary>Surfaces are stored run-length-encoded but edited as a byte array — encode/decode
        /// here so serialization does not change the editing API.</summary>
        public void OnBeforeSerialize()
        {
            // With no decoded cells, the previously serialized runs are left as they are.
            if (_surfaces != null)
            {
                _surfaceRuns = Encode(_surfaces, _cellsPerSide);
            }
        }

        /// <summary>Decode runs into bytes and drop the cached distance field, which is rebuilt
        /// from the decoded surfaces on first use.</summary>
        public void OnAfterDeserialize()
        {
            int count = _cellsPerSide * _cellsPerSide;
            // Cells missing from the runs decode as 0 and runs past the grid are dropped, so a
            // size mismatch never throws here.
            _surfaces = DecodeBytes(_surfaceRuns, count);
            // Any cached field was built from the old cells.
            _barrierDistanceCentimetres = null;
        }

        // ---- run-length encoding ------------------------------------------------------

        /// <summary>Runs are (count, value) packed as count &lt;&lt; 16 | value, restarting at every
        /// row so count can never exceed a row's width.</summary>
        private static int[] Encode(byte[] cells, int cellsPerSide) =>
            Encode(cells.Length, cellsPerSide, i => cells[i]);

        private static int[] Encode(int count, int cellsPerSide, Func<int, int> valueAt)
        {
            var runs = new List<int>();
            int i = 0;
            while (i < count)
            {
                int value = valueAt(i);
                // This is the end of the current row, so a run never wraps onto the next one. With
                // 4 cells per side and i = 6, rowEnd is 8.
                int rowEnd = ((i / cellsPerSide) + 1) * cellsPerSide;
                int run = 1;
                while (i + run < rowEnd && run < MaximumRunLength && valueAt(i + run) == value) run++;
                // Example: three cells of value 2 pack as (3 << 16) | 2 = 196610.
                runs.Add((run << 16) | (value & MaximumRunLength));
                i += run;
            }
            return runs.ToArray();
        }

        private static byte[] DecodeBytes(int[] runs, int count)
        {
            var cells = new byte[count];
            // No runs at all decodes to every cell being 0.
            if (runs == null) return cells;
            int i = 0;
            foreach (int r in runs)
            {
                int length = r >> 16;
                byte value = (byte)(r & 0xFFFF);
                for (int j = 0; j < length && i < count; j++) cells[i++] = value;
            }
            return cells;
        }

        // ---- the map itself -----------------------------------------------------------

        /// <summary>Column of a world x coordinate (how many cells it is east of the map's left edge).</summary>
        public int ColumnOf(float worldX) =>
            Mathf.FloorToInt((worldX - _centreMeters.x + HalfExtentMeters) / CellSizeMeters);

        /// <summary>Row of a world z coordinate.</summary>
        public int RowOf(float worldZ) =>
            Mathf.FloorToInt((worldZ - _centreMeters.y + HalfExtentMeters) / CellSizeMeters);

        /// <summary>World coordinates of a cell's centre.</summary>
        public Vector2 CellCentre(int column, int row) =>
            new Vector2((column + 0.5f) * CellSizeMeters - HalfExtentMeters + _centreMeters.x,
                        (row + 0.5f) * CellSizeMeters - HalfExtentMeters + _centreMeters.y);

        /// <summary>
        /// What is under a world point. Anything off the map is <see cref="SurfaceKind.Barrier"/> —
        /// the same answer as being up against a wall.
        /// </summary>
        public SurfaceKind SurfaceAt(float worldX, float worldZ)
        {
            // Example: side 100 m, centre (0, 0), 400 cells of 0.25 m. x = -50 gives column 0, x =
            // 49.9 gives 399, and x = -50.1 gives -1 because the index is floored, not truncated.
            int cx = ColumnOf(worldX);
            int cz = RowOf(worldZ);
            // Casting to uint turns a negative index into a huge one, so one compare per axis
            // rejects both sides of the grid.
            if ((uint)cx >= (uint)_cellsPerSide || (uint)cz >= (uint)_cellsPerSide)
            {
                return SurfaceKind.Barrier;
            }
            return (SurfaceKind)_surfaces[(cz * _cellsPerSide) + cx];
        }

        public SurfaceKind SurfaceAt(Vector3 position) => SurfaceAt(position.x, position.z);

        /// <summary>The surface of a cell by index; indices off the map read as <see cref="SurfaceKind.Barrier"/>.</summary>
        public SurfaceKind SurfaceOfCell(int column, int row)
        {
            if ((uint)column >= (uint)_cellsPerSide || (uint)row >= (uint)_cellsPerSide)
            {
                return SurfaceKind.Barrier;
            }
            return (SurfaceKind)_surfaces[(row * _cellsPerSide) + column];
        }

        public float GripAt(float worldX, float worldZ) => SurfaceProfile.GripMultiplier(SurfaceAt(worldX, worldZ));

        public float RollingResistanceAt(float worldX, float worldZ) =>
            SurfaceProfile.RollingResistanceMultiplier(SurfaceAt(worldX, worldZ));

        public bool IsScoring(float worldX, float worldZ) => SurfaceProfile.Paintable(SurfaceAt(worldX, worldZ));

        bool IPaintableRegion.IsPaintable(float worldX, float worldZ) => IsScoring(worldX, worldZ);

        // ---- distance (the painting rule) ---------------------------------------------

        /// <summary>
        /// Signed distance, metres, from the centre of the cell at a world point to the nearest
        /// barrier cell, clamped to <see cref="BarrierBandMeters"/>. Points off the map use the
        /// nearest edge cell.
        /// </summary>
        public float BarrierDistanceAt(float worldX, float worldZ)
        {
            // The field is built on the first call and cached until the next deserialize.
            short[] field = BarrierField();
            // Off-map points take the value of the nearest edge cell instead of reading as
            // barrier, unlike SurfaceAt.
            int cx = Mathf.Clamp(ColumnOf(worldX), 0, _cellsPerSide - 1);
            int cz = Mathf.Clamp(RowOf(worldZ), 0, _cellsPerSide - 1);
            return field[(cz * _cellsPerSide) + cx] * 0.01f;
        }

        private short[] BarrierField()
        {
            if (_barrierDistanceCentimetres != null)
            {
                return _barrierDistanceCentimetres;
            }
            var notTrack = new bool[_surfaces.Length];
            for (int i = 0; i < _surfaces.Length; i++)
            {
                // Only Barrier cells form the mask; every other kind counts as track.
                notTrack[i] = _surfaces[i] == (byte)SurfaceKind.Barrier;
            }
            float[] distances = EuclideanDistanceTransform.SignedDistanceToMask(notTrack, _cellsPerSide, _cellsPerSide);
            // The transform's output is scaled as cell units: 3.2 cells with 0.25 m cells store as
            // 80 centimetres.
            float centimetres = CellSizeMeters * 100f;
            _barrierDistanceCentimetres = new short[distances.Length];
            for (int i = 0; i < distances.Length; i++)
            {
                int stored = Mathf.RoundToInt(distances[i] * centimetres);
                // Clamping to ±1200 keeps values within a short and makes the field flat beyond 12
                // m from any barrier.
                _barrierDistanceCentimetres[i] = (short)Mathf.Clamp(stored,
                    -FarFromBarrierCentimetres, FarFromBarrierCentimetres);
            }
            return _barrierDistanceCentimetres;
        }

        /// <summary>
        /// A unit vector pointing along the barrier-distance gradient, away from the nearest
        /// barrier cell — the direction across the track. Zero where the field is flat.
        /// </summary>
        public Vector2 AwayFromBarrierAt(float worldX, float worldZ)
        {
            float step = CellSizeMeters;
            // These are central differences one cell either side. Where the field is clamped, both
            // differences are zero and the result is zero.
            float dx = BarrierDistanceAt(worldX + step, worldZ) - BarrierDistanceAt(worldX - step, worldZ);
            float dz = BarrierDistanceAt(worldX, worldZ + step) - BarrierDistanceAt(worldX, worldZ - step);
            Vector2 gradient = new Vector2(dx, dz);
            float magnitude = gradient.magnitude;
            // The threshold avoids dividing by a near-zero length.
            return magnitude <= 1e-5f ? Vector2.zero : gradient / magnitude;
        }
    }
}
