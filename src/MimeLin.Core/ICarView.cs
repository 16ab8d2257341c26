/*
 * Contract a rendered car implements so simulation state can drive it: body pose, four wheel
 * angles ordered front-left, front-right, rear-left, rear-right, steer angle, engine-sound inputs,
 * tyre smoke and visibility.
 */
using UnityEngine;

namespace MimeLin.Core
{
    public interface ICarView
    {
        void SetPose(Vector3 bodyOrigin, Quaternion rotation);
        Vector3 CentreOfMassOffset { get; }
        void SetWheelAngles(float frontLeft, float frontRight, float rearLeft, float rearRight);
        void SetSteerAngle(float degrees);
        void SetEngineSound(float rpm, float load, float frontSlipWatts, float rearSlipWatts, float frontLateralRatio, float rearLateralRatio);
        void SetTyreSmoke(float frontLeft, float frontRight, float rearLeft, float rearRight);
        void SetVisible(bool visible);
    }
}
