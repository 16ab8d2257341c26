/*
 * Advances a four-wheeled car by one time step, returning a new state and, optionally, per-wheel
 * and drivetrain telemetry, without modifying the state passed in. The main Step probes the ground
 * under every wheel twice: a first pass gathers only suspension compressions for the anti-roll
 * bar, and a second builds each wheel's contact, load and slip. It then resolves pedals, clutch,
 * engine speed and gear, and turns slip into tire forces. Those forces and torques are summed
 * about the mass center and integrated into velocity, position and rotation, with position and
 * rotation using the already updated velocities. A non-finite result makes Step return the input
 * state instead.
 */
using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using MimeLin.Vehicle.Simulation.Powertrain;
using MimeLin.Vehicle.Simulation.Suspension;
using MimeLin.Vehicle.Simulation.Tire;
using UnityEngine;

namespace MimeLin.Simulation
{
    public static class CarSimulation
    {
        /// <summary>
        /// Convenience overload for callers that need no telemetry; it runs the full step and drops
        /// the telemetry.
        /// </summary>
        public static CarState Step(
            in CarState state,
            in CarInput input,
            in SimulationContext context)
        {
            CarStepTelemetry discarded;
            return Step(in state, in input, in context, out discarded);
        }

        public static CarState Step(
            in CarState state,
            in CarInput input,
            in SimulationContext context,
            out CarStepTelemetry telemetry)
        {
            // Telemetry is cleared first so the early return below hands back all-zero telemetry.
            telemetry = default;
            VehicleDefinition definition = context.Definition;
            // A missing definition or a zero or negative step returns the input state unchanged.
            if (definition == null || context.DeltaTime <= 0f)
            {
                return state;
            }

            // Working copy; every field is overwritten below, per-wheel fields index by index.
            CarState next = state;
            Vector3 up = state.Rotation * Vector3.up;
            Vector3 forward = state.Rotation * Vector3.forward;
            Vector3 right = state.Rotation * Vector3.right;
            // Wheel mounts are defined relative to the model root, not the mass center that
            // Position holds.
            Vector3 bodyOrigin = state.BodyOrigin(definition);
            // Steer scales the maximum angle, e.g. Steer 0.5 with a 30 degree maximum gives 15
            // degrees; front wheels use it, rear wheels get 0.
            float steerAngle = input.Steer * definition.MaximumSteeringAngleDegrees;

            // Computed once per step and applied below to the front wheels only, split by side.
            float steeringLoadTransfer = SteeringJacking.LoadTransferNewtons(
                definition.FrontCasterDegrees,
                steerAngle,
                definition.SpringRate,
                definition.StaticCornerLoad);

            // Lateral acceleration in units of gravity, estimated as forward speed times yaw rate.
            // For example, 20 m/s at 0.5 rad/s gives 10 m/s², which over 9.81 is about 1.02; the
            // result is clamped to ±2.
            float lateralAcceleration = Mathf.Clamp(MathUtility.SafeDivide(
                Vector3.Dot(state.LinearVelocity, forward) * state.AngularVelocity.y,
                Mathf.Abs(context.Gravity.y), 0f), -2f, 2f);

            // Downforce is split evenly over four wheels whether or not they touch ground, but
            // only contacting wheels add it to their load.
            float downforcePerWheel = context.ApplyRoadLoad
                ? ResistanceModel.AerodynamicDownforce(state.LinearVelocity.magnitude, definition.AeroDownforceCoefficient) / 4f
                : 0f;

            bool[] hasContact = new bool[4];
            float[] probedCompression = new float[4];
            float contactRollingResistance = 0f;
            // A first pass exists because the anti-roll force on one wheel needs the other wheel
            // on its axle, which the second loop may not have reached yet (front-left, index 0,
            // needs front-right, index 1). The sweep starts one radius above the mount and runs
            // the cast distance plus that radius, the same query the second pass makes.
            for (int index = 0; index < 4; index++)
            {
                WheelId wheelId = (WheelId)index;
                float wheelRadius = definition.RadiusFor(wheelId);
                Vector3 mount = bodyOrigin + state.Rotation * definition.WheelMountLocalPosition(wheelId);
                float sweepRadius = wheelRadius;
                float sweepDistance = SuspensionModel.CastDistance(definition.SuspensionRestLength, wheelRadius) + sweepRadius;
                bool hit =
                    context.GroundProbe.Probe(
                        mount + up * sweepRadius,
                        -up,
                        sweepDistance,
                        out GroundHit probe);
                // A wheel with no hit reports zero compression to its axle partner's anti-roll
                // bar.
                probedCompression[index] = hit
                    ? SuspensionModel.Compression(
                        SuspensionModel.CurrentLength(Vector3.Dot(mount - probe.Point, up), wheelRadius),
                        definition.SuspensionRestLength,
                        definition.SuspensionTravel)
                    : 0f;
            }
            // Second pass: builds each wheel's geometry, load and slip into telemetry, which the
            // force loop below reads back.
            for (int index = 0; index < 4; index++)
            {
                WheelId wheelId = (WheelId)index;
                WheelTelemetry wheel = default;
                float wheelRadius = definition.RadiusFor(wheelId);
                wheel.RadiusMetres = wheelRadius;
                wheel.WidthMetres = definition.WidthFor(wheelId);
                float castDistance = SuspensionModel.CastDistance(definition.SuspensionRestLength, wheelRadius);
                Vector3 mount = bodyOrigin + state.Rotation * definition.WheelMountLocalPosition(wheelId);
                wheel.SteerAngleDegrees = WheelIds.IsFront(wheelId) ? steerAngle : 0f;
                // Camber and its grip scale depend on static geometry, steer angle, side and the
                // lateral acceleration estimate; rear wheels keep 0 degrees and a scale of 1.
                wheel.CamberDegrees = WheelIds.IsFront(wheelId)
                    ? CamberModel.InclinationDegrees(definition.FrontCamberDegrees, definition.FrontCasterDegrees, definition.SteeringAxisInclinationDegrees, wheel.SteerAngleDegrees, WheelIds.IsLeft(wheelId), lateralAcceleration)
                    : 0f;
                wheel.CamberGripScale = WheelIds.IsFront(wheelId)
                    ? CamberModel.GripScale(definition.FrontCamberDegrees, definition.FrontCasterDegrees, definition.SteeringAxisInclinationDegrees, wheel.SteerAngleDegrees, WheelIds.IsLeft(wheelId), lateralAcceleration)
                    : 1f;
                // The wheel's frame is the body frame turned about body up by the steer angle, so
                // rear wheels keep the body axes.
                Quaternion wheelOrientation = Quaternion.AngleAxis(wheel.SteerAngleDegrees, up);
                wheel.Forward = wheelOrientation * forward;
                wheel.Right = wheelOrientation * right;

                float startDistance = wheelRadius;
                wheel.HasContact = context.GroundProbe.Probe(
                    mount + up * startDistance,
                    -up,
                    castDistance + startDistance,
                    out GroundHit probe);
                hasContact[index] = wheel.HasContact;

                // An airborne wheel gets placeholder geometry, with the contact point at full cast
                // distance below the mount, grip 1 and zero load and slip. It still has its spin
                // integrated later, with no tire force.
                if (!wheel.HasContact)
                {
                    wheel.ContactNormal = up;
                    wheel.ContactPoint = mount - up * castDistance;
                    wheel.SurfaceGrip = 1f;
                    // The placeholder contact point lies castDistance below the mount, and the
                    // wheel center sits one radius above it.
                    wheel.WheelCenter = mount - up * (castDistance - wheelRadius);
                    telemetry[index] = wheel;
                    continue;
                }

                wheel.ContactPoint = probe.Point;
                // A non-positive surface grip multiplier is treated as neutral grip 1.
                wheel.SurfaceGrip = probe.GripMultiplier <= 0f ? 1f : probe.GripMultiplier;
                wheel.ContactNormal = probe.Normal;
                // Extra rolling resistance is summed over contacting wheels, with negatives
                // dropped, and averaged over the contact count later.
                contactRollingResistance += Mathf.Max(0f, probe.ExtraRollingResistance);

                float contactLength = SuspensionModel.CurrentLength(
                    Vector3.Dot(mount - probe.Point, up),
                    wheelRadius);
                wheel.Compression = SuspensionModel.Compression(contactLength, definition.SuspensionRestLength, definition.SuspensionTravel);
                // The wheel center never goes above the mount, even when the computed length is
                // negative.
                wheel.WheelCenter = mount - up * Mathf.Max(0f, contactLength);

                // Rigid-body velocity of the contact point; its components along the wheel's own
                // axes give the slip inputs.
                Vector3 groundPointVelocity = VelocityAt(in state, wheel.ContactPoint);
                // The damper reads the mount's velocity along body up, not the contact point's.
                float axisSpeed = Vector3.Dot(VelocityAt(in state, mount), up);
                // Uses first-pass compressions for this wheel and the other wheel on its axle.
                float antiRollForce = AntiRollBar.Force(
                    definition,
                    WheelIds.IsFront(wheelId),
                    probedCompression[index],
                    probedCompression[(int)WheelIds.OtherSideOfAxle(wheelId)]);
                // Spring, damper and anti-roll are clamped so the suspension only pushes, then
                // downforce is added after the clamp. For example, -200 N plus 50 N clamps to 0 N,
                // and 100 N of downforce then gives 100 N.
                wheel.NormalForce = Mathf.Max(0f,
                    SuspensionModel.NormalForce(wheel.Compression, definition.SpringRate, axisSpeed, definition.DamperRate)
                    + antiRollForce)
                    + downforcePerWheel;
                if (WheelIds.IsFront(wheelId))
                {
                    wheel.NormalForce = SteeringJacking.NormalForce(wheel.NormalForce, steeringLoadTransfer, WheelIds.IsLeft(wheelId));
                }
                float longitudinalGroundSpeed = Vector3.Dot(groundPointVelocity, wheel.Forward);
                float lateralGroundSpeed = Vector3.Dot(groundPointVelocity, wheel.Right);

                WheelSpin wheelSpin = state.WheelAngularVelocity;
                // Slip ratio and slip angle both use LowSpeedReference as the speed scale near
                // standstill.
                float surfaceSpeed = SlipCalculator.SurfaceSpeed(wheelSpin[index], wheelRadius);
                wheel.SlipRatio = SlipCalculator.SlipRatio(surfaceSpeed, longitudinalGroundSpeed, definition.LowSpeedReference);
                wheel.SlipAngleRadians = SlipCalculator.SlipAngleRadians(lateralGroundSpeed, longitudinalGroundSpeed, definition.LowSpeedReference);
                wheel.LongitudinalSpeed = longitudinalGroundSpeed;
                wheel.LateralSpeed = lateralGroundSpeed;
                // Combined sliding speed of the patch. For example, a surface speed of 10 m/s over
                // ground at 8 m/s with a lateral speed of 1.5 m/s gives the vector (2, 1.5), of
                // length 2.5 m/s.
                wheel.SlipSpeed = new Vector2(surfaceSpeed - longitudinalGroundSpeed, lateralGroundSpeed).magnitude;
                telemetry[index] = wheel;
            }

            // Signed forward body speed is passed so the pedals can be resolved into throttle and
            // brake requests according to the direction of travel.
            DrivetrainModel.ResolvePedals(input.Throttle, input.Brake, Vector3.Dot(state.LinearVelocity, forward), out float throttleRequest, out float brakeRequest, input.Handbrake);
            // Start-of-step spins in array form, shared by drive distribution, axle torque, driven
            // slip and the spin integration.
            float[] wheelSpinBefore = new float[4];
            for (int index = 0; index < 4; index++)
            {
                wheelSpinBefore[index] = state.WheelAngularVelocity[index];
            }

            // A negative command is treated below as reverse: it forces gear 0 and reports gear
            // -1.
            float throttleCommand = ThrottleMap.Evaluate(throttleRequest, definition.ThrottleResponseGamma);
            // Gear is clamped to 0..GearCount-1, and to 0 when GearCount is zero or less.
            int selectedGear = Mathf.Clamp(state.CurrentGear, 0, Mathf.Max(0, definition.GearCount - 1));
            float clutchTarget = ClutchModel.Coupling(input.Handbrake, definition.Drivetrain, definition.ClutchReengagementPressure);
            telemetry.ClutchCoupling = clutchTarget;
            float commandedCoupling = clutchTarget;
            float previousClamp = Mathf.Clamp01(state.ClutchClamp);
            // The clamp moves at the grab rate when engaging and at the release rate when
            // disengaging. MoveTowards steps by DeltaTime over that time, so with a 0.02 s step
            // and a 0.2 s grab, going from 0 to 1 takes 10 steps.
            float clampTime = commandedCoupling > previousClamp
                ? ClutchModel.GrabSeconds
                : ClutchModel.ReleaseSeconds;
            float coupling = Mathf.MoveTowards(previousClamp, commandedCoupling, context.DeltaTime / clampTime);
            next.ClutchClamp = coupling;
            telemetry.ClutchCoupling = coupling;

            float[] wheelDrive = new float[4];
            // Fills wheelDrive per wheel and outputs kinematicRpm, which the code below treats as
            // the engine speed the driven wheels impose through the selected gear.
            DrivetrainModel.DistributeDriveTorque(
                definition,
                hasContact,
                throttleCommand,
                selectedGear,
                wheelSpinBefore,
                wheelDrive,
                out float kinematicRpm);

            // A zero or negative stored rpm, as in a fresh default state, starts from the
            // kinematic speed.
            float engineRpm = state.EngineRpm > 0f ? state.EngineRpm : kinematicRpm;
            // Clutch torque comes from the speed difference between engine and kinematic rpm,
            // scaled by the current coupling.
            float clutchTorque = ClutchModel.TransmittedTorque(engineRpm, kinematicRpm, coupling, definition, context.DeltaTime);
            engineRpm = FlywheelModel.Advance(engineRpm, throttleCommand, clutchTorque, definition, context.DeltaTime);
            if (engineRpm < kinematicRpm)
            {
                // Coupled at speed, the driven wheels turn the engine: reaching that speed costs the
                // shortfall expressed one way only, against the inertia the engine has. Dissipating
                // it against the wheels as well would spend the same deficit twice.
                float coasting = ClutchModel.TransmittedTorque(kinematicRpm, engineRpm, coupling, definition, context.DeltaTime);
                // Coasting torque over engine inertia gives a change in rad/s for this step,
                // converted to rpm. MoveTowards then lifts the engine toward kinematicRpm without
                // passing it.
                float coastRateDelta = coasting / definition.EngineInertia * context.DeltaTime * GearboxModel.RpmPerRadianPerSecond;
                engineRpm = Mathf.MoveTowards(engineRpm, kinematicRpm, coastRateDelta);
            }

            int previousGear = Mathf.Clamp(state.PreviousGear, 0, Mathf.Max(0, definition.GearCount - 1));
            // On a gear change the engine speed is rescaled by the ratio step. For example, 3000
            // rpm going from a ratio of 2.0 to 1.5 becomes 2250 rpm.
            if (previousGear != selectedGear
                && definition.GearRatios != null
                && definition.GearRatios.Length > 0)
            {
                // Both gear indices are clamped by GearCount, so GearCount must not exceed the
                // GearRatios length.
                float previousRatio = definition.GearRatios[previousGear];
                float nextRatio = definition.GearRatios[selectedGear];
                if (previousRatio > 0f && nextRatio > 0f)
                {
                    engineRpm *= nextRatio / previousRatio;
                }
            }
            // Stored so the next step can detect a shift and rescale rpm.
            next.PreviousGear = (byte)selectedGear;
            next.EngineRpm = engineRpm;

            // A partly engaged clutch transmits a proportional share of every wheel's torque.
            if (coupling < 1f)
            {
                for (int order = 0; order < wheelDrive.Length; order++)
                {
                    wheelDrive[order] *= coupling;
                }
            }

            // Only positive clutch torque adds axle torque to the driven wheels; coasting torque
            // is spent on the engine alone.
            if (clutchTorque > 0f)
            {
                DrivetrainModel.AddAxleTorque(definition, hasContact, selectedGear, clutchTorque, wheelDrive, wheelSpinBefore);
            }

            float bodyGroundForwardSpeed = Vector3.Dot(state.LinearVelocity, forward);
            float bodyGroundLateralSpeed = Vector3.Dot(state.LinearVelocity, right);
            // Driven-wheel slip uses unsigned forward speed, so reversing does not flip its sign.
            float drivenSlip = SlipCalculator.SlipRatio(
                SlipCalculator.SurfaceSpeed(DrivetrainModel.DrivenWheelAngularVelocity(definition.Drivetrain, hasContact, wheelSpinBefore), definition.DrivenWheelRadius),
                Mathf.Abs(bodyGroundForwardSpeed),
                definition.LowSpeedReference);
            DrivingCondition condition = GearPolicy.Condition(
                bodyGroundForwardSpeed,
                GearPolicy.BodySlipAngleDegrees(bodyGroundForwardSpeed, bodyGroundLateralSpeed),
                drivenSlip);
            // While the clutch target is below fully engaged, the gear is held. A negative
            // throttle command selects gear 0. Otherwise GearPolicy chooses from the condition,
            // engine speed, body speed and the gearbox.
            next.CurrentGear = clutchTarget < 1f ? (byte)selectedGear : throttleCommand < 0f ? (byte)0 : (byte)GearPolicy.Next(
                selectedGear, condition, engineRpm, bodyGroundForwardSpeed,
                throttleCommand, definition.GearRatios, definition.FinalDriveRatio,
                definition.RedlineRpm, definition.DrivenWheelRadius);
            telemetry.Gear = throttleCommand < 0f ? -1 : selectedGear;
            telemetry.EngineRpm = engineRpm;
            telemetry.Condition = condition;
            telemetry.ThrottleCommand = throttleCommand;
            // Extra driveline inertia carried by driven wheels beyond a bare wheel, scaled by the
            // clutch target. For example, a driven inertia of 3, a wheel inertia of 1 and a target
            // of 0.5 add 1.
            float drivenInertia = clutchTarget * (definition.DrivenWheelInertia(selectedGear) - definition.WheelInertia);

            // Forces are summed in world space, and torques are taken about state.Position, the
            // mass center.
            Vector3 totalForce = Vector3.zero;
            Vector3 totalTorque = Vector3.zero;
            for (int index = 0; index < 4; index++)
            {
                WheelId wheelId = (WheelId)index;
                WheelTelemetry wheel = telemetry[index];
                float rotationalInertia = definition.InertiaFor(wheelId);
                wheel.DriveTorque = wheelDrive[index];
                wheel.RequestedServiceBrakeTorque = DrivetrainModel.ServiceBrakeTorque(wheelId, brakeRequest, definition.MaximumBrakeTorquePerWheel, definition.FrontBrakeBias);
                // ABS authority multiplies the requested service brake; the handbrake is added
                // afterwards unscaled.
                wheel.AbsAuthority = AntilockBrake.Authority(wheel.SlipRatio, wheel.LongitudinalSpeed, definition.AntilockBrakes, definition.AbsTargetSlipOrDefault);
                wheel.ServiceBrakeTorque = wheel.RequestedServiceBrakeTorque * wheel.AbsAuthority;
                wheel.HandbrakeTorque = DrivetrainModel.HandbrakeTorque(wheelId, input.Handbrake, definition.HandbrakeTorquePerRearWheel);
                wheel.BrakeTorque = wheel.ServiceBrakeTorque + wheel.HandbrakeTorque;

                if (wheel.HasContact)
                {
                    // The friction coefficient combines the base value, the surface grip and the
                    // camber grip scale.
                    TireForceInput tire = new TireForceInput
                    {
                        SlipRatio = wheel.SlipRatio,
                        SlipAngleRadians = wheel.SlipAngleRadians,
                        NormalForce = wheel.NormalForce,
                        GroundSpeed = new Vector2(wheel.LongitudinalSpeed, wheel.LateralSpeed).magnitude,
                        StandstillReference = definition.LowSpeedReference,
                        ReferenceNormalForce = definition.ReferenceLoadFor(wheelId),
                        LoadSensitivity = definition.LoadSensitivityOrDefault,
                        PlateauDegrees = definition.LateralPlateauOrDefault,
                        FalloffDegrees = definition.LateralFalloffOrDefault,
                        KineticRatio = definition.KineticFrictionOrDefault,
                        LongitudinalStiffness = definition.LongitudinalStiffness,
                        CorneringStiffness = definition.CorneringStiffness,
                        FrictionCoefficient = definition.FrictionCoefficient * wheel.SurfaceGrip * wheel.CamberGripScale,
                        SlipSpeed = wheel.SlipSpeed,
                        KineticFrictionRatio = definition.KineticFrictionRatio,
                        FrictionFadeSpeed = definition.FrictionFadeSpeed,
                        LongitudinalKineticRatio = definition.LongitudinalKineticOrDefault
                    };
                    TireForce force = TireForceModel.Evaluate(in tire);
                    wheel.LongitudinalForce = force.Longitudinal;
                    wheel.LateralForce = force.Lateral;
                    wheel.MaximumFrictionForce = force.MaximumForce;
                    wheel.FrictionSaturated = force.Saturated;

                    Vector3 tireForce = wheel.Forward * wheel.LongitudinalForce
                        + wheel.Right * wheel.LateralForce
                        + wheel.ContactNormal * wheel.NormalForce;
                    // A non-finite tire force is dropped from both the force and the torque sums;
                    // the spin integration still reads the longitudinal force.
                    if (MathUtility.IsFinite(tireForce))
                    {
                        totalForce += tireForce;
                        // The tire force acts behind the contact patch's centre by the pneumatic trail;
                        // that offset is the self-aligning moment.
                        Vector3 applicationPoint = wheel.ContactPoint - wheel.Forward * PneumaticTrail(definition, tire);
                        // The lever arm is measured from the mass center to a point shifted back
                        // along the wheel's forward axis by the pneumatic trail.
                        totalTorque += Vector3.Cross(applicationPoint - state.Position, tireForce);
                    }
                }

                // A ref into the working copy, so the indexer writes land in next rather than in a
                // temporary copy.
                ref WheelSpin spinOut = ref next.WheelAngularVelocity;
                // Airborne wheels integrate with zero tire force. Driven wheels carry the extra
                // driveline inertia computed above.
                spinOut[index] = WheelRotationModel.Integrate(
                    wheelSpinBefore[index],
                    wheel.DriveTorque,
                    wheel.BrakeTorque,
                    wheel.HasContact ? wheel.LongitudinalForce : 0f,
                    definition.RadiusFor(wheelId),
                    DrivetrainModel.IsDrivenWheel(definition.Drivetrain, wheelId) ? rotationalInertia + drivenInertia : rotationalInertia,
                    context.DeltaTime);
                // Spin angle in degrees, advanced with the new angular velocity and wrapped into
                // the range 0 to 360.
                next.WheelSpinAngle[index] = Mathf.Repeat(state.WheelSpinAngle[index] + next.WheelAngularVelocity[index] * Mathf.Rad2Deg * context.DeltaTime, 360f);
                telemetry[index] = wheel;
            }

            bool anyContact = false;
            for (int index = 0; index < 4; index++)
            {
                anyContact |= hasContact[index];
            }

            // Drag applies even when airborne; rolling resistance needs at least one contact.
            if (context.ApplyRoadLoad)
            {
                // Resistance acts on the flat velocity.
                Vector3 horizontalVelocity = FlattenToGround(state.LinearVelocity);
                totalForce += ResistanceModel.AerodynamicDragForce(horizontalVelocity, definition.AeroDragCoefficient);
                if (anyContact)
                {
                    int contactCount = 0;
                    for (int index = 0; index < hasContact.Length; index++)
                    {
                        if (hasContact[index]) contactCount++;
                    }
                    // The base coefficient is scaled by the mean extra resistance of the
                    // contacting wheels. For example, 0.015 with extras summing to 0.6 over 3
                    // contacts gives 0.015 × 1.2 = 0.018. anyContact guarantees a count of at
                    // least 1.
                    float rollingResistanceCoefficient = definition.RollingResistanceCoefficient
                        * (1f + contactRollingResistance / contactCount);
                    // Rolling resistance is sized from the whole mass times gravity, not from the
                    // summed wheel loads.
                    totalForce += ResistanceModel.RollingResistanceForce(
                        horizontalVelocity,
                        definition.Mass,
                        Mathf.Abs(context.Gravity.y), rollingResistanceCoefficient, context.DeltaTime);
                }
            }

            // Gravity is added directly; support against it comes only from the tire normal
            // forces.
            Vector3 linearAcceleration = totalForce / definition.Mass + context.Gravity;
            next.LinearVelocity = state.LinearVelocity + linearAcceleration * context.DeltaTime;
            // Position advances with the updated velocity, and rotation likewise uses the updated
            // angular velocity.
            next.Position = state.Position + next.LinearVelocity * context.DeltaTime;
            next.AngularVelocity = IntegrateAngularVelocity(in state, totalTorque, in context);
            next.Rotation = IntegrateRotation(state.Rotation, next.AngularVelocity, context.DeltaTime);
            // Any non-finite field discards the whole step, including wheel spin, gear and engine,
            // and returns the previous state.
            if (!next.IsFinite()) return state;
            // When held on the grid, everything except pose and body velocity still advances.
            if (!context.HeldOnGrid) return next;
            return HoldOnGrid(in state, in next);
        }

