/*
 * Describes a lobby room as sent to one recipient: a join code, the host slot, four 16-bit
 * per-slot masks for blue seats, red seats, ready flags and bot flags, the player limits, the room
 * phase, a countdown, and two flags about that recipient. Derived properties count players by
 * counting the set bits in the masks, and the bot and ready counts include only bits whose slot is
 * also seated on a team. Write and Read share one field order. DiffersFrom compares two payloads
 * field by field, taking the countdown only to whole seconds.
 */
using System;

namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// Wire encoding of a team seat as its own fixed byte values, independent
    /// of any enum's ordering.
    /// </summary>
    public static class WireTeam
    {
        /// <summary>Unseated.</summary>
        public const byte None = 0;
        /// <summary>The "Blue" team.</summary>
        public const byte Blue = 1;
        /// <summary>The "Red" team.</summary>
        public const byte Red = 2;

        /// <summary>True for a byte that is exactly Blue or Red.</summary>
        public static bool IsPlayable(byte team) => team == Blue || team == Red;
    }

    /// <summary>
    /// Room state as sent to one recipient: `RecipientIsHost` and
    /// `CanStartNow` describe that recipient only.
    /// </summary>
    public readonly struct RoomStatePayload
    {
        /// <summary>HostSlot's "no host" sentinel.</summary>
        public const byte NoHost = 255;

        public readonly string JoinCode;
        public readonly byte HostSlot;
        public readonly ushort BlueSeats;
        public readonly ushort RedSeats;            // 16-bit masks, one bit per slot
        public readonly ushort ReadySeats;
        public readonly ushort BotSeats;
        public readonly byte MinimumPlayers;
        public readonly byte MaximumPlayers;
        /// <summary>The room's `RoomPhase` as a byte.</summary>
        public readonly byte LifecycleState;
        public readonly ushort CountdownMilliseconds;
        public readonly bool RecipientIsHost;
        public readonly bool CanStartNow;

        public RoomStatePayload(
            string joinCode,
            byte hostSlot,
            ushort blueSeats,
            ushort redSeats,
            ushort readySeats,
            ushort botSeats,
            byte minimumPlayers,
            byte maximumPlayers,
            byte lifecycleState,
            ushort countdownMilliseconds,
            bool recipientIsHost,
            bool canStartNow)
        {
            JoinCode = joinCode;
            HostSlot = hostSlot;
            BlueSeats = blueSeats;
            RedSeats = redSeats;
            ReadySeats = readySeats;
            BotSeats = botSeats;
            MinimumPlayers = minimumPlayers;
            MaximumPlayers = maximumPlayers;
            LifecycleState = lifecycleState;
            CountdownMilliseconds = countdownMilliseconds;
            RecipientIsHost = recipientIsHost;
            CanStartNow = canStartNow;
        }

        /// <summary>
        /// 255 means there is no host, so slot 255 can never be reported as the host.
        /// </summary>
        public bool HasHost => HostSlot != NoHost;
        /// <summary>
        /// A plain cast; a byte outside the RoomPhase values yields an unnamed enum value, which
        /// fails both checks below.
        /// </summary>
        public RoomPhase Phase => (RoomPhase)LifecycleState;
        public bool IsWaitingForPlayers => Phase == RoomPhase.AcceptingPlayers;
        public bool HasBegun => Phase == RoomPhase.Countdown || Phase == RoomPhase.Running;
        // Popcount of the packed seat masks.
        public int SeatedPlayers => CountBits(BlueSeats) + CountBits(RedSeats);
        public int BluePlayers => CountBits(BlueSeats);
        public int RedPlayers => CountBits(RedSeats);

        /// <summary>
        /// `WireTeam.Blue` / `WireTeam.Red` / `WireTeam.None` for one slot's
        /// packed team bits.
        /// </summary>
        public byte TeamOf(int slot)
        {
            // Slots outside 0..15 have no bit in the 16-bit masks, so they read as unseated.
            if (slot < 0 || slot >= 16) return WireTeam.None;
            int bit = 1 << slot;
            // Blue is tested first, so a slot set in both masks reports Blue; for slot 3 the bit
            // is 1 << 3 = 8.
            if ((BlueSeats & bit) != 0) return WireTeam.Blue;
            if ((RedSeats & bit) == 0) return WireTeam.None;
            return WireTeam.Red;
        }
        public bool IsSeated(int slot) => TeamOf(slot) != WireTeam.None;

        // Bot and ready counts only include seated slots.
        public bool IsBot(int slot) => slot >= 0 && slot < 16 && (BotSeats & (1 << slot)) != 0;
        /// <summary>
        /// BotSeats is masked with the union of both seat masks, so a bot bit on an unseated slot
        /// is not counted; IsBot, by contrast, tests the raw bit.
        /// </summary>
        public int Bots => CountBits((ushort)(BotSeats & (BlueSeats | RedSeats)));
        /// <summary>
        /// Seated players minus seated bots; this cannot go negative because Bots counts only
        /// seated slots.
        /// </summary>
        public int HumanPlayers => SeatedPlayers - Bots;
        public bool IsReady(int slot) => slot >= 0 && slot < 16 && (ReadySeats & (1 << slot)) != 0;
        public int ReadyPlayers => CountBits((ushort)(ReadySeats & (BlueSeats | RedSeats)));
        /// <summary>
        /// When nobody is seated, both counts are zero, so this returns true.
        /// </summary>
        public bool EveryoneIsReady => ReadyPlayers >= SeatedPlayers;

        private static int CountBits(ushort mask)
        {
            int count = 0;
            // Each pass clears the lowest set bit, so the loop runs once per set bit: 0b1011
            // becomes 0b1010, then 0b1000, then 0, giving 3.
            while (mask != 0) { mask &= (ushort)(mask - 1); count++; }
            return count;
        }

        /// <summary>
        /// The field order here must match the argument order in Read.
        /// </summary>
        public void Write(ref PacketWriter writer)
        {
            writer.WriteString(JoinCode);
            writer.WriteByte(HostSlot);
            writer.WriteUShort(BlueSeats);
            writer.WriteUShort(RedSeats);
            writer.WriteUShort(ReadySeats);
            writer.WriteUShort(BotSeats);
            writer.WriteByte(MinimumPlayers);
            writer.WriteByte(MaximumPlayers);
            writer.WriteByte(LifecycleState);
            writer.WriteUShort(CountdownMilliseconds);
            writer.WriteBool(RecipientIsHost);
            writer.WriteBool(CanStartNow);
        }

        public static RoomStatePayload Read(ref PacketReader reader)
            => new RoomStatePayload(
                reader.ReadString(),
                reader.ReadByte(),
                reader.ReadUShort(),
                reader.ReadUShort(),
                reader.ReadUShort(),
                reader.ReadUShort(),
                reader.ReadByte(),
                reader.ReadByte(),
                reader.ReadByte(),
                reader.ReadUShort(),
                reader.ReadBool(),
                reader.ReadBool());

        /// <summary>
        /// The countdown is compared in whole seconds through integer division, so 2999 and 2001
        /// both give 2 and count as equal, while 2000 and 1999 differ. The join code is compared
        /// ordinally.
        /// </summary>
        public bool DiffersFrom(in RoomStatePayload other)
            => HostSlot != other.HostSlot
               || BlueSeats != other.BlueSeats
               || RedSeats != other.RedSeats
               || ReadySeats != other.ReadySeats
               || BotSeats != other.BotSeats
               || MaximumPlayers != other.MaximumPlayers
               || LifecycleState != other.LifecycleState
               || RecipientIsHost != other.RecipientIsHost
               || CanStartNow != other.CanStartNow
               || CountdownMilliseconds / 1000 != other.CountdownMilliseconds / 1000
               || !string.Equals(JoinCode, other.JoinCode, StringComparison.Ordinal);
    }
}
