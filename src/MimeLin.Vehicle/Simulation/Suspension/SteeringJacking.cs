using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Suspension
{
    /// <summary>
    /// Steering-axis jacking: caster moves the wheel carrier vertically as it pivots about its king pin, and the suspension walks
    /// the body up as a result, shifting static load from one side of the axle to the other.
    /// </summary>
    public static class SteeringJacking
    {
        /// <summary>
        /// Vertical displacement of the carrier per degree of caster at the full-lock reference steer angle.
        /// </summary>
        public const float MetresPerCasterDegreeAtFullLock = 0.00476f;
        /// <summary>
        /// The per-degree constant above is defined at this steer angle. Changing the reference
        /// rescales every displacement.
        /// </summary>
        public const float FullLockReferenceDegrees = 60f;

        /// <summary>Least share of a wheel's static load that jacking is allowed to leave, so a wheel never carries zero load.</summary>
        public const float MinimumInsideLoadShare = 0.2f;

        /// <returns>Signed carrier rise, positive when the pivot drives the body up, which the right wheel inherits in reverse.</returns>
        public static float DisplacementMetres(float casterDegrees, float steerAngleDegrees)
        {
            // The result is normalised so that at 60° steer it equals 0.00476 m per caster degree,
            // for example 0.02856 m at 6° caster. Negative caster is treated as zero, and negative
            // steer gives a negative rise.
            float sinFullLock = Mathf.Sin(FullLockReferenceDegrees * Mathf.Deg2Rad);
            return MetresPerCasterDegreeAtFullLock
                * Mathf.Max(0f, casterDegrees)
                * Mathf.Sin(steerAngleDegrees * Mathf.Deg2Rad)
                / sinFullLock;
        }

        /// <returns>Load shifted onto the left wheel and off the right, linear in spring rate and capped by the static corner load.</returns>
        public static float LoadTransferNewtons(
            float casterDegrees,
            float steerAngleDegrees,
            float springRate,
            float staticCornerLoad)
        {
            if (springRate <= 0f || staticCornerLoad <= 0f)
            {
                return 0f;
            }

            // For example, 30000 N/m × 0.02856 m ≈ 857 N.
            float transferNewtons = springRate * DisplacementMetres(casterDegrees, steerAngleDegrees);

            // Never strip an inside tyre to bare ground however extreme the input; physically the body would already be airborne.
            float cap = staticCornerLoad * (1f - MinimumInsideLoadShare);
            // With 4000 N static, the cap is ±3200 N, leaving at least 800 N on the unloaded
            // wheel.
            return Mathf.Clamp(transferNewtons, -cap, cap);
        }

        public static float NormalForce(float staticLoad, float transferNewtons, bool isLeftWheel)
        {
            // Left is the outer edge under positive steer, so jacked load lands there and leaves the inner edge.
            return Mathf.Max(0f, staticLoad + (isLeftWheel ? transferNewtons : -transferNewtons));
        }
    }
}
