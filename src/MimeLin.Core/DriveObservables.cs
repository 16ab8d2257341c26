/*
 * Holds one car's driver demands and chassis response for one tick, and DriveIntent.Resolve reads
 * it by in. The last three constructor parameters are optional and default to zero. Throttle rate
 * is the last parameter even though its field comes before yaw rate, so positional callers must
 * follow the constructor order.
 */
namespace MimeLin.Core
{
    /// <summary>
    /// What the drive-state classifier observes of a car on one tick: the driver's demands and the chassis
    /// response.
    /// </summary>
    public readonly struct DriveObservables
    {
        /// <summary>
        /// DriveIntent compares the magnitude with 0.35, so either steering direction counts.
        /// </summary>
        public readonly float Steer;
        public readonly float SteerRatePerSecond;
        public readonly float ThrottleDemand;
        public readonly float Handbrake;
        /// <summary>
        /// Resolve compares the absolute value with its 5 m/s floor, so reversing fast also counts.
        /// </summary>
        public readonly float ForwardSpeed;
        /// <summary>
        /// Resolve ignores the sign and compares the magnitude with 8 degrees to enter sideways and
        /// 5 degrees to leave it.
        /// </summary>
        public readonly float BodySlipDegrees;
        public readonly float BodySlipRatePerSecond;
        public readonly float DrivenSlipRatio;
        public readonly float ThrottleRatePerSecond;
        public readonly float YawRateDegreesPerSecond;
        public readonly float PeakLateralAcceleration;

        public DriveObservables(
            float steer,
            float steerRatePerSecond,
            float throttleDemand,
            float handbrake,
            float forwardSpeed,
            float bodySlipDegrees,
            float bodySlipRatePerSecond,
            float drivenSlipRatio,
            float yawRateDegreesPerSecond = 0f,
            float peakLateralAcceleration = 0f,
            float throttleRatePerSecond = 0f)
        {
            Steer = steer;
            SteerRatePerSecond = steerRatePerSecond;
            ThrottleDemand = throttleDemand;
            Handbrake = handbrake;
            ForwardSpeed = forwardSpeed;
            BodySlipDegrees = bodySlipDegrees;
            BodySlipRatePerSecond = bodySlipRatePerSecond;
            DrivenSlipRatio = drivenSlipRatio;
            YawRateDegreesPerSecond = yawRateDegreesPerSecond;
            PeakLateralAcceleration = peakLateralAcceleration;
            ThrottleRatePerSecond = throttleRatePerSecond;
        }
    }
}
