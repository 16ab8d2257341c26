using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Tire;
using UnityEngine;

namespace MimeLin.Vehicle.Tuning
{
    /// <summary>
    /// Applies the Settings UI's experiment flags to a definition. Flags only,
    /// no persistence: these are measurement tools. Called wherever the app
    /// materialises a driven definition.
    /// </summary>
    public static class HandlingExperiment
    {
        public static void ApplyTo(VehicleDefinition definition)
        {
            // Every call overwrites these fields with the current flag values, so it must run
            // after anything that sets them and should persist.
            if (definition == null) return;
            definition.LoadSensitivity = HandlingFlags.LoadSensitivity.Value;
            definition.FrontRollShare = HandlingFlags.FrontRollShare.Value;

            definition.LateralPlateauDegrees = HandlingFlags.LateralPlateau.Value;
            definition.LateralFalloffDegrees = HandlingFlags.LateralFalloff.Value;
            definition.KineticFrictionRatio = HandlingFlags.KineticFriction.Value;
            definition.FrictionCoefficient = HandlingFlags.Friction.Value;

            definition.DifferentialLockRatio = HandlingFlags.DifferentialLock.Value;
            definition.LongitudinalKineticRatio = HandlingFlags.LongitudinalKinetic.Value;
            // The flag is in hundredths of a metre, so 3 becomes 0.03 m.
            definition.PneumaticTrailMetres = HandlingFlags.PneumaticTrail.Value * 0.01f;
            definition.YawInertiaScale = HandlingFlags.YawInertia.Value;
            definition.LongitudinalTransferShare = HandlingFlags.LongitudinalTransfer.Value;
            definition.BrakePressSeconds = HandlingFlags.BrakePress.Value;
            definition.BrakeReleaseSeconds = HandlingFlags.BrakeRelease.Value;
            definition.ClutchReengagementPressure = HandlingFlags.ClutchReengagement.Value;

            // Zero disables ABS.
            definition.AbsTargetSlip = HandlingFlags.AbsTarget.Value;
            // Any value at or below zero turns ABS off, not only exactly zero.
            definition.AntilockBrakes = HandlingFlags.AbsTarget.Value > 0f;

            // Scaled from the lock set before the experiments, capped at 75 degrees.
            definition.MaximumSteeringAngleDegrees = Mathf.Min(
                definition.LockBeforeExperiments * HandlingFlags.SteeringLock.Value, SteeringGeometry.MaximumLockDegrees);
        }
    }
}
