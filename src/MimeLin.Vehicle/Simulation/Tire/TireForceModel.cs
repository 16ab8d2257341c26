using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Tire
{
    /// <summary>Value-typed output from the pure scalar tire model.</summary>
    public readonly struct TireForce
    {
        public readonly float Longitudinal;
        public readonly float Lateral;
        public readonly float MaximumForce;
        public readonly bool Saturated;

        public TireForce(float longitudinal, float lateral, float maximumForce, bool saturated)
        {
            Longitudinal = longitudinal;
            Lateral = lateral;
            MaximumForce = maximumForce;
            Saturated = saturated;
        }

        public float Magnitude => Mathf.Sqrt(Longitudinal * Longitudinal + Lateral * Lateral);
        /// <summary>
        /// Zero is reported as unsaturated with no capacity, unlike the ellipse's zero-capacity
        /// result.
        /// </summary>
        public static TireForce Zero => new TireForce(0f, 0f, 0f, false);
    }

    public static class TireForceModel
    {
        public const float DefaultKineticFrictionRatio = 0.9f;
        public const float DefaultFrictionFadeSpeed = 4f;

        // Rubber share of the combined grip shrinks as normal load grows, which keeps energy behaviour sensible when the pair's
        // load sensitivity is not representative of the tyre.
        public const float LoadSensitivityPerUnit = 0.2f;
        public const float MinimumLoadScale = 0.7f;
        public const float MaximumLoadScale = 1.2f;

        // Falloff breakpoints: longitudinal slip as fractions, lateral slip in degrees.
        public const float LongitudinalPlateauSlip = 0.10f;
        public const float LongitudinalFalloffSlip = 0.40f;
        public const float LateralFalloffDegrees = 30f;
        public const float LateralPlateauDegrees = 12f;

        /// <summary>
        /// Evaluates one wheel's contact force with load sensitivity, standstill blending and peak falloff on both axes, then
        /// limits the combined demand with a friction ellipse.
        /// </summary>
        public static TireForce Evaluate(in TireForceInput input)
        {
            float normalForce = Mathf.Max(0f, input.NormalForce);
            // Negative load is clamped to 0, and NaN or infinite load is rejected, so no bad value
            // reaches the friction limits.
            if (normalForce <= 0f || !MathUtility.IsFinite(normalForce))
            {
                return TireForce.Zero;
            }

            // Each axis is sanitised separately, so a non-finite slip on one axis does not zero
            // the other.
            float longitudinal = input.LongitudinalStiffness * input.SlipRatio;
            // The lateral force opposes the slip angle and is faded out near standstill.
            float lateral = -input.CorneringStiffness * input.SlipAngleRadians * StandstillBlend(in input);
            if (!MathUtility.IsFinite(longitudinal))
            {
                longitudinal = 0f;
            }

            if (!MathUtility.IsFinite(lateral))
            {
                lateral = 0f;
            }

            float combinedFriction = input.FrictionCoefficient * LoadSensitivity(in input, normalForce);
            float maximumLateral = combinedFriction * LateralFalloff(in input, normalForce);
            float maximumLongitudinal = combinedFriction * LongitudinalFalloff(in input);

            // Apply the per-axis falloff before the ellipse so the reduced lateral maximum is not handed back to the
            // longitudinal term.
            return ApplyFrictionEllipse(
                longitudinal,
                lateral,
                maximumLongitudinal * normalForce,
                maximumLateral * normalForce);
        }

        /// <summary>
        /// Drops effective friction smoothly as slip speed grows past a reference speed: close to static at low slip, then fading
        /// towards the sliding coefficient.
        /// </summary>
        public static float EffectiveFriction(float staticFriction, float kineticRatio, float fadeSpeed, float slipSpeed)
        {
            // A ratio outside (0, 1) or a non-positive fade speed leaves static friction
            // unchanged.
            if (kineticRatio >= 1f || kineticRatio <= 0f || fadeSpeed <= 0f)
            {
                return staticFriction;
            }

            float normalised = Mathf.Abs(slipSpeed) / fadeSpeed;
            // For example, with ratio 0.9 and slip speed equal to fadeSpeed, the blend is 0.9 +
            // 0.1 / 2 = 0.95. It tends to 0.9 as slip grows.
            float blend = kineticRatio + (1f - kineticRatio) / (1f + normalised * normalised);
            return staticFriction * blend;
        }

        public static float LoadSensitivity(in TireForceInput input, float normalForce)
        {
            if (input.ReferenceNormalForce <= 0f)
            {
                return 1f;
            }

            float loadFraction = normalForce / input.ReferenceNormalForce;
            float strength = input.LoadSensitivity > 0f ? input.LoadSensitivity : LoadSensitivityPerUnit;
            // For example, strength 0.2 at 1.5× reference load gives 0.9. The 0.7 floor is reached
            // at 2.5× and the 1.2 ceiling at 0×.
            float scale = 1f - strength * (loadFraction - 1f);
            return Mathf.Clamp(scale, MinimumLoadScale, MaximumLoadScale);
        }

        /// <summary>Folds the spec sheet's ~30 degree break into a ratio that multiplies the load-limited lateral maximum.</summary>
        public static float LateralFalloff(in TireForceInput input, float normalForce)
        {
            if (input.CorneringStiffness <= 0f || !MathUtility.IsFinite(input.SlipAngleRadians))
            {
                return 1f;
            }

            // Saturation slip is where the linear force meets μ·Fz. For example, 1.0 × 4000 N /
            // 80000 N/rad = 0.05 rad.
            float saturationSlip = input.FrictionCoefficient * normalForce / input.CorneringStiffness;
            float excessRadians = Mathf.Abs(input.SlipAngleRadians) - saturationSlip;
            if (excessRadians <= 0f)
            {
                return 1f;
            }

            float plateauDegrees = input.PlateauDegrees > 0f ? input.PlateauDegrees : LateralPlateauDegrees;
            float falloffDegrees = input.FalloffDegrees > 0f ? input.FalloffDegrees : LateralFalloffDegrees;
            float kineticRatio = input.KineticRatio > 0f ? input.KineticRatio : DefaultKineticFrictionRatio;
            // With the defaults, grip holds for 12° past saturation, then fades linearly over the
            // next 30° to the kinetic ratio.
            float excessAboveBreak = excessRadians - plateauDegrees * Mathf.Deg2Rad;
            if (excessAboveBreak <= 0f)
            {
                return 1f;
            }

            float t = Mathf.Clamp01(excessAboveBreak / (falloffDegrees * Mathf.Deg2Rad));
            return Mathf.Lerp(1f, kineticRatio, t);
        }

        /// <summary>
        /// Handling-only blend for the lateral term only, per TrackMania's documented "turn on the spot" fake. Longitudinal terms
        /// must never use this outside that explicit mode.
        /// </summary>
        public static float StandstillBlend(in TireForceInput input)
        {
            if (input.StandstillReference <= 0f || !MathUtility.IsFinite(input.GroundSpeed))
            {
                return 1f;
            }

            // At standstill this is 0, cancelling lateral force. It reaches full strength at
            // StandstillReference, and the sign of GroundSpeed is ignored.
            return Mathf.Clamp01(Mathf.Abs(input.GroundSpeed) / input.StandstillReference);
        }

        /// <summary>
        /// Longitudinal falloff seen from the wheel's own frame: once slip passes the plateau, the maximum forward/back force
        /// decays to a kinetic ratio, mirroring what the lateral term does.
        /// </summary>
        public static float LongitudinalFalloff(in TireForceInput input)
        {
            float kineticRatio = input.LongitudinalKineticRatio;
            // There is no default here, unlike the lateral axis. A ratio outside (0, 1) disables
            // longitudinal falloff.
            if (kineticRatio <= 0f || kineticRatio >= 1f)
            {
                return 1f;
            }

            if (input.LongitudinalStiffness <= 0f || !MathUtility.IsFinite(input.SlipRatio))
            {
                return 1f;
            }

            float saturationSlip = input.FrictionCoefficient * input.NormalForce / input.LongitudinalStiffness;
            float excess = Mathf.Abs(input.SlipRatio) - saturationSlip;
            if (excess <= 0f)
            {
                return 1f;
            }

            // Grip holds for slip 0.10 past saturation, then fades over a further 0.40 to the
            // kinetic ratio.
            float excessAboveBreak = excess - LongitudinalPlateauSlip;
            if (excessAboveBreak <= 0f)
            {
                return 1f;
            }

            return Mathf.Lerp(1f, kineticRatio, Mathf.Clamp01(excessAboveBreak / LongitudinalFalloffSlip));
        }

        /// <summary>
        /// Scales both axes together when their combined demand exceeds the available friction.
        /// </summary>
        public static TireForce ApplyFrictionEllipse(float longitudinal, float lateral, float maximumLongitudinal, float maximumLateral)
        {
            // No capacity on either axis means no force, flagged as saturated.
            if (maximumLongitudinal <= 0f || maximumLateral <= 0f)
            {
                return new TireForce(0f, 0f, 0f, true);
            }

            float longitudinalDemand = longitudinal / maximumLongitudinal;
            float lateralDemand = lateral / maximumLateral;
            // Demand is normalised per axis, so the limit is an ellipse, not a circle. A demand of
            // 1.25 scales both axes by 0.8. MaximumForce reports the longitudinal maximum.
            float demand = Mathf.Sqrt(longitudinalDemand * longitudinalDemand + lateralDemand * lateralDemand);
            if (demand <= 1f || demand <= 1e-6f)
            {
                return new TireForce(longitudinal, lateral, maximumLongitudinal, false);
            }

            float scale = 1f / demand;
            return new TireForce(longitudinal * scale, lateral * scale, maximumLongitudinal, true);
        }

        /// <summary>Cornering-stiffness fallback for pairs that do not carry axis-specific values.</summary>
        public static TireForce ApplyFrictionCircle(float longitudinal, float lateral, float maximumForce)
        {
            if (maximumForce <= 0f)
            {
                return new TireForce(0f, 0f, 0f, true);
            }

            float magnitude = Mathf.Sqrt(longitudinal * longitudinal + lateral * lateral);
            // Magnitudes near zero are returned as given rather than scaled.
            if (magnitude <= maximumForce || magnitude <= 1e-6f)
            {
                return new TireForce(longitudinal, lateral, maximumForce, false);
            }

            float scale = maximumForce / magnitude;
            return new TireForce(longitudinal * scale, lateral * scale, maximumForce, true);
        }
    }
}
