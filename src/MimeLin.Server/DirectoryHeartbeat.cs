/*
 * Reports one match's seat count and running or finished flags to a directory service by posting
 * small JSON bodies over HTTP. Pump is called every frame and starts at most one request per
 * interval, never while one is pending. SendFinal makes a blocking last report. SendAsync counts
 * each outcome as delivered or failed and clears the in-flight flag. After Dispose, neither kind
 * of send does anything.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MimeLin.Shared;

namespace MimeLin.Server
{
    /// <summary>
    /// Reports this match's seat count to the directory.
    ///
    /// Fire and forget: a lost request is not retried; the next interval reports again.
    /// </summary>
    public sealed class DirectoryHeartbeat : IDisposable
    {
        readonly HttpClient _http;
        readonly string _endpoint;
        readonly StructuredLog _log;

        bool _inFlight;
        bool _disposed;

        /// <summary>
        /// Negative infinity lets the first Pump send immediately.
        /// </summary>
        double _lastSentAtSeconds = double.NegativeInfinity;
        public const double IntervalSeconds = 15.0;

        public DirectoryHeartbeat(string directoryUrl, string matchId, StructuredLog log, HttpClient http = null)
        {
            _log = log;
            // Trailing slashes are trimmed, so a URL ending in "/" still yields a single slash
            // before internal.
            _endpoint = $"{directoryUrl.TrimEnd('/')}/internal/rooms/{matchId}/heartbeat";
            // An injected client is used as given; only a self-made one gets the five-second
            // timeout.
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(5.0) };
        }

        public int Delivered { get; private set; }

        public int Failed { get; private set; }

        /// <summary>Call each frame; sends at most one heartbeat per interval, never overlapping.</summary>
        public void Pump(double nowSeconds, int seatedPlayers, int seats, bool running, bool finished)
        {
            // With a 15-second interval and a first send at 0 s, the next send happens on the
            // first frame at or after 15 s, and only if the earlier request has finished.
            if (_disposed || _inFlight || (nowSeconds - _lastSentAtSeconds) < IntervalSeconds)
            {
                return;
            }

            // The send time is recorded before the request completes, so a failed request still
            // waits a full interval before retrying.
            _lastSentAtSeconds = nowSeconds;
            _inFlight = true;

            var body = $"{{\"seatedPlayers\":{seatedPlayers},"
                + $"\"seats\":{seats},"
                + $"\"running\":{(running ? "true" : "false")},"
                + $"\"finished\":{(finished ? "true" : "false")}}}";

            _ = SendAsync(body);
        }

        /// <summary>Best effort last word so the directory learns the match ended promptly.</summary>
        public void SendFinal(int seatedPlayers)
        {
            if (_disposed)
            {
                return;
            }

            // Unlike Pump, this body omits seats and forces running false and finished true.
            var body = $"{{\"seatedPlayers\":{seatedPlayers},\"running\":false,\"finished\":true}}";
            try
            {
                // The wait is capped at three seconds; after that, SendFinal returns and the
                // request continues unobserved.
                SendAsync(body).Wait(TimeSpan.FromSeconds(3.0));
            }
            catch (Exception error)
            {
                _log?.Debug(
                    "heartbeat_final_failed",
                    ("reason", error.Message));
            }
        }

        async Task SendAsync(string body)
        {
            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync(_endpoint, content).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    Delivered++;
                }
                else
                {
                    Failed++;
                    _log?.Debug(
                        "heartbeat_rejected",
                        ("status", (int)response.StatusCode));
                }
            }
            catch (Exception error)
            {
                Failed++;
                _log?.Debug(
                    "heartbeat_failed",
                    ("reason", error.Message));
            }
            finally
            {
                // Cleared whatever the outcome, so a failed or rejected request never blocks later
                // heartbeats.
                _inFlight = false;
            }
        }

        public void Dispose()
        {
            // Repeated calls are no-ops; later sends return early through the _disposed checks.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _http.Dispose();
        }
    }
}
