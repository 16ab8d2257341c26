/*
 * Turns a target point, its velocity and body heading into a chase camera's eye position, rotation
 * and field of view for one frame. Resolve takes the travel heading from TravelHeadingDegrees and
 * eases it through a State that the caller keeps and passes back by ref each frame. It then places
 * the eye behind that heading, pulling back and widening the view as planar speed rises toward the
 * reference speed.
 */
namespace MimeLin.Core
{
    using UnityEngine;

    /// <summary>
    /// A camera that follows a car from behind along its direction of travel, pulling back and widening its
    /// field of view with speed.
    /// </summary>
    public readonly struct ChaseCameraProfile
    {
        public const float DefaultDistanceMetres = 6.5f;
        public const float DefaultHeightMetres = 2.3f;
        public const float DefaultAimHeightMetres = 1f;
        public const float DefaultFieldOfViewDegrees = 55f;

        /// <summary>Extra distance behind the car at the reference speed.</summary>
        public const float SpeedPullbackMetres = 2.2f;

        /// <summary>Extra field of view at the reference speed.</summary>
        public const float SpeedFieldOfViewDegrees = 8f;
        public const float SpeedReferenceMetresPerSecond = 42f;
        public const float DefaultHeadingLagSeconds = 0.45f;

        /// <summary>Below this planar speed the body heading is followed instead of the travel heading.</summary>
        public const float MinimumSpeedForHeading = 2.5f;

        public readonly float DistanceMetres;
        public readonly float HeightMetres;
        public readonly float AimHeightMetres;
        public readonly float FieldOfViewDegrees;
        public readonly float HeadingLagSeconds;

        public ChaseCameraProfile(
            float distanceMetres,
            float heightMetres,
            float aimHeightMetres,
            float fieldOfViewDegrees,
            float headingLagSeconds)
        {
            DistanceMetres = distanceMetres > 0f ? distanceMetres : DefaultDistanceMetres;
            HeightMetres = heightMetres;
            AimHeightMetres = aimHeightMetres;
            // A non-positive field of view falls back to the default and the result is clamped to
            // 30–100 degrees, so Drone's 45 passes through unchanged.
            FieldOfViewDegrees = Mathf.Clamp(fieldOfViewDegrees > 0f ? fieldOfViewDegrees : DefaultFieldOfViewDegrees, 30f, 100f);
            // A negative lag becomes zero, and Resolve then snaps straight to the new heading on
            // every call.
            HeadingLagSeconds = Mathf.Max(0f, headingLagSeconds);
        }

        public static ChaseCameraProfile Default =>
            new ChaseCameraProfile(DefaultDistanceMetres, DefaultHeightMetres, DefaultAimHeightMetres, DefaultFieldOfViewDegrees, DefaultHeadingLagSeconds);

        public static ChaseCameraProfile Drone =>
            new ChaseCameraProfile(13f, 9.5f, 0.6f, 45f, 1.1f);

        /// <summary>
        /// Heading of the planar velocity in degrees, or the body heading when the car is nearly still.
        /// </summary>
        public static float TravelHeadingDegrees(Vector3 velocity, float bodyHeadingDegrees)
        {
            Vector3 planar = new Vector3(velocity.x, 0f, velocity.z);
            // Atan2(x, z) measures yaw from +Z toward +X, matching Unity's Y rotation, so a
            // velocity of (1, 0, 0) gives 90 degrees.
            return planar.magnitude < MinimumSpeedForHeading
                ? bodyHeadingDegrees
                : Mathf.Atan2(planar.x, planar.z) * Mathf.Rad2Deg;
        }

        public void Resolve(
            Vector3 target,
            Vector3 velocity,
            float bodyHeadingDegrees,
            ref State state,
            float deltaTime,
            out Vector3 eye,
            out Quaternion rotation,
            out float fieldOfViewDegrees)
        {
            float heading = TravelHeadingDegrees(velocity, bodyHeadingDegrees);
            // An unseeded State snaps to the current heading, so the camera does not swing in from
            // zero on its first frame.
            if (!state.Seeded)
            {
                state.HeadingDegrees = heading;
                state.Seeded = true;
            }
            else if (deltaTime > 0f && HeadingLagSeconds > 0f)
            {
                // Exponential smoothing that does not depend on frame rate: with lag 0.45 s and a
                // 0.45 s step, blend is 1 − e⁻¹ ≈ 0.63. LerpAngle takes the short way round, so
                // going from 350 to 10 passes through 0.
                float blend = 1f - Mathf.Exp(-deltaTime / HeadingLagSeconds);
                state.HeadingDegrees = Mathf.LerpAngle(state.HeadingDegrees, heading, blend);
            }
            else
            {
                state.HeadingDegrees = heading;
            }

            // At 21 m/s the factor is 21/42 = 0.5, which adds 1.1 m of pullback and 4 degrees of
            // view. At 42 m/s or more it stays at 1.
            float speedFactor = Mathf.Clamp01(new Vector3(velocity.x, 0f, velocity.z).magnitude / SpeedReferenceMetresPerSecond);
            Vector3 behind = Quaternion.Euler(0f, state.HeadingDegrees, 0f) * Vector3.back;
            Vector3 aim = target + (Vector3.up * AimHeightMetres);
            // With the defaults and the car at rest, the eye sits 6.5 m behind and 2.3 m above the
            // aim point, which is 3.3 m above the target.
            eye = aim + (behind * (DistanceMetres + (SpeedPullbackMetres * speedFactor))) + (Vector3.up * HeightMetres);

            Vector3 look = aim - eye;
            // LookRotation needs a non-zero direction, so identity is used when the eye lands on
            // the aim point.
            rotation = look.sqrMagnitude < 1e-6f ? Quaternion.identity : Quaternion.LookRotation(look, Vector3.up);
            fieldOfViewDegrees = FieldOfViewDegrees + (SpeedFieldOfViewDegrees * speedFactor);
        }

        /// <summary>
        /// A default State is unseeded, which makes the first Resolve snap to the current heading.
        /// </summary>
        public struct State
        {
            public float HeadingDegrees;
            public bool Seeded;
        }
    }
}
