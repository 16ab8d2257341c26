/*
 * Drives a candidate driver genome over a course from several start points and reduces the
 * per-start outcomes into one archetype result. Run calls Drive once per start fraction and folds
 * each SeedRun into worst-case finish figures and averaged or peak behaviour figures. Drive ticks
 * the car simulation at the fixed step until the driver finishes, the tick budget runs out, or
 * departures pass the allowance. On each tick it classifies the body slip and uses IsOffTrack to
 * count departures. The static DriverAids, AidTraction and AidSteering fields are shared by every
 * Drive call, and AidSteering is passed by ref, so any change the aid chain makes to it carries
 * into later calls.
 */
using UnityEngine;
using MimeLin.Core;
using MimeLin.Simulation.Driver;
using MimeLin.Simulation.Course;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation;

namespace MimeLin.Simulation.Sweep
{
    public static class ArchetypeTrial
    {
        public const float DefaultBudgetSeconds = 180f;
        /// <summary>
        /// A tick counts toward the lateral fraction when its absolute body slip is at least this
        /// many degrees, but only while the car is moving.
        /// </summary>
        public const float LateralDegrees = 20f;
        /// <summary>
        /// A moving tick at or above this slip counts toward the spin fraction; such a tick also
        /// counts as lateral.
        /// </summary>
        public const float SpinDegrees = 90f;
        /// <summary>
        /// Only ticks at or above this speed enter the lateral and spin fractions, both as
        /// numerators and as the denominator.
        /// </summary>
        public const float MovingMetersPerSecond = 2f;
        public static float Dt => SimulationTickClock.FixedDeltaTime;

        public static ArchetypeTrialResult Run(
            in DriverGenome genome,
            CourseRoute route,
            TrackSurfaceMap map,
            VehicleDefinition car,
            DriverSkill skill,
            float budgetSeconds = DefaultBudgetSeconds,
            int departureAllowance = 0,
            bool abandonWhenDisqualified = true,
            float[] startFractions = null)
        {
            // A null list falls back to the four default starts. An empty list drives nothing, so
            // the result reports finished with zeroed behaviour.
            float[] starts = startFractions ?? DefaultStartFractions;
            var runs = new SeedRun[starts.Length];
            bool finished = true;
            float worstSeconds = 0f;
            int worstDepartures = 0;
            // Starting at MaxValue lets the first Min take the run's value. If no start was
            // driven, the reset below turns it into 0.
            float worstLateral = float.MaxValue;
            float worstSpin = 0f;
            double lateralSum = 0;
            double slipSum = 0;
            float slipPeak = 0f;
            int entries = 0;
            bool disqualifiedSoFar = false;
            for (int i = 0; i < starts.Length; i++)
            {
                // Once an earlier start has disqualified the candidate, running this one is
                // wasted when the answer is already known, so it is recorded as abandoned.
                if (disqualifiedSoFar && abandonWhenDisqualified)
                {
                    // This placeholder run is never folded into the aggregates below, so its
                    // infinite projection does not affect worstSeconds.
                    runs[i] = new SeedRun(starts[i], 0f, 0f, false, budgetSeconds, float.PositiveInfinity,
                        0, 0f, 0f, 0f, 0f, 0f, 0, abandoned: true);
                    continue;
                }
                var run = Drive(genome, route, map, car, skill, budgetSeconds, starts[i],
                    abandonAboveDepartures: abandonWhenDisqualified ? departureAllowance : int.MaxValue);
                runs[i] = run;
                finished &= run.Finished;
                // An unfinished run projects to infinity, so a single failed start makes
                // worstSeconds infinite.
                worstSeconds = Mathf.Max(worstSeconds, run.ProjectedSeconds);
                worstDepartures = Mathf.Max(worstDepartures, run.Departures);
                worstLateral = Mathf.Min(worstLateral, run.LateralFraction);
                worstSpin = Mathf.Max(worstSpin, run.SpinFraction);
                lateralSum += run.LateralFraction;
                slipSum += run.MeanSlipDegrees;
                slipPeak = Mathf.Max(slipPeak, run.PeakSlipDegrees);
                entries += run.Entries;
                // For example, with an allowance of 0, one departure on the first start
                // disqualifies the genome, and every later start is then recorded as abandoned.
                disqualifiedSoFar |= !run.Finished || run.Departures > departureAllowance;
            }
            int completed = 0;
            // Only driven starts are counted, and that count is the denominator for the mean
            // lateral fraction and the mean slip.
            for (int i = 0; i < runs.Length; i++) if (!runs[i].Abandoned) completed++;
            if (worstLateral == float.MaxValue) worstLateral = 0f;
            var archetypeFinish = new FinishMetrics(finished, worstSeconds, worstDepartures);
            var archetypeBehaviour = new BehaviourMetrics(
                worstLateral,
                completed > 0 ? (float)(lateralSum / completed) : 0f,
                completed > 0 ? (float)(slipSum / completed) : 0f,
                slipPeak, worstSpin, entries);
            return new ArchetypeTrialResult(genome, archetypeFinish, archetypeBehaviour, runs);
        }

