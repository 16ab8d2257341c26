/*
 * Builds, at Start, a team-colour card from the director's team palette: one row per team with a
 * label, a colour swatch and three sliders for red, green and blue. Each slider writes its channel
 * back into the palette through SetChannel, and RefreshSwatches then repaints both swatches from
 * the palette and shows a warning when the palette reports the two colours as indistinguishable.
 * The director must be set, by Configure or as a serialised field, before Start runs, because
 * Build is only called from Start.
 */
using MimeLin.Paint.Ownership;
using MimeLin.Paint.Rendering;
using MimeLin.Prototype;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// The in-game team-colour picker.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ColorPickerPanel : MonoBehaviour
    {
        [SerializeField] PrototypeDirector _director;

        Image _teamASwatch;
        Image _teamBSwatch;
        Text _warning;

        public void Configure(PrototypeDirector director)
        {
            _director = director;
        }

        void Start() => Build();

        void Build()
        {
            // Without a director or team controller there is no palette to read, so the card is
            // left unbuilt.
            if (_director == null || _director.TeamController == null) return;

            // Removes any existing children so the widgets below are created onto an empty
            // transform.
            UiFactory.ClearChildren(transform);
            var palette = _director.TeamController.Palette;

            UiFactory.CreatePanel(transform, "Background", 0f, 0f, 250f, 190f);
            UiFactory.CreateText(transform, "Title", "TEAM COLOURS", 10f, 8f, 230f, 20f,
                fontSize: 15);

            // Each row spans from y to y + 50 (legend at y + 36, 14 high), so rows at 30 and 108
            // leave a gap, and Team B ends at 158, above the warning at 168.
            _teamASwatch = BuildTeamRow(palette, PaintOwner.TeamA, "Team A", 30f);
            _teamBSwatch = BuildTeamRow(palette, PaintOwner.TeamB, "Team B", 108f);

            _warning = UiFactory.CreateText(transform, "Warning", string.Empty, 10f, 168f,
                230f, 18f, fontSize: 12);
            _warning.color = UiFactory.WarningText;

            RefreshSwatches();
        }

        Image BuildTeamRow(TeamPalette palette, PaintOwner owner, string label, float y)
        {
            Color color = palette.ColorOf(owner);
            UiFactory.CreateText(transform, $"{owner}_Label", label, 10f, y, 70f, 18f,
                fontSize: 13);
            Image swatch = UiFactory.CreateSwatch(transform, $"{owner}_Swatch",
                78f, y, 26f, 18f, color);

            // Each slider starts at the team's current channel value; the lambda captures this
            // row's owner, so one row's sliders never touch the other team's colour.
            UiFactory.CreateSlider(transform, $"{owner}_R", 10f, y + 20f, 74f, 14f, color.r,
                v => SetChannel(owner, 0, v));
            UiFactory.CreateSlider(transform, $"{owner}_G", 88f, y + 20f, 74f, 14f, color.g,
                v => SetChannel(owner, 1, v));
            UiFactory.CreateSlider(transform, $"{owner}_B", 166f, y + 20f, 74f, 14f, color.b,
                v => SetChannel(owner, 2, v));

            UiFactory.CreateText(transform, $"{owner}_Legend", "R           G           B",
                10f, y + 36f, 230f, 14f, fontSize: 11);
            return swatch;
        }

        void SetChannel(PaintOwner owner, int channel, float value)
        {
            var palette = _director.TeamController.Palette;
            Color color = palette.ColorOf(owner);
            // Channel 0 is red, 1 is green, and any other value falls through to blue.
            switch (channel)
            {
                case 0: color.r = value; break;
                case 1: color.g = value; break;
                default: color.b = value; break;
            }
            // The colour was re-read from the palette just above, so the two untouched channels
            // keep their current values rather than the ones the row was built with.
            palette.SetColor(owner, color);
            RefreshSwatches();
        }

        void RefreshSwatches()
        {
            if (_director == null || _director.TeamController == null) return;

            var palette = _director.TeamController.Palette;
            if (_teamASwatch != null) _teamASwatch.color = palette.ColorOf(PaintOwner.TeamA);
            if (_teamBSwatch != null) _teamBSwatch.color = palette.ColorOf(PaintOwner.TeamB);

            if (_warning != null)
            {
                _warning.text = palette.TeamColorsAreIndistinguishable
                    ? "Warning: team colours are hard to tell apart."
                    : string.Empty;
            }
        }
    }
}
