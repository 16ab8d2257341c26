/*
 * Reduces one simulation step's telemetry and a vehicle definition to an immutable set of numbers
 * for the audio. Of summarises the four wheels into two axles and derives normalised rpm, a strain
 * ratio of tyre power to engine shaft power, and a limiter amount. It returns Silent when the
 * definition is null.
 */
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Powertrain;
using UnityEngine;

namespace MimeLin.Audio
{
    /// <summary>Plain numbers the engine audio reads. No simulator type crosses this seam.</summary>
    public readonly struct VehicleAudioState
    {
        public readonly float Rpm;
        public readonly float RpmNormalised;
        public readonly float Throttle;
        public readonly float Strain;
        public readonly float Limiter;
        public readonly int Gear;
        public readonly float Speed;
        public readonly float FrontSlipPower;
        public readonly float RearSlipPower;
        public readonly float FrontLateralRatio;
        public readonly float RearLateralRatio;
        public readonly float FrontGrip;
        public readonly float RearGrip;
        /// <summary>
        /// True when neither axle has any wheel in contact.
        /// </summary>
        public readonly bool Airborne;

        /// <summary>Throttle is the load: the pipeline's measured engine has no measured
        /// manifold vacuum to substitute, and a note must not invent a figure.</summary>
        public float EngineLoad => Mathf.Clamp01(Throttle);

        /// <summary>
        /// This shorter form sets the limiter to zero.
        /// </summary>
        public VehicleAudioState(float rpm, float rpmNormalised, float throttle, float strain, int gear, float speed, float frontSlipPower, float rearSlipPower, float frontLateralRatio, float rearLateralRatio, float frontGrip, float rearGrip, bool airborne)
            : this(rpm, rpmNormalised, throttle, strain, gear, speed, frontSlipPower, rearSlipPower,
                frontLateralRatio, rearLateralRatio, frontGrip, rearGrip, airborne, 0f)
        { }

        public VehicleAudioState(float rpm, float rpmNormalised, float throttle, float strain, int gear, float speed, float frontSlipPower, float rearSlipPower, float frontLateralRatio, float rearLateralRatio, float frontGrip, float rearGrip, bool airborne, float limiter)
        {
            Rpm = rpm;
            RpmNormalised = rpmNormalised;
            Throttle = throttle;
            Strain = strain;
            Gear = gear;
            Speed = speed;
            FrontSlipPower = frontSlipPower;
            RearSlipPower = rearSlipPower;
            FrontLateralRatio = frontLateralRatio;
            RearLateralRatio = rearLateralRatio;
            FrontGrip = frontGrip;
            RearGrip = rearGrip;
            Airborne = airborne;
            // Only the limiter is clamped here; every other field is stored as passed.
            Limiter = Mathf.Clamp01(limiter);
        }

        /// <summary>
        /// Everything is zero except both grips, which are 1.
        /// </summary>
        public static VehicleAudioState Silent => new VehicleAudioState(0f, 0f, 0f, 0f, 0, 0f, 0f, 0f, 0f, 0f, 1f, 1f, false);

        /// <summary>Strain is MEASURED from the step's own telemetry, never derived from throttle
        /// alone.</summary>
        public static VehicleAudioState Of(in MimeLin.Simulation.CarStepTelemetry step, VehicleDefinition definition, float forwardSpeed)
        {
            if (definition == null) return Silent;
            var rpm = Mathf.Max(0f, step.EngineRpm);
            // Gives the position between idle and redline: idle 800, redline 7000 and rpm 3900
            // give 0.5. A redline not above idle yields 0.
            var normalised = definition.RedlineRpm > definition.IdleRpm
                ? Mathf.Clamp01((rpm - definition.IdleRpm) / (definition.RedlineRpm - definition.IdleRpm))
                : 0f;
            var front = Axle.Of(step.FrontLeft, step.FrontRight);
            var rear = Axle.Of(step.RearLeft, step.RearRight);
            var strain = StrainOf(definition, rpm, forwardSpeed, front, rear);
            // The limiter is 1 minus the engine model's rev limiter factor, and the constructor
            // clamps it.
            var limiter = 1f - EngineModel.RevLimiterFactor(rpm, definition.RedlineRpm);
            return new VehicleAudioState(rpm, normalised, Mathf.Clamp01(step.ThrottleCommand), strain,
                step.Gear, Mathf.Abs(forwardSpeed), front.SlipPower, rear.SlipPower,
                front.LateralRatio, rear.LateralRatio, front.Grip, rear.Grip, !front.AnyContact && !rear.AnyContact,
                limiter);
        }

        static float StrainOf(VehicleDefinition definition, float rpm, float forwardSpeed, in Axle front, in Axle rear)
        {
            // torque * angular speed is shaft power; longitudinal force times speed is the
            // tyres' power. Their ratio is the fraction of engine power that became road LOAD —
            // idle in gear, wheels unloaded in the air, free-rolling are all zero; full
            // throttle into pavement is high.
            var shaftWatts = EngineModel.Torque(rpm, definition.PeakEngineTorque, definition.IdleRpm, definition.PeakTorqueRpm, definition.RedlineRpm, EngineModel.DefaultCurveFalloff, default(Induction)) * rpm * Mathf.PI / 30f;
            // Below 1 W of shaft power, as at zero rpm, strain is 0, which keeps the ratio off a
            // near-zero divisor.
            if (shaftWatts <= 1f) return 0f;
            // Speed comes from the caller's forward speed, not from the wheels.
            var tyreWatts = Mathf.Abs((front.LongitudinalForce + rear.LongitudinalForce) * forwardSpeed);
            // For example, 2000 N of total longitudinal force at 20 m/s is 40,000 W, which against
            // 94,248 W is about 0.42.
            return Mathf.Clamp01(tyreWatts / shaftWatts);
        }

        /// <summary>
        /// Holds the per-axle summary of two wheels and is built only through Of.
        /// </summary>
        readonly struct Axle
        {
            public readonly float SlipPower;
            public readonly float LateralRatio;
            public readonly float Grip;
            public readonly float LongitudinalForce;
            public readonly bool AnyContact;

            Axle(float slipPower, float lateralRatio, float grip, float longitudinalForce, bool anyContact)
            {
                SlipPower = slipPower;
                LateralRatio = lateralRatio;
                Grip = grip;
                LongitudinalForce = longitudinalForce;
                AnyContact = anyContact;
            }

            /// <summary>
            /// Slip power sums |lateral force × lateral speed| and |longitudinal force × slip
            /// speed| over the wheels in contact.
            /// </summary>
            public static Axle Of(in MimeLin.Simulation.WheelTelemetry left, in MimeLin.Simulation.WheelTelemetry right)
            {
                var lateralWatts = LateralWatts(left) + LateralWatts(right);
                var longitudinalWatts = LongitudinalWatts(left) + LongitudinalWatts(right);
                var total = lateralWatts + longitudinalWatts;
                var anyContact = left.HasContact || right.HasContact;
                // Grip averages the contacting wheels, uses the single one if only one touches,
                // and is 1 with no contact.
                var grip = anyContact
                    ? (left.HasContact && right.HasContact ? (left.SurfaceGrip + right.SurfaceGrip) * 0.5f
                        : left.HasContact ? left.SurfaceGrip : right.SurfaceGrip)
                    : /*sem contacto herda o piso do sistema de simulação*/1f;
                // LateralRatio is the lateral share of slip power, so 300 W of 400 W gives 0.75,
                // and it is 0 at 0.001 W or less. Longitudinal force is summed whether or not a
                // wheel touches.
                return new Axle(total, total > 0.001f ? lateralWatts / total : 0f,
                    grip, left.LongitudinalForce + right.LongitudinalForce, anyContact);
            }

            static float LateralWatts(in MimeLin.Simulation.WheelTelemetry wheel) =>
                wheel.HasContact ? Mathf.Abs(wheel.LateralForce * wheel.LateralSpeed) : 0f;

            static float LongitudinalWatts(in MimeLin.Simulation.WheelTelemetry wheel) =>
                wheel.HasContact ? Mathf.Abs(wheel.LongitudinalForce * wheel.SlipSpeed) : 0f;
        }
    }
}
