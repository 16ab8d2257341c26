/*
 * Holds one finding about an authored track as an immutable value: a severity, a subject, a
 * message and a location in track metres that defaults to (0,0).
 */
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// One finding about an authored track.
    /// </summary>
    public readonly struct TrackIssue
    {
        public readonly TrackIssueSeverity Severity;
        public readonly string Subject;
        public readonly string Message;
        public readonly Vector2 WhereMetres;

        public TrackIssue(TrackIssueSeverity severity, string subject, string message, Vector2 whereMetres = default)
        {
            Severity = severity;
            Subject = subject;
            Message = message;
            WhereMetres = whereMetres;
        }

        public override string ToString()
        {
            // Errors print as "ERRO" and every other severity as "aviso", followed by the
            // bracketed subject and the message.
            return (Severity == TrackIssueSeverity.Error ? "ERRO" : "aviso") + " [" + Subject + "] " + Message;
        }
    }
}
