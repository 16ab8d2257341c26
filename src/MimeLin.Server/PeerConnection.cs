using MimeLin.Networking.Protocol;
using MimeLin.Networking.Transport;

namespace MimeLin.Server
{
    /// <summary>
    /// Bookkeeping for one client of the match: what it said, what it has been promised,
    /// and what it has still to acknowledge.
    ///
    /// Identity comes from the token, never from the connection.
    /// </summary>
    public sealed class PeerConnection
    {
        public PeerConnection(ConnectionId connection, double nowSeconds, int chunkCount)
        {
            Connection = connection;
            // Starts at creation, so a client that never sends is timed from when it connected.
            LastReceivedAtSeconds = nowSeconds;
            Acks = new AckTracker();
            Paint = PaintStreamState.Fresh(chunkCount);
        }

        public ConnectionId Connection { get; }

        public AckTracker Acks { get; }

        public string PlayerId { get; internal set; }

        public ulong SessionId { get; internal set; }

        public double LastReceivedAtSeconds { get; internal set; }

        /// <summary>Kept so an equal update is not re-sent when other values change.</summary>
        public RoomStatePayload LastRoomState { get; internal set; }

        /// <summary>
        /// Until this is set, LastRoomState holds nothing that was sent, so there is nothing to
        /// compare against.
        /// </summary>
        public bool HasRoomState { get; internal set; }

        public SeatCarsPayload LastSeatCars { get; internal set; }

        public bool HasSeatCars { get; internal set; }

        public PaintStreamState Paint;
        /// <summary>
        /// One counter per reason; a reason index must lie from 0 to 6.
        /// </summary>
        public readonly int[] FullStatesByReason = new int[7];
        public bool HasMatchResult { get; internal set; }

        public bool IsClosing { get; internal set; }

        public double CloseAtSeconds { get; internal set; }

        /// <summary>
        /// A null or empty PlayerId counts as not authenticated.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(PlayerId);
    }
}