        /// <summary>
        /// How far behind the contact patch's centre a sideways force acts, in metres.
        /// </summary>
        /// <remarks>
        /// This is the self-aligning moment's lever arm: a sideways force applied at the centre of
        /// the patch contributes none about it, so with none nothing returns a car once its rear
        /// steps out. It shrinks towards zero as the patch slides into its fully developed falloff,
        /// where the lateral force has reached the whole of the load available to it.
        /// </remarks>
        private static float PneumaticTrail(VehicleDefinition definition, in TireForceInput tire)
        {
            float configured = definition.PneumaticTrailMetres;
            // Returns no trail when none is configured, when cornering stiffness is zero or less,
            // or when the slip angle is not finite.
            if (configured <= 0f || tire.CorneringStiffness <= 0f || !MathUtility.IsFinite(tire.SlipAngleRadians))
            {
                return 0f;
            }

            // The slip angle at which a linear cornering force would reach the friction limit. For
            // example, a friction coefficient of 1, a 4000 N load and a stiffness of 80000 give
            // 0.05 rad.
            float saturationSlipRadians = tire.FrictionCoefficient * tire.NormalForce / tire.CorneringStiffness;
            if (saturationSlipRadians <= 0f)
            {
                // With no friction or no load, the full configured trail is kept.
                return configured;
            }

            // The trail shrinks linearly to zero at the saturation slip. In the example above, a
            // slip angle of 0.025 rad halves it.
            return configured * (1f - Mathf.Clamp01(Mathf.Abs(tire.SlipAngleRadians) / saturationSlipRadians));
        }

