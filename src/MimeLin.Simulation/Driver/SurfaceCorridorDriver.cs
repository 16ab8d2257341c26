using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Simulation.Driver
{
    /// <summary>
    /// Dirige para onde o asfalto é largo: pede velocidade pelo asfalto livre em frente e deixa
    /// o adaptador governar o resto (arco e gás).
    /// </summary>
    public sealed class SurfaceCorridorDriver
    {
        /// <summary>Velocidade de cruzeiro no asfalto, quando a banca o deixa escolher.</summary>
        public const float DefaultCruiseMetersPerSecond = 11f;

        /// <summary>Ritmo de freio que o piloto aceita antes de precisar de parar.</summary>
        public const float ComfortableDecelerationMetersPerSecondSquared = 4f;

        /// <summary>Distância que ele deixa livre do fim do asfalto enquanto para.</summary>
        public const float StoppingMarginMeters = 4f;
        /// <summary>Velocidade mínima em asfalto firme — para não parar e ficar preso.</summary>
        public const float CreepMetersPerSecond = 3f;
        private readonly VehicleDefinition _car;
        private readonly SurfaceCorridorSense _sense;
        private readonly DriverModel _driver;
        private readonly DriverDirectionHint _hint;
        private readonly float _cruiseMetersPerSecond;

        public SurfaceCorridorDriver(
            VehicleDefinition car,
            DriverSkill skill,
            float dt,
            DriverDirectionHint hint = default,
            SurfaceCorridorSense sense = null,
            float cruiseMetersPerSecond = DefaultCruiseMetersPerSecond)
        {
            _car = car;
            _sense = sense ?? new SurfaceCorridorSense();
            _driver = new DriverModel(skill, DriverPolicy.SurfaceCorridor, dt);
            _hint = hint;
            _cruiseMetersPerSecond = cruiseMetersPerSecond;
        }

        public DriverModel Driver => _driver;
        public CorridorReading LastReading { get; private set; }
        public float LastTargetMetersPerSecond { get; private set; }

        /// <summary>Um tick de controle, lido só do estado e do chão como a máquina o dá.</summary>
        public CarInput Drive(in CarState state, IGroundProbe ground)
        {
            CorridorReading reading = _sense.Read(state, _car, ground, _hint);
            LastReading = reading;

            // This is the velocity along the body's forward axis, negative when rolling backwards.
            float forwardSpeed = Vector3.Dot(state.LinearVelocity, state.Rotation * Vector3.forward);
            // With no corridor the target is zero, so the driver brakes toward a stop.
            float targetSpeed = reading.HasCorridor
                ? TargetSpeed(reading.AheadMeters)
                : 0f;
            LastTargetMetersPerSecond = targetSpeed;

            float steering = _driver.Steer(
                DriverPerception.BodySlipDegrees(state),
                DriverPerception.FrontAxleTravelDegrees(state, _car),
                _car.MaximumSteeringAngleDegrees,
                reading.HeadingDegrees);

            return new CarInput(
                steering,
                _driver.ThrottleForSpeed(forwardSpeed, targetSpeed),
                _driver.BrakeForSpeed(forwardSpeed, targetSpeed),
                0f);
        }

        /// <summary>Velocidade para o asfalto que o leque vê à frente.</summary>
        public float TargetSpeed(float aheadMeters)
        {
            // The margin is kept free of the stop. With 20 m ahead, 16 m remain, sqrt(2 × 4 × 16)
            // is about 11.3 m/s, and cruise caps it at 11.
            float held = Mathf.Max(0f, aheadMeters - StoppingMarginMeters);
            // The creep floor keeps a 3 m/s target even with no room left, so the car does not
            // stall on firm asphalt.
            float reachable = Mathf.Max(
                CreepMetersPerSecond,
                Mathf.Sqrt(2f * ComfortableDecelerationMetersPerSecondSquared * held));
            return Mathf.Min(_cruiseMetersPerSecond, reachable);
        }
    }
}
