using System;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Powertrain
{
    /// <summary>
    /// Pure layout and distribution rules between the powertrain and the wheel
    /// hubs. Kept free of UnityEngine.Object dependencies so tests exercise the
    /// same code that runs in the simulation.
    /// </summary>
    public static class DrivetrainModel
    {
        /// <summary>
        /// At rest the driver still selects First gear, so road speed cannot decide
        /// direction. Below this creep speed a brake request is read as a reverse
        /// demand.
        /// </summary>
        public const float ReverseEngagementSpeedMetresPerSecond = 0.5f;

        /// <summary>
        /// Slip between the two driven wheels at which the differential bias is at
        /// its full share.
        /// </summary>
        public const float DifferentialReferenceSlipRadiansPerSecond = 20f;

        /// <summary>
        /// Share of the peak axle torque the locking clutches can move between the
        /// driven wheels.
        /// </summary>
        public const float LockingShareOfAxleTorque = 0.2f;

        /// <summary>
        /// Any drivetrain other than FrontWheelDrive is treated as driving the rear wheels, so this
        /// tests exactly one axle.
        /// </summary>
        public static bool IsDrivenWheel(Drivetrain drivetrain, WheelId wheel)
        {
            return drivetrain == Drivetrain.FrontWheelDrive
                ? WheelIds.IsFront(wheel)
                : WheelIds.IsRear(wheel);
        }

        /// <summary>
        /// True when the driven wheels include the rear axle.
        /// </summary>
        public static bool HandbrakeDeclutches(Drivetrain drivetrain)
        {
            // Checking both rear wheels keeps the answer tied to IsDrivenWheel rather than to a
            // second copy of the drivetrain rule.
            return IsDrivenWheel(drivetrain, WheelId.RearLeft)
                   || IsDrivenWheel(drivetrain, WheelId.RearRight);
        }

        /// <summary>
        /// Mean angular speed of the driven wheels that carry ground. An airborne
        /// driven wheel does not load the shaft, so it must not feed the gearbox
        /// or the drivetrain brake.
        /// </summary>
        public static float DrivenWheelAngularVelocity(
            Drivetrain drivetrain,
            bool[] wheelHasContact,
            float[] wheelAngularVelocity)
        {
            if (wheelHasContact == null)
            {
                throw new ArgumentNullException(nameof(wheelHasContact));
            }

            if (wheelAngularVelocity == null)
            {
                throw new ArgumentNullException(nameof(wheelAngularVelocity));
            }

            float total = 0.0f;
            int contacts = 0;

            // There is no length check here, so arrays shorter than WheelIds.Count throw on
            // indexing.
            for (int index = 0; index < WheelIds.Count; index++)
            {
                var wheel = (WheelId)index;
                if (!IsDrivenWheel(drivetrain, wheel) || !wheelHasContact[index])
                {
                    continue;
                }

                // Magnitudes are averaged so reverse spin still reports shaft speed. Grounded
                // speeds 10 and -12 rad/s give 11, not -1.
                total += Mathf.Abs(wheelAngularVelocity[index]);
                contacts++;
            }

            // With no driven wheel on the ground this returns 0 rather than dividing by zero.
            return contacts == 0 ? 0.0f : total / contacts;
        }

        /// <summary>
        /// Splits the pedals into the commands the gearbox and the brake actually
        /// use. At near-zero road speed a pressed brake with no throttle is a
        /// demand to reverse instead. A held handbrake vetoes the reverse demand.
        /// </summary>
        public static void ResolvePedals(
            float throttleInput,
            float brakeInput,
            float forwardSpeed,
            out float throttle,
            out float brake,
            float handbrakeInput = 0.0f)
        {
            float forward = Mathf.Clamp01(throttleInput);
            float pressed = Mathf.Clamp01(brakeInput);
            // Reverse needs all four: brake pressed, throttle released, handbrake off, and speed
            // at or below creep. A negative forwardSpeed also qualifies, so holding the brake
            // while rolling backwards keeps reversing.
            bool reverse = pressed > 0.0f
                           && forward <= 0.0f
                           && Mathf.Clamp01(handbrakeInput) <= 0.0f
                           && forwardSpeed <= ReverseEngagementSpeedMetresPerSecond;

            // In reverse the brake pedal becomes negative throttle and the service brake is
            // released, so the two never act together. Brake 0.6 at 0.2 m/s gives throttle -0.6
            // and brake 0.
            throttle = reverse ? -pressed : forward;
            brake = reverse ? 0.0f : pressed;
        }

        /// <summary>
        /// Scales a crank torque by the gear, the final drive and the transmission
        /// efficiency, routes it through <see cref="DistributeAxleTorque"/> and adds
        /// the result to <paramref name="driveTorque"/>. Passing
        /// <paramref name="wheelAngularVelocity"/> with a non-zero
        /// <c>DifferentialLockRatio</c> engages the torque bias.
        /// </summary>
        public static void AddAxleTorque(
            VehicleDefinition definition,
            bool[] wheelHasContact,
            int gear,
            float crankTorque,
            float[] driveTorque,
            float[] wheelAngularVelocity = null)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            if (driveTorque == null)
            {
                throw new ArgumentNullException(nameof(driveTorque));
            }

            float[] ratios = definition.GearRatios;
            // The gear is clamped into the ratio table: a negative gear uses the first ratio and
            // one past the top uses the last. With no table the drive is direct (1.0).
            float gearRatio = ratios != null && ratios.Length > 0
                ? ratios[Mathf.Clamp(gear, 0, ratios.Length - 1)]
                : 1.0f;

            // For example, 200 Nm × 3.0 × 3.5 × 0.85 gives 1785 Nm at the axle.
            float axleTorque = crankTorque
                               * gearRatio
                               * definition.FinalDriveRatio
                               * definition.DrivetrainEfficiency;

            // DistributeAxleTorque zeroes its output, so it writes into a scratch array. Summing
            // that array afterwards lets several torque sources accumulate in driveTorque.
            float[] added = new float[driveTorque.Length];
            DistributeAxleTorque(
                definition.Drivetrain,
                wheelHasContact,
                axleTorque,
                added,
                definition.DifferentialLockRatio,
                wheelAngularVelocity,
                LockingCapacity(definition, gear));

            for (int index = 0; index < driveTorque.Length; index++)
            {
                driveTorque[index] += added[index];
            }
        }

        /// <summary>
        /// Spreads the axle torque across the driven wheels that carry ground.
        /// An airborne driven wheel does not soak up torque - the remaining wheels
        /// carry it.
        /// </summary>
        public static void DistributeAxleTorque(
            Drivetrain drivetrain,
            bool[] wheelHasContact,
            float axleTorque,
            float[] driveTorque,
            float lockRatio = 0.0f,
            float[] wheelAngularVelocity = null,
            float lockingCapacity = 0.0f)
        {
            if (wheelHasContact == null)
            {
                throw new ArgumentNullException(nameof(wheelHasContact));
            }

            if (driveTorque == null)
            {
                throw new ArgumentNullException(nameof(driveTorque));
            }

            // Both arrays must hold at least four entries, because the loops below index them
            // without further checks.
            if (wheelHasContact.Length < WheelIds.Count)
            {
                throw new ArgumentException("Expected four contact flags.", nameof(wheelHasContact));
            }

            if (driveTorque.Length < WheelIds.Count)
            {
                throw new ArgumentException("Expected four torque slots.", nameof(driveTorque));
            }

            // All slots are cleared first, so non-driven and airborne wheels never keep torque
            // from an earlier call.
            for (int index = 0; index < WheelIds.Count; index++)
            {
                driveTorque[index] = 0.0f;
            }

            int drivenContacts = 0;
            for (int index = 0; index < WheelIds.Count; index++)
            {
                if (IsDrivenWheel(drivetrain, (WheelId)index) && wheelHasContact[index])
                {
                    drivenContacts++;
                }
            }

            // With no driven wheel on the ground the axle torque is dropped, and every slot stays
            // 0.
            if (drivenContacts == 0)
            {
                return;
            }

            // Open split: 1000 Nm over two grounded wheels gives 500 each, and a single grounded
            // wheel takes all 1000.
            float open = axleTorque / drivenContacts;
            for (int index = 0; index < WheelIds.Count; index++)
            {
                if (IsDrivenWheel(drivetrain, (WheelId)index) && wheelHasContact[index])
                {
                    driveTorque[index] = open;
                }
            }

            BiasTowardsTheSlowerWheel(
                drivetrain,
                wheelHasContact,
                axleTorque,
                driveTorque,
                lockRatio,
                wheelAngularVelocity,
                lockingCapacity);
        }

        /// <summary>
        /// Differential lock and LSD. With exactly two driven wheels on the ground,
        /// the faster wheel hands part of its share to the slower one in proportion
        /// to their slip, and the locking clutches move a further share bounded by
        /// <paramref name="lockingCapacity"/>.
        /// </summary>
        private static void BiasTowardsTheSlowerWheel(
            Drivetrain drivetrain,
            bool[] wheelHasContact,
            float axleTorque,
            float[] driveTorque,
            float lockRatio,
            float[] wheelAngularVelocity,
            float lockingCapacity)
        {
            // Without a lock ratio or wheel speeds the open split stands.
            if (lockRatio <= 0.0f || wheelAngularVelocity == null)
            {
                return;
            }

            int first = -1;
            int second = -1;
            for (int index = 0; index < WheelIds.Count; index++)
            {
                if (!IsDrivenWheel(drivetrain, (WheelId)index) || !wheelHasContact[index])
                {
                    continue;
                }

                if (first < 0)
                {
                    first = index;
                }
                else if (second < 0)
                {
                    second = index;
                }
                else
                {
                    // A third grounded driven wheel leaves the open split untouched; the bias
                    // handles exactly two wheels.
                    return;
                }
            }

            // A lone grounded wheel already carries the whole axle torque, so there is nothing to
            // move.
            if (second < 0)
            {
                return;
            }

            // The sign is positive when the lower-indexed wheel spins faster, and the torque then
            // moves towards the higher-indexed one.
            float slipRadiansPerSecond = wheelAngularVelocity[first] - wheelAngularVelocity[second];
            if (!Core.MathUtility.IsFinite(slipRadiansPerSecond))
            {
                return;
            }

            // With lockRatio 0.5 and 10 rad/s of slip, bias = 0.5 × 10 / 20 = 0.25.
            float bias = Mathf.Clamp(
                Mathf.Clamp01(lockRatio) * slipRadiansPerSecond / DifferentialReferenceSlipRadiansPerSecond,
                -1.0f,
                1.0f);
            float half = axleTorque * 0.5f;
            // These two lines overwrite the open split and still sum to axleTorque. Using
            // Abs(half) ties the direction to slip, not to torque sign. For 1000 Nm and bias 0.25
            // the split is 375 / 625. For -1000 Nm it is -625 / -375, so the faster wheel takes
            // more of the negative torque.
            driveTorque[first] = half - Mathf.Abs(half) * bias;
            driveTorque[second] = half + Mathf.Abs(half) * bias;

            if (lockingCapacity <= 0.0f)
            {
                return;
            }

            // The locking transfer also conserves the total. With capacity 400 Nm, lockRatio 0.5
            // and slip ratio 0.5 it moves a further 100 Nm, turning 375 / 625 into 275 / 725.
            float locking = Mathf.Clamp01(lockRatio)
                            * lockingCapacity
                            * Mathf.Clamp(slipRadiansPerSecond / DifferentialReferenceSlipRadiansPerSecond, -1.0f, 1.0f);
            driveTorque[first] -= locking;
            driveTorque[second] += locking;
        }

        /// <summary>
        /// Drives the axle from one reading of the traction wheels: the engine
        /// speed follows the mean speed of the driven wheels on the ground, and
        /// the resulting axle torque is spread across them.
        /// </summary>
        public static void DistributeDriveTorque(
            VehicleDefinition definition,
            bool[] wheelHasContact,
            float throttleCommand,
            int gear,
            float[] wheelAngularVelocity,
            float[] driveTorque,
            out float engineRpm)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            // Engine speed follows only the grounded driven wheels, so an airborne wheel spinning
            // up does not drag the rpm.
            float drivenSpeed = DrivenWheelAngularVelocity(definition.Drivetrain, wheelHasContact, wheelAngularVelocity);

            float axleTorque = GearboxModel.AxleTorque(
                throttleCommand,
                drivenSpeed,
                gear,
                definition.GearRatios,
                definition.ReverseGearRatio,
                definition.FinalDriveRatio,
                definition.PeakEngineTorque,
                definition.IdleRpm,
                definition.PeakTorqueRpm,
                definition.RedlineRpm,
                definition.DrivetrainEfficiency,
                definition.StallSpeedRpm,
                out engineRpm,
                definition.Induction);

            // Unlike AddAxleTorque, this overwrites driveTorque rather than adding to it.
            DistributeAxleTorque(
                definition.Drivetrain,
                wheelHasContact,
                axleTorque,
                driveTorque,
                definition.DifferentialLockRatio,
                wheelAngularVelocity,
                LockingCapacity(definition, gear));
        }

        /// <summary>
        /// Torque the locking clutches can move between the driven wheels: a share
        /// of the peak engine torque as it arrives at the axle in the given gear.
        /// </summary>
        public static float LockingCapacity(VehicleDefinition definition, int gear)
        {
            // A missing definition means no locking here, rather than an exception.
            if (definition == null)
            {
                return 0.0f;
            }

            float[] ratios = definition.GearRatios;
            float gearRatio = ratios != null && ratios.Length > 0
                ? ratios[Mathf.Clamp(gear, 0, ratios.Length - 1)]
                : 1.0f;

            // Same gear clamp as AddAxleTorque. For example, 0.2 × 300 Nm × 3.0 × 3.5 × 0.85 gives
            // 535.5 Nm. A negative peak torque yields 0.
            return LockingShareOfAxleTorque
                   * Mathf.Max(0.0f, definition.PeakEngineTorque)
                   * gearRatio
                   * definition.FinalDriveRatio
                   * definition.DrivetrainEfficiency;
        }

        /// <summary>
        /// Total brake torque on a wheel: the service brake plus the handbrake.
        /// </summary>
        public static float BrakeTorque(
            WheelId wheel,
            float brakeInput,
            float handbrakeInput,
            float maximumBrakeTorquePerWheel,
            float frontBrakeBias,
            float handbrakeTorquePerRearWheel)
        {
            return ServiceBrakeTorque(wheel, brakeInput, maximumBrakeTorquePerWheel, frontBrakeBias)
                   + HandbrakeTorque(wheel, handbrakeInput, handbrakeTorquePerRearWheel);
        }

        /// <summary>
        /// Service brake torque on a wheel. The bias splits twice the per-wheel
        /// maximum between the front and the rear axle.
        /// </summary>
        public static float ServiceBrakeTorque(
            WheelId wheel,
            float brakeInput,
            float maximumBrakeTorquePerWheel,
            float frontBrakeBias)
        {
            float pressed = Mathf.Clamp01(brakeInput);
            float bias = Mathf.Clamp01(frontBrakeBias);
            // A bias of 0.5 gives each wheel exactly its per-wheel maximum. A bias of 0.6 gives
            // front wheels 1.2× and rear wheels 0.8×, keeping the four-wheel total constant.
            float share = WheelIds.IsFront(wheel) ? bias * 2.0f : (1.0f - bias) * 2.0f;
            return pressed * maximumBrakeTorquePerWheel * share;
        }

        /// <summary>
        /// The handbrake acts on the rear wheels only.
        /// </summary>
        public static float HandbrakeTorque(WheelId wheel, float handbrakeInput, float handbrakeTorquePerRearWheel)
        {
            if (!WheelIds.IsRear(wheel))
            {
                return 0.0f;
            }

            return Mathf.Clamp01(handbrakeInput) * handbrakeTorquePerRearWheel;
        }
    }
}
