using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MimeLin.Networking.Protocol;
using UnityEngine;

namespace MimeLin.Client.Session
{
    /// <summary>
    /// One row of the room list.
    /// </summary>
    public readonly struct RoomListing
    {
        public readonly string JoinCode;
        public readonly string MapId;
        public readonly int Players;
        public readonly int MaxPlayers;
        public readonly string Status;

        public RoomListing(string joinCode, string mapId, int players, int maxPlayers, string status)
        {
            JoinCode = joinCode;
            MapId = mapId;
            Players = players;
            MaxPlayers = maxPlayers;
            Status = status;
        }

        /// <summary>
        /// Code K with 2 of 4 players and status S reads "K   2/4   S".
        /// </summary>
        public override string ToString() => $"{JoinCode}   {Players}/{MaxPlayers}   {Status}";
    }

    /// <summary>
    /// The answer to creating or joining a room.
    ///
    /// It is everything the game socket needs to sit down: where to go, which match, and the token
    /// the directory issued for that seat. Nothing about the directory crosses past this
    /// point — from here the client is talking to the game server like any other connection.
    /// </summary>
    public readonly struct RoomAdmission
    {
        public readonly string JoinCode;
        public readonly string Host;
        public readonly int UdpPort;
        public readonly string MatchId;
        public readonly MatchConnectionToken Token;

        public RoomAdmission(string joinCode, string host, int udpPort, string matchId, MatchConnectionToken token)
        {
            JoinCode = joinCode;
            Host = host;
            UdpPort = udpPort;
            MatchId = matchId;
            Token = token;
        }

        /// <summary>False for the empty answer a failed request returns: there is nowhere to go.</summary>
        public bool IsValid => !string.IsNullOrEmpty(Host) && UdpPort > 0 && !string.IsNullOrEmpty(MatchId);
    }

    /// <summary>
    /// Talks to the directory: lists rooms, creates one, joins one by its code.
    ///
    /// A successful create or join returns a complete token together with <b>where</b> the game is
    /// listening. Failures are reported through <see cref="LastError"/>.
    /// </summary>
    public sealed class DirectoryClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly string _baseUrl;

        /// <summary>
        /// What the last request taught us that is worth saying out loud.
        ///
        /// Empty after a success. Kept on the client rather than thrown because every one of these
        /// failures is an expected user experience — a wrong code, a full room, no network — and
        /// the menu exists to show them, not to propagate them.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;

        /// <param name="baseUrl">
        /// The directory's address <b>including</b> its path.
        /// </param>
        public DirectoryClient(string baseUrl, HttpClient http = null)
        {
            // Trailing slashes are dropped so appending "/rooms" never yields a double slash; null
            // becomes an empty base.
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            // A supplied client is used as given, and only the default one gets the 8-second
            // timeout. Dispose disposes either one.
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        }

        /// <summary>
        /// Null means the request failed, and <see cref="LastError"/> says why. An empty list is a
        /// legitimate answer rather than a failure.
        /// </summary>
        public async Task<List<RoomListing>> ListRoomsAsync()
        {
            string json = await GetAsync(_baseUrl + "/rooms");
            if (json == null) return null;

            var listings = new List<RoomListing>();
            // Each row's missing fields read as an empty string or 0.
            foreach (string room in SplitObjects(json))
                listings.Add(new RoomListing(
                    ReadString(room, "joinCode"),
                    ReadString(room, "mapId"),
                    ReadInt(room, "players"),
                    ReadInt(room, "maxPlayers"),
                    ReadString(room, "status")));
            return listings;
        }

        /// <param name="playerId">
        /// Who the token is for.
        /// </param>
        public Task<RoomAdmission> CreateRoomAsync(string playerId, long identityExpiresAt,
                                                   bool isPublic = true, string trackId = "",
                                                   string layoutId = "")
        {
            // The closing }}} is the hole's brace followed by an escaped brace that ends the
            // object.
            string payload = "{" +
                $"\"playerId\":\"{Escape(playerId)}\"," +
                $"\"isPublic\":{(isPublic ? "true" : "false")}," +
                $"\"trackId\":\"{Escape(trackId ?? string.Empty)}\"," +
                $"\"layoutId\":\"{Escape(layoutId ?? string.Empty)}\"," +
                $"\"identityExpiresAtUnixSeconds\":{identityExpiresAt}}}";
            return PostAdmissionAsync(_baseUrl + "/rooms", payload);
        }

        public Task<RoomAdmission> JoinRoomAsync(string joinCode, string playerId, long identityExpiresAt)
        {
            string payload = "{" +
                $"\"playerId\":\"{Escape(playerId)}\"," +
                $"\"identityExpiresAtUnixSeconds\":{identityExpiresAt}}}";
            // Percent-escaping keeps a typed slash or space inside the path segment: "a b" is sent
            // as "a%20b".
            return PostAdmissionAsync(_baseUrl + "/rooms/" + Uri.EscapeDataString(joinCode) + "/join", payload);
        }

