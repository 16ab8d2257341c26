using System;
using System.Globalization;
using UnityEngine;
using MimeLin.Core;
using MimeLin.Simulation;
using MimeLin.Simulation.Course;
using MimeLin.Simulation.Driver;
using MimeLin.Simulation.Neural;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using MimeLin.Vehicle.Tuning;
using Object = UnityEngine.Object;

namespace MimeLin.Server
{
    /// <summary>
    /// Um lugar do lobby ocupado por um bot: dirigido pelo modelo neural da pista quando o
    /// arquivo existe, senão pelo piloto escrito na rota, ou pelo corredor quando a pista não
    /// tem rota.
    ///
    /// Estado mutável mínimo: o volante do último tique (a taxa limitada o exige).
    /// </summary>
    public sealed class BotSeat
    {
        /// <summary>
        /// Prefixo do identificador de quem não é humano — do bot.
        /// </summary>
        public const string IdPrefix = "bot:";

        /// <summary>
        /// Onde o bot procura o modelo de uma pista, pelo id da pista: Resources/Bots/&lt;id&gt;.
        /// </summary>
        public const string ModelsResourceFolder = "Bots/";

        /// <summary>
        /// O id do bot no lugar — bot:0, bot:1.
        /// </summary>
        public static string IdOf(int slot) => IdPrefix + slot.ToString(CultureInfo.InvariantCulture);

        private readonly CourseDriver _course;
        private readonly NeuralDriver _neural;
        private readonly CourseProgress _neuralProgress;
        private readonly float _deltaSeconds;
        /// <summary>
        /// Starts at 0, so the first neural tick ramps the wheel from centre.
        /// </summary>
        private float _steer;
        private readonly SurfaceCorridorDriver _corridor;

        /// <summary>
        /// O carro com que o modelo neural foi treinado, ou null no bot escrito.
        /// </summary>
        public VehicleDefinition NeuralCar { get; }

        /// <summary>
        /// Whether this seat is driven by a neural model.
        /// </summary>
        public bool IsNeural => _neural != null;

        private BotSeat(int slot, NeuralDriver neural, CourseProgress progress, VehicleDefinition car,
                        float deltaSeconds)
        {
            Slot = slot;
            _neural = neural;
            _neuralProgress = progress;
            _deltaSeconds = deltaSeconds;
            NeuralCar = car;
        }

        private BotSeat(int slot, CourseDriver course, SurfaceCorridorDriver corridor)
        {
            Slot = slot;
            _course = course;
            _corridor = corridor;
        }

        public int Slot { get; }
        public CourseRoute Route => _course?.Route ?? _neuralProgress?.Route;

        /// <summary>
        /// Does this bot follow the track's route — the scripted course driver or the neural model.
        /// </summary>
        public bool FollowsARoute => _course != null || _neural != null;

        /// <summary>
        /// Constructs the bot for a lobby slot on a track/layout: the neural model when the track
        /// has one, otherwise the CourseDriver on its route, or the SurfaceCorridorDriver when the
        /// track has no route.
        /// </summary>
        public static BotSeat For(int slot, VehicleDefinition car, TrackDefinition track,
                                  string layoutId, float deltaSeconds, Vector3 seedPosition)
        {
            var route = CourseRoute.For(track, layoutId);
            if (route == null)
                return new BotSeat(slot, null, new SurfaceCorridorDriver(car, DriverSkill.Default,
                    deltaSeconds, default(DriverDirectionHint), null, 11f));
            // O modelo neural ganha do escrito sempre que o arquivo existe.
            var neural = NeuralFor(slot, track, route, deltaSeconds, seedPosition);
            if (neural != null) return neural;
            var c = new CourseDriver(car, route, DriverSkill.Default, deltaSeconds);
            // Seeding at the spawn point starts progress from the slot's place on the route rather
            // than from the route's start.
            c.SeedAt(seedPosition);
            return new BotSeat(slot, c, null);
        }

        /// <summary>
        /// O bot pilotado por modelo neural quando Resources tem o arquivo da pista: dirige o
        /// carro com que foi treinado. Sem arquivo, ou com arquivo recusado, devolve null e fica
        /// o bot escrito.
        /// </summary>
        private static BotSeat NeuralFor(int slot, TrackDefinition track, CourseRoute route,
                                         float deltaSeconds, Vector3 seedPosition)
        {
            // The model is looked up by track id alone, so every layout of a track shares one
            // file. The route it follows is still the one for the requested layout.
            var asset = Resources.Load<TextAsset>(ModelsResourceFolder + track.Id);
            if (asset == null) return null;
            try
            {
                NeuralRecord record = NeuralFile.Parse(asset.text);
                VehiclePresets.Preset preset = VehiclePresets.ById(record.CarId);
                // The neural bot drives the car named in the model file. The lobby car given to
                // For is ignored on this path.
                VehicleDefinition car = CarTuning.Materialise(null, VehiclePresets.CreateInstance(ref preset));
                var progress = new CourseProgress(route);
                progress.SeedAt(seedPosition);
                // The driver shares this progress object with the seat, so DistanceMeters reports
                // the same advance the model sees.
                var neural = new NeuralDriver(record.Network(), record.Eyes(route), record.DelayTicks, record.DecideEveryTicks, progress, record.Handbrake, record.Analog);
                return new BotSeat(slot, neural, progress, car, deltaSeconds);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[bot] modelo de " + track.Id + " recusado (" + e.Message
                               + "); fica o bot escrito");
                return null;
            }
        }

        /// <summary>
        /// One tick of intent, without telemetry and with the seat's own car.
        /// </summary>
        public CarInput Drive(in CarState state, IGroundProbe ground)
            => Drive(in state, ground, default(CarStepTelemetry), null);

        /// <summary>
        /// Um tique de intenção. O bot neural dirige o carro dado ou, sem carro (null), o carro
        /// com que foi treinado; os bots escritos ignoram a telemetria e o carro.
        /// </summary>
        public CarInput Drive(in CarState state, IGroundProbe ground, in CarStepTelemetry telemetry, VehicleDefinition car)
        {
            if (_neural != null)
            {
                // A car passed in overrides the trained one, so the model can drive a different
                // vehicle than it learned on. Its mass also comes from that vehicle, not from
                // NeuralCar.
                VehicleDefinition vehicle = car ?? NeuralCar;
                // Progress must advance before the model decides. Its eyes read the route from
                // this progress, so they see this tick's position rather than the last one.
                _neuralProgress.Advance(state.Position);
                CarInput sample = _neural.Drive(in state, vehicle, ground, in telemetry, vehicle.Mass);
                // O volante segue o alvo do modelo com a taxa limitada.
                _steer = SteeringRateLimit.Apply(_steer, sample.Steer, _deltaSeconds);
                // Only steering is smoothed. Throttle, brake and handbrake pass through from the
                // model unchanged on the same tick.
                return new CarInput(_steer, sample.Throttle, sample.Brake, sample.Handbrake);
            }
            if (_course != null) return _course.Drive(in state, ground);
            return _corridor.Drive(in state, ground);
        }

        public float DistanceMeters => _course?.Progress.DistanceMeters
                                         ?? _neuralProgress?.DistanceMeters ?? 0f;
    }
}
