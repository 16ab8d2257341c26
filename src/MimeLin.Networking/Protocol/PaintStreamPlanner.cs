using MimeLin.Simulation.Paint;

namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// What the streamer knows about one receiver: the sequence it holds, the
    /// acknowledged grid revision, the current sweep's progress, and a mirror
    /// of the receiver's per-chunk hashes.
    /// </summary>
    public struct PaintStreamState
    {
        public uint ClientSequence;
        public uint AcknowledgedRevision;
        public uint SweepTarget;
        public int SweepCursor;
        public int PacketsInSweep;
        public ulong[] ReceiverChunkHashes;

        public static PaintStreamState Fresh(int chunkCount)
        {
            var state = new PaintStreamState
            {
                ReceiverChunkHashes = new ulong[UnityEngine.Mathf.Max(1, chunkCount)],
            };
            state.ResetToEmpty();
            return state;
        }

        public void ResetToEmpty()
        {
            ClientSequence = 0u;
            AcknowledgedRevision = 0u;
            SweepTarget = 0u;
            SweepCursor = 0;
            PacketsInSweep = 0;
            for (int i = 0; i < ReceiverChunkHashes.Length; i++)
                ReceiverChunkHashes[i] = PaintGrid.EmptyChunkHash;
        }

        /// <summary>The checksum the receiver reports over all of its chunks.</summary>
        public ulong ReceiverChecksum()
            => PaintGrid.CombineChunkHashes(ReceiverChunkHashes);
    }

    /// <summary>
    /// Plans one packet of a paint-tile sweep.
    ///
    ///   • A chunk is sent only if its revision is past the acknowledged
    ///     revision;
    ///   • a packet holds at most 16 chunks and stays within the wire byte
    ///     budget, the rest of the sweep continues on the next call;
    ///   • the acknowledged revision is raised only once a sweep completes.
    ///
    /// The planner plans into a caller-supplied <see cref="PaintDeltaPacket"/>
    /// using a caller-supplied scratch array.
    /// </summary>
    public static class PaintStreamPlanner
    {
        /// <summary>Addressing bytes counted per chunk beside its payload.</summary>
        public const int ChunkHeaderBytes = 3;

        /// <summary>Plans the next packet of the sweep, or returns false when
        /// there is nothing worth sending.</summary>
        public static bool Plan(PaintGrid grid, ref PaintStreamState state, PaintDeltaPacket delta, byte[] scratch)
        {
            delta.Clear();

            // A missing mirror or a changed chunk count starts over from nothing. Sequence and
            // acknowledged revision go to zero, so every changed chunk is resent.
            if (state.ReceiverChunkHashes == null || state.ReceiverChunkHashes.Length != grid.ChunkCount)
                state = PaintStreamState.Fresh(grid.ChunkCount);

            // A SweepTarget of 0 means no sweep is in progress. A new sweep targets the grid's
            // current revision.
            if (state.SweepTarget == 0u)
            {
                if (state.AcknowledgedRevision == grid.Revision) return false;   // nothing new
                state.SweepTarget = grid.Revision;
                state.SweepCursor = 0;
                state.PacketsInSweep = 0;
            }

            int count = 0;
            int bytes = 0;
            bool finishedSweep = true;
            int index = state.SweepCursor;

            for (; index < grid.ChunkCount; index++)
            {
                if (grid.RevisionOf(index) <= state.AcknowledgedRevision) continue;   // client already has it

                // The 17th qualifying chunk ends the packet. The cursor stays on it, so the next
                // call resumes there.
                if (count >= PaintDeltaPacket.MaxChunks) { finishedSweep = false; break; }

                grid.CopyChunk(index, scratch);
                int runs = CountRuns(scratch);
                // Raw once run-length would be no smaller. For 1024 cells, 342 runs cost 1026
                // bytes and go raw; 341 runs cost 1023 and stay encoded.
                bool raw = runs * 3 >= scratch.Length;
                int encoded = ChunkHeaderBytes + (raw ? scratch.Length : runs * 3);

                // Respect the wire budget so the packet is never rejected as
                // oversize; the rest of the sweep continues next tick.
                if (count > 0 && bytes + encoded > PaintDeltaPacket.PayloadBudgetBytes) { finishedSweep = false; break; }

                delta.Chunks[count] = new PaintChunkPayload
                {
                    ChunkIndex = (ushort)index,
                    RunCount = (ushort)runs,
                    IsRaw = raw,
                };
                // Pre-compute the checksum the receiver will report once this
                // packet lands — the streamer's mirror of the receiver.
                state.ReceiverChunkHashes[index] = grid.ChunkHash(index);
                count++;
                bytes += encoded;
            }

            state.SweepCursor = index;
            delta.ChunkCount = count;
            // BaseRevision is the sequence before this packet and NewRevision the one after, so
            // each packet advances the receiver by exactly one.
            delta.BaseRevision = state.ClientSequence;          // == the revision the client currently holds
            // A sweep that reaches the end with nothing to send still completes. It then returns
            // false without consuming a sequence.
            if (finishedSweep)
            {
                // Only now is the floor raised.
                state.AcknowledgedRevision = state.SweepTarget;
                state.SweepTarget = 0u;
                state.SweepCursor = 0;
                state.PacketsInSweep = 0;
                delta.IsComplete = true;
            }
            else
            {
                state.PacketsInSweep++;
                delta.IsComplete = false;
            }

            if (count == 0) return false;                        // never send an empty packet

            state.ClientSequence++;
            delta.NewRevision = state.ClientSequence;
            // Taken after every chunk hash in this packet is mirrored, so it matches what the
            // receiver reports once the packet is applied.
            delta.Checksum = state.ReceiverChecksum();
            return true;
        }

        /// <summary>Maximal runs of equal values (RLE run count).</summary>
        public static int CountRuns(byte[] cells)
        {
            // For example, 0,0,1,1,0 is three runs.
            int runs = 1;
            for (int i = 1; i < cells.Length; i++)
                if (cells[i] != cells[i - 1]) runs++;
            return runs;
        }
    }
}
