using System;
using System.Collections.Generic;
using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Simulation.Paint
{
    /// <summary>
    /// The claimed surface: a grid of cells, each holding which owner claimed it.
    ///
    /// A coverage raster, not a picture: what is claimed by whom, never image colour. Owner zero is
    /// unclaimed, so a zeroed cell reads as unclaimed and a freshly cleared grid is valid without being
    /// written. Tracked cells are bytes.
    ///
    /// The geometry — cell size, column and row counts, each cell's ground area and centre — comes from
    /// the grid's paint space, so the square arena grid and a track ribbon's grid share this code.
    /// </summary>
    public sealed class PaintGrid
    {
        public const int ArenaCellsPerSide = 2048;
        public const float ArenaCellSizeMeters = 0.1f;
        public const float ArenaCellAreaSquareMeters = ArenaCellSizeMeters * ArenaCellSizeMeters;
        /// <summary>
        /// CellsPerChunkSide must stay a power of two matching CellsPerChunkShift (32 = 1 &lt;&lt;
        /// 5). The arena's 2048 cells make 64 chunks a side and 4096 chunks in all.
        /// </summary>
        public const int CellsPerChunkSide = 32;
        // log2 of CellsPerChunkSide, for the chunk index of a cell.
        private const int CellsPerChunkShift = 5;

        /// <summary>
        /// Row-major: cell (column, row) lives at row * Columns + column, and each byte is a
        /// CellOwner value.
        /// </summary>
        private readonly byte[] _cells;
        private readonly IPaintSpace _space;
        /// <summary>
        /// Null until TrackPainters runs; every painter read and write checks for that first.
        /// </summary>
        private byte[] _painters;

        /// <summary>
        /// Cached per-chunk hashes. An entry is current only while its chunk isn't dirty.
        /// </summary>
        private readonly ulong[] _chunkHashes;
        private readonly bool[] _chunkDirty;

        // Per-chunk revision table. A chunk's revision is the grid revision at which it's "current for"
        // (i.e. touched by the most recent commit). Initialised to 0 at construction so a freshly made
        // grid is revision 0 with all chunks at 0.
        private readonly uint[] _chunkRevision;

        /// <summary>
        /// Cached whole-grid hash, valid only while _checksumStale is false.
        /// </summary>
        private ulong _checksum;
        private uint _revision;
        private double _totalArea;

        /// <summary>
        /// The "no painter" sentinel: a cell whose painter was never recorded. <see
        /// cref="PaintGrid.PainterAt"/> reads it for tracked cells that nobody has painted.
        /// </summary>
        public const byte NoPainter = 255;

        private int _claimableCells;
        private double _claimableArea;

        /// <summary>
        /// These are indexed by the raw cell byte, so every cell value must be below 3. Between
        /// them they account for every cell: the counts sum to CellCount and the areas to the
        /// grid's total area.
        /// </summary>
        private readonly int[] _cellsOwnedBy = new int[3];
        private readonly double[] _areaOwnedBy = new double[3];
        private bool _checksumStale = true;

        /// <summary>
        /// The painter slot recorded for the cells the next stamp fills. The simulation sets this to the
        /// stamping player before every stamp; until then it is <see cref="NoPainter"/>.
        /// </summary>
        public byte CurrentPainter { get; set; } = NoPainter;

        /// <summary>The metres one cell spans in each direction.</summary>
        public float CellSizeMeters => _space.CellSizeMeters;

        /// <summary>The ground area one cell covers — CellSizeMeters squared.</summary>
        public float CellAreaSquareMeters => CellSizeMeters * CellSizeMeters;

        /// <summary>Columns of cells.</summary>
        public int Columns => _space.Columns;

        /// <summary>Rows of cells.</summary>
        public int Rows => _space.Rows;

        public int CellCount { get; }
        public int ChunkColumns { get; }
        public int ChunkRows { get; }
        public int ChunkCount { get; }

        // A list that is reused across stamps to avoid allocations.
        private readonly List<int> _scan = new List<int>(4096);

        /// <summary>
        /// Builds the square arena grid — 2048 x 2048 cells of 10 cm over the arena's paintable region.
        /// </summary>
        public PaintGrid()
            : this(ArenaPaintableRegion.Instance)
        {
        }

        /// <summary>
        /// A 2048 x 2048 grid over the given paintable, centred on <paramref name="centre"/>, whose cells
        /// are at least 10 cm and rounded up to whole centimetres so the grid spans
        /// <paramref name="sideMetres"/>.
        /// </summary>
        public static PaintGrid Covering(IPaintableRegion region, float sideMetres, Vector2 centre)
        {
            // Example: sideMetres 300 gives 300 / 2048 ≈ 0.1465 m, rounded up to 0.15 m, so the
            // grid spans 307.2 m. sideMetres 100 falls under the 10 cm floor and spans 204.8 m.
            float cell = Mathf.Ceil((Mathf.Max(ArenaCellSizeMeters, sideMetres / ArenaCellsPerSide)) * 100f) / 100f;
            return new PaintGrid(region, cell, centre);
        }

        /// <summary>
        /// The wider of two grids, which contains both; the first on a tie.
        /// </summary>
        public static PaintGrid Encompassing(PaintGrid a, PaintGrid b)
        {
            // Only the longer side in metres is compared; the grids' centres aren't looked at.
            float spanA = Mathf.Max(a.Columns, a.Rows) * a.CellSizeMeters;
            float spanB = Mathf.Max(b.Columns, b.Rows) * b.CellSizeMeters;
            return spanB > spanA ? b : a;
        }

        /// <summary>
        /// Builds the arena grid over a paintable region, centred on the origin.
        /// </summary>
        public PaintGrid(IPaintableRegion paintable)
            : this(paintable, ArenaCellSizeMeters, Vector2.zero)
        {
        }

        public IPaintableRegion PaintableRegion => _space.PaintableRegion;

        /// <summary>
        /// Builds a 2048 x 2048 grid of cells <paramref name="cellSizeMeters"/> a side, anchored on
        /// <paramref name="centreMeters"/>.
        /// </summary>
        public PaintGrid(IPaintableRegion paintable, float cellSizeMeters, Vector2 centreMeters)
            : this(paintable, cellSizeMeters, centreMeters, ArenaCellsPerSide, ArenaCellsPerSide)
        {
        }

        /// <summary>
        /// Builds a grid of <paramref name="columns"/> by <paramref name="rows"/> cells, each
        /// <paramref name="cellSizeMeters"/> a side, anchored on <paramref name="centreMeters"/>. Every
        /// sweep, area and chunk in this file reads the count from the grid's space, so grids of
        /// different shapes are this one code walked at different sizes.
        /// </summary>
        public PaintGrid(IPaintableRegion paintable, float cellSizeMeters, Vector2 centreMeters,
            int columns, int rows)
            : this(new CartesianPaintSpace(paintable, cellSizeMeters, centreMeters, columns, rows))
        {
        }

        /// <summary>
        /// Rounds a cell count up to a whole number of chunks (at least one), so the chunks tile the
        /// grid evenly.
        /// </summary>
        public static int RoundToWholeChunks(int cells) =>
            Mathf.Max(1, Mathf.CeilToInt(cells / (float)CellsPerChunkSide)) * CellsPerChunkSide;

        /// <summary>
        /// Columns and Rows are expected to be whole multiples of CellsPerChunkSide, as
        /// RoundToWholeChunks gives. Chunk counts divide down, and the hashing, copying and chunk
        /// indexing all assume full 32 x 32 chunks.
        /// </summary>
        public PaintGrid(IPaintSpace space)
        {
            _space = space ?? throw new System.ArgumentNullException(nameof(space));

            ChunkColumns = _space.Columns / CellsPerChunkSide;
            ChunkRows = _space.Rows / CellsPerChunkSide;
            CellCount = _space.Columns * _space.Rows;
            ChunkCount = ChunkColumns * ChunkRows;

            _cells = new byte[CellCount];
            _chunkHashes = new ulong[ChunkCount];
            _chunkDirty = new bool[ChunkCount];
            _chunkRevision = new uint[ChunkCount];

            // Measure runs first because the unclaimed totals below read _totalArea. Every cell,
            // paintable or not, starts as None, so None's area is the whole grid rather than just
            // the claimable part.
            Measure();
            _cellsOwnedBy[(int)CellOwner.None] = CellCount;
            _areaOwnedBy[(int)CellOwner.None] = _totalArea;
            // All-zero cells hash to EmptyChunkHash in every chunk. The checksum is left stale, to
            // be computed on first read.
            RecomputeAllChunkHashes();
        }

        private void Measure()
        {
            double total = 0;
            double inside = 0;
            int insideCells = 0;
            for (int row = 0; row < Rows; row++)
            {
                for (int column = 0; column < Columns; column++)
                {
                    double area = _space.AreaOfCell(column, row);
                    total += area;
                    if (_space.IsPaintable(column, row))
                    {
                        inside += area;
                        insideCells++;
                    }
                }
            }

            _totalArea = total;
            _claimableArea = inside;
            _claimableCells = insideCells;
        }

        /// <summary>The grid's geometry — cell metres, counts and each cell's ground area and centre.</summary>
        public IPaintSpace Space => _space;

        /// <summary>The cartesian shape of the grid, or null for a ribbon's grid.</summary>
        public CartesianPaintSpace Cartesian => _space as CartesianPaintSpace;

        /// <summary>Whether this grid is recording a painter per cell.</summary>
        public bool TracksPainters => _painters != null;

        /// <summary>
        /// Starts recording the painter of every cell, one byte per cell. What it buys is
        /// <see cref="PainterAt"/>; stamps record into it whenever it isn't null. Cells filled before
        /// this call read <see cref="NoPainter"/>.
        /// </summary>
        public void TrackPainters()
        {
            // A second call keeps whatever painters have already been recorded.
            if (_painters != null)
            {
                return;
            }

            // Filled with NoPainter because a zeroed byte would read as painter slot 0.
            _painters = new byte[CellCount];
            for (int i = 0; i < CellCount; i++)
            {
                _painters[i] = NoPainter;
            }
        }

        /// <summary>
        /// The painter slot of the cell at a column and row, or <see cref="NoPainter"/> for a cell
        /// nobody has painted — or any cell, on a grid that isn't tracking them.
        /// </summary>
        public byte PainterAt(int column, int row)
        {
            if (_painters == null || column < 0 || column >= Columns || row < 0 || row >= Rows)
            {
                return NoPainter;
            }

            return _painters[row * Columns + column];
        }

        /// <summary>
        /// Counts claimed cells by painter slot into <paramref name="destination"/> (zeroed first);
        /// slots beyond its length are skipped. An untracked grid counts nothing.
        /// </summary>
        public void CountCellsByPainter(int[] destination) =>
            CountCellsByPainter(destination, null);

        /// <summary>
        /// Counts claimed cells and, when <paramref name="areaDestination"/> is given, their ground
        /// area by painter slot in the same pass.
        /// </summary>
        public void CountCellsByPainter(int[] destination, float[] areaDestination)
        {
            if (areaDestination != null)
            {
                // This is cleared before the null check on destination, so a null destination
                // still leaves the area array zeroed.
                Array.Clear(areaDestination, 0, areaDestination.Length);
            }

            if (destination == null)
            {
                return;
            }

            Array.Clear(destination, 0, destination.Length);
            if (_painters == null)
            {
                return;
            }

            for (int i = 0; i < CellCount; i++)
            {
                // Unclaimed cells are skipped even if a painter was recorded on them.
                if (_cells[i] == 0)
                {
                    continue;
                }

                int slot = _painters[i];
                // NoPainter is 255, so cells with no recorded painter drop out unless destination
                // is longer than 255.
                if (slot < destination.Length)
                {
                    destination[slot]++;
                    if (areaDestination != null && slot < areaDestination.Length)
                    {
                        // This accumulates in float, unlike the running totals, which are double.
                        areaDestination[slot] += _space.AreaOfCell(i % Columns, i / Columns);
                    }
                }
            }
        }

        /// <summary>
        /// The grid's current commit revision. Starts at 0 and increments by exactly 1 per
        /// CommitRevision call that found at least one dirty chunk. Revisions are per-chunk:
        /// a chunk's revision is the grid revision at which it was most recently touched; chunks
        /// not touched in a given commit keep their prior revision.
        /// </summary>
        public uint Revision => _revision;

        /// <summary>
        /// The revision of a particular chunk (0 for chunks not yet touched).
        /// </summary>
        public uint RevisionOf(int chunkIndex) => _chunkRevision[chunkIndex];

        /// <summary>
        /// Closes a paint tick: if any chunk is dirty, advances the grid's revision and stamps every
        /// dirty chunk's revision with the new value. Returns true if the grid actually advanced
        /// (i.e. at least one chunk was dirty). Mid-tick (between steps), the revision stays
        /// unchanged — by design, a revision names a complete set of painted chunks.
        /// </summary>
        public bool CommitRevision()
        {
            bool anyDirty = false;
            for (int i = 0; i < ChunkCount; i++)
            {
                if (_chunkDirty[i])
                {
                    anyDirty = true;
                    // Written before the increment, so each dirty chunk ends up equal to the new
                    // grid revision.
                    _chunkRevision[i] = _revision + 1u;
                }
            }

            if (!anyDirty)
            {
                return false;
            }

            _revision++;
            // Hashes are refreshed before the flags clear. ChunkHash only rehashes dirty chunks,
            // so clearing first would leave stale hashes behind.
            ClearDirtyChunks();
            return true;
        }

        /// <summary>
        /// How many cells this owner holds. A running total, so asking is free.
        /// </summary>
        public int CellsOwnedBy(CellOwner owner) => _cellsOwnedBy[(int)owner];

        /// <summary>
        /// The ground area, in square metres, this owner holds — a running total, not a walk of the
        /// grid.
        /// </summary>
        public float AreaOf(CellOwner owner) => (float)_areaOwnedBy[(int)owner];

        /// <summary>The cells the paintable region reaches at all.</summary>
        public int ClaimableCells => _claimableCells;

        /// <summary>The ground area the paintable region reaches at all, in square metres.</summary>
        public float ClaimableAreaSquareMeters => (float)_claimableArea;

        /// <summary>
        /// The owner's share of what anyone has painted, in tenths of a per cent (0..1000).
        /// Nobody painted, nothing to share: 0, for both sides.
        /// </summary>
        public ushort SharePermille(CellOwner owner)
        {
            // Summed in long because 2048 x 2048 = 4,194,304 cells times 1000 overflows int.
            // Example: Blue 300 and Red 100 give Blue 300 * 1000 / 400 = 750. The division
            // truncates, so the two shares can sum to 999.
            long painted = (long)_cellsOwnedBy[(int)CellOwner.Blue] + _cellsOwnedBy[(int)CellOwner.Red];
            return painted == 0 ? (ushort)0 : (ushort)(_cellsOwnedBy[(int)owner] * 1000L / painted);
        }

        /// <summary>
        /// The owner of the cell at a column and row — None outside the grid.
        /// </summary>
        public CellOwner OwnerAt(int column, int row)
        {
            if (column < 0 || column >= Columns || row < 0 || row >= Rows)
            {
                return CellOwner.None;
            }

            return (CellOwner)_cells[row * Columns + column];
        }

        /// <summary>
        /// The centre of a cell in world metres.
        /// </summary>
        public Vector2 CellCentre(int column, int row) => _space.CentreOfCell(column, row);

        /// <summary>
        /// Fills the region a footprint sweeps between two poses with one owner — cells already that
        /// owner's are left alone. Returns the cells that changed owner.
        /// </summary>
        public int Stamp(Vector2 fromCentre, float fromHeadingRadians, Vector2 toCentre,
            float toHeadingRadians, float length, float width, CellOwner owner)
        {
            // Stamping never returns a cell to None; only Clear and ApplyChunk do.
            if (owner == CellOwner.None)
            {
                return 0;
            }

            // _scan is shared by every Stamp on this grid, so stamps on one grid must not run
            // concurrently.
            _scan.Clear();
            _space.CollectSweep(fromCentre, fromHeadingRadians, toCentre, toHeadingRadians,
                length, width, _scan);
            return Fill(_scan, owner);
        }

        /// <summary>
        /// Fills one footprint in place.
        /// </summary>
        public int Stamp(Vector2 centre, float headingRadians, float length, float width, CellOwner owner) =>
            Stamp(centre, headingRadians, centre, headingRadians, length, width, owner);

        /// <summary>
        /// The same cell set <see cref="Stamp"/> would fill, ADDED to <paramref name="cells"/>
        /// without touching the grid. Returns how many cells were added.
        /// </summary>
        public int CollectSweep(Vector2 fromCentre, float fromHeadingRadians, Vector2 toCentre,
            float toHeadingRadians, float length, float width, List<int> cells)
        {
            if (cells == null)
            {
                return 0;
            }

            // cells is appended to, not cleared, and the returned count covers only this call's
            // additions.
            int before = cells.Count;
            _space.CollectSweep(fromCentre, fromHeadingRadians, toCentre, toHeadingRadians,
                length, width, cells);
            return cells.Count - before;
        }

        private int Fill(List<int> scan, CellOwner owner)
        {
            int changed = 0;
            byte target = (byte)owner;
            for (int i = 0; i < scan.Count; i++)
            {
                int index = scan[i];
                // The painter is recorded even where the cell is already this owner's: standing on your
                // own colour still paints your name over whoever left it last.
                if (_painters != null)
                {
                    // Painter writes don't mark chunks dirty, so painter data never reaches the
                    // chunk hashes or the checksum.
                    _painters[index] = CurrentPainter;
                }

                byte previous = _cells[index];
                // A cell listed twice in the scan is counted once, because the second visit finds
                // it already the target.
                if (previous == target)
                {
                    continue;
                }

                int column = index % Columns;
                int row = index / Columns;
                double area = _space.AreaOfCell(column, row);
                _cells[index] = target;
                _cellsOwnedBy[previous]--;
                _cellsOwnedBy[target]++;
                _areaOwnedBy[previous] -= area;
                _areaOwnedBy[target] += area;
                changed++;
                // Only cells that changed owner dirty their chunk.
                MarkChunkDirty(column, row);
            }

            return changed;
        }

        /// <summary>
        /// Shifting by 5 is division by 32 for non-negative indices. Example: column 100, row 70 on
        /// the arena gives chunk row 2 and chunk column 3, so index 2 * 64 + 3 = 131.
        /// </summary>
        public int ChunkIndexOf(int column, int row) =>
            (row >> CellsPerChunkShift) * ChunkColumns + (column >> CellsPerChunkShift);

        private void MarkChunkDirty(int column, int row)
        {
            int chunk = ChunkIndexOf(column, row);
            _chunkDirty[chunk] = true;
            // Any owner change invalidates the cached whole-grid checksum.
            _checksumStale = true;
        }

        /// <summary>Whether a chunk changed since the dirty flags were last cleared.</summary>
        public bool IsChunkDirty(int chunkIndex) => _chunkDirty[chunkIndex];

        /// <summary>How many chunks changed since the dirty flags were last cleared.</summary>
        public int DirtyChunkCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < ChunkCount; i++)
                {
                    if (_chunkDirty[i])
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Folds every dirty chunk into its stored hash and clears the flags.
        /// </summary>
        public void ClearDirtyChunks()
        {
            RefreshDirtyHashes();
            Array.Clear(_chunkDirty, 0, ChunkCount);
        }

        private void RefreshDirtyHashes()
        {
            for (int i = 0; i < ChunkCount; i++)
            {
                if (_chunkDirty[i])
                {
                    _chunkHashes[i] = HashChunk(i);
                }
            }
        }

        /// <summary>The whole-grid hash a client and the server compare to know their grids agree.</summary>
        public ulong Checksum()
        {
            if (!_checksumStale)
            {
                return _checksum;
            }

            // Hashes are refreshed but the dirty flags stay set, so CommitRevision still sees
            // which chunks changed.
            RefreshDirtyHashes();
            _checksum = CombineChunkHashes(_chunkHashes);
            _checksumStale = false;
            return _checksum;
        }

        public ulong ChunkHash(int chunkIndex)
        {
            // The flag isn't cleared here, so a dirty chunk is rehashed on every call until the
            // flags are cleared.
            if (_chunkDirty[chunkIndex])
            {
                _chunkHashes[chunkIndex] = HashChunk(chunkIndex);
            }

            return _chunkHashes[chunkIndex];
        }

        public static ulong CombineChunkHashes(ulong[] hashes)
        {
            // The 64-bit FNV offset basis and prime. Each whole chunk hash is folded in with one
            // XOR rather than byte by byte, and the result depends on chunk order.
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < hashes.Length; i++)
            {
                hash ^= hashes[i];
                hash *= 1099511628211UL;
            }

            return hash;
        }

        private static ulong HashEmptyChunk()
        {
            ulong hash = 14695981039346656037UL;
            // XOR with 0 changes nothing, so this equals HashChunk over 1024 zero cells and must
            // stay in step with it.
            for (int i = 0; i < CellsPerChunkSide * CellsPerChunkSide; i++)
            {
                hash ^= 0;
                hash *= 1099511628211UL;
            }

            return hash;
        }

        /// <summary>
        /// The hash every chunk equals before any cell has been painted in it — an empty chunk's
        /// contents are the same everywhere, so its hash is too.
        /// </summary>
        public static readonly ulong EmptyChunkHash = HashEmptyChunk();

        private ulong HashChunk(int chunkIndex)
        {
            int chunkColumn = chunkIndex % ChunkColumns;
            int chunkRow = chunkIndex / ChunkColumns;

            int firstColumn = chunkColumn * CellsPerChunkSide;
            int firstRow = chunkRow * CellsPerChunkSide;

            // FNV-1a over the chunk's cell bytes, row by row within the chunk. Painters are not
            // hashed.
            ulong hash = 14695981039346656037UL;
            for (int row = firstRow; row < firstRow + CellsPerChunkSide; row++)
            {
                int rowBase = row * Columns;
                for (int column = firstColumn; column < firstColumn + CellsPerChunkSide; column++)
                {
                    hash ^= _cells[rowBase + column];
                    hash *= 1099511628211UL;
                }
            }

            return hash;
        }

        private void RecomputeAllChunkHashes()
        {
            for (int i = 0; i < ChunkCount; i++)
            {
                _chunkHashes[i] = HashChunk(i);
            }

            _checksumStale = true;
        }

        /// <summary>
        /// Copies one chunk's cells into a CellsPerChunkSide*CellsPerChunkSide destination in row-major
        /// chunk order. The caller supplies the destination so nothing is allocated here.
        /// </summary>
        public void CopyChunk(int chunkIndex, byte[] destination)
        {
            int chunkColumn = chunkIndex % ChunkColumns;
            int chunkRow = chunkIndex / ChunkColumns;
            int firstColumn = chunkColumn * CellsPerChunkSide;
            int firstRow = chunkRow * CellsPerChunkSide;
            for (int row = 0; row < CellsPerChunkSide; row++)
            {
                // BlockCopy counts bytes, which equal cells for byte arrays. destination needs at
                // least 1024 bytes.
                Buffer.BlockCopy(_cells, (firstRow + row) * Columns + firstColumn,
                    destination, row * CellsPerChunkSide, CellsPerChunkSide);
            }
        }

        /// <summary>
        /// Writes one chunk's cells from a CellsPerChunkSide*CellsPerChunkSide source in row-major
        /// chunk order and marks the chunk dirty; its hash recomputes lazily when
        /// <see cref="PaintGrid.ChunkHash"/> / <see cref="PaintGrid.Checksum"/> is next read. The
        /// caller adopts the revision afterwards via <see cref="PaintGrid.AdoptRevision"/>.
        /// </summary>
        public void ApplyChunk(int chunkIndex, byte[] source)
        {
            int chunkColumn = chunkIndex % ChunkColumns;
            int chunkRow = chunkIndex / ChunkColumns;
            int firstColumn = chunkColumn * CellsPerChunkSide;
            int firstRow = chunkRow * CellsPerChunkSide;
            for (int row = 0; row < CellsPerChunkSide; row++)
            {
                int destBase = (firstRow + row) * Columns + firstColumn;
                for (int column = 0; column < CellsPerChunkSide; column++)
                {
                    byte previous = _cells[destBase + column];
                    // Each source byte indexes the owner arrays, so it must be a valid owner value
                    // below 3.
                    byte next = source[row * CellsPerChunkSide + column];
                    if (previous != next)
                    {
                        // Keep the owner counts and areas in step with the overwritten cell.
                        double area = _space.AreaOfCell(firstColumn + column, firstRow + row);
                        _cells[destBase + column] = next;
                        _cellsOwnedBy[previous]--;
                        _cellsOwnedBy[next]++;
                        _areaOwnedBy[previous] -= area;
                        _areaOwnedBy[next] += area;
                    }
                }
            }

            // The chunk is marked dirty even when no cell differed. Painters are left as they
            // were.
            _chunkDirty[chunkIndex] = true;
            _checksumStale = true;
        }

        /// <summary>
        /// Adopt the supplied revision as the grid's current revision AND stamp every chunk's revision
        /// with it (so a freshly-synced grid is at a uniform revision).
        /// </summary>
        public void AdoptRevision(uint revision)
        {
            _revision = revision;
            for (int i = 0; i < ChunkCount; i++)
            {
                _chunkRevision[i] = revision;
            }

            // This folds the applied chunks into their hashes and clears the flags, so it must
            // come after every ApplyChunk of a sync.
            ClearDirtyChunks();
        }

        /// <summary>
        /// Clears the whole grid back to unclaimed — a new round.
        /// </summary>
        public void Clear()
        {
            Array.Clear(_cells, 0, CellCount);
            Array.Clear(_cellsOwnedBy, 0, _cellsOwnedBy.Length);
            Array.Clear(_areaOwnedBy, 0, _areaOwnedBy.Length);
            _cellsOwnedBy[(int)CellOwner.None] = CellCount;
            _areaOwnedBy[(int)CellOwner.None] = _totalArea;
            if (_painters != null)
            {
                for (int i = 0; i < CellCount; i++)
                {
                    _painters[i] = NoPainter;
                }
            }
            // Every chunk is left dirty, so the next CommitRevision moves the grid from 0 to 1 and
            // stamps every chunk 1.
            for (int i = 0; i < ChunkCount; i++)
            {
                _chunkDirty[i] = true;
                _chunkRevision[i] = 0u;
            }

            _revision = 0u;
            RecomputeAllChunkHashes();
        }
    }
}
