/*
 * Puts an opaque full-screen cover over everything behind it, with a centred column holding a
 * status line, a detail line and a cancel button. The button only raises CancelRequested and
 * leaves what cancelling does to the subscriber. SetStatus and Describe rewrite the two labels and
 * can be called any number of times.
 */
using System;
using MimeLin.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// The wait between pressing Connect and seeing a world. During that wait
    /// the menu must keep working: Cancel returns to it.
    /// </summary>
    public sealed class ConnectingScreen : MenuScreen
    {
        private readonly Text _status;
        private readonly Text _detail;

        public event Action CancelRequested;

        public ConnectingScreen(Transform parent) : base(parent, "ConnectingScreen")
        {
            // With raycastTarget on, the opaque cover takes pointer input, so clicks land on this
            // screen and never on widgets behind it.
            MenuWidgets.Scrim(Root, "Cover", new Color(0.055f, 0.063f, 0.086f, 1f)).raycastTarget = true;

            var body = Column(Root, "Waiting", proportionalHeight: 0.5f, maxHeight: 420f);
            _status = MenuWidgets.Label(body.transform, "Status", "Conectando…", 46,
                HudTheme.TextPrimary, TextAnchor.LowerCenter);
            _status.gameObject.AddComponent<LayoutElement>().preferredHeight = 64f;

            _detail = MenuWidgets.Label(body.transform, "Detail", "Preparando a sala.", 18,
                HudTheme.TextSecondary);
            _detail.gameObject.AddComponent<LayoutElement>().preferredHeight = 34f;

            MenuWidgets.Button(body.transform, "CancelConnect", "Cancelar", HudTheme.MenuControlQuiet,
                () => CancelRequested?.Invoke(), width: 104f, height: 26);
        }

        public void SetStatus(string message)
        {
            // A null or empty message restores the initial "Conectando…" text, so the status line
            // is never left blank.
            _status.text = string.IsNullOrEmpty(message) ? "Conectando…" : message;
        }

        public void Describe(string detail)
        {
            // Unlike SetStatus, null here blanks the detail line instead of restoring its initial
            // text.
            _detail.text = detail ?? string.Empty;
        }
    }
}
