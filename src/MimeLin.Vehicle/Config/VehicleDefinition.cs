using MimeLin.Vehicle.Simulation.Powertrain;
using MimeLin.Vehicle.Simulation.Tire;
using UnityEngine;

namespace MimeLin.Vehicle.Config
{
    /// <summary>
    /// The entire parameter set of one vehicle. This is the configurable backend:
    /// create as many assets of this type as there are cars, and nothing in
    /// Simulation needs to change.
    /// </summary>
    /// <remarks>
    /// Rule: every value here carries units in its name or tooltip, because a
    /// unit mistake (N·m vs N, rad vs deg) is the most common way this kind of
    /// data goes silently wrong.
    /// </remarks>
    [CreateAssetMenu(menuName = "MimeLin/Vehicle Definition", fileName = "VehicleDefinition")]
    public sealed class VehicleDefinition : ScriptableObject
    {
        /// <summary>
        /// Fields are serialized by name. Renaming one drops its value from every existing asset.
        /// </summary>
        [Header("Identity")]
        public string Id;
        public string DisplayName;
        /// <summary>
        /// Selects the radius that DrivenWheelRadius returns. Any value other than rear- or
        /// front-wheel drive averages the front and rear radii.
        /// </summary>
        public Drivetrain Drivetrain;

        /// <summary>
        /// None of these are validated or read by any derived value in this class.
        /// </summary>
        [Header("Overall dimensions (m) — documentation and HUD")]
        public float OverallLength;
        public float OverallWidth;
        public float OverallHeight;

        [Header("Mass and geometry")]
        [Tooltip("Vehicle mass in kilograms, wheels included.")]
        public float Mass;

        /// <summary>
        /// Only InertiaTensor reads this here, and Validate requires every axis to be positive.
        /// </summary>
        [Tooltip("Visual body box size in metres: X width, Y height, Z length.")]
        public Vector3 BodySize;
        public Color BodyColor = Color.white;
        /// <summary>
        /// Wheelbase and tracks place the wheel mounts. WheelRadius is the front radius, the rear
        /// fallback, and the basis of RestingRootHeight.
        /// </summary>
        public float Wheelbase;
        public float FrontTrack;
        public float RearTrack;
        public float WheelRadius;
        public float WheelWidth;

        [Tooltip("Rear tyre radius in metres. Zero inherits WheelRadius for older definitions.")]
        public float RearWheelRadius;

        [Tooltip("Rear tyre width in metres. Zero inherits WheelWidth for older definitions.")]
        public float RearWheelWidth;

        [Tooltip("Mass of a single wheel in kilograms, used for the rotational inertia.")]
        public float WheelMass;

        /// <summary>
        /// Measured from the ground. CenterOfMassLocalPosition converts it to an offset from the
        /// resting root.
        /// </summary>
        [Tooltip("Height of the centre of mass above the ground at static rest, in metres.")]
        public float CenterOfMassHeight;

        /// <summary>
        /// Rolling radius of one wheel. The front and rear can differ — a bigger rear tyre
        /// is the single top-speed dial on most cars, which is why it is per wheel now.
        /// </summary>
        public float RadiusFor(WheelId wheel) => WheelIds.IsFront(wheel) || RearWheelRadius <= 0f
            ? WheelRadius
            : RearWheelRadius;

        /// <summary>Tyre width of one wheel, with the same rear fallback.</summary>
        public float WidthFor(WheelId wheel) => WheelIds.IsFront(wheel) || RearWheelWidth <= 0f
            ? WheelWidth
            : RearWheelWidth;

        /// <summary>
        /// Rolling radius of the driven pair — what the final-drive ratio is anchored to, and
        /// therefore what the top speed is made of.
        /// </summary>
        public float DrivenWheelRadius => Drivetrain switch
        {
            Drivetrain.RearWheelDrive => RadiusFor(WheelId.RearLeft),
            Drivetrain.FrontWheelDrive => WheelRadius,
            _ => (WheelRadius + RadiusFor(WheelId.RearLeft)) * 0.5f
        };

