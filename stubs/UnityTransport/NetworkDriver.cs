// Stands in for Unity Transport (Unity.Networking.Transport): NetworkDriver, handing on to LiteNetLib.
using System;
using System.Collections.Generic;
using System.Net;
using LiteNetLib;
using Unity.Jobs;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// A UDP endpoint over LiteNetLib. As Unity's driver: a listening server learns its peers only
    /// through <see cref="Accept"/>; a client gets a Connect event; sends queued by
    /// <see cref="EndSend"/> leave, and arrivals become events, on the next <see cref="ScheduleUpdate"/>.
    /// </summary>
    public sealed class NetworkDriver : IDisposable
    {
        private const int MaxMessageSize = 1400;

        private sealed class Link
        {
            public NetPeer Peer;
            public NetworkConnection Connection;
            public bool Outgoing;
            public readonly Queue<(NetworkEvent.Type Type, byte[] Data)> Events = new Queue<(NetworkEvent.Type, byte[])>();
        }

        private readonly EventBasedNetListener _listener = new EventBasedNetListener();
        private readonly NetManager _manager;
        private readonly Dictionary<int, Link> _links = new Dictionary<int, Link>();
        private readonly Queue<NetworkConnection> _accepted = new Queue<NetworkConnection>();
        private readonly List<DataStreamWriter> _outgoing = new List<DataStreamWriter>();
        private IPAddress _address = IPAddress.Any;
        private bool _listening;
        private int _nextId;

        private NetworkDriver()
        {
            _manager = new NetManager(_listener) { IPv6Enabled = false, AutoRecycle = true, MtuOverride = MaxMessageSize };
            _listener.ConnectionRequestEvent += request =>
            {
                if (!_listening)
                {
                    request.Reject();
                    return;
                }
                _accepted.Enqueue(Add(request.Accept(), false).Connection);
            };
            _listener.PeerConnectedEvent += peer =>
            {
                if (peer.Tag is Link link && link.Outgoing)
                {
                    link.Events.Enqueue((NetworkEvent.Type.Connect, null));
                }
            };
            _listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                if (peer.Tag is Link link)
                {
                    link.Events.Enqueue((NetworkEvent.Type.Data, reader.GetRemainingBytes()));
                }
            };
            _listener.PeerDisconnectedEvent += (peer, info) =>
            {
                if (peer.Tag is Link link && _links.ContainsKey(link.Connection.Id))
                {
                    link.Events.Enqueue((NetworkEvent.Type.Disconnect, null));
                }
            };
        }

        public static NetworkDriver Create()
        {
            return new NetworkDriver();
        }

        public bool IsCreated { get; private set; } = true;

        public NetworkPipeline CreatePipeline(params Type[] stages)
        {
            // Stage types other than these two are ignored, so, unlike Unity's fragmentation
            // stage, nothing here lets a message grow past MaxMessageSize.
            DeliveryMethod method = Array.IndexOf(stages, typeof(ReliableSequencedPipelineStage)) >= 0
                ? DeliveryMethod.ReliableOrdered
                : Array.IndexOf(stages, typeof(UnreliableSequencedPipelineStage)) >= 0
                    ? DeliveryMethod.Sequenced
                    : DeliveryMethod.Unreliable;
            return new NetworkPipeline { Method = method };
        }

        /// <returns>0 when the socket is open.</returns>
        public int Bind(NetworkEndpoint endpoint)
        {
            _address = endpoint.Address;
            return _manager.Start(endpoint.Address, IPAddress.IPv6Any, endpoint.Port) ? 0 : -1;
        }

        public int Listen()
        {
            _listening = true;
            return 0;
        }

        public NetworkEndpoint GetLocalEndpoint()
        {
            return new NetworkEndpoint { Address = _address }.WithPort((ushort)_manager.LocalPort);
        }

        public NetworkConnection Connect(NetworkEndpoint endpoint)
        {
            NetPeer peer = _manager.Connect(new IPEndPoint(endpoint.Address, endpoint.Port), string.Empty);
            return peer == null ? default : Add(peer, true).Connection;
        }

        /// <summary>The next connection a client opened to this listening driver, or default.</summary>
        public NetworkConnection Accept()
        {
            return _accepted.Count > 0 ? _accepted.Dequeue() : default;
        }

        public int Disconnect(NetworkConnection connection)
        {
            if (_links.Remove(connection.Id, out Link link))
            {
                _manager.DisconnectPeer(link.Peer);
            }
            return 0;
        }

        /// <returns>0 when the connection is up and a writer was handed out.</returns>
        public int BeginSend(NetworkPipeline pipeline, NetworkConnection connection, out DataStreamWriter writer)
        {
            writer = default;
            if (!_links.TryGetValue(connection.Id, out Link link) || link.Peer.ConnectionState != ConnectionState.Connected)
            {
                return -1;
            }
            writer = new DataStreamWriter { Buffer = new byte[MaxMessageSize], Connection = connection, Pipeline = pipeline };
            return 0;
        }

        public int EndSend(DataStreamWriter writer)
        {
            _outgoing.Add(writer);
            return writer.Length;
        }

        public JobHandle ScheduleUpdate()
        {
            foreach (DataStreamWriter writer in _outgoing)
            {
                if (_links.TryGetValue(writer.Connection.Id, out Link link))
                {
                    link.Peer.Send(writer.Buffer, 0, writer.Length, writer.Pipeline.Method);
                }
            }
            _outgoing.Clear();
            _manager.TriggerUpdate();
            _manager.PollEvents();
            // Unlike Unity, where the update runs as a job that the caller must Complete before
            // popping events, this stub sends queued writes, polls LiteNetLib and queues events
            // all at once, then returns a default handle.
            return default;
        }

        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection, out DataStreamReader reader)
        {
            reader = default;
            if (!_links.TryGetValue(connection.Id, out Link link) || link.Events.Count == 0)
            {
                return NetworkEvent.Type.Empty;
            }

            (NetworkEvent.Type type, byte[] data) = link.Events.Dequeue();
            if (type == NetworkEvent.Type.Disconnect)
            {
                _links.Remove(connection.Id);
            }
            reader = new DataStreamReader(data);
            return type;
        }

        public void Dispose()
        {
            if (IsCreated)
            {
                IsCreated = false;
                _manager.Stop();
                _links.Clear();
            }
        }

        private Link Add(NetPeer peer, bool outgoing)
        {
            var link = new Link { Peer = peer, Outgoing = outgoing, Connection = new NetworkConnection { Id = ++_nextId } };
            peer.Tag = link;
            _links[link.Connection.Id] = link;
            return link;
        }
    }
}
