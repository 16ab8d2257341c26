using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// Grade quadrada centrada na pista, cobrindo o contorno com margem.
    /// </summary>
    public readonly struct TrackGrid
    {
        public readonly Vector2 CentreMetres;

        /// <summary>Lado em metros. Vindo de <see cref="Covering"/>, é <c>CellsPerSide * metresPerTexel</c>.</summary>
        public readonly float SideMetres;

        /// <summary>Potência de dois quando vem de <see cref="Covering"/>.</summary>
        public readonly int CellsPerSide;

        public TrackGrid(Vector2 centreMetres, float sideMetres, int cellsPerSide)
        {
            CentreMetres = centreMetres;
            SideMetres = sideMetres;
            CellsPerSide = cellsPerSide;
        }

        public float CellSizeMetres => SideMetres / CellsPerSide;
        public float HalfExtentMetres => SideMetres * 0.5f;

        /// <summary>Coluna que contém o X mundial. Pode cair para fora (&lt;0 ou &gt;= cells): o chamador grampeia.</summary>
        public int ColumnOf(float worldX) => Mathf.FloorToInt((worldX - CentreMetres.x + HalfExtentMetres) / CellSizeMetres);

        /// <summary>
        /// World Z maps to the Y component of CentreMetres.
        /// </summary>
        public int RowOf(float worldZ) => Mathf.FloorToInt((worldZ - CentreMetres.y + HalfExtentMetres) / CellSizeMetres);

        /// <summary>Centro da célula <c>(coluna, linha)</c>, em metros mundiais.</summary>
        public Vector2 CellCentre(int column, int row)
            => new Vector2(
                (column + 0.5f) * CellSizeMetres - HalfExtentMetres + CentreMetres.x,
                (row + 0.5f) * CellSizeMetres - HalfExtentMetres + CentreMetres.y);

        /// <summary>
        /// Index does no bounds check, so test with this first.
        /// </summary>
        public bool Holds(int column, int row) => column >= 0 && column < CellsPerSide && row >= 0 && row < CellsPerSide;

        /// <summary>Índice linha-maior.</summary>
        public int Index(int column, int row) => row * CellsPerSide + column;

        /// <summary>
        /// Cobre a pista com margem. <paramref name="maximumCellsPerSide"/> trunca a contagem de células em vez
        /// de aumentar a célula: o tamanho da célula fica sempre em <paramref name="metresPerTexel"/>.
        /// </summary>
        public static TrackGrid Covering(TrackBounds bounds, float metresPerTexel, float marginMetres, int maximumCellsPerSide)
        {
            TrackBounds padded = bounds.Expanded(marginMetres);

            // The side is never smaller than one texel, even for an empty or point-sized bound.
            float sideNeeded = Mathf.Max(metresPerTexel, padded.SquareSideMetres);
            // Example: a 300 m padded square at 0.5 m/texel needs 600 cells. That rounds up to
            // 1024, giving a 512 m side. The result is never below 64 cells.
            int cells = Mathf.NextPowerOfTwo(Mathf.Max(64, Mathf.CeilToInt(sideNeeded / metresPerTexel)));

            // The cap is rounded the same way, so a maximum of 1000 becomes 1024.
            int cap = Mathf.NextPowerOfTwo(Mathf.Max(64, maximumCellsPerSide));
            // When capped, the grid becomes smaller than the padded bounds. At 0.1 m/texel, 300 m
            // needs 4096 cells; a 2048 cap leaves a 204.8 m side, and the outer track falls
            // outside the grid.
            cells = Mathf.Min(cells, cap);

            // Os dois são potência de dois, então o resultado também é.
            return new TrackGrid(padded.Centre, cells * metresPerTexel, cells);
        }
    }
}