        /// <summary>
        /// Uniform-disc inertia at that wheel's own radius: 20 kg at 0.33 m gives 0.5 * 20 * 0.33²
        /// ≈ 1.09 kg*m².
        /// </summary>
        public float InertiaFor(WheelId wheel) => 0.5f * WheelMass * RadiusFor(wheel) * RadiusFor(wheel);

        /// <summary>The slip the controller holds — zero falls back to the default.</summary>
        public float AbsTargetSlipOrDefault => AbsTargetSlip > 0f ? AbsTargetSlip : 0.15f;

        /// <summary>How fast the pedal travels, seconds 0→1 (1→0 for the release). Zero on both is the instant response the game shipped with.</summary>
        public Core.VirtualPedal.Settings BrakePedalTravel =>
            new Core.VirtualPedal.Settings(BrakePressSeconds, BrakeReleaseSeconds);

        [Tooltip("Segundos de zero a travao cheio, para o botao digital. Zero e instantaneo, que e o que o jogo fez antes de o pedal de travao ter curso.")]
        public float BrakePressSeconds;

        [Tooltip("Segundos de travao cheio a zero. Mais curto que a subida: aliviar o travao e como o jogador vai buscar a aderencia lateral da frente para apontar o carro.")]
        public float BrakeReleaseSeconds;

        [Tooltip("Se o travao de servico passa por um controlador anti-bloqueio. Falso e o carro que trancava a roda da frente em 133 ms e seguia em frente.")]
        public bool AntilockBrakes;

        /// <summary>
        /// Any non-positive value, not just zero, resolves to 0.15 through AbsTargetSlipOrDefault.
        /// </summary>
        [Tooltip("Escorregamento que o ABS persegue, em modulo. Zero cai no padrao do modelo, e zero e o que a frota guarda: o alvo vive no modelo e nao repetido em vinte ficheiros, senao muda-lo passa a ser vinte edicoes que podem divergir.")]
        public float AbsTargetSlip;

        [Header("Controls and powertrain")]

        [Tooltip("Steering lock this car currently has, in degrees. A setup may raise it; the physics reads this one and nothing else.")]
        public float MaximumSteeringAngleDegrees;

        /// <summary>
        /// When this is zero, FactoryLock falls back to the current lock.
        /// </summary>
        [Tooltip("Steering lock the car left the factory with, in degrees. Never written by a setup — it is what every upgrade is measured from.")]
        public float FactorySteeringAngleDegrees;

        /// <summary>
        /// Front caster in degrees: how far the steering axis leans back at the top. What
        /// makes a steered wheel jack the car and change camber — see CamberModel.
        /// </summary>
        [Tooltip("Front caster in degrees: how far the steering axis leans back at the top. What makes a steered wheel jack the car and change camber — see CamberModel.")]
        public float FrontCasterDegrees = 5f;

        /// <summary>
        /// Steering axis inclination in degrees, viewed from the front. Lifts the car on
        /// both sides when steered, which is why a parked wheel is heavy to turn.
        /// </summary>
        [Tooltip("Steering axis inclination in degrees, viewed from the front. Lifts the car on both sides when steered, which is why a parked wheel is heavy to turn.")]
        public float SteeringAxisInclinationDegrees = 13f;

        /// <summary>
        /// Range limits only the inspector. Validate rejects the same -6..1 bounds for values set
        /// any other way.
        /// </summary>
        [Header("Front geometry")]
        [Range(-6f, 1f)]
        [Tooltip("Static front camber in degrees. Negative leans the top of the wheel towards the car.")]
        public float FrontCamberDegrees;

        /// <summary>
        /// Defaults to ClutchModel's own constant, so a new asset matches the model.
        /// </summary>
        [Tooltip("Pressao de alavanca abaixo da qual a embreagem comeca a voltar. Zero devolve o acoplamento binario de antes. Ver ClutchModel.")]
        public float ClutchReengagementPressure = ClutchModel.ReengagementPressure;
        [Tooltip("Service brake torque per wheel at full brake input (N*m), before the front/rear bias.")]
        public float MaximumBrakeTorquePerWheel;

