using System.Collections.Generic;
using MimeLin.Core;
using MimeLin.Simulation.Course;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Simulation.Driver
{
    /// <summary>
    /// Drives a car along a <see cref="CourseRoute"/>: aims at a point ahead on
    /// the course while the <see cref="SurfaceCorridorSense"/> corridor allows it,
    /// and holds the speed the course plan, the corridor and the aim allow.
    /// </summary>
    public sealed class CourseDriver
    {
        public const float DefaultMaximumMetersPerSecond = 22f;
        public const float DefaultLookaheadSeconds = 0.8f;
        public const float MinimumLookaheadMeters = 8f;
        public const float SafeAimMeters = 12f;
        public const float ComfortableDecelerationMetersPerSecondSquared = 4f;

        private readonly VehicleDefinition _car;
        private readonly CourseRoute _route;
        private readonly CourseProgress _progress;
        private readonly CourseSpeedPlan _plan;
        private readonly SurfaceCorridorSense _sense;
        private readonly DriverModel _driver;
        private readonly DriftIntent _drift;
        private readonly float _reachMeters;
        private readonly float _lookaheadSeconds;
        private readonly float _halfFanDegrees;
        private readonly float _lateralMetersPerSecondSquared;
        private readonly float[] _slipDelay;
        private int _slipDelayHead;

        /// <param name="sense">
        /// The instrument; null builds one from the fan and the reach given here.
        /// </param>
        /// <param name="drift">
        /// The proposer that turns the car over and holds the turn, or null for
        /// plain course driving.
        /// </param>
        /// <param name="maximumMetersPerSecond">
        /// The speed plan's cap.
        /// </param>
        /// <param name="lateralMargin">
        /// The share of the usable grip the speed plan counts on in corners.
        /// </param>
        public CourseDriver(VehicleDefinition car, CourseRoute route, DriverSkill skill,
            float dt, float maximumMetersPerSecond = DefaultMaximumMetersPerSecond,
            SurfaceCorridorSense sense = null, DriftIntent drift = null,
            float lookaheadSeconds = DefaultLookaheadSeconds,
            float lateralMargin = 0.7f,
            float reachMeters = 24f,
            float halfFanDegrees = 60f)
        {
            _car = car;
            _route = route;
            _progress = new CourseProgress(route);
            // When a sense is passed in, the fan and reach given here still set the clamp in Aim
            // and the cap in EmergencySpeed.
            _sense = sense ?? new SurfaceCorridorSense(9, halfFanDegrees, reachMeters, 0.5f, 1f);
            _driver = new DriverModel(skill, DriverPolicy.SurfaceCorridor, dt);
            _drift = drift;
            _reachMeters = reachMeters;
            _lookaheadSeconds = lookaheadSeconds;
            _halfFanDegrees = halfFanDegrees;
            _lateralMetersPerSecondSquared = CourseSpeedPlan.LateralAccelerationOf(car, lateralMargin);
            _plan = new CourseSpeedPlan(route, maximumMetersPerSecond,
                _lateralMetersPerSecondSquared, ComfortableDecelerationMetersPerSecondSquared);
            // No pursuit cap until the first Aim has run.
            LastPursuitLimit = float.MaxValue;
            // Sized to the driver's own reaction delay, and at least one slot.
            _slipDelay = new float[Mathf.Max(1, _driver.DelayTicks)];
        }

        public DriverModel Driver => _driver;
        public CourseProgress Progress => _progress;
        public CourseRoute Route => _route;
        public CourseSpeedPlan Plan => _plan;
        public DriftIntent Drift => _drift;
        public CorridorReading LastReading { get; private set; }

        public float LastTargetMetersPerSecond { get; private set; }
        public float LastAimDegrees { get; private set; }

        /// <summary>
        /// The hint last handed to the corridor sense: the course heading at the
        /// current station.
        /// </summary>
        public DriverDirectionHint LastHint { get; private set; }

        /// <summary>Whether the corridor last gave up the aim for being unsafe.</summary>
        public bool LastAimWasVetoed { get; private set; }

        /// <summary>
        /// The speed the last aim asked for, or <see cref="float.MaxValue"/> while
        /// the aim stays inside the fan.
        /// </summary>
        public float LastPursuitLimit { get; private set; }

        /// <summary>
        /// Places the course's station at the point nearest the given position.
        /// </summary>
        public void SeedAt(Vector3 worldPosition)
        {
            _progress.SeedAt(worldPosition);
        }

        /// <summary>
        /// Reads the body, keeps aiming at the course while the corridor is clear,
        /// and answers for the speed the line can be kept at.
        /// </summary>
        public CarInput Drive(in CarState state, IGroundProbe ground)
        {
            // The station must be advanced before anything below reads it, since the hint, the
            // plan target and the drift all key off it.
            _progress.Advance(state.Position);
            float station = _progress.StationMeters;
            DriverDirectionHint hint = DriverDirectionHint.Heading(_route.HeadingDegreesAt(station));
            LastHint = hint;
            CorridorReading reading = _sense.Read(in state, _car, ground, in hint);
            LastReading = reading;

            Vector3 forward = state.Rotation * Vector3.forward;
            float speed = Vector3.Dot(state.LinearVelocity, forward);
            float bodySlip = DriverPerception.BodySlipDegrees(in state);
            // Delay runs every tick, drift or not, so the ring keeps moving. It hands back the
            // slip from DelayTicks calls ago, and zero until the ring has filled once.
            float seenBodySlip = Delay(bodySlip);

            if (_drift != null)
            {
                //The proposer sees the same delayed slip the driver does.
                _drift.Update(_route, station, seenBodySlip, speed,
                    _sense.LateralExtentMeters(false), _sense.LateralExtentMeters(true));
                // Set before Throttle below, which measures the body against this target.
                _driver.TargetDegrees = _drift.TargetDegrees;
            }

            // Aim also resets and sets LastPursuitLimit, so it has to run before the minimum below
            // reads it.
            float aim = Aim(in state, station, speed, reading);
            LastAimDegrees = aim;

            float target = _plan.TargetAt(station);
            // The drift's floor can lift the plan target, but the emergency and pursuit caps still
            // apply after it.
            if (_drift != null) target = Mathf.Max(target, _drift.SpeedFloorMetersPerSecond);

            float emergency = EmergencySpeed(reading);
            // The slowest of three caps wins. With no corridor the emergency cap alone holds the
            // car at 3 m/s.
            float chosen = Mathf.Min(target, emergency, LastPursuitLimit);
            LastTargetMetersPerSecond = chosen;

            if (_drift == null)
            {
                // The raw slip is passed here because the driver model applies its own delay
                // inside Steer.
                float steering = _driver.Steer(bodySlip, DriverPerception.FrontAxleTravelDegrees(in state, _car),
                    _car.MaximumSteeringAngleDegrees, aim);
                float throttle = _driver.ThrottleForSpeed(speed, chosen);
                float brake = _driver.BrakeForSpeed(speed, chosen);
                return new CarInput(steering, throttle, brake, 0f);
            }

            //A bias the drift has decided on replaces the course aim.
            if (!Mathf.Approximately(_drift.AimBiasFraction, 0f))
            {
                aim = _drift.AimBiasFraction * _car.MaximumSteeringAngleDegrees;
                LastAimDegrees = aim;
            }

            float appliedSteering = _driver.Steer(bodySlip,
                DriverPerception.FrontAxleTravelDegrees(in state, _car),
                _car.MaximumSteeringAngleDegrees, aim);

            //Once the drift holds a turn, the throttle works the slip angle
            //instead of the speed plan.
            bool holdingTheTurn = reading.HasCorridor
                                  && !Mathf.Approximately(_drift.TargetDegrees, 0f);
            // Holding the turn needs a corridor. Without one the throttle falls back to the speed
            // plan, and so to the 3 m/s crawl.
            float throttleValue = holdingTheTurn ? _driver.Throttle(seenBodySlip)
                : _driver.ThrottleForSpeed(speed, chosen);

            //…and the brake then answers only the emergency cap, not the plan.
            float brakeValue = _driver.BrakeForSpeed(
                speed, holdingTheTurn ? emergency : chosen);

            // Handbrake is only ever nonzero on the drift path; plain driving always sends 0.
            return new CarInput(appliedSteering, throttleValue, brakeValue, _drift.Handbrake);
        }

        /// <summary>
        /// The heading, relative to the nose, of a point on the course ahead of
        /// the front axle, clamped to the fan. An aim wider than the fan caps the
        /// speed; an aim the corridor says is not clear gives way to the
        /// corridor's own heading.
        /// </summary>
        private float Aim(in CarState state, float station, float speed, in CorridorReading reading)
        {
            // The aim is taken from the front axle, half the wheelbase ahead of the body origin.
            Vector3 position = state.BodyOrigin(_car) + state.Rotation * Vector3.forward * (_car.Wheelbase * 0.5f);
            // For example, at 20 m/s with 0.8 s the car looks 16 m ahead. Below 10 m/s it always
            // looks the minimum 8 m.
            float look = Mathf.Max(MinimumLookaheadMeters, Mathf.Abs(speed) * _lookaheadSeconds);
            Vector3 target = _route.PointAt(station + look, 0f) - position;

            LastAimWasVetoed = false;
            LastPursuitLimit = float.MaxValue;
            // A target on top of the axle has no heading of its own, so the corridor's heading is
            // used.
            if (new Vector2(target.x, target.z).sqrMagnitude < 0.0001f) return reading.HeadingDegrees;

            Vector3 nose = state.Rotation * Vector3.forward;
            // Atan2(x, z) gives 0° along +z, with +x positive. DeltaAngle then keeps the
            // difference in −180..180.
            float currentHeading = Mathf.Atan2(nose.x, nose.z) * Mathf.Rad2Deg;
            float targetHeading = Mathf.Atan2(target.x, target.z) * Mathf.Rad2Deg;
            float needed = Mathf.DeltaAngle(currentHeading, targetHeading);
            if (Mathf.Abs(needed) > _halfFanDegrees)
            {
                //The speed at which the lateral grip can still swing the car
                //through the needed angle over the lookahead distance.
                float undrivable = Mathf.Sin(Mathf.Min(Mathf.Abs(needed), 90f) * Mathf.Deg2Rad);
                // This is v = √(a·R) on the arc R = look / (2 sin θ). For example, with a 7 m/s²
                // grip, an 8 m look and 90°, R = 4 m and the cap is about 5.3 m/s. It never drops
                // below 3 m/s.
                LastPursuitLimit = Mathf.Max(3f,
                    Mathf.Sqrt(_lateralMetersPerSecondSquared * (look / (2f * undrivable))));
            }

            float requested = Mathf.Clamp(needed, -_halfFanDegrees, _halfFanDegrees);
            if (!reading.HasCorridor) return requested;

            // A clamped aim is kept only while the corridor shows at least 12 m clear along it.
            if (_sense.ClearTowards(requested) >= SafeAimMeters) return requested;

            LastAimWasVetoed = true;
            return reading.HeadingDegrees;
        }

        /// <summary>
        /// The cap the forward corridor sets: a crawl with no corridor, no cap past
        /// the sense's reach, and inside it the speed that can still stop short of
        /// what lies ahead.
        /// </summary>
        private float EmergencySpeed(in CorridorReading reading)
        {
            if (!reading.HasCorridor) return 3f;
            if (reading.AheadMeters >= _reachMeters) return float.MaxValue;

            // This is a stopping speed √(2·a·d) at 4 m/s², keeping 4 m in hand. With 12 m ahead, d
            // = 8 and the cap is 8 m/s. With 6 m ahead, the cap is 4 m/s.
            float allowance = Mathf.Max(0f, reading.AheadMeters - 4f);
            return Mathf.Max(3f, Mathf.Sqrt(2f * 4f * allowance));
        }

        /// <summary>
        /// Hands the body's slip over after the driver's reaction delay.
        /// </summary>
        private float Delay(float value)
        {
            // A ring read before the write, so the value returned is exactly Length ticks old.
            float delayed = _slipDelay[_slipDelayHead];
            _slipDelay[_slipDelayHead] = value;
            _slipDelayHead = (_slipDelayHead + 1) % _slipDelay.Length;
            return delayed;
        }
    }

    /// <summary>
    /// A heading the world ahead suggests to the driver, or none.
    /// </summary>
    public readonly struct DriverDirectionHint
    {
        private readonly float _headingDegrees;
        private readonly bool _hasHeading;

        private DriverDirectionHint(float headingDegrees)
        {
            _headingDegrees = headingDegrees;
            _hasHeading = true;
        }

        /// <summary>Nothing ahead says anything: the body still decides.</summary>
        public static DriverDirectionHint None => default;

        public static DriverDirectionHint Heading(float degrees) => new DriverDirectionHint(degrees);

        public bool HasHeading => _hasHeading;
        public float HeadingDegrees => _headingDegrees;

        /// <summary>What the run cards show for the hint.</summary>
        public override string ToString()
        {
            return _hasHeading ? $"sentido {_headingDegrees:0.0}deg" : "sem sentido";
        }
    }

    /// <summary>
    /// The decision and the delay, kept apart from the reading that feeds them.
    /// </summary>
    public sealed class DriverModel
    {
        private const float VelocityVectorTrimGain = 0.030f;
        private const float VelocityVectorTrimLimit = 0.6f;
        private const float AngleOnlyGain = 0.05f;
        private const float AngleOnlyLimit = 1f;
        private const float CorridorAimLimit = 1f;
        private const float ThrottlePerSecond = 3f;
        private const float BrakePerSecond = 4f;
        private const float SpeedGain = 0.5f;
        private const float BrakeDeadbandMetersPerSecond = 0.5f;
        private const float CruiseThrottle = 0.55f;
        private const float ThrottleGain = 0.03f;

        private readonly DriverSkill _skill;
        private readonly DriverPolicy _policy;
        private readonly float _dt;
        private readonly int _delayTicks;
        private uint _noise;
        private int _sinceMisjudgement;
        private float _misjudgementDegrees;

        public float TargetDegrees;
        private readonly Queue<float> _seen = new Queue<float>();
        /// <summary>
        /// The throttle is shared by Throttle and ThrottleForSpeed, so a switch between them
        /// continues from the current pedal.
        /// </summary>
        private float _steer, _throttle = 0.6f, _brake;

        public DriverModel(DriverSkill skill, DriverPolicy policy, float dt)
        {
            _skill = skill;
            _policy = policy;
            _dt = dt;
            // For example, 0.14 s at dt 0.02 gives 7 ticks. A reaction shorter than one tick still
            // counts as one.
            _delayTicks = Mathf.Max(1, Mathf.RoundToInt(skill.ReactionSeconds / dt));
            //The xorshift state must never be zero.
            _noise = unchecked((uint)(skill.Seed * 2654435761)) | 1u;
            // Starting at MaxValue makes the first call draw a misjudgement straight away.
            _sinceMisjudgement = int.MaxValue;
        }

        /// <summary>
        /// The angle the driver is acting on this tick, after the delay and the
        /// misjudgement.
        /// </summary>
        public float Seen { get; private set; }

        public DriverSkill Skill => _skill;
        public DriverPolicy Policy => _policy;

        public int DelayTicks => _delayTicks;

        public float Steer(float bodySlipDegrees, float frontAxleTravelDegrees, float lockDegrees,
            float corridorDegrees = 0f)
        {
            bool corridor = _policy == DriverPolicy.SurfaceCorridor;
            // The corridor policy acts on the corridor angle, not the body slip. Both go through
            // the same reaction delay.
            float seenBody = Delayed(corridor ? corridorDegrees : bodySlipDegrees);
            Seen = Misjudged(seenBody);

            if (corridor)
            {
                //Countersteers the front axle's travel and turns toward the
                //angle the corridor asked for.
                float countersteer = Mathf.Clamp(-frontAxleTravelDegrees / Mathf.Max(1f, lockDegrees), -1f, 1f);
                float toCorridor = Mathf.Clamp(Seen / Mathf.Max(1f, lockDegrees), -1f, 1f);
                _steer = Mathf.MoveTowards(_steer, Mathf.Clamp(countersteer + toCorridor, -1f, 1f),
                    _skill.HandsPerSecond * _dt);
                return _steer;
            }

            bool trimmedByFront = _policy == DriverPolicy.VelocityVector;
            float feedForward = trimmedByFront ? Mathf.Clamp(frontAxleTravelDegrees / Mathf.Max(1f, lockDegrees), -1f, 1f) : 0f;
            float gain = trimmedByFront ? VelocityVectorTrimGain : AngleOnlyGain;
            float limit = trimmedByFront ? VelocityVectorTrimLimit : AngleOnlyLimit;
            // With no target the sign is taken as positive, so the feedback just pulls the seen
            // angle toward zero size.
            float sign = Mathf.Approximately(TargetDegrees, 0f) ? 1f : Mathf.Sign(TargetDegrees);
            // For example, with the angle-only gain, seen 30° against a 20° target gives −0.5.
            float feedBack = Mathf.Clamp(-((Mathf.Abs(Seen) - Mathf.Abs(TargetDegrees)) * sign) * gain, -limit, limit);
            _steer = Mathf.MoveTowards(_steer, Mathf.Clamp(feedForward + feedBack, -1f, 1f),
                _skill.HandsPerSecond * _dt);
            return _steer;
        }

        /// <summary>
        /// Adds throttle while the body is less over than the target angle asks,
        /// backs off when it is more over.
        /// </summary>
        public float Throttle(float bodySlipDegrees)
        {
            float slip = Mathf.Abs(TargetDegrees) - Mathf.Abs(bodySlipDegrees);
            // For example, a 30° target against 20° of slip gives 0.55 + 10·0.03 = 0.85.
            float target = Mathf.Clamp(CruiseThrottle + slip * ThrottleGain, 0f, 1f);
            _throttle = Mathf.MoveTowards(_throttle, target, ThrottlePerSecond * _dt);
            return _throttle;
        }

        /// <summary>
        /// Rolls the throttle toward what the speed gap asks for; at or past the
        /// target it rests at zero.
        /// </summary>
        public float ThrottleForSpeed(float speedMetersPerSecond, float targetMetersPerSecond)
        {
            // A gap of 2 m/s or more asks for full throttle; a negative gap asks for none.
            float target = Mathf.Clamp01((targetMetersPerSecond - speedMetersPerSecond) * SpeedGain);
            _throttle = Mathf.MoveTowards(_throttle, target, ThrottlePerSecond * _dt);
            return _throttle;
        }

        public float BrakeForSpeed(float speedMetersPerSecond, float targetMetersPerSecond)
        {
            //Over a dead band, so a speed sitting on the target does not
            //flicker the brake.
            float over = speedMetersPerSecond - targetMetersPerSecond - BrakeDeadbandMetersPerSecond;
            // For example, 1.5 m/s over the target leaves 1 m/s past the band and asks for 0.5
            // brake.
            float target = Mathf.Clamp01(over * SpeedGain);
            _brake = Mathf.MoveTowards(_brake, target, BrakePerSecond * _dt);
            return _brake;
        }

        private float Delayed(float value)
        {
            _seen.Enqueue(value);
            while (_seen.Count > _delayTicks) _seen.Dequeue();
            return _seen.Peek();
        }

        /// <summary>
        /// Holds one misjudgement for a whole reaction at a time. At full
        /// precision this is what the eyes saw; below it the held figure is off
        /// by up to <see cref="DriverSkill.MisjudgementDegrees"/> times the
        /// imprecision.
        /// </summary>
        private float Misjudged(float seen)
        {
            if (_skill.Precision >= 1f) return seen;
            if (_sinceMisjudgement >= _delayTicks)
            {
                _sinceMisjudgement = 0;
                // For example, precision 0.8 holds an error of up to ±3° for one whole reaction.
                _misjudgementDegrees = NextSignedUnit() * (1f - _skill.Precision) * DriverSkill.MisjudgementDegrees;
            }
            _sinceMisjudgement++;
            return seen + _misjudgementDegrees;
        }

        private float NextSignedUnit()
        {
            _noise ^= _noise << 13;
            _noise ^= _noise >> 17;
            _noise ^= _noise << 5;
            // The low 24 bits over 2^23, minus one, land in [−1, 1).
            return (_noise & 0xFFFFFF) / (float)0x800000 - 1f;
        }
    }

    /// <summary>
    /// What the driver has to go on: the slip of the body, and the angle of
    /// travel of the front axle.
    /// </summary>
    public static class DriverPerception
    {
        private const float MinimumSpeed = 2f;

        /// <summary>
        /// The angle between where the body points and where it travels.
        /// </summary>
        public static float BodySlipDegrees(in CarState state)
        {
            // Below 2 m/s the direction of travel is too small a vector to give a steady angle.
            if (state.LinearVelocity.magnitude < MinimumSpeed) return 0f;
            Vector3 forward = state.Rotation * Vector3.forward;
            Vector3 right = state.Rotation * Vector3.right;
            float lateral = Vector3.Dot(state.LinearVelocity, right);
            float longitudinal = Vector3.Dot(state.LinearVelocity, forward);
            return Mathf.Atan2(lateral, longitudinal) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The angle of travel of the front axle: the body's sideways velocity
        /// plus what the yaw rate adds at half the wheelbase.
        /// </summary>
        public static float FrontAxleTravelDegrees(in CarState state, VehicleDefinition definition)
        {
            float longitudinal = Vector3.Dot(state.LinearVelocity, state.Rotation * Vector3.forward);
            float lateral = Vector3.Dot(state.LinearVelocity, state.Rotation * Vector3.right);
            // The absolute longitudinal speed keeps reversing from reading as a slip of about
            // 180°.
            if (Mathf.Abs(longitudinal) < MinimumSpeed) return 0f;
            // The yaw rate times half the wheelbase is the extra sideways speed at the front axle.
            return Mathf.Atan2(lateral + state.AngularVelocity.y * definition.Wheelbase * 0.5f,
                Mathf.Abs(longitudinal)) * Mathf.Rad2Deg;
        }
    }

    /// <summary>
    /// What the driver's faculties are worth, kept apart from the model that
    /// spends them.
    /// </summary>
    public readonly struct DriverSkill
    {
        public const float DefaultReactionSeconds = 0.14f;
        public const float MinimumReactionSeconds = 0.14f;
        public const float DefaultHandsPerSecond = 2.5f;

        /// <summary>
        /// How far off a judgement can be, in degrees, at zero precision.
        /// </summary>
        public const float MisjudgementDegrees = 15f;

        private readonly float _reactionSeconds;
        private readonly float _handsPerSecond;
        /// <summary>
        /// Imprecision is stored instead of precision so that the default struct means full
        /// precision. A precision above 1 also ends up as 1.
        /// </summary>
        private readonly float _imprecision;
        private readonly int _seed;

        /// <param name="reactionSeconds">
        /// The eye-to-hand delay, in seconds; never below
        /// <see cref="MinimumReactionSeconds"/>.
        /// </param>
        /// <param name="handsPerSecond">How fast the steering reaches what is asked for, in locks per second.</param>
        public DriverSkill(float reactionSeconds = DefaultReactionSeconds,
            float handsPerSecond = DefaultHandsPerSecond, float precision = 1f, int seed = 0)
        {
            _reactionSeconds = reactionSeconds;
            _handsPerSecond = handsPerSecond;
            _imprecision = Mathf.Clamp01(1f - precision);
            _seed = seed;
        }

        /// <summary>
        /// A reaction of 0, as in the default struct, reads as the 0.14 s minimum.
        /// </summary>
        public float ReactionSeconds => Mathf.Max(MinimumReactionSeconds, _reactionSeconds);

        /// <summary>
        /// How true the judgement is, as a share: 1 never misjudges, 0 misjudges
        /// by up to <see cref="MisjudgementDegrees"/>.
        /// </summary>
        public float Precision => 1f - _imprecision;

        /// <summary>
        /// Seeds the misjudgement noise.
        /// </summary>
        public int Seed => _seed;

        /// <summary>
        /// The default skill: the minimum reaction, the default hands and full
        /// precision.
        /// </summary>
        public static DriverSkill Default => default;

        public float HandsPerSecond
        {
            get
            {
                // Zero, negative or NaN all fall back to the default rate.
                if (!(_handsPerSecond > 0f)) return DefaultHandsPerSecond;
                return _handsPerSecond;
            }
        }

        public override string ToString()
        {
            return $"reacao {ReactionSeconds:0.000}s maos {HandsPerSecond:0.00}/s "
                   + $"precisao {Precision:0.00} semente {Seed}";
        }
    }
}
