/*
 * Holds the fleet's preset identifiers and its fleet-wide brake and weight-transfer constants, and
 * turns a Preset into a VehicleDefinition. ById looks a preset up by id. Apply copies a preset's
 * fields onto an existing definition, then overwrites the fleet-wide settings. CreateInstance
 * builds a fresh ScriptableObject definition and runs Apply on it. Apply touches only the fields
 * it assigns, so any other state already on the definition survives.
 */
using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Vehicle.Config
{
    public static partial class VehiclePresets
    {
        /// <summary>
        /// Id strings that ById compares against Preset.Id; each of these constants appears exactly
        /// once in OrderedIds.
        /// </summary>
        public const string FurecaId = "fureca";
        public const string ExoticId = "exotic";
        public const string FlagshipId = "flagship";
        public const string RoadsterId = "roadster";
        public const string TourerId = "tourer";
        public const string SedanId = "sedan";
        public const string S15Id = "s15";
        public const string Jzx100Id = "jzx100";
        public const string Gt86Id = "gt86";
        public const string E46Id = "e46";
        public const string CorollaimId = "corollaim";
        public const string GrsupraId = "grsupra";
        public const string MustangrtrId = "mustangrtr";
        public const string Z34Id = "z34";
        public const string S14Id = "s14";
        public const string BrzId = "brz";
        public const string Ae86Id = "ae86";
        public const string Mx5Id = "mx5";
        public const string JapanId = "japan";
        public const string AmericanId = "american";

        // The entire fleet shares one publisher-neutral longitudinal transfer share and one
        // brake actuation contract.  No preset is allowed to retain a private value here.
        public const float FleetLongitudinalTransferShare = 1f;
        /// <summary>
        /// Apply writes the brake press and release times, in seconds, and the antilock flag onto
        /// every definition, replacing anything a caller set earlier. Preset has no fields for
        /// these, so they cannot vary per vehicle.
        /// </summary>
        public const float FleetBrakePressSeconds = 0.16f;
        public const float FleetBrakeReleaseSeconds = 0.08f;
        public const bool FleetAntilockBrakes = true;

        /// <summary>
        /// Listing order of all twenty ids, which differs from the order the constants are declared
        /// above.
        /// </summary>
        public static readonly string[] OrderedIds =
        {
            FurecaId, JapanId, AmericanId, SedanId, RoadsterId, ExoticId, TourerId,
            FlagshipId, S15Id, Jzx100Id, Gt86Id, E46Id, CorollaimId, GrsupraId,
            MustangrtrId, Z34Id, S14Id, BrzId, Ae86Id, Mx5Id
        };

        /// <summary>
        /// Searches All in order and returns the first preset whose Id equals id under ordinal
        /// string equality. If two presets share an id, the earlier entry wins. An unmatched id
        /// throws ArgumentOutOfRangeException carrying the id as its actual value.
        /// </summary>
        public static Preset ById(string id)
        {
            foreach (Preset preset in All)
            {
                if (preset.Id == id) return preset;
            }

            throw new System.ArgumentOutOfRangeException(nameof(id), id, "Unknown vehicle preset id.");
        }

        /// <summary>
        /// Extension that copies every preset value onto the definition in place. The preset is
        /// passed by readonly reference, so the large struct is not copied.
        /// </summary>
        public static void Apply(this VehicleDefinition definition, in Preset preset)
        {
            definition.Id = preset.Id; definition.DisplayName = preset.DisplayName;
            definition.Drivetrain = preset.Drivetrain; definition.BodyColor = preset.BodyColor;
            definition.OverallLength = preset.OverallLength; definition.OverallWidth = preset.OverallWidth;
            definition.OverallHeight = preset.OverallHeight; definition.Mass = preset.Mass;
            definition.BodySize = preset.BodySize;
            definition.Wheelbase = preset.Wheelbase; definition.FrontTrack = preset.FrontTrack;
            definition.RearTrack = preset.RearTrack; definition.WheelRadius = preset.WheelRadius;
            definition.WheelWidth = preset.WheelWidth;
            definition.RearWheelRadius = preset.RearWheelRadius;
            definition.RearWheelWidth = preset.RearWheelWidth;
            definition.WheelMass = preset.WheelMass;
            definition.CenterOfMassHeight = preset.CenterOfMassHeight;
            definition.MaximumSteeringAngleDegrees = preset.MaximumSteeringAngleDegrees;
            // The factory steering angle and factory front track start equal to the live values
            // taken from the same preset fields, keeping a baseline alongside
            // MaximumSteeringAngleDegrees and FrontTrack.
            definition.FactorySteeringAngleDegrees = preset.MaximumSteeringAngleDegrees;
            definition.FactoryFrontTrack = preset.FrontTrack;
            definition.MaximumBrakeTorquePerWheel = preset.MaximumBrakeTorquePerWheel;
            definition.HandbrakeTorquePerRearWheel = preset.HandbrakeTorquePerRearWheel;
            definition.FrontBrakeBias = preset.FrontBrakeBias;
            definition.SuspensionRestLength = preset.SuspensionRestLength;
            definition.SuspensionTravel = preset.SuspensionTravel;
            definition.SpringRate = preset.SpringRate; definition.DamperRate = preset.DamperRate;
            definition.FrictionCoefficient = preset.FrictionCoefficient;
            definition.LongitudinalStiffness = preset.LongitudinalStiffness;
            definition.CorneringStiffness = preset.CorneringStiffness;
            definition.LowSpeedReference = preset.LowSpeedReference;
            definition.PeakEngineTorque = preset.PeakEngineTorque;
            definition.EngineInertia = preset.EngineInertia;
            definition.StallSpeedRpm = preset.StallSpeedRpm; definition.IdleRpm = preset.IdleRpm;
            definition.PeakTorqueRpm = preset.PeakTorqueRpm; definition.RedlineRpm = preset.RedlineRpm;
            // Cloned so the definition owns its own array. Writing into definition.GearRatios then
            // leaves the preset's array unchanged, which the readonly field alone would not
            // guarantee.
            definition.GearRatios = (float[])preset.GearRatios.Clone();
            definition.ReverseGearRatio = preset.ReverseGearRatio;
            definition.FinalDriveRatio = preset.FinalDriveRatio;
            definition.KineticFrictionRatio = preset.KineticFrictionRatio;
            definition.LongitudinalKineticRatio = preset.LongitudinalKineticRatio;
            definition.DifferentialLockRatio = preset.DifferentialLockRatio;
            definition.LateralPlateauDegrees = preset.LateralPlateauDegrees;
            definition.Induction = preset.Induction;
            definition.FrictionFadeSpeed = preset.FrictionFadeSpeed;
            definition.RollingResistanceCoefficient = preset.RollingResistanceCoefficient;
            definition.AeroDragCoefficient = preset.AeroDragCoefficient;
            definition.AeroDownforceCoefficient = preset.AeroDownforceCoefficient;
            // From here on the values come from fleet constants or HydraulicHandbrake rather than
            // from the preset. Every definition therefore receives the same transfer share, brake
            // timing, handbrake rates and antilock setting.
            definition.LongitudinalTransferShare = FleetLongitudinalTransferShare;
            definition.BrakePressSeconds = FleetBrakePressSeconds;
            definition.BrakeReleaseSeconds = FleetBrakeReleaseSeconds;
            definition.HandbrakeApplyPerSecond = HydraulicHandbrake.HypothesisApplyPerSecond;
            definition.HandbrakeReleasePerSecond = HydraulicHandbrake.HypothesisReleasePerSecond;
            definition.AntilockBrakes = FleetAntilockBrakes;
        }

        public static VehicleDefinition CreateInstance(in Preset preset)
        {
            // Builds a new in-memory definition, names the Unity object after the display name,
            // then fills it through Apply; the caller owns the returned instance.
            var definition = ScriptableObject.CreateInstance<VehicleDefinition>();
            definition.name = preset.DisplayName;
            Apply(definition, in preset);
            return definition;
        }
    }
}
