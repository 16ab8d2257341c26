using System;
using System.Text;
using MimeLin.Core;
using static MimeLin.Core.SteeringAssist;
using MimeLin.Core.Tracks;
using MimeLin.Shared;
using MimeLin.Simulation.Course;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Simulation.Neural
{
    /// <summary>The black-driver search itself: a population, its performance on the course, selection,
    /// and the next population drawn near the best one.
    ///
    /// Every network drives the course as several independent attempts - from the line, from a later start,
    /// with the others still on their own lines - and is judged on all of them together.</summary>
    public sealed class NeuralTrainingLoop
    {
        public int Population = 128;
        public int Parents = 8;
        public int Generations = 120;
        public uint Seed = 1u;
        public float Sigma = 0.20f;
        public float BudgetSeconds = NeuralTrial.DefaultBudgetSeconds;
        public int DepartureAllowance;
        public int DelayTicks;
        /// <summary>How far, in metres, each start away from the line is pushed sideways, with a matching
        /// turn of heading: the interference every network is obliged to overcome.</summary>
        public float PerturbationMeters = 1f;
        public int DecideEveryTicks = 1;
        public bool Analog = true;
        public bool Handbrake;
        public Settings? Assist;
        public TractionControlLevel Traction = TractionControlLevel.Off;

        /// <summary>Where the champion is handed on every twentieth generation and at the last, so a run
        /// cut short still leaves what it had found.</summary>
        public Action<int, Individual> Checkpoint;
        public Action<string> Log = s => Debug.Log(s);
        public int Evaluated { get; private set; }
        public Individual Champion { get; private set; }

        /// <summary>
        /// Returns the best network by Outdrives among all networks driven, starting with the best
        /// of generation 0. The first population is the seed weights unchanged, plus Population - 1
        /// networks bred from them.
        /// </summary>
        public Individual Run(float[] seedWeights,
            int inputs, int hidden,
            BeamObservation[] eyes,
            CourseRoute[] routes,
            TrackSurfaceMap[] maps,
            VehicleDefinition[] cars)
        {
            NeuralEvolution evolution = new NeuralEvolution(inputs, hidden, Seed);
            float[] starts = NeuralTrial.DefaultStartFractions;
            // Breeds at least one child per generation, even when Parents is not below Population.
            int children = Math.Max(1, Population - Parents);
            float sigma = Sigma;

            float[][] initial = new float[Population][];
            initial[0] = seedWeights;
            // The seed is wrapped as a lone parent with an empty result and zero fitness so Breed
            // has something to draw from. Its own weights go into slot 0 untouched.
            Array.Copy(evolution.Breed(new[] { new Individual(seedWeights, default, 0f) }, Population - 1, sigma), 0, initial, 1, Population - 1);
            Individual[] parents = NeuralEvolution.Select(
                Evaluate(initial, inputs, hidden, eyes, routes, maps, cars, starts, 0), Parents);

            // Lower fitness is better, so best only ever moves down.
            float best = parents[0].Fitness;
            int stale = 0;
            Champion = parents[0];
            Log($"[porto] geracao 0: {Describe(Champion)}");

            for (int generation = 1; generation <= Generations; generation++)
            {
                float[][] bred = evolution.Breed(parents, children, sigma);
                Individual[] offspring = Evaluate(bred, inputs, hidden, eyes, routes, maps, cars, starts, generation);

                /// <summary>Standing members are re-driven alongside their descendants every generation and
                /// ranked together with them, so the evaluation decides rather than an earlier draw.</summary>
                float[][] standing = new float[parents.Length][];
                for (int index = 0; index < parents.Length; index++)
                {
                    standing[index] = parents[index].Weights;
                }

                // Both pools are evaluated with the same generation number, so standing members
                // and their children face the same perturbations before they are ranked together.
                Individual[] rerun = Evaluate(standing, inputs, hidden, eyes, routes, maps, cars, starts, generation);
                Individual[] together = new Individual[rerun.Length + offspring.Length];
                Array.Copy(rerun, together, rerun.Length);
                Array.Copy(offspring, 0, together, rerun.Length, offspring.Length);

                parents = NeuralEvolution.Select(together, Parents);

                /// <summary>The champion is remembered on its own, not as the best standing member: if selection
                /// dropped the network that is best overall, it must still be written down, or a run could end
                /// having found something better than anything it reports.</summary>
                for (int index = 0; index < together.Length; index++)
                {
                    if (Outdrives(together[index], Champion))
                    {
                        Champion = together[index];
                    }
                }

                // An improvement must beat the best by more than 0.0001. A smaller gain counts as
                // a stall.
                if (parents[0].Fitness < best - 0.0001f)
                {
                    best = parents[0].Fitness;
                    stale = 0;
                    // On progress the step widens by the inverse of the stall factor, but never
                    // past DefaultSigma.
                    sigma = Mathf.Min(NeuralEvolution.DefaultSigma, sigma / NeuralEvolution.Decay);
                }
                else
                {
                    stale++;
                    // On a stall the step narrows, down to MinimumSigma at least. Every
                    // StallsBeforeKick-th consecutive stall resets it to DefaultSigma, so the
                    // search widens again.
                    sigma = stale % NeuralEvolution.StallsBeforeKick == 0 ? NeuralEvolution.DefaultSigma : Mathf.Max(NeuralEvolution.MinimumSigma, sigma * NeuralEvolution.Decay);
                }

                // With 120 generations this fires at 20, 40, ..., 120. A run of 50 fires at 20, 40
                // and 50.
                if (generation % 20 == 0 || generation == Generations)
                {
                    Checkpoint?.Invoke(generation, Champion);
                }

                // Logs every fifth generation and the last. The fitness shown is the best standing
                // member's, not the champion's.
                if (generation % 5 == 0 || generation == Generations)
                {
                    Log($"[porto] geracao {generation,3}  aptidao {parents[0].Fitness:F3}  sigma {sigma:F3}  " +
                        $"{Evaluated} redes  campeao {Describe(Champion)}");
                }
            }

            return Champion;
        }

        /// <summary>Drives a whole pool and counts the drives: the count is kept and reported.</summary>
        Individual[] Evaluate(float[][] pool, int inputs, int hidden, BeamObservation[] eyes,
            CourseRoute[] routes, TrackSurfaceMap[] maps, VehicleDefinition[] cars, float[] starts, int phase)
        {
            Individual[] evaluated = NeuralEvolution.Evaluate(pool, inputs, hidden, eyes, routes, maps, cars,
                DelayTicks, BudgetSeconds, DepartureAllowance, starts, Assist, DecideEveryTicks, Handbrake,
                SpeedFitness.Instance, Analog, PerturbationMeters, phase, Traction);
            Evaluated += evaluated.Length;
            return evaluated;
        }

        /// <summary>Standing is a total order, not a collection of rules: a finisher outranks any non-finisher,
        /// finishers are compared by their worst start, and non-finishers by how far they reached. The order
        /// is stated once here so that replacement and selection cannot disagree about it.</summary>
        public static bool Outdrives(in Individual candidate, in Individual standing)
        {
            NeuralResult one = candidate.Result;
            NeuralResult other = standing.Result;
            if (candidate.Qualified != standing.Qualified)
            {
                // A finisher always outranks a non-finisher, whatever their times.
                return candidate.Qualified;
            }

            if (candidate.Qualified)
            {
                // The comparison is strict, so an equal time never displaces the standing network
                // and the earlier one is kept.
                return one.WorstSeconds < other.WorstSeconds;
            }

            // Coverage within 0.0001 counts as equal and falls through to the projected time.
            if (Math.Abs(one.WorstProgressFraction - other.WorstProgressFraction) > 0.0001f)
            {
                return one.WorstProgressFraction > other.WorstProgressFraction;
            }

            return one.WorstProjectedSeconds < other.WorstProjectedSeconds;
        }
        public static string Describe(in Individual one)
        {
            return one.Qualified
                ? $"{one.Result.WorstSeconds:F2}s pior / {one.Result.FullCourseSeconds:F2}s largada, {one.Result.WorstDepartures} saida(s)"
                : $"nao qualifica: cobriu {one.Result.WorstProgressFraction:P0}, {one.Result.WorstDepartures} saida(s)";
        }

        /// <summary>The shape the network ran under, so the file says what it is a driver FOR: the input and
        /// output order the circuit assumes, the delay it waited out, the gate filtering its callbacks, and
        /// the phases the evaluation held it through.</summary>
        public static string ToJson(NeuralRecord shape, in Individual one,
            string trackId, string carId,
            SteeringAssistLevel? assist = null, TractionControlLevel traction = TractionControlLevel.Off, float powerband = 0f)
        {
            string Flag(bool v) => v ? "true" : "false";
            // JSON has no literal for infinity or NaN, so such a figure becomes null rather than
            // an unreadable token.
            string F(float v) => float.IsFinite(v) ? Json.Number(v) : "null";
            NeuralResult result = one.Result;
            StringBuilder b = new StringBuilder(8000);
            b.Append("{\n  \"kind\": \"neural-driver\",\n  \"schema\": 1,\n");
            // Rank is always written as 0 here.
            b.Append("  \"track\": " + Json.Escape(trackId) + ",\n  \"car\": " + Json.Escape(carId) + ",\n  \"rank\": 0,\n");
            b.Append("  \"shape\": {\n");
            // The output count is written as a fixed 5, not taken from the shape.
            b.Append($"    \"inputs\": {shape.Inputs},\n    \"hidden\": {shape.Hidden},\n    \"outputs\": 5,\n");
            b.Append($"    \"beams\": {shape.Beams},\n    \"halfFanDegrees\": {Json.Number(shape.HalfFanDegrees)},\n");
            b.Append($"    \"reachMeters\": {Json.Number(shape.ReachMeters)},\n    \"delayTicks\": {shape.DelayTicks},\n");
            b.Append($"    \"decideEveryTicks\": {shape.DecideEveryTicks},\n    \"withSpeed\": {Flag(shape.WithSpeed)},\n");
            b.Append("    \"horizonSeconds\": " + Json.Number(shape.HorizonSeconds) + ",\n    \"concentration\": " + Json.Number(shape.Concentration) + ",\n");
            b.Append("    \"preview\": " + Flag(shape.Preview) + ",\n    \"handbrake\": " + Flag(shape.Handbrake) + ",\n");
            b.Append("    \"analog\": " + Flag(shape.Analog) + ",\n    \"wheels\": " + Flag(shape.Wheels) + ",\n    \"corners\": " + Flag(shape.Corners) + ",\n");
            b.Append("    \"throughButtons\": " + Flag(shape.ThroughButtons) + "\n  },\n");
            /// <summary>The setup the network was driven under: the assist and traction levels change the car's
            /// inputs, so a network is only meaningful next to the setup it learned with.</summary>
            b.Append("  \"setup\": {\n");
            // With no assist the level is written as "directa".
            b.Append("    \"assist\": " + Json.Escape(assist.HasValue ? assist.Value.ToString() : "directa") + ",\n");
            b.Append("    \"traction\": " + Json.Escape(traction.ToString()) + ",\n");
            b.Append("    \"powerband\": " + Json.Number(powerband) + "\n  },\n");
            /// <summary>The figures are of the worst start this network faced, not of one trial: a network with
            /// three perfect starts and one crash was scored on its crash, and its figures say so. A figure that
            /// is not finite is written as null.</summary>
            b.Append("  \"ranking\": {\n    \"role\": \"criterio\",\n");
            b.Append("    \"worstSeconds\": " + F(one.Result.WorstSeconds) + ",\n    \"fullCourseSeconds\": " + F(one.Result.FullCourseSeconds) + ",\n");
            // The doubled braces in this interpolated string write a single "}", which closes the
            // ranking object.
            b.Append($"    \"worstDepartures\": {one.Result.WorstDepartures},\n    \"allFinished\": {Flag(one.Result.AllFinished)}\n  }},\n");
            /// <summary>How the lap went, not just whether it finished: a network can reach its time by holding
            /// the middle of the lane or by scraping its edge.</summary>
            b.Append("  \"behaviour\": {\n");
            b.Append("    \"meanOffsetMeters\": " + F(result.MeanOffsetMeters) + "\n  },\n");
            b.Append("  \"weights\": [");
            for (int index = 0; index < one.Weights.Length; index++)
            {
                // A comma precedes every weight but the first, and every twelfth weight starts a
                // new line. So 30 weights take three lines of 12, 12 and 6.
                b.Append(index == 0 ? string.Empty : ", ");
                if (index % 12 == 0)
                {
                    b.Append("\n    ");
                }
                b.Append(Json.Number(one.Weights[index]));
            }
            b.Append("\n  ],\n  \"provenance\": \"porto sem Unity (tools/headless)\"\n}\n");
            return b.ToString();
        }
    }
}