        /// <summary>
        /// Restores the previous pose and zeroes body velocities, while engine speed, gear, clutch
        /// and wheel spin come from the stepped state.
        /// </summary>
        private static CarState HoldOnGrid(in CarState before, in CarState stepped)
        {
            // Keep the tires' rolling phase advancing so the casing keeps turning on the grid.
            CarState held = stepped;
            held.Position = before.Position;
            held.Rotation = before.Rotation;
            held.LinearVelocity = Vector3.zero;
            held.AngularVelocity = Vector3.zero;
            return held;
        }

        private static float RestingSuspensionLength(VehicleDefinition definition)
        {
            return definition.SuspensionRestLength - definition.StaticSuspensionCompression;
        }

        /// <summary>
        /// Removes the world vertical component, not the body-up component, so on a slope some
        /// velocity along the slope is removed too.
        /// </summary>
        private static Vector3 FlattenToGround(Vector3 velocity)
        {
            return new Vector3(velocity.x, 0f, velocity.z);
        }

        private static Vector3 YawOnly(Vector3 angularVelocity)
        {
            return new Vector3(0f, angularVelocity.y, 0f);
        }

        /// <summary>
        /// Rigid-body point velocity, v + ω × r, with r measured from the mass center.
        /// </summary>
        public static Vector3 VelocityAt(in CarState state, Vector3 worldPoint)
        {
            return state.LinearVelocity + Vector3.Cross(state.AngularVelocity, worldPoint - state.Position);
        }

