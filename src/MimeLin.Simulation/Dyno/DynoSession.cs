using System.Collections.Generic;
using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using MimeLin.Vehicle.Simulation.Powertrain;
using UnityEngine;

namespace MimeLin.Simulation.Dyno
{
    /// <summary>
    /// One dyno sample: where the engine was when the sample was taken, and the
    /// gear that was engaged then.
    /// </summary>
    public readonly struct DynoSample
    {
        public readonly float TimeSeconds;
        public readonly float EngineRpm;
        public readonly float SpeedKmh;
        public readonly float Throttle;
        public readonly int Gear;

        public DynoSample(float timeSeconds, float engineRpm, float speedKmh, float throttle, int gear)
        {
            TimeSeconds = timeSeconds;
            EngineRpm = engineRpm;
            SpeedKmh = speedKmh;
            Throttle = throttle;
            Gear = gear;
        }
    }

    /// <summary>
    /// A gear change, as the dyno noted it: the rpm it happened at and the rpm it
    /// came back at in the next gear.
    /// </summary>
    public readonly struct DynoShift
    {
        public readonly int FromGear;
        public readonly int ToGear;
        public readonly float TimeSeconds;
        public readonly float RpmBefore;
        public readonly float RpmAfter;
        public readonly float SpeedKmh;

        /// <summary>
        /// How much of the peak torque the engine was making where the change
        /// happened, before and after. Written down at the change, not read off
        /// the curve later.
        /// </summary>
        public readonly float TorqueFractionBefore;
        public readonly float TorqueFractionAfter;

        public DynoShift(int fromGear, int toGear, float timeSeconds,
            float rpmBefore, float rpmAfter, float speedKmh,
            float torqueBefore, float torqueAfter)
        {
            FromGear = fromGear;
            ToGear = toGear;
            TimeSeconds = timeSeconds;
            RpmBefore = rpmBefore;
            RpmAfter = rpmAfter;
            SpeedKmh = speedKmh;
            TorqueFractionBefore = torqueBefore;
            TorqueFractionAfter = torqueAfter;
        }

        /// <summary>
        /// Positive when rpm falls across the change, as on an upshift where the engine comes back
        /// lower.
        /// </summary>
        public float RpmDrop => RpmBefore - RpmAfter;

        /// <summary>"1→2", gears as the driver counts them.</summary>
        public string Label => $"{FromGear + 1}→{ToGear + 1}";
    }

    /// <summary>
    /// One accelerate-and-wait run over a stationary body: the throttle is given
    /// each step, the body is built at rest, and the run records itself until the
    /// engine has been on its limiter in the top gear for a moment.
    /// </summary>
    public sealed class DynoSession
    {
        /// <summary>The run's own simulation rate.</summary>
        public const float StepSeconds = 1f / 60f;

        /// <summary>
        /// How close the engine must be to its limiter to count as having reached
        /// it -- a fraction of the redline, so one definition stands for every
        /// vehicle.
        /// </summary>
        public const float RedlineFraction = 0.99f;

        /// <summary>How long the engine must hold near the limiter before the run stops.</summary>
        public const float AtLimitForSeconds = 0.5f;

        /// <summary>
        /// The mechanical loss's share of peak engine torque once the engine is
        /// at its limiter.
        /// </summary>
        public const float FrictionAtRedline = 0.12f;

        /// <summary>
        /// The share of <see cref="FrictionAtRedline"/> still charged at idle;
        /// the loss grows linearly from here to the full share at the redline.
        /// </summary>
        public const float FrictionAtIdle = 0.35f;
        private readonly VehicleDefinition _definition;
        private readonly SimulationContext _context;
        private CarState _state;
        private CarStepTelemetry _lastTelemetry;
        private float _elapsed;
        private int _lastGear;
        private readonly List<DynoSample> _samples = new List<DynoSample>(2048);
        private readonly List<DynoShift> _shifts = new List<DynoShift>(8);
        /// <summary>
        /// A negative value means the engine is not being timed at the limiter. It is reset to -1
        /// on every shift and whenever rpm falls below the threshold.
        /// </summary>
        private float _atLimitSince = -1f;

        /// <summary>
        /// NaN until the run has reached the limiter; then the time it took.
        /// </summary>
        public float SecondsToLimit { get; private set; } = float.NaN;

