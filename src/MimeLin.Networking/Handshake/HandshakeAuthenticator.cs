/*
 * Runs the server side of joining. BeginHandshake screens a connect request and stores a Pending
 * entry keyed by player id, holding the connection key, the issued challenge, the token's
 * signature and the start time. CompleteHandshake looks that entry up, removes it and checks the
 * timing and proof. The two calls share only the pending table, so a response can be answered only
 * after BeginHandshake for the same player and connection. Stale entries are swept on each
 * BeginHandshake, CompleteHandshake checks the age of its own entry, and Abandon drops an entry on
 * demand.
 */
using System;
using System.Collections.Generic;
using MimeLin.Networking.Protocol;

namespace MimeLin.Networking.Handshake
{
    /// <summary>
    /// The server's half of the join handshake. A request is checked (versions, token, admission)
    /// and answered with a challenge; the response must come from the same connection within the
    /// timeout and carry the <see cref="ConnectionProof"/> of that challenge under the token's
    /// signature. One handshake per player is in progress at a time; a repeated request from the
    /// same connection gets the same challenge, so a retransmission does not void an answer in flight.
    /// </summary>
    public sealed class HandshakeAuthenticator
    {
        /// <summary>
        /// One handshake in progress; the token signature is kept so the proof can be checked later
        /// without the token itself.
        /// </summary>
        private sealed class Pending
        {
            public string ConnectionKey;
            public ConnectChallengePayload Challenge;
            public byte[] TokenSignature;
            public double StartedAtSeconds;
        }

        private readonly MatchTokenAuthority _tokens;
        private readonly string _matchId;
        private readonly VersionSet _versions;
        private readonly INonceSource _nonces;
        private readonly IAdmissionPolicy _admission;
        private readonly int _maxPending;
        private readonly double _timeoutSeconds;
        /// <summary>
        /// Keyed by player id with ordinal comparison, so each player has at most one handshake;
        /// the table's size is what the maxPending limit counts.
        /// </summary>
        private readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>(StringComparer.Ordinal);
        /// <summary>
        /// Reused scratch list: expired keys are gathered first and removed afterwards because a
        /// Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private readonly List<string> _expired = new List<string>();

        public HandshakeAuthenticator(
            MatchTokenAuthority tokens,
            string matchId,
            VersionSet versions,
            INonceSource nonces,
            IAdmissionPolicy admission,
            int maxPendingHandshakes,
            double handshakeTimeoutSeconds)
        {
            _tokens = tokens;
            _matchId = matchId;
            _versions = versions;
            _nonces = nonces;
            _admission = admission;
            _maxPending = maxPendingHandshakes;
            _timeoutSeconds = handshakeTimeoutSeconds;
        }

        /// <summary>Checks a connect request and, if it may go on, issues its challenge.</summary>
        public HandshakeChallengeResult BeginHandshake(
            ConnectRequestPayload request, string connectionKey, double nowSeconds, long nowUnixSeconds)
        {
            string playerId = request.PlayerId;
            if (!request.Versions.IsCompatibleWith(_versions))
            {
                return HandshakeChallengeResult.Rejected(playerId, DisconnectReason.ProtocolMismatch);
            }
            if (!MatchConnectionToken.TryDecode(request.EncodedToken, out MatchConnectionToken token))
            {
                return HandshakeChallengeResult.Rejected(playerId, DisconnectReason.InvalidToken);
            }

            // Both expiry kinds map to TokenExpired; every other non-valid result becomes
            // InvalidToken.
            switch (_tokens.Validate(in token, _matchId, playerId, nowUnixSeconds))
            {
                case TokenValidation.Valid:
                    break;
                case TokenValidation.Expired:
                case TokenValidation.IdentityExpired:
                    return HandshakeChallengeResult.Rejected(playerId, DisconnectReason.TokenExpired);
                default:
                    return HandshakeChallengeResult.Rejected(playerId, DisconnectReason.InvalidToken);
            }

            DisconnectReason? refusal = _admission.RejectAdmission(playerId);
            if (refusal.HasValue)
            {
                return HandshakeChallengeResult.Rejected(playerId, refusal.Value);
            }

            // Sweeping before the lookup and the capacity check means stale entries neither answer
            // a retry with an old challenge nor count towards the limit.
            Expire(nowSeconds);
            if (_pending.TryGetValue(playerId, out Pending pending) && pending.ConnectionKey == connectionKey)
            {
                return HandshakeChallengeResult.Challenged(playerId, pending.Challenge);
            }
            // An entry for this player from another connection skips the capacity check and is
            // replaced below, so the newer connection takes over the player's handshake and the
            // older connection's answer will no longer match.
            if (pending == null && _pending.Count >= _maxPending)
            {
                return HandshakeChallengeResult.Rejected(playerId, DisconnectReason.ServerFull);
            }

            pending = new Pending
            {
                ConnectionKey = connectionKey,
                Challenge = new ConnectChallengePayload(_nonces.NextNonce(), nowUnixSeconds),
                TokenSignature = token.Signature,
                StartedAtSeconds = nowSeconds
            };
            _pending[playerId] = pending;
            return HandshakeChallengeResult.Challenged(playerId, pending.Challenge);
        }

        /// <summary>Checks the answer to a challenge this connection was sent.</summary>
        public HandshakeAuthenticationResult CompleteHandshake(
            ConnectResponsePayload response, string connectionKey, double nowSeconds, long nowUnixSeconds)
        {
            string playerId = response.PlayerId;
            if (!_pending.TryGetValue(playerId, out Pending pending) || pending.ConnectionKey != connectionKey)
            {
                return HandshakeAuthenticationResult.Rejected(playerId, DisconnectReason.AuthenticationFailed);
            }

            // Removed before the proof is checked, so each challenge gets one answer: a late or
            // wrong answer ends the handshake and the client must send a new request. A mismatched
            // connection key above leaves the entry in place.
            _pending.Remove(playerId);
            // Strictly greater than: with a 10 s timeout and a start at 100 s, an answer at 110 s
            // is still checked, but one at 110.5 s is refused.
            if (nowSeconds - pending.StartedAtSeconds > _timeoutSeconds
                || !ConnectionProof.Verify(response.Proof, pending.TokenSignature, pending.Challenge.Nonce, playerId, _matchId))
            {
                return HandshakeAuthenticationResult.Rejected(playerId, DisconnectReason.AuthenticationFailed);
            }
            return HandshakeAuthenticationResult.Accepted(playerId);
        }

        /// <summary>Forgets a player's handshake in progress, if any.</summary>
        public void Abandon(string playerId)
        {
            _pending.Remove(playerId);
        }

        private void Expire(double nowSeconds)
        {
            _expired.Clear();
            foreach (KeyValuePair<string, Pending> entry in _pending)
            {
                if (nowSeconds - entry.Value.StartedAtSeconds > _timeoutSeconds)
                {
                    _expired.Add(entry.Key);
                }
            }
            for (int i = 0; i < _expired.Count; i++)
            {
                _pending.Remove(_expired[i]);
            }
        }
    }
}
