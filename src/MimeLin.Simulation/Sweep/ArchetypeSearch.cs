using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MimeLin.Core;
using MimeLin.Core.Tracks;
using MimeLin.Simulation.Driver;
using MimeLin.Simulation.Course;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Simulation.Sweep
{
    /// <summary>
    /// A procura de arquétipos: amostra genomas ao acaso, gera vizinhos à volta das soluções dos arquivos e põe-nos à prova em paralelo.
    /// </summary>
    public static class ArchetypeSearch
    {
        /// <summary>Os tamanhos de passo, por eixo, com que se geram os vizinhos.</summary>
        public static readonly float[] DefaultSteps = { 0.2f, 0.08f, 0.03f };

        /// <param name="count">Quantos genomas, incluindo o publicado.</param>
        /// <param name="seed">A semente do gerador.</param>
        public static DriverGenome[] Sample(int count, uint seed)
        {
            // A count of zero or less still returns one genome, the published one.
            var genomes = new DriverGenome[Mathf.Max(1, count)];
            // The same seed gives the same genomes, so a sample can be reproduced.
            var random = new Xorshift32(seed);
            var fractions = new float[DriverGenome.Length];

            // O genoma publicado fica sempre no primeiro lugar.
            genomes[0] = DriverGenome.Published;
            for (int i = 1; i < genomes.Length; i++)
            {
                // Each axis is drawn independently, one fraction per axis.
                for (int a = 0; a < DriverGenome.Length; a++) fractions[a] = random.NextFraction();
                genomes[i] = DriverGenome.FromFractions(fractions);
            }

            return genomes;
        }

        /// <summary>Os vizinhos: um passo em cada eixo, para cima e para baixo. É à volta do arquivo que a evolução aperta.</summary>
        public static DriverGenome[] Neighbours(ArchetypeArchive archive, float[] steps = null)
            => Neighbours(new[] { archive }, steps);

        /// <summary>Os vizinhos à volta das soluções de um ou de vários arquivos, sem repetidos.</summary>
        public static DriverGenome[] Neighbours(ArchetypeArchive[] archives, float[] steps = null)
        {
            // Null steps fall back to DefaultSteps.
            float[] scales = steps ?? DefaultSteps;
            var candidates = new List<DriverGenome>();
            // One seen-set is shared by every archive, so a neighbour reachable from two archives
            // is produced once.
            var seen = new HashSet<string>();

            foreach (ArchetypeArchive archive in archives)
            {
                for (int bin = 0; bin < archive.BinCount; bin++)
                {
                    ArchetypeTrialResult result = archive.At(bin);
                    if (result != null) Expand(result.Genome, scales, candidates, seen);
                }
            }

            return candidates.ToArray();
        }

        /// <summary>
        /// Each elite yields at most axes × scales × 2 neighbours. With 13 axes and the three
        /// default steps that is 78, and fewer when an axis sits at a limit.
        /// </summary>
        private static void Expand(in DriverGenome elite, float[] scales, List<DriverGenome> candidates, HashSet<string> seen)
        {
            float[] fractions = elite.ToFractions();
            for (int axis = 0; axis < DriverGenome.Length; axis++)
            {
                for (int scale = 0; scale < scales.Length; scale++)
                {
                    for (int direction = -1; direction <= 1; direction += 2)
                    {
                        // Moves past the ends stop at the limit. Example: 0.95 + 0.2 becomes 1.0.
                        float value = Mathf.Clamp01(fractions[axis] + direction * scales[scale]);
                        if (Mathf.Approximately(value, fractions[axis])) continue; // um eixo já no limite não gera nenhum vizinho igual a ele mesmo

                        float[] neighbour = (float[])fractions.Clone();
                        neighbour[axis] = value;
                        // Keys round each axis to thousandths, so two neighbours within about
                        // 0.0005 on every axis count as the same.
                        if (!seen.Add(Key(neighbour))) continue; // um vizinho já visto não volta a correr

                        candidates.Add(DriverGenome.FromFractions(neighbour));
                    }
                }
            }
        }

        /// <summary>
        /// Põe cada genoma à prova, com um trabalhador por carro: o trabalhador n corre os genomas n, n + trabalhadores, e assim por diante.
        /// </summary>
        public static ArchetypeTrialResult[] Evaluate(DriverGenome[] genomes, CourseRoute route, TrackSurfaceMap map,
            VehicleDefinition[] cars, DriverSkill skill, float budgetSeconds = 180f,
            int departureAllowance = ArchetypeRanking.DefaultDepartureAllowance,
            bool abandonWhenDisqualified = true, float[] startFractions = null)
        {
            // Empty input returns an empty array before the car check, so null cars is accepted in
            // that case.
            if (genomes == null || genomes.Length == 0) return Array.Empty<ArchetypeTrialResult>();
            if (cars == null || cars.Length == 0) throw new ArgumentException("é preciso um carro por trabalhador", nameof(cars));

            var results = new ArchetypeTrialResult[genomes.Length];
            // Each worker drives only its own car, so no car is shared across threads. Cars beyond
            // the genome count are never used.
            int workers = Mathf.Min(cars.Length, genomes.Length);

            Parallel.For(0, workers, new ParallelOptions { MaxDegreeOfParallelism = workers }, worker =>
            {
                // Example: 3 workers and 7 genomes split as worker 0 taking 0, 3 and 6, worker 1
                // taking 1 and 4, and worker 2 taking 2 and 5. Each slot of results has exactly
                // one writer.
                for (int i = worker; i < genomes.Length; i += workers)
                {
                    results[i] = ArchetypeTrial.Run(genomes[i], route, map, cars[worker], skill,
                        budgetSeconds, departureAllowance, abandonWhenDisqualified, startFractions);
                }
            });

            return results;
        }

        // A chave de um genoma, com cada eixo arredondado a milésimos.
        private static string Key(float[] fractions)
        {
            var text = new StringBuilder(fractions.Length * 5);
            // Example: an axis of 0.1234 contributes "123:". The colon keeps adjacent axes from
            // running together.
            for (int i = 0; i < fractions.Length; i++) text.Append(Mathf.RoundToInt(fractions[i] * 1000f)).Append(':');
            return text.ToString();
        }
    }
}
