using System;
using System.Collections.Generic;
using System.IO;
using MimeLin.Core.Tracks;

namespace MimeLin.Simulation.Sweep
{
    /// <summary>
    /// O que um ficheiro de arquétipo diz, para poder revê-lo sem pedir outra corrida.
    /// </summary>
    public readonly struct ArchetypeRecord
    {
        /// <summary>Os eixos do condutor que o teste conduziu.</summary>
        public readonly DriverGenome Genome;

        public readonly string TrackId;
        public readonly string CarId;

        /// <summary>Quantas saídas da fita a seleção tolerou.</summary>
        public readonly int DepartureAllowance;

        /// <summary>O tempo da pior semente.</summary>
        public readonly float WorstSeconds;

        /// <summary>O tempo do percurso inteiro a partir da largada.</summary>
        public readonly float FullCourseSeconds;

        /// <summary>Quantas saídas teve a pior semente.</summary>
        public readonly int WorstDepartures;

        public readonly float LateralFraction;
        public readonly float MeanSlipDegrees;

        public ArchetypeRecord(in DriverGenome genome, string trackId, string carId, int departureAllowance,
            float worstSeconds, float fullCourseSeconds, int worstDepartures,
            float lateralFraction, float meanSlipDegrees)
        {
            Genome = genome;
            TrackId = trackId;
            CarId = carId;
            DepartureAllowance = departureAllowance;
            WorstSeconds = worstSeconds;
            FullCourseSeconds = fullCourseSeconds;
            WorstDepartures = worstDepartures;
            LateralFraction = lateralFraction;
            MeanSlipDegrees = meanSlipDegrees;
        }

        /// <summary>
        /// O resumo do que o arquétipo fez: tempos, saídas, fração lateral e deriva média.
        /// </summary>
        public string Promise =>
            $"{TrackId}/{CarId}: {FullCourseSeconds:F1}s da largada, {WorstSeconds:F1}s na pior " +
            $"partida, {WorstDepartures} saida(s), {LateralFraction * 100f:F1}% lateral, " +
            $"deriva media {MeanSlipDegrees:F1}deg";
    }

    /// <summary>
    /// Ler ficheiros de arquétipo da pasta em que a evolução os escreve.
    /// </summary>
    public static class ArchetypeFile
    {
        /// <summary>Lê um ficheiro de arquétipo.</summary>
        public static ArchetypeRecord Read(string path)
        {
            // The whole file is read at once. Only a missing file gets the explicit not-found
            // error; malformed content fails in Parse.
            if (!File.Exists(path)) throw new FileNotFoundException("arquetipo nao encontrado: " + path, path);
            return Parse(File.ReadAllText(path));
        }

        /// <param name="text">O texto de um ficheiro de arquétipo.</param>
        public static ArchetypeRecord Parse(string text)
        {
            Json.Value root = Json.Parse(text);

            Json.Value genome = root["genome"];
            // Only the genome block is mandatory. The fields below it have fallbacks.
            if (genome.Object == null) throw new InvalidDataException("o ficheiro nao tem bloco \"genome\"");

            var fractions = new float[DriverGenome.Length];
            for (int i = 0; i < DriverGenome.Length; i++)
            {
                string name = DriverGenome.Axes[i].Name;
                // Each axis is looked up by its name in DriverGenome.Axes. A missing or null axis
                // throws rather than defaulting, so a record never silently drives a different
                // genome.
                if (!genome.Object.TryGetValue(name, out Json.Value axis) || axis.IsNull)
                {
                    throw new InvalidDataException(
                        $"o genoma nao tem o eixo \"{name}\"; nao ha valor por omissao aqui, porque " +
                        "conduzir outro genoma calado e pior do que nao conduzir");
                }

                // Values are stored as read, with no range check here.
                fractions[i] = axis.NumberValue;
            }

            // The ranking and behaviour fields below have fallbacks: "?" for track and car, NaN
            // for the two times, 0 for the counts and behaviour values.
            Json.Value ranking = root["ranking"];
            Json.Value behaviour = root["behaviour"];

            // Positions follow the order of DriverGenome.Axes. This call reads indices 0 to 12 of
            // fractions.
            var drivenGenome = new DriverGenome(
                fractions[0], fractions[1], fractions[2], fractions[3], fractions[4], fractions[5], fractions[6],
                fractions[7], fractions[8], fractions[9], fractions[10], fractions[11], fractions[12]);

            return new ArchetypeRecord(
                drivenGenome,
                root["track"].AsString("?"),
                root["car"].AsString("?"),
                root["departureAllowance"].AsInt(0),
                ranking["worstSeconds"].AsFloat(float.NaN),
                ranking["fullCourseSeconds"].AsFloat(float.NaN),
                ranking["worstDepartures"].AsInt(0),
                behaviour["lateralFraction"].AsFloat(0f),
                behaviour["meanSlipDegrees"].AsFloat(0f));
        }

        /// <summary>Os arquétipos de uma pasta, do melhor para o pior tempo na pior semente.</summary>
        public static List<ArchetypeRecord> ReadDirectory(string directory)
        {
            var records = new List<ArchetypeRecord>();
            // A missing directory throws. An existing directory with no matching files returns an
            // empty list.
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("sem arquetipos em " + directory);

            string[] files = Directory.GetFiles(directory, "archetype-*.json");
            // Ordinal sorting fixes the read order regardless of culture. A malformed file still
            // aborts the whole read at that file.
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files) records.Add(Read(file));

            // List.Sort is not stable, so records with equal times may not keep file order.
            // float.CompareTo ranks NaN below every number, so records missing worstSeconds come
            // first.
            records.Sort((a, b) => a.WorstSeconds.CompareTo(b.WorstSeconds));
            return records;
        }
    }
}
