namespace MimeLin.UI
{
    /// <summary>Which pane of the shared developer console is showing.</summary>
    public enum DeveloperTab
    {
        /// <summary>The car handling controls.</summary>
        Physics,

        /// <summary>The Efficiency menu's controls.</summary>
        Efficiency,
    }

    /// <summary>Whether the developer console may appear in a given build.</summary>
    public enum DeveloperToolsAvailability
    {
        /// <summary>Shown only on a desktop platform.</summary>
        DesktopOnly,

        /// <summary>Shown wherever the scene is built.</summary>
        Always,

        /// <summary>Never shown, in any build.</summary>
        Never,
    }
}
