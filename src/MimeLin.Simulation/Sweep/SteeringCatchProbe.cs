/*
 * Places a car mid-slide, holds a fixed steer and Throttle, and measures how much its yaw-rate
 * magnitude has fallen at 50, 100 and 200 ms. It also scores closed-loop drift runs. Born builds
 * the starting CarState in one of two ways chosen by Birth, Measure steps that state with a
 * constant input and fills a CatchResult, and the shorter overloads fill in Birth.Cornering and
 * StartSlipDegrees. SweepRanking turns HandlingSweep's ClosedLoopMetrics into a number and a short
 * explanation using the same reach threshold.
 */
using MimeLin.Core;
using MimeLin.Simulation.Driver;
using MimeLin.Vehicle;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Simulation.Sweep
{
    /// <summary>
    /// Uma derrapagem encontrada com o volante oposto.
    /// </summary>
    public readonly struct CatchResult
    {
        public readonly float Steer;
        public readonly float YawRateAtStart;
        public readonly float BodySlipAtStart;
        public readonly float FrontAxleTravelAtStart;
        public readonly float YawDamping50Ms;
        public readonly float YawDamping100Ms;
        public readonly float YawDamping200Ms;
        public readonly float BodySlipAt200Ms;

        public CatchResult(
            float steer,
            float yawRateAtStart,
            float bodySlipAtStart,
            float frontAxleTravelAtStart,
            float yawDamping50Ms,
            float yawDamping100Ms,
            float yawDamping200Ms,
            float bodySlipAt200Ms)
        {
            Steer = steer;
            YawRateAtStart = yawRateAtStart;
            BodySlipAtStart = bodySlipAtStart;
            FrontAxleTravelAtStart = frontAxleTravelAtStart;
            YawDamping50Ms = yawDamping50Ms;
            YawDamping100Ms = yawDamping100Ms;
            YawDamping200Ms = yawDamping200Ms;
            BodySlipAt200Ms = bodySlipAt200Ms;
        }

        /// <summary>
        /// A positive value means the yaw rate is lower in magnitude at 100 ms than at the start.
        /// No change or a rise counts as not caught.
        /// </summary>
        public bool Caught => YawDamping100Ms > 0f;
    }

    public static class SteeringCatchProbe
    {
        public const float Speed = 50f / 3.6f;

        public const float StartSlipDegrees = 40f;

        public const float Throttle = 0.3f;

        public const float ReferenceTailOutYawRate = 0.8f;

        public static CatchResult Measure(VehicleDefinition car, float driftSign, float steer, float dt)
        {
            return Measure(car, driftSign, steer, dt, Birth.Cornering);
        }

        public static CatchResult Measure(VehicleDefinition car, float driftSign, float steer, float dt, Birth birth)
        {
            return Measure(car, driftSign, steer, dt, birth, StartSlipDegrees);
        }

        /// <summary>
        /// A queda da velocidade de giro aos 50, 100 e 200 ms depois de largar com o
        /// volante <paramref name="steer"/> fixo.
        /// </summary>
        public static CatchResult Measure(
            VehicleDefinition car,
            float driftSign,
            float steer,
            float dt,
            Birth birth,
            float slipDegrees)
        {
            // Uses the caller's dt rather than the fixed tick, with gravity of 9.81 m/s² downward.
            var context = new SimulationContext(
                car,
                FlatGroundProbe.Unbounded(),
                dt,
                new Vector3(0f, -9.81f, 0f),
                0.05f,
                false,
                true);

            var state = Born(car, driftSign, birth, slipDegrees);
            // The signed starting yaw rate is reported as is, but every sample compares
            // magnitudes.
            float signed = state.YawRateDegreesPerSecond;

            float slip = DriverPerception.BodySlipDegrees(state);
            float axle = DriverPerception.FrontAxleTravelDegrees(state, car);

            // Marks are converted to ticks by rounding. dt = 0.01 gives 5, 10 and 20. A mark that
            // rounds to 0 is never reached and stays 0: dt = 0.25 gives 0, 0 and 1.
            int atFifty = Mathf.RoundToInt(0.05f / dt);
            int atHundred = Mathf.RoundToInt(0.1f / dt);
            int atTwoHundred = Mathf.RoundToInt(0.2f / dt);

            float damping50 = 0f;
            float damping100 = 0f;
            float damping200 = 0f;
            // Defaults to the starting slip in case the loop never reaches the 200 ms tick.
            float bodySlip200 = slip;
            var input = new CarInput(steer, Throttle, 0f, 0f);
            for (int t = 1; t <= atTwoHundred; t++)
            {
                state = CarSimulation.Step(ref state, ref input, ref context);

                // Positive when the car is yawing more slowly than at the start.
                float sample = Mathf.Abs(signed) - Mathf.Abs(state.YawRateDegreesPerSecond);
                if (t == atFifty)
                {
                    damping50 = sample;
                }

                if (t == atHundred)
                {
                    damping100 = sample;
                }

                if (t == atTwoHundred)
                {
                    damping200 = sample;
                    bodySlip200 = DriverPerception.BodySlipDegrees(state);
                }
            }

            return new CatchResult(steer, signed, slip, axle, damping50, damping100, damping200, bodySlip200);
        }

        public static CarState Born(VehicleDefinition car, float driftSign)
        {
            return Born(car, driftSign, Birth.Cornering);
        }

        public static CarState Born(VehicleDefinition car, float driftSign, Birth birth)
        {
            return Born(car, driftSign, birth, StartSlipDegrees);
        }

        public static CarState Born(VehicleDefinition car, float driftSign, Birth birth, float slipDegrees)
        {
            // Zero and positive signs slide one way and negative signs the other.
            float direction = driftSign >= 0f ? 1f : -1f;
            var state = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
            // Wheel spin matches Speed in both starting modes, so neither begins with wheelspin.
            for (int i = 0; i < 4; i++)
            {
                state.WheelAngularVelocity[i] = Speed / car.RadiusFor((WheelId)i);
            }

            // The sign of slipDegrees is ignored, so driftSign alone picks the side.
            float magnitude = Mathf.Abs(slipDegrees);

            // Cornering: velocity runs along +Z, the body is yawed by the slip angle, and the yaw
            // rate is that of a 12 m radius at Speed, about 1.157, with its sign taken from
            // -direction.
            if (birth == Birth.Cornering)
            {
                state.LinearVelocity = new Vector3(0f, 0f, Speed);
                state.Rotation = Quaternion.Euler(0f, -magnitude * direction, 0f);
                state.AngularVelocity = new Vector3(0f, -(Speed / 12f) * direction, 0f);
                return state;
            }

            // TailOut: the body faces straight ahead and the velocity is tilted instead. sin² +
            // cos² keeps the speed at Speed. The yaw rate scales linearly from the reference, so
            // 40 degrees gives 0.8 and 20 gives 0.4, with sign +direction, opposite to the
            // Cornering case.
            state.Rotation = Quaternion.identity;
            state.LinearVelocity = new Vector3(
                Mathf.Sin(magnitude * Mathf.Deg2Rad) * Speed * direction,
                0f,
                Mathf.Cos(magnitude * Mathf.Deg2Rad) * Speed);
            state.AngularVelocity = new Vector3(0f, ReferenceTailOutYawRate * (magnitude / StartSlipDegrees) * direction, 0f);
            return state;
        }

        public enum Birth
        {
            Cornering,
            TailOut,
        }
    }

    public static class SweepRanking
    {
        public const float ReachFraction = 0.75f;
        public const float SpinPenalty = 0.5f;

        /// <summary>
        /// O tempo sustentado no alvo; metade se rodou, e zero se nem chegou perto do alvo.
        /// </summary>
        public static float Score(in ClosedLoopMetrics metrics)
        {
            // A run whose peak never reached 75% of the target scores 0. For a 40 degree target
            // that threshold is 30 degrees.
            if (metrics.PeakDegrees < Mathf.Abs(metrics.TargetDegrees) * ReachFraction)
            {
                return 0f;
            }

            // A spin halves the score, so 4 s held with a spin scores 2.
            return metrics.Spun ? metrics.HeldSeconds * SpinPenalty : metrics.HeldSeconds;
        }

        public static string Explain(in ClosedLoopMetrics metrics)
        {
            // Uses the same threshold as Score, so the text matches the score's branch. The
            // numbers are formatted with the current culture, unlike DriverGenome.ToString.
            if (metrics.PeakDegrees < Mathf.Abs(metrics.TargetDegrees) * ReachFraction)
            {
                return $"nao chegou ao angulo (pico {metrics.PeakDegrees:F0}deg de " +
                       $"{Mathf.Abs(metrics.TargetDegrees):F0}deg pedidos)";
            }

            return $"segurou {metrics.HeldSeconds:F2}s a {Mathf.Abs(metrics.TargetDegrees):F0}deg, " +
                   $"pico {metrics.PeakDegrees:F0}deg" +
                   (metrics.Spun ? ", e rodou" : ", sem rodar");
        }
    }
}
