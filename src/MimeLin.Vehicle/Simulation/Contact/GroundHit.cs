using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Contact
{
    /// <summary>
    /// The result of the one ground query a wheel makes per fixed step.
    /// </summary>
    public struct GroundHit
    {
        public bool HasContact;
        public Vector3 Point;
        public Vector3 Normal;
        public float Distance;

        /// <summary>
        /// Scales the tyre's grip on this ground.
        /// </summary>
        public float GripMultiplier;

        /// <summary>
        /// Extra rolling resistance from this ground.
        /// </summary>
        public float ExtraRollingResistance;

        public SurfaceKind Surface;

        /// <summary>
        /// False on geometry nobody has classified.
        /// </summary>
        public bool HasSurface;

        /// <summary>
        /// Whether paint should be left on this ground at all. Unclassified ground
        /// is not painted.
        /// </summary>
        public bool IsPaintable => HasSurface && SurfaceProfile.Paintable(Surface);

        /// <summary>
        /// Whether a wheel should be on this ground at all. Unclassified says yes,
        /// preserving behaviour everywhere nobody has tagged.
        /// </summary>
        public bool IsDriveable => !HasSurface || SurfaceProfile.Driveable(Surface);

        /// <summary>
        /// None keeps the normal pointing up and grip at 1, so a wheel out of contact never reads a
        /// zero normal or scales forces by zero. HasSurface stays false, so it counts as driveable
        /// and is not painted.
        /// </summary>
        public static GroundHit None => new GroundHit { HasContact = false, Normal = Vector3.up, GripMultiplier = 1.0f };
    }
}
