// Stands in for the room directory service (a game's server, not in the repo): HttpListener on 127.0.0.1 with the
// requests DirectoryClient and DirectoryHeartbeat make. It fronts one match server that is already running (settings:
// DIRECTORY_URL, SERVER_HOST, UDP_PORT, MATCH_ID, MATCH_TOKEN_SECRET, JOIN_CODE, TRACK_ID, as the server reads them)
// and signs join tokens with the project's MatchTokenAuthority. Each response closes its connection.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using MimeLin.Networking.Handshake;
using MimeLin.Networking.Protocol;

static class Program
{
    static string Setting(string key, string fallback) =>
        string.IsNullOrEmpty(Environment.GetEnvironmentVariable(key)) ? fallback : Environment.GetEnvironmentVariable(key);

    static int Main()
    {
        string url = Setting("DIRECTORY_URL", "http://127.0.0.1:8787").TrimEnd('/') + "/";
        string host = Setting("SERVER_HOST", "127.0.0.1"), port = Setting("UDP_PORT", "7777");
        string matchId = Setting("MATCH_ID", "local-match"), code = Setting("JOIN_CODE", "LOCAL1");
        string track = Setting("TRACK_ID", "arena"), secret = Setting("MATCH_TOKEN_SECRET", "");
        if (secret.Length == 0)
        {
            Console.Error.WriteLine("MATCH_TOKEN_SECRET is required");
            return 78;
        }
        var authority = new MatchTokenAuthority(secret);
        int players = 0, seats = 0;
        string status = "open";

        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        string basePath = new Uri(url).AbsolutePath.TrimEnd('/');
        Console.WriteLine($"directory on {url} fronting {host}:{port} match {matchId} room {code}");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.Substring(basePath.Length).TrimEnd('/');
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            string body = new StreamReader(request.InputStream).ReadToEnd();
            JsonElement json = body.Length > 0 ? JsonDocument.Parse(body).RootElement : default;
            int answer = 200;
            string reply;
            if (request.HttpMethod == "GET" && path == "/rooms")
                reply = $"{{\"rooms\":[{{\"joinCode\":\"{code}\",\"mapId\":\"{track}\",\"players\":{players},\"maxPlayers\":{seats},\"status\":\"{status}\"}}]}}";
            else if (request.HttpMethod == "POST" && parts.Length == 4 && parts[0] == "internal" && parts[3] == "heartbeat" && parts[2] == matchId)
            {
                players = json.GetProperty("seatedPlayers").GetInt32();
                seats = json.TryGetProperty("seats", out JsonElement s) ? s.GetInt32() : seats;
                status = json.GetProperty("finished").GetBoolean() ? "finished" : json.GetProperty("running").GetBoolean() ? "running" : "open";
                Console.WriteLine($"heartbeat {matchId}: {body}");
                reply = "{}";
            }
            else if (request.HttpMethod == "POST" && (path == "/rooms" || parts.Length == 3 && parts[0] == "rooms" && parts[2] == "join"))
            {
                string error = path != "/rooms" && !string.Equals(parts[1], code, StringComparison.OrdinalIgnoreCase) ? "no_such_room"
                    : status == "finished" ? "room_closed" : seats > 0 && players >= seats ? "room_full" : null;
                if (error != null)
                {
                    answer = error == "no_such_room" ? 404 : 409;
                    reply = $"{{\"error\":\"{error}\"}}";
                }
                else
                {
                    string playerId = json.GetProperty("playerId").GetString();
                    long identityExpiresAt = json.GetProperty("identityExpiresAtUnixSeconds").GetInt64();
                    MatchConnectionToken token = authority.Issue(playerId, matchId, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), identityExpiresAt);
                    string encoded = new HandshakeInitiator(VersionSet.Current, playerId, matchId, in token, CarSetupPayload.Factory, 1d, 1d).EncodedToken;
                    reply = $"{{\"token\":\"{encoded}\",\"joinCode\":\"{code}\",\"host\":\"{host}\",\"udpPort\":{port},\"matchId\":\"{matchId}\"}}";
                    Console.WriteLine($"{request.HttpMethod} {path}: token for {playerId}");
                }
            }
            else
            {
                answer = 404;
                reply = "{\"error\":\"not_found\"}";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = answer;
            context.Response.ContentType = "application/json";
            context.Response.KeepAlive = false;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
