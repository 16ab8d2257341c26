using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Onde cada carro assenta no começo: duas colunas lado a lado, e as filas seguintes para trás da partida, ao longo da faixa do mapa.
    /// O sentido da partida é o que o mapa dá, em graus a partir do norte no sentido dos ponteiros do relógio: zero é norte, noventa leste,
    /// cento e oitenta sul, duzentos e setenta oeste.
    /// </summary>
    /// <example>
    /// Uma reta de partida que segue direta para nordeste é 45 graus.
    /// </example>
    public static class TrackStartingGrid
    {
        /// <summary>Lugares lado a lado em cada fila.</summary>
        public const int Columns = 2;

        /// <summary>Metros de uma fila de lugares para a outra.</summary>
        public const float RowMeters = 6f;

        /// <summary>Metros entre os dois lugares de uma mesma fila.</summary>
        public const float ColumnMeters = 3f;

        /// <summary>Metros de cada passo ao longo da faixa.</summary>
        private const float StepMeters = 0.5f;

        /// <summary>Ângulo máximo de rotação por passo até achar faixa (±25°).</summary>
        private const float MaximumTurnDegrees = 25f;

        /// <summary>Passo angular entre tentativas consecutivas (±2.5°).</summary>
        private const float TurnStepDegrees = 2.5f;

        /// <summary>Alcance máximo, para cada lado, à procura da orla da faixa.</summary>
        private const float HalfWidthSearchMeters = 7f;

        /// <summary>Resolução da procura da orla da faixa.</summary>
        private const float WidthStepMeters = 0.25f;

        /// <summary>Pose de um lugar da grelha de partida.</summary>
        /// <param name="place">Posição na grelha (0 = primeira, a mais da frente).</param>
        /// <param name="position">Posição em mundo, à altura zero.</param>
        /// <param name="rotation">Rotação em torno do y no sentido de andar do carro.</param>
        public static void PlaceOf(TrackSurfaceMap map, int place, out Vector3 position, out Quaternion rotation)
        {
            if (map == null) { position = Vector3.zero; rotation = Quaternion.identity; return; } // Sem mapa não há faixa: não lançar.

            // Negative places clamp to the front slot. Place 3 gives row 1 and column 1, which is
            // the second row, right-hand slot with two columns.
            int row = Mathf.Max(0, place) / Columns, column = Mathf.Max(0, place) % Columns;
            // World x and z become plane x and y: x is east and y is north, matching Heading.
            var at = new Vector2(map.SpawnPosition.x, map.SpawnPosition.z);
            Vector2 forward = Heading(map.SpawnHeadingDegrees);

            // The car walks back row × 6 m in 0.5 m steps. Row 2 takes 24 steps, each following
            // the road and recentring on it.
            for (float walked = 0f; walked < row * RowMeters; walked += StepMeters) Step(map, ref at, ref forward);

            // Forward is turned a quarter turn clockwise; north (0,1) gives east (1,0).
            Vector2 across = new Vector2(forward.y, -forward.x);
            // With two columns the offsets are -1.5 m and +1.5 m, so column 0 sits on the minus
            // side of across.
            Vector2 spot = at + across * ((column - (Columns - 1) * 0.5f) * ColumnMeters);
            position = new Vector3(spot.x, 0, spot.y);
            // Atan2(x, y) undoes Heading and yields degrees clockwise from north as a yaw.
            rotation = Quaternion.Euler(0, Mathf.Atan2(forward.x, forward.y) * Mathf.Rad2Deg, 0);
        }

        /// <summary>Um passo para trás, curvando para o lado onde ainda haja faixa.</summary>
        private static void Step(TrackSurfaceMap layoutMap, ref Vector2 at, ref Vector2 forward)
        {
            // The order is 0°, then ±2.5°, ±5° and so on up to ±25°: 21 tries in all. If none
            // lands on asphalt, at and forward stay put, and the walk loop still counts those 0.5
            // m as walked.
            for (float turn = 0f; turn <= MaximumTurnDegrees; turn += TurnStepDegrees)
            {
                // Começa sempre pelo ângulo atual e tenta os dois lados.
                for (int side = 0; side < (turn == 0f ? 1 : 2); side++)
                {
                    // The positive angle is tried first, so on a tie the bend goes that way.
                    float signed = side == 0 ? turn : -turn;
                    Vector2 candidate = Rotate(forward, signed);
                    // Subtracting steps behind the current spot, against the direction of travel.
                    Vector2 spot = at - candidate * StepMeters;
                    if (!IsRoad(layoutMap, spot)) continue;

                    forward = candidate;
                    // Recentring across the new direction keeps the walk from drifting to one edge
                    // through a bend.
                    at = Centre(layoutMap, spot, new Vector2(candidate.y, -candidate.x));
                    return;
                }
            }
        }

        /// <summary>
        /// O meio da faixa ao longo de <paramref name="across"/>: procura a orla para cada lado e volta o ponto a meio das duas.
        /// </summary>
        private static Vector2 Centre(TrackSurfaceMap layoutMap, Vector2 at, Vector2 across)
        {
            // Each side is searched up to 7 m in 0.25 m samples and stops at the first non-asphalt
            // sample. For example, 3 m of road on the plus side and 1 m on the minus side moves
            // the point 1 m toward plus.
            float plusMeters = 0f, minusMeters = 0f;
            while (plusMeters + WidthStepMeters <= HalfWidthSearchMeters && IsRoad(layoutMap, at + across * (plusMeters + WidthStepMeters))) plusMeters += WidthStepMeters;
            while (minusMeters + WidthStepMeters <= HalfWidthSearchMeters && IsRoad(layoutMap, at - across * (minusMeters + WidthStepMeters))) minusMeters += WidthStepMeters;
            return at + across * ((plusMeters - minusMeters) * 0.5f);
        }

        /// <summary>
        /// Only asphalt counts as road; every other surface kind ends the search.
        /// </summary>
        private static bool IsRoad(TrackSurfaceMap layoutMap, Vector2 at) => layoutMap.SurfaceAt(at.x, at.y) == SurfaceKind.Asphalt;

        /// <summary>Direção no plano: x para leste, y para norte, com o ângulo a partir do norte no sentido dos ponteiros do relógio.</summary>
        private static Vector2 Heading(float degrees) { float rad = degrees * Mathf.Deg2Rad; return new Vector2(Mathf.Sin(rad), Mathf.Cos(rad)); }

        /// <summary>Roda uma direção no plano pelo ângulo dado.</summary>
        private static Vector2 Rotate(Vector2 direction, float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad, s = Mathf.Sin(rad), c = Mathf.Cos(rad);
            // Positive degrees rotate counter-clockwise in the x-east, y-north frame. That lowers
            // the heading, which is the opposite sense to Heading's degrees.
            return new Vector2(direction.x * c - direction.y * s, direction.x * s + direction.y * c);
        }
    }
}