        private async Task<RoomAdmission> PostAdmissionAsync(string url, string payload)
        {
            string json = await PostAsync(url, payload);
            // LastError is already set; the default admission has no host, so IsValid is false.
            if (json == null) return default;

            string token = ReadString(json, "token");
            if (!MatchConnectionToken.TryDecode(token, out MatchConnectionToken decoded))
            {
                // This is the one failure a player cannot act on — the directory produced bytes this
                // build cannot read — so it is named as such rather than dressed up as a typo.
                LastError = "The directory returned a token this build cannot read.";
                return default;
            }

            // Absent fields come back empty or 0, which IsValid rejects for host, port and match
            // id.
            return new RoomAdmission(
                ReadString(json, "joinCode"), ReadString(json, "host"),
                ReadInt(json, "udpPort"), ReadString(json, "matchId"), decoded);
        }

        private async Task<string> GetAsync(string url)
        {
            try
            {
                using (HttpResponseMessage response = await _http.GetAsync(url))
                    return await ReadBodyAsync(response);
            }
            catch (Exception e) { LastError = Describe(e); return null; }
        }

        private async Task<string> PostAsync(string url, string payload)
        {
            try
            {
                using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await _http.PostAsync(url, content))
                    return await ReadBodyAsync(response);
            }
            catch (Exception e) { LastError = Describe(e); return null; }
        }

        private async Task<string> ReadBodyAsync(HttpResponseMessage response)
        {
            // Read before checking the status, because a failed answer carries its error code in
            // the body.
            string body = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                // Clearing here keeps LastError empty after any success.
                LastError = string.Empty;
                return body;
            }

            string error = ReadString(body, "error");
            // With no error field, a 503 reads "The server answered 503."
            LastError = string.IsNullOrEmpty(error)
                ? $"The server answered {(int)response.StatusCode}."
                : Humanise(error);
            return null;
        }

        private static string Describe(Exception exception)
        {
            // HttpClient reports its own timeout as a TaskCanceledException.
            return exception is TaskCanceledException
                ? "The server did not answer in time."
                : $"Could not reach the server: {exception.Message}";
        }

        /// <summary>
        /// The directory's error codes are for logs. The player gets a sentence.
        /// </summary>
        private static string Humanise(string error)
        {
            switch (error)
            {
                case "room_full":         return "That room is full.";
                case "room_closed":       return "That room has already finished.";
                case "no_such_room":      return "No room with that code.";
                case "malformed_join_code": return "That code is not valid.";
                case "rate_limited":      return "Too many attempts. Wait a moment.";
                // Unknown codes are shown with underscores as spaces: "server_busy" reads "server
                // busy".
                default:                  return error.Replace('_', ' ');
            }
        }

        // --- JSON -------------------------------------------------------------------------------
        //
        // Hand-rolled: the directory's responses are flat and fixed.

        private static IEnumerable<string> SplitObjects(string json)
        {
            // Yields the objects one level inside the outermost one: {"rooms":[{"a":1},{"b":2}]}
            // gives {"a":1} and {"b":2}. Deeper objects stay inside their row, and braces within
            // strings are counted too.
            int depth = 0, start = -1;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '{') { if (depth == 1) start = i; depth++; }
                else if (c == '}')
                {
                    depth--;
                    if (depth == 1 && start >= 0) { yield return json.Substring(start, i - start + 1); start = -1; }
                }
            }
        }

        /// <summary>
        /// The raw text up to the next quote, with escape sequences left as they are. An absent or
        /// non-string value gives an empty string.
        /// </summary>
        private static string ReadString(string json, string key)
        {
            int at = ValueStart(json, key);
            if (at < 0 || json[at] != '"') return string.Empty;
            int end = json.IndexOf('"', at + 1);
            return end < 0 ? string.Empty : json.Substring(at + 1, end - at - 1);
        }

        /// <summary>
        /// Takes digits and minus signs after the colon; an absent, non-numeric or out-of-range
        /// value gives 0.
        /// </summary>
        private static int ReadInt(string json, string key)
        {
            int at = ValueStart(json, key);
            if (at < 0) return 0;
            int end = at;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
            return int.TryParse(json.Substring(at, end - at), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value : 0;
        }

        private static int ValueStart(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return -1;
            // The first ordinal match anywhere in the text wins, whatever its nesting.
            int keyAt = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (keyAt < 0) return -1;
            int colon = json.IndexOf(':', keyAt);
            if (colon < 0) return -1;
            int at = colon + 1;
            while (at < json.Length && char.IsWhiteSpace(json[at])) at++;
            // -1 when nothing but whitespace follows the colon.
            return at < json.Length ? at : -1;
        }

        private static string Escape(string value)
        {
            // Backslashes first, so those added before quotes are not doubled again.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Where the directory is reached. Editors and debug builds may override it through the
        /// <c>AC_DIRECTORY_URL</c> environment variable; shipping builds always use the fixed address.
        /// </summary>
        public static string DefaultBaseUrl => Application.isEditor || Debug.isDebugBuild
            ? ResolveOverride() ?? "https://directory.example/api"
            : "https://directory.example/api";

        private static string ResolveOverride()
        {
            string fromEnvironment = Environment.GetEnvironmentVariable("AC_DIRECTORY_URL");
            // A whitespace-only value counts as unset.
            return string.IsNullOrWhiteSpace(fromEnvironment) ? null : fromEnvironment.Trim();
        }

        public void Dispose() => _http.Dispose();
    }
}
