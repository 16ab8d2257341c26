using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Powertrain;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// HUD reads of a simulated car: engine revs, road speed, selected gear, and a gear label.
    /// Values come only from <see cref="CarState" /> and <see cref="VehicleDefinition" />, so
    /// every consumer of the same tick sees the same gauge.
    /// </summary>
    public readonly struct PowertrainReadout
    {
        public readonly float ForwardSpeed;
        public readonly int Gear;
        public readonly float EngineRpm;
        public readonly float RevFraction;

        public PowertrainReadout(float forwardSpeed, int gear, float engineRpm, float revFraction)
        {
            ForwardSpeed = forwardSpeed;
            Gear = gear;
            EngineRpm = engineRpm;
            RevFraction = revFraction;
        }

        /// <summary>
        /// Multiplying by 3.6 converts m/s to km/h, so 10 m/s reads 36. Abs makes reversing read as
        /// a positive speed.
        /// </summary>
        public float SpeedKilometresPerHour => Mathf.Abs(ForwardSpeed) * 3.6f;

        /// <summary>
        /// Gear is zero-based, so gear 0 shows "1" and -1 shows "R".
        /// </summary>
        public string GearLabel => Gear < 0 ? "R" : (Gear + 1).ToString();

        /// <summary>
        /// Fills RPM when the step left it at zero (e.g. non-simulated samples) from the gearbox
        /// model, using the driven wheels' spin and the selected ratio.
        /// </summary>
        public static PowertrainReadout From(VehicleDefinition definition, in CarState state, float throttle = 0f)
        {
            if (definition == null)
            {
                // With no definition the readout is all zeros, so the label shows "1" and not "R".
                return new PowertrainReadout(0f, 0, 0f, 0f);
            }

            // Average spin magnitude of the driven axle's two wheels.
            bool frontDriven = definition.Drivetrain == Drivetrain.FrontWheelDrive;
            // Every drivetrain except FrontWheelDrive reads wheels 2 and 3.
            float wheelSpin = 0.5f * (Mathf.Abs(state.WheelAngularVelocity[frontDriven ? 0 : 2])
                                    + Mathf.Abs(state.WheelAngularVelocity[frontDriven ? 1 : 3]));

            float forwardSpeed = state.ForwardSpeed;
            // Reverse comes from road speed, not CurrentGear. Below -0.5 m/s it shows "R", so a
            // car creeping backward near rest still shows a forward gear.
            bool reverse = forwardSpeed < -0.5f;
            // The clamp keeps the index inside GearRatios. With GearCount 0 it clamps to 0, and
            // the ratio below falls back to 1.
            int gear = reverse ? -1 : Mathf.Clamp(state.CurrentGear, 0, Mathf.Max(0, definition.GearCount - 1));
            float ratio = reverse ? definition.ReverseGearRatio : (definition.GearCount > 0 ? definition.GearRatios[gear] : 1f);
            // A positive RPM from the step always wins. The gearbox model fills in only when the
            // stored value is zero or negative.
            float engineRpm = state.EngineRpm > 0f
                ? state.EngineRpm
                : GearboxModel.EngineRpm(wheelSpin, ratio, definition.FinalDriveRatio,
                    definition.IdleRpm, definition.StallSpeedRpm, throttle);
            float redline = definition.RedlineRpm;
            // Redline at or below zero gives a fraction of 0 instead of dividing. Otherwise 6000
            // rpm against an 8000 redline gives 0.75, and anything past redline clamps to 1.
            float fraction = redline > 0f ? Mathf.Clamp01(engineRpm / redline) : 0f;
            return new PowertrainReadout(forwardSpeed, gear, engineRpm, fraction);
        }
    }
}
