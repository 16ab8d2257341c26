/*
 * One simulated car steered by a NeuralDriver. Start seeds course progress at the start position
 * and stores that distance as the origin. Each Tick asks the driver for input, then shapes
 * steering through the optional assist and a rate limit. It applies traction control, steps the
 * physics and advances progress. Departures are counted each time the car goes off track, and
 * LegalMeters stops updating after the first one. NeuralCar is a mutable struct, so calling Tick
 * on a copy leaves the original unchanged.
 */
using UnityEngine;
using MimeLin.Core;
using MimeLin.Simulation.Course;
using MimeLin.Simulation.Driver;
using MimeLin.Simulation.Sweep;
using MimeLin.Vehicle;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;

namespace MimeLin.Simulation.Neural
{
    public struct NeuralCar
    {
        /// <summary>Onde está.</summary>
        public CarState State;

        public NeuralDriver Driver;

        public CourseProgress Progress;

        public CarStepTelemetry LastStep;

        public CarInput LastInput;

        public float LegalMeters;

        public bool Alive;

        public int Departures;

        public SteeringFilter Filter;

        public SteeringAssist.Settings? Assist;

        public TractionControlLevel Traction;

        public bool Analog;

        /// <summary>O que o criador pediu ao motor, antes das intervencoes.</summary>
        public CarInput LastAsked;

        private bool _wasOff;
        private float _steer;
        private SteeringAssist.State _assistState;
        private TractionControl.State _tractionState;
        private float _origin;

        public static NeuralCar Start(DriverNetwork network, BeamObservation eyes, CourseRoute route,
            in CarState where, int delayTicks, int decideEveryTicks, bool handbrake, bool analog)
        {
            var progress = new CourseProgress(route);
            // The origin is read after seeding, so LegalMeters counts from the start point rather
            // than from the route's zero.
            progress.SeedAt(where.Position);
            return new NeuralCar
            {
                State = where,
                Progress = progress,
                Alive = true,
                _origin = progress.DistanceMeters,
                Driver = new NeuralDriver(network, eyes, delayTicks, decideEveryTicks, progress,
                    handbrake: handbrake, analog: analog)
            };
        }

        public void Tick(in SimulationContext context, VehicleDefinition car, IGroundProbe ground, TrackSurfaceMap map)
        {
            if (!Alive)
                return;

            // The driver sees the telemetry of the previous step, one tick old.
            CarInput asked = Driver.Drive(in State, car, ground, in LastStep, car.Mass);
            LastAsked = asked;
            
            if (Assist.HasValue)
            {
                // In digital mode a steer beyond ±0.5 is treated as a held key and the analog
                // target is 0. In analog mode the raw value becomes the target instead.
                bool leftHeld = !Analog && asked.Steer < -0.5f;
                bool rightHeld = !Analog && asked.Steer > 0.5f;
                float targetSteer = Analog ? asked.Steer : 0f;
                
                float shaped = Filter.Advance(SteeringControlMode.Analog, leftHeld, rightHeld,
                    targetSteer, context.DeltaTime, Assist.Value.SteerSpeed);
                // Both branches rate-limit from the previous _steer, so steering cannot jump
                // within a single tick.
                _steer = SteeringRateLimit.Apply(_steer, shaped, context.DeltaTime);
                LastInput = SteeringAssistInput.Apply(
                    new CarInput(_steer, asked.Throttle, asked.Brake, asked.Handbrake),
                    in State, car, Assist.Value, ref _assistState, context.DeltaTime);
            }
            else
            {
                _steer = SteeringRateLimit.Apply(_steer, asked.Steer, context.DeltaTime);
                LastInput = new CarInput(_steer, asked.Throttle, asked.Brake, asked.Handbrake);
            }

            // Traction control runs last, so it acts on the already assisted and limited input.
            LastInput = TractionControlInput.Apply(LastInput, in State, car, Traction,
                ref _tractionState, context.DeltaTime);

            State = CarSimulation.Step(in State, in LastInput, in context, out LastStep);
            Progress.Advance(State.Position);

            bool off = ArchetypeTrial.IsOffTrack(in State, car, map);
            
            // Only the transition onto off-track counts, so staying off for many ticks adds one
            // departure.
            if (off && !_wasOff)
                Departures++;
            _wasOff = off;
            // On the tick of the first departure this update is skipped, so LegalMeters freezes at
            // the last on-track value.
            if (Departures == 0) LegalMeters = Progress.DistanceMeters - _origin;
        }

        /// <summary>Marca o carro: não mais anda.</summary>
        public void Eliminate() => Alive = false;

        public bool IsOff => _wasOff;
    }
}
