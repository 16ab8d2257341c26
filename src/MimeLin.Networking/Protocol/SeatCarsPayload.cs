/*
 * Maps seat slots to car id strings and serializes only the filled slots, as index and string
 * pairs after a count byte. Read places each entry into a fresh 16-slot array. CarOf turns a null,
 * missing or out-of-range entry into an empty string, and DiffersFrom relies on this when it
 * compares the first 16 slots.
 */
using System;
using UnityEngine;

namespace MimeLin.Networking.Protocol
{

    /// <summary>
    /// The car-to-seat map: for each occupied slot, the player's chosen car
    /// id. Plain readable ids on the wire.
    /// </summary>
    public readonly struct SeatCarsPayload
    {
        private readonly string[] _carIds;

        public SeatCarsPayload(string[] carIds)
        {
            _carIds = carIds;
        }

        public string CarOf(int slot)
            => _carIds != null && slot >= 0 && slot < _carIds.Length ? _carIds[slot] ?? string.Empty : string.Empty;

        public int Known
        {
            get
            {
                if (_carIds == null) return 0;
                int occupied = 0;
                for (int i = 0; i < _carIds.Length; i++)
                    if (!string.IsNullOrEmpty(_carIds[i])) occupied++;
                return occupied;
            }
        }

        /// <summary>
        /// Wire: count, then (index, carString) for each set entry — naturally
        /// sparse, no padding to the slot count.
        /// </summary>
        public void Write(ref PacketWriter writer)
        {
            // The count is the number of non-empty ids, which is exactly how many pairs the loop
            // below writes, so Read knows how many pairs to consume.
            writer.WriteByte((byte)Known);
            if (_carIds == null) return;
            for (int i = 0; i < _carIds.Length; i++)
            {
                if (string.IsNullOrEmpty(_carIds[i])) continue;
                writer.WriteByte((byte)i);
                writer.WriteString(_carIds[i]);
            }
        }

        public static SeatCarsPayload Read(ref PacketReader reader)
        {
            int count = reader.ReadByte();
            var carIds = new string[16];
            for (int i = 0; i < count; i++)
            {
                int index = reader.ReadByte();
                string carId = reader.ReadString();
                // An index of 16 or more is dropped, but its string has already been read, so the
                // reader stays aligned with the next pair.
                if (index >= 0 && index < carIds.Length) carIds[index] = carId;
            }
            return new SeatCarsPayload(carIds);
        }

        public bool DiffersFrom(in SeatCarsPayload other)
        {
            // Goes through CarOf, so a null id and an empty id compare as equal.
            for (int i = 0; i < 16; i++)
                if (!string.Equals(CarOf(i), other.CarOf(i), StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
