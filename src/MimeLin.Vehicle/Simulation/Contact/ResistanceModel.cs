using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Contact
{
    public static class ResistanceModel
    {
        /// <summary>
        /// Constant force decelerating the body at <c>Crr · g</c> along the travel
        /// direction. The magnitude is clamped to what would stop the body within
        /// the step, so resistance cannot push it past zero and into reverse on a
        /// level road.
        /// </summary>
        public static Vector3 RollingResistanceForce(
            Vector3 planarVelocity,
            float mass,
            float gravityMagnitude,
            float rollingResistanceCoefficient,
            float deltaTime)
        {
            float speed = planarVelocity.magnitude;
            // Zero speed returns here before the division below. A non-positive step would make
            // the stopping bound below meaningless.
            if (speed <= 0.0f || rollingResistanceCoefficient <= 0.0f || deltaTime <= 0.0f)
            {
                return Vector3.zero;
            }

            Vector3 direction = planarVelocity / speed;
            float wanted = rollingResistanceCoefficient * mass * gravityMagnitude;
            // This is the force that would bring the body exactly to rest this step, m·v/dt. For
            // example, 1000 kg at 0.001 m/s over 0.02 s gives 50 N, which is below 0.015 · 1000 ·
            // 9.81 ≈ 147 N, so 50 N is applied.
            float coast = mass * speed / deltaTime;

            return -direction * Mathf.Min(wanted, coast);
        }

        /// <summary>
        /// Quadratic drag along the travel direction, from <c>Cd · A</c>.
        /// </summary>
        public static Vector3 AerodynamicDragForce(Vector3 planarVelocity, float dragCoefficient)
        {
            float speed = planarVelocity.magnitude;
            if (speed <= 0.0f || dragCoefficient <= 0.0f)
            {
                return Vector3.zero;
            }

            // The magnitude is coefficient · speed². For example, 0.4 at 30 m/s gives 360 N,
            // opposing the travel direction.
            return -(planarVelocity / speed) * (dragCoefficient * speed * speed);
        }

        /// <summary>
        /// Vertical force pressing the body onto the road, from <c>Cl · A</c>.
        /// Zero at rest, so it shapes high-speed stability without softening the
        /// launch.
        /// </summary>
        public static float AerodynamicDownforce(float speed, float downforceCoefficient)
        {
            if (downforceCoefficient <= 0.0f || speed <= 0.0f)
            {
                return 0.0f;
            }

            return downforceCoefficient * speed * speed;
        }
    }
}
