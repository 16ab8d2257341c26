/*
 * Pairs one set of network weights with its run result, its fitness and optional per-track scores.
 * The struct is read-only. WithFitness builds a new one that shares the same weight and score
 * arrays.
 */
using MimeLin.Core;

namespace MimeLin.Simulation.Neural
{
    public readonly struct Individual
    {
        public readonly float[] Weights;
        public readonly NeuralResult Result;

        public readonly float Fitness;

        public readonly float[] TrackScores;

        public Individual(float[] weights, in NeuralResult result, float fitness)
            : this(weights, in result, fitness, null)
        {
        }

        public Individual(float[] weights, in NeuralResult result, float fitness, float[] trackScores)
        {
            Weights = weights;
            Result = result;
            Fitness = fitness;
            TrackScores = trackScores;
        }

        public Individual WithFitness(float fitness) => new Individual(Weights, in Result, fitness, TrackScores);

        /// <summary>
        /// Qualified means finite and below Barrier. NaN also fails, because comparing NaN gives
        /// false.
        /// </summary>
        public bool Qualified => !float.IsInfinity(Fitness) && Fitness < SpeedFitness.Barrier;
    }
}
