/*
 * Builds a match's settings from any key-to-value function: text keys fall back to a default when
 * unset or empty, and numeric keys are parsed and range-checked. Bad values do not throw; each one
 * is recorded in a problem list and replaced by its default, so callers check IsValid and Problems
 * after construction. Keys are read in a fixed order because MIN_PLAYERS is bounded by the
 * MaxPlayers already read, and the team-capacity check runs only after every number is known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MimeLin.Core;
using MimeLin.Networking.Protocol;

namespace MimeLin.Server
{
    /// <summary>
    /// The settings of one match process, read from the environment. Every key has a default
    /// except MATCH_TOKEN_SECRET: a server is valid with only the secret set.
    /// </summary>
    public sealed class MatchConfiguration
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so Number can add to this list
        /// while the properties are still being read.
        /// </summary>
        private readonly List<string> _problems = new List<string>();

        private MatchConfiguration(Func<string, string> lookup)
        {
            MatchId = Text(lookup, "MATCH_ID", "local-match");
            MatchTokenSecret = Text(lookup, "MATCH_TOKEN_SECRET", string.Empty);
            JoinCode = Text(lookup, "JOIN_CODE", "LOCAL1");
            TrackId = Text(lookup, "TRACK_ID", TrackCatalog.ArenaId);
            LayoutId = Text(lookup, "LAYOUT_ID", string.Empty);
            UdpPort = Number(lookup, "UDP_PORT", 7777, 0, ushort.MaxValue);
            MaxPlayers = Number(lookup, "MAX_PLAYERS", 8, 1, 16);
            // MaxPlayers must already be set; if MAX_PLAYERS was invalid, its default of 8 becomes
            // this bound.
            MinimumPlayers = Number(lookup, "MIN_PLAYERS", 1, 1, MaxPlayers);
            TeamCount = Number(lookup, "TEAM_COUNT", 2, 1, 2);
            TeamSize = Number(lookup, "TEAM_SIZE", 4, 1, 16);
            MatchDurationSeconds = Number(lookup, "MATCH_DURATION_SECONDS", 180, 1, ushort.MaxValue);
            CountdownSeconds = Number(lookup, "COUNTDOWN_SECONDS", 3, 0, 60);
            LobbyTimeoutSeconds = Number(lookup, "LOBBY_TIMEOUT_SECONDS", 300, 0, int.MaxValue);
            ReconnectWindowSeconds = Number(lookup, "RECONNECT_WINDOW_SECONDS", 30, 0, ushort.MaxValue);
            BotsOnEntry = Number(lookup, "BOTS_ON_ENTRY", 0, 0, 16);

            // The secret's fallback is empty, so leaving the key unset is always recorded as a
            // problem.
            if (string.IsNullOrEmpty(MatchTokenSecret))
            {
                _problems.Add("MATCH_TOKEN_SECRET is empty");
            }
            if (string.IsNullOrEmpty(MatchId))
            {
                _problems.Add("MATCH_ID is empty");
            }
            // For example, TEAM_COUNT 1 with TEAM_SIZE 4 and MAX_PLAYERS 8 gives 4 < 8, which is
            // recorded; the defaults give 2 × 4 = 8, which passes.
            if (TeamCount * TeamSize < MaxPlayers)
            {
                _problems.Add($"{TeamCount} teams of {TeamSize} cannot hold MAX_PLAYERS {MaxPlayers}");
            }
        }

        /// <summary>
        /// Environment.GetEnvironmentVariable returns null for an unset variable, which Text and
        /// Number treat as unset.
        /// </summary>
        public static MatchConfiguration FromEnvironment() => FromLookup(Environment.GetEnvironmentVariable);

        /// <summary>The configuration a key lookup gives; null or empty values take the defaults.</summary>
        public static MatchConfiguration FromLookup(Func<string, string> lookup) => new MatchConfiguration(lookup);

        public string MatchId { get; }
        public string MatchTokenSecret { get; }
        public string JoinCode { get; }
        public string TrackId { get; }
        public string LayoutId { get; }

        /// <summary>The map the room is listed under: its track.</summary>
        public string MapId => TrackId;

        public int UdpPort { get; }
        public int MaxPlayers { get; }
        public int MinimumPlayers { get; }
        public int TeamCount { get; }
        public int TeamSize { get; }
        public int MatchDurationSeconds { get; }
        public int CountdownSeconds { get; }

        /// <summary>How long the open room waits before starting (or, with too few players, abandoning); 0 waits for ever.</summary>
        public int LobbyTimeoutSeconds { get; }
        public int ReconnectWindowSeconds { get; }

        /// <summary>More than 0: the first human to join gets a bot to play with.</summary>
        public int BotsOnEntry { get; }

        public ushort ProtocolVersion => VersionSet.Current.ProtocolVersion;

        public bool IsValid => _problems.Count == 0;

        public IReadOnlyList<string> Problems => _problems;

        public override string ToString() =>
            $"match={MatchId} port={UdpPort} track={TrackId}/{LayoutId} players={MinimumPlayers}..{MaxPlayers} " +
            $"teams={TeamCount}x{TeamSize} duration={MatchDurationSeconds}s countdown={CountdownSeconds}s " +
            $"lobby_timeout={LobbyTimeoutSeconds}s reconnect={ReconnectWindowSeconds}s bots_on_entry={BotsOnEntry}";

        private static string Text(Func<string, string> lookup, string key, string fallback)
        {
            string value = lookup(key);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// An instance method, unlike Text, so that it can record problems.
        /// </summary>
        private int Number(Func<string, string> lookup, string key, int fallback, int minimum, int maximum)
        {
            string value = lookup(key);
            if (string.IsNullOrEmpty(value))
            {
                return fallback;
            }
            // Invariant culture with NumberStyles.Integer accepts surrounding whitespace and a
            // leading sign but not thousands separators; for example, UDP_PORT "70000" fails the
            // range check, is recorded, and leaves the port at 7777.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                || number < minimum || number > maximum)
            {
                _problems.Add($"{key} '{value}' is not a whole number from {minimum} to {maximum}");
                return fallback;
            }
            return number;
        }
    }
}
