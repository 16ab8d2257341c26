/*
 * Advances one wheel's spin by a step: drive torque and the tyre's reaction torque change the
 * speed first, then the brake is applied as a separate change.
 */
using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Powertrain
{
    public static class WheelRotationModel
    {
        /// <summary>
        /// Moment of inertia of the wheel taken as a solid disc.
        /// </summary>
        public static float Inertia(float wheelMass, float wheelRadius)
        {
            // Example: a 20 kg wheel of 0.3 m radius gives 0.5 × 20 × 0.09 = 0.9 kg·m².
            return 0.5f * wheelMass * wheelRadius * wheelRadius;
        }

        public static float Integrate(
            float angularVelocity,
            float driveTorque,
            float brakeTorque,
            float longitudinalForce,
            float wheelRadius,
            float inertia,
            float deltaTime)
        {
            // A near-zero inertia or a non-positive step would make the division blow up, so the
            // speed is returned unchanged.
            if (inertia <= 0.000001f || deltaTime <= 0.0f)
            {
                return angularVelocity;
            }

            float tyreReactionTorque = -longitudinalForce * wheelRadius;
            float netTorque = driveTorque + tyreReactionTorque;

            float rotatingVelocity = angularVelocity + netTorque / inertia * deltaTime;

            // Negative brake torque counts as zero. The brake is kept apart from the signed
            // torques because it has no direction of its own.
            float brakeImpulse = Mathf.Max(0.0f, brakeTorque) / inertia * deltaTime;
            float brakedVelocity = MathUtility.MoveTowardsZero(rotatingVelocity, brakeImpulse);

            // A non-finite result stops the wheel rather than carrying NaN into later steps.
            if (!MathUtility.IsFinite(brakedVelocity))
            {
                return 0.0f;
            }

            return brakedVelocity;
        }
    }
}
