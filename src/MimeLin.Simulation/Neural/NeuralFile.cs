/*
 * Turns a saved JSON document into a NeuralRecord and rebuilds from it what a trained driver needs
 * to run again. NeuralFile.Read loads a path, and Parse checks that the weights array matches the
 * declared inputs and hidden sizes, filling the other shape, ranking and setup fields from
 * defaults when they are absent. NeuralRecord supplies the observation through Eyes, which refuses
 * a layout whose size differs from the trained inputs, and the network through Network.
 * NeuralSetup rebuilds the car and steering assist, reports whether the current engine offers the
 * recorded levels and describes the setup as text.
 */
using System;
using System.IO;
using UnityEngine;
using MimeLin.Core;
using MimeLin.Core.Tracks;
using MimeLin.Simulation.Course;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Tuning;

namespace MimeLin.Simulation.Neural
{
    /// <summary>
    /// O que fica escrito no ficheiro: a rede, a forma necessaria para a voltar a
    /// montar, e o que o torneio tinha visto dela (para o visor e para o texto).
    /// </summary>
    public readonly struct NeuralRecord
    {
        public readonly float[] Weights;
        public readonly int Inputs;
        public readonly int Hidden;
        public readonly int Beams;
        public readonly float HalfFanDegrees;
        public readonly float ReachMeters;
        public readonly int DelayTicks;
        public readonly int DecideEveryTicks;
        public readonly float HorizonSeconds;
        public readonly float Concentration;
        public readonly bool Preview;
        public readonly bool WithSpeed;
        public readonly bool Handbrake;
        public readonly bool Analog;
        public readonly bool ThroughButtons;
        public readonly bool Wheels;
        public readonly string TrackId;
        public readonly string CarId;
        public readonly float WorstSeconds;
        public readonly float FullCourseSeconds;
        public readonly int WorstDepartures;
        public readonly float MeanOffsetMeters;
        public readonly bool Corners;
        public readonly SteeringAssistLevel? Assist;   // o nivel do esterco em que ela aprendeu
        public readonly TractionControlLevel Traction; // o nivel do carro em que ela aprendeu
        public readonly float Powerband;               // 0 = o do carro

        public NeuralRecord(float[] weights, int inputs, int hidden, int beams, float halfFanDegrees, float reachMeters,
            int delayTicks, int decideEveryTicks, float horizonSeconds, float concentration,
            bool preview, bool withSpeed, bool handbrake, bool analog, bool wheels, bool corners,
            string trackId, string carId, float worstSeconds, float fullCourseSeconds, int worstDepartures,
            float meanOffsetMeters, bool throughButtons = false, SteeringAssistLevel? assist = null,
            TractionControlLevel traction = TractionControlLevel.Off, float powerband = 0f)
        {
            ThroughButtons = throughButtons;
            Analog = analog;
            Wheels = wheels;
            Corners = corners;
            Assist = assist;
            Traction = traction;
            Powerband = powerband;
            Preview = preview;
            WithSpeed = withSpeed;
            Handbrake = handbrake;
            DecideEveryTicks = decideEveryTicks;
            HorizonSeconds = horizonSeconds;
            // A concentration of zero or below is stored as 1, so readers never see a non-positive
            // value.
            Concentration = concentration <= 0f ? 1f : concentration;
            Weights = weights;
            Inputs = inputs;
            Hidden = hidden;
            Beams = beams;
            HalfFanDegrees = halfFanDegrees;
            ReachMeters = reachMeters;
            DelayTicks = delayTicks;
            TrackId = trackId;
            CarId = carId;
            WorstSeconds = worstSeconds;
            FullCourseSeconds = fullCourseSeconds;
            WorstDepartures = worstDepartures;
            MeanOffsetMeters = meanOffsetMeters;
        }

        /// <param name="route">
        /// O percorrido onde aprendeu; a forma da estrada so entra nos olhos com ele.
        /// </param>
        public BeamObservation Eyes(CourseRoute route = null)
        {
            // The route-shape input is built only when the record used Preview and a route is
            // passed. A Preview record asked for eyes without a route gets no shape, and the size
            // check below decides whether that still fits.
            var eyes = new BeamObservation(Beams, HalfFanDegrees, ReachMeters, WithSpeed, BeamObservation.DefaultSpeedScale, HorizonSeconds, Concentration,
                Preview && route != null ? new RouteShape(route, 8, 60f) : null,
                Wheels, Corners);
            // An Inputs of 0 skips the check. Otherwise the weights fit only an observation of
            // exactly the trained length, so a mismatch throws with a breakdown of what the
            // current eyes produce.
            if (Inputs > 0 && eyes.Length != Inputs)
                throw new InvalidOperationException(
                    "esta rede foi treinada com " + Inputs + " entradas e os olhos de hoje dao "
                    + eyes.Length + " (" + eyes.Beams + " feixes" + (eyes.Corners ? " x2 quinas" : "")
                    + (WithSpeed ? " + velocidade" : "") + (Preview ? " + forma da estrada" : "")
                    + (Wheels ? " + pneus" : "") + "): a observacao mudou de tamanho desde que ela treinou e os pesos nao servem");
            return eyes;
        }

        public DriverNetwork Network()
        {
            return new DriverNetwork(Inputs, Hidden, Weights);
        }

        public string Promise
        {
            get
            {
                // F1 and F2 format with the current culture. A zero delay is flagged because the
                // text marks it as not comparable with the written bot, and the decision interval
                // appears only when it is above 1.
                return TrackId + "/" + CarId + ": " + FullCourseSeconds.ToString("F1") + "s da largada, "
                    + WorstSeconds.ToString("F1") + "s na pior partida, " + WorstDepartures + " saida(s), desvio ao eixo "
                    + MeanOffsetMeters.ToString("F2") + "m"
                    + (DelayTicks == 0 ? "  [atraso ZERO — nao comparavel com o bot escrito]"
                       : "  [atraso " + DelayTicks + " tiques]")
                    + (DecideEveryTicks > 1 ? "  [decide a cada " + DecideEveryTicks + " tiques]" : string.Empty);
            }
        }
    }

