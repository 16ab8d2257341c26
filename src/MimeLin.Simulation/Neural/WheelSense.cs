using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Simulation.Neural
{
    /// <summary>
    /// What each of the four tyres tells the body, four numbers a wheel:
    ///   0  share of the grip in use,
    ///   1  the load on that corner over a quarter of the car's weight,
    ///   2  the slip ratio over <see cref="SlipRatioScale"/>,
    ///   3  the slip angle over <see cref="SlipAngleScaleDegrees"/>.
    /// </summary>
    public sealed class WheelSense
    {
        public const int Length = 16;
        public const float SlipAngleScaleDegrees = 20f;
        public const float SlipRatioScale = 0.35f;

        /// <summary>
        /// A corner carrying a quarter of the car's weight reads as 1.
        /// </summary>
        public static void Read(in CarStepTelemetry telemetry, float massKilograms, float[] into, int at)
        {
            // For example, 1200 kg gives about 2943 N per corner. The floor of 1 N keeps a zero
            // mass from dividing by zero.
            float reference = Mathf.Max(1f, massKilograms * 9.81f * 0.25f);
            Write(telemetry.FrontLeft, reference, into, at);
            Write(telemetry.FrontRight, reference, into, at + 4);
            Write(telemetry.RearLeft, reference, into, at + 8);
            Write(telemetry.RearRight, reference, into, at + 12);
        }

        private static void Write(in WheelTelemetry wheel, float reference, float[] into, int at)
        {
            float grip = wheel.MaximumFrictionForce;
            // A tyre with no grip to offer reads as four zeros.
            if (grip <= 0f) { into[at] = 0f; into[at + 1] = 0f; into[at + 2] = 0f; into[at + 3] = 0f; return; }

            float demand = Mathf.Sqrt(
                wheel.LongitudinalForce * wheel.LongitudinalForce +
                wheel.LateralForce * wheel.LateralForce);
            into[at] = Mathf.Clamp01(demand / grip);
            // Loads above a quarter of the weight all read as 1.
            into[at + 1] = Mathf.Clamp01(wheel.NormalForce / reference);
            into[at + 2] = Mathf.Clamp(wheel.SlipRatio / SlipRatioScale, -1f, 1f);
            into[at + 3] = Mathf.Clamp(wheel.SlipAngleDegrees / SlipAngleScaleDegrees, -1f, 1f);
        }
    }
}
