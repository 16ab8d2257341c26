using MimeLin.Networking.Protocol;

namespace MimeLin.Networking.Handshake
{
    /// <summary>Result of handling a connect request.</summary>
    public readonly struct HandshakeChallengeResult
    {
        /// <summary>Whether to send a challenge or reject.</summary>
        public readonly HandshakeOutcome Outcome;

        /// <summary>The challenge to send, valid only when <see cref="Outcome"/> is <see cref="HandshakeOutcome.SendChallenge"/>.</summary>
        public readonly ConnectChallengePayload Challenge;

        /// <summary>Why admission was refused, valid only when <see cref="Outcome"/> is <see cref="HandshakeOutcome.Reject"/>.</summary>
        public readonly DisconnectReason RejectionReason;

        /// <summary>The acting player's stable identifier.</summary>
        public readonly string PlayerId;

        private HandshakeChallengeResult(HandshakeOutcome outcome, ConnectChallengePayload challenge, DisconnectReason rejectionReason, string playerId)
        {
            Outcome = outcome;
            Challenge = challenge;
            RejectionReason = rejectionReason;
            PlayerId = playerId;
        }

        /// <summary>
        /// RejectionReason is None on a challenge.
        /// </summary>
        public static HandshakeChallengeResult Challenged(string playerId, ConnectChallengePayload challenge) =>
            new HandshakeChallengeResult(HandshakeOutcome.SendChallenge, challenge, DisconnectReason.None, playerId);

        /// <summary>
        /// Challenge is left default here, so read it only when IsRejected is false.
        /// </summary>
        public static HandshakeChallengeResult Rejected(string playerId, DisconnectReason reason) =>
            new HandshakeChallengeResult(HandshakeOutcome.Reject, default, reason, playerId);

        /// <summary>True when the handshake must be answered with a disconnect instead of a challenge.</summary>
        public bool IsRejected => Outcome == HandshakeOutcome.Reject;
    }

    /// <summary>Result of answering a challenge.</summary>
    public readonly struct HandshakeAuthenticationResult
    {
        /// <summary>
        /// A default instance has Outcome 0, SendChallenge, which is neither Accept nor Reject.
        /// Build instances only through the factories.
        /// </summary>
        public readonly HandshakeOutcome Outcome;
        public readonly DisconnectReason RejectionReason;
        public readonly string PlayerId;

        private HandshakeAuthenticationResult(HandshakeOutcome outcome, DisconnectReason reason, string playerId)
        {
            Outcome = outcome;
            RejectionReason = reason;
            PlayerId = playerId;
        }

        public static HandshakeAuthenticationResult Accepted(string playerId) =>
            new HandshakeAuthenticationResult(HandshakeOutcome.Accept, DisconnectReason.None, playerId);

        public static HandshakeAuthenticationResult Rejected(string playerId, DisconnectReason reason) =>
            new HandshakeAuthenticationResult(HandshakeOutcome.Reject, reason, playerId);

        /// <summary>
        /// True only for Accept. A default instance reads as not accepted.
        /// </summary>
        public bool IsAccepted => Outcome == HandshakeOutcome.Accept;
    }

    /// <summary>Admission policy that admits every player.</summary>
    public sealed class OpenAdmissionPolicy : IAdmissionPolicy
    {
        /// <inheritdoc/>
        public DisconnectReason? RejectAdmission(string playerId) => null;
    }
}
