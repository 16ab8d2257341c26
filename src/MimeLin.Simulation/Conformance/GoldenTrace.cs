using System;
using System.Text;
using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Simulation.Conformance
{
    /// <summary>
    /// O traço dourado: uma receita fixa de <see cref="CarInput"/> passo a passo que exercita a
    /// física — volante dos dois lados, acelerador e freio — e, feita no estado cru, vira um texto
    /// com posição, velocidade, rotação, velocidade angular e ângulos de Euler em bits exatos
    /// (hexadecimal de 8 dígitos).
    /// </summary>
    public static class GoldenTrace
    {
        /// <summary>30 s de jogo a 60 Hz.</summary>
        public const int DefaultSteps = 1800;

        /// <summary>O passo fixo do produto, 1/60 s.</summary>
        public const float StepSeconds = SimulationTickClock.FixedDeltaTime;

        /// <summary>
        /// A receita: volante senoidal que alterna curva para os dois lados; acelerador cheio nos
        /// primeiros 10 s e depois alternando entre cheio e 0,2; freio 0,6 em parte do tempo depois
        /// dos 10 s.
        /// </summary>
        public static CarInput InputAt(int tick)
        {
            // At 60 Hz, tick 600 lands at about 10 s, which is where the recipe changes from full
            // throttle to the alternating phase.
            float time = tick * StepSeconds;

            // 1) Volante senoidal para os dois lados.
            float steering = Mathf.Sin(time * 1.37f) * 0.85f;

            // 2) Acelerador cheio nos primeiros 10 s; depois alterna entre cheio e 0,2 por um seno lento.
            float throttle = time < 10f ? 1f : (Mathf.Sin(time * 0.41f) > 0f ? 1f : 0.2f);

            // 3) Freio 0,6 depois de 10 s, onde o mesmo seno lento cai abaixo de -0,5.
            float brake = time > 10f && Mathf.Sin(time * 0.41f) <= -0.5f ? 0.6f : 0f;

            // The fourth input channel stays at zero for the whole recipe.
            return new CarInput(steering, throttle, brake, 0f);
        }

        /// <summary>
        /// O texto do traço para o veículo e o chão dados, em <paramref name="steps"/> passos do
        /// produto a partir do repouso na origem.
        /// </summary>
        public static string Run(VehicleDefinition car, IGroundProbe ground, int steps = DefaultSteps)
        {
            SimulationContext context = SimulationContext.Standard(car, ground);
            CarState state = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
            // This is only a starting capacity of about 96 characters per line, for example 1800 ×
            // 96 = 172800; the builder grows past it if needed.
            StringBuilder trace = new StringBuilder(steps * 96);
            trace.Append("# traco dourado — passo;posicao;velocidade;rotacao;angular;euler, tudo em bits\n");
            trace.Append($"# carro={car.name} passos={steps} passo={StepSeconds:F8}\n");
            for (int t = 0; t < steps; t++)
            {
                CarInput input = InputAt(t);
                // Each step feeds on the previous state, and the context is passed by ref so it
                // carries over between steps. The trace is only reproducible when run from tick 0
                // in order.
                state = CarSimulation.Step(in state, in input, ref context);
                // Euler angles come from the rotation already logged. They are written as well so
                // that a difference in the angle conversion shows up on its own.
                Vector3 euler = state.Rotation.eulerAngles;
                trace.Append(t).Append(';')
                    .Append(Bits(state.Position)).Append(';')
                    .Append(Bits(state.LinearVelocity)).Append(';')
                    .Append(Bits(state.Rotation)).Append(';')
                    .Append(Bits(state.AngularVelocity)).Append(';')
                    .Append(Bits(euler)).Append('\n');
            }

            return trace.ToString();
        }

        private static string Bits(Vector3 v) => Bits(v.x) + "," + Bits(v.y) + "," + Bits(v.z);

        private static string Bits(Quaternion q) => Bits(q.x) + "," + Bits(q.y) + "," + Bits(q.z) + "," + Bits(q.w);

        /// <summary>
        /// This copies the float's bits rather than formatting its value, so the text does not
        /// depend on culture or rounding, and -0 and 0 stay distinct. For example, 1f gives
        /// 3f800000. GetBytes and ToUInt32 use the same byte order, so the integer comes back the
        /// same on any machine.
        /// </summary>
        private static string Bits(float f)
            => BitConverter.ToUInt32(BitConverter.GetBytes(f), 0).ToString("x8");
    }
}
