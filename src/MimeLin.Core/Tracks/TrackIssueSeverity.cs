/*
 * Severity of a track issue: Warning as zero, or Error.
 */
namespace MimeLin.Core.Tracks
{
    public enum TrackIssueSeverity
    {
        Warning = 0,
        Error = 1,
    }
}
