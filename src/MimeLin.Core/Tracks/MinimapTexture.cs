using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// The minimap face of a track: the ribbon painted onto a plain base into one square of
    /// <see cref="MinimapProjection.PixelSize"/>, using the same <see cref="MinimapProjection"/>
    /// that places the player marker.
    /// </summary>
    public static class MinimapTexture
    {
        /// <summary>The coarsest step along the ribbon, metres.</summary>
        public const float SampleStepMetres = 0.5f;

        public static readonly Color32 Base = new Color32(0x3c, 0x3e, 0x44, 0x8c);
        public static readonly Color32 Track = new Color32(0xf5, 0xf6, 0xfa, 0xeb);

        /// <summary>
        /// Paint the ribbon into a texture already sized to <paramref name="map"/>.PixelSize,
        /// sampling across the full width of the road at every step along it.
        /// </summary>
        public static Color32[] Paint(TrackRibbon ribbon, in MinimapProjection map)
        {
            int size = map.PixelSize;
            // Row-major: texel (x, y) is at y * size + x.
            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Base;
            }
            if (ribbon == null || ribbon.SampleCount == 0)
            {
                return pixels;
            }

            // Step no coarser than the ribbon's own sampling so a tight hairpin's inner verge can't
            // fall between two far samples and leave a gap; sub-texel steps only re-plot a texel.
            float step = Mathf.Max(0.05f, Mathf.Min(0.5f, ribbon.SampleSpacingMeters * 0.5f));
            // One sample per texel of road width plus one, at least 2, so both verges are drawn
            // and across - 1 is never zero. A 12 m road at 2 m/px gives 7 samples.
            int across = Mathf.Max(2, Mathf.CeilToInt(ribbon.WidthMeters / map.MetresPerPixel) + 1);
            for (float s = 0f; s <= ribbon.LengthMeters; s += step)
            {
                for (int n = 0; n < across; n++)
                {
                    float lateral = Mathf.Lerp(-ribbon.HalfWidthMeters, ribbon.HalfWidthMeters, (float)n / (across - 1));
                    Plot(pixels, size, map.ToPixels(ribbon.PointAt(s, lateral)));
                }
            }
            return pixels;
        }

        /// <summary>Plot one point, discarding it if it lands off the texture.</summary>
        private static void Plot(Color32[] pixels, int size, Vector2 at)
        {
            int x = Mathf.FloorToInt(at.x);
            int y = Mathf.FloorToInt(at.y);
            // Points off the texture are dropped and not clamped, so they never smear along the
            // edge.
            if (x < 0 || y < 0 || x >= size || y >= size)
            {
                return;
            }
            pixels[y * size + x] = Track;
        }

        /// <summary>Read one texel; anything off the texture reads as <see cref="Base"/>.</summary>
        public static Color32 At(Color32[] pixels, int size, int x, int y)
        {
            return x >= 0 && y >= 0 && x < size && y < size ? pixels[y * size + x] : Base;
        }
    }
}
