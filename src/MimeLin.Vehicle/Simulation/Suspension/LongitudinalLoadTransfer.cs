using MimeLin.Core;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Suspension
{
    /// <summary>Fore-aft half of the load-transfer model; the simulator keeps the live body acceleration so braking and wheel spin both unload the axle they act on.</summary>
    public static class LongitudinalLoadTransfer
    {
        /// <summary>
        /// Each wheel always keeps at least 35% of its static load, however hard the transfer.
        /// </summary>
        public const float MaximumUnloadShare = 0.65f;

        /// <summary>
        /// Acceleration estimate for the suspension pass, which runs ahead of the body integration this step: what the fresh drive
        /// force would deliver and what braking would take, bounded by the friction limit rather than by either term alone.
        /// </summary>
        public static float AccelerationEstimate(
            VehicleDefinition definition,
            in MimeLin.Simulation.CarState state,
            in Core.CarInput input,
            Vector3 forward)
        {
            // A missing or massless definition gives zero acceleration, and therefore no transfer.
            if (definition == null || definition.Mass <= 0f)
            {
                return 0f;
            }

            float forwardSpeed = Vector3.Dot(state.LinearVelocity, forward);

            // Drive torque from the driven wheels' current spin rather than from throttle alone.
            float drivenSpin = DrivenAxleSpeed(definition, in state);
            float torque = Powertrain.GearboxModel.AxleTorque(
                Mathf.Clamp01(input.Throttle),
                drivenSpin,
                state.CurrentGear,
                definition.GearRatios,
                definition.ReverseGearRatio,
                definition.FinalDriveRatio,
                definition.PeakEngineTorque,
                definition.IdleRpm,
                definition.PeakTorqueRpm,
                definition.RedlineRpm,
                definition.DrivetrainEfficiency,
                definition.StallSpeedRpm,
                out _,
                definition.Induction);

            // This is the grip of two wheels at static load. For example, μ 1.0 at 4000 N per
            // corner gives 8000 N, bounding the drive force either way.
            float tireGripForce = definition.FrictionCoefficient * definition.StaticCornerLoad * 2f;
            float driveForce = Mathf.Clamp(
                MathUtility.SafeDivide(torque, definition.DrivenWheelRadius, 0f),
                -tireGripForce,
                tireGripForce);

            float speed = state.LinearVelocity.magnitude;
            float resistance = definition.RollingResistanceCoefficient * definition.Mass * 9.81f
                + definition.AeroDragCoefficient * speed * speed;
            // Brake torque from all four wheels is converted through the driven wheel radius. The
            // 0.01 m floor prevents dividing by a zero radius.
            float brakeForce = Mathf.Clamp01(input.Brake) * definition.MaximumBrakeTorquePerWheel * 4f
                / Mathf.Max(0.01f, definition.DrivenWheelRadius);

            // Resistance and braking oppose travel. At exactly zero speed both are dropped, so a
            // car held on the brake is not pushed backwards.
            float brakingSign = forwardSpeed == 0f ? 0f : Mathf.Sign(forwardSpeed);
            // Braking is capped at four wheels' worth of static grip.
            float net = driveForce - brakingSign * (resistance + Mathf.Min(brakeForce, tireGripForce * 2f));
            float acceleration = MathUtility.SafeDivide(net, definition.Mass, 0f);

            // The result stays within μg, so μ 1.0 bounds it to ±9.81 m/s².
            float limit = definition.FrictionCoefficient * 9.81f;
            return Mathf.Clamp(acceleration, -limit, limit);
        }

        /// <summary>
        /// All driven wheels are averaged whether or not they touch the ground.
        /// WheelAngularVelocity must hold at least four entries.
        /// </summary>
        private static float DrivenAxleSpeed(VehicleDefinition definition, in MimeLin.Simulation.CarState state)
        {
            float speed = 0f;
            int driven = 0;
            for (int wheel = 0; wheel < 4; wheel++)
            {
                if (Powertrain.DrivetrainModel.IsDrivenWheel(definition.Drivetrain, (Config.WheelId)wheel))
                {
                    speed += Mathf.Abs(state.WheelAngularVelocity[wheel]);
                    driven++;
                }
            }

            return driven > 0 ? speed / driven : 0f;
        }

        /// <returns>Load moved onto each rear wheel and off each front wheel, negative under braking.</returns>
        public static float TransferNewtons(VehicleDefinition definition, float longitudinalAcceleration)
        {
            if (definition == null)
            {
                return 0f;
            }

            // m·a·h / L, then halved per wheel. For example, 1200 kg × 3 m/s² × 0.5 m / 2.5 m =
            // 720 N, or 360 N per wheel. A zero wheelbase gives 0.
            float total = MathUtility.SafeDivide(
                definition.Mass * longitudinalAcceleration * definition.CenterOfMassHeight,
                definition.Wheelbase,
                0f);
            return total * 0.5f;
        }

        public static float NormalForce(float staticLoad, float transferNewtons, bool isFrontWheel)
        {
            // Accelerating shifts load to the rear, braking shifts it to the front.
            float signed = isFrontWheel ? -transferNewtons : transferNewtons;
            // For example, a static load of 4000 N with a 3000 N front unload would leave 1000 N;
            // the floor raises it to 1400 N.
            return Mathf.Max(staticLoad * (1f - MaximumUnloadShare), staticLoad + signed);
        }
    }
}