    public static class NeuralFile
    {
        /// <summary>
        /// Value of the top-level kind field that Describes compares against.
        /// </summary>
        public const string Kind = "neural-driver";

        public static NeuralRecord Read(string path)
        {
            // Checked up front so that the error names the missing path.
            if (!File.Exists(path)) throw new FileNotFoundException("rede nao encontrada: " + path, path);
            return Parse(File.ReadAllText(path));
        }

        /// <summary>
        /// O ficheiro diz a que formato pertence.
        /// </summary>
        public static bool Describes(string text)
        {
            // Parses the whole text; a missing kind falls back to an empty string and is therefore
            // not recognised.
            return Json.Parse(text)["kind"].AsString(string.Empty) == Kind;
        }

        /// <summary>
        /// Le a rede, a forma dela, o carro e o percorrido de onde nasceu e quanto
        /// custou a volta com ela.
        /// </summary>
        public static NeuralRecord Parse(string text)
        {
            Json.Value root = Json.Parse(text);
            Json.Value shape = root["shape"];
            Json.Value weights = root["weights"];
            // A missing or empty weights array is rejected before the shape is read.
            if (weights.Array == null || weights.Count == 0) throw new InvalidDataException("o ficheiro nao tem pesos");
            int inputs = shape["inputs"].AsInt(0);
            int hidden = shape["hidden"].AsInt(0);
            if (inputs <= 0 || hidden <= 0) throw new InvalidDataException("o ficheiro nao diz a forma da rede");
            int expected = DriverNetwork.WeightCount(inputs, hidden);
            // The weight count must equal what DriverNetwork expects for this shape, so the values
            // copied below always fill the network exactly.
            if (weights.Count != expected)
                throw new InvalidDataException("a forma " + inputs + "->" + hidden + "->" + DriverNetwork.Outputs
                    + " pede " + expected + " pesos e o ficheiro traz " + weights.Count);

            var values = new float[expected];
            for (int i = 0; i < expected; i++) values[i] = weights.At(i).AsFloat(0f);
            Json.Value ranking = root["ranking"];
            Json.Value behaviour = root["behaviour"];
            // Absent fields take defaults: beams from BeamObservation, decideEveryTicks floored at
            // 1, track and car as "?", and ranking seconds as NaN.
            int beams = shape["beams"].AsInt(BeamObservation.DefaultBeams);

            return new NeuralRecord(
                values, inputs, hidden, beams, shape["halfFanDegrees"].AsFloat(BeamObservation.DefaultHalfFanDegrees), shape["reachMeters"].AsFloat(BeamObservation.DefaultReachMeters),
                shape["delayTicks"].AsInt(0), Mathf.Max(1, shape["decideEveryTicks"].AsInt(1)), shape["horizonSeconds"].AsFloat(0f), shape["concentration"].AsFloat(1f),
                shape["preview"].AsBool(false), shape["withSpeed"].AsBool(inputs > beams),
                shape["handbrake"].AsBool(true), shape["analog"].AsBool(false),
                shape["wheels"].AsBool(false), shape["corners"].AsBool(false),
                root["track"].AsString("?"), root["car"].AsString("?"),
                ranking["worstSeconds"].AsFloat(float.NaN), ranking["fullCourseSeconds"].AsFloat(float.NaN), ranking["worstDepartures"].AsInt(0),
                behaviour["meanOffsetMeters"].AsFloat(0f), shape["throughButtons"].AsBool(false),
                AssistFrom(root["setup"]), TractionFrom(root["setup"]), root["setup"]["powerband"].AsFloat(0f));
        }