        /// <param name="ground">
        /// What the run stands on. Defaults to a level roller.
        /// </param>
        public DynoSession(VehicleDefinition definition, IGroundProbe ground = null)
        {
            _definition = definition;
            // The run steps at StepSeconds, so _elapsed advances by that same amount on each Step.
            _context = new SimulationContext(definition, ground ?? new RollerProbe(),
                StepSeconds, new Vector3(0f, -9.81f, 0f), 0.05f, false, false);
            _state = CarState.AtRest(definition, Vector3.zero, Quaternion.identity);
            _lastGear = _state.CurrentGear;
        }

        public IReadOnlyList<DynoSample> Samples => _samples;
        public IReadOnlyList<DynoShift> Shifts => _shifts;

        public float ElapsedSeconds => _elapsed;

        /// <summary>
        /// The gear the last step ran in; before any step, the gear the body was
        /// built in.
        /// </summary>
        public int Gear => _lastGear;

        /// <summary>The driven-axle speed the run has reached, in km/h.</summary>
        public float SpeedKmh => Mathf.Abs(DrivenWheelSpeed) * 3.6f;

        /// <summary>The body's forward speed, in km/h.</summary>
        public float ChassisSpeedKmh => _state.ForwardSpeed * 3.6f;

        private float DrivenWheelSpeed
        {
            get
            {
                // Averages the angular velocity of the two driven wheels. Any drivetrain other
                // than front-wheel drive reads the rear axle. Multiplying by the radius on the
                // next line gives a surface speed in m/s.
                float wheelMetersPerSecond = _definition.Drivetrain == Drivetrain.FrontWheelDrive
                    ? (_state.WheelAngularVelocity.FrontLeft + _state.WheelAngularVelocity.FrontRight) * 0.5f
                    : (_state.WheelAngularVelocity.RearLeft + _state.WheelAngularVelocity.RearRight) * 0.5f;
                return wheelMetersPerSecond * _definition.DrivenWheelRadius;
            }
        }

        /// <summary>
        /// The body's state after the last <see cref="Step"/>.
        /// </summary>
        public CarState State => _state;
        public CarStepTelemetry LastTelemetry => _lastTelemetry;
        public float EngineRpm { get; private set; }

        public bool ReachedLimit { get; private set; }

        /// <summary>
        /// The speed at the redline in the last engaged gear, in km/h.
        /// </summary>
        public float TheoreticalTopSpeedKmh =>
            GearboxModel.TopSpeedForGear(
                _definition.GearRatios != null && _lastGear < _definition.GearRatios.Length
                    ? _definition.GearRatios[_lastGear] : 1f,
                _definition.FinalDriveRatio, _definition.RedlineRpm,
                _definition.DrivenWheelRadius) * 3.6f;

        /// <summary>
        /// Advances one fixed step at the given throttle, with no steering and the
        /// mechanical loss applied through the brake.
        /// </summary>
        public void Step(float throttle)
        {
            // The clamped value is what gets recorded in the sample, not the raw argument.
            float applied = Mathf.Clamp01(throttle);
            // MechanicalLoss reads EngineRpm and _lastGear before this step updates them, so the
            // loss lags the engine by one step.
            _state = CarSimulation.Step(ref _state, new CarInput(0f, applied, MechanicalLoss(), 0f), in _context, out var step);
            _elapsed += StepSeconds;
            _lastTelemetry = step;
            EngineRpm = step.EngineRpm;

            float speed = SpeedKmh;
            int gear = step.Gear;
            if (gear != _lastGear)
            {
                // The rpm before the change is the previous step's sample. With no samples yet, or
                // after TrimTo has emptied them, it falls back to the current rpm, which gives a
                // zero drop.
                float rpmBefore = _samples.Count > 0 ? _samples[_samples.Count - 1].EngineRpm : EngineRpm;
                _shifts.Add(new DynoShift(_lastGear, gear, _elapsed, rpmBefore, EngineRpm, speed,
                    TorqueFractionAt(rpmBefore), TorqueFractionAt(EngineRpm)));
                _lastGear = gear;
                // The limiter hold is timed only within one gear, so a shift restarts it.
                _atLimitSince = -1f;
            }

            _samples.Add(new DynoSample(_elapsed, EngineRpm, speed, applied, gear));
            TrackLimit();
        }

