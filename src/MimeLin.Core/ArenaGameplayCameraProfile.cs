namespace MimeLin.Core
{
    using UnityEngine;

    /// <summary>
    /// The arena is gameplay, not a painting, so it is shown through a tilted orthographic camera:
    /// orthographic for a readable plan, tilted for depth.
    ///
    /// `OrthographicSize` is the *vertical* half-extent. Viewing a ground plane at pitch `a`, the ground depth
    /// under that half-extent is `size / sin(a)`.
    /// </summary>
    public readonly struct ArenaGameplayCameraProfile
    {
        /// <summary>
        /// Camera pitch below the horizon, in degrees.
        /// </summary>
        public const float DefaultPitchDegrees = 50f;

        /// <summary>
        /// Upper bound for the orthographic half-height used during gameplay.
        /// </summary>
        public const float GameplayHalfHeightMeters = 15f;

        /// <summary>
        /// Clear space added around the arena's half-extent when framing it.
        /// </summary>
        public const float DefaultMarginMeters = 2.4f;

        /// <summary>
        /// Size floor and ceiling for the orthographic size.
        /// </summary>
        public const float MinimumOrthographicSize = 10f;
        public const float MaximumOrthographicSize = 26f;

        /// <summary>
        /// Camera height above the ground. The height is pitch-coupled: change pitch or height together.
        /// </summary>
        public const float DefaultHeightMeters = 44f;

        public readonly float PitchDegrees;
        public readonly float MarginMeters;
        public readonly float HeightMeters;
        public readonly float SmoothSeconds;

        public readonly float WorldHalfExtentMeters;

        public ArenaGameplayCameraProfile(
            float pitchDegrees,
            float marginMeters,
            float heightMeters,
            float smoothSeconds)
            : this(pitchDegrees, marginMeters, heightMeters, smoothSeconds, ArenaDimensions.BoundaryHalfExtentMeters)
        {
        }

        public ArenaGameplayCameraProfile(
            float pitchDegrees,
            float marginMeters,
            float heightMeters,
            float smoothSeconds,
            float worldHalfExtentMeters)
        {
            PitchDegrees = pitchDegrees;
            MarginMeters = marginMeters;
            HeightMeters = heightMeters;
            SmoothSeconds = smoothSeconds;
            // A non-positive or NaN extent falls back to the arena boundary. A default-initialised
            // struct still holds zero.
            WorldHalfExtentMeters = worldHalfExtentMeters > 0f ? worldHalfExtentMeters : ArenaDimensions.BoundaryHalfExtentMeters;
        }

        public ArenaGameplayCameraProfile WithWorldHalfExtent(float halfExtentMeters) =>
            new ArenaGameplayCameraProfile(PitchDegrees, MarginMeters, HeightMeters, SmoothSeconds, halfExtentMeters);

        public static ArenaGameplayCameraProfile Default =>
            new ArenaGameplayCameraProfile(DefaultPitchDegrees, DefaultMarginMeters, DefaultHeightMeters, 0.18f);

        /// <summary>
        /// The arena's half-extent plus the margin. Depends on the course, not the screen.
        /// </summary>
        public float FramedHalfExtentMeters => WorldHalfExtentMeters + MarginMeters;

        /// <summary>
        /// The orthographic size for the given aspect ratio (width / height): the size that frames the arena,
        /// capped at the gameplay half-height and clamped to the size limits.
        /// </summary>
        public float OrthographicSizeFor(float aspect)
        {
            // The negated test also catches NaN, which falls back to 16:9.
            if (!(aspect > 0f))
            {
                aspect = 16f / 9f;
            }

            float framed = FramedHalfExtentMeters;
            float sine = Mathf.Sin(PitchDegrees * Mathf.Deg2Rad);
            // Takes the larger of the size that fits the framed depth (framed times sin pitch) and
            // the size that fits it across (framed divided by aspect). For example, framed 20 at
            // 50 degrees and 16:9 gives max(15.32, 11.25) = 15.32. That is capped to 15.
            float widthLimited = Mathf.Max(framed * sine, framed / aspect);

            // With these constants the result always lies between 10 and 15, since the cap is
            // applied before the clamp.
            return Mathf.Clamp(Mathf.Min(GameplayHalfHeightMeters, widthLimited), MinimumOrthographicSize, MaximumOrthographicSize);
        }

        /// <summary>
        /// Ground-plane reach of a <see cref="OrthographicSizeFor"/> half-height along the camera's forward
        /// direction: the half-height divided by <c>sin a</c>. Across is the half-height times the aspect.
        ///
        /// These are used to clamp the focus so the arena border stays visible.
        /// </summary>
        public float VisibleGroundHalfDepth(float aspect)
        {
            float sine = Mathf.Sin(PitchDegrees * Mathf.Deg2Rad);
            // A near-horizontal pitch would divide by almost zero, so the arena half-extent is
            // used instead.
            return sine <= 0.001f ? WorldHalfExtentMeters : OrthographicSizeFor(aspect) / sine;
        }

        /// <summary>
        /// For example, a size of 15 at 16:9 reaches about 26.7 m to each side.
        /// </summary>
        public float VisibleGroundHalfWidth(float aspect) =>
            OrthographicSizeFor(aspect) * aspect;

        /// <summary>
        /// Camera placement over a focus point: above it, and pulled back along the view axis so the ray through
        /// the centre still crosses the focus (the rotation is about the X axis, so only Z moves).
        /// </summary>
        public Vector3 PositionFor(Vector3 focus)
        {
            float tangent = Mathf.Tan(PitchDegrees * Mathf.Deg2Rad);
            // At the defaults, 44 / tan 50 degrees is about 36.9 m behind the focus. A near-zero
            // pitch places the camera straight above it.
            float rearOffset = tangent <= 0.001f ? 0f : HeightMeters / tangent;

            return new Vector3(focus.x, HeightMeters, focus.z - rearOffset);
        }

        /// <summary>
        /// Rotates about X only, which is why PositionFor offsets only Z.
        /// </summary>
        public Quaternion Rotation => Quaternion.Euler(PitchDegrees, 0f, 0f);

        /// <summary>
        /// Keeps the visible ground inside the arena by clamping the focus; the result lies on the ground plane.
        /// </summary>
        public Vector3 ClampFocus(Vector3 focus, float aspect)
        {
            float halfExtent = WorldHalfExtentMeters;
            // When the visible ground is wider than the arena, the limit is 0 and the focus is
            // pinned to the centre on that axis.
            float maximumX = Mathf.Max(0f, halfExtent - VisibleGroundHalfWidth(aspect));
            float maximumZ = Mathf.Max(0f, halfExtent - VisibleGroundHalfDepth(aspect));

            return new Vector3(
                Mathf.Clamp(focus.x, -maximumX, maximumX),
                0f,
                Mathf.Clamp(focus.z, -maximumZ, maximumZ));
        }

        /// <summary>
        /// Far clip distance: twice the camera height plus a fixed allowance for the arena.
        /// </summary>
        public float FarClipPlane =>
            (HeightMeters * 2f) + 409.6f;
    }
}
