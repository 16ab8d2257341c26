using UnityEngine;

namespace MimeLin.Paint.Ownership
{
    /// <summary>
    /// Outcome of a single paint application: the area metrics and the net change applied
    /// to Team A and Team B scoring area. The areas use the same units as the underlying
    /// ownership service (square metres).
    /// </summary>
    public readonly struct PaintApplicationResult
    {
        /// <summary>
        /// Owner None and all zeros, so PaintedArea is false.
        /// </summary>
        public static readonly PaintApplicationResult Empty = new PaintApplicationResult(PaintOwner.None, 0d, 0d, 0d, 0d, 0d, 0d);

        public PaintOwner Owner { get; }

        /// <summary>Raw swept area attempted for this application, before validation.</summary>
        public double AttemptedArea { get; }

        /// <summary>Portion of <see cref="AttemptedArea"/> that actually landed inside the arena.</summary>
        public double ValidArea { get; }

        /// <summary>Area free of any prior paint that the application filled.</summary>
        public double NewPaintArea { get; }

        /// <summary>Area previously owned by the opponent that was repainted.</summary>
        public double OverwriteArea { get; }

        /// <summary>Net change applied to Team A scoring area.</summary>
        public double TeamADelta { get; }

        /// <summary>Net change applied to Team B scoring area.</summary>
        public double TeamBDelta { get; }

        /// <summary>
        /// overwriteArea comes before newPaintArea here, which is the reverse of the property
        /// order. Swapping them at a call site compiles silently.
        /// </summary>
        public PaintApplicationResult(PaintOwner owner, double attemptedArea, double validArea, double overwriteArea,
                                      double newPaintArea, double teamADelta, double teamBDelta)
        {
            Owner = owner;
            AttemptedArea = attemptedArea;
            ValidArea = validArea;
            OverwriteArea = overwriteArea;
            NewPaintArea = newPaintArea;
            TeamADelta = teamADelta;
            TeamBDelta = teamBDelta;
        }

        /// <summary>True when the application actually painted something.</summary>
        public bool PaintedArea => ValidArea > 0d;
    }
}
