using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// Texture layout for a ribbon: each <see cref="TrackRibbon"/> row is one strip row; more rows
    /// than <see cref="MaximumSideTexels"/> wrap into strips placed side by side.
    /// </summary>
    public readonly struct RibbonTextureLayout
    {
        public const int MaximumSideTexels = 4096;

        public RibbonTextureLayout(int columns, int rows)
        {
            Columns = Mathf.Max(1, columns);
            Rows = Mathf.Max(1, rows);
            // Example: 10000 rows gives 3 strips of 3334 rows. The texture is then 3 × Columns
            // wide and 3334 high.
            Strips = Mathf.Max(1, Mathf.CeilToInt((float)Rows / MaximumSideTexels));
            StripRows = Mathf.CeilToInt((float)Rows / Strips);
            Width = Columns * Strips;
            Height = StripRows;
        }

        public int Columns { get; }
        public int Rows { get; }
        public int Strips { get; }
        public int StripRows { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// StripRows × Strips is at least Rows, so the last strip may be shorter. The clamp keeps
        /// out-of-range rows in the first or last strip.
        /// </summary>
        public int StripOf(int row) => Mathf.Clamp(row / StripRows, 0, Strips - 1);

        public int TexelX(int column, int row) => StripOf(row) * Columns + column;

        public int TexelY(int row) => row - (StripOf(row) * StripRows);

        public int TexelIndex(int column, int row) => (TexelY(row) * Width) + TexelX(column, row);

        /// <summary>UV mapping for a fractional ribbon row, clamped strip, across in [0,1] within a tile.</summary>
        public Vector2 Uv(float row, int strip, float across)
        {
            int s = Mathf.Clamp(strip, 0, Strips - 1);
            // U is offset by the strip's block of columns, and V is measured from the strip's
            // first row.
            return new Vector2((s * Columns + across * Columns) / Width, (row - (s * StripRows)) / StripRows);
        }
    }
}
