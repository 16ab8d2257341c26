/*
 * Turns network outputs into car input, with a reaction delay and a decision rate. Between
 * decisions Drive returns the held input. On a decision it reads a fresh observation. With no
 * delay that observation is evaluated at once. Otherwise the network evaluates one taken
 * DelayTicks decisions earlier, kept in a ring buffer seeded on the first decision. Press then
 * maps outputs either to digital keys at the 0.5 threshold or to analog amounts.
 */
using System;
using UnityEngine;
using MimeLin.Core;
using MimeLin.Simulation.Course;
using MimeLin.Simulation.Driver;
using MimeLin.Vehicle;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;

namespace MimeLin.Simulation.Neural
{
    public sealed class NeuralDriver
    {
        private readonly BeamObservation _eyes;
        private readonly DriverNetwork _network;
        private readonly float[] _observation;
        private readonly float[][] _delayed;
        private readonly int _delayTicks;
        private int _head;
        private bool _seeded;
        private readonly int _decideEveryTicks;
        private int _sinceDecision;
        private CarInput _held;
        private bool _hasHeld;
        private float[] _lastOutputs;

        private readonly CourseProgress _progress;
        private readonly bool _handbrake;
        private readonly bool _analog;

        public bool Analog => _analog;

        /// <summary>
        /// Example: 0.2 s reaction at dt 0.02 gives 10 ticks. The result is at least 1, and dt is
        /// floored at 1e-4.
        /// </summary>
        public static int TicksFor(DriverSkill skill, float dt)
            => Mathf.Max(1, Mathf.RoundToInt(skill.ReactionSeconds / Mathf.Max(1e-4f, dt)));

        public NeuralDriver(
            DriverNetwork network,
            BeamObservation eyes,
            int delayTicks,
            int decideEveryTicks = 1,
            CourseProgress progress = null,
            bool handbrake = true,
            bool analog = false)
        {
            _analog = analog;
            _handbrake = handbrake;
            _progress = progress;
            _decideEveryTicks = Mathf.Max(1, decideEveryTicks);
            _network = network;
            _eyes = eyes;
            _observation = new float[eyes.Length];

            // The observation layout and the network input count must match, or construction
            // fails.
            if (network.Inputs != eyes.Length)
                throw new ArgumentException(
                    $"a rede lê {network.Inputs} e os olhos dão {eyes.Length}",
                    nameof(network));

            _delayTicks = Mathf.Max(0, delayTicks);
            // A zero delay leaves the ring empty, and Drive takes the direct path.
            _delayed = new float[_delayTicks][];
            for (int i = 0; i < _delayTicks; i++)
                _delayed[i] = new float[eyes.Length];
        }

        /// <summary>Quantos instantâneos há entre uma visão e a emissão que ela decide.</summary>
        public int DelayTicks => _delayTicks;

        public int DecideEveryTicks => _decideEveryTicks;

        /// <summary>A rede.</summary>
        public DriverNetwork Network => _network;

        public float[] LastObservation => _observation;

        public BeamObservation Eyes => _eyes;

        public float[] LastOutputs => _lastOutputs;

        public CarInput LastInput => _held;

        public CarInput Drive(in CarState state, VehicleDefinition car, IGroundProbe ground)
            => Drive(in state, car, ground, default, 0f);

        public CarInput Drive(in CarState state, VehicleDefinition car, IGroundProbe ground,
            in CarStepTelemetry telemetry, float massKilograms)
        {
            // Example with decideEveryTicks 3: call 1 decides, calls 2 and 3 hold, and call 4
            // decides again. Because of this, delay is counted in decisions, not ticks.
            if (_hasHeld && _sinceDecision < _decideEveryTicks)
            {
                _sinceDecision++;
                return _held;
            }
            _sinceDecision = 1;
            _eyes.Read(in state, car, ground, _observation, _progress, telemetry, massKilograms);
            
            if (_delayTicks == 0)
            {
                _lastOutputs = _network.Evaluate(_observation);
                _held = Press(_lastOutputs);
                _hasHeld = true;
                return _held;
            }

            float[] current, outputs;
            if (!_seeded)
            {
                // The first decision fills every slot with the current view, so early decisions
                // act on it rather than on zeros.
                for (int i = 0; i < _delayTicks; i++)
                    Array.Copy(_observation, _delayed[i], _observation.Length);
                _seeded = true;
            }
            // The slot at head holds the oldest view. It is evaluated and then overwritten with
            // the newest one. Example with delay 2: decisions 1 and 2 both use view 1, and
            // decision 3 uses view 1 as well.
            current = _delayed[_head];
            outputs = _network.Evaluate(current);
            Array.Copy(_observation, current, _observation.Length);
            _head = (_head + 1) % _delayTicks;

            // This is the network's shared output buffer, not a copy.
            _lastOutputs = outputs;
            _held = Press(outputs);
            _hasHeld = true;
            return _held;
        }

        private CarInput Press(float[] outputs)
        {
            bool left = outputs[(int)DriverNetwork.Button.SteerLeft] >= DriverNetwork.PressThreshold;
            bool right = outputs[(int)DriverNetwork.Button.SteerRight] >= DriverNetwork.PressThreshold;
            bool throttle = outputs[(int)DriverNetwork.Button.Throttle] >= DriverNetwork.PressThreshold;
            bool brake = outputs[(int)DriverNetwork.Button.Brake] >= DriverNetwork.PressThreshold;
            // The handbrake output is ignored when the handbrake is not allowed.
            bool handbrake = _handbrake && outputs[(int)DriverNetwork.Button.Handbrake] >= DriverNetwork.PressThreshold;

            if (_analog)
            {
                // Analog steer is right minus left, so it lies in -1..1. The handbrake stays on or
                // off.
                return new CarInput(
                    steer: outputs[(int)DriverNetwork.Button.SteerRight] - outputs[(int)DriverNetwork.Button.SteerLeft],
                    throttle: outputs[(int)DriverNetwork.Button.Throttle],
                    brake: outputs[(int)DriverNetwork.Button.Brake],
                    handbrake: handbrake ? 1f : 0f);
            }
            
            // Pressing both steer keys cancels out to zero steer.
            return new CarInput(
                steer: (right ? 1f : 0f) - (left ? 1f : 0f),
                throttle: throttle ? 1f : 0f,
                brake: brake ? 1f : 0f,
                handbrake: handbrake ? 1f : 0f);
        }
    }
}
