/*
 * Immutable front-end setup: steering lock and front camber in degrees, front track increase in
 * metres. Factory returns all three as zero, a setup with no changes.
 */
namespace MimeLin.Core
{
    public readonly struct CarStageSetup
    {
        public readonly float SteeringLockDegrees;
        public readonly float FrontCamberDegrees;
        public readonly float FrontTrackIncreaseMetres;

        public CarStageSetup(float steeringLockDegrees, float frontCamberDegrees, float frontTrackIncreaseMetres)
        {
            SteeringLockDegrees = steeringLockDegrees;
            FrontCamberDegrees = frontCamberDegrees;
            FrontTrackIncreaseMetres = frontTrackIncreaseMetres;
        }

        public static CarStageSetup Factory => new CarStageSetup(0f, 0f, 0f);
    }
}
