/*
 * Runs headless simulations on flat, unbounded ground to turn one car into comparable handling
 * numbers. Measure bundles three separate experiments. CloseTheLoop drives with a DriverModel
 * filtered through steering assist and traction control. Diagnose runs open-loop slide trials over
 * a fixed list of steer values plus a steady-turn run. ProbePowerOver runs one fixed corner at two
 * throttle settings. Every run builds its own SimulationContext and CarState, so runs share no
 * state and can be called in any order. All of them step at Dt, and their results are packed into
 * the readonly structs at the end.
 */
using MimeLin.Core;
using MimeLin.Simulation.Driver;
using MimeLin.Vehicle;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Simulation.Sweep
{
    /// <summary>
    /// As medições com que se compara carro a carro.
    /// </summary>
    public static class HandlingSweep
    {
        /// <summary>
        /// Every tick count below is in steps of this length, and the seconds reported are those
        /// counts multiplied by it.
        /// </summary>
        public const float Dt = SimulationTickClock.FixedDeltaTime;

        public const float DefaultTargetDegrees = 40f;

        public const SteeringAssistLevel DefaultAssist = SteeringAssistLevel.Weak;

        public const TractionControlLevel DefaultTraction = TractionControlLevel.Off;

        /// <summary>
        /// Only the closed-loop run uses skill, assist, traction and target. The open-loop and
        /// power-over runs depend on the car alone.
        /// </summary>
        public static SweepMeasurement Measure(
            VehicleDefinition car,
            DriverSkill skill,
            SteeringAssistLevel assist = DefaultAssist,
            TractionControlLevel traction = DefaultTraction,
            float targetDegrees = DefaultTargetDegrees)
        {
            return new SweepMeasurement(
                CloseTheLoop(car, skill, assist, traction, targetDegrees),
                Diagnose(car),
                ProbePowerOver(car));
        }

        /// <summary>
        /// O motorista morto segura um rumo a partir de 60 km/h, e mede-se quanto tempo a
        /// derrapagem fica a menos de quinze graus do alvo.
        /// </summary>
        public static ClosedLoopMetrics CloseTheLoop(
            VehicleDefinition car,
            DriverSkill skill,
            SteeringAssistLevel assist = DefaultAssist,
            TractionControlLevel traction = DefaultTraction,
            float targetDegrees = DefaultTargetDegrees)
        {
            var context = SimulationContext.Standard(car, FlatGroundProbe.Unbounded());
            // Every assist parameter except the level uses its default, and the driver and assist
            // outputs are combined with SteeringComposition.Blend.
            var settings = new SteeringAssist.Settings(
                assist,
                SteeringAssist.DefaultGamma,
                SteeringAssist.DefaultSteerSpeed,
                SteeringAssist.DefaultSpeedSensitivity,
                SteeringAssist.DefaultTargetSlipAngle,
                SteeringAssist.DefaultCountersteerResponse,
                SteeringComposition.Blend,
                SteeringAssist.DefaultPlayerAuthority);

            var state = new SteeringAssist.State();
            var tractionState = new TractionControl.State();
            var driver = new DriverModel(skill, DriverPolicy.VelocityVector, Dt)
            {
                TargetDegrees = targetDegrees,
            };

            // Starts at the origin with identity rotation, moving along +Z at 60 / 3.6 ≈ 16.67
            // m/s.
            var s = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
            s.LinearVelocity = new Vector3(0f, 0f, 60f / 3.6f);

            // 60 neutral ticks let the car settle before the driver acts. They are not scored.
            for (int i = 0; i < 60; i++)
            {
                var coast = CarInput.Neutral;
                s = CarSimulation.Step(ref s, ref coast, ref context);
            }

            // The scored run is 1200 ticks, so HeldSeconds can be at most 1200 * Dt.
            const int steps = 1200;

            float held = 0f;
            float best = 0f;
            float peak = 0f;
            bool spun = false;
            for (int step = 0; step < steps; step++)
            {
                // The driver reads slip from the state before the step, while scoring uses the
                // state after it.
                float bodySlipDegrees = DriverPerception.BodySlipDegrees(s);
                float axleTravelDegrees = DriverPerception.FrontAxleTravelDegrees(s, car);
                // The fourth input is 1 for the first 36 ticks and 0 afterwards.
                var input = new CarInput(
                    driver.Steer(bodySlipDegrees, axleTravelDegrees, car.MaximumSteeringAngleDegrees, 0f),
                    driver.Throttle(bodySlipDegrees),
                    0f,
                    step < 36 ? 1f : 0f);
                // The assist rewrites the driver's input first and traction control then rewrites
                // that result. Their state objects persist across ticks, so both filters keep
                // memory between steps.
                input = SteeringAssistInput.Apply(
                    ref input,
                    ref s,
                    car,
                    ref settings,
                    ref state,
                    Dt);
                input = TractionControlInput.Apply(
                    ref input,
                    ref s,
                    car,
                    traction,
                    ref tractionState,
                    Dt);

                s = CarSimulation.Step(ref s, ref input, ref context);

                // Slip and target are both taken as magnitudes, so sliding either way counts.
                float slip = Mathf.Abs(DriverPerception.BodySlipDegrees(s));
                peak = Mathf.Max(peak, slip);
                // Sticky: one tick at or above 90 degrees marks the whole run as spun.
                spun |= slip >= 90f;

                // The window is 15 degrees either side of the target. For the default 40, slips
                // from 25 to 55 count.
                if (Mathf.Abs(slip - Mathf.Abs(targetDegrees)) <= 15f)
                {
                    // held counts consecutive ticks and best keeps the longest run. With 100 ticks
                    // in, 1 out, then 50 in, best is 100 * Dt.
                    held += Dt;
                    best = Mathf.Max(best, held);
                }
                else
                {
                    held = 0f;
                }
            }

            return new ClosedLoopMetrics(
                targetDegrees,
                best,
                peak,
                spun);
        }

        /// <summary>
        /// A sela e a carga lateral estacionária — medições da física, sem motorista.
        /// </summary>
        public static OpenLoopDiagnostics Diagnose(VehicleDefinition car)
        {
            // Keeps the steer with the longest Saddle time, and on a tie the earlier one wins
            // because the test is strictly greater. If every trial leaves the window at tick 0,
            // both outputs stay 0.
            float saddle = 0f;
            float saddleSteer = 0f;
            foreach (var steer in SaddleSteers)
            {
                float seconds = Saddle(car, steer);
                if (seconds > saddle)
                {
                    saddle = seconds;
                    saddleSteer = steer;
                }
            }

            return new OpenLoopDiagnostics(
                saddle,
                saddleSteer,
                SteadyLateralG(car));
        }

        /// <summary>
        /// O carro posto ao ângulo do alvo, com a velocidade mantida a cada passo: o tempo
        /// até a derrapagem sair a mais de quinze graus do alvo, ou 99 se não sair.
        /// </summary>
        private static float Saddle(VehicleDefinition car, float steer)
        {
            var context = SimulationContext.Standard(car, FlatGroundProbe.Unbounded());
            // 43 / 3.6 ≈ 11.94 m/s. This speed is enforced on every tick below.
            float speed = 43f / 3.6f;
            var state = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
            state.LinearVelocity = new Vector3(0f, 0f, speed);
            for (int i = 0; i < 60; i++)
            {
                var coast = CarInput.Neutral;
                state = CarSimulation.Step(ref state, ref coast, ref context);
            }

            // Yaws the body 40 degrees off its +Z velocity. The yaw rate is set to speed / 12, the
            // rate of travel round a 12 m radius, which here is about 0.995.
            state.Rotation = Quaternion.Euler(0f, -HandlingSweep.DefaultTargetDegrees, 0f);
            state.AngularVelocity = new Vector3(0f, -speed / 12f, 0f);
            // Each wheel's spin is set to road speed divided by its radius, so the tyres start
            // without longitudinal slip.
            for (int w = 0; w < 4; w++)
            {
                state.WheelAngularVelocity[w] = speed / car.RadiusFor((WheelId)w);
            }

            // The loop never breaks early, so each trial always costs 3600 steps.
            const int limit = 3600;
            int leftWindowTick = -1;
            for (int t = 0; t < limit; t++)
            {
                var input = new CarInput(steer, 0.5f, 0f, 0f);
                state = CarSimulation.Step(ref state, ref input, ref context);
                var velocity = new Vector3(state.LinearVelocity.x, 0f, state.LinearVelocity.z);
                // Rescales the horizontal velocity back to the fixed speed while keeping its
                // direction and the vertical component. Below about 1 cm/s the direction is
                // unreliable, so the velocity is left alone.
                if (velocity.sqrMagnitude > 0.0001f)
                {
                    velocity = velocity.normalized * speed;
                    state.LinearVelocity = new Vector3(velocity.x, state.LinearVelocity.y, velocity.z);
                }

                float slip = DriverPerception.BodySlipDegrees(state);
                // Only the first departure is recorded, and it is measured against
                // DefaultTargetDegrees, not against any closed-loop target.
                if (leftWindowTick < 0 && Mathf.Abs(Mathf.Abs(slip) - HandlingSweep.DefaultTargetDegrees) > 15f)
                {
                    leftWindowTick = t;
                }
            }

            // 99 means the slip stayed within 15 degrees of 40 for all 3600 ticks.
            return leftWindowTick >= 0 ? leftWindowTick * Dt : 99f;
        }

        /// <summary>
        /// A carga lateral média, em g, numa curva estacionária a 50 km/h.
        /// </summary>
        private static float SteadyLateralG(VehicleDefinition car)
        {
            var context = SimulationContext.Standard(car, FlatGroundProbe.Unbounded());
            // 50 / 3.6 ≈ 13.89 m/s at steer 0.3 and throttle 0.2 for 360 ticks.
            var speed = 50f / 3.6f;
            var state = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
            state.LinearVelocity = new Vector3(0f, 0f, speed);
            for (int w = 0; w < 4; w++)
            {
                state.WheelAngularVelocity[w] = speed / car.RadiusFor((WheelId)w);
            }

            float sum = 0f;
            int settled = 0;
            for (int t = 0; t < 360; t++)
            {
                var input = new CarInput(0.3f, 0.2f, 0f, 0f);
                state = CarSimulation.Step(ref state, ref input, ref context);
                // Only ticks 240..359 are averaged, 120 samples, so the opening transient is
                // ignored.
                if (t >= 240)
                {
                    // Lateral acceleration is estimated as forward speed times yaw rate. At 13.89
                    // m/s and 0.5 rad/s that is 6.94 m/s², or about 0.71 g after dividing by 9.81.
                    sum += Mathf.Abs(state.ForwardSpeed * state.AngularVelocity.y);
                    settled++;
                }
            }

            return settled > 0 ? (sum / settled) / 9.81f : 0f;
        }

        /// <summary>
        /// A mesma curva a 70% e a fundo de acelerador.
        /// </summary>
        public static PowerOverProbe ProbePowerOver(VehicleDefinition car)
        {
            // Only the peak is kept from the part-throttle run. Spin and rear-tyre data come from
            // the full-throttle run.
            Corner(car, 0.7f, out float partPeak, out _, out _, out _);
            Corner(car, 1f, out var fullPeak, out var fullSpun, out var rearSlipRatio, out var rearSaturated);
            return new PowerOverProbe(partPeak, fullPeak, fullSpun, rearSlipRatio, rearSaturated);
        }

        private static void Corner(
            VehicleDefinition car,
            float throttle,
            out float peakDegrees,
            out bool spun,
            out float rearSlipRatio,
            out bool rearSaturated)
        {
            var context = SimulationContext.Standard(car, FlatGroundProbe.Unbounded());
            float speed = 50f / 3.6f;
            var state = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
            state.LinearVelocity = new Vector3(0f, 0f, speed);
            for (int w = 0; w < 4; w++)
            {
                state.WheelAngularVelocity[w] = speed / car.RadiusFor((WheelId)w);
            }
            // 60 straight ticks at throttle 0.2 settle the car before the corner starts.
            for (int i = 0; i < 60; i++)
            {
                var input = new CarInput(0f, 0.2f, 0f, 0f);
                state = CarSimulation.Step(ref state, ref input, ref context);
            }

            peakDegrees = 0f;
            spun = false;
            rearSlipRatio = 0f;
            rearSaturated = false;
            CarStepTelemetry telemetry = default;
            // 480 ticks at steer 0.5. telemetry is refreshed by each step, and only the rear
            // wheels are inspected.
            for (int t = 0; t < 480; t++)
            {
                var input = new CarInput(0.5f, throttle, 0f, 0f);
                state = CarSimulation.Step(ref state, ref input, ref context, out telemetry);
                float slip = DriverPerception.BodySlipDegrees(state);
                peakDegrees = Mathf.Max(peakDegrees, Mathf.Abs(slip));
                // Strictly over 90 degrees here, while CloseTheLoop counts 90 itself as a spin.
                if (Mathf.Abs(slip) > 90f)
                {
                    spun = true;
                }

                // Keeps the largest slip-ratio magnitude seen on either rear wheel over the whole
                // corner.
                rearSlipRatio = Mathf.Max(
                    rearSlipRatio,
                    Mathf.Max(
                        Mathf.Abs(telemetry.RearLeft.SlipRatio),
                        Mathf.Abs(telemetry.RearRight.SlipRatio)));
                // Sticky: one saturated tick on either rear wheel is enough.
                rearSaturated |=
                    telemetry.RearLeft.FrictionSaturated || telemetry.RearRight.FrictionSaturated;
            }
        }

        /// <summary>
        /// All values share one sign, so only one turning direction is tried, from -0.4 down to
        /// full lock at -1.
        /// </summary>
        private static readonly float[] SaddleSteers = { -0.4f, -0.55f, -0.7f, -0.85f, -1f };
    }

    public readonly struct ClosedLoopMetrics
    {
        /// <summary>
        /// Stored as passed, possibly negative. Scoring uses its magnitude.
        /// </summary>
        public readonly float TargetDegrees;
        /// <summary>
        /// O maior tempo seguido dentro da janela do alvo.
        /// </summary>
        public readonly float HeldSeconds;
        /// <summary>O maior ângulo que chegou a dar.</summary>
        public readonly float PeakDegrees;
        /// <summary>Se girou por inteiro (noventa ou mais) mesmo por um instante.</summary>
        public readonly bool Spun;

        public ClosedLoopMetrics(
            float targetDegrees,
            float heldSeconds,
            float peakDegrees,
            bool spun)
        {
            TargetDegrees = targetDegrees;
            HeldSeconds = heldSeconds;
            PeakDegrees = peakDegrees;
            Spun = spun;
        }
    }

    public readonly struct OpenLoopDiagnostics
    {
        public readonly float SaddleSeconds;
        public readonly float SaddleSteer;
        public readonly float SteadyLateralG;

        public OpenLoopDiagnostics(
            float saddleSeconds,
            float saddleSteer,
            float steadyLateralG)
        {
            SaddleSeconds = saddleSeconds;
            SaddleSteer = saddleSteer;
            SteadyLateralG = steadyLateralG;
        }
    }

    public readonly struct PowerOverProbe
    {
        public readonly float PartThrottlePeakDegrees;
        public readonly float FullThrottlePeakDegrees;
        public readonly bool FullThrottleSpun;
        public readonly float RearSlipRatio;
        public readonly bool RearSaturated;
        /// <summary>
        /// Depends only on the full-throttle peak reaching 10 degrees. The part-throttle peak plays
        /// no part.
        /// </summary>
        public bool Exists => FullThrottlePeakDegrees >= ThresholdDegrees;

        public const float ThresholdDegrees = 10f;

        public PowerOverProbe(
            float partThrottlePeakDegrees,
            float fullThrottlePeakDegrees,
            bool fullThrottleSpun,
            float rearSlipRatio,
            bool rearSaturated)
        {
            PartThrottlePeakDegrees = partThrottlePeakDegrees;
            FullThrottlePeakDegrees = fullThrottlePeakDegrees;
            FullThrottleSpun = fullThrottleSpun;
            RearSlipRatio = rearSlipRatio;
            RearSaturated = rearSaturated;
        }
    }

    /// <summary>
    /// As medições do mesmo carro.
    /// </summary>
    public readonly struct SweepMeasurement
    {
        public readonly ClosedLoopMetrics ClosedLoop;
        public readonly OpenLoopDiagnostics OpenLoop;
        public readonly PowerOverProbe PowerOver;

        public SweepMeasurement(
            ClosedLoopMetrics closedLoop,
            OpenLoopDiagnostics openLoop,
            PowerOverProbe powerOver)
        {
            ClosedLoop = closedLoop;
            OpenLoop = openLoop;
            PowerOver = powerOver;
        }
    }
}