        [Range(0f, 1f)]
        [Tooltip("Share of the service brake torque sent to the front axle. 0.5 is neutral.")]
        public float FrontBrakeBias = 0.6f;

        [Tooltip("Handbrake torque applied to each rear wheel (N*m).")]
        public float HandbrakeTorquePerRearWheel;

        [Tooltip("How fast handbrake pressure builds, in units per second. Zero is instant, which is what the game shipped before the hydraulic circuit existed.")]
        public float HandbrakeApplyPerSecond;

        [Tooltip("How fast handbrake pressure bleeds off, in units per second. Zero is instant.")]
        public float HandbrakeReleasePerSecond;

        [Header("Engine")]

        [Tooltip("Peak crank torque at full throttle, in N*m. The gearbox multiplies this.")]
        public float PeakEngineTorque;

        /// <summary>
        /// Validate requires IdleRpm &lt;= StallSpeedRpm &lt; RedlineRpm and IdleRpm &lt;
        /// PeakTorqueRpm &lt; RedlineRpm.
        /// </summary>
        [Tooltip("Idle speed in rpm. Also the floor of the torque curve: the engine never reads below this, which is what a clutch or a torque converter would otherwise do.")]
        public float IdleRpm = 800f;

        [Tooltip("Engine speed at which the torque curve peaks, in rpm.")]
        public float PeakTorqueRpm;

        /// <summary>
        /// GearTopSpeed and SetGearTopSpeed both compute against this value, so changing it moves
        /// every gear's top speed.
        /// </summary>
        [Tooltip("Engine speed at which the limiter cuts, in rpm. Also the speed each gear is geared to reach, so it sets every shift point.")]
        public float RedlineRpm;

        /// <summary>
        /// Must be positive. DrivenWheelInertia reflects it to the wheel through the gear and
        /// final-drive ratios.
        /// </summary>
        public float EngineInertia = 0.15f;

        /// <summary>
        /// Defaults to GearboxModel's constant and must lie in [IdleRpm, RedlineRpm).
        /// </summary>
        [Tooltip("Torque converter stall speed in rpm: the engine speed a floored, stationary car settles at. Without it the engine reads idle at a standstill and no car can break traction from rest.")]
        public float StallSpeedRpm = GearboxModel.DefaultStallSpeedRpm;
        [Tooltip("Rotational inertia of the crankshaft, flywheel and clutch, in kg*m². Reaches the wheel multiplied by the square of the gear ratio, which is what stops a launch revving the engine out instantly.")]
        public Induction Induction;

        /// <summary>
        /// The inspector Range and Validate both hold this to 0.4..2.5.
        /// </summary>
        [Range(0.4f, 2.5f)]
        [Tooltip("Pedal shape. Above 1 is progressive — fine control low down; below 1 is aggressive — most of the engine arrives early. Peak power is the same either way.")]
        public float ThrottleResponseGamma = 1f;

        /// <summary>
        /// GearRatios[0] is first gear. Validate requires a non-empty array of positive, strictly
        /// decreasing ratios, e.g. 3.5, 2.1, 1.4, 1.0.
        /// </summary>
        [Header("Gearbox")]

        [Tooltip("Forward gear ratios, first gear first. Must be strictly decreasing: a taller gear is a smaller number.")]
        public float[] GearRatios;

        [Tooltip("Reverse gear ratio. Usually close to first, which is what makes reverse strong and slow without any special case in the pedals.")]
        public float ReverseGearRatio = 3.2f;

        [Tooltip("Final drive ratio, applied in every gear. The one number that moves the whole set of shift points at once.")]
        public float FinalDriveRatio = 4f;

        [Range(0.5f, 1f)]
        [Tooltip("Fraction of crank torque that survives the gears and the final drive.")]
        public float DrivetrainEfficiency = 0.9f;

        /// <summary>
        /// StaticSuspensionCompression is clamped to SuspensionTravel, so a soft spring bottoms out
        /// at the travel and sinks no lower.
        /// </summary>
        [Header("Suspension")]
        public float SuspensionRestLength;
        public float SuspensionTravel;

        [Tooltip("Spring rate per corner in N/m.")]
        public float SpringRate;

