using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// The world-&gt;pixel law for minimap surfaces: the ribbon's sampled bounds, padded and
    /// grown to a square about their centre (aspect preserved), map onto [0,pixelSize].
    /// Pure math: no asset reads.
    /// </summary>
    public readonly struct MinimapProjection
    {
        /// <summary>The share of the side kept clear around the extremes so nothing sits on the frame edge.</summary>
        public const float DefaultPaddingShare = 0.06f;

        /// <summary>Ground-space minimum corner (metres) of the square the pixels cover.</summary>
        public readonly Vector2 WorldMinimum;

        /// <summary>Uniform metres-per-pixel across both axes.</summary>
        public readonly float MetresPerPixel;

        /// <summary>Side length of the square pixel target.</summary>
        public readonly int PixelSize;

        private MinimapProjection(Vector2 worldMinimum, float metresPerPixel, int pixelSize)
        {
            WorldMinimum = worldMinimum;
            // A non-positive scale becomes 1 m/px, so ToPixels never divides by zero.
            MetresPerPixel = metresPerPixel > 0f ? metresPerPixel : 1f;
            PixelSize = Mathf.Max(1, pixelSize);
        }

        /// <summary>
        /// Project whatever the ribbon says. The inscribed rect is the padded bounds grown to a
        /// square about its centre, so a long thin course doesn't stretch and every minimap of the
        /// same ribbon agrees.
        /// </summary>
        public static MinimapProjection For(TrackRibbon ribbon, int pixelSize, float paddingShare = DefaultPaddingShare)
        {
            int resolved = Mathf.Max(1, pixelSize);
            // With no samples the projection is anchored at the origin at 1 m/px.
            if (ribbon == null || ribbon.SampleCount == 0)
            {
                return new MinimapProjection(Vector2.zero, 1f, resolved);
            }

            Bounds(ribbon, out Vector2 lo, out Vector2 hi);
            Vector2 span = hi - lo;
            float side = Mathf.Max(span.x, span.y);
            // If all sampled points coincide, no scale can be derived, so it keeps 1 m/px anchored
            // at that point.
            if (side <= 0f)
            {
                return new MinimapProjection(lo, 1f, resolved);
            }

            // Padding is clamped to 0.4, so at least 20% of the side stays usable. At 256 px and
            // 0.06, the longer span fills 225.28 px, and a 450 m span gives about 2.0 m/px.
            float padded = resolved * (1f - (2f * Mathf.Clamp(paddingShare, 0f, 0.4f)));
            float metresPerPixel = side / Mathf.Max(1f, padded);
            Vector2 centre = (lo + hi) * 0.5f;
            // Half the full pixel square in metres. Subtracting it from the centre centres the
            // course, and the shorter axis gets equal margins on both sides.
            Vector2 worldSide = new Vector2(resolved, resolved) * (0.5f * metresPerPixel);
            return new MinimapProjection(centre - worldSide, metresPerPixel, resolved);
        }

        /// <summary>The ribbon's own footprint: sampled centreline points, carried out to both verges at its width.</summary>
        public static void Bounds(TrackRibbon ribbon, out Vector2 minimum, out Vector2 maximum)
        {
            // Start at the extremes so the first Include replaces both corners.
            minimum = new Vector2(float.MaxValue, float.MaxValue);
            maximum = new Vector2(float.MinValue, float.MinValue);
            if (ribbon == null || ribbon.SampleCount == 0)
            {
                minimum = Vector2.zero;
                maximum = Vector2.zero;
                return;
            }

            // Step at the ribbon's own sample spacing, never finer than half a metre.
            float step = Mathf.Max(0.5f, ribbon.SampleSpacingMeters);
            for (float s = 0f; s <= ribbon.LengthMeters; s += step)
            {
                // Both verges are included, so the box covers the road's full width and not only
                // the centreline.
                Include(ribbon.PointAt(s, -ribbon.HalfWidthMeters), ref minimum, ref maximum);
                Include(ribbon.PointAt(s, ribbon.HalfWidthMeters), ref minimum, ref maximum);
            }
        }

        private static void Include(Vector2 point, ref Vector2 minimum, ref Vector2 maximum)
        {
            minimum = Vector2.Min(minimum, point);
            maximum = Vector2.Max(maximum, point);
        }

        /// <summary>Pixel position of a ground point. Fractional.</summary>
        public Vector2 ToPixels(Vector2 world) => (world - WorldMinimum) / MetresPerPixel;

        /// <summary>Pixel position normalised to [0,1].</summary>
        public Vector2 ToNormalised(Vector2 world) => ToPixels(world) / PixelSize;

        /// <summary>
        /// The ground plane is x/z; height (y) is dropped.
        /// </summary>
        public Vector2 ToNormalised(Vector3 world) => ToNormalised(new Vector2(world.x, world.z));
    }
}
