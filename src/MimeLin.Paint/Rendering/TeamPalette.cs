using System;
using MimeLin.Paint.Ownership;
using UnityEngine;

namespace MimeLin.Paint.Rendering
{
    /// <summary>
    /// The two team colours the surface is painted with, plus the colour of
    /// unpainted ground. Listeners are told when a team colour changes.
    /// </summary>
    [Serializable]
    public sealed class TeamPalette
    {
        // Unpainted ground: a dark grey with zero alpha.
        public static readonly Color Unpainted = new Color(0.16f, 0.16f, 0.17f, 0f);

        // Default team hues, cyan and magenta, until a lobby assigns colours.
        [SerializeField] private Color _teamA = new Color(0.10f, 0.75f, 0.95f, 1f);
        [SerializeField] private Color _teamB = new Color(0.95f, 0.20f, 0.65f, 1f);

        public event Action<PaintOwner> ColorChanged;

        public Color TeamA => _teamA;
        public Color TeamB => _teamB;
        public Color Blank => Unpainted;

        public Color ColorOf(PaintOwner owner)
        {
            switch (owner)
            {
                case PaintOwner.TeamA: return _teamA;
                case PaintOwner.TeamB: return _teamB;
                default: return Unpainted;
            }
        }

        public void SetColor(PaintOwner owner, Color color)
        {
            // Team colours are always stored opaque. Because alpha is forced before the
            // comparison, a colour that differs only in alpha counts as unchanged and raises no
            // event.
            color.a = 1f;
            switch (owner)
            {
                case PaintOwner.TeamA:
                    if (_teamA == color) { return; }
                    _teamA = color;
                    break;
                case PaintOwner.TeamB:
                    if (_teamB == color) { return; }
                    _teamB = color;
                    break;
                // Other owners, including None, have no settable colour and never raise
                // ColorChanged.
                default: return;
            }

            ColorChanged?.Invoke(owner);
        }

        /// <summary>
        /// True when the two team colours are closer in RGB than
        /// MinimumDistinctDistance. Flagged rather than clamped.
        /// </summary>
        public bool TeamColorsAreIndistinguishable =>
            Distance(_teamA, _teamB) < MinimumDistinctDistance;

        public const float MinimumDistinctDistance = 0.25f;

        /// <summary>
        /// Straight-line RGB distance with alpha ignored, from 0 to about 1.73. The default colours
        /// give sqrt(0.85² + 0.55² + 0.30²) ≈ 1.06, well above the threshold.
        /// </summary>
        public static float Distance(Color a, Color b)
        {
            float dr = a.r - b.r;
            float dg = a.g - b.g;
            float db = a.b - b.b;
            return Mathf.Sqrt(dr * dr + dg * dg + db * db);
        }
    }
}
