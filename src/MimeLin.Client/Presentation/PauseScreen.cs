/*
 * Builds the pause overlay: a dimming scrim, a title and a detail line, and a row of resume, reset
 * and leave buttons that raise events for the owner to act on. The diagnostics component is built
 * into the same column. Describe sets the detail line, and SetResetAvailable hides the reset
 * button where it does not apply.
 */
using System;
using MimeLin.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// The pause overlay: resume, reset the car (training only) or leave, above
    /// the diagnostics pages.
    /// </summary>
    public sealed class PauseScreen : MenuScreen
    {
        private readonly Text _detail;
        private readonly Button _reset;

        public event Action ResumeRequested;
        public event Action ResetRequested;
        public event Action LeaveRequested;

        public PauseDiagnostics Diagnostics { get; }

        public PauseScreen(Transform parent) : base(parent, "PauseScreen")
        {
            // Making the scrim a raycast target stops clicks at the overlay, so they do not reach
            // the game or the menus behind it.
            MenuWidgets.Scrim(Root, "Dim", new Color(0.02f, 0.02f, 0.03f, 0.8f)).raycastTarget = true;
            // The column takes the full height of its parent, capped at 1040 units.
            var column = Column(Root, "PauseRoot", 1f, 1040f);

            MenuWidgets.Label(column, "Title", "Pausado", 46, HudTheme.TextPrimary)
                .gameObject.AddComponent<LayoutElement>().preferredHeight = 62f;
            _detail = MenuWidgets.Label(column, "Detail", string.Empty, 18, HudTheme.TextSecondary);
            _detail.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;

            var actions = new GameObject("Actions", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            actions.transform.SetParent(column, false);
            actions.AddComponent<LayoutElement>().preferredHeight = 96f;
            actions.GetComponent<HorizontalLayoutGroup>().spacing = 18f;
            MenuWidgets.Button(actions.transform, "Resume", "Continuar", HudTheme.MenuControlPrimary,
                () => ResumeRequested?.Invoke(), 104f, 26);
            _reset = MenuWidgets.Button(actions.transform, "Reset", "Recomeçar", HudTheme.MenuControl,
                () => ResetRequested?.Invoke(), 104f, 26);
            MenuWidgets.Button(actions.transform, "Leave", "Sair", HudTheme.MenuControlQuiet,
                () => LeaveRequested?.Invoke(), 104f, 26);

            // It is added after the action row, so whatever Build adds to the column is laid out
            // beneath the buttons.
            Diagnostics = column.gameObject.AddComponent<PauseDiagnostics>();
            Diagnostics.Build(column);
        }

        public void Describe(string detail)
        {
            // Null clears the line instead of leaving the previous text in place.
            _detail.text = detail ?? string.Empty;
        }

        /// <summary>Reset puts the training car back on the grid; a match has no such button.</summary>
        public void SetResetAvailable(bool available)
        {
            _reset.gameObject.SetActive(available);
        }
    }
}
