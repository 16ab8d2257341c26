/*
 * Drives a network headless from several starts on a course and reduces the drives to one
 * NeuralResult. Run picks each start's sideways and heading perturbation and calls Drive once per
 * start. It stops driving further starts once one fails and keeps the worst figures. Drive places
 * and settles the car, ticks the NeuralCar until it finishes or the budget runs out, and turns the
 * distance and time into a projected full-course time. The remaining methods print the float
 * rounding mode, the state and the telemetry as raw bits for tick-by-tick traces.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using MimeLin.Core;
using static MimeLin.Core.SteeringAssist;
using MimeLin.Simulation.Course;
using MimeLin.Simulation.Driver;
using MimeLin.Simulation.Sweep;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Simulation.Neural
{
    /// <summary>One attempt, headless. The car is settled with zero input for three seconds, and then the
    /// network has to bring it home.</summary>
    /// <summary>Every diagnostic here is gated on <c>Verbose</c>, left off by default.</summary>
    public static class NeuralTrial
    {
        public static bool Verbose;
        public const float DefaultBudgetSeconds = 120f;

        /// <summary>Where a run may be dropped onto the course, in fractions of its length: the start, then
        /// three evenly spread points along it.</summary>
        public static readonly float[] DefaultStartFractions = { 0f, 0.25f, 0.50f, 0.75f };

        /// <summary>
        /// Used twice in Drive: once as the settling tick count and once added to the total ticks,
        /// so the budget is counted only after settling.
        /// </summary>
        public const float LaunchHoldSeconds = 3f;

        /// <summary>Extra starts from the line, each nudged by a tiny offset, appended after the caller's
        /// positions when those begin at the line. Off by default.</summary>
        public static int MicroStarts = 0;
        public static float MicroMeters = 0.002f;
        public static float MicroDegrees = 0.02f;

        /// <summary>
        /// Every time in this class is a tick count times this step; changing it changes how many
        /// ticks a second or a budget spans.
        /// </summary>
        public static float Dt => SimulationTickClock.FixedDeltaTime;

        /// <summary>
        /// Turns the sideways push into a heading twist: a 1 m perturbation with a heading factor
        /// of -0.68 gives about -2.05 degrees.
        /// </summary>
        const float PerturbationDegreesPerMeter = 3f;

        /// <summary>
        /// The probe values are read from fields inside FloatModeProbe rather than written there as
        /// literals.
        /// </summary>
        static float s_probeBig = 16777216f;
        static float s_probeOne = 1f;
        static float s_probeA = 1.0000001f;
        static float s_probeC = -1.0000002f;

        static float LateralAt(int index, int phase)
        {
            // With phase 0, index 1 gives sin(π/2) = 1 and index 3 gives -1, so those starts sit a
            // full PerturbationMeters to either side. Each phase shifts every start's angle by the
            // same amount.
            return Mathf.Sin((phase * 0.618034f + index * 0.25f) * Mathf.PI * 2f);
        }

        static float HeadingAt(int index, int phase)
        {
            // The different index step from LateralAt decouples heading from offset: with phase 0,
            // index 1 gives cos(0.74π), about -0.68.
            return Mathf.Cos((phase * 0.618034f + index * 0.37f) * Mathf.PI * 2f);
        }

        /// <summary>Every network is driven over every start and judged on their worst. A qualifying network
        /// keeps the time it earned; the rest are compared by how much of the course they covered.</summary>
        public static NeuralResult Run(DriverNetwork network, BeamObservation eyes, CourseRoute route, TrackSurfaceMap map,
            VehicleDefinition car, int delayTicks, float budgetSeconds = DefaultBudgetSeconds,
            int departureAllowance = 0, bool abandonWhenDisqualified = true, float[] startFractions = null,
            Settings? assist = null, int decideEveryTicks = 1, bool withHandbrake = true,
            bool analog = false, float perturbationMeters = 0f, int perturbationPhase = 0,
            TractionControlLevel traction = TractionControlLevel.Off)
        {
            // A null startFractions falls back to the shared defaults. The array is replaced,
            // never written to, when micro starts are added.
            float[] starts = startFractions ?? DefaultStartFractions;
            int given = starts.Length;
            // Micro starts are appended only when the first start is at the line, and they are
            // counted from index given onward.
            if (MicroStarts > 0 && starts.Length > 0 && Mathf.Approximately(starts[0], 0f))
            {
                float[] withMicro = new float[starts.Length + MicroStarts];
                Array.Copy(starts, withMicro, starts.Length);
                starts = withMicro;
            }

            NeuralRun[] runs = new NeuralRun[starts.Length];
            bool allFinished = true;
            // worst and the other maxima start at 0 and progress starts at 1 because the loop
            // folds them with Max and Min. With an empty starts array, the result is finished,
            // with 0 s, an infinite full-course time and full coverage.
            float worst = 0f;
            float fullCourse = float.PositiveInfinity;
            int departures = 0;
            float progress = 1f;
            float worstProjected = 0f;
            float worstLegal = 0f;
            double offset = 0.0;
            double slipSum = 0.0;
            double lateralSum = 0.0;
            int sampled = 0;
            bool abandoned = false;
            int handbrake = 0;

            for (int index = 0; index < starts.Length; index++)
            {
                // Once any start has failed, each later start is recorded as abandoned without
                // driving it. It is not sampled, so it does not touch the means or the coverage
                // minimum.
                if (abandoned && abandonWhenDisqualified)
                {
                    runs[index] = new NeuralRun(starts[index], 0f, false, budgetSeconds, budgetSeconds, 0f, 0f, 0f, 0, 0f, 0f, 0f, 0, abandoned: true);
                    allFinished = false;
                    continue;
                }

                // Only the first start is left unperturbed. Every later start is pushed by
                // PerturbationMeters times the wave for its index and phase, and micro starts
                // overwrite that push with their much smaller one.
                bool atLine = index == 0;
                bool micro = index >= given;
                float lateralMeters = atLine ? 0f : perturbationMeters * LateralAt(index, perturbationPhase);
                float headingDegrees = atLine ? 0f : perturbationMeters * HeadingAt(index, perturbationPhase) * PerturbationDegreesPerMeter;
                if (micro) { lateralMeters = MicroMeters * LateralAt(index, perturbationPhase); headingDegrees = MicroDegrees * HeadingAt(index, perturbationPhase); }
                runs[index] = Drive(network, eyes, route, map, car, delayTicks, budgetSeconds, starts[index], departureAllowance, assist, decideEveryTicks, withHandbrake, analog, lateralMeters, headingDegrees, traction);
                sampled++;
                allFinished &= runs[index].Finished;
                // worst is taken from ProjectedSeconds, not Seconds, so a start from 0.5 that
                // finishes in 40 s on a half course counts as 80 s.
                worst = Mathf.Max(worst, runs[index].ProjectedSeconds);
                worstProjected = Mathf.Max(worstProjected, runs[index].ProjectedSeconds);
                worstLegal = Mathf.Max(worstLegal, runs[index].LegalSeconds);
                departures = Mathf.Max(departures, runs[index].Departures);
                offset += runs[index].MeanOffsetMeters;
                slipSum += runs[index].MeanSlipDegrees;
                lateralSum += runs[index].LateralFraction;
                handbrake += runs[index].HandbrakeTicks;
                // Coverage is the legal distance over the distance this start had to drive,
                // clamped to 0..1. A start with no course length counts as fully covered.
                float coverage = runs[index].CourseMeters <= 0f
                    ? 1f
                    : Mathf.Clamp01(runs[index].LegalMeters / runs[index].CourseMeters);
                progress = Mathf.Min(progress, coverage);
                if (index == 0)
                {
                    // The first start's raw time is the full-course figure. It equals the budget
                    // when that start did not finish.
                    fullCourse = runs[index].Seconds;
                }
                // A start abandons the rest when it did not finish or when it left the track more
                // often than allowed.
                abandoned |= !runs[index].Finished || runs[index].Departures > departureAllowance;
            }

            if (!allFinished)
            {
                // A single unfinished start makes the worst time infinite. Non-finishers are then
                // told apart by WorstProgressFraction and WorstProjectedSeconds.
                worst = float.PositiveInfinity;
            }
            // Offset, slip and lateral share are averaged over driven starts only, so abandoned
            // records do not pull them toward zero.
            return new NeuralResult(allFinished, worst, fullCourse, departures, progress, worstProjected,
                worstLegal, sampled > 0 ? (float)(offset / sampled) : 0f,
                sampled > 0 ? (float)(slipSum / sampled) : 0f,
                sampled > 0 ? (float)(lateralSum / sampled) : 0f,
                handbrake,
                runs);
        }

        public static NeuralRun Drive(DriverNetwork network, BeamObservation eyes, CourseRoute route,
            TrackSurfaceMap map, VehicleDefinition car,
            int delayTicks, float budgetSeconds, float startFraction, int departureAllowance = 0,
            Settings? assist = null, int decideEveryTicks = 1, bool withHandbrake = true,
            bool analog = false, float lateralMeters = 0f, float headingDegrees = 0f,
            TractionControlLevel traction = TractionControlLevel.Off)
        {
            float dt = Dt;
            TrackGroundProbe ground = new TrackGroundProbe(map, 0f);
            SimulationContext driving = SimulationContext.Standard(car, ground);
            // Settling runs under its own context with a fixed downward gravity of 9.81. After
            // settling, the driving context takes over.
            SimulationContext settle = new SimulationContext(car, ground, dt, new Vector3(0f, -9.81f, 0f), 0.05f, true, true);
            int settleTicks = Mathf.RoundToInt(LaunchHoldSeconds / dt);
            /// <summary>A start away from the line is placed on the route at that fraction of its length,
            /// facing along it.</summary>
            bool fromLine = Mathf.Approximately(startFraction, 0f);
            // A start at the line uses the route's own start pose. Any other start takes the route
            // point and heading at that fraction of its length, e.g. 0.25 of a 1000 m route is 250
            // m in.
            float startMeters = fromLine ? 0f : startFraction * route.LengthMeters;
            Vector3 at = fromLine ? route.StartPosition : route.PointAt(startMeters, 0f);
            float facing = fromLine ? route.StartHeadingDegrees : route.HeadingDegreesAt(startMeters);
            if (!Mathf.Approximately(lateralMeters, 0f))
            {
                // In Unity's yaw convention, facing + 90 points to the car's right, so a positive
                // lateralMeters moves it right of the route and a negative one moves it left.
                at += Quaternion.Euler(0f, facing + 90f, 0f) * (Vector3.forward * lateralMeters);
            }

            // The heading twist is added after the sideways push, so the push is measured square
            // to the route, not to the twisted nose.
            facing += headingDegrees;
            CarState vehicle = CarState.AtRest(car, at, Quaternion.Euler(0f, facing, 0f));
            NeuralCar neuralCar = NeuralCar.Start(network, eyes, route, in vehicle, delayTicks, decideEveryTicks, withHandbrake, analog);
            /// <summary>An assisted run gets its steering filter here, after Start has built the car.</summary>
            if (assist.HasValue) { neuralCar.Filter = new SteeringFilter(); neuralCar.Assist = assist; neuralCar.Analog = analog; }
            // Traction is set on every run, whether or not an assist was given.
            neuralCar.Traction = traction;
            // Example: with a 0.02 s tick, a 120 s budget plus the 3 s hold gives 6000 + 150 =
            // 6150 ticks.
            int totalTicks = Mathf.RoundToInt(budgetSeconds / dt) + Mathf.RoundToInt(LaunchHoldSeconds / dt);
            /// <summary>Where the car's progress stood when the network took it, so the run reports only
            /// what it drove.</summary>
            float from = neuralCar.Progress.DistanceMeters;
            double offset = 0.0;
            double slipSum = 0.0;
            int slipSamples = 0;
            int handbrake = 0;
            int lateralTicks = 0;
            int movingTicks = 0;
            // finish starts at the budget, so a run that never finishes reports the whole budget
            // as its Seconds.
            float finish = budgetSeconds;
            bool finished = false;

            /// <summary>The settling step's telemetry, handed to the driver as its last step.</summary>
            CarStepTelemetry carStep = default;

            CarInput idle = CarInput.Neutral;
            // One idle step under the settling context runs before the loop, so the NeuralCar's
            // LastStep holds real telemetry from the first tick onward.
            CarSimulation.Step(ref vehicle, ref idle, ref settle, out carStep);
            neuralCar.LastStep = carStep;
            int shown = 0;
            float legalSeconds = 0f;
            System.IO.StreamWriter traceFile = null;
            if (Verbose) { Debug.Log($"[carro] {car.Id} massa {car.Mass:F4} cm " + $"{car.CenterOfMassLocalPosition} inercia {car.InertiaTensor} batente " + $"{car.MaximumSteeringAngleDegrees:F4} final {car.FinalDriveRatio:F4} " + $"rodaDD {car.WheelMountLocalPosition(WheelId.FrontRight)} rodaDE " + $"{car.WheelMountLocalPosition(WheelId.FrontLeft)}"); }
            /// <summary>The trace file is for analysing a rep, so it is written only with <c>Verbose</c> on.</summary>
            string tracePath = Verbose ? Environment.GetEnvironmentVariable("AC_NEURAL_TRACE") : null;
            // A trace is written only with Verbose on, the environment variable set, and a start
            // at the line with no sideways push. The file is overwritten each time.
            if (Verbose && !string.IsNullOrEmpty(tracePath) && startFraction <= 0f && lateralMeters == 0f)
            {
                traceFile = new System.IO.StreamWriter(tracePath, false);
                Debug.Log("[ensaio] modo float: " + FloatModeProbe());
                traceFile.WriteLine("tick,steer_asked,throttle_asked,brake_asked,steer_used,throttle,brake,"
                    + "x,z,yaw_deg,speed_kmh,obs,state,telemetry");
            }

            for (int tick = 0; tick < totalTicks; tick++)
            {
                // Ticks before settleTicks step under the settling context; every later tick uses
                // the driving context.
                SimulationContext stepContext = tick < settleTicks ? settle : driving;
                neuralCar.Tick(in stepContext, car, ground, map);

                /// <summary>One row per tick: what the network asked for beside what the car took, then the
                /// state and the telemetry bit for bit.</summary>
                if (traceFile != null)
                {
                    // In each row the tick is counted from the end of settling, so settling ticks
                    // are negative. Floats use the round-trip "R" format so the values can be
                    // compared exactly.
                    CultureInfo invariant = CultureInfo.InvariantCulture;
                    string R(float value) => value.ToString("R", invariant);
                    float[] observation = neuralCar.Driver.LastObservation;
                    StringBuilder observed = new StringBuilder(observation.Length * 9);
                    for (int beam = 0; beam < observation.Length; beam++)
                    {
                        observed.Append(R(observation[beam]));
                        observed.Append(beam + 1 < observation.Length ? " " : string.Empty);
                    }

                    CarState now = neuralCar.State;
                    Vector3 nose = now.Rotation * Vector3.forward;
                    traceFile.WriteLine(string.Join(",",
                        (tick - settleTicks).ToString(invariant),
                        R(neuralCar.LastAsked.Steer),
                        R(neuralCar.LastAsked.Throttle),
                        R(neuralCar.LastAsked.Brake),
                        R(neuralCar.LastInput.Steer),
                        R(neuralCar.LastInput.Throttle),
                        R(neuralCar.LastInput.Brake),
                        R(now.Position.x),
                        R(now.Position.z),
                        R(Mathf.Atan2(nose.x, nose.z) * Mathf.Rad2Deg),
                        R(now.LinearVelocity.magnitude * 3.6f),
                        observed.ToString(),
                        StateBits(in now),
                        TelemetryBits(neuralCar.LastStep)));
                }

                // Prints the observation and the asked steer, throttle and brake for the first six
                // ticks only.
                if (Verbose && shown < 6 && tick < 6)
                {
                    shown++;
                    float[] inputs = neuralCar.Driver.LastObservation;
                    StringBuilder line = new StringBuilder(256);
                    line.Append("[neural] repeticao  obs[");
                    for (int beam = 0; beam < inputs.Length; beam++)
                    {
                        line.Append(inputs[beam].ToString("F2"));
                        line.Append(beam + 1 < inputs.Length ? " " : string.Empty);
                    }
                    line.AppendFormat("]  volante {0:+0.00;-0.00} acel {1:F2} trav {2:F2}",
                        neuralCar.LastAsked.Steer, neuralCar.LastAsked.Throttle, neuralCar.LastAsked.Brake);
                    Debug.Log(line.ToString());
                }

                // Slip and offset are sampled on every tick, settling included. The lateral share
                // counts only ticks at or above the moving speed, as the fraction of those ticks
                // whose slip reaches the lateral threshold.
                if (neuralCar.LastInput.Handbrake > 0.5f) { handbrake++; }
                float slip = Mathf.Abs(DriverPerception.BodySlipDegrees(in neuralCar.State));
                float speed = neuralCar.State.LinearVelocity.magnitude;
                slipSum += slip;
                slipSamples++;
                if (speed >= ArchetypeTrial.MovingMetersPerSecond)
                {
                    movingTicks++;
                    if (slip >= ArchetypeTrial.LateralDegrees) { lateralTicks++; }
                }

                offset += Mathf.Abs(neuralCar.Progress.OffsetMeters);

                // Logs elapsed time, distance driven since the start and speed once every 60 ticks
                // after settling.
                if (Verbose && tick >= settleTicks && (tick - settleTicks) % 60 == 0)
                {
                    Debug.Log($"[ensaio] {(tick - settleTicks) * dt,6:F1}s " +
                              $"{neuralCar.Progress.DistanceMeters - from,6:F0}m/" +
                              $"{route.LengthMeters:F0}m v={neuralCar.State.LinearVelocity.magnitude,5:F1}m/s");
                }

                /// <summary>Time on the course while it stayed legal: it stops counting at the first departure.</summary>
                if (neuralCar.Departures == 0)
                {
                    // Max clamps settling ticks to zero. The value freezes at the last tick before
                    // the first departure, because the guard fails from then on.
                    legalSeconds = Mathf.Max(0f, (tick + 1 - settleTicks) * dt);
                }
                if (neuralCar.Progress.Finished)
                {
                    finished = true;
                    // Time counts from the end of settling and includes the finishing tick: with
                    // 150 settle ticks, finishing on tick 1149 is 1000 ticks.
                    finish = (tick + 1 - settleTicks) * dt;
                    break;
                }
            }

            int departures = neuralCar.Departures;
            float legalMeters = neuralCar.LegalMeters;
            // A start away from the line has only the rest of the route to drive, e.g. 500 m of a
            // 1000 m route from fraction 0.5.
            float courseMeters = fromLine ? route.LengthMeters : route.LengthMeters - startMeters;

            /// <summary>A legal finish is projected over the whole course; a run that stopped short is projected
            /// from the legal distance it covered.</summary>
            float projected;
            // A legal finish is scaled to the full route: 40 s over 500 m of a 1000 m route
            // projects to 80 s.
            if (finished && departures <= departureAllowance && courseMeters > 0.1f)
            {
                projected = finish * (route.LengthMeters / courseMeters);
            }
            else if (legalMeters > 0.1f)
            {
                // A run that stopped short scales the whole budget by the legal share: 250 m of
                // 1000 m with a 120 s budget projects to 480 s.
                projected = budgetSeconds * (route.LengthMeters / legalMeters);
            }
            else
            {
                // With almost no legal distance, the projection is a very large value (120 s ×
                // 1000 m × 1000 = 1.2e8). It stays finite and still ranks longer routes worse.
                projected = budgetSeconds * route.LengthMeters * 1000f;
            }

            // The trace file is closed only here, after the loop, so every row is flushed before
            // the record is returned.
            traceFile?.Dispose();
            // Distance is measured from where the network took over, and LegalSeconds becomes the
            // finish time for any finished run.
            return new NeuralRun(startFraction, courseMeters, finished, finish, projected,
                neuralCar.Progress.DistanceMeters - from, legalMeters, finished ? finish : legalSeconds,
                departures, slipSamples > 0 ? (float)(offset / slipSamples) : 0f,
                slipSamples > 0 ? (float)(slipSum / slipSamples) : 0f,
                movingTicks > 0 ? (float)lateralTicks / movingTicks : 0f,
                handbrake);
        }

        /// <summary>How this runtime rounds floats: a lost unit in 2^24 + 1, and the bits of a product that a
        /// fused multiply-add would round differently.</summary>
        public static string FloatModeProbe()
        {
            float big = s_probeBig;
            float one = s_probeOne;
            // In single precision, 2^24 + 1 rounds back to 2^24, so lost is 0. It comes out as 1
            // only when the sum is held at higher precision.
            float lost = big + one - big;
            float fused = s_probeA * s_probeA + s_probeC;
            // The product is printed as raw bits, because a fused multiply-add and a separate
            // multiply then add can round it differently.
            uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(fused), 0);
            return "(2^24+1)-2^24=" + lost.ToString("R", CultureInfo.InvariantCulture) + " " + $"fma-sonda={bits:x8}";
        }

        /// <summary>Every public float in a telemetry record, nested records included, as its bits.</summary>
        public static string TelemetryBits(object telemetry)
        {
            StringBuilder b = new StringBuilder(512);

            // Reads public instance fields only. Floats are written as hex bits, and nested
            // structs that are neither primitive nor enum are walked with a dotted prefix. Ints,
            // bools, enums and reference fields are skipped.
            void Walk(object value, string prefix)
            {
                foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    object content = field.GetValue(value);
                    if (content is float number)
                    {
                        uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(number), 0);
                        b.Append(prefix).Append(field.Name).Append('=').Append(bits.ToString("x8")).Append(' ');
                    }
                    else if (content != null && content.GetType().IsValueType && !content.GetType().IsPrimitive && !content.GetType().IsEnum)
                    {
                        Walk(content, prefix + field.Name + ".");
                    }
                }
            }

            Walk(telemetry, string.Empty);
            return b.ToString();
        }

        /// <summary>The car's state as the bits of each float, then its gear.</summary>
        public static string StateBits(in CarState st)
        {
            // Writes 21 floats in a fixed order: position, rotation, linear and angular velocity,
            // then wheel speeds and spin angles in front-left, front-right, rear-left, rear-right
            // order. The gear follows as plain text, so trace columns line up across rows.
            StringBuilder b = new StringBuilder(256);

            void Bits(float value)
            {
                b.Append(BitConverter.ToUInt32(BitConverter.GetBytes(value), 0).ToString("x8")).Append(' ');
            }

            Bits(st.Position.x);
            Bits(st.Position.y);
            Bits(st.Position.z);
            Bits(st.Rotation.x);
            Bits(st.Rotation.y);
            Bits(st.Rotation.z);
            Bits(st.Rotation.w);
            Bits(st.LinearVelocity.x);
            Bits(st.LinearVelocity.y);
            Bits(st.LinearVelocity.z);
            Bits(st.AngularVelocity.x);
            Bits(st.AngularVelocity.y);
            Bits(st.AngularVelocity.z);
            Bits(st.WheelAngularVelocity.FrontLeft);
            Bits(st.WheelAngularVelocity.FrontRight);
            Bits(st.WheelAngularVelocity.RearLeft);
            Bits(st.WheelAngularVelocity.RearRight);
            Bits(st.WheelSpinAngle.FrontLeft);
            Bits(st.WheelSpinAngle.FrontRight);
            Bits(st.WheelSpinAngle.RearLeft);
            Bits(st.WheelSpinAngle.RearRight);
            b.Append(st.CurrentGear);
            return b.ToString();
        }
    }
}
