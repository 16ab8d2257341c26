using MimeLin.Networking.Interpolation;
using MimeLin.Networking.Protocol;
using MimeLin.Simulation;
using MimeLin.Simulation.Paint;

namespace MimeLin.Client.Session
{
    /// <summary>
    /// Client-side remote world. Remote cars are never guessed: we keep a
    /// window of authoritative snapshots and render a sampled past
    /// state, so motion is interpolated instead of teleporting.
    /// </summary>
    public sealed class WorldView
    {
        /// <summary>
        /// Only the 64 most recent event keys are remembered; an event repeated after it has left
        /// this window is raised again.
        /// </summary>
        private const int SeenEventMemory = 64;

        private readonly uint[] _lastProcessedInput;
        private Tick _newestAppliedTick;

        /// <summary>
        /// Host's paint broadcast rate. Until the host says otherwise, a client
        /// estimates it as one snapshot in three.
        /// </summary>
        public const int UnconfirmedSnapshotRateHz = 20;

        public WorldView(int maxSlots, int tickRate = 60, int snapshotRateHz = UnconfirmedSnapshotRateHz)
        {
            _lastProcessedInput = new uint[maxSlots];
            Clock = new NetworkClock(tickRate, snapshotRateHz);
            Buffer = new SnapshotInterpolationBuffer();
            Territory = new PaintGrid();
        }

        /// <summary>
        /// The canvas the local world renders. Swapped when a server with a
        /// different map arrives.
        /// </summary>
        public PaintGrid Territory { get; private set; }

        /// <summary>
        /// Adopts the server's map from its <see cref="FullStateSnapshotPacket"/>.
        /// The checksum that full-state carries is then checked against this
        /// grid's, so a map mismatch is the same loud recovery as a dropped
        /// delta rather than a silent one.
        /// </summary>
        public void AdoptTerritory(PaintGrid grid)
        {
            // A null grid, or no current grid, leaves the canvas unchanged.
            if (grid == null || Territory == null)
                return;

            // The same layout keeps the existing grid and what is painted on it, and no recovery
            // is requested.
            if (grid.Columns == Territory.Columns && grid.Rows == Territory.Rows
                && UnityEngine.Mathf.Approximately(grid.CellSizeMeters, Territory.CellSizeMeters)
                && grid.PaintableRegion == Territory.PaintableRegion
                && grid.Cartesian?.CentreMeters == Territory.Cartesian?.CentreMeters)
            {
                return;
            }

            // A different map starts empty at revision 0, and a full-state must repaint it before
            // deltas can apply.
            Territory = grid;
            Territory.AdoptRevision(0);
            NeedsTerritoryRecovery = true;
            RecoveryReason = FullStateReason.Join;
        }

        /// <summary>
        /// Adopts the cadence the host actually runs. A client that keeps the
        /// tick it guessed in development must estimate snapshot spacing against
        /// the wrong tick and drift from the host's simulation.
        /// </summary>
        public void AdoptServerRates(int tickRateHz, int snapshotRateHz)
        {
            // Non-positive rates are ignored and the current clock is kept.
            if (tickRateHz <= 0 || snapshotRateHz <= 0)
                return;

            // A new clock starts its estimates over, so it is only rebuilt when a rate actually
            // changes.
            if (Clock.TickRate == tickRateHz && Clock.SnapshotRateHz == snapshotRateHz)
                return;

            Clock = new NetworkClock(tickRateHz, snapshotRateHz);
        }

        public NetworkClock Clock { get; private set; }
        public SnapshotInterpolationBuffer Buffer { get; }

        public MatchSummary Summary { get; private set; }
        public ulong PaintChecksum { get; private set; }
        public int SnapshotsApplied { get; private set; }

        /// <summary>Fired once per durable event — rank change, hit, recovery, near miss.</summary>
        public event System.Action<MatchEvent> MatchEventReceived;

        public void Apply(WorldSnapshot snapshot, double nowSeconds)
        {
            // Snapshots older than the newest applied one are dropped. The count check lets the
            // first snapshot after construction, Reset or a full-state through whatever its tick,
            // and an equal tick is not before, so it is inserted again.
            if (SnapshotsApplied > 0 && snapshot.ServerTick.IsBefore(_newestAppliedTick))
                return;

            Buffer.Insert(snapshot);
            _newestAppliedTick = snapshot.ServerTick;
            SnapshotsApplied++;
            Summary = snapshot.Summary;
            PaintChecksum = snapshot.PaintChecksum;
            Clock.OnSnapshotReceived(snapshot.ServerTick, nowSeconds);

            for (int i = 0; i < snapshot.CarCount; i++)
            {
                CarSnapshotEntry entry = snapshot.Cars[i];
                // Slots beyond the array sized at construction are ignored.
                if (entry.Slot >= _lastProcessedInput.Length)
                    continue;

                // The acknowledged input only moves forward, so a reordered snapshot carrying an
                // older value never rolls it back.
                if (new Tick(entry.LastProcessedInputTick).IsAfter(new Tick(_lastProcessedInput[entry.Slot])))
                    _lastProcessedInput[entry.Slot] = entry.LastProcessedInputTick;
            }

            for (int i = 0; i < snapshot.EventCount; i++)
                RaiseIfNew(in snapshot.Events[i]);
        }

