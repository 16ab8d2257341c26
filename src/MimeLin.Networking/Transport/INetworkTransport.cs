namespace MimeLin.Networking.Transport
{
    /// <summary>How a datagram travels.</summary>
    public enum DeliveryChannel
    {
        /// <summary>May be lost; an older datagram arriving after a newer one is dropped.</summary>
        UnreliableSequenced = 0,
        /// <summary>Delivered, once, in the order sent.</summary>
        ReliableOrdered = 1,
    }

    /// <summary>What a transport reports while it is pumped.</summary>
    public interface ITransportEventSink
    {
        /// <summary>
        /// Raised only from Pump, including for connections this side opened with Connect.
        /// </summary>
        void OnConnected(ConnectionId connection);

        void OnDisconnected(ConnectionId connection);

        /// <summary>One whole datagram. The buffer is the transport's and is reused after the call.</summary>
        void OnData(ConnectionId connection, byte[] buffer, int length);
    }

    /// <summary>
    /// The seam between the session code and a datagram transport: the real UDP one
    /// (<see cref="UnityNetworkTransport"/>) or the in-process <see cref="LoopbackTransport"/>.
    /// Nothing is delivered except from <see cref="Pump"/>.
    /// </summary>
    public interface INetworkTransport : System.IDisposable
    {
        TransportCounters Counters { get; }

        int BoundPort { get; }

        /// <summary>Listens on a port; 0 takes a free one, read back from <see cref="BoundPort"/>.</summary>
        void Bind(int port);

        /// <summary>
        /// Returns the handle at once; OnConnected for it comes from a later Pump.
        /// </summary>
        ConnectionId Connect(string host, int port);

        void Disconnect(ConnectionId connection);

        /// <summary>
        /// Sends the first length bytes of payload.
        /// </summary>
        void Send(ConnectionId connection, byte[] payload, int length, DeliveryChannel channel);

        /// <summary>Sends what is queued and raises what arrived, on the caller's thread.</summary>
        void Pump(ITransportEventSink sink, double nowSeconds);
    }
}