        [Tooltip("Damper rate per corner in N*s/m.")]
        public float DamperRate;

        [Header("Tire")]

        [Tooltip("Static friction coefficient: the grip of a tyre that is not yet sliding.")]
        public float FrictionCoefficient;

        /// <summary>
        /// Validate accepts (0, 1]. KineticFrictionOrDefault still maps zero to 0.9 for any read
        /// that goes through it.
        /// </summary>
        [Tooltip("Sliding grip as a fraction of the static value. 1 disables the fade entirely.")]
        public float KineticFrictionRatio = 0.9f;

        [Tooltip("Sliding speed at which grip has fallen halfway to the kinetic value, in m/s.")]
        public float FrictionFadeSpeed = 4f;

        [Tooltip("Longitudinal force per unit of slip ratio, in newtons.")]
        public float LongitudinalStiffness;

        [Tooltip("Lateral force per radian of slip angle, in newtons per radian.")]
        public float CorneringStiffness;

        [Tooltip("Speed floor used to regularise slip at low speed, in m/s. Prevents division by a near-zero contact speed.")]
        public float LowSpeedReference = 1.5f;

        [Header("Road load (gameplay only — the dyno bench never reads these)")]

        [Tooltip("Rolling resistance coefficient (dimensionless). Opposing force is Crr * Mass * g, applied whenever the car is moving on the ground.")]
        public float RollingResistanceCoefficient = 0.03f;

        [Tooltip("Aerodynamic drag coefficient, in newtons per (m/s)². Opposing force is Kdrag * v² — negligible at low speed, dominant at high speed.")]
        public float AeroDragCoefficient = 0.4f;

        [Tooltip("Aerodynamic downforce coefficient, in newtons per (m/s)². Adds Kdown * v², split evenly across the four wheels, to their normal load — never a vertical force on the body, since the chassis is rigid.")]
        public float AeroDownforceCoefficient = 0.15f;

