namespace MimeLin.Networking.Protocol
{

    /// <summary>
    /// Sub-types of reliable events.
    /// </summary>
    public enum ReliableEventType : byte
    {
        None = 0,
        PlayerSpawn = 1,
        PlayerDespawn = 2,
        SeatChanged = 3,
        MatchStart = 4,
        MatchEnd = 5,
        AreaGranted = 6,
        Teleport = 7,
        EnterVehicle = 8,
        ExitVehicle = 9,
        TileReady = 10,
        RoomState = 11,
        SeatCars = 12,
        TeamRefused = 13,
        StartRefused = 14,
        MatchResult = 15,
        TeamRequest = 16,
        StartRequest = 17,
        BotRequest = 18,
        Ready = 19,
        RecoveryRequest = 20,
    }

    /// <summary>
    /// The reliable event framing: an application event type in front of its
    /// payload. Unknown type bytes decode to `None`.
    /// </summary>
    public static class ReliableEvent
    {
        public static void WriteHeader(ref PacketWriter writer, ReliableEventType type)
        {
            writer.WriteByte((byte)type);
        }

        public static ReliableEventType ReadHeader(ref PacketReader reader)
        {
            byte raw = reader.ReadByte();
            // Bytes above RecoveryRequest (20) become None. A member added after it must move this
            // bound, or it will decode as None.
            return raw <= (byte)ReliableEventType.RecoveryRequest ? (ReliableEventType)raw : ReliableEventType.None;
        }
    }

    /// <summary>
    /// Modular sequence arithmetic: sequence numbers wrap, so ordering must use
    /// the shortest signed distance rather than a naive comparison.
    /// </summary>
    public static class SequenceNumber
    {
        /// <summary>Signed shortest distance from `from` to `to` (positive when `to` follows `from`).</summary>
        public static int Distance(uint from, uint to)
        {
            // Wrapping subtraction: from 0xFFFFFFFE to 1 is +3, and from 5 to 3 is -2. Sequences
            // exactly 2^31 apart give int.MinValue, so neither counts as newer.
            return unchecked((int)(to - from));
        }

        public static bool IsNewer(uint candidate, uint reference)
        {
            return Distance(reference, candidate) > 0;
        }
    }

    /// <summary>
    /// Acknowledgement tracking for the reliable layer: every reliable packet
    /// carries a sequence, the receiver tracks the newest sequence plus a
    /// 32-packet bitfield of which older ones arrived, and the peer's acks
    /// report which of our sequences were covered.
    /// </summary>
    public sealed class AckTracker
    {
        public const int AckHistoryLength = 32;

        uint _nextOutgoingSequence;
        uint _newestReceived;
        uint _receivedBits;
        bool _hasReceivedAnything;

        uint _newestAckedByPeer;
        bool _hasBeenAcked;
        uint _peerAckBits;

        public uint NextOutgoingSequence => _nextOutgoingSequence;
        public uint NewestReceivedSequence => _newestReceived;
        public uint ReceivedBits => _receivedBits;
        public bool HasReceivedAnything => _hasReceivedAnything;
        public uint NewestAckedByPeer => _newestAckedByPeer;
        public bool HasBeenAcked => _hasBeenAcked;

        public uint TakeNextSequence()
        {
            uint sequence = _nextOutgoingSequence;
            _nextOutgoingSequence++;
            return sequence;
        }

        /// <summary>
        /// Records a reliable packet arriving. Returns false for duplicates.
        /// </summary>
        public bool RecordReceived(uint sequence) =>
            Record(ref _hasReceivedAnything, ref _newestReceived, ref _receivedBits, sequence);

        /// <summary>
        /// Shared by receive tracking and peer-ack tracking. Bit k-1 of bits means newest-k is
        /// recorded. A duplicate, or anything more than 32 behind, returns false.
        /// </summary>
        static bool Record(ref bool any, ref uint newest, ref uint bits, uint sequence)
        {
            if (!any)
            {
                // The first sequence seen becomes the newest, whatever its value, with an empty
                // history.
                any = true;
                newest = sequence;
                bits = 0u;
                return true;
            }

            int distance = SequenceNumber.Distance(newest, sequence);
            if (distance > 0)
            {
                // The guard is needed because C# masks a uint shift count to 5 bits, so bits << 32
                // would leave bits unchanged. For example, with newest 10 and bits 0, when 13
                // arrives bits becomes 1 << 2 = 4, marking 10 as three behind.
                bits = distance >= AckHistoryLength
                    ? 0u
                    : (bits << distance) | (1u << (distance - 1));
                newest = sequence;
                return true;
            }

            if (distance == 0)
                return false;

            int behind = -distance;
            // Older than the 32-bit window: reported the same way as a duplicate.
            if (behind > AckHistoryLength)
                return false;

            uint bit = 1u << (behind - 1);
            if ((bits & bit) != 0u)
                return false;

            bits |= bit;
            return true;
        }

        /// <summary>
        /// Records the peer's acknowledgement of our packets, invoking
        /// `onAcked` once per newly covered sequence.
        /// </summary>
        public void RecordPeerAck(uint ack, uint ackBits, System.Action<uint> onAcked = null)
        {
            // Oldest first, so onAcked sees sequences in ascending order, with ack itself last.
            for (int i = AckHistoryLength - 1; i >= 0; i--)
            {
                if ((ackBits & (1u << i)) == 0)
                    continue;

                // Wraps below zero: ack 1 with bit 1 set names 0xFFFFFFFF.
                uint sequence = ack - (uint)(i + 1);
                if (!MarkPeerAcked(sequence))
                    continue;

                onAcked?.Invoke(sequence);
            }

            if (MarkPeerAcked(ack))
                onAcked?.Invoke(ack);
        }

        /// <summary>
        /// `(ack, ackBits)` fields acknowledging everything received so far.
        /// </summary>
        public uint OutgoingAck => _hasReceivedAnything ? _newestReceived : 0u;
        public uint OutgoingAckBits => _hasReceivedAnything ? _receivedBits : 0u;

        /// <summary>
        /// This also restarts outgoing sequences at 0. A peer that kept its own state would then
        /// see them as old and reject them.
        /// </summary>
        public void Reset()
        {
            _nextOutgoingSequence = 0u;
            _newestReceived = 0u;
            _receivedBits = 0u;
            _hasReceivedAnything = false;
            _newestAckedByPeer = 0u;
            _hasBeenAcked = false;
            _peerAckBits = 0u;
        }

        bool MarkPeerAcked(uint sequence) =>
            Record(ref _hasBeenAcked, ref _newestAckedByPeer, ref _peerAckBits, sequence);
    }
}