        // What a competent driver is given:
        // traction control off and the steering assist on with the grip and
        // yaw-reference composition. Silently defaulting one of these changes
        // the loss for a reason the component breakdown cannot show.
        public static TractionControlLevel AidTraction = TractionControlLevel.Off;
        /// <summary>
        /// This is passed by ref into the aid chain on every tick of every run while DriverAids is
        /// set.
        /// </summary>
        public static SteeringAssist.Settings AidSteering = new SteeringAssist.Settings(
            SteeringAssistLevel.Strong, SteeringAssist.DefaultGamma, SteeringAssist.DefaultSteerSpeed,
            SteeringAssist.DefaultSpeedSensitivity, SteeringAssist.DefaultTargetSlipAngle,
            SteeringAssist.DefaultCountersteerResponse, SteeringComposition.Reference, SteeringAssist.DefaultPlayerAuthority);

        // Off by default so Run drives without assists and the existing
        // suite's numbers cannot move.
        public static bool DriverAids = false;

        /// <summary>
        /// Four starts at quarter steps along the route length; 0 uses the route's own start pose.
        /// </summary>
        public static readonly float[] DefaultStartFractions = new float[] { 0f, 0.25f, 0.5f, 0.75f };


        public static SeedRun Drive(
            in DriverGenome genome,
            CourseRoute route,
            TrackSurfaceMap map,
            VehicleDefinition car,
            DriverSkill skill,
            float budgetSeconds,
            float startFraction,
            int abandonAboveDepartures = int.MaxValue)
        {
            float dt = Dt;
            // The same probe feeds both the driver and the simulation context, so both read one
            // surface map.
            var ground = new TrackGroundProbe(map);
            var ctx = SimulationContext.Standard(car, ground);
            // Genome-driven parameters reach the driver through its full
            // constructor.
            var driver = new CourseDriver(car, route, skill, dt,
                maximumMetersPerSecond: 22f, sense: null,
                drift: genome.Intent(dt),
                lookaheadSeconds: genome.LookaheadSeconds,
                lateralMargin: genome.LateralMargin,
                reachMeters: genome.ReachMeters,
                halfFanDegrees: genome.HalfFanDegrees);
            DriverAidChain.State aids = default;
            // Any nonzero fraction becomes a distance along the route; for example, 0.25 on an 800
            // m route gives 200 m, and position and heading are read there.
            bool atCourseStart = Mathf.Approximately(startFraction, 0f);
            float stationMeters = atCourseStart ? 0f : startFraction * route.LengthMeters;
            Vector3 startPosition = atCourseStart
                ? route.StartPosition : route.PointAt(stationMeters);
            float startHeadingDegrees = atCourseStart
                ? route.StartHeadingDegrees : route.HeadingDegreesAt(stationMeters);
            if (!atCourseStart)
            {
                // Seed the driver at the mid-course start before the CarState
                // is built.
                driver.SeedAt(startPosition);
            }
            var state = CarState.AtRest(car,
                startPosition,
                Quaternion.Euler(0f, startHeadingDegrees, 0f));
            // The budget is rounded to whole ticks; for example, 180 s at a 0.02 s step gives 9000
            // ticks.
            int budgetTicks = Mathf.RoundToInt(budgetSeconds / dt);
            int departures = 0;
            bool offTrack = false;
            float peakSlipDegrees = 0f;
            double slipSum = 0;
            int activeSamples = 0;
            int movingSamples = 0;
            int lateralSamples = 0;
            int spinSamples = 0;
            // This stays at the full budget if the loop neither finishes nor abandons.
            float reportedSeconds = budgetSeconds;
            bool finished = false;
            bool abandoned = false;
            for (int tick = 0; tick < budgetTicks; tick++)
            {
                CarInput input = driver.Drive(in state, ground);
                // Order matters: the driver's raw input is adjusted by the aid chain before the
                // physics step consumes it.
                if (DriverAids) input = DriverAidChain.Apply(ref input, ref state, car, ref AidSteering, AidTraction, ref aids, dt);
                state = CarSimulation.Step(ref state, ref input, ref ctx);
                // The absolute value makes left and right slip count alike. Every tick enters the
                // mean and the peak, including slow ones.
                float slipDegrees = Mathf.Abs(DriverPerception.BodySlipDegrees(in state));
                float speed = state.LinearVelocity.magnitude;
                peakSlipDegrees = Mathf.Max(peakSlipDegrees, slipDegrees);
                slipSum += slipDegrees; activeSamples++;
                if (speed >= MovingMetersPerSecond)
                {
                    movingSamples++;
                    if (slipDegrees >= LateralDegrees) lateralSamples++;
                    if (slipDegrees >= SpinDegrees) spinSamples++;
                }
                bool off = IsOffTrack(in state, car, map);
                // A departure is counted only on the transition from on track to off, so a long
                // excursion counts once. Being off on the first tick also counts.
                if (off && !offTrack) departures++;
                offTrack = off;
                if (driver.Progress.Finished)
                {
                    finished = true;
                    // The tick's step has already run, so the elapsed time includes this tick.
                    reportedSeconds = (tick + 1) * dt;
                    break;
                }
                // Finishing is checked first, so a tick that both finishes and exceeds the
                // allowance still counts as finished.
                if (departures > abandonAboveDepartures)
                {
                    // Past the allowance this start is already disqualified no
                    // matter what; running on only lets the wreck compound.
                    abandoned = true;
                    reportedSeconds = (tick + 1) * dt;
                    break;
                }
            }
            // The finish time is scaled by total over covered distance; for example, 60 s over 450
            // of 900 course meters projects to 120 s. On closed routes both distances equal the
            // length, so nothing is scaled.
            float doneMeters = CourseMetersFrom(route, stationMeters);
            float totalMeters = CourseMetersFrom(route, 0f);
            return new SeedRun(startFraction, stationMeters, doneMeters, finished, reportedSeconds,
                finished && doneMeters > 0f ? reportedSeconds * (totalMeters / doneMeters) : float.PositiveInfinity,
                departures, driver.Progress.DistanceMeters,
                activeSamples > 0 ? (float)(slipSum / activeSamples) : 0f,
                peakSlipDegrees,
                movingSamples > 0 ? (float)lateralSamples / movingSamples : 0f,
                movingSamples > 0 ? (float)spinSamples / movingSamples : 0f,
                driver.Drift?.Entries ?? 0,
                abandoned);
        }

