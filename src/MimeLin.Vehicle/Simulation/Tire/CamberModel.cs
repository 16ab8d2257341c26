using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Tire
{
    /// <summary>
    /// Ground-plane camber for the wheel's tread, combining mounting camber with kingpin inclination, caster and body roll. Here it
    /// only changes the effective friction, so suspension design visibly affects grip without requiring the load model.
    /// </summary>
    public static class CamberModel
    {
        /// <summary>Share of the kingpin inclination that acts as camber.</summary>
        public const float InclinationCamberShare = 1f;
        public const float RollCamberDegreesPerG = 2f;
        public const float MaximumRollG = 2f;
        public const float CasterCamberShare = 1f;

        /// <summary>
        /// Roughly 2% grip lost per degree past perpendicular.
        /// </summary>
        public const float GripLossPerDegree = 0.02f;
        public const float MinimumGripScale = 0.55f;
        public const float MaximumNegativeCamberDegrees = -6f;
        public const float MaximumPositiveCamberDegrees = 1f;

        /// <summary>
        /// Ground-plane angle between the wheel carrier and the ground, positive meaning the top of the tread leans outward. Kingpin
        /// inclination leans the wheel inward about its steering axis by roughly (1 − cos) of the steer angle, and caster leans it
        /// back by sin(steer) times the caster angle, which is why caster takes the opposite sign on the right wheel. Lateral body
        /// roll adds a directly signed term, so a tyre loaded on the outside edge stops behaving as if it were perpendicular.
        /// </summary>
        public static float InclinationDegrees(
            float camberDegrees,
            float casterDegrees,
            float inclinationDegrees,
            float steerAngleDegrees,
            bool isLeftWheel,
            float lateralG = 0f)
        {
            float steerRadians = steerAngleDegrees * Mathf.Deg2Rad;
            // This term is zero straight ahead and even in steer. For example, 10° of inclination
            // at 30° steer adds 10 × (1 − 0.866) ≈ 1.34°.
            float inclinationTerm = inclinationDegrees * InclinationCamberShare * (1f - Mathf.Cos(steerRadians));
            float sign = isLeftWheel ? 1f : -1f;
            // This term is odd in steer. For example, 6° of caster at 30° steer gives 3°,
            // subtracted on the left wheel and added on the right.
            float casterTerm = casterDegrees * CasterCamberShare * Mathf.Sin(steerRadians) * sign;
            // lateralG is applied unclamped here.
            float rollTerm = RollCamberDegreesPerG * lateralG * sign;
            return camberDegrees + inclinationTerm - casterTerm + rollTerm;
        }

        /// <summary>Grip multiplier from the absolute camber angle; 1 when perpendicular.</summary>
        public static float GripScale(
            float camberDegrees,
            float casterDegrees,
            float inclinationDegrees,
            float steerAngleDegrees,
            bool isLeftWheel,
            float lateralG = 0f)
        {
            float effective = Mathf.Abs(
                InclinationDegrees(camberDegrees, casterDegrees, inclinationDegrees, steerAngleDegrees, isLeftWheel, lateralG));
            // For example, 3° of effective camber gives a scale of 0.94. The 0.55 floor is reached
            // at 22.5°.
            return Mathf.Clamp(1f - GripLossPerDegree * effective, MinimumGripScale, 1f);
        }

        /// <summary>Steer angle at which the tread returns to ground-plane perpendicular; non-negative camber has no flat angle.</summary>
        public static float FlatAtSteerAngleDegrees(float camberDegrees, float casterDegrees, float inclinationDegrees)
        {
            // Camber within 0.05° of zero, or positive, reports 0, the straight-ahead angle.
            if (camberDegrees >= -0.05f)
            {
                return 0f;
            }

            float best = 0f;
            float bestMagnitude = float.MaxValue;
            // The search runs over the left wheel only, in 0.5° steps, so the answer has 0.5°
            // resolution. On ties, the first (smallest) angle wins.
            for (float steer = 0f; steer <= SteeringGeometry.MaximumLockDegrees; steer += 0.5f)
            {
                float inclination = Mathf.Abs(
                    InclinationDegrees(camberDegrees, casterDegrees, inclinationDegrees, steer, true));
                if (inclination < bestMagnitude)
                {
                    bestMagnitude = inclination;
                    best = steer;
                }
            }

            return best;
        }
    }
}