        /// <summary>
        /// Returns the first problem found in this definition, or null when it is usable.
        /// </summary>
        public string Validate()
        {
            // Checks run in this order and return at the first failure, so only one field is named
            // even when several are wrong.
            if (string.IsNullOrWhiteSpace(Id))
            {
                return "Id is empty.";
            }

            if (Mass <= 0f)
            {
                return "Mass must be positive.";
            }

            if (Wheelbase <= 0f)
            {
                return "Wheelbase must be positive.";
            }

            if (FrontTrack <= 0f || RearTrack <= 0f)
            {
                return "Track widths must be positive.";
            }

            if (WheelRadius <= 0f)
            {
                return "WheelRadius must be positive.";
            }

            if (WheelWidth <= 0f)
            {
                return "WheelWidth must be positive.";
            }

            if (WheelMass <= 0f)
            {
                return "WheelMass must be positive.";
            }

            if (BodySize.x <= 0f || BodySize.y <= 0f || BodySize.z <= 0f)
            {
                return "BodySize must be positive on every axis.";
            }

            if (SuspensionRestLength <= 0f)
            {
                return "SuspensionRestLength must be positive.";
            }

            if (SuspensionTravel <= 0f)
            {
                return "SuspensionTravel must be positive.";
            }

            if (SpringRate <= 0f)
            {
                return "SpringRate must be positive.";
            }

            if (DamperRate < 0f)
            {
                return "DamperRate cannot be negative.";
            }

            if (FrictionCoefficient <= 0f)
            {
                return "FrictionCoefficient must be positive.";
            }

            if (LongitudinalStiffness <= 0f)
            {
                return "LongitudinalStiffness must be positive.";
            }

            if (CorneringStiffness <= 0f)
            {
                return "CorneringStiffness must be positive.";
            }

            if (LowSpeedReference <= 0f)
            {
                return "LowSpeedReference must be positive.";
            }

            if (RollingResistanceCoefficient < 0f)
            {
                return "RollingResistanceCoefficient cannot be negative.";
            }

            if (AeroDragCoefficient < 0f)
            {
                return "AeroDragCoefficient cannot be negative.";
            }

            if (AeroDownforceCoefficient < 0f)
            {
                return "AeroDownforceCoefficient cannot be negative.";
            }

            if (MaximumSteeringAngleDegrees <= 0f)
            {
                return "MaximumSteeringAngleDegrees must be positive.";
            }

            if (MaximumSteeringAngleDegrees > SteeringGeometry.MaximumLockDegrees)
            {
                return "MaximumSteeringAngleDegrees is past anything a front end can be built to.";
            }

            // The small tolerance keeps float rounding from rejecting a track equal to the factory
            // one. When FactoryFrontTrack is zero, FactoryTrack is FrontTrack and this check
            // always passes.
            if (FrontTrack < FactoryTrack - 0.0001f)
            {
                return "FrontTrack is narrower than the factory track: a setup widens, never narrows.";
            }

            if (FrontCasterDegrees < 3f || FrontCasterDegrees > 12f)
            {
                return "FrontCasterDegrees is outside the range a front end can be shimmed to.";
            }

            if (SteeringAxisInclinationDegrees < 0f || SteeringAxisInclinationDegrees > 25f)
            {
                return "SteeringAxisInclinationDegrees is outside anything a strut front end has.";
            }

            if (FrontCamberDegrees < -6f || FrontCamberDegrees > 1f)
            {
                return "FrontCamberDegrees is outside the range a front end can be shimmed to.";
            }

            if (KineticFrictionRatio <= 0f || KineticFrictionRatio > 1f)
            {
                return "KineticFrictionRatio must be within (0, 1].";
            }

            if (FrictionFadeSpeed <= 0f)
            {
                return "FrictionFadeSpeed must be positive.";
            }

            if (DifferentialLockRatio < 0f || DifferentialLockRatio > 1f)
            {
                return "DifferentialLockRatio must be within [0, 1].";
            }

            // Zero passes here, and LongitudinalKineticOrDefault reads zero as 1.
            if (LongitudinalKineticRatio < 0f || LongitudinalKineticRatio > 1f)
            {
                return "LongitudinalKineticRatio must be within [0, 1].";
            }

            if (PneumaticTrailMetres < 0f || PneumaticTrailMetres > 0.5f)
            {
                return "PneumaticTrailMetres must be within [0, 0.5] — it is a contact patch, not a wheelbase.";
            }

            if (YawInertiaScale < 0f || YawInertiaScale > 10f)
            {
                return "YawInertiaScale must be within [0, 10].";
            }

            if (LongitudinalTransferShare < 0f || LongitudinalTransferShare > 1f)
            {
                return "LongitudinalTransferShare must be within [0, 1].";
            }

            if (PeakEngineTorque <= 0f)
            {
                return "PeakEngineTorque must be positive.";
            }

            if (EngineInertia <= 0f)
            {
                return "EngineInertia must be positive.";
            }

            if (ThrottleResponseGamma < 0.4f || ThrottleResponseGamma > 2.5f)
            {
                return "ThrottleResponseGamma is outside the range a pedal can usefully take.";
            }

            // Runs before IdleRpm and RedlineRpm are checked on their own. With a non-negative
            // stall speed and RedlineRpm left at zero, this is the message reported.
            if (StallSpeedRpm < IdleRpm || StallSpeedRpm >= RedlineRpm)
            {
                return "StallSpeedRpm must sit between IdleRpm and RedlineRpm.";
            }

            if (IdleRpm <= 0f)
            {
                return "IdleRpm must be positive.";
            }

            if (RedlineRpm <= IdleRpm)
            {
                return "RedlineRpm must be above IdleRpm.";
            }

            if (PeakTorqueRpm <= IdleRpm || PeakTorqueRpm >= RedlineRpm)
            {
                return "PeakTorqueRpm must sit between IdleRpm and RedlineRpm.";
            }

            if (FinalDriveRatio <= 0f)
            {
                return "FinalDriveRatio must be positive.";
            }

            if (ReverseGearRatio <= 0f)
            {
                return "ReverseGearRatio must be positive.";
            }

            if (DrivetrainEfficiency <= 0f || DrivetrainEfficiency > 1f)
            {
                return "DrivetrainEfficiency must be within (0, 1].";
            }

            if (GearRatios == null || GearRatios.Length == 0)
            {
                return "GearRatios is empty.";
            }

            // Comparing adjacent pairs is enough to prove strict decrease across the whole array.
            // Messages are one-based, so a failure at index 2 reads "Gear 3".
            for (var i = 0; i < GearRatios.Length; i++)
            {
                if (GearRatios[i] <= 0f)
                {
                    return $"Gear {i + 1} ratio must be positive.";
                }

                if (i > 0 && GearRatios[i] >= GearRatios[i - 1])
                {
                    return $"Gear {i + 1} must be taller than gear {i}: ratios must strictly decrease.";
                }
            }

            return null;
        }

