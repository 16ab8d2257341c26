namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// How much of the shared session overlay a match scene shows,
    /// declared explicitly per scene rather than left to whatever reserved space the canvas happens to
    /// contain.
    /// </summary>
    public enum OverlayDetail
    {
        /// <summary>No overlay at all: the stability lab, scenario runner and every measurement scene,
        /// where identity or network chrome would read as a verdict on the numbers.</summary>
        Hidden,
        /// <summary>Identity only — a showcase running on borrowed time, and equally a fallback for a
        /// production-intent match that found no service at all.</summary>
        Compact,
        /// <summary>Connection state added, plus connect / room / reconnect while actually online.</summary>
        Expanded
    }
}
