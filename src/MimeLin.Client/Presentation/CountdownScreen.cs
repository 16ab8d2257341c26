using MimeLin.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// The pre-race countdown. The grid is simulated and drawn during it so the
    /// cars are already lined up, but the inputs are disarmed: the numbers need
    /// to be readable against a frozen world, not against two cars creeping.
    /// </summary>
    public sealed class CountdownScreen : MenuScreen
    {
        private readonly Text _number;
        private readonly Text _caption;

        public CountdownScreen(Transform parent) : base(parent, "CountdownScreen")
        {
            // A faint tint that ignores raycasts, so it never swallows pointer input.
            MenuWidgets.Scrim(Root, "Hold", new Color(0f, 0f, 0f, 0.12f)).raycastTarget = false;

            var body = Column(Root, "Count", proportionalHeight: 0.5f, maxHeight: 420f);
            _number = MenuWidgets.Label(body.transform, "Number", "5", 92, HudTheme.TextPrimary,
                TextAnchor.LowerCenter);
            _number.gameObject.AddComponent<LayoutElement>().preferredHeight = 120f;
            _caption = MenuWidgets.Label(body.transform, "Caption", "Prepare-se", 26, HudTheme.TextSecondary,
                TextAnchor.UpperCenter);
            _caption.gameObject.AddComponent<LayoutElement>().preferredHeight = 40f;
        }

        public void Show(float secondsRemaining)
        {
            // Rounds up: 4.2 s shows "5", 0.3 s shows "1". Only 0 or less, clamped from negatives,
            // reaches "JÁ!".
            int shown = Mathf.Max(0, Mathf.CeilToInt(secondsRemaining));
            _number.text = shown > 0 ? shown.ToString() : "JÁ!";
            // The caption is blanked once "JÁ!" shows.
            _caption.text = shown > 0 ? "Prepare-se" : string.Empty;
        }
    }
}
