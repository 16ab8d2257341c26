using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Powertrain
{
    /// <summary>
    /// Driver pedal travel to pedal response: the travel raised to a gamma,
    /// keeping the sign of the input.
    /// </summary>
    public static class ThrottleMap
    {
        /// <summary>Identity.</summary>
        public const float LinearGamma = 1f;

        /// <summary>Convex: soft at the start of the pedal.</summary>
        public const float ProgressiveGamma = 1.43f;

        /// <summary>Concave, front-loaded.</summary>
        public const float AggressiveGamma = 0.75f;

        public const float MinimumGamma = 0.4f;

        public const float MaximumGamma = 2.5f;

        /// <summary>
        /// Maps input in [-1, 1] to a response in [-1, 1], and non-finite input gives 0. For
        /// example, 0.5 with the progressive gamma of 1.43 gives about 0.37.
        /// </summary>
        public static float Evaluate(float input, float gamma)
        {
            if (!Core.MathUtility.IsFinite(input))
            {
                return 0f;
            }

            float signed = Mathf.Clamp(input, -1f, 1f);
            float travel = Mathf.Abs(signed);
            if (travel <= 0f)
            {
                return 0f;
            }

            // A non-finite gamma falls back to a linear map.
            float exponent = Core.MathUtility.IsFinite(gamma)
                ? Mathf.Clamp(gamma, MinimumGamma, MaximumGamma)
                : LinearGamma;

            float mapped = Mathf.Pow(travel, exponent);
            if (float.IsNaN(mapped) || float.IsInfinity(mapped))
            {
                mapped = travel;
            }

            return Mathf.Sign(signed) * Mathf.Clamp01(mapped);
        }
    }
}
