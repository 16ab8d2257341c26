using System;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Powertrain
{
    /// <summary>
    /// Shift scheduling and crankshaft accounting, kept free of UnityEngine.Object
    /// so tests run against the same code the vehicle simulation uses.
    /// </summary>
    public static class GearboxModel
    {
        /// <summary>60 / 2π: RPM for one radian per second.</summary>
        public const float RpmPerRadianPerSecond = 9.549296f;

        public const float DefaultEfficiency = 0.9f;

        /// <summary>Default clutch stall speed.</summary>
        public const float DefaultStallSpeedRpm = 2400f;

        /// <summary>
        /// The engine's crank speed given a single wheel's angular speed, held
        /// above idle and above the clutch's stall speed scaled by the throttle.
        /// </summary>
        public static float EngineRpm(
            float wheelAngularVelocity,
            float gearRatio,
            float finalDriveRatio,
            float idleRpm,
            float stallSpeedRpm = 0f,
            float throttle = 0f)
        {
            // Abs makes crank speed independent of rolling direction. For example, 100 rad/s
            // through 3.0 × 3.5 gives about 10027 rpm.
            float shaftRpm = Mathf.Abs(wheelAngularVelocity) * gearRatio * finalDriveRatio * RpmPerRadianPerSecond;
            // NaN or overflow from the inputs falls back to idle.
            if (!Core.MathUtility.IsFinite(shaftRpm))
            {
                return idleRpm;
            }

            // The clutch slips to stall speed and disengages below it; the shaft
            // cannot drag the engine under it.
            float clutchFloor = stallSpeedRpm * Mathf.Clamp01(Mathf.Abs(throttle));
            // For example, a 2400 rpm stall speed at half throttle keeps the engine at or above
            // 1200 rpm while the shaft turns slower. With the default stall speed of 0, only idle
            // applies.
            return Mathf.Max(shaftRpm, Mathf.Max(idleRpm, clutchFloor));
        }

        /// <summary>
        /// Crankshaft inertia as seen at the drive wheel. Flywheel alone understates
        /// the load on first gear by roughly the square of the overall drop and
        /// lets the engine unwind faster than its bottom end can spin.
        /// </summary>
        public static float ReflectedInertia(float engineInertia, float gearRatio, float finalDriveRatio)
        {
            // Inertia scales with the square of the overall ratio. For example, 3.0 × 3.5 = 10.5
            // multiplies it by 110.25.
            float overall = gearRatio * finalDriveRatio;
            return engineInertia * overall * overall;
        }

        /// <summary>
        /// Road speed at which a gear reaches redline for the given wheel radius.
        /// </summary>
        public static float TopSpeedForGear(
            float gearRatio,
            float finalDriveRatio,
            float redlineRpm,
            float wheelRadius)
        {
            float overall = gearRatio * finalDriveRatio * RpmPerRadianPerSecond;
            // A zero or negative overall ratio returns 0 instead of dividing.
            if (overall <= 1e-6f)
            {
                return 0f;
            }

            // For example, redline 7000, ratio 3.0, final drive 3.5 and radius 0.3 m give 7000 /
            // 100.27 × 0.3 ≈ 20.9 m/s.
            return redlineRpm / overall * wheelRadius;
        }

        /// <summary>
        /// Gear ratio that reaches redline at the given road speed.
        /// </summary>
        public static float RatioForTopSpeed(
            float topSpeed,
            float finalDriveRatio,
            float redlineRpm,
            float wheelRadius)
        {
            float scale = topSpeed * finalDriveRatio * RpmPerRadianPerSecond;
            if (scale <= 1e-6f)
            {
                return 0f;
            }

            // This is the inverse of TopSpeedForGear. Zero or negative speed or final drive
            // returns 0.
            return redlineRpm * wheelRadius / scale;
        }

        /// <summary>
        /// Shallowest gear whose redline clears the given speed; when none does,
        /// the tallest gear.
        /// </summary>
        public static int SelectGear(
            float forwardSpeed,
            float[] gearRatios,
            float finalDriveRatio,
            float redlineRpm,
            float wheelRadius)
        {
            if (gearRatios == null || gearRatios.Length == 0)
            {
                return 0;
            }

            float speed = Mathf.Abs(forwardSpeed);

            // Scans from index 0 and returns the first gear whose top speed is at least the speed.
            // With ratios stored in descending order, that is the lowest such gear.
            for (int index = 0; index < gearRatios.Length; index++)
            {
                if (speed <= TopSpeedForGear(gearRatios[index], finalDriveRatio, redlineRpm, wheelRadius))
                {
                    return index;
                }
            }

            return gearRatios.Length - 1;
        }

        /// <summary>
        /// Torque at the axle for a throttle command. A negative command selects
        /// the reverse ratio; the engine speed follows the driven wheels through
        /// <see cref="EngineRpm"/>.
        /// </summary>
        public static float AxleTorque(
            float throttleCommand,
            float drivenWheelAngularVelocity,
            int gear,
            float[] gearRatios,
            float reverseGearRatio,
            float finalDriveRatio,
            float peakTorque,
            float idleRpm,
            float peakTorqueRpm,
            float redlineRpm,
            float efficiency,
            float stallSpeedRpm,
            out float engineRpm,
            Induction induction = Induction.Atmospheric)
        {
            float command = Mathf.Clamp(throttleCommand, -1f, 1f);

            float gearRatio;
            // Reverse is chosen by the sign of the command alone, whatever the gear. The negative
            // command then makes the returned torque negative.
            if (command < 0f)
            {
                gearRatio = reverseGearRatio;
            }
            else if (gearRatios != null && gearRatios.Length > 0)
            {
                gearRatio = gearRatios[Mathf.Clamp(gear, 0, gearRatios.Length - 1)];
            }
            else
            {
                // With no forward ratios, drive is direct at ratio 1.
                gearRatio = 1f;
            }

            // EngineRpm takes the absolute throttle, so a reverse command raises the clutch floor
            // just as a forward one does.
            engineRpm = EngineRpm(drivenWheelAngularVelocity, gearRatio, finalDriveRatio, idleRpm, stallSpeedRpm, command);

            float crankTorque = EngineModel.Torque(
                engineRpm,
                peakTorque,
                idleRpm,
                peakTorqueRpm,
                redlineRpm,
                EngineModel.DefaultCurveFalloff,
                induction);

            return command * crankTorque * gearRatio * finalDriveRatio * efficiency;
        }
    }
}
