using System.Collections.Generic;
using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Simulation.Paint
{
    /// <summary>
    /// Quem ocupa cada célula do mapa de tinta: ninguém, azul ou vermelho.
    /// </summary>
    public enum CellOwner : byte
    {
        /// <summary>
        /// None is zero, so a freshly allocated owner array starts with every cell unowned.
        /// </summary>
        None = 0,
        Blue = 1,
        /// <summary>
        /// The byte base keeps each cell's owner at one byte.
        /// </summary>
        Red = 2,
    }

    /// <summary>
    /// O chão onde o piloto pinta, dividido numa grade de células.
    /// </summary>
    public interface IPaintSpace
    {
        /// <summary>
        /// Column arguments of the members below range over 0 to Columns - 1.
        /// </summary>
        int Columns { get; }

        /// <summary>
        /// Row arguments of the members below range over 0 to Rows - 1.
        /// </summary>
        int Rows { get; }

        /// <summary>Onde a célula <paramref name="column"/>/<paramref name="row"/> está no mundo.</summary>
        Vector2 CentreOfCell(int column, int row);

        /// <summary>A área da célula, em m².</summary>
        float AreaOfCell(int column, int row);

        /// <summary>Se a célula pode ser pintada.</summary>
        bool IsPaintable(int column, int row);

        /// <summary>O lado da célula, em metros.</summary>
        float CellSizeMeters { get; }

        /// <summary>
        /// A região do chão que pode receber tinta.
        /// </summary>
        IPaintableRegion PaintableRegion { get; }

        /// <summary>
        /// Junta em <paramref name="cells"/> as células varridas por um retângulo de
        /// <paramref name="length"/> por <paramref name="width"/> entre duas poses do carro.
        /// </summary>
        void CollectSweep(Vector2 fromCentre, float fromHeadingRadians, Vector2 toCentre, float toHeadingRadians,
            float length, float width, List<int> cells);
    }
}
