using System.Collections.Generic;

using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// Deriva as placas de distância antes de cada canto a partir da linha de centro e das bordas, e não
    /// com coordenadas digitadas. Cada placa sai nas duas bordas, na mesma estação.
    /// </summary>
    public static class TrackMarkerBuilder
    {
        /// <summary>Distâncias das placas, em metros antes da entrada de cada canto.</summary>
        public static readonly int[] Distances = { 100, 50 };

        /// <summary>Comprimento de cada placa ao longo da borda.</summary>
        public const float BoardLengthMetres = 5f;

        /// <summary>Raio abaixo do qual a estação conta como canto.</summary>
        public const float CornerRadiusMetres = 60f;

        /// <summary>
        /// Para cada entrada de canto, uma placa por distância em cada borda, desde que o trecho sem canto
        /// antes da entrada tenha ao menos essa distância.
        /// </summary>
        public static List<TrackMarker> Build(
            IReadOnlyList<Vector2> centreline,
            IReadOnlyList<Vector2> leftEdge,
            IReadOnlyList<Vector2> rightEdge,
            bool closed = true)
        {
            var markers = new List<TrackMarker>();
            int stations = centreline?.Count ?? 0;
            // Both edges must be indexed station-for-station with the centreline. Too few stations
            // or mismatched counts return no markers, with no error.
            if (stations < 8 || leftEdge == null || leftEdge.Count != stations || rightEdge == null || rightEdge.Count != stations)
            {
                return markers;
            }

            bool[] corner = Corners(centreline, closed);
            float[] arc = ArcLengths(centreline);
            // The arc array stops at the last station, so a closed lap adds the closing segment
            // back to station 0.
            float lap = closed
                ? arc[stations - 1] + Vector2.Distance(centreline[stations - 1], centreline[0])
                : arc[stations - 1];

            foreach (int entry in Entries(corner, closed))
            {
                float clearBefore = ClearRunBefore(corner, arc, lap, entry, closed);
                foreach (int distance in Distances)
                {
                    // Example: with a 70 m clear run, only the 50 m board is placed.
                    if (clearBefore < distance) { continue; }

                    // This is the first station at or beyond the distance, so a board may sit
                    // slightly farther back than nominal.
                    int at = StationBefore(arc, lap, entry, distance, closed);
                    markers.Add(Board(leftEdge, arc, lap, at, distance, $"m{distance}_l{entry}"));
                    markers.Add(Board(rightEdge, arc, lap, at, distance, $"m{distance}_r{entry}"));
                }
            }
            return markers;
        }

        private static int Neighbour(int index, int count, bool closed)
        {
            // Clamping on an open line makes station 0's back point, and the last station's
            // forward point, the station itself. The zero distance then skips them below.
            if (!closed) { return Mathf.Clamp(index, 0, count - 1); }
            // The double modulo maps negative indices into range: -2 with 10 stations becomes 8.
            return ((index % count) + count) % count;
        }

        /// <summary>
        /// Marca as estações cuja curvatura de Menger, com as vizinhas a 2 estações, dá raio abaixo de
        /// <see cref="CornerRadiusMetres"/>.
        /// </summary>
        private static bool[] Corners(IReadOnlyList<Vector2> centreline, bool closed)
        {
            int stations = centreline.Count;
            var corner = new bool[stations];
            for (int station = 0; station < stations; station++)
            {
                Vector2 back = centreline[Neighbour(station - 2, stations, closed)];
                Vector2 here = centreline[station];
                Vector2 forward = centreline[Neighbour(station + 2, stations, closed)];

                float first = Vector2.Distance(back, here);
                float second = Vector2.Distance(here, forward);
                float chord = Vector2.Distance(back, forward);
                // Coincident points would divide by zero, so the station is left as not-a-corner.
                if (first * second * chord < 1e-6f) { continue; }

                float doubledArea = Mathf.Abs((here.x - back.x) * (forward.y - back.y) - (forward.x - back.x) * (here.y - back.y));
                // Curvature is 4·area / (a·b·c) = 1/R. Three points on a 50 m circle give 0.02,
                // which is a 50 m radius and so a corner. Collinear points give 0.
                float curvature = 4f * (doubledArea * 0.5f) / (first * second * chord);
                corner[station] = curvature > 1e-6f && 1f / curvature < CornerRadiusMetres;
            }
            return corner;
        }

        /// <summary>Início de cada trecho em canto. Num laço fechado, a estação 0 continua o trecho da última.</summary>
        private static List<int> Entries(bool[] corner, bool closed)
        {
            var entries = new List<int>();
            int stations = corner.Length;
            for (int station = 0; station < stations; station++)
            {
                // On an open line, a corner at station 0 counts as an entry.
                bool before = station == 0 ? closed && corner[stations - 1] : corner[station - 1];
                if (corner[station] && !before) { entries.Add(station); }
            }
            return entries;
        }

        private static float[] ArcLengths(IReadOnlyList<Vector2> centreline)
        {
            var arc = new float[centreline.Count];
            for (int index = 1; index < centreline.Count; index++)
            {
                arc[index] = arc[index - 1] + Vector2.Distance(centreline[index - 1], centreline[index]);
            }
            return arc;
        }

        /// <summary>Metros, pelo arco, do canto anterior até a entrada. Sem canto anterior: a volta inteira,
        /// ou o arco desde o início num traçado aberto.</summary>
        private static float ClearRunBefore(bool[] corner, float[] arc, float lap, int entry, bool closed)
        {
            int stations = corner.Length;
            for (int back = 1; back < stations; back++)
            {
                int index = entry - back;
                if (index < 0)
                {
                    // On an open line with no earlier corner, the clear run is the arc from the
                    // start.
                    if (!closed) { return arc[entry]; }
                    index += stations;
                }
                if (corner[index]) { return Along(arc, lap, index, entry); }
            }
            // A closed loop with no other corner station gets the whole lap as its clear run.
            return lap;
        }

        private static float Along(float[] arc, float lap, int from, int to)
        {
            float metres = arc[to] - arc[from];
            // When the walk wrapped past station 0, from lies after to in the arc, so the lap is
            // added back.
            return metres < 0f ? metres + lap : metres;
        }

        /// <summary>Estação <i>distance</i> metros a montante de <i>entry</i>, pelo arco real.</summary>
        private static int StationBefore(float[] arc, float lap, int entry, float distance, bool closed)
        {
            int stations = arc.Length;
            for (int back = 1; back < stations; back++)
            {
                int index = entry - back;
                if (index < 0)
                {
                    if (!closed) { return 0; }
                    index += stations;
                }
                if (Along(arc, lap, index, entry) >= distance) { return index; }
            }
            return entry;
        }

        /// <summary>
        /// Pedaço da borda a partir da estação dada, até o primeiro vértice a pelo menos
        /// <see cref="BoardLengthMetres"/> metros.
        /// </summary>
        private static TrackMarker Board(IReadOnlyList<Vector2> edge, float[] arc, float lap, int at, int distance, string id)
        {
            int stations = edge.Count;
            var points = new List<Vector2> { edge[at] };
            for (int step = 1; step < stations; step++)
            {
                int index = (at + step) % stations;
                points.Add(edge[index]);
                // The vertex that reaches 5 m is kept, so with sparse stations a board can be
                // longer than 5 m.
                if (Along(arc, lap, at, index) >= BoardLengthMetres) { break; }
            }

            return new TrackMarker
            {
                Id = id,
                DistanceMetres = distance,
                WidthMetres = 0.9f,
                Points = points,
            };
        }
    }
}
