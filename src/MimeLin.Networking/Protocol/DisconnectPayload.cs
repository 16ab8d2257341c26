using System;
namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// On the wire: a reason byte and a length-prefixed detail string. The detail is
    /// for diagnostics only and is never parsed for control flow.
    /// </summary>
    public readonly struct DisconnectPayload
    {
        public readonly DisconnectReason Reason;
        public readonly string Detail;

        public DisconnectPayload(DisconnectReason reason, string detail = null)
        {
            Reason = reason;
            Detail = detail ?? string.Empty;
        }

        public void Write(ref PacketWriter writer)
        {
            writer.WriteByte((byte)Reason);
            writer.WriteString(Detail);
        }

        public static DisconnectPayload Read(ref PacketReader reader)
        {
            byte raw = reader.ReadByte();
            string detail = reader.ReadString();
            // An undeclared reason byte reads as ServerClosed instead of failing the packet, so an
            // unknown reason still ends the connection.
            var reason = Enum.IsDefined(typeof(DisconnectReason), raw)
                ? (DisconnectReason)raw
                : DisconnectReason.ServerClosed;
            return new DisconnectPayload(reason, detail);
        }
    }
}
