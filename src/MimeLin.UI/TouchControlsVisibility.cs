namespace MimeLin.UI
{
    /// <summary>
    /// The player's choice for the on-screen driving controls.
    /// </summary>
    public enum TouchControlsVisibility
    {
        /// <summary>Shown whenever the current platform takes touch input.</summary>
        Automatic,

        /// <summary>Shown even on a platform that would otherwise hide them.</summary>
        AlwaysVisible,

        /// <summary>Never shown, on any platform.</summary>
        AlwaysHidden,
    }
}