        public bool TryGetCar(int slot, double nowSeconds, out CarState state)
        {
            // Samples at the clock's interpolation tick, which trails the newest snapshot, rather
            // than at the latest state.
            return Buffer.TrySample(slot, Clock.InterpolationTick(nowSeconds), out state);
        }

        public Tick LastProcessedInput(int slot)
        {
            // An out-of-range slot reads as Tick.Zero instead of throwing.
            if (slot < 0 || slot >= _lastProcessedInput.Length)
                return Tick.Zero;

            return new Tick(_lastProcessedInput[slot]);
        }

        private readonly System.Collections.Generic.Queue<long> _seenEventOrder = new System.Collections.Generic.Queue<long>(SeenEventMemory);
        private readonly System.Collections.Generic.HashSet<long> _seenEvents = new System.Collections.Generic.HashSet<long>();

        private void RaiseIfNew(in MatchEvent matchEvent)
        {
            if (matchEvent.Type == MatchEventType.None)
                return;

            // Packs the event into one key: Type in bits 0-7, Value from bit 8, Slot from bit 16,
            // Tick from bit 24. For example, tick 5, slot 2, value 3, type 1 gives 84017921. Keys
            // stay distinct only while Slot and Value fit in a byte.
            long key = ((long)matchEvent.Tick << 24) | ((long)matchEvent.Slot << 16)
                     | ((long)matchEvent.Value << 8) | (byte)matchEvent.Type;

            // Events repeated across snapshots are raised once.
            if (!_seenEvents.Add(key))
                return;

            _seenEventOrder.Enqueue(key);
            // Evicting the oldest key keeps the set and queue bounded at SeenEventMemory.
            if (_seenEventOrder.Count > SeenEventMemory)
                _seenEvents.Remove(_seenEventOrder.Dequeue());

            MatchEventReceived?.Invoke(matchEvent);
        }

        // --- territory ---

        private readonly byte[] _chunkScratch = new byte[1024];
        private uint _presentingTick;

        /// <summary>
        /// Fired as each chunk of an applied delta lands, with the re-render
        /// region and the tick it becomes visible on. A change that lands only
        /// in the canvas is presented a couple of renders late — and while the
        /// body is visible it reads as the body changing colour mid-air.
        /// </summary>
        public event System.Action<int, int, int, byte[], uint> TerritoryBlockChanged;

        public uint TerritoryRevision { get { return Territory.Revision; } }

        /// <summary>True when the world must be recovered with a full snapshot first.</summary>
        public bool NeedsTerritoryRecovery { get; private set; }

        public int TerritoryGapCount { get; private set; }
        public int ChecksumMismatchCount { get; private set; }
        public int TerritoryDeltasApplied { get; private set; }

        /// <summary>
        /// Full-states adopted, and how often each reason fired. A streak of
        /// <see cref="FullStateReason.RevisionGap"/> is packet loss; a streak of
        /// <see cref="FullStateReason.ChecksumMismatch"/> is the map itself
        /// diverging, which no amount of resyncing repairs.
        /// </summary>
        public int FullStatesApplied { get; private set; }
        public FullStateReason RecoveryReason { get; private set; } = FullStateReason.Join;
        public readonly int[] FullStatesByReason = new int[7];
        public FullStateSnapshotPacket LastFullState { get; private set; }

        /// <summary>Raised once per applied full-state, so a SceneRenderer can rebuild from the latest packet.</summary>
        public event System.Action<FullStateSnapshotPacket> FullStateApplied;

