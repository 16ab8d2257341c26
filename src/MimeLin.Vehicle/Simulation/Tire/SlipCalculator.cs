using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Tire
{
    /// <summary>Pure slip quantities shared by the model and tests.</summary>
    public static class SlipCalculator
    {
        public const float SlipAngleEpsilon = 0.001f;

        public static float SurfaceSpeed(float wheelAngularVelocity, float wheelRadius)
        {
            return wheelAngularVelocity * wheelRadius;
        }

        /// <summary>
        /// Signed longitudinal slip. Positive under acceleration (wheel faster than ground), negative under braking or a lock-up.
        /// The near-zero guard in the denominator is shared across every tire model rather than left to each one to rediscover.
        /// </summary>
        public static float SlipRatio(float surfaceSpeed, float longitudinalSpeed, float lowSpeedReference)
        {
            // Below lowSpeedReference the reference replaces the speed, and 1e-6 prevents division
            // by zero. For example, surface 1 m/s at standstill with reference 0.5 gives slip 2.
            float denominator = Mathf.Max(Mathf.Abs(longitudinalSpeed), Mathf.Max(lowSpeedReference, 1e-6f));
            return MathUtility.SafeDivide(surfaceSpeed - longitudinalSpeed, denominator, 0f);
        }

        /// <summary>
        /// Slip angle in radians from the lateral and longitudinal contact speeds, with the longitudinal speed held away from zero
        /// so the angle stays finite at low speed.
        /// </summary>
        public static float SlipAngleRadians(float lateralSpeed, float longitudinalSpeed, float lowSpeedReference)
        {
            // The absolute value keeps the denominator positive, so the angle stays within ±π/2
            // even when reversing.
            float denominator = Mathf.Max(Mathf.Abs(longitudinalSpeed), Mathf.Max(lowSpeedReference, SlipAngleEpsilon));
            float angle = Mathf.Atan2(lateralSpeed, denominator);
            // Atan2 of a NaN input is NaN, which is reported as 0.
            return MathUtility.IsFinite(angle) ? angle : 0f;
        }
    }
}
