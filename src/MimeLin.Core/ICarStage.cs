/*
 * Contract for a car showcase exposing a texture, show and hide by car id, and a rotatable view
 * yaw.
 */
using UnityEngine;

namespace MimeLin.Core
{
    public interface ICarStage
    {
        Texture Texture { get; }
        void Show(string carId, in CarStageSetup setup);
        void Hide();
        void RotateView(float deltaDegrees);
        float ViewYawDegrees { get; }
        int CarsOnStage { get; }
    }
}