        /// <summary>
        /// The dyno's mechanical loss, as a brake input: a share of peak engine
        /// torque that grows from <see cref="FrictionAtIdle"/> of
        /// <see cref="FrictionAtRedline"/> at idle to all of it at the redline,
        /// carried through the engaged gear and the final drive, over the brake
        /// torque of all four wheels.
        /// </summary>
        private float MechanicalLoss()
        {
            // The `range > 1` guard keeps a redline at or below idle from dividing by zero or a
            // tiny span. In that case the loss stays at its idle share.
            float range = _definition.RedlineRpm - _definition.IdleRpm;
            float attained = range > 1f
                ? Mathf.Clamp01((EngineRpm - _definition.IdleRpm) / range)
                : 0f;
            // Example: idle 800, redline 7000, rpm 3900 gives attained 0.5. The coefficient is
            // then 0.12 × lerp(0.35, 1, 0.5) = 0.12 × 0.675 = 0.081.
            float coefficient = FrictionAtRedline * Mathf.Lerp(FrictionAtIdle, 1f, attained);
            float held = _definition.PeakEngineTorque * coefficient;
            float multiplied = _definition.GearRatios != null
                                               && _lastGear >= 0
                                               && _lastGear < _definition.GearRatios.Length
                ? _definition.GearRatios[_lastGear]
                                : 1f;
            // Example: 300 Nm peak × 0.081 = 24.3 Nm. Through gear 3.0 and final drive 4.0 that
            // becomes 291.6 Nm at the wheels.
            float atWheels = held * multiplied * _definition.FinalDriveRatio;
            float brake = _definition.MaximumBrakeTorquePerWheel * 4f;
            // Written as `!(brake > 1f)` so a NaN brake torque also returns zero loss.
            if (!(brake > 1f))
            {
                return 0f;
            }

            // Example: 291.6 Nm over 4 × 1500 Nm = 0.0486 of full brake. Anything above the total
            // brake torque is capped at 1.
            return Mathf.Clamp01(atWheels / brake);
        }

        /// <summary>
        /// The share of peak torque the engine was making at a recorded engine
        /// speed, as <see cref="EngineModel.TorqueFraction"/> gives it.
        /// </summary>
        private float TorqueFractionAt(float rpm)
        {
            return EngineModel.TorqueFraction(rpm, _definition.IdleRpm,
                _definition.PeakTorqueRpm, _definition.RedlineRpm,
                1.1f, Induction.Atmospheric);
        }

        /// <summary>
        /// Lets an unbounded caller keep only the last <paramref name="windowSeconds"/>
        /// of pulling. Shift notices older than the window go with their samples.
        /// </summary>
        public void TrimTo(float windowSeconds)
        {
            // A negative window puts the cutoff past _elapsed and clears everything.
            float cutoff = _elapsed - windowSeconds;
            int keep = 0;
            while (keep < _samples.Count && _samples[keep].TimeSeconds < cutoff) keep++;
            if (keep > 0) _samples.RemoveRange(0, keep);
            // Walks the list backwards so RemoveAt does not shift an entry that has not been
            // checked yet.
            for (int s = _shifts.Count - 1; s >= 0; s--)
            {
                if (_shifts[s].TimeSeconds < cutoff) _shifts.RemoveAt(s);
            }
        }

        private void TrackLimit()
        {
            // Only the top gear counts. Once the limit is reached, the flag and SecondsToLimit
            // never change again.
            if (ReachedLimit || _lastGear < _definition.GearCount - 1) return;

            if (EngineRpm < _definition.RedlineRpm * RedlineFraction)
            {
                _atLimitSince = -1f;
                return;
            }

            // The first step at the limiter only starts the clock. At 1/60 s per step, 0.5 s of
            // holding takes about 30 more steps.
            if (_atLimitSince < 0f)
            {
                _atLimitSince = _elapsed;
                return;
            }

            if (_elapsed - _atLimitSince >= AtLimitForSeconds)
            {
                ReachedLimit = true;
                SecondsToLimit = _elapsed;
            }
        }
    }

    /// <summary>
    /// A level roller at height zero, the default ground of a dyno run.
    /// </summary>
    public sealed class RollerProbe : IGroundProbe
    {
        public const float Grip = 20f;
        private const float Height = 0f;

        public bool Probe(Vector3 origin, Vector3 direction, float maxDistance, out GroundHit hit)
        {
            hit = GroundHit.None;
            // Rejects rays that are not pointing downward, and origins already below the roller.
            // The small tolerance also avoids dividing by a near-zero y.
            if (direction.y >= -1e-6f || origin.y < Height) return false;
            // The length along the ray needed to drop from origin.y to the roller's height.
            float distance = (origin.y - Height) / -direction.y;
            if (distance < 0f || distance > maxDistance) return false;
            Vector3 point = origin + direction * distance;
            hit = new GroundHit
            {
                HasContact = true,
                Point = new Vector3(point.x, Height, point.z),
                Normal = Vector3.up,
                Distance = distance,
                GripMultiplier = Grip,
                HasSurface = false,
                Surface = SurfaceKind.Asphalt,
            };
            return true;
        }
    }
}
