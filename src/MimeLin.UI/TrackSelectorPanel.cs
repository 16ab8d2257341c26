/*
 * Builds a small track-picker panel under this object and keeps it in step with a
 * PrototypeDirector. Configure moves the TrackChanged subscription to the given director and
 * rebuilds the widgets. The arrow buttons call Step, which wraps the active index and asks the
 * director to select a track. The name and summary labels are filled on build and again whenever
 * the director raises TrackChanged. OnDestroy drops the subscription.
 */
using MimeLin.Core;
using MimeLin.Prototype;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// Steps through the track catalog: the arrows build the previous or next track and put the car
    /// on its grid.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TrackSelectorPanel : MonoBehaviour
    {
        public const float Width = 250f;
        public const float Height = 134f;

        private PrototypeDirector _director;
        private Text _name;
        private Text _summary;

        public void Configure(PrototypeDirector director)
        {
            // Unsubscribing before subscribing means a repeated Configure, with the same or
            // another director, leaves exactly one handler attached.
            if (_director != null) _director.TrackChanged -= OnTrackChanged;
            _director = director;
            if (_director != null) _director.TrackChanged += OnTrackChanged;
            Build();
        }

        private void Build()
        {
            // Clearing first lets Configure run more than once without stacking a second set of
            // widgets.
            UiFactory.ClearChildren(transform);
            UiFactory.CreatePanel(transform, "Background", 0f, 0f, Width, Height);
            UiFactory.CreateText(transform, "Title", "TRACK", 10f, 8f, 230f, 20f, fontSize: 15);
            _name = UiFactory.CreateText(transform, "Name", string.Empty, 10f, 34f, 230f, 24f, 18);
            _summary = UiFactory.CreateText(transform, "Summary", string.Empty, 10f, 60f, 230f, 18f, 12);
            _summary.color = HudTheme.TextSecondary;
            UiFactory.CreateButton(transform, "PreviousTrack", "<", 10f, 84f, 110f, 40f, () => Step(-1));
            UiFactory.CreateButton(transform, "NextTrack", ">", 130f, 84f, 110f, 40f, () => Step(1));
            Refresh();
        }

        private void Step(int delta)
        {
            int count = TrackCatalog.Count;
            if (_director == null || count == 0) return;
            // Adding count keeps the left operand non-negative, because C# % keeps the dividend's
            // sign: index 0, delta -1, count 5 gives (0 - 1 + 5) % 5 = 4.
            _director.SelectTrack((_director.ActiveTrackIndex + delta + count) % count);
        }

        private void OnTrackChanged(TrackDefinition track)
        {
            Refresh();
        }

        private void Refresh()
        {
            // _name is null until Build has run, and with no director there is nothing to show.
            if (_name == null || _director == null) return;
            TrackDefinition track = _director.ActiveTrack;
            _name.text = track.DisplayName;
            _summary.text = track.Summary;
        }

        private void OnDestroy()
        {
            if (_director != null) _director.TrackChanged -= OnTrackChanged;
        }
    }
}
