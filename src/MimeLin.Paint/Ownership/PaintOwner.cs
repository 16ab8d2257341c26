using Clipper2Lib;
using UnityEngine;

namespace MimeLin.Paint.Ownership
{
    /// <summary>
    /// Identifies which team currently owns a piece of paint.
    /// </summary>
    public enum PaintOwner
    {
        /// <summary>
        /// Zero makes default(PaintOwner) mean unowned.
        /// </summary>
        None = 0,
        TeamA = 1,
        TeamB = 2
    }
}
