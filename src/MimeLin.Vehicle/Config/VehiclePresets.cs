/*
 * Defines Preset, an immutable bundle of every per-vehicle parameter that Apply later copies onto
 * a VehicleDefinition. The constructor stores its arguments as given, except for wheel sizes. When
 * VehicleTyreReferences knows the id, its front and rear tyre sizes replace the wheelRadius and
 * wheelWidth arguments. The trailing parameters carry defaults, so a preset only needs to pass the
 * tuning values it changes.
 */
using UnityEngine;

namespace MimeLin.Vehicle.Config
{
    public static partial class VehiclePresets
    {
        /// <summary>
        /// A readonly struct with public readonly fields, which cannot be reassigned after
        /// construction. GearRatios is still an array whose elements stay writable.
        /// </summary>
        public readonly struct Preset
        {
            public readonly string Id;
            public readonly string DisplayName;
            public readonly Drivetrain Drivetrain;
            public readonly Color BodyColor;
            public readonly float OverallLength, OverallWidth, OverallHeight, Wheelbase;
            /// <summary>
            /// RearWheelRadius and RearWheelWidth have no constructor parameter. They are set only
            /// from tyre references, and they hold 0 whenever the rear size equals the front or no
            /// reference exists for the id.
            /// </summary>
            public readonly float FrontTrack, RearTrack, WheelRadius, WheelWidth, RearWheelRadius, RearWheelWidth;
            public readonly float WheelMass, Mass, CenterOfMassHeight;
            public readonly Vector3 BodySize;
            public readonly float MaximumSteeringAngleDegrees;
            public readonly float MaximumBrakeTorquePerWheel, HandbrakeTorquePerRearWheel, FrontBrakeBias;
            public readonly float SuspensionRestLength, SuspensionTravel, SpringRate, DamperRate;
            public readonly float FrictionCoefficient, LongitudinalStiffness, CorneringStiffness, LowSpeedReference;
            public readonly float RollingResistanceCoefficient, AeroDragCoefficient, AeroDownforceCoefficient;
            public readonly float PeakEngineTorque, EngineInertia, StallSpeedRpm, IdleRpm, PeakTorqueRpm, RedlineRpm;
            public readonly float[] GearRatios;
            public readonly float ReverseGearRatio, FinalDriveRatio, KineticFrictionRatio, LongitudinalKineticRatio;
            public readonly float DifferentialLockRatio, LateralPlateauDegrees;
            public readonly Induction Induction;
            public readonly float FrictionFadeSpeed;

            /// <summary>
            /// Parameters from kineticFrictionRatio onward are optional, and omitted ones take the
            /// listed defaults, for example Atmospheric induction and a friction fade speed of 4.
            /// </summary>
            public Preset(string id, string displayName, Drivetrain drivetrain,
                Color bodyColor, float overallLength, float overallWidth, float overallHeight,
                float wheelbase, float frontTrack, float rearTrack, float wheelRadius,
                float wheelWidth, float wheelMass, float mass, float centerOfMassHeight,
                Vector3 bodySize, float maximumSteeringAngleDegrees,
                float maximumBrakeTorquePerWheel, float handbrakeTorquePerRearWheel,
                float frontBrakeBias, float suspensionRestLength, float suspensionTravel,
                float springRate, float damperRate, float frictionCoefficient,
                float longitudinalStiffness, float corneringStiffness, float lowSpeedReference,
                float peakEngineTorque, float engineInertia, float stallSpeedRpm,
                float idleRpm, float peakTorqueRpm, float redlineRpm, float[] gearRatios,
                float reverseGearRatio, float finalDriveRatio,
                float kineticFrictionRatio = 0.9f, float longitudinalKineticRatio = 1.0f,
                float differentialLockRatio = 0.0f, float lateralPlateauDegrees = 0.0f,
                Induction induction = Induction.Atmospheric,
                float frictionFadeSpeed = 4.0f,
                float rollingResistanceCoefficient = 0.03f,
                float aeroDragCoefficient = 0.40f,
                float aeroDownforceCoefficient = 0.15f)
            {
                Id = id; DisplayName = displayName; Drivetrain = drivetrain;
                BodyColor = bodyColor; OverallLength = overallLength;
                OverallWidth = overallWidth; OverallHeight = overallHeight;
                Wheelbase = wheelbase; FrontTrack = frontTrack; RearTrack = rearTrack;
                WheelRadius = wheelRadius; WheelWidth = wheelWidth;
                // Rear sizes default to 0, so a preset without a tyre reference keeps its front
                // wheelRadius and wheelWidth arguments and has no separate rear size.
                RearWheelRadius = 0f; RearWheelWidth = 0f;
                // The competition table is queried first. TryGet runs only when it finds nothing,
                // reusing the same out variables, so a competition entry takes precedence over a
                // regular entry for the same id.
                if (VehicleTyreReferences.TryGetCompetition(id, out var f, out var r)
                    || VehicleTyreReferences.TryGet(id, out f, out r))
                {
                    WheelRadius = f.Radius; WheelWidth = f.Width;
                    // Rear values are stored only when they differ from the front. A front radius
                    // of 0.33 with a rear of 0.33 gives RearWheelRadius 0, while a rear of 0.35
                    // gives 0.35.
                    RearWheelRadius = r.Radius == f.Radius ? 0f : r.Radius;
                    RearWheelWidth = r.Width == f.Width ? 0f : r.Width;
                }
                WheelMass = wheelMass;
                Mass = mass; CenterOfMassHeight = centerOfMassHeight; BodySize = bodySize;
                MaximumSteeringAngleDegrees = maximumSteeringAngleDegrees;
                MaximumBrakeTorquePerWheel = maximumBrakeTorquePerWheel;
                HandbrakeTorquePerRearWheel = handbrakeTorquePerRearWheel;
                FrontBrakeBias = frontBrakeBias; SuspensionRestLength = suspensionRestLength;
                SuspensionTravel = suspensionTravel; SpringRate = springRate;
                DamperRate = damperRate; FrictionCoefficient = frictionCoefficient;
                LongitudinalStiffness = longitudinalStiffness;
                CorneringStiffness = corneringStiffness;
                LowSpeedReference = lowSpeedReference;
                PeakEngineTorque = peakEngineTorque; EngineInertia = engineInertia;
                StallSpeedRpm = stallSpeedRpm; IdleRpm = idleRpm;
                PeakTorqueRpm = peakTorqueRpm; RedlineRpm = redlineRpm;
                // The gear ratio array is stored by reference, not copied; Apply clones it when it
                // builds a definition.
                GearRatios = gearRatios; ReverseGearRatio = reverseGearRatio;
                FinalDriveRatio = finalDriveRatio;
                KineticFrictionRatio = kineticFrictionRatio;
                LongitudinalKineticRatio = longitudinalKineticRatio;
                DifferentialLockRatio = differentialLockRatio;
                LateralPlateauDegrees = lateralPlateauDegrees;
                Induction = induction;
                FrictionFadeSpeed = frictionFadeSpeed;
                RollingResistanceCoefficient = rollingResistanceCoefficient;
                AeroDragCoefficient = aeroDragCoefficient;
                AeroDownforceCoefficient = aeroDownforceCoefficient;
            }
        }
    }
}
