using System.Collections.Generic;

using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// Deriva as zebras da linha de centro e das bordas, em vez de desenhá-las à mão.
    ///
    /// Uma faixa é um trecho contínuo de estações em curva no <b>mesmo sentido</b>, tirada da borda do lado
    /// para onde a curva vira. Trechos do mesmo sentido separados por pouco viram um só. Na reta a
    /// curvatura é zero e nada é gerado.
    /// </summary>
    public static class TrackKerbBuilder
    {
        /// <summary>Raio abaixo do qual a estação conta como curva.</summary>
        public const float CornerRadiusMetres = 30f;

        /// <summary>
        /// Every emitted kerb gets this width, in metres.
        /// </summary>
        public const float WidthMetres = 0.9f;

        /// <summary>Faixa mais curta que isso é ruído e não é emitida.</summary>
        public const float MinimumLengthMetres = 6f;

        /// <summary>
        /// Distância máxima, pela linha de centro, entre dois trechos do mesmo sentido para que sejam unidos.
        /// </summary>
        public const float JoinGapMetres = 8f;

        /// <summary>
        /// Fração mínima de estações em curva exigida na faixa unida; abaixo disso os trechos ficam separados.
        /// </summary>
        public const float MinimumCorneringFraction = 0.6f;

        /// <param name="centreline">Linha de centro. Sem isso não há curva para detectar.</param>
        /// <param name="leftEdge">Mesma contagem da linha de centro. Se não conferir, nada é emitido.</param>
        /// <param name="rightEdge">Idem.</param>
        /// <param name="closed">Laço fechado, como o da pista. Padrão <c>true</c>.</param>
        public static List<TrackKerb> Build(
            IReadOnlyList<Vector2> centreline,
            IReadOnlyList<Vector2> leftEdge,
            IReadOnlyList<Vector2> rightEdge,
            bool closed = true)
        {
            var kerbs = new List<TrackKerb>();
            int stations = centreline?.Count ?? 0;
            // Fewer than 8 stations, or an edge whose count differs from the centreline, yields an
            // empty list rather than an error.
            if (stations < 8 || leftEdge == null || leftEdge.Count != stations || rightEdge == null || rightEdge.Count != stations)
            {
                return kerbs;
            }

            // Order matters: runs are joined before the seam merge below, so the merge sees the
            // already joined first and last runs.
            float[] turn = Turns(centreline, closed);
            var runs = Collect(turn);
            Join(runs, centreline);
            // On a closed lap, a first run starting at station 0 and a last run ending at the
            // final station, on the same side, are one corner cut by the seam.
            if (closed && runs.Count > 1 && runs[0].Start == 0 && runs[runs.Count - 1].End == stations - 1
                && runs[0].TurnsLeft == runs[runs.Count - 1].TurnsLeft)
            {
                Run last = runs[runs.Count - 1];
                // The merged run's End passes the station count. For example, with 100 stations,
                // 95..99 and 0..3 become 95..103, and stations are read modulo the count below.
                // Unlike Join, no gap or cornering-fraction check applies here.
                runs[runs.Count - 1] = new Run(last.Start, runs[0].End + stations, last.TurnsLeft, last.Cornering + runs[0].Cornering);
                runs.RemoveAt(0);
            }
            int serial = 0;
            foreach (Run run in runs)
            {
                // A left turn takes the left edge, the inside of the corner.
                IReadOnlyList<Vector2> edge = run.TurnsLeft ? leftEdge : rightEdge;
                var outline = new List<Vector2>();
                for (int station = run.Start; station <= run.End; station++) { outline.Add(edge[station % stations]); }
                // Length is measured along the chosen edge, not the centreline. Skipped runs take
                // no serial, so ids stay consecutive.
                if (Length(outline) < MinimumLengthMetres) { continue; }

                kerbs.Add(new TrackKerb
                {
                    Id = $"kerb_{serial:00}",
                    Closed = false,
                    WidthMetres = WidthMetres,
                    Points = outline,
                });
                serial++;
            }
            return kerbs;
        }

        private static List<Run> Collect(float[] turn)
        {
            var runs = new List<Run>();
            int station = 0;
            while (station < turn.Length)
            {
                // Zero means straight, or a radius of CornerRadiusMetres or more.
                if (turn[station] == 0f) { station++; continue; }
                bool left = turn[station] > 0f;
                int start = station;
                // A run ends at a straight station or a change of side. Its Cornering starts as
                // its full length.
                while (station < turn.Length && turn[station] != 0f && (turn[station] > 0f) == left) { station++; }
                runs.Add(new Run(start, station - 1, left, station - start));
            }
            return runs;
        }

        /// <summary>
        /// Une trechos vizinhos do mesmo sentido separados por até <see cref="JoinGapMetres"/>, desde que a
        /// união mantenha <see cref="MinimumCorneringFraction"/> de estações em curva.
        ///
        /// Percorre de trás para frente, então uma união pode encadear com o trecho anterior.
        /// </summary>
        private static void Join(List<Run> runs, IReadOnlyList<Vector2> centreline)
        {
            // Walking backwards, a run merged into index - 1 is then compared with index - 2, so
            // several runs can chain into one.
            for (int index = runs.Count - 1; index > 0; index--)
            {
                Run current = runs[index];
                Run previous = runs[index - 1];
                if (current.TurnsLeft != previous.TurnsLeft) { continue; }

                float gap = 0f;
                // The gap is the centreline length from previous.End to current.Start. For
                // example, a run ending at 10 and one starting at 14 sum four segments. The gap
                // never wraps past the last station.
                for (int station = previous.End + 1; station <= current.Start; station++)
                {
                    gap += Vector2.Distance(centreline[station - 1], centreline[station]);
                }
                if (gap > JoinGapMetres) { continue; }

                var joined = new Run(previous.Start, current.End, previous.TurnsLeft, previous.Cornering + current.Cornering);
                // Stations includes the gap. Runs 8..10 and 14..16 give 6 cornering out of 9
                // stations, at least 5.4, and join. Runs 8..10 and 16..18 give 6 out of 11, below
                // 6.6, and stay apart.
                if (joined.Cornering < joined.Stations * MinimumCorneringFraction) { continue; }

                runs[index - 1] = joined;
                runs.RemoveAt(index);
            }
        }

        private readonly struct Run
        {
            public readonly int Start;
            public readonly int End;
            public readonly bool TurnsLeft;
            public readonly int Cornering;

            public Run(int start, int end, bool turnsLeft, int cornering)
            {
                Start = start;
                End = end;
                TurnsLeft = turnsLeft;
                Cornering = cornering;
            }

            /// <summary>
            /// Both ends are included. After the seam merge, a run can cover stations past the
            /// count.
            /// </summary>
            public int Stations => End - Start + 1;
        }

        /// <summary>
        /// Curvatura de Menger em cada estação, com as vizinhas a 2 estações. Guarda a área dobrada com
        /// sinal (positivo = curva à esquerda, negativo = à direita) onde o raio fica abaixo de
        /// <see cref="CornerRadiusMetres"/>; zero no resto.
        /// </summary>
        private static float[] Turns(IReadOnlyList<Vector2> centreline, bool closed)
        {
            int stations = centreline.Count;
            var turn = new float[stations];
            for (int station = 0; station < stations; station++)
            {
                // On an open line the neighbours are clamped, so the first and last stations
                // coincide with a neighbour. They then hit the degenerate check and read as
                // straight.
                Vector2 back = centreline[Neighbour(station - 2, stations, closed)];
                Vector2 here = centreline[station];
                Vector2 forward = centreline[Neighbour(station + 2, stations, closed)];

                float first = Vector2.Distance(back, here);
                float second = Vector2.Distance(here, forward);
                float chord = Vector2.Distance(back, forward);
                // Repeated points make the triangle degenerate, and the station reads as straight.
                if (first * second * chord < 1e-6f) { continue; }

                // This is the cross product of back-to-here and back-to-forward. A positive value
                // means a counter-clockwise, leftward turn in the x-y plan.
                float doubledArea = (here.x - back.x) * (forward.y - back.y) - (forward.x - back.x) * (here.y - back.y);
                // This is Menger curvature, 1 / radius. Three points on a 20 m circle give 0.05, a
                // radius under 30 m, so the station counts as a corner.
                float curvature = 4f * (Mathf.Abs(doubledArea) * 0.5f) / (first * second * chord);

                // The signed doubled area is stored, not the curvature; later steps use only its
                // sign.
                turn[station] = curvature > 1e-6f && 1f / curvature < CornerRadiusMetres ? doubledArea : 0f;
            }
            return turn;
        }

        private static int Neighbour(int index, int count, bool closed)
        {
            if (!closed) { return Mathf.Clamp(index, 0, count - 1); }
            // Negatives wrap into range: -2 with 100 stations gives 98.
            return ((index % count) + count) % count;
        }

        private static float Length(List<Vector2> points)
        {
            float total = 0f;
            for (int index = 1; index < points.Count; index++) { total += Vector2.Distance(points[index - 1], points[index]); }
            return total;
        }
    }
}