        /// <summary>
        /// With no gears the index is -1, which GearTopSpeed answers with 0.
        /// </summary>
        public float MaximumSpeed => GearTopSpeed(GearCount - 1);

        /// <summary>
        /// How many forward gears this car has. Zero when none are authored.
        /// </summary>
        public int GearCount => GearRatios != null ? GearRatios.Length : 0;

        /// <summary>Top speed of one forward gear, metres per second.</summary>
        public float GearTopSpeed(int gear)
        {
            // Missing gears and out-of-range indices read as zero speed instead of throwing.
            if (GearRatios == null || gear < 0 || gear >= GearRatios.Length)
            {
                return 0f;
            }

            // Anchored to DrivenWheelRadius, so a bigger rear tyre on a rear-drive car raises
            // every gear's top speed.
            return GearboxModel.TopSpeedForGear(GearRatios[gear], FinalDriveRatio, RedlineRpm, DrivenWheelRadius);
        }

        /// <summary>
        /// Rewrites one gear's ratio so that it reaches <paramref name="topSpeed"/> at redline.
        /// This is the inverse the gearing editor stands on: a number a person can think in.
        /// </summary>
        public void SetGearTopSpeed(int gear, float topSpeed)
        {
            // Bad indices and non-positive speeds leave the ratio untouched. Neighbouring gears
            // are not adjusted, so an edit can break the strict decrease, which Validate then
            // reports.
            if (GearRatios == null || gear < 0 || gear >= GearRatios.Length || topSpeed <= 0f)
            {
                return;
            }

            GearRatios[gear] = GearboxModel.RatioForTopSpeed(topSpeed, FinalDriveRatio, RedlineRpm, DrivenWheelRadius);
        }

        /// <summary>
        /// How much rotational mass one driven wheel actually carries, at the end of the engine's
        /// whole chain: its own, plus the engine's reflected through the gear and final-drive ratios.
        /// </summary>
        public float DrivenWheelInertia(int gear)
        {
            // A negative gear means reverse. A gear past the end of the array, or a null array,
            // uses a ratio of 1.
            var ratio = gear < 0 ? ReverseGearRatio : GearRatios != null && gear < GearRatios.Length ? GearRatios[gear] : 1f;
            return WheelInertia + GearboxModel.ReflectedInertia(EngineInertia, ratio, FinalDriveRatio);
        }

        /// <summary>
        /// Moves the torque peak to the given position between idle and redline.
        /// </summary>
        public void SetPowerband(float band) => PeakTorqueRpm = EngineModel.PeakRpmFor(band, IdleRpm, RedlineRpm);

        /// <summary>Where the torque peak sits between idle and redline, in [0, 1]. Zero is a peak at idle; one is a peak at redline.</summary>
        public float Powerband => RedlineRpm > IdleRpm ? Mathf.Clamp01((PeakTorqueRpm - IdleRpm) / (RedlineRpm - IdleRpm)) : 0f;

        /// <summary>Steering lock in force before setups.</summary>
        public float FactoryLock => FactorySteeringAngleDegrees > 0f ? FactorySteeringAngleDegrees : MaximumSteeringAngleDegrees;

        /// <summary>Factory track width, metres. Distinct from <see cref="FrontTrack"/> because a setup widens the track, and every measurement of "how much has been done" is against this one.</summary>
        public float FactoryTrack => FactoryFrontTrack > 0f ? FactoryFrontTrack : FrontTrack;

