/*
 * Converts integer path coordinates into pixel coordinates with a single uniform scale and an
 * origin at MinimumX, MinimumY. The renderer uses it to place path vertices and tile bounds. It
 * offers two ways to turn bounds into pixel rectangles: a padded cover and an exact rounded tile
 * rectangle.
 */
using Clipper2Lib;
using UnityEngine;

namespace MimeLin.Paint.Rendering
{
    public readonly struct PaintTextureSpace
    {
        public readonly int Width;
        public readonly int Height;
        public readonly long MinimumX;
        public readonly long MinimumY;
        public readonly double PixelsPerUnit;

        public PaintTextureSpace(int width, int height, long minimumX, long minimumY, long sizeUnits)
        {
            Width = width;
            Height = height;
            MinimumX = minimumX;
            MinimumY = minimumY;
            // The scale is taken from the width only and applies to both axes. A non-positive size
            // gives a scale of zero, which maps every point to pixel 0. Example: width 1024 and
            // size 2048 give 0.5.
            PixelsPerUnit = sizeUnits <= 0L ? 0d : width / (double)sizeUnits;
        }

        public float ToPixelX(long unitsX)
        {
            return (float)((unitsX - MinimumX) * PixelsPerUnit);
        }

        public float ToPixelY(long unitsY)
        {
            return (float)((unitsY - MinimumY) * PixelsPerUnit);
        }

        public Vector2 ToPixel(Point64 point)
        {
            return new Vector2(ToPixelX(point.X), ToPixelY(point.Y));
        }

        /// <summary>
        /// Floor, ceil and one extra pixel on each side cover every pixel the bounds touch. Top is
        /// treated as the smaller y.
        /// </summary>
        public RectInt ToPixelRect(Rect64 bounds)
        {
            var minX = Mathf.Clamp(Mathf.FloorToInt(ToPixelX(bounds.left)) - 1, 0, Width);
            var maxX = Mathf.Clamp(Mathf.CeilToInt(ToPixelX(bounds.right)) + 1, 0, Width);
            var minY = Mathf.Clamp(Mathf.FloorToInt(ToPixelY(bounds.top)) - 1, 0, Height);
            var maxY = Mathf.Clamp(Mathf.CeilToInt(ToPixelY(bounds.bottom)) + 1, 0, Height);
            // Max(0) turns reversed or fully clamped bounds into an empty rectangle instead of a
            // negative size.
            return new RectInt(minX, minY, Mathf.Max(0, maxX - minX), Mathf.Max(0, maxY - minY));
        }

        /// <summary>
        /// Rounds each edge with no padding, so two rectangles that share an edge coordinate meet
        /// at the same pixel line and neither overlap nor leave a gap. For example, at 0.1024
        /// pixels per unit, an edge 2500 units from the minimum lands on pixel 256.
        /// </summary>
        public RectInt ToTileRect(Rect64 bounds)
        {
            var minX = Mathf.Clamp(Mathf.RoundToInt(ToPixelX(bounds.left)), 0, Width);
            var maxX = Mathf.Clamp(Mathf.RoundToInt(ToPixelX(bounds.right)), 0, Width);
            var minY = Mathf.Clamp(Mathf.RoundToInt(ToPixelY(bounds.top)), 0, Height);
            var maxY = Mathf.Clamp(Mathf.RoundToInt(ToPixelY(bounds.bottom)), 0, Height);
            return new RectInt(minX, minY, Mathf.Max(0, maxX - minX), Mathf.Max(0, maxY - minY));
        }
    }
}
