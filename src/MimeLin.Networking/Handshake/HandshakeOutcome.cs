using MimeLin.Networking.Protocol;

namespace MimeLin.Networking.Handshake
{
    /// <summary>What the server does with a handshake step.</summary>
    public enum HandshakeOutcome
    {
        /// <summary>
        /// SendChallenge appears only in challenge results and Accept only in authentication
        /// results. Both use Reject.
        /// </summary>
        SendChallenge = 0,
        Accept = 1,
        Reject = 2,
    }

    /// <summary>The server's say on who may take a seat, asked before a challenge is sent.</summary>
    public interface IAdmissionPolicy
    {
        /// <returns>Why the player is refused, or null to admit.</returns>
        DisconnectReason? RejectAdmission(string playerId);
    }
}
