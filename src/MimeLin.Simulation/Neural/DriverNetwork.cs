/*
 * A fixed feed-forward network with one tanh hidden layer and five sigmoid outputs, one per
 * Button. All weights live in one flat array. Evaluate reads it with a single cursor: for each
 * hidden node its input weights and then its bias, and after that for each output its hidden
 * weights and then its bias. That is why the constructor demands exactly WeightCount entries.
 * Outputs are written into one buffer reused on every call, so the returned array and LastOutputs
 * are the same object and change on the next Evaluate.
 */
using System;
using UnityEngine;

namespace MimeLin.Simulation.Neural
{
    public sealed class DriverNetwork
    {
        public const int DefaultHidden = 8;

        public const int Outputs = 5;

        public const float PressThreshold = 0.5f;

        private readonly int _inputs;
        private readonly int _hidden;
        private readonly float[] _weights;
        private readonly float[] _hiddenValues;
        private readonly float[] _outputs;

        /// <param name="inputs">Medidas que entram.</param>
        /// <param name="hidden">Nós no corte.</param>
        /// <param name="weights">Pesos: <see cref="WeightCount"/> deles.</param>
        public DriverNetwork(int inputs, int hidden, float[] weights)
        {
            if (inputs <= 0 || hidden <= 0)
                throw new ArgumentException("uma rede precisa de entradas e de escondidos");
            // Example: 9 inputs and 8 hidden nodes need 9*8 + 8 + 8*5 + 5 = 125 weights.
            int expected = WeightCount(inputs, hidden);
            if (weights == null || weights.Length != expected)
                throw new ArgumentException(
                    $"esta rede tem {expected} pesos e não {(weights != null ? weights.Length : 0)}",
                    nameof(weights));
            _inputs = inputs;
            _hidden = hidden;
            // The array is kept by reference, so Weights hands back the very array the network
            // uses.
            _weights = weights;
            _hiddenValues = new float[hidden];
            _outputs = new float[Outputs];
        }

        /// <summary>Pesos de uma rede deste desenho.</summary>
        public static int WeightCount(int inputs, int hidden)
            => inputs * hidden + hidden + hidden * Outputs + Outputs;

        /// <summary>Medidas que a rede pede a cada tiro.</summary>
        public int Inputs => _inputs;

        /// <summary>Nós no corte.</summary>
        public int Hidden => _hidden;

        public float[] Weights => _weights;

        public float[] LastOutputs => _outputs;

        /// <summary>
        /// Passa uma observação pela rede.
        /// </summary>
        public float[] Evaluate(float[] observation)
        {
            // Only the first Inputs entries are read. Any extra entries are ignored.
            if (observation == null || observation.Length < _inputs)
                throw new ArgumentException($"a rede lê {_inputs} números", nameof(observation));

            int w = 0;
            for (int h = 0; h < _hidden; h++)
            {
                float sum = 0f;
                for (int i = 0; i < _inputs; i++)
                    sum += observation[i] * _weights[w++];
                // The bias comes right after each node's input weights, matching the layout that
                // WeightCount counts.
                sum += _weights[w++];

                _hiddenValues[h] = Tanh(sum);
            }

            for (int o = 0; o < Outputs; o++)
            {
                float sum = 0f;
                for (int h = 0; h < _hidden; h++)
                    sum += _hiddenValues[h] * _weights[w++];
                sum += _weights[w++];
                _outputs[o] = Sigmoid(sum);
            }

            return _outputs;
        }

        /// <summary>
        /// Sigmoid(0) is 0.5, so a button is pressed exactly when its output's weighted sum is zero
        /// or more.
        /// </summary>
        public bool IsPressed(Button button) => _outputs[(int)button] >= PressThreshold;

        private static float Tanh(float x)
        {
            // Beyond ±10 the result is fixed at ±1, so Mathf.Exp(2x) never grows large enough to
            // overflow and turn the division into NaN.
            if (x > 10f) return 1f;
            if (x < -10f) return -1f;
            float e = Mathf.Exp(2f * x);
            return (e - 1f) / (e + 1f);
        }

        private static float Sigmoid(float x)
        {
            if (x > 10f) return 1f;
            if (x < -10f) return 0f;
            return 1f / (1f + Mathf.Exp(-x));
        }

        /// <summary>
        /// The member order is the output index used by IsPressed and by NeuralDriver.Press.
        /// </summary>
        public enum Button
        {
            SteerLeft,
            SteerRight,
            Throttle,
            Brake,
            Handbrake
        }
    }
}
