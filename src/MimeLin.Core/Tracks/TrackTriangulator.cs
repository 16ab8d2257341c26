/*
 * Triangulates a surface polygon with holes into a shared vertex and index list. The outer ring is
 * given non-negative signed area and each hole non-positive. Holes are taken from rightmost to
 * leftmost and each is spliced into the ring through a bridge edge, and the single resulting ring
 * is cut up by ear clipping. New vertices go after any already in the list, and triangle indices
 * are offset to match.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    public static class TrackTriangulator
    {
        public static void Triangulate(TrackSurface surface, List<Vector2> vertices, List<int> triangles)
        {
            if (surface.Outer == null || surface.Outer.Count < 3) return;

            var ring = Spliced(surface);
            var baseIndex = vertices.Count;
            vertices.AddRange(ring);
            ClipEars(ring, baseIndex, triangles);
        }

        private static List<Vector2> Spliced(TrackSurface surface)
        {
            var ring = new List<Vector2>(surface.Outer);
            if (TrackPolygon.SignedArea(ring) < 0f) ring.Reverse();

            var holes = new List<List<Vector2>>(surface.Holes);
            holes.Sort((a, b) => RightmostX(b).CompareTo(RightmostX(a)));
            foreach (var hole in holes)
            {
                if (hole == null || hole.Count < 3) continue;
                var copy = new List<Vector2>(hole);
                if (TrackPolygon.SignedArea(copy) > 0f) copy.Reverse();
                Splice(ring, copy);
            }
            return ring;
        }

        private static float RightmostX(List<Vector2> ring)
        {
            var maximum = float.MinValue;
            foreach (var point in ring) maximum = Mathf.Max(maximum, point.x);
            return maximum;
        }

        /// <summary>
        /// Bridges the hole's rightmost vertex to the nearest ring vertex whose connecting segment
        /// crosses no ring edge, walks once round the hole and returns along the bridge, so both
        /// bridge ends appear twice. Example: a 4-point ring with a 3-point hole bridged at ring
        /// index 2 becomes r0 r1 r2 hR hR+1 hR+2 hR r2 r3. If no vertex qualifies, the hole is left
        /// out.
        /// </summary>
        private static void Splice(List<Vector2> ring, List<Vector2> hole)
        {
            var rightmost = 0;
            for (var i = 1; i < hole.Count; i++)
                if (hole[i].x > hole[rightmost].x) rightmost = i;

            var best = -1;
            var bestDistance = float.MaxValue;
            for (var i = 0; i < ring.Count; i++)
            {
                var d = Vector2.SqrMagnitude(ring[i] - hole[rightmost]);
                if (d >= bestDistance || !Visible(ring, i, hole[rightmost])) continue;
                bestDistance = d;
                best = i;
            }
            if (best < 0) return;

            var spliced = new List<Vector2>(ring.Count + hole.Count + 2);
            for (var i = 0; i <= best; i++) spliced.Add(ring[i]);
            for (var i = 0; i <= hole.Count; i++) spliced.Add(hole[(rightmost + i) % hole.Count]);
            for (var i = best; i < ring.Count; i++) spliced.Add(ring[i]);
            ring.Clear();
            ring.AddRange(spliced);
        }

        /// <summary>
        /// Tests only the current ring's edges, which by now include earlier spliced holes, and
        /// skips the two edges touching the start vertex.
        /// </summary>
        private static bool Visible(List<Vector2> ring, int from, Vector2 to)
        {
            for (var a = 0; a < ring.Count; a++)
            {
                var b = a == 0 ? ring.Count - 1 : a - 1;
                if (a == from || b == from) continue;
                if (SegmentsCross(ring[from], to, ring[b], ring[a])) return false;
            }
            return true;
        }

        /// <summary>
        /// Counts only a strict crossing, so shared endpoints and collinear overlap do not block a
        /// bridge.
        /// </summary>
        private static bool SegmentsCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            return Side(a, b, c) * Side(a, b, d) < 0f && Side(c, d, a) * Side(c, d, b) < 0f;
        }

        /// <summary>
        /// Twice the signed area of triangle a, b, p: positive when p lies left of a→b.
        /// </summary>
        private static float Side(Vector2 a, Vector2 b, Vector2 p)
        {
            return (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
        }

        /// <summary>
        /// Removes the first ear found on each pass and emits it as a triangle. Passes are bounded
        /// by count², and a pass with no ear stops early, which leaves the rest untriangulated.
        /// </summary>
        private static void ClipEars(List<Vector2> ring, int baseIndex, List<int> triangles)
        {
            var count = ring.Count;
            if (count < 3) return;

            var remaining = new List<int>(count);
            for (var i = 0; i < count; i++) remaining.Add(i);

            var guard = count * count;
            while (remaining.Count > 3 && guard-- > 0)
            {
                var clipped = false;
                for (var i = 0; i < remaining.Count; i++)
                {
                    var a = remaining[(i + remaining.Count - 1) % remaining.Count];
                    var b = remaining[i];
                    var c = remaining[(i + 1) % remaining.Count];
                    if (!IsEar(ring, remaining, a, b, c)) continue;
                    triangles.Add(baseIndex + a);
                    triangles.Add(baseIndex + b);
                    triangles.Add(baseIndex + c);
                    remaining.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped) break;
            }
            if (remaining.Count == 3)
            {
                triangles.Add(baseIndex + remaining[0]);
                triangles.Add(baseIndex + remaining[1]);
                triangles.Add(baseIndex + remaining[2]);
            }
        }

        /// <summary>
        /// Corner b must turn strictly left, so collinear corners are rejected. No remaining vertex
        /// that is not strictly convex may lie strictly inside the triangle; convex vertices are
        /// skipped.
        /// </summary>
        private static bool IsEar(List<Vector2> ring, List<int> remaining, int a, int b, int c)
        {
            var pa = ring[a];
            var pb = ring[b];
            var pc = ring[c];
            if (Side(pa, pb, pc) <= 0f) return false;

            for (var i = 0; i < remaining.Count; i++)
            {
                var vertex = remaining[i];
                if (vertex == a || vertex == b || vertex == c) continue;
                var previous = remaining[(i + remaining.Count - 1) % remaining.Count];
                var next = remaining[(i + 1) % remaining.Count];
                if (Side(ring[previous], ring[vertex], ring[next]) > 0f) continue;
                if (InsideTriangle(pa, pb, pc, ring[vertex])) return false;
            }
            return true;
        }

        /// <summary>
        /// Strictly inside in either winding. Points on an edge or corner count as outside, so
        /// duplicated bridge vertices do not block an ear.
        /// </summary>
        private static bool InsideTriangle(Vector2 a, Vector2 b, Vector2 c, Vector2 p)
        {
            var s1 = Side(a, b, p);
            var s2 = Side(b, c, p);
            var s3 = Side(c, a, p);
            return (s1 > 0f && s2 > 0f && s3 > 0f) || (s1 < 0f && s2 < 0f && s3 < 0f);
        }
    }
}
