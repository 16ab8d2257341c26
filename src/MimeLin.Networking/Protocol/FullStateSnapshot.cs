/*
 * Encodes and decodes the whole-match snapshot used to bootstrap or resync a client, and maps
 * reason codes to log names. One packet object is reused. Clear resets the header and SlotCount,
 * and TryAdd appends entries into three parallel arrays up to MaxSlots. Write and ReadFrom then
 * walk only the first SlotCount entries. ReadFrom rejects a reason outside the name table and a
 * slot count above MaxSlots, so a decoded packet never indexes past its arrays. Recipient and car
 * lookups scan at most sixteen entries.
 */
using System;
using MimeLin.Simulation;

namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// Stable lower-case names for each full-state reason, for logs and diagnostics.
    /// </summary>
    public static class FullStateReasons
    {
        /// <summary>
        /// Both overloads check the index against the name table, so an out-of-range value returns
        /// "unknown" instead of throwing.
        /// </summary>
        public static string NameOf(FullStateReason reason)
        {
            if ((int)reason < 0 || (int)reason >= Names.Length)
            {
                return "unknown";
            }
            return Names[(int)reason];
        }
        public static string NameOf(int reason)
        {
            if (reason < 0 || reason >= Names.Length)
            {
                return "unknown";
            }
            return Names[reason];
        }

        /// <summary>
        /// ReadFrom uses this to reject reason bytes. For example, 6 maps to "server_resync" and 7
        /// throws, so this must match the number of names.
        /// </summary>
        public const int Count = 7;
        static readonly string[] Names =
        {
            "unspecified", "bootstrap", "reconnect", "territory_gap",
            "checksum_mismatch", "explicit_recovery", "server_resync"
        };
    }

    /// <summary>
    /// Whole-match anchor: every present slot with its car, the match summary and the
    /// territory checksum, sent to bootstrap or recover a client. The slot cap bounds
    /// its size; adding and decoding both check it.
    /// </summary>
    public sealed class FullStateSnapshotPacket
    {
        /// <summary>The largest room this packet can describe.</summary>
        public const int MaxSlots = 16;
        public const int HeaderSizeInBytes = 28;
        public const int MaxSizeInBytes = 860;

        public Tick ServerTick;
        public MatchSummary Summary;
        public ulong TerritoryChecksum;
        public uint TerritoryRevision;

        /// <summary>
        /// Whose machine this travels to: lets a client confirm its slot without
        /// learning which transport connection that slot was being served on.
        /// </summary>
        public byte RecipientSlot;

        public FullStateReason Reason;

        /// <summary>
        /// These arrays are indexed by entry position, not by slot number. Cars[i] means something
        /// only when HasCar[i] is true.
        /// </summary>
        public readonly PlayerSlotEntry[] Slots = new PlayerSlotEntry[MaxSlots];
        public readonly QuantizedCarState[] Cars = new QuantizedCarState[MaxSlots];
        public readonly bool[] HasCar = new bool[MaxSlots];
        public int SlotCount;

        /// <summary>
        /// The array contents stay in place. A SlotCount of zero hides them, and TryAdd overwrites
        /// each position before it becomes visible again.
        /// </summary>
        public void Clear()
        {
            ServerTick = Tick.Zero;
            Summary = default;
            TerritoryChecksum = 0;
            TerritoryRevision = 0;
            RecipientSlot = 0;
            Reason = FullStateReason.Unspecified;
            SlotCount = 0;
        }

        /// <summary>
        /// Once MaxSlots entries are held, this returns false and leaves the packet unchanged.
        /// Duplicate slot numbers are not checked, and the lookups return the first match.
        /// </summary>
        public bool TryAdd(in PlayerSlotEntry slot, bool hasCar, in QuantizedCarState car)
        {
            if (SlotCount >= MaxSlots)
            {
                return false;
            }
            Slots[SlotCount] = slot;
            HasCar[SlotCount] = hasCar;
            Cars[SlotCount] = car;
            SlotCount++;
            return true;
        }

        /// <summary>
        /// A return of 0 means either that the recipient is not listed or that its last processed
        /// input tick is zero.
        /// </summary>
        public uint LastProcessedInputForRecipient()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                if (Slots[i].Slot == RecipientSlot)
                {
                    return Slots[i].LastProcessedInputTick;
                }
            }
            return 0;
        }

        /// <summary>
        /// Matching is by slot number and skips entries without a car. A listed slot that has no
        /// car gives false and a default state.
        /// </summary>
        public bool TryGetCar(int slot, out QuantizedCarState car)
        {
            for (int i = 0; i < SlotCount; i++)
            {
                if (Slots[i].Slot == slot && HasCar[i])
                {
                    car = Cars[i];
                    return true;
                }
            }
            car = default;
            return false;
        }

        public void Write(ref PacketWriter writer)
        {
            writer.WriteUInt(ServerTick.Value);
            Summary.Write(ref writer);
            writer.WriteULong(TerritoryChecksum);
            writer.WriteUInt(TerritoryRevision);
            writer.WriteByte(RecipientSlot);
            writer.WriteByte((byte)Reason);
            // The count is cast to a byte. TryAdd and ReadFrom keep it at or below MaxSlots (16),
            // so the cast cannot wrap.
            writer.WriteByte((byte)SlotCount);

            for (int i = 0; i < SlotCount; i++)
            {
                writer.WriteByte(Slots[i].Slot);
                writer.WriteByte(Slots[i].Team);
                writer.WriteByte(Slots[i].ConnectionState);
                writer.WriteUInt(Slots[i].LastProcessedInputTick);
                // A flag comes before each car, so an entry without a car carries no car bytes.
                // ReadFrom checks the same flag before reading one.
                writer.WriteBool(HasCar[i]);
                if (HasCar[i])
                {
                    Cars[i].Write(ref writer);
                }
            }
        }

        public void ReadFrom(ref PacketReader reader)
        {
            ServerTick = new Tick(reader.ReadUInt());
            Summary = MatchSummary.Read(ref reader);
            TerritoryChecksum = reader.ReadULong();
            TerritoryRevision = reader.ReadUInt();
            RecipientSlot = reader.ReadByte();

            byte reason = reader.ReadByte();
            // The byte is checked against Count before the cast, so an out-of-range byte never
            // becomes an undefined enum value.
            if (reason >= FullStateReasons.Count)
            {
                throw new MalformedPacketException($"Full state declares reason {reason}, which is not one.");
            }
            Reason = (FullStateReason)reason;

            int count = reader.ReadByte();
            // Counts above the array size are rejected before any entry is read. A declared 17
            // throws; 16 fills every position.
            if (count > MaxSlots)
            {
                throw new MalformedPacketException($"Full state declares {count} slots; at most {MaxSlots}.");
            }
            SlotCount = count;

            for (int i = 0; i < count; i++)
            {
                // Initializer members are evaluated in the order written, which matches Write's
                // order: slot, team, connection state, tick.
                Slots[i] = new PlayerSlotEntry
                {
                    Slot = reader.ReadByte(),
                    Team = reader.ReadByte(),
                    ConnectionState = reader.ReadByte(),
                    LastProcessedInputTick = reader.ReadUInt()
                };
                HasCar[i] = reader.ReadBool();
                // With the flag false, the old Cars[i] value stays in the array. Only the flag
                // keeps it from being read by TryGetCar.
                if (HasCar[i])
                {
                    Cars[i] = QuantizedCarState.Read(ref reader);
                }
            }
        }
    }
}