        /// <summary>
        /// These defaults apply to negative values as well as zero.
        /// </summary>
        public float LoadSensitivityOrDefault => LoadSensitivity > 0f ? LoadSensitivity : 0.2f;

        public float LateralPlateauOrDefault => LateralPlateauDegrees > 0f ? LateralPlateauDegrees : 12f;

        public float LateralFalloffOrDefault => LateralFalloffDegrees > 0f ? LateralFalloffDegrees : 30f;

        /// <summary>Zero resolves to the default rather than to zero blend.</summary>
        public float KineticFrictionOrDefault => KineticFrictionRatio > 0f ? KineticFrictionRatio : 0.9f;

        /// <summary>Zero resolves to the default rather than to zero grip.</summary>
        public float LongitudinalKineticOrDefault => LongitudinalKineticRatio > 0f ? LongitudinalKineticRatio : 1f;

        /// <summary>Zero resolves to the whole-car scale rather than to zero added weight.</summary>
        public float YawInertiaScaleOrDefault => YawInertiaScale > 0f ? YawInertiaScale : 1f;

        /// <summary>How much track has been added over the factory setting, metres.</summary>
        public float FrontTrackIncrease => FrontTrack - FactoryTrack;

        /// <summary>
        /// Steering lock before any experiments: <see cref="SetupLockDegrees"/> when it has been
        /// recorded, the current lock otherwise.
        /// </summary>
        public float LockBeforeExperiments => SetupLockDegrees > 0f ? SetupLockDegrees : MaximumSteeringAngleDegrees;

        /// <summary>Length the wheels span, metres: the wheelbase plus a radius at each end.</summary>
        public float FootprintLength => Wheelbase + WheelRadius + RadiusFor(WheelId.RearLeft);

        /// <summary>Width the wheels span, metres: the wider of the two axles, tyres included.</summary>
        public float FootprintWidth => Mathf.Max(FrontTrack + WheelWidth, RearTrack + WidthFor(WheelId.RearLeft));

        /// <summary>
        /// Wheel-span area in m². Wheelbase 2.5 with radii of 0.3 gives a length of 3.1; tracks of
        /// 1.5 with 0.2 tyres give a width of 1.7; the area is 5.27.
        /// </summary>
        public float FootprintArea => FootprintLength * FootprintWidth;

        /// <summary>Front yaw-free share of the roll stiffness; zero falls back to the default.</summary>
        public float FrontRollShareOrDefault => FrontRollShare > 0f ? FrontRollShare : 0.45f;

        /// <summary>
        /// Zero means 30 degrees, through LateralFalloffOrDefault.
        /// </summary>
        public float LateralFalloffDegrees;

        /// <summary>
        /// Zero means 12 degrees, through LateralPlateauOrDefault.
        /// </summary>
        public float LateralPlateauDegrees;

        /// <summary>
        /// Zero means 0.2, through LoadSensitivityOrDefault.
        /// </summary>
        public float LoadSensitivity;

        /// <summary>
        /// Zero means 0.45, through FrontRollShareOrDefault.
        /// </summary>
        public float FrontRollShare;

        /// <summary>
        /// Validate accepts 0 to 0.5 metres.
        /// </summary>
        public float PneumaticTrailMetres;

        /// <summary>
        /// Validate accepts 0 to 1, and no default replaces zero.
        /// </summary>
        public float DifferentialLockRatio;

        public float LongitudinalKineticRatio;

        /// <summary>
        /// Validate accepts 0 to 1, and no default replaces zero.
        /// </summary>
        public float LongitudinalTransferShare;

        /// <summary>Static load on one corner, newtons: a quarter of the car's weight.</summary>
        public float StaticCornerLoad => Mass * Mathf.Abs(Physics.gravity.y) / 4f;

        /// <summary>Mean tyre width across the four wheels, metres.</summary>
        public float MeanWheelWidth => (WheelWidth * 2f + WidthFor(WheelId.RearLeft) * 2f) * 0.25f;

