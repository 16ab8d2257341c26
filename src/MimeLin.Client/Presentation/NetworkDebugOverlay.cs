/*
 * Shows network and prediction telemetry for a match connection in a Unity overlay that is built
 * entirely in code and cycled through three detail levels by an on-screen button. Awake builds the
 * canvas, panel and toggle, then keeps the object active only when developer tooling is available.
 * No text appears until Observe supplies a connection. While the panel is shown, Update rebuilds
 * the text at most about ten times a second. Each rebuild takes a fresh snapshot struct that reads
 * every value from the connection and the optional local driver, and formats it into one reused
 * StringBuilder as either the compact or the expanded view.
 */
using System.Text;
using MimeLin.Client.Session;
using MimeLin.Core;
using MimeLin.Networking.Protocol;
using MimeLin.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// Developer-only network telemetry, cycled by a tiny button: hidden, compact,
    /// expanded.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NetworkDebugOverlay : MonoBehaviour
    {
        /// <summary>
        /// Refresh period in unscaled seconds, which limits string rebuilding to at most about ten
        /// per second.
        /// </summary>
        private const float RefreshIntervalSeconds = 0.1f;

        /// <summary>
        /// Reused across refreshes and cleared at the start of each formatter, so only the returned
        /// string survives a call.
        /// </summary>
        private readonly StringBuilder _builder = new StringBuilder(512);

        private Text _text;
        private GameObject _panel;
        private Button _toggle;
        /// <summary>
        /// Update stops adding to this while the panel is hidden or unobserved, so the leftover
        /// value carries over to the next time the panel is shown.
        /// </summary>
        private float _sinceRefresh;
        private MatchConnection _connection;
        /// <summary>
        /// May stay null; the snapshot then reports zero for the client tick and all prediction
        /// figures.
        /// </summary>
        private LocalDriver _driver;

        public OverlayDetail Detail { get; private set; }

        /// <summary>
        /// Calling this again switches targets. Passing a null connection stops updates, but the
        /// last text stays on the panel.
        /// </summary>
        public void Observe(MatchConnection connection, LocalDriver driver)
        {
            _connection = connection;
            _driver = driver;
        }

        public void Cycle()
        {
            // Steps Hidden, then Compact, then Expanded, then back to Hidden; any other value
            // falls through the discard arm to Hidden.
            Detail = Detail switch
            {
                OverlayDetail.Hidden => OverlayDetail.Compact,
                OverlayDetail.Compact => OverlayDetail.Expanded,
                _ => OverlayDetail.Hidden,
            };
            // Only visibility and the button label change here. The text keeps its old format
            // until the next timed refresh in Update, up to 0.1 s later.
            ApplyDetail();
        }

        private void ApplyDetail()
        {
            _panel.SetActive(Detail != OverlayDetail.Hidden);
            // GetComponentInChildren finds the Label text created in MakeToggle; the bullet marks
            // the panel as shown.
            _toggle.GetComponentInChildren<Text>().text =
                Detail == OverlayDetail.Hidden ? "NET" : "NET•";
        }

        private void Awake()
        {
            // Must run before ApplyDetail, which dereferences _panel and _toggle that Build
            // assigns.
            Build();
            // When tooling is unavailable, the object is deactivated, so Update never runs and the
            // button cannot be clicked.
            gameObject.SetActive(DeveloperTooling.IsAvailable);
            ApplyDetail();
        }

        private void Update()
        {
            if (Detail == OverlayDetail.Hidden || _connection == null)
            {
                return;
            }

            // Unscaled time keeps the readout refreshing even when Time.timeScale is zero.
            _sinceRefresh += Time.unscaledDeltaTime;
            if (_sinceRefresh < RefreshIntervalSeconds)
            {
                return;
            }

            // Resets to zero instead of subtracting the interval, so leftover time is dropped.
            // With 0.07 s frames, a refresh happens every second frame, at 0.14 s.
            _sinceRefresh = 0f;
            _text.text = Detail == OverlayDetail.Compact ? Compact() : Expanded();
        }

        private string Compact()
        {
            var q = View();
            _builder.Clear();
            // P0 multiplies by 100, so an EstimatedLoss of 0.034 shows as about 3 %.
            _builder.AppendLine($"PING  {q.Rtt:F0} ms   JIT {q.Jitter:F0}   LOSS {q.Loss:P0}");
            // Δ is client tick minus server tick; a positive value means the local prediction runs
            // ahead of the server.
            _builder.AppendLine($"TICK  srv {q.ServerTick}  cli {q.ClientTick}  Δ {q.TickDelta}");
            // Append rather than AppendLine, so the text ends without a trailing newline.
            _builder.Append($"PRED  err {q.PredictionError:F2} m   rb {q.Rollbacks} @ {q.RollbackDepth:F1}");
            return _builder.ToString();
        }

        private string Expanded()
        {
            var q = View();
            _builder.Clear();
            _builder.AppendLine($"match  {q.MatchId}");
            _builder.AppendLine($"player {q.PlayerId}   slot {q.Slot}   team {q.Team}");
            _builder.AppendLine($"state  {q.ConnectionState}");
            _builder.AppendLine();
            _builder.AppendLine($"rtt {q.Rtt:F0} ms (mean {q.MeanRtt:F0})  jitter {q.Jitter:F1}");
            _builder.AppendLine($"loss {q.Loss:P1}   ping {q.PingsSent} sent / {q.PongsSeen} back");
            _builder.AppendLine();
            _builder.AppendLine($"server tick {q.ServerTick}   client tick {q.ClientTick}" +
                                $"   Δ {q.TickDelta}");
            // SnapshotAge is in seconds and is shown in milliseconds; 0.0456 s prints as 46 ms.
            _builder.AppendLine($"snapshots {q.Snapshots}   age {q.SnapshotAge * 1000f:F0} ms");
            _builder.AppendLine($"interp delay {q.InterpolationDelayTicks:F1} ticks   resyncs {q.Resyncs}");
            _builder.AppendLine();
            _builder.AppendLine($"prediction err {q.PredictionError:F3} m (peak {q.PeakError:F2})");
            _builder.AppendLine($"rollbacks {q.Rollbacks}/{q.Reconciliations}   depth {q.RollbackDepth:F1}");
            _builder.AppendLine();
            _builder.AppendLine($"territory rev {q.TerritoryRevision}   deltas {q.TerritoryDeltas}");
            _builder.AppendLine($"gaps {q.TerritoryGaps}   mismatch {q.ChecksumMismatches}" +
                                $"   full states {q.FullStates}");
            _builder.Append($"checksum {(q.Recovering ? "RECOVERING" : "ok")}" +
                            $"   requests {q.RecoveryRequests}");
            // The recovery reason is named only while recovery is pending.
            if (q.Recovering)
            {
                _builder.Append($"   why {FullStateReasons.NameOf(q.RecoveryReason)}");
            }

            return _builder.ToString();
        }

        private NetworkQualityTrackerView View()
        {
            // The unscaled frame time is passed as the current time for the snapshot-age
            // calculation.
            return new NetworkQualityTrackerView(_connection, _driver, Time.unscaledTime);
        }

        private void Build()
        {
            // Existing Canvas, CanvasScaler and raycaster components are reused rather than
            // duplicated when the prefab already carries them.
            var canvas = gameObject.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = gameObject.AddComponent<Canvas>();
            }

            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws over screen-space canvases with a lower sorting order.
            canvas.sortingOrder = 100;
            var scaler = gameObject.GetComponent<CanvasScaler>();
            if (scaler == null)
            {
                scaler = gameObject.AddComponent<CanvasScaler>();
            }

            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Portrait reference resolution; a match value of 0.5 blends width-based and
            // height-based scaling equally.
            scaler.referenceResolution = new Vector2(1080f, 1920f);
            scaler.matchWidthOrHeight = 0.5f;
            // Needed for the toggle button to receive clicks.
            if (gameObject.GetComponent<GraphicRaycaster>() == null)
            {
                gameObject.AddComponent<GraphicRaycaster>();
            }

            _panel = new GameObject("OverlayText", typeof(RectTransform), typeof(Image));
            _panel.transform.SetParent(transform, false);
            _panel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.62f);
            var panelRect = (RectTransform)_panel.transform;
            panelRect.anchorMin = new Vector2(0f, 1f);
            panelRect.anchorMax = new Vector2(0f, 1f);
            panelRect.pivot = new Vector2(0f, 1f);
            // Anchored top-left in reference units. The toggle spans from -124 to -200, so the
            // panel starting at -216 leaves a 16-unit gap below it.
            panelRect.anchoredPosition = new Vector2(32f, -216f);
            panelRect.sizeDelta = new Vector2(680f, 620f);

            var textObject = new GameObject("Text", typeof(RectTransform));
            textObject.transform.SetParent(_panel.transform, false);
            _text = textObject.AddComponent<Text>();
            _text.font = HudTheme.Font;
            _text.fontSize = 24;
            _text.color = new Color(0.85f, 1f, 0.85f);
            _text.alignment = TextAnchor.UpperLeft;
            // Overflow in both directions stops long lines from being wrapped or clipped inside
            // the panel.
            _text.horizontalOverflow = HorizontalWrapMode.Overflow;
            _text.verticalOverflow = VerticalWrapMode.Overflow;
            var textRect = (RectTransform)textObject.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // Insets the text 14 units from every edge of the panel background.
            textRect.offsetMin = new Vector2(14f, 14f);
            textRect.offsetMax = new Vector2(-14f, -14f);

            _toggle = MakeToggle();
        }

        private Button MakeToggle()
        {
            var toggleObject = new GameObject("OverlayToggle", typeof(RectTransform), typeof(Image));
            toggleObject.transform.SetParent(transform, false);
            toggleObject.GetComponent<Image>().color = new Color(0.11f, 0.12f, 0.16f, 0.9f);
            var button = toggleObject.AddComponent<Button>();
            // Each click advances the detail level.
            button.onClick.AddListener(Cycle);

            var rect = (RectTransform)toggleObject.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(32f, -124f);
            rect.sizeDelta = new Vector2(120f, 76f);

            var labelObject = new GameObject("Label", typeof(RectTransform));
            labelObject.transform.SetParent(toggleObject.transform, false);
            var label = labelObject.AddComponent<Text>();
            label.font = HudTheme.Font;
            label.fontSize = 26;
            label.color = Color.white;
            label.alignment = TextAnchor.MiddleCenter;
            // Matches the Hidden label; ApplyDetail overwrites it on Awake and on every Cycle.
            label.text = "NET";
            var labelRect = (RectTransform)labelObject.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;

            return button;
        }

        /// <summary>
        /// A plain snapshot of everything the two overlays show for one frame.
        /// </summary>
        private readonly struct NetworkQualityTrackerView
        {
            public readonly double Rtt;
            public readonly double MeanRtt;
            public readonly double Jitter;
            public readonly double Loss;
            public readonly uint ServerTick;
            public readonly uint ClientTick;
            public readonly int TickDelta;
            public readonly int Rollbacks;
            public readonly int Reconciliations;
            public readonly int Snapshots;
            public readonly int Resyncs;
            public readonly int PingsSent;
            public readonly int PongsSeen;
            public readonly int TerritoryDeltas;
            public readonly int TerritoryGaps;
            public readonly int FullStates;
            public readonly int RecoveryRequests;
            public readonly int ChecksumMismatches;
            public readonly FullStateReason RecoveryReason;
            public readonly float PredictionError;
            public readonly float PeakError;
            public readonly float RollbackDepth;
            public readonly float SnapshotAge;
            public readonly double InterpolationDelayTicks;
            public readonly uint TerritoryRevision;
            public readonly bool Recovering;
            public readonly string MatchId;
            public readonly string PlayerId;
            public readonly string ConnectionState;
            public readonly int Slot;
            public readonly int Team;

            /// <summary>
            /// Reads every value once per refresh. The connection must be non-null, which Update
            /// checks; a null driver yields zeros for the client tick and all prediction and
            /// rollback figures.
            /// </summary>
            public NetworkQualityTrackerView(MatchConnection connection, LocalDriver driver, float now)
            {
                Rtt = connection.Quality.LatestRttMilliseconds;
                MeanRtt = connection.Quality.MeanRttMilliseconds;
                Jitter = connection.Quality.JitterMilliseconds;
                Loss = connection.Quality.EstimatedLoss;
                PingsSent = connection.Quality.PingsSent;
                PongsSeen = connection.Quality.PongsReceived;

                ServerTick = connection.ServerTick.Value;
                ClientTick = driver is null ? 0 : driver.PredictedTick.Value;
                // Both ticks are cast to int before subtracting, so a client behind the server
                // gives a negative result instead of a wrapped uint: client 98, server 100 gives
                // -2.
                TickDelta = (int)ClientTick - (int)ServerTick;
                Snapshots = connection.World.SnapshotsApplied;
                SnapshotAge = (float)connection.World.Clock.SecondsSinceLastSnapshot(now);
                InterpolationDelayTicks = connection.World.Clock.InterpolationDelayTicks;
                Resyncs = connection.World.Clock.ResyncCount;

                PredictionError = driver?.Car.MeanErrorMeters ?? 0f;
                PeakError = driver?.Car.PeakErrorMeters ?? 0f;
                Rollbacks = driver?.Car.RollbackCount ?? 0;
                Reconciliations = driver?.Car.ReconciliationCount ?? 0;
                RollbackDepth = driver?.Car.AverageRollbackDepth ?? 0f;
                TerritoryRevision = connection.World.TerritoryRevision;
                TerritoryDeltas = connection.World.TerritoryDeltasApplied;
                TerritoryGaps = connection.World.TerritoryGapCount;
                FullStates = connection.World.FullStatesApplied;
                ChecksumMismatches = connection.World.ChecksumMismatchCount;
                Recovering = connection.World.NeedsTerritoryRecovery;
                RecoveryReason = connection.World.RecoveryReason;
                RecoveryRequests = connection.RecoveryRequests;

                // Shows a dash when the room has no join code.
                MatchId = connection.Room.JoinCode ?? "-";
                PlayerId = connection.PlayerId;
                ConnectionState = connection.State.ToString();
                Slot = connection.Slot;
                Team = connection.Team;
            }
        }
    }
}
