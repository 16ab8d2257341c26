/*
 * Drives the client side of joining as a small state machine polled by Tick. After Begin it asks
 * for the connect request, and once OnChallenge turns the server's nonce into a proof it asks for
 * the response, each resent at the retry interval. The caller sends whatever BuildRequest or
 * BuildResponse returns when Tick says so, and feeds server replies into OnChallenge and
 * OnAccepted. One timeout, counted from Begin, covers both stages.
 */
using System.Globalization;
using System.Text;
using MimeLin.Networking.Protocol;

namespace MimeLin.Networking.Handshake
{
    /// <summary>What the client should send now.</summary>
    public enum HandshakeAction
    {
        None = 0,
        SendRequest = 1,
        SendResponse = 2,
    }

    /// <summary>
    /// Idle is the default until Begin; Tick does nothing in Idle, Accepted or Rejected.
    /// </summary>
    public enum HandshakeState
    {
        Idle = 0,
        AwaitingChallenge = 1,
        AwaitingAcceptance = 2,
        Accepted = 3,
        Rejected = 4,
    }

    /// <summary>
    /// The client's half of the join handshake: the request (versions, ids and the encoded token),
    /// then the answer to the server's challenge, each repeated every retry interval until the next
    /// step arrives. No acceptance within the timeout rejects it as <see cref="DisconnectReason.ServerTimedOut"/>.
    /// </summary>
    public sealed class HandshakeInitiator
    {
        private readonly VersionSet _versions;
        private readonly string _playerId;
        private readonly string _matchId;
        private readonly byte[] _tokenSignature;
        private readonly CarSetupPayload _car;
        private readonly double _retryIntervalSeconds;
        private readonly double _timeoutSeconds;
        private double _startedAtSeconds;
        private double _lastSentAtSeconds;
        private byte[] _proof;

        public HandshakeInitiator(
            VersionSet versions,
            string playerId,
            string matchId,
            in MatchConnectionToken token,
            in CarSetupPayload car,
            double retryIntervalSeconds,
            double timeoutSeconds)
        {
            _versions = versions;
            _playerId = playerId;
            _matchId = matchId;
            _tokenSignature = token.Signature;
            _car = car;
            _retryIntervalSeconds = retryIntervalSeconds;
            _timeoutSeconds = timeoutSeconds;
            EncodedToken = Encode(in token);
        }

        public HandshakeState State { get; private set; }

        public DisconnectReason FailureReason { get; private set; }

        /// <summary>The token as the request carries it, in the form <see cref="MatchConnectionToken.TryDecode"/> reads.</summary>
        public string EncodedToken { get; }

        public void Begin(double nowSeconds)
        {
            State = HandshakeState.AwaitingChallenge;
            FailureReason = DisconnectReason.None;
            _startedAtSeconds = nowSeconds;
            // Negative infinity makes the first Tick send at once, since now minus it is infinite
            // and passes any retry interval.
            _lastSentAtSeconds = double.NegativeInfinity;
        }

        public HandshakeAction Tick(double nowSeconds)
        {
            if (State != HandshakeState.AwaitingChallenge && State != HandshakeState.AwaitingAcceptance)
            {
                return HandshakeAction.None;
            }
            // Measured from Begin and not reset by a challenge. Example with retry 0.5 s and
            // timeout 5 s, begun at 10 s: a Tick at 10 sends the request, at 10.3 nothing, at 10.5
            // it resends, and at 15.01 the handshake is rejected.
            if (nowSeconds - _startedAtSeconds > _timeoutSeconds)
            {
                State = HandshakeState.Rejected;
                FailureReason = DisconnectReason.ServerTimedOut;
                return HandshakeAction.None;
            }
            if (nowSeconds - _lastSentAtSeconds < _retryIntervalSeconds)
            {
                return HandshakeAction.None;
            }

            _lastSentAtSeconds = nowSeconds;
            return State == HandshakeState.AwaitingChallenge ? HandshakeAction.SendRequest : HandshakeAction.SendResponse;
        }

        public ConnectRequestPayload BuildRequest()
        {
            return new ConnectRequestPayload(_versions, _playerId, EncodedToken, _matchId);
        }

        public ConnectResponsePayload BuildResponse()
        {
            // The proof is null until OnChallenge has run; Tick only asks for a response after
            // that.
            return new ConnectResponsePayload(_playerId, _proof, in _car);
        }

        /// <summary>Answers the challenge at the next <see cref="Tick"/>.</summary>
        public void OnChallenge(in ConnectChallengePayload challenge, double nowSeconds)
        {
            if (State != HandshakeState.AwaitingChallenge && State != HandshakeState.AwaitingAcceptance)
            {
                return;
            }
            // A later challenge while awaiting acceptance replaces the proof, so the response
            // matches the server's newest challenge.
            _proof = ConnectionProof.Compute(_tokenSignature, challenge.Nonce, _playerId, _matchId);
            State = HandshakeState.AwaitingAcceptance;
            // Clearing the send time makes the response go out on the next Tick instead of waiting
            // out the retry interval.
            _lastSentAtSeconds = double.NegativeInfinity;
        }

        public void OnAccepted(in ConnectAcceptedPayload accepted)
        {
            // Sets Accepted from any state, including after a timeout rejection.
            State = HandshakeState.Accepted;
        }

        private static string Encode(in MatchConnectionToken token)
        {
            // Seven dot-separated fields: schema version, base64url player id and match id, the
            // three times as invariant-culture numbers, and the base64url signature; a null id
            // encodes as an empty string.
            return string.Join(".",
                MatchConnectionToken.SchemaVersion.ToString(CultureInfo.InvariantCulture),
                Base64Url.Encode(Encoding.UTF8.GetBytes(token.PlayerId ?? string.Empty)),
                Base64Url.Encode(Encoding.UTF8.GetBytes(token.MatchId ?? string.Empty)),
                token.IssuedAtUnixSeconds.ToString(CultureInfo.InvariantCulture),
                token.ExpiresAtUnixSeconds.ToString(CultureInfo.InvariantCulture),
                token.IdentityExpiresAtUnixSeconds.ToString(CultureInfo.InvariantCulture),
                Base64Url.Encode(token.Signature));
        }
    }
}
