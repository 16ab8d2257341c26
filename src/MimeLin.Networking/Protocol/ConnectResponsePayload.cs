using MimeLin.Simulation;
using MimeLin.Vehicle;
namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// The answer to the server's join challenge: the player, the proof computed over
    /// the challenge, and the car the player joins with.
    /// </summary>
    public readonly struct ConnectResponsePayload
    {
        public readonly string PlayerId;
        /// <summary>The challenge response.</summary>
        public readonly byte[] Proof;
        /// <summary>The car setup the player joins with.</summary>
        public readonly CarSetupPayload Car;

        public ConnectResponsePayload(string playerId, byte[] proof, in CarSetupPayload car)
        {
            PlayerId = playerId;
            Proof = proof;
            Car = car;
        }

        /// <summary>
        /// The proof has no length prefix, so Read always takes exactly SizeInBytes. Any other size
        /// is refused here because the reader would then parse the car setup from the wrong offset.
        /// </summary>
        public void Write(ref PacketWriter writer)
        {
            if (Proof == null || Proof.Length != ConnectionProof.SizeInBytes)
            {
                throw new MalformedPacketException(
                    $"A proof must be exactly {ConnectionProof.SizeInBytes} bytes.");
            }

            writer.WriteString(PlayerId);
            writer.WriteBytes(Proof, 0, ConnectionProof.SizeInBytes);
            Car.Write(ref writer);
        }

        public static ConnectResponsePayload Read(ref PacketReader reader)
        {
            string playerId = reader.ReadString();
            // Each packet gets a new array. ReadBytes throws before copying if fewer than
            // SizeInBytes bytes remain.
            var proof = new byte[ConnectionProof.SizeInBytes];
            reader.ReadBytes(proof, 0, ConnectionProof.SizeInBytes);
            var car = CarSetupPayload.Read(ref reader);
            return new ConnectResponsePayload(playerId, proof, in car);
        }
    }
}
