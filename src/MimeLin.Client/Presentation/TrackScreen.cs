/*
 * Builds the track picker under the given parent. It shows a title, then a button and a summary
 * label for each catalogue track, then a back button. A track button raises TrackChosen with that
 * track's id, and the back button raises BackRequested.
 */
using System;
using MimeLin.Core;
using MimeLin.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// The track picker: one button per track in the catalogue, for training
    /// or for a room the player hosts.
    /// </summary>
    public sealed class TrackScreen : MenuScreen
    {
        private readonly Text _title;

        /// <summary>Raised with the chosen track's id.</summary>
        public event Action<string> TrackChosen;
        public event Action BackRequested;

        public TrackScreen(Transform parent) : base(parent, "TrackScreen")
        {
            var body = Column(Root, "Tracks", 0.8f, 620f, TextAnchor.MiddleCenter);
            _title = MenuWidgets.Label(body, "Title", "Escolha a pista", 26, HudTheme.TextPrimary);
            _title.gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;

            for (int i = 0; i < TrackCatalog.Count; i++)
            {
                // The track is declared inside the loop, so each button's click captures its own
                // track and reports that id, not the last one's.
                TrackDefinition track = TrackCatalog.At(i);
                MenuWidgets.Button(body, track.Id, track.DisplayName, HudTheme.MenuControl,
                    () => TrackChosen?.Invoke(track.Id), 104f, 26);
                MenuWidgets.Label(body, track.Id + "Summary", track.Summary, 18, HudTheme.TextSecondary,
                        TextAnchor.UpperCenter)
                    .gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
            }

            MenuWidgets.Button(body, "Back", "Voltar", HudTheme.MenuControlQuiet,
                () => BackRequested?.Invoke(), 104f, 26);
        }

        /// <summary>
        /// Changes only the heading text; the track buttons built in the constructor stay as they
        /// are.
        /// </summary>
        public void Describe(string title)
        {
            _title.text = title;
        }
    }
}