        /// <summary>
        /// "directa" (sem esterco) e nulo, tal como um nivel que nao se reconhece.
        /// </summary>
        private static SteeringAssistLevel? AssistFrom(Json.Value setup)
        {
            string text = setup["assist"].AsString(string.Empty);
            // Matching is case-insensitive; an empty value, "directa" or an unrecognised name all
            // mean no assist.
            if (string.IsNullOrEmpty(text) || text == "directa") return null;
            return Enum.TryParse(text, true, out SteeringAssistLevel level) ? level : (SteeringAssistLevel?)null;
        }

        private static TractionControlLevel TractionFrom(Json.Value setup)
        {
            // A missing or unrecognised traction name falls back to Off.
            return Enum.TryParse(setup["traction"].AsString(string.Empty), true, out TractionControlLevel level)
                ? level : TractionControlLevel.Off;
        }
    }

    /// <summary>
    /// Reconstroi a partir do ficheiro o carro e o esterco com que a rede aprendeu.
    /// </summary>
    public static class NeuralSetup
    {
        public static VehicleDefinition CarOf(in NeuralRecord record)
        {
            // The car is rebuilt from its preset id, and the saved powerband overrides the preset
            // only when it is positive, matching the rule that 0 means the car's own.
            VehiclePresets.Preset preset = VehiclePresets.ById(record.CarId);
            VehicleDefinition definition = CarTuning.Materialise(null,
                VehiclePresets.CreateInstance(ref preset));
            if (record.Powerband > 0f) definition.SetPowerband(record.Powerband);
            return definition;
        }

        public static SteeringAssist.Settings? AssistOf(in NeuralRecord record)
        {
            if (!record.Assist.HasValue) return null;
            // Only the level comes from the file; every other setting uses the SteeringAssist
            // defaults with Blend composition.
            return new SteeringAssist.Settings(record.Assist.Value,
                SteeringAssist.DefaultGamma, SteeringAssist.DefaultSteerSpeed, SteeringAssist.DefaultSpeedSensitivity,
                SteeringAssist.DefaultTargetSlipAngle, SteeringAssist.DefaultCountersteerResponse, SteeringComposition.Blend,
                SteeringAssist.DefaultPlayerAuthority);
        }

        /// <summary>
        /// Retira a rede do escolhedor quando o motor nao oferece o nivel dela.
        /// </summary>
        public static bool Reproducible(in NeuralRecord record, bool assistAvailable, bool tractionAvailable)
        {
            // A record needs assist support only if it learned with an assist, and traction
            // support only if its level is not Off.
            if (record.Assist.HasValue && !assistAvailable) return false;
            return record.Traction == TractionControlLevel.Off || tractionAvailable;
        }

        public static string Describe(in NeuralRecord record)
        {
            // A powerband of 0 or below reads as the car's own, and a null assist reads as
            // "directa".
            return "carro " + record.CarId + ", motor " + (record.Powerband > 0f ? record.Powerband.ToString("F2") : "do carro")
                + ", esterco " + (record.Assist.HasValue ? record.Assist.Value.ToString() : "directa")
                + ", tracao " + record.Traction
                + ", " + (record.ThroughButtons ? "pelos botoes" : "via directa");
        }
    }
}