        /// <summary>
        /// Static load a wheel is referenced to, newtons: the corner load scaled by how wide this
        /// tyre is against the mean. Falls back to the plain corner load when no width is set.
        /// </summary>
        public float ReferenceLoadFor(WheelId wheel)
        {
            // Wider tyres are referenced to more load. Widths of 0.2 front and 0.3 rear give a
            // mean of 0.25, so a rear wheel is referenced to 1.2 corner loads and a front wheel to
            // 0.8; the four still sum to the car's weight.
            var meanWidth = MeanWheelWidth;
            return meanWidth > 0f ? StaticCornerLoad * (WidthFor(wheel) / meanWidth) : StaticCornerLoad;
        }

        /// <summary>How far each spring sits compressed at rest, metres, limited to the available travel.</summary>
        public float StaticSuspensionCompression => SpringRate <= 0f
            ? 0f
            : Mathf.Clamp(StaticCornerLoad / SpringRate, 0f, SuspensionTravel);

        /// <summary>Height of the body root above the ground at rest, metres.</summary>
        public float RestingRootHeight => WheelRadius + SuspensionRestLength - StaticSuspensionCompression;

        public float TrackFor(WheelId wheel) => WheelIds.IsFront(wheel) ? FrontTrack : RearTrack;

        /// <summary>Where a wheel mounts relative to the body root, in local space.</summary>
        public Vector3 WheelMountLocalPosition(WheelId wheel)
        {
            // Left wheels sit at negative x and front wheels at positive z, each half a track and
            // half a wheelbase from the root.
            var halfTrack = TrackFor(wheel) * 0.5f;
            var lateral = WheelIds.IsLeft(wheel) ? -halfTrack : halfTrack;
            var longitudinal = WheelIds.IsFront(wheel) ? Wheelbase * 0.5f : -Wheelbase * 0.5f;
            // The y offset raises a larger tyre's mount by the radius difference. With a rear of
            // 0.35 against a front of 0.30, the rear mounts 0.05 higher, while RestingRootHeight
            // stays based on the front radius.
            return new Vector3(lateral, RadiusFor(wheel) - WheelRadius, longitudinal);
        }

        /// <summary>
        /// The root rests at RestingRootHeight above the ground, so the offset is the difference
        /// between the two heights. A height of 0.5 with the root at 0.6 puts the centre of mass
        /// 0.1 below the root.
        /// </summary>
        public Vector3 CenterOfMassLocalPosition => new Vector3(0f, CenterOfMassHeight - RestingRootHeight, 0f);

        /// <summary>
        /// Disc inertia at the front radius. InertiaFor gives the per-wheel value.
        /// </summary>
        public float WheelInertia => 0.5f * WheelMass * WheelRadius * WheelRadius;

        /// <summary>
        /// Inertia of the body treated as a solid box of <see cref="BodySize"/>, with the yaw axis
        /// scaled by <see cref="YawInertiaScaleOrDefault"/>.
        /// </summary>
        public Vector3 InertiaTensor
        {
            get
            {
                // Solid-box moments, m/12 times the squares of the other two sides: x is pitch, y
                // is yaw, z is roll. A 1200 kg box 1.8 x 1.4 x 4.2 gives a yaw of 100 * (3.24 +
                // 17.64) = 2088 kg*m² before scaling.
                var k = Mass / 12f;
                var width = BodySize.x;
                var height = BodySize.y;
                var length = BodySize.z;
                return new Vector3(
                    k * (height * height + length * length),
                    k * (width * width + length * length) * YawInertiaScaleOrDefault,
                    k * (width * width + height * height));
            }
        }

        /// <summary>
        /// Validate accepts 0 to 10, and zero reads as 1 through YawInertiaScaleOrDefault.
        /// </summary>
        public float YawInertiaScale;

        /// <summary>
        /// Hidden from the inspector but still serialized. When this is zero, FactoryTrack falls
        /// back to FrontTrack.
        /// </summary>
        [HideInInspector]
        public float FactoryFrontTrack;

        /// <summary>
        /// Hidden but serialized. When this is zero, LockBeforeExperiments falls back to the
        /// current lock.
        /// </summary>
        [HideInInspector]
        public float SetupLockDegrees;
    }
}
