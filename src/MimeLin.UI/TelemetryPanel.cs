/*
 * Shows the telemetry hub's report in a panel and lets the input reader's telemetry request show
 * or hide it. Configure unsubscribes from the previous director's input reader before subscribing
 * to the new one, and OnDestroy removes the subscription. _visible starts true and outlives
 * rebuilds, because Build applies it to the new content. Update rebuilds the report text every 0.2
 * seconds of unscaled time, but only while the panel is shown.
 */
using MimeLin.Prototype;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// The active car's telemetry report, refreshed a few times a second. F1 shows or hides it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TelemetryPanel : MonoBehaviour
    {
        public const float Width = 470f;
        public const float Height = 250f;

        private const float RefreshSeconds = 0.2f;

        private PrototypeDirector _director;
        private PrototypeTelemetryHub _hub;
        private GameObject _content;
        private Text _report;
        private bool _visible = true;
        private float _sinceRefresh;

        public void Configure(PrototypeDirector director)
        {
            // Unsubscribing first keeps a second Configure from registering Toggle twice, which
            // would flip visibility twice per press and so cancel out.
            if (_director != null && _director.InputReader != null)
                _director.InputReader.ToggleTelemetryRequested -= Toggle;
            _director = director;
            // The hub is looked up only here. If there is none, the report stays empty.
            _hub = FindFirstObjectByType<PrototypeTelemetryHub>();
            if (_director != null && _director.InputReader != null)
                _director.InputReader.ToggleTelemetryRequested += Toggle;
            Build();
        }

        /// <summary>Shows the report, or hides it.</summary>
        public void Toggle()
        {
            _visible = !_visible;
            // Before Build runs, the flag still flips, and Build later applies it.
            if (_content != null) _content.SetActive(_visible);
        }

        private void Build()
        {
            UiFactory.ClearChildren(transform);
            _content = UiFactory.CreatePanel(transform, "Background", 0f, 0f, Width, Height).gameObject;
            UiFactory.CreateText(_content.transform, "Title", "TELEMETRY  (F1)", 10f, 8f, 450f, 20f, fontSize: 15);
            _report = UiFactory.CreateText(_content.transform, "Report", string.Empty, 10f, 32f, 450f, 208f, 12);
            _content.SetActive(_visible);
        }

        private void Update()
        {
            _sinceRefresh += Time.unscaledDeltaTime;
            // The timer runs on while the panel is hidden, so the report refreshes on the first
            // frame after it is shown.
            if (!_visible || _report == null || _hub == null || _sinceRefresh < RefreshSeconds) return;
            _sinceRefresh = 0f;
            _report.text = _hub.BuildReport();
        }

        private void OnDestroy()
        {
            if (_director != null && _director.InputReader != null)
                _director.InputReader.ToggleTelemetryRequested -= Toggle;
        }
    }
}