        /// <summary>
        /// Adopts an authoritative full-state snapshot as the baseline — used for healing a desynced client and for snapshot-based join recovery.
        /// The world state is set directly and interpolation is restarted so a cleared canvas never sits on top of stale per-slot lastProcessedInput.
        /// </summary>
        public void ApplyFullState(FullStateSnapshotPacket state)
        {
            Summary = state.Summary;
            PaintChecksum = state.TerritoryChecksum;
            // Clearing the buffer and the count makes the next snapshot pass the staleness check
            // in Apply whatever its tick.
            Buffer.Clear();
            _newestAppliedTick = state.ServerTick;
            SnapshotsApplied = 0;
            // Per-slot acknowledged inputs are replaced by the packet's values, not merged with
            // them.
            System.Array.Clear(_lastProcessedInput, 0, _lastProcessedInput.Length);
            for (int i = 0; i < state.SlotCount; i++)
            {
                int slot = state.Slots[i].Slot;
                if (slot < _lastProcessedInput.Length)
                    _lastProcessedInput[slot] = state.Slots[i].LastProcessedInputTick;
            }
            // The canvas restarts empty at revision 0. Recovery stays pending unless the empty
            // grid's checksum already matches the packet.
            Territory.Clear();
            Territory.AdoptRevision(0);
            NeedsTerritoryRecovery = Territory.Checksum() != state.TerritoryChecksum;
            RecoveryReason = state.Reason == FullStateReason.Unspecified ? FullStateReason.Unspecified : state.Reason;
            _seenEvents.Clear();
            _seenEventOrder.Clear();
            LastFullState = state;
            FullStatesApplied++;
            // state.Reason must cast to 0-6 to index FullStatesByReason.
            FullStatesByReason[(int)state.Reason]++;
            FullStateApplied?.Invoke(state);
        }

        public bool ApplyTerritoryDelta(PaintDeltaPacket delta, ref PacketReader reader)
        {
            // Set before any early return, so every chunk event for this delta carries its tick.
            _presentingTick = delta.ServerTick;

            // A delta that was already applied is still read to its end, so the reader stays
            // positioned on the data that follows.
            if (delta.AlreadyApplied(Territory.Revision))
            {
                DrainChunks(delta, ref reader, apply: false);
                return true;
            }

            // A revision gap is drained but not applied, and recovery is flagged.
            if (!delta.AppliesTo(Territory.Revision))
            {
                DrainChunks(delta, ref reader, apply: false);
                TerritoryGapCount++;
                NeedsTerritoryRecovery = true;
                RecoveryReason = FullStateReason.RevisionGap;
                return false;
            }

            DrainChunks(delta, ref reader, apply: true);
            // The revision advances before the checksum is compared, so after a mismatch the grid
            // already reports the new revision.
            Territory.AdoptRevision(delta.NewRevision);
            TerritoryDeltasApplied++;

            if (Territory.Checksum() != delta.Checksum)
            {
                ChecksumMismatchCount++;
                NeedsTerritoryRecovery = true;
                RecoveryReason = FullStateReason.ChecksumMismatch;
                return false;
            }

            // An incomplete delta leaves NeedsTerritoryRecovery as it was. Only a complete delta
            // whose checksum matches clears it.
            if (!delta.IsComplete)
                return true;

            NeedsTerritoryRecovery = false;
            return true;
        }

        private void DrainChunks(PaintDeltaPacket delta, ref PacketReader reader, bool apply)
        {
            for (int i = 0; i < delta.ChunkCount; i++)
            {
                int chunkIndex = reader.ReadUShort();
                bool raw = reader.ReadBool();

                // Chunks are always decoded, even when skipped, because the reader must move past
                // each payload. A raw chunk is exactly 1024 bytes.
                if (raw)
                    reader.ReadBytes(_chunkScratch, 0, _chunkScratch.Length);
                else
                    CellRunLength.DecodeAll(ref reader, _chunkScratch, _chunkScratch.Length);

                // Chunk indices beyond the grid are read and then discarded.
                if (!apply || chunkIndex >= Territory.ChunkCount)
                    continue;

                Territory.ApplyChunk(chunkIndex, _chunkScratch);

                // Each chunk covers 32 by 32 cells (1024 bytes). With 4 chunk columns, index 6
                // starts at x 64, z 32.
                int chunkBlockX = (chunkIndex % Territory.ChunkColumns) * 32;
                int chunkBlockZ = (chunkIndex / Territory.ChunkColumns) * 32;
                // Handlers receive the shared scratch buffer, which the next chunk overwrites, so
                // they must copy any data they keep.
                TerritoryBlockChanged?.Invoke(chunkBlockX, chunkBlockZ, 32, _chunkScratch, _presentingTick);
            }
        }

        public void Reset()
        {
            // Keeps the current grid instance and clock rates; only their contents and the
            // counters are cleared.
            Territory.Clear();
            NeedsTerritoryRecovery = false;
            RecoveryReason = FullStateReason.Join;
            TerritoryGapCount = 0;
            ChecksumMismatchCount = 0;
            TerritoryDeltasApplied = 0;
            Buffer.Clear();
            Clock.Reset();
            _seenEvents.Clear();
            _seenEventOrder.Clear();
            System.Array.Clear(_lastProcessedInput, 0, _lastProcessedInput.Length);
            Summary = default;
            PaintChecksum = 0;
            SnapshotsApplied = 0;
            FullStatesApplied = 0;
            System.Array.Clear(FullStatesByReason, 0, FullStatesByReason.Length);
            LastFullState = null;
            _newestAppliedTick = Tick.Zero;
        }
    }
}
