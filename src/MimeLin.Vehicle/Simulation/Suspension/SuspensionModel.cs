using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Suspension
{
    /// <summary>
    /// Compression-ratio arithmetic for one cast's result, using a cast-from-axle convention. Resolving force into ground-plane
    /// components is left to the caller.
    /// </summary>
    public static class SuspensionModel
    {
        /// <summary>Distance to start a cast so an extended spring's sphere bottom still reaches the ground.</summary>
        public static float CastDistance(float restLength, float wheelRadius)
        {
            // For example, a 0.3 m rest length and a 0.35 m radius give a 0.65 m cast.
            return restLength + wheelRadius;
        }

        /// <summary>Current suspension length derived from the cast hit rather than carried over between frames.</summary>
        public static float CurrentLength(float hitDistance, float wheelRadius)
        {
            // This can be negative when the hit lies within one radius, and Compression then caps
            // it at travel.
            return hitDistance - wheelRadius;
        }

        public static float Compression(float currentLength, float restLength, float travel)
        {
            // For example, rest 0.3 m and current 0.22 m give 0.08 m. Extension clamps to 0, and
            // overrun clamps to travel.
            return Mathf.Clamp(restLength - currentLength, 0f, travel);
        }

        /// <summary>
        /// Spring plus damper uptravel. Compression-only, so an extended spring carries no force and the body drops instead of the
        /// tire stretching.
        /// </summary>
        public static float NormalForce(float compression, float springRate, float suspensionVelocity, float damperRate)
        {
            float spring = compression * springRate;
            // The damper term opposes suspension velocity, so positive velocity lowers the total
            // force.
            float damper = -suspensionVelocity * damperRate;
            float total = spring + damper;
            // NaN or infinite inputs produce no force rather than propagating into the body.
            if (!MathUtility.IsFinite(total))
            {
                return 0f;
            }

            // Rebound damping can cancel the spring force but never pulls the wheel down.
            return Mathf.Max(0f, total);
        }
    }
}
