/*
 * Contract for a view of painted arena cells. It is configured as a grid or along a track ribbon,
 * receives square blocks of per-cell owner bytes tagged with a server tick, and holds local
 * predictions that can be expired by tick.
 */
using MimeLin.Core.Tracks;
using UnityEngine;

namespace MimeLin.Core
{
    public interface IArenaPaintView
    {
        void ConfigureGrid(int columns, int rows, float cellSizeMeters, Vector2 centreMeters, float scoringExtentMeters);
        void ConfigureRibbon(TrackRibbon ribbon, int columns, int rows, float cellSizeMeters, float halfBandMeters);
        void ApplyBlock(int firstColumn, int firstRow, int size, byte[] owners, uint serverTick);
        void Flush();
        void PredictCell(int column, int row, byte owner, uint predictedTick);
        void ExpirePredictionsBefore(uint tick);
        void Clear();
    }
}
