/*
 * Checks a TrackGeometry before it is baked. Validate walks surfaces, kerbs, barriers, layouts and
 * then calibration, and each helper appends TrackIssue entries (severity, subject, optional world
 * position) to one shared list that CanBake then reads. Rings get a near-duplicate-point scan plus
 * a brute-force self-intersection test, and that test is public so other code can reuse it.
 * Problems are reported rather than thrown, and a helper stops early when a shape has too few
 * points to check further.
 */
using System.Collections.Generic;

using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// Checa geometria <b>antes</b> de ela virar malha e textura.
    ///
    /// Existe porque a falha silenciosa tem cara: um polígono com anel externo de dois pontos gera malha
    /// sem nenhum vértice e a superfície <b>desaparece do jogo sem o editor reclamar</b>.
    /// </summary>
    public static class TrackGeometryValidator
    {
        /// <summary>Segmento mais curto que isso é ponto duplicado — quase sempre resíduo de edição.</summary>
        public const float DegenerateSegmentMetres = 0.01f;

        /// <summary>
        /// Returns a fresh list on every call. An empty list means no issues were found, and
        /// entries appear in the order the parts are walked.
        /// </summary>
        public static List<TrackIssue> Validate(TrackGeometry geometry)
        {
            var issues = new List<TrackIssue>();

            // Fires only when surfaces and barriers are both empty, so kerbs or layouts alone
            // still count as an empty track. Vector2.zero is used as the location whenever an
            // issue has no particular point.
            if (geometry.Surfaces.Count == 0 && geometry.Barriers.Count == 0)
            {
                issues.Add(new TrackIssue(TrackIssueSeverity.Error, geometry.TrackId,
                    "a pista não tem nenhuma superfície nem contenção", Vector2.zero));
            }

            foreach (TrackSurface surface in geometry.Surfaces)
            {
                ValidateSurface(surface, issues);
            }

            foreach (TrackKerb kerb in geometry.Kerbs)
            {
                ValidateKerb(kerb, issues);
            }

            foreach (TrackBarrier barrier in geometry.Barriers)
            {
                ValidateBarrier(barrier, issues);
            }

            foreach (TrackLayout layout in geometry.Layouts)
            {
                ValidateLayout(geometry, layout, issues);
            }

            ValidateCalibration(geometry.Calibration, issues);
            return issues;
        }

        /// <summary>Não há erro bloqueante. Aviso não impede o bake.</summary>
        public static bool CanBake(List<TrackIssue> issues)
        {
            // Stops at the first Error. An empty list, or one with only warnings, returns true.
            foreach (TrackIssue issue in issues)
            {
                if (issue.Severity == TrackIssueSeverity.Error) { return false; }
            }
            return true;
        }

        private static void ValidateSurface(TrackSurface surface, List<TrackIssue> issues)
        {
            // Without an Id, the enum name of Kind labels the issue, so several unnamed surfaces
            // of one kind share a subject.
            string subject = string.IsNullOrEmpty(surface.Id) ? surface.Kind.ToString() : surface.Id;

            // A null ring is reported as 0 points. Returning here skips the ring checks and every
            // hole check, because the containment test needs a usable outer ring.
            if (surface.Outer == null || surface.Outer.Count < 3)
            {
                issues.Add(new TrackIssue(TrackIssueSeverity.Error, subject,
                    $"o anel externo tem {surface.Outer?.Count ?? 0} pontos — precisa de ao menos 3", Vector2.zero));
                return;
            }

            CheckRing(subject, "anel externo", surface.Outer, issues);

            for (int h = 0; h < surface.Holes.Count; h++)
            {
                List<Vector2> hole = surface.Holes[h];
                // A bad hole is reported and skipped, but the remaining holes are still checked.
                if (hole == null || hole.Count < 3)
                {
                    issues.Add(new TrackIssue(TrackIssueSeverity.Error, subject,
                        $"o hole {h} tem menos de 3 pontos", Vector2.zero));
                    continue;
                }

                CheckRing(subject, $"hole {h}", hole, issues);

                // Um hole fora do anel externo abre a malha no meio da superfície; basta o primeiro ponto.
                if (!TrackPolygon.ContainsRing(surface.Outer, hole[0]))
                {
                    // Only hole[0] is tested, so a hole that starts inside but crosses the outer
                    // ring is not caught here.
                    issues.Add(new TrackIssue(TrackIssueSeverity.Error, subject,
                        $"o hole {h} está fora do anel externo", hole[0]));
                }
            }
        }

        private static void CheckRing(string subject, string what, List<Vector2> ring, List<TrackIssue> issues)
        {
            // Runs over Count segments, not Count - 1, so the closing edge is included. For a
            // 4-point ring the pairs are 0-1, 1-2, 2-3 and 3-0.
            for (int i = 0; i < ring.Count; i++)
            {
                Vector2 current = ring[i];
                Vector2 next = ring[(i + 1) % ring.Count];

                // A segment shorter than 1 cm is only a Warning, and it does not stop the crossing
                // test below.
                if (Vector2.Distance(current, next) < DegenerateSegmentMetres)
                {
                    issues.Add(new TrackIssue(TrackIssueSeverity.Warning, subject,
                        $"{what}: pontos {i} e {(i + 1) % ring.Count} estão no mesmo lugar", current));
                }
            }

            // Rings are always treated as closed. The reported location is the midpoint of the
            // first edge found crossing another.
            if (SelfIntersection(ring, closed: true, out Vector2 where))
            {
                // Com preenchimento par-ímpar isto manda buraco onde não devia e a triangulação sai dobrada.
                issues.Add(new TrackIssue(TrackIssueSeverity.Error, subject,
                    $"{what} cruza a si mesmo — o preenchimento par-ímpar deixaria um buraco no asfalto " +
                    $"e a triangulação sairia dobrada", where));
            }
        }

        private static void ValidateKerb(TrackKerb kerb, List<TrackIssue> issues)
        {
            string subject = string.IsNullOrEmpty(kerb.Id) ? "zebra" : kerb.Id;

            // Kerbs and barriers are open lines, so two points are enough, unlike the three a ring
            // needs.
            if (kerb.Points == null || kerb.Points.Count < 2)
            {
                issues.Add(new TrackIssue(TrackIssueSeverity.Error, subject, "a zebra tem menos de 2 pontos", Vector2.zero));
                return;
            }

            // Does not return, so a zero-width kerb still gets its crossing check.
            if (kerb.WidthMetres <= 0f)
            {
                issues.Add(new TrackIssue(TrackIssueSeverity.Error, subject,
                    $"largura de {kerb.WidthMetres} m — uma faixa sem largura não é desenhada nem " +
                    "estampada, e some sem dizer nada", Vector2.zero));
            }

            // kerb.Closed decides whether the last-to-first edge takes part in the test.
            if (SelfIntersection(kerb.Points, kerb.Closed, out Vector2 where))
            {
                // Zebra cruzada a si mesma não é a mesma catástrofe que o buraco no asfalto, mas
                // quase sempre é edição malfeita.
                issues.Add(new TrackIssue(TrackIssueSeverity.Warning, subject, "a zebra cruza a si mesma", where));
            }
        }

        private static void ValidateBarrier(TrackBarrier barrier, List<TrackIssue> issues)
        {
            string subject = string.IsNullOrEmpty(barrier.Id) ? "contenção" : barrier.Id;

            if (barrier.Points == null || barrier.Points.Count < 2)
            {
                issues.Add(new TrackIssue(TrackIssueSeverity.Error, subject, "a contenção tem menos de 2 pontos", Vector2.zero));
                return;
            }

            if (barrier.ThicknessMetres <= 0f)
            {
                issues.Add(new TrackIssue(TrackIssueSeverity.Error, subject,
                    $"espessura de {barrier.ThicknessMetres} m — um muro sem espessura é um muro que " +
                    "o carro atravessa", Vector2.zero));
            }
        }

        private static void ValidateLayout(TrackGeometry geometry, TrackLayout layout, List<TrackIssue> issues)
        {
            string subject = string.IsNullOrEmpty(layout.Id) ? "traçado" : layout.Id;

            // Fewer than 3 points is treated the same as no line at all, which also keeps the
            // divisor below at 2 or more.
            if (layout.Measurement == null || layout.Measurement.Count < 3)
            {
                issues.Add(new TrackIssue(TrackIssueSeverity.Error, subject,
                    "o traçado não tem linha de medição — sem ela não há comprimento para comparar com o publicado", Vector2.zero));
                return;
            }

            // Linha fechada tem último == primeiro. Se não tem, o editor esqueceu de fechar e a volta mede
            // errado por um trecho inteiro.
            Vector2 first = layout.Measurement[0];
            Vector2 last = layout.Measurement[layout.Measurement.Count - 1];
            float closing = Vector2.Distance(first, last);
            // step is the mean segment length of the open polyline. For example, 101 points
            // spanning 500 m give a step of 5 m.
            float step = TrackMeasure.PolylineLength(layout.Measurement, closed: false) / (layout.Measurement.Count - 1);

            // Both thresholds must be exceeded. With a 5 m step, the gap must be above 25 m. With
            // a 1 m step, a 6 m gap passes 5 x step but not the 10 m floor, so nothing is flagged.
            // Open layouts are never checked.
            if (layout.ClosedLap && closing > step * 5f && closing > 10f)
            {
                issues.Add(new TrackIssue(TrackIssueSeverity.Error, subject,
                    "a linha de medição parece não ter sido fechada: o salto de retorno é " +
                    $"{closing:F1} m contra um passo médio de {step:F1} m", layout.Measurement[layout.Measurement.Count - 1]));
            }

            // Linear search for each referenced id. An id that is missing and listed twice
            // produces two errors.
            foreach (string id in layout.SegmentIds)
            {
                bool found = false;
                foreach (TrackSegment segment in geometry.Segments)
                {
                    if (segment.Id == id) { found = true; break; }
                }
                if (!found)
                {
                    issues.Add(new TrackIssue(TrackIssueSeverity.Error, subject,
                        $"referencia o segmento '{id}', que não existe", Vector2.zero));
                }
            }

            // A zero or negative length is treated as not published.
            if (layout.KnownLengthMetres <= 0f)
            {
                issues.Add(new TrackIssue(TrackIssueSeverity.Warning, subject,
                    "sem comprimento publicado — nada contra o que validar a medição", Vector2.zero));
            }
        }

        private static void ValidateCalibration(TrackCalibration calibration, List<TrackIssue> issues)
        {
            // No control points means no calibration, which is not an issue. One or two points
            // give a warning, and three or more give nothing.
            if (calibration.ControlPoints.Count == 0) { return; }

            if (calibration.ControlPoints.Count < 3)
            {
                issues.Add(new TrackIssue(TrackIssueSeverity.Warning, "calibração",
                    $"{calibration.ControlPoints.Count} pontos de controle: dois encaixam sempre, " +
                    "com resíduo zero que não é evidência de nada", Vector2.zero));
            }
        }

        /// <summary>
        /// Segmentos que não são vizinhos se cruzando. Força bruta O(n²): anéis de pista são pequenos.
        /// </summary>
        public static bool SelfIntersection(List<Vector2> points, bool closed, out Vector2 where)
        {
            where = Vector2.zero;
            // With fewer than 4 points every pair of edges shares a vertex (a closed triangle, or
            // two open edges), so there is nothing to test.
            if (points == null || points.Count < 4) { return false; }

            // A closed line gets one extra edge, from the last point back to point 0.
            int edgeCount = closed ? points.Count : points.Count - 1;
            for (int i = 0; i < edgeCount; i++)
            {
                Vector2 a1 = points[i];
                Vector2 a2 = points[(i + 1) % points.Count];

                // Starting at i + 2 skips edge i + 1, which shares vertex i + 1 with edge i.
                for (int j = i + 2; j < edgeCount; j++)
                {
                    // A aresta final de um anel fechado toca a primeira no vértice compartilhado — não é cruzamento.
                    if (closed && i == 0 && j == edgeCount - 1) { continue; }

                    Vector2 b1 = points[j];
                    Vector2 b2 = points[(j + 1) % points.Count];

                    if (Crosses(a1, a2, b1, b2))
                    {
                        where = (a1 + a2) * 0.5f;
                        // Returns on the first crossing found and does not look for others.
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Counts only proper crossings, where each segment has the other's endpoints strictly on
        /// opposite sides. Touching at an endpoint or collinear overlap makes a product zero and is
        /// not counted. Example: (0,0)-(2,2) against (0,2)-(2,0) gives sides 4 and -4, then -4 and
        /// 4, so both products are negative and the segments cross.
        /// </summary>
        private static bool Crosses(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float side1 = Side(a, b, c);
            float side2 = Side(a, b, d);
            float side3 = Side(c, d, a);
            float side4 = Side(c, d, b);
            return side1 * side2 < 0f && side3 * side4 < 0f;
        }

        /// <summary>
        /// This is the 2D cross product of (b - a) and (p - a). It is positive when p lies to the
        /// left of a to b with y pointing up, negative on the right, and zero when the three points
        /// are collinear.
        /// </summary>
        private static float Side(Vector2 a, Vector2 b, Vector2 p)
            => (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
    }
}