        /// <summary>
        /// On a closed route every start covers a full lap, so the station is ignored. On an open
        /// route the distance left past the station, minus the finish-line offset, is clamped at 0.
        /// </summary>
        public static float CourseMetersFrom(CourseRoute route, float stationMeters) =>
            route.IsClosed
                ? route.LengthMeters
                : Mathf.Max(0f, route.LengthMeters - CourseProgress.FinishLineMeters - stationMeters);

        public static bool IsOffTrack(in CarState state, VehicleDefinition car, TrackSurfaceMap map)
        {
            var origin = state.BodyOrigin(car);
            // Edge offsets use only the x and z parts of the car's right axis, because the surface
            // map is sampled on the horizontal plane.
            var vehicleRight = state.Rotation * Vector3.right;
            // Indices 0 to 3 are cast to WheelId, one per wheel, and the loop returns on the first
            // wheel found off the surface.
            for (int i = 0; i < 4; i++)
            {
                // Each wheel is probed at its centre and at both edges of its width; any
                // probe off the racing surface counts the car as off track.
                var center = origin + state.Rotation * car.WheelMountLocalPosition((WheelId)i);
                float half = car.WidthFor((WheelId)i) * 0.5f;
                bool onTrack = SurfaceCorridorSense.IsRacingSurface(map.SurfaceAt(center.x, center.z))
                            && SurfaceCorridorSense.IsRacingSurface(map.SurfaceAt(center.x + vehicleRight.x * half, center.z + vehicleRight.z * half))
                            && SurfaceCorridorSense.IsRacingSurface(map.SurfaceAt(center.x - vehicleRight.x * half, center.z - vehicleRight.z * half));
                if (!onTrack) return true;
            }
            return false;
        }
    }
}
