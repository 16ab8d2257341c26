using MimeLin.Simulation;
using MimeLin.Simulation.Paint;
namespace MimeLin.Networking.Protocol
{
    /// <summary>Run-length encoding of per-cell owners. Runs are capped at 65535 cells.</summary>
    public static class CellRunLength
    {
        /// <summary>
        /// A 2-byte length plus a 1-byte owner makes 3 bytes. The worst case for a 1024-cell block
        /// is 3072 bytes.
        /// </summary>
        public const int BytesPerRun = sizeof(ushort) + sizeof(byte);

        /// <summary>Worst case: no two neighbours equal, one run per cell.</summary>
        public static int WorstCaseSize(int cellCount)
        {
            return cellCount * BytesPerRun;
        }

        /// <returns>Number of runs written.</returns>
        public static int Encode(byte[] cells, int count, ref PacketWriter writer)
        {
            // An empty range writes nothing and reports zero runs.
            if (count == 0)
            {
                return 0;
            }

            int runs = 0;
            byte currentOwner = cells[0];
            ushort currentLength = 1;

            for (int i = 1; i < count; i++)
            {
                // A run longer than 65535 is split: 70000 equal cells encode as 65535, then 4465.
                if (cells[i] == currentOwner && currentLength < ushort.MaxValue)
                {
                    currentLength++;
                    continue;
                }

                writer.WriteUShort(currentLength);
                writer.WriteByte(currentOwner);
                runs++;
                currentOwner = cells[i];
                currentLength = 1;
            }

            // The last run is never flushed inside the loop, so it is written here and counted by
            // the +1.
            writer.WriteUShort(currentLength);
            writer.WriteByte(currentOwner);
            return runs + 1;
        }

        /// <summary>
        /// Decodes runs until the block is full, without a declared run count.
        /// Zero-length runs and runs past the end of the block are rejected.
        /// </summary>
        public static void DecodeAll(ref PacketReader reader, byte[] destination, int expectedCells)
        {
            int filled = 0;
            // A zero-length run would never advance filled, so it is rejected below.
            while (filled < expectedCells)
            {
                int length = reader.ReadUShort();
                byte owner = reader.ReadByte();
                // Owners above Red's value are not teams. Both checks run before anything is
                // written to destination.
                if (owner > (byte)CellOwner.Red)
                {
                    throw new MalformedPacketException($"Cell owner {owner} is not a team.");
                }
                if (length == 0 || filled + length > expectedCells)
                {
                    throw new MalformedPacketException(
                        $"Run of {length} at cell {filled} does not fit a {expectedCells}-cell block.");
                }
                for (int i = 0; i < length; i++)
                {
                    destination[filled++] = owner;
                }
            }
        }

        public static void Decode(ref PacketReader reader, int runs, byte[] destination, int expectedCells)
        {
            int filled = 0;
            for (int r = 0; r < runs; r++)
            {
                int length = reader.ReadUShort();
                byte owner = reader.ReadByte();

                // Check before writing: a hostile stream must never overrun the block.
                if (owner > (byte)CellOwner.Red)
                {
                    throw new MalformedPacketException($"Cell owner {owner} is not a team.");
                }
                // Each run is checked only for overflow. A short stream is caught after the loop.
                if (filled + length > expectedCells)
                {
                    throw new MalformedPacketException(
                        $"Run-length stream describes more than the {expectedCells} cells of a block.");
                }

                for (int i = 0; i < length; i++)
                {
                    destination[filled] = owner;
                    filled++;
                }
            }

            if (filled != expectedCells)
            {
                throw new MalformedPacketException(
                    $"Run-length stream described {filled} cells; a block is exactly {expectedCells}.");
            }
        }
    }

    /// <summary>One chunk of a paint delta: its index followed by a 1024-cell block.</summary>
    public struct PaintChunkPayload
    {
        public ushort ChunkIndex;
        public ushort RunCount;

        /// <summary>
        /// Raw rather than run-length encoded. A block can hold 1024 alternating cells,
        /// which is 3 bytes per run and ~3 KiB worst case, larger than the raw block.
        /// </summary>
        public bool IsRaw;

        /// <summary>Cells per chunk.</summary>
        public const int CellsPerChunk = 1024;

        /// <summary>
        /// 3 header bytes plus the body: a raw chunk is 1027 bytes, and a 10-run chunk is 33.
        /// </summary>
        public int EncodedSize => 3 + (IsRaw ? CellsPerChunk : RunCount * CellRunLength.BytesPerRun);
    }

    /// <summary>
    /// A revision-to-revision diff. Apply only onto BaseRevision; never onto an older
    /// local state.
    /// </summary>
    public sealed class PaintDeltaPacket
    {
        public const int MaxChunks = 16;

        /// <summary>Bytes of chunk data a single delta may carry.</summary>
        public const int PayloadBudgetBytes = 1100;

        /// <summary>
        /// 4+4+8+4+1+1 = 22 bytes, in the order WriteHeader writes them.
        /// </summary>
        public const int HeaderSizeInBytes = (sizeof(uint) * 3) + sizeof(ulong) + sizeof(byte) + sizeof(byte);

        public readonly PaintChunkPayload[] Chunks = new PaintChunkPayload[MaxChunks];

        public uint BaseRevision;
        public uint NewRevision;
        public ulong Checksum;
        public uint ServerTick;
        public bool IsComplete;
        public int ChunkCount;

        /// <summary>
        /// Chunks is not cleared. Only the first ChunkCount entries are meaningful.
        /// </summary>
        public void Clear()
        {
            BaseRevision = 0;
            NewRevision = 0;
            Checksum = 0;
            ServerTick = 0;
            IsComplete = false;
            ChunkCount = 0;
        }

        public void WriteHeader(ref PacketWriter writer)
        {
            writer.WriteUInt(BaseRevision);
            writer.WriteUInt(NewRevision);
            writer.WriteULong(Checksum);
            writer.WriteUInt(ServerTick);
            writer.WriteBool(IsComplete);
            // ChunkCount must stay within 0..16 so the byte cast and ReadHeader's limit agree.
            writer.WriteByte((byte)ChunkCount);
        }

        public void ReadHeader(ref PacketReader reader)
        {
            BaseRevision = reader.ReadUInt();
            NewRevision = reader.ReadUInt();
            Checksum = reader.ReadULong();
            ServerTick = reader.ReadUInt();
            IsComplete = reader.ReadBool();
            int chunkCount = reader.ReadByte();
            // Rejected before storing, so ChunkCount never indexes past the 16-entry Chunks array.
            if (chunkCount > MaxChunks)
            {
                throw new MalformedPacketException($"Paint delta declares {chunkCount} chunks; at most {MaxChunks}.");
            }
            ChunkCount = chunkCount;
        }

        /// <summary>A delta applies only onto its base revision. Anything else is stale.</summary>
        public bool AppliesTo(uint localRevision)
        {
            return localRevision == BaseRevision;
        }

        /// <summary>Already at the target, so applying again would double-apply one chunk.</summary>
        public bool AlreadyApplied(uint localRevision)
        {
            return localRevision == NewRevision;
        }
    }
}
