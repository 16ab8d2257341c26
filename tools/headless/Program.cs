// tools/headless: one short command for each offline job, creating the game's own classes and printing or
// writing what they return.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MimeLin.Core;
using MimeLin.Core.Tracks;
using MimeLin.Simulation;
using MimeLin.Simulation.Conformance;
using MimeLin.Simulation.Course;
using MimeLin.Simulation.Driver;
using MimeLin.Simulation.Neural;
using MimeLin.Simulation.Sweep;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Tuning;
using UnityEngine;

/// <summary>
/// Runs one offline job chosen by the first argument; each job returns the exit code, 0 on success,
/// 1 when Track or Fail report a problem, and 2 for a usage error.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        // With no arguments the empty string falls through to the usage text.
        switch (args.Length > 0 ? args[0] : "")
        {
            // track needs exactly its two paths; any other count falls to the usage text.
            case "track" when args.Length == 3: return Track(args[1], args[2]);
            case "train": return Train(args);
            case "sweep": return Sweep(args);
            // The out dir must come first and must not look like an option, so "headless
            // archetypes --track x" prints the usage.
            case "archetypes" when args.Length >= 2 && !args[1].StartsWith("--"): return Archetypes(args[1], args);
            case "golden": return Golden(args);
            default:
                Console.Error.WriteLine("usage: headless track <geometry.json> <out dir>\n"
                    + "       headless train [--out FILE | --bots] [--track ID] [--car ID] [--generations N] [--population N] [--seed N] [--budget S]\n"
                    + "       headless sweep [--car ID] [--assist Off|Weak|Strong] [--traction Off|Weak|Strong]\n"
                    + "       headless archetypes <out dir> [--track ID] [--car ID] [--count N] [--rounds N] [--seed N] [--budget S] [--allowance N]\n"
                    + "       headless golden [--car ID] [--steps N]");
                // Exit code 2 separates a usage error from a job that ran and failed.
                return 2;
        }
    }

    // Reads and validates a track's geometry, bakes its surface map, and writes the map asset and the report.
    static int Track(string geometryPath, string outDir)
    {
        TrackGeometry geometry = TrackGeometryJson.Read(File.ReadAllText(geometryPath));
        List<TrackIssue> issues = TrackGeometryValidator.Validate(geometry);
        // Every issue is printed, including when baking still goes ahead.
        foreach (TrackIssue issue in issues) Console.WriteLine(issue);
        // If the validator refuses, nothing is written and the exit code is 1.
        if (!TrackGeometryValidator.CanBake(issues))
        {
            Console.Error.WriteLine($"{geometry.TrackId}: the geometry has errors; nothing was baked");
            return 1;
        }
        TrackSurfaceMap map = TrackGeometryBaker.Bake(geometry, TrackBakeOptions.Default);
        Directory.CreateDirectory(outDir);
        // Both output names start with the geometry's TrackId, so a second bake of the same track
        // writes over the first.
        string mapPath = Path.Combine(outDir, geometry.TrackId + "_surface.asset.json");
        File.WriteAllText(mapPath, JsonUtility.ToJson(map));
        string reportPath = Path.Combine(outDir, geometry.TrackId + "_report.md");
        File.WriteAllText(reportPath, TrackReport.Write(geometry, map, issues));
        // The content hash is printed as 16 hex digits.
        Console.WriteLine($"{geometry.TrackId}: {map.CellsPerSide} cells a side, hash {map.ContentHash:X16}; wrote {mapPath} and {reportPath}");
        return 0;
    }

    // Evolves a neural driver on a track's route and writes the file NeuralFile reads (--bots: where BotSeat loads it).
    static int Train(string[] args)
    {
        TrackDefinition track = TrackCatalog.At(TrackCatalog.IndexOf(Option(args, "--track", "mimelin_oval")));
        CourseRoute route = CourseRoute.For(track);
        // A track with no route cannot be trained on, so the job stops with exit code 1.
        if (route == null) return Fail($"{track.Id} has no route to train on");
        // Defaults: a population of 12, 4 generations, seed 1 and a 40 s budget.
        var loop = new NeuralTrainingLoop
        {
            Population = Number(args, "--population", 12), Generations = Number(args, "--generations", 4),
            Seed = (uint)Number(args, "--seed", 1), BudgetSeconds = Number(args, "--budget", 40),
        };
        var sight = new BeamObservation(includeSpeed: true);
        // The shape copies the loop's delay, decision interval, handbrake and analog settings, so
        // the written file describes how the network was trained.
        var shape = new NeuralRecord(null, sight.Length, DriverNetwork.DefaultHidden, sight.Beams,
            BeamObservation.DefaultHalfFanDegrees, BeamObservation.DefaultReachMeters, loop.DelayTicks, loop.DecideEveryTicks,
            sight.HorizonSeconds, sight.Concentration, false, true, loop.Handbrake, loop.Analog, false, false,
            track.Id, Option(args, "--car", VehiclePresets.JapanId), 0f, 0f, 0, 0f);
        // The arrays are sized to the processor count, with a separate observation and car built
        // from the shape for each slot.
        int workers = Environment.ProcessorCount;
        var eyes = new BeamObservation[workers];
        var cars = new VehicleDefinition[workers];
        for (int i = 0; i < workers; i++)
        {
            eyes[i] = shape.Eyes(route);
            cars[i] = NeuralSetup.CarOf(in shape);
        }
        // The first weights come from one network seeded with the loop's seed.
        float[] seed = new NeuralEvolution(shape.Inputs, shape.Hidden, loop.Seed).Seed(1)[0];
        Individual champion = loop.Run(seed, shape.Inputs, shape.Hidden, eyes, new[] { route },
            new[] { track.SurfaceMap }, cars);
        // --bots takes priority over --out and writes under the project root; otherwise --out or a
        // name built from the track and car is used.
        string path = Array.IndexOf(args, "--bots") >= 0
            ? Path.Combine(ProjectRoot(), "Assets/Resources/Bots", track.Id + ".json")
            : Option(args, "--out", $"neural-{track.Id}-{shape.CarId}.json");
        // The full path is used because a bare file name has an empty directory name, and
        // Directory.CreateDirectory throws on an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, NeuralTrainingLoop.ToJson(shape, in champion, track.Id, shape.CarId));
        // The file is read back through NeuralFile before its Promise is printed, so a file that
        // cannot be read fails here.
        Console.WriteLine($"{loop.Evaluated} networks driven; wrote {path}: {NeuralFile.Read(path).Promise}");
        return 0;
    }

    // Measures a preset car's handling and driveability on flat ground.
    static int Sweep(string[] args)
    {
        VehicleDefinition car = Car(Option(args, "--car", VehiclePresets.JapanId));
        // Names are matched ignoring case; an unknown name makes Enum.Parse throw.
        var assist = Enum.Parse<SteeringAssistLevel>(Option(args, "--assist", HandlingSweep.DefaultAssist.ToString()), true);
        var traction = Enum.Parse<TractionControlLevel>(Option(args, "--traction", HandlingSweep.DefaultTraction.ToString()), true);
        SweepMeasurement h = HandlingSweep.Measure(car, DriverSkill.Default, assist, traction);
        Console.WriteLine($"{car.Id} ({assist} assist, {traction} traction)");
        Console.WriteLine($"handling: held {h.ClosedLoop.HeldSeconds:F2}s at {h.ClosedLoop.TargetDegrees:F0}deg, peak {h.ClosedLoop.PeakDegrees:F1}deg, spun {h.ClosedLoop.Spun}; "
            + $"saddle {h.OpenLoop.SaddleSeconds:F2}s at steer {h.OpenLoop.SaddleSteer:F2}, steady {h.OpenLoop.SteadyLateralG:F2}g; "
            + $"power-over {h.PowerOver.PartThrottlePeakDegrees:F1}/{h.PowerOver.FullThrottlePeakDegrees:F1}deg (exists {h.PowerOver.Exists}, spun {h.PowerOver.FullThrottleSpun}, rear slip {h.PowerOver.RearSlipRatio:F2})");
        DriveabilityMeasurement d = DriveabilitySweep.Measure(car, DriverSkill.Default, assist, traction);
        Console.WriteLine($"launch: 0-50 km/h in {d.Launch.OnsetDistance:F1}m, slip {d.Launch.PeakSlipRatio:F2} for {d.Launch.SlipSeconds:F2}s, heading {d.Launch.PeakHeadingDeviation:F1}deg, spun {d.Launch.Spun}, throttle {d.Launch.Response.FirstMotionMilliseconds:F0}+{d.Launch.Response.RiseMilliseconds:F0}ms");
        Console.WriteLine($"corner exit: slip {d.CornerExit.PeakBodySlipDegrees:F1}deg, wheel slip {d.CornerExit.PeakSlipRatio:F2}, speed gain {d.CornerExit.SpeedGain:F1}m/s, pedal gap {d.CornerExit.MeanPedalGap:F2}/{d.CornerExit.MaxPedalGap:F2}, spun {d.CornerExit.Spun}");
        Console.WriteLine($"power-over entry: {Entry(d.PowerOverEntry)}");
        Console.WriteLine($"handbrake entry: {Entry(d.HydroEntry.Entry)}; rear lock {d.HydroEntry.PeakRearNegativeSlip:F2}, speed lost {d.HydroEntry.SpeedLoss:F1}");
        Console.WriteLine($"drift hold: held {d.DriftHold.HeldSeconds:F2}s, mean {d.DriftHold.MeanDegrees:F1}deg (sd {d.DriftHold.StandardDeviationDegrees:F1}), max {d.DriftHold.MaximumDegrees:F1}deg, spun {d.DriftHold.Spun}");
        Console.WriteLine($"drift exit: recovered in {d.DriftExit.RecoverySeconds:F2}s, counter {d.DriftExit.PeakCounterDegrees:F1}deg, settled {d.DriftExit.SettleSeconds:F2}s, snapped {d.DriftExit.Snapped}");
        return 0;
    }

    /// <summary>
    /// Formats one drift entry: the target and spin when it was never reached, otherwise the onset
    /// time, overshoot and yaw rate as well.
    /// </summary>
    static string Entry(DriftEntryMetrics e) =>
        e.NeverReached ? $"never reached {e.TargetDegrees:F0}deg, spun {e.Spun}"
            : $"{e.TargetDegrees:F0}deg in {e.OnsetSeconds:F2}s, overshoot {e.OvershootDegrees:F1}deg, yaw {e.OnsetYawRate:F2}, spun {e.Spun}";

    // Samples driver genomes, drives them on a track's route, keeps each lateral band's fastest in the archive,
    // writes them as archetype-*.json and reads the folder back.
    static int Archetypes(string outDir, string[] args)
    {
        TrackDefinition track = TrackCatalog.At(TrackCatalog.IndexOf(Option(args, "--track", "mimelin_oval")));
        CourseRoute route = CourseRoute.For(track);
        if (route == null) return Fail($"{track.Id} has no route to drive");
        string carId = Option(args, "--car", VehiclePresets.JapanId);
        var cars = new VehicleDefinition[Environment.ProcessorCount];
        // One car per processor, each built separately from the same id.
        for (int i = 0; i < cars.Length; i++) cars[i] = Car(carId);
        float budget = Number(args, "--budget", 60);
        // The departure allowance set here is passed to every evaluation and written into every
        // file.
        var archive = new ArchetypeArchive(Number(args, "--allowance", ArchetypeRanking.DefaultDepartureAllowance));
        // By default 8 genomes are sampled with seed 1.
        DriverGenome[] genomes = ArchetypeSearch.Sample(Number(args, "--count", 8), (uint)Number(args, "--seed", 1));
        for (int round = 0; ; round++)
        {
            foreach (ArchetypeTrialResult result in ArchetypeSearch.Evaluate(genomes, route, track.SurfaceMap, cars, DriverSkill.Default, budget, archive.DepartureAllowance))
            {
                archive.Offer(result);
                Console.WriteLine($"  {ArchetypeRanking.Explain(result.Finish, archive.DepartureAllowance)}: {result}");
            }
            Console.WriteLine($"round {round}: {genomes.Length} genomes driven, {archive.Occupied} band(s) held");
            // --rounds is compared with the round index, so the default 0 runs one round, and 2
            // runs rounds 0, 1 and 2; an empty archive also ends the search.
            if (round == Number(args, "--rounds", 0) || archive.Occupied == 0) break;
            // Later rounds drive neighbours of what the archive holds, not new samples.
            genomes = ArchetypeSearch.Neighbours(archive);
        }
        Directory.CreateDirectory(outDir);
        // One file for each occupied band, with a two-digit number; band 3 becomes
        // archetype-03.json.
        for (int bin = 0; bin < archive.BinCount; bin++)
            if (archive.At(bin) != null)
                File.WriteAllText(Path.Combine(outDir, $"archetype-{bin:00}.json"), ArchetypeJson(archive.At(bin), track.Id, carId, archive.DepartureAllowance));
        // The folder is read back through ArchetypeFile and each record's promise and genome are
        // printed.
        foreach (ArchetypeRecord record in ArchetypeFile.ReadDirectory(outDir))
            Console.WriteLine($"{record.Promise}\n  {record.Genome}");
        return 0;
    }

    // The file ArchetypeFile reads: the genome's values by axis name, the ranking and the behaviour.
    static string ArchetypeJson(ArchetypeTrialResult result, string trackId, string carId, int departureAllowance)
    {
        float[] values = result.Genome.ToValues();
        var genome = new StringBuilder();
        // The genome's values are written under their axis names in axis order, separated by
        // commas.
        for (int i = 0; i < DriverGenome.Length; i++)
            genome.Append(i == 0 ? "" : ", ").Append(Json.Escape(DriverGenome.Axes[i].Name)).Append(": ").Append(Json.Number(values[i]));
        // The allowance and worst departures are written as plain integers; every float goes
        // through Json.Number.
        return "{\n  \"kind\": \"archetype\",\n  \"track\": " + Json.Escape(trackId) + ",\n  \"car\": " + Json.Escape(carId)
            + ",\n  \"departureAllowance\": " + departureAllowance + ",\n  \"genome\": { " + genome + " },\n"
            + "  \"ranking\": { \"worstSeconds\": " + Json.Number(result.Finish.WorstSeconds) + ", \"fullCourseSeconds\": "
            + Json.Number(result.FullCourseSeconds) + ", \"worstDepartures\": " + result.Finish.WorstDepartures + " },\n"
            + "  \"behaviour\": { \"lateralFraction\": " + Json.Number(result.Behaviour.LateralFraction)
            + ", \"meanSlipDegrees\": " + Json.Number(result.Behaviour.MeanSlipDegrees) + " }\n}\n";
    }

    // Prints the golden trace of a preset car on flat ground.
    static int Golden(string[] args)
    {
        // Writes the trace to stdout without a trailing newline of its own.
        Console.Write(GoldenTrace.Run(Car(Option(args, "--car", VehiclePresets.JapanId)), FlatGroundProbe.Unbounded(),
            Number(args, "--steps", GoldenTrace.DefaultSteps)));
        return 0;
    }

    /// <summary>
    /// Looks up the preset by id, creates an instance and passes it through CarTuning.Materialise.
    /// </summary>
    static VehicleDefinition Car(string id) => CarTuning.Materialise(null, VehiclePresets.CreateInstance(VehiclePresets.ById(id)));

    static string Option(string[] args, string name, string fallback)
    {
        int at = Array.IndexOf(args, name);
        // Returns the word after the option's first occurrence; if the option is missing or is the
        // last argument, the fallback is used.
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
    }

    /// <summary>
    /// The fallback is formatted and parsed in the invariant culture; a value that is not an
    /// integer makes int.Parse throw.
    /// </summary>
    static int Number(string[] args, string name, int fallback) =>
        int.Parse(Option(args, name, fallback.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);

    static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }

    // The folder that holds MimeLin.slnx, where Assets/Resources is.
    static string ProjectRoot()
    {
        // Walks up from the working directory to the first folder that holds MimeLin.slnx.
        for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "MimeLin.slnx"))) return dir.FullName;
        // If no folder up to the root holds it, the working directory is used.
        return Directory.GetCurrentDirectory();
    }
}
