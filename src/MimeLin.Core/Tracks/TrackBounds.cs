using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// An axis-aligned box in course metres (x, z); z is a point's y in the plan.
    /// Immutable: every change returns a new box.
    /// </summary>
    public readonly struct TrackBounds
    {
        /// <summary>
        /// HasValue is false only for the default value (Empty); width, depth and centre then read
        /// as zero.
        /// </summary>
        public readonly bool HasValue;
        public readonly float MinX;
        public readonly float MaxX;
        public readonly float MinZ;
        public readonly float MaxZ;

        private TrackBounds(float minX, float maxX, float minZ, float maxZ)
        {
            HasValue = true;
            MinX = minX;
            MaxX = maxX;
            MinZ = minZ;
            MaxZ = maxZ;
        }

        public static TrackBounds Empty => default;

        public float WidthMetres => HasValue ? MaxX - MinX : 0f;
        public float DepthMetres => HasValue ? MaxZ - MinZ : 0f;
        public float SquareSideMetres => Mathf.Max(WidthMetres, DepthMetres);
        public Vector2 Centre => HasValue ? new Vector2((MinX + MaxX) * 0.5f, (MinZ + MaxZ) * 0.5f) : Vector2.zero;

        public TrackBounds Encapsulate(Vector2 point)
        {
            if (!HasValue)
            {
                // The first point gives a box of zero size at that point.
                return new TrackBounds(point.x, point.x, point.y, point.y);
            }

            return new TrackBounds(
                Mathf.Min(MinX, point.x), Mathf.Max(MaxX, point.x),
                Mathf.Min(MinZ, point.y), Mathf.Max(MaxZ, point.y));
        }

        /// <summary>Grown by <paramref name="metres"/> on every side.</summary>
        public TrackBounds Expanded(float metres)
        {
            // An empty box stays empty, and a negative amount shrinks the box.
            return HasValue ? new TrackBounds(MinX - metres, MaxX + metres, MinZ - metres, MaxZ + metres) : this;
        }
    }
}
