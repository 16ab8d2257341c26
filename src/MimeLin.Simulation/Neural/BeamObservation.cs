/*
 * Builds the flat number array the network reads at each decision. The array holds, in order:
 * clear distances for one fan of beams, a second fan when corners is on, an optional forward-speed
 * value, an optional route-preview block and an optional 16-value wheel block. The constructor
 * fixes this layout. Length adds up the blocks, and Read fills them in the same order into a
 * caller array of at least Length. When a horizon is set, Read first rewrites the reach on the
 * sense objects from the current speed. Each beam value is its clear distance divided by the reach
 * used on that call, clamped to 0..1.
 */
using UnityEngine;
using MimeLin.Simulation.Course;
using MimeLin.Simulation.Driver;
using MimeLin.Vehicle;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;

namespace MimeLin.Simulation.Neural
{
    /// <summary>
    /// O que a rede tinha por ver: uma fila de distâncias, uma por feixe, lançados à volta do carro.
    /// </summary>
    public sealed class BeamObservation
    {
        public const int DefaultBeams = 7;

        public const float DefaultHalfFanDegrees = 90f;

        public const float DefaultReachMeters = 40f;

        public const float DefaultSpeedScale = 22f;

        private readonly SurfaceCorridorSense _sense;
        private readonly SurfaceCorridorSense _mirror;
        private readonly float _reachMeters;
        private readonly float _speedScale;
        private readonly bool _includeSpeed;
        private readonly float _horizonSeconds;
        private readonly float _concentration;
        private readonly RouteShape _preview;
        private readonly bool _wheels;

        public const float DefaultHorizonSeconds = 0f;

        public const float MinimumReachMeters = 12f;

        public const float MaximumReachMeters = 90f;

        public BeamObservation(int beams = DefaultBeams, float halfFanDegrees = DefaultHalfFanDegrees,
            float reachMeters = DefaultReachMeters, bool includeSpeed = false,
            float speedScale = DefaultSpeedScale, float horizonSeconds = DefaultHorizonSeconds,
            float concentration = 1f, RouteShape preview = null, bool wheels = false,
            bool corners = false)
        {
            _preview = preview;
            _wheels = wheels;
            // Concentration is clamped to 0.25..4 before both senses get it, so a request of 10
            // becomes 4.
            _concentration = Mathf.Clamp(concentration, 0.25f, 4f);
            _horizonSeconds = Mathf.Max(0f, horizonSeconds);
            _sense = new SurfaceCorridorSense(beams, halfFanDegrees, reachMeters,
                0.5f, _concentration);
            // The second fan exists only when corners is true. Corners and BeamValues both test
            // whether it is null.
            _mirror = corners
                ? new SurfaceCorridorSense(beams, halfFanDegrees, reachMeters,
                    0.5f, _concentration)
                : null;
            // The normalising reach is floored at 1 m, so the division in Read is never by zero.
            // The senses receive reachMeters as passed.
            _reachMeters = Mathf.Max(1f, reachMeters);
            _speedScale = Mathf.Max(1f, speedScale);
            _includeSpeed = includeSpeed;
        }

        public bool IncludesSpeed => _includeSpeed;

        public float HorizonSeconds => _horizonSeconds;

        public float Concentration => _concentration;

        public RouteShape Preview => _preview;

        public bool Wheels => _wheels;

        /// <summary>Se a fila traz as beams de canto, lançadas pelas esquinas do chassis.</summary>
        public bool Corners => _mirror != null;

        /// <summary>Número de feixes da fila.</summary>
        public int Beams => _sense.Rays;

        /// <summary>
        /// With corners the beam block doubles: 7 beams give 14 values, and the second fan's values
        /// start at index Beams.
        /// </summary>
        public int BeamValues => Corners ? _sense.Rays * 2 : _sense.Rays;

        /// <summary>Números que a rede lê: os feixes, a velocidade opcional, a previsão e as rodas.</summary>
        public int Length => BeamValues + (_includeSpeed ? 1 : 0) + (_preview != null ? _preview.Length : 0) + (_wheels ? 16 : 0);

        /// <summary>
        /// Ângulo de um feixe, contado da proa.
        /// </summary>
        public float BeamDegrees(int index) => _sense.RayDegrees(index);

        public SurfaceCorridorSense Sense => _sense;

        /// <summary>
        /// Lança os feixes para o estado dado.
        /// </summary>
        public void Read(in CarState state, VehicleDefinition car, IGroundProbe ground, float[] into,
            CourseProgress progress = null, CarStepTelemetry telemetry = default,
            float massKilograms = 0f)
        {
            // The array may be longer than Length. Entries past Length are left untouched.
            if (into == null || into.Length < Length)
                throw new System.ArgumentException($"a observação tem {Length} números", nameof(into));
            Vector3 forward = state.Rotation * Vector3.forward;
            // This is the forward component of velocity only, so driving in reverse gives a
            // negative speed.
            float speed = Vector3.Dot(state.LinearVelocity, forward);
            
            float reach = _reachMeters;
            // Example: at 20 m/s with a 1.5 s horizon the reach is 30 m, while at 2 m/s the 3 m
            // result is raised to the 12 m minimum. Both fans are updated so their values share
            // one scale.
            if (_horizonSeconds > 0f)
            {
                reach = Mathf.Clamp(Mathf.Abs(speed) * _horizonSeconds,
                    MinimumReachMeters,
                    MaximumReachMeters);
                _sense.ReachMeters = reach;
                if (_mirror != null) _mirror.ReachMeters = reach;
            }

            // Without a car definition both fans sit on the centre line. With one, the first fan
            // moves to -half the footprint width and the mirror fan to +half.
            float lateralOffset = car != null ? car.FootprintWidth * 0.5f : 0f;
            if (_mirror != null)
            {
                _sense.LateralOffsetMeters = -lateralOffset;
                _mirror.LateralOffsetMeters = lateralOffset;
            }
            
            _sense.Read(in state, car, ground, DriverDirectionHint.None);
            if (_mirror != null) _mirror.Read(in state, car, ground, DriverDirectionHint.None);
            for (int i = 0; i < Beams; i++)
                into[i] = Mathf.Clamp01(_sense.ClearMeters(i) / reach);
            if (_mirror != null)
            {
                for (int i = 0; i < Beams; i++)
                    into[Beams + i] = Mathf.Clamp01(_mirror.ClearMeters(i) / reach);
            }
            
            // The optional blocks start right after the beam values. Each one advances at, so the
            // next block lands after it.
            int at = BeamValues;
            // Example: 11 m/s with the default scale of 22 gives 0.5. The value is clamped to
            // -1..1, and reversing gives negative values.
            if (_includeSpeed) into[at++] = Mathf.Clamp(speed / _speedScale, -1f, 1f);
            if (_preview != null)
            {
                _preview.Read(in state, progress, into, at);
                at += _preview.Length;
            }
            
            // The wheel block comes last and fills the 16 slots counted in Length.
            if (_wheels) WheelSense.Read(in telemetry, massKilograms, into, at);
        }
    }
}