        /// <summary>
        /// Treats inertia as diagonal in body axes: torque and angular velocity are moved into the
        /// body frame, integrated per axis, damped, and rotated back to world space.
        /// </summary>
        private static Vector3 IntegrateAngularVelocity(
            in CarState state,
            Vector3 worldTorque,
            in SimulationContext context)
        {
            Vector3 inertia = context.Definition.InertiaTensor;
            // Any non-positive inertia component makes the method ignore torque and damping and
            // return the current angular velocity.
            if (inertia.x <= 0f || inertia.y <= 0f || inertia.z <= 0f)
            {
                return state.AngularVelocity;
            }

            Quaternion inverseRotation = Quaternion.Inverse(state.Rotation);
            Vector3 bodyTorque = inverseRotation * worldTorque;
            Vector3 bodyAngularVelocity = inverseRotation * state.AngularVelocity;
            bodyAngularVelocity += new Vector3(
                bodyTorque.x / inertia.x,
                bodyTorque.y / inertia.y,
                bodyTorque.z / inertia.z) * context.DeltaTime;

            // Linear damping factor clamped to 0..1. For example, a damping of 0.5 at a 0.02 s
            // step gives 0.99, and a product of damping and step of 1 or more stops rotation.
            bodyAngularVelocity *= Mathf.Clamp01(1f - context.AngularDamping * context.DeltaTime);
            return state.Rotation * bodyAngularVelocity;
        }

        /// <summary>
        /// Applies one axis-angle rotation of |ω|·dt about the world-space ω axis, premultiplied
        /// because ω is in world space, then renormalized.
        /// </summary>
        private static Quaternion IntegrateRotation(Quaternion rotation, Vector3 angularVelocity, float deltaTime)
        {
            float magnitude = angularVelocity.magnitude;
            // Near-zero rates return the rotation unchanged, which avoids dividing by a vanishing
            // magnitude to get the axis.
            if (magnitude < 0.0000001f)
            {
                return rotation;
            }

            Quaternion delta = Quaternion.AngleAxis(magnitude * Mathf.Rad2Deg * deltaTime, angularVelocity / magnitude);
            return (delta * rotation).normalized;
        }
    }
}
