/*
 * Evolves flat weight arrays for DriverNetwork using a seeded xorshift generator. Seed draws a
 * random first generation, and Evaluate runs every array on every route in parallel, turning the
 * lap results into Individuals whose fitness is better when lower. The selection methods keep the
 * best of those, and the breeding methods make the next generation from them by Gaussian mutation
 * or by a one-point crossover at a hidden-neuron boundary. Normalise, Diversity, SurvivalRate and
 * Adapt measure a scored generation and derive the sigma and crossed fraction that Composition.For
 * and BreedComposed consume. The instance methods share one random state, so the results depend on
 * the seed and on the order of calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using MimeLin.Core;
using MimeLin.Simulation.Course;
using MimeLin.Vehicle.Config;

namespace MimeLin.Simulation.Neural
{
    /// <summary>
    /// Torneio a eliminacao sobre pesos de rede: os melhores geram filhos com
    /// ruido gaussiano, por mutacao ou por cruzamento num ponto de corte.
    /// </summary>
    public sealed class NeuralEvolution
    {
        public const int DefaultParents = 8;
        public const int DefaultChildren = 56;
        public const float DefaultSigma = 0.2f;
        public const float Decay = 0.82f;
        public const float MinimumSigma = 0.01f;
        public const int StallsBeforeKick = 12;

        private readonly int _inputs;
        private readonly int _hidden;
        private readonly int _weightCount;
        /// <summary>
        /// Xorshift state, advanced by every NextUInt call; it must not be zero, because zero
        /// shifted and XORed stays zero forever.
        /// </summary>
        private uint _random;

        /// <summary>Escala dos pesos novos, como o 1/sqrt(fan_in) do PyTorch.</summary>
        public static float InitialScale(int fanIn)
        {
            // Example: a fan-in of 16 gives 0.25; a fan-in of 0 or below is floored to 1 and gives
            // 1.
            return 1f / Mathf.Sqrt(Mathf.Max(1, fanIn));
        }

        public NeuralEvolution(int inputs, int hidden, uint seed)
        {
            _inputs = inputs;
            _hidden = hidden;
            _weightCount = DriverNetwork.WeightCount(inputs, hidden);
            // A zero seed becomes 1 so the xorshift sequence does not stick at zero and return
            // only zeros.
            _random = seed == 0 ? 1u : seed;
        }

        public int WeightCount { get { return _weightCount; } }

        public float[][] Seed(int count)
        {
            var population = new float[count][];
            // Every weight uses the input count as its fan-in, including weights past the first
            // layer, so all draws share one scale; 10 inputs give about 0.316.
            float scale = InitialScale(_inputs);
            for (int i = 0; i < count; i++)
            {
                var weights = new float[_weightCount];
                for (int w = 0; w < _weightCount; w++) weights[w] = NextGaussian() * scale;
                population[i] = weights;
            }
            return population;
        }

        /// <summary>
        /// Cada filho cruza dois pais escolhidos pela posicao no ranking: os pesos
        /// ate ao ponto de corte (em neuronios escondidos inteiros) vem do primeiro,
        /// o resto do segundo, e leva ruido gaussiano por cima.
        /// </summary>
        public float[][] BreedCrossed(Individual[] parents, int children, float sigma, int hidden)
        {
            var population = new float[children][];
            // Triangular total in which the parent of rank r owns Length - r slots. With 3 parents
            // there are 6 slots: 3 for the best, 2 for the second and 1 for the third (see
            // RankAt).
            int pairedCopies = parents.Length * (parents.Length + 1) / 2;
            for (int child = 0; child < children; child++)
            {
                float[] left = parents[RankAt(child % pairedCopies, parents.Length)].Weights;
                // The partner slot is scrambled so the two ranks usually differ. With 3 parents,
                // child 0 pairs rank 0 with slot 3 (rank 1) and child 2 pairs rank 0 with slot 17
                // % 6 = 5 (rank 2). With a single parent, both picks are the same array.
                float[] right = parents[RankAt((child * 7 + 3) % pairedCopies, parents.Length)].Weights;
                var weights = new float[_weightCount];
                // Because NextFloat is below 1, the cut is a whole number of hidden neurons in
                // 1..hidden-1. With hidden 16 it ranges over 1..15; a hidden of 1 or less always
                // gives 1.
                int cut = 1 + (int)(NextFloat() * Mathf.Max(1, hidden - 1));
                for (int w = 0; w < _weightCount; w++)
                {
                    // Weights below cut*(inputs+1) come from left, so each run of inputs+1 leading
                    // weights is treated as one hidden neuron's block; 10 inputs and cut 4 take
                    // the first 44 from left. Noise is added to every weight, whichever side it
                    // came from.
                    bool fromLeft = w < cut * (_inputs + 1);
                    weights[w] = (fromLeft ? left[w] : right[w]) + NextGaussian() * sigma;
                }

                population[child] = weights;
            }
            return population;
        }

        public float[][] Breed(Individual[] parents, int children, float sigma)
        {
            var population = new float[children][];
            int pairedCopies = parents.Length * (parents.Length + 1) / 2;
            for (int child = 0; child < children; child++)
            {
                // Mutation only: each child copies one parent, chosen by the same triangular
                // rotation as BreedCrossed, and adds sigma-scaled noise to every weight.
                float[] mother = parents[RankAt(child % pairedCopies, parents.Length)].Weights;
                var weights = new float[_weightCount];
                for (int w = 0; w < _weightCount; w++) weights[w] = mother[w] + NextGaussian() * sigma;
                population[child] = weights;
            }
            return population;
        }

        // Coeficiente de variacao da fitness que a adaptacao procura manter.
        public static float TargetDiversity = 0.05f;
        // Teto do lance.
        public static float MaximumSigma = 0.4f;

        /// <summary>
        /// Splits one generation's breeding. Finishers and Pacers size the two elite pools in
        /// SelectTwoElites; Crossed and Mutated count the children that BreedComposed makes.
        /// </summary>
        public readonly struct Composition
        {
            public Composition(int finishers, int pacers, int crossed, int mutated)
            {
                Finishers = finishers;
                Pacers = pacers;
                Crossed = crossed;
                Mutated = mutated;
            }

            public int Finishers { get; }
            public int Pacers { get; }
            public int Crossed { get; }
            public int Mutated { get; }
            public int Total { get { return Finishers + Pacers + Crossed + Mutated; } }

            /// <summary>
            /// 20% a acabar, 10% a ir a la de marcar o tempo, resto entre cruzados e
            /// mutados.
            /// </summary>
            public static Composition For(int population, float crossedFraction, float finisherShare = 0.2f, float pacerShare = 0.1f)
            {
                // Example: population 64 with crossedFraction 0.6 gives 13 finishers, 6 pacers,
                // rest 45, 27 crossed and 18 mutated, for a total of 64. The floors keep each part
                // at least 1, so a population of 3 gives 1+1+1+1 and a Total of 4.
                int finishers = Mathf.Max(1, Mathf.RoundToInt(population * finisherShare));
                int pacers = Mathf.Max(1, Mathf.RoundToInt(population * pacerShare));
                int rest = Mathf.Max(2, population - finishers - pacers);
                int crossed = Mathf.Clamp(Mathf.RoundToInt(rest * Mathf.Clamp01(crossedFraction)), 1, rest - 1);
                return new Composition(finishers, pacers, crossed, rest - crossed);
            }

            public override string ToString()
            {
                return Finishers + " que acabam + " + Pacers + " de ritmo + " + Crossed + " cruzados + "
                    + Mutated + " mutados";
            }
        }

        /// <summary>
        /// Duas elites: os melhores pela fitness, e do resto os melhores pelo ritmo.
        /// </summary>
        public static void SelectTwoElites(
            Individual[] scored, in Composition composition, int departureAllowance,
            out Individual[] finishers, out Individual[] pacers)
        {
            // Cloning leaves the caller's array order untouched. Lower fitness sorts first, so the
            // finishers are the lowest-fitness individuals.
            var sorted = (Individual[])scored.Clone();
            Array.Sort(sorted, (a, b) => a.Fitness.CompareTo(b.Fitness));
            int finisherSlots = Mathf.Min(composition.Finishers, sorted.Length);
            finishers = new Individual[finisherSlots];
            Array.Copy(sorted, finishers, finisherSlots);
            int remaining = sorted.Length - finisherSlots;
            // When every individual was taken as a finisher, the pacer pool is empty.
            if (remaining <= 0)
            {
                pacers = new Individual[0];
                return;
            }

            var rest = new Individual[remaining];
            Array.Copy(sorted, finisherSlots, rest, 0, remaining);
            // The remainder is ranked again by PaceFitness score, lowest first, so pacers come
            // only from individuals not already taken as finishers; the score is recomputed for
            // each comparison.
            Array.Sort(rest, (a, b) => PaceFitness.Instance.Score(a.Result, departureAllowance)
                .CompareTo(PaceFitness.Instance.Score(b.Result, departureAllowance)));
            int pacerSlots = Mathf.Min(composition.Pacers, remaining);
            pacers = new Individual[pacerSlots];
            Array.Copy(rest, pacers, pacerSlots);
        }

        public float[][] BreedComposed(Individual[] finishers, Individual[] pacers,
            in Composition composition, float sigma, int hidden)
        {
            var children = new List<float[]>();
            // Crossing needs one parent from each pool; when either pool is empty, the crossed
            // slots fall back to mutating the non-empty pool.
            bool bothPools = finishers.Length > 0 && pacers.Length > 0;

            for (int child = 0; child < composition.Crossed; child++)
            {
                var weights = new float[_weightCount];
                if (bothPools)
                {
                    // Both picks use the same slot, so the child pairs a finisher and a pacer
                    // chosen by the same triangular rotation in each pool.
                    float[] left = Pick(finishers, child);
                    float[] right = Pick(pacers, child);
                    int cut = 1 + (int)(NextFloat() * Mathf.Max(1, hidden - 1));
                    for (int w = 0; w < _weightCount; w++)
                        weights[w] = (w < cut * (_inputs + 1) ? left[w] : right[w]) + NextGaussian() * sigma;
                }
                else
                {
                    float[] parent = Pick(finishers.Length > 0 ? finishers : pacers, child);
                    for (int w = 0; w < _weightCount; w++) weights[w] = parent[w] + NextGaussian() * sigma;
                }
                children.Add(weights);
            }

            // Mutants draw from the finishers followed by the pacers, so under Pick's triangular
            // weighting the finishers get the larger shares.
            var all = new Individual[finishers.Length + pacers.Length];
            Array.Copy(finishers, all, finishers.Length);
            Array.Copy(pacers, 0, all, finishers.Length, pacers.Length);
            for (int mutant = 0; mutant < composition.Mutated; mutant++)
            {
                float[] parent = Pick(all, mutant);
                var weights = new float[_weightCount];
                for (int w = 0; w < _weightCount; w++) weights[w] = parent[w] + NextGaussian() * sigma;
                children.Add(weights);
            }

            // Holds Crossed + Mutated arrays, crossed ones first; the elite individuals themselves
            // are not included.
            return children.ToArray();
        }

        private static float[] Pick(Individual[] pool, int slot)
        {
            int copies = pool.Length * (pool.Length + 1) / 2;
            // Same triangular weighting as Breed, applied to a pool of any size; Max(1, copies)
            // keeps the modulo divisor positive.
            return pool[RankAt(slot % Mathf.Max(1, copies), pool.Length)].Weights;
        }

        /// <summary>
        /// Rewrites fitness as the mean ratio of each route score to the best score on that route.
        /// The records array is lowered in place to the best positive score found, so the caller's
        /// array carries the records forward.
        /// </summary>
        public static void Normalise(Individual[] all, float[] records)
        {
            if (all == null || records == null || records.Length == 0) return;
            // O registo e o menor tempo de cada percorrido.
            for (int i = 0; i < all.Length; i++)
            {
                var scores = all[i].TrackScores;
                // Individuals without per-route scores, or with a different route count, neither
                // move the records nor get a new fitness.
                if (scores == null || scores.Length != records.Length) continue;
                for (int r = 0; r < records.Length; r++)
                    if (scores[r] < records[r] && scores[r] > 0f) records[r] = scores[r];
            }
            for (int i = 0; i < all.Length; i++)
            {
                var scores = all[i].TrackScores;
                if (scores == null || scores.Length != records.Length) continue;
                float score = 0f;
                bool anyFailed = false;
                for (int r = 0; r < records.Length; r++)
                {
                    // Example: records 40 and 50 with scores 44 and 50 give (1.1 + 1.0) / 2 =
                    // 1.05. The 0.001 floor stops a zero record from dividing by zero.
                    score += scores[r] / Mathf.Max(0.001f, records[r]);
                    anyFailed |= scores[r] >= SpeedFitness.Barrier;
                }
                score /= records.Length;
                // A route at or above the barrier adds the barrier again, so failures stay ranked
                // behind every finisher after normalising.
                all[i] = all[i].WithFitness(anyFailed ? score + SpeedFitness.Barrier : score);
            }
        }

        /// <summary>
        /// Desvio padrao da fitness sobre a media, so entre os que acabam —
        /// coeficiente de variacao.
        /// </summary>
        public static float Diversity(Individual[] all)
        {
            float mean = 0f;
            int count = 0;
            foreach (var individual in all)
                if (individual.Fitness < SpeedFitness.Barrier) { mean += individual.Fitness; count++; }
            // Fewer than two finishers, or a near-zero mean, report no diversity.
            if (count < 2) return 0f;
            mean /= count;
            if (mean <= 1e-6f) return 0f;
            double variance = 0;
            foreach (var individual in all)
                if (individual.Fitness < SpeedFitness.Barrier)
                {
                    double difference = individual.Fitness - mean;
                    variance += difference * difference;
                }
            // Population standard deviation over the mean. Fitness values 1.0, 1.1 and 1.2 give
            // sqrt(0.02/3)/1.1, about 0.074.
            return (float)(Math.Sqrt(variance / count) / mean);
        }

        /// <summary>
        /// Diversidade abaixo do objectivo alarga o lance e reduz a fraccao de
        /// cruzados; uma taxa de sobrevivencia baixa encolhe o lance.
        /// </summary>
        public static void Adapt(float diversity, float survivalRate, out float sigma, out float crossedFraction)
        {
            // Example: diversity 0.025 against the 0.05 target gives 0.5, so crossedFraction is
            // 0.5 and the ceiling 0.205. Survival 0.25 then sets sigma to 0.01 + 0.195 * 0.5,
            // about 0.108. Survival of 0.5 or more reaches the ceiling; zero survival gives
            // MinimumSigma.
            float diversityFraction = Mathf.Clamp01(diversity / TargetDiversity);
            crossedFraction = Mathf.Lerp(0.2f, 0.80f, diversityFraction);
            float sigmaCeiling = Mathf.Lerp(MaximumSigma, MinimumSigma, diversityFraction);
            sigma = Mathf.Lerp(MinimumSigma, sigmaCeiling, Mathf.Clamp01(survivalRate / 0.5f));
        }

        /// <summary>Fração da geração que acaba a volta.</summary>
        public static float SurvivalRate(Individual[] all)
        {
            if (all == null || all.Length == 0) return 0f;
            int finished = 0;
            // Finishing means a fitness below the barrier, the same test Diversity uses.
            foreach (var individual in all) if (individual.Fitness < SpeedFitness.Barrier) finished++;
            return (float)finished / all.Length;
        }

        public static Individual[] Select(Individual[] scored, int keep)
        {
            // Single-pool selection: returns the keep lowest-fitness individuals, or fewer if the
            // population is smaller, without reordering the input.
            var sorted = (Individual[])scored.Clone();
            Array.Sort(sorted, (a, b) => a.Fitness.CompareTo(b.Fitness));
            var elites = new Individual[Mathf.Min(keep, sorted.Length)];
            Array.Copy(sorted, elites, elites.Length);
            return elites;
        }

        /// <summary>
        /// Maps a slot to a rank where rank r owns count - r consecutive slots. With count 3, slots
        /// 0-2 give 0, slots 3-4 give 1 and slot 5 gives 2; larger slots fall back to the last
        /// rank.
        /// </summary>
        private static int RankAt(int slot, int count)
        {
            int seen = 0;
            for (int rank = 0; rank < count; rank++)
            {
                seen += count - rank;
                if (slot < seen) return rank;
            }
            return count - 1;
        }

        /// <summary>
        /// Avalia a populacao em todos os percorridos, em tarefas paralelas com um
        /// carro e uma vista proprios por tarefa. A fitness e a media das rotas,
        /// com 100000 somados se alguma nao acabou.
        /// </summary>
        public static Individual[] Evaluate(
            float[][] population, int inputs, int hidden, BeamObservation[] eyes,
            CourseRoute[] routes, MimeLin.Core.TrackSurfaceMap[] maps, MimeLin.Vehicle.Config.VehicleDefinition[] cars,
            int delayTicks, float budgetSeconds, int departureAllowance, float[] startFractions,
            SteeringAssist.Settings? assist = null, int decideEveryTicks = 1, bool handbrake = true, IFitness fitness = null,
            bool analog = false, float perturbationMeters = 0f, int perturbationPhase = 0,
            TractionControlLevel traction = TractionControlLevel.Off)
        {
            // A null fitness rule means SpeedFitness.
            IFitness rule = fitness ?? SpeedFitness.Instance;
            var scored = new Individual[population.Length];
            // One worker per car and eye pair, never more than the population. Worker w handles
            // individuals w, w+workers, w+2*workers and so on, so no two tasks share a car, an
            // observation or a slot in scored.
            int workers = Mathf.Min(Mathf.Min(cars.Length, eyes.Length), population.Length);

            Parallel.For(0, workers, new ParallelOptions { MaxDegreeOfParallelism = workers }, worker =>
            {
                for (int i = worker; i < population.Length; i += workers)
                {
                    var network = new DriverNetwork(inputs, hidden, population[i]);
                    NeuralResult aggregate = default;
                    var scores = new float[routes.Length];
                    float total = 0f;
                    bool allFinished = true;
                    for (int route = 0; route < routes.Length; route++)
                    {
                        // maps must line up with routes by index, while eyes and cars are indexed
                        // by worker.
                        NeuralResult result = NeuralTrial.Run(network, eyes[worker], routes[route], maps[route],
                            cars[worker], delayTicks, budgetSeconds, departureAllowance, true, startFractions,
                            assist, decideEveryTicks, handbrake, analog, perturbationMeters, perturbationPhase,
                            traction);
                        // Each route score is capped at 110000 before it is stored and summed.
                        float score = Mathf.Min(result.Fitness(rule, departureAllowance), 110000f);
                        scores[route] = score;
                        total += score;
                        allFinished &= score < SpeedFitness.Barrier;
                        // aggregate starts as the first route's result and then folds in each
                        // later one through NeuralResult.Worst.
                        aggregate = route == 0 ? result : NeuralResult.Worst(aggregate, result);
                    }

                    float mean = total / Mathf.Max(1, routes.Length);
                    // A failure on any route adds the barrier to the mean, the same penalty that
                    // Normalise reapplies.
                    scored[i] = new Individual(population[i], aggregate, allFinished ? mean : mean + SpeedFitness.Barrier, scores);
                }
            });
            return scored;
        }

        private uint NextUInt()
        {
            // Xorshift with shifts 13, 17 and 5.
            _random ^= _random << 13;
            _random ^= _random >> 17;
            _random ^= _random << 5;
            return _random;
        }

        private float NextFloat()
        {
            // Keeps the low 24 bits and divides by 2^24, which gives values in [0, 1) that a float
            // holds exactly.
            return (NextUInt() & 0xFFFFFF) / 16777216f;
        }

        private float NextGaussian()
        {
            // Box-Muller.
            float u1 = Mathf.Max(1e-7f, NextFloat());
            float u2 = NextFloat();
            // Only the cosine half is used, so each normal sample costs two uniform draws; u1 was
            // floored above so that Log never sees zero.
            return Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Cos(2f * Mathf.PI * u2);
        }
    }
}
