/*
 * Carries the server's challenge to a new connection: a nonce of exactly NonceSizeInBytes bytes,
 * then the server's clock in Unix seconds. Write and Read handle the two fields in the same order,
 * and neither writes nor reads a length for the nonce.
 */
namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// The server's answer to a fresh connection, before it believes anything a
    /// client said about who it is.
    /// </summary>
    public readonly struct ConnectChallengePayload
    {
        public const int NonceSizeInBytes = 16;

        public readonly byte[] Nonce;
        public readonly long ServerUnixSeconds;

        public ConnectChallengePayload(byte[] nonce, long serverUnixSeconds)
        {
            Nonce = nonce;
            ServerUnixSeconds = serverUnixSeconds;
        }

        public void Write(ref PacketWriter writer)
        {
            // The nonce has no length on the wire, so a wrongly sized one would shift the time
            // field that Read expects. It throws here instead of being padded or cut.
            if (Nonce == null || Nonce.Length != NonceSizeInBytes)
            {
                throw new MalformedPacketException($"A challenge nonce must be exactly {NonceSizeInBytes} bytes.");
            }
            writer.WriteBytes(Nonce, 0, NonceSizeInBytes);
            writer.WriteLong(ServerUnixSeconds);
        }

        public static ConnectChallengePayload Read(ref PacketReader reader)
        {
            // A new array on every read, so each decoded payload holds its own nonce rather than
            // sharing one buffer.
            var nonce = new byte[NonceSizeInBytes];
            reader.ReadBytes(nonce, 0, NonceSizeInBytes);
            long time = reader.ReadLong();
            return new ConnectChallengePayload(nonce, time);
        }
    }
}
