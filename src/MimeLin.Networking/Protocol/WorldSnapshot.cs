using System;
using MimeLin.Core;
using MimeLin.Simulation;

namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// Authoritative description of the match at one tick: the header-level match summary, the authoritative paint
    /// checksum, and one entry per connected car. The preallocated arrays are reused every tick, so building a
    /// snapshot is zero-allocation.
    /// </summary>
    public sealed class WorldSnapshot
    {
        /// <summary>
        /// Counts are serialized as single bytes, so both limits must stay at or below 255.
        /// </summary>
        public const int MaxCars = 16;
        public const int MaxEvents = 16;

        /// <summary>Byte size of the fixed header fields serialized by <see cref="Write"/> and <see cref="ReadFrom"/>.</summary>
        public const int HeaderSizeInBytes = 23;

        /// <summary>Worst-case serialized size in bytes.</summary>
        public const int MaxSizeInBytes = 935;

        /// <summary>Server tick this snapshot describes.</summary>
        public Tick ServerTick;

        /// <summary>Match summary carried in the fixed header (phase, streak, leader, contestation).</summary>
        public MatchSummary Summary;

        /// <summary>Authoritative checksum of the paint grid.</summary>
        public ulong PaintChecksum;

        /// <summary>Number of valid entries in <see cref="Cars"/>.</summary>
        public int CarCount;

        /// <summary>All connected cars, one per slot. Preallocated to <see cref="MaxCars"/>.</summary>
        public readonly CarSnapshotEntry[] Cars = new CarSnapshotEntry[MaxCars];

        /// <summary>Number of valid entries in <see cref="Events"/>.</summary>
        public int EventCount;

        /// <summary>Score-affecting events that fired since the previous snapshot. Preallocated to <see cref="MaxEvents"/>.</summary>
        public readonly MatchEvent[] Events = new MatchEvent[MaxEvents];

        /// <summary>Resets the snapshot for reuse without releasing storage.</summary>
        public void Clear()
        {
            // Array entries are not wiped. Entries past CarCount and EventCount are stale and
            // ignored.
            ServerTick = Tick.Zero;
            Summary = default;
            PaintChecksum = 0UL;
            CarCount = 0;
            EventCount = 0;
        }

        /// <summary>Adds a car entry. Returns false if the snapshot is already full.</summary>
        public bool TryAddCar(byte slot, byte team, uint lastProcessedInputTick, in QuantizedCarState state)
        {
            if (CarCount >= MaxCars) return false;
            Cars[CarCount++] = new CarSnapshotEntry
            {
                Slot = slot,
                Team = team,
                LastProcessedInputTick = lastProcessedInputTick,
                State = state
            };
            return true;
        }

        /// <summary>Adds an event entry. Returns false if the snapshot is already full.</summary>
        public bool TryAddEvent(in MatchEvent matchEvent)
        {
            if (EventCount >= MaxEvents) return false;
            Events[EventCount++] = matchEvent;
            return true;
        }

        /// <summary>Looks up the entry for one car slot.</summary>
        public bool TryGetCar(int slot, out CarSnapshotEntry entry)
        {
            // Linear scan of valid entries only. If a slot appears twice, the first entry wins.
            for (int i = 0; i < CarCount; i++)
            {
                if (Cars[i].Slot == slot)
                {
                    entry = Cars[i];
                    return true;
                }
            }

            entry = default;
            return false;
        }

        /// <summary>Copies this snapshot into <paramref name="destination"/> without allocating.</summary>
        public void CopyTo(WorldSnapshot destination)
        {
            // Only valid entries are copied, and the destination's entries beyond the counts keep
            // stale data.
            destination.ServerTick = ServerTick;
            destination.Summary = Summary;
            destination.PaintChecksum = PaintChecksum;
            destination.CarCount = CarCount;
            destination.EventCount = EventCount;
            for (int i = 0; i < CarCount; i++) destination.Cars[i] = Cars[i];
            for (int i = 0; i < EventCount; i++) destination.Events[i] = Events[i];
        }

        /// <summary>
        /// Field order must match ReadFrom exactly: tick, summary, checksum, cars, events.
        /// </summary>
        public void Write(ref PacketWriter writer)
        {
            writer.WriteUInt(ServerTick.Value);
            Summary.Write(ref writer);
            writer.WriteULong(PaintChecksum);
            writer.WriteByte((byte)CarCount);
            for (int i = 0; i < CarCount; i++)
            {
                writer.WriteByte(Cars[i].Slot);
                writer.WriteByte(Cars[i].Team);
                writer.WriteUInt(Cars[i].LastProcessedInputTick);
                Cars[i].State.Write(ref writer);
            }

            writer.WriteByte((byte)EventCount);
            for (int i = 0; i < EventCount; i++) Events[i].Write(ref writer);
        }

        public void ReadFrom(ref PacketReader reader)
        {
            ServerTick = new Tick(reader.ReadUInt());
            Summary = MatchSummary.Read(ref reader);
            PaintChecksum = reader.ReadULong();

            // The count is checked before any entry is written, so the preallocated arrays are
            // never indexed past their length.
            int carCount = reader.ReadByte();
            if (carCount > MaxCars)
                throw new MalformedPacketException($"Snapshot declares {carCount} cars; at most {MaxCars} allowed.");
            // A throw from here on leaves ServerTick, Summary and PaintChecksum already replaced.
            CarCount = carCount;
            for (int i = 0; i < carCount; i++)
            {
                // Per-car field order mirrors Write: slot, team, last processed input tick, state.
                Cars[i] = new CarSnapshotEntry
                {
                    Slot = reader.ReadByte(),
                    Team = reader.ReadByte(),
                    LastProcessedInputTick = reader.ReadUInt(),
                    State = QuantizedCarState.Read(ref reader)
                };
            }

            int eventCount = reader.ReadByte();
            if (eventCount > MaxEvents)
                throw new MalformedPacketException($"Snapshot declares {eventCount} events; at most {MaxEvents} allowed.");
            EventCount = eventCount;
            for (int i = 0; i < eventCount; i++) Events[i] = MatchEvent.Read(ref reader);
        }
    }
}
