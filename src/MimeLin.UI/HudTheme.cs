using UnityEngine;

namespace MimeLin.UI
{
    /// <summary>
    /// The colours the HUD and the developer panels share.
    /// </summary>
    public static class HudTheme
    {
        /// <summary>A panel's background: dark, see-through.</summary>
        public static readonly Color Surface = new Color(0.08f, 0.09f, 0.11f, 0.78f);

        /// <summary>A panel that must stay readable over a busy scene.</summary>
        public static readonly Color SurfaceStrong = new Color(0.08f, 0.09f, 0.11f, 0.94f);

        /// <summary>
        /// The three text colours: primary for values, secondary for captions and neutral team,
        /// warning for alerts.
        /// </summary>
        public static readonly Color TextPrimary = new Color(0.95f, 0.96f, 0.98f, 1f);
        public static readonly Color TextSecondary = new Color(0.66f, 0.70f, 0.76f, 1f);
        public static readonly Color TextWarning = new Color(1f, 0.78f, 0.30f, 1f);

        /// <summary>The menu's buttons: plain, the one action a page leads with, and the quiet ones.</summary>
        public static readonly Color MenuControl = new Color(0.20f, 0.23f, 0.29f, 0.95f);
        public static readonly Color MenuControlPrimary = new Color(0.16f, 0.46f, 0.78f, 0.95f);
        public static readonly Color MenuControlQuiet = new Color(0.14f, 0.15f, 0.19f, 0.90f);

        /// <summary>Laid over the menu's key art so the pages stay readable.</summary>
        public static readonly Color MenuScrim = new Color(0.02f, 0.02f, 0.03f, 0.55f);

        /// <summary>
        /// These are reachable only through TeamColour.
        /// </summary>
        private static readonly Color Blue = new Color(0.22f, 0.52f, 0.96f, 1f);
        private static readonly Color Red = new Color(0.92f, 0.26f, 0.24f, 1f);

        /// <summary>True when the built-in UI font loads, so a label has something to draw with.</summary>
        public static bool CanDrawText
        {
            // This loads the resource on every call; it is false when the built-in font is absent.
            get { return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") != null; }
        }

        /// <summary>The built-in UI font the labels draw with.</summary>
        public static Font Font
        {
            // This can be null; labels built without a font draw nothing, so check CanDrawText
            // first.
            get { return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
        }

        /// <summary>The team's name as the menu shows it: Azul, Vermelho, or a dash for no team.</summary>
        public static string TeamName(int team)
        {
            switch (team)
            {
                // Only teams 1 and 2 have names; 0, negatives and higher numbers all show the
                // dash.
                case 1: return "Azul";
                case 2: return "Vermelho";
                default: return "—";
            }
        }

        /// <summary>Team 1 is blue, team 2 red; anything else is a neutral grey.</summary>
        public static Color TeamColour(int team)
        {
            switch (team)
            {
                case 1: return Blue;
                case 2: return Red;
                // The neutral team reuses the secondary text colour, so unteamed entries match
                // captions.
                default: return TextSecondary;
            }
        }
    }
}
