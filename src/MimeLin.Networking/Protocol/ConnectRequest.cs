/*
 * Encodes a client's connect request: four version numbers, then player id, match id and encoded
 * token as strings. Read must take the fields in exactly the order Write emits them. That wire
 * order is not the constructor's parameter order.
 */
namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// Every piece of identity a client claims about itself, plus the answer to the
    /// challenge that proves which account is doing the claiming.
    /// </summary>
    public readonly struct ConnectRequestPayload
    {
        public readonly VersionSet Versions;
        public readonly string PlayerId;
        public readonly string EncodedToken;
        public readonly string MatchId;

        public ConnectRequestPayload(VersionSet versions, string playerId, string encodedToken, string matchId)
        {
            Versions = versions;
            PlayerId = playerId;
            EncodedToken = encodedToken;
            MatchId = matchId;
        }

        public void Write(ref PacketWriter writer)
        {
            // The versions go out as protocol, simulation, map, build. If either side reorders
            // them, the values swap without any error.
            writer.WriteUShort(Versions.ProtocolVersion);
            writer.WriteUShort(Versions.SimulationVersion);
            writer.WriteUShort(Versions.MapVersion);
            writer.WriteUShort(Versions.BuildVersion);
            // The wire order is player, match, token. The constructor takes player, token, match.
            writer.WriteString(PlayerId);
            writer.WriteString(MatchId);
            writer.WriteString(EncodedToken);
        }

        public static ConnectRequestPayload Read(ref PacketReader reader)
        {
            var versions = new VersionSet(
                reader.ReadUShort(),
                reader.ReadUShort(),
                reader.ReadUShort(),
                reader.ReadUShort());
            string playerId = reader.ReadString();
            string matchId = reader.ReadString();
            string token = reader.ReadString();
            // The token is passed before the match id here to fit the constructor, even though the
            // match id was read first.
            return new ConnectRequestPayload(versions, playerId, token, matchId);
        }
    }
}
