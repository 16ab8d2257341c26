using MimeLin.Core;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Suspension
{
    /// <summary>Pure ground-plane roll-couple model shared by the body-level suspension path.</summary>
    public static class LateralLoadTransfer
    {
        public const float FrontShare = 0.45f;
        public const float MaximumUnloadShare = 0.85f;

        public static float TransferNewtons(VehicleDefinition definition, float lateralAcceleration, bool front)
        {
            if (definition == null)
            {
                return 0f;
            }

            // Each axle's track is read from its left wheel only.
            float track = definition.TrackFor(front ? Config.WheelId.FrontLeft : Config.WheelId.RearLeft);
            if (track <= 0f)
            {
                return 0f;
            }

            // For example, 1000 kg at 5 m/s² with the centre of mass 0.5 m high on a 1.5 m track
            // gives about 1667 N across both axles.
            float total = MathUtility.SafeDivide(definition.Mass * lateralAcceleration * definition.CenterOfMassHeight, track, 0f);
            float frontShare = definition.FrontRollShareOrDefault;
            // The two axles' portions always sum to the total transfer.
            return total * (front ? frontShare : 1f - frontShare);
        }

        /// <summary>Positive transfer adds load to the left wheel and takes it from the right, and the reverse for negative transfer.</summary>
        public static float NormalForce(float staticLoad, float transferNewtons, bool isLeftWheel)
        {
            float signed = isLeftWheel ? transferNewtons : -transferNewtons;
            // The wheel keeps at least 15% of its static load. For example, 4000 N static with
            // −5000 N signed transfer gives 600 N rather than a negative load.
            return Mathf.Max(staticLoad * (1f - MaximumUnloadShare), staticLoad + signed);
        }
    }

    public static class AntiRollBar
    {
        /// <summary>0.222 and 0 of the spring stiffness, converted once into per-pair newtons-per-metre of compression difference.</summary>
        public const float RearShareOfSpring = 0.222f;
        /// <summary>
        /// A zero front share makes the front bar's stiffness and force always zero.
        /// </summary>
        public const float FrontShareOfSpring = 0.0f;

        /// <returns>N/m of compression difference that the bar resists, per side: total force is (left − right) × rate, ≈ 0.222 of the spring.</returns>
        public static float StiffnessFor(VehicleDefinition definition, bool front)
        {
            if (definition == null || definition.SpringRate <= 0f)
            {
                return 0f;
            }

            return definition.SpringRate * (front ? FrontShareOfSpring : RearShareOfSpring);
        }

        /// <returns>Upward force transmitted to a side from the difference between its spring's compression and the other side's, halved because both sides share the one bar.</returns>
        public static float Force(VehicleDefinition definition, bool front, float compression, float otherCompression)
        {
            // For example, a 30000 N/m spring gives a rear rate of 6660 N/m, so a 0.02 m
            // compression difference yields about 66.6 N.
            return StiffnessFor(definition, front) * (compression - otherCompression) * 0.5f;
        }

        /// <returns>The fraction of total roll stiffness the front axle contributes, with each axle's spring normalised to 1 plus its bar share.</returns>
        public static float FrontRollShare(VehicleDefinition definition)
        {
            // With the current shares this is 1 / 2.222 ≈ 0.45, the same value as
            // LateralLoadTransfer.FrontShare.
            float front = 1f + FrontShareOfSpring;
            float rear = 1f + RearShareOfSpring;
            return front / (front + rear);
        }
    }
}
