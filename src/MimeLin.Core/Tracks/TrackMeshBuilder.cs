using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// Turns a <see cref="TrackGeometry"/> into a Unity mesh.
    ///
    /// Vertices are laid out as (x, height, y), so the plan's 2D (x, y) maps onto the world's
    /// (x, z) with y up. The builders wind their triangles in the plan's 2D space and
    /// <see cref="Build"/> reverses every triangle once, so the mesh faces upward for a camera
    /// looking down with back-face culling.
    /// </summary>
    public static class TrackMeshBuilder
    {
        /// <summary>
        /// Ground sits at y = 0 and surfaces stack above it, so two surfaces that overlap in
        /// plan — track over runoff, kerb over asphalt — never fight over the same depth.
        /// </summary>
        public const float GroundY = 0f;

        /// <summary>
        /// Kerbs sit one step above asphalt (0.005), and markers at 0.008 sit above kerbs.
        /// </summary>
        public const float KerbY = 0.006f;

        public const float BarrierHeight = 0.7f;

        /// <summary>
        /// Heights rise in one-millimetre steps in drawing order. Any kind not listed, kerb
        /// included, falls to the default and lands at kerb height.
        /// </summary>
        public static float HeightOf(SurfaceKind kind)
        {
            switch (kind)
            {
                case SurfaceKind.OutOfBounds:
                    return 0.000f;
                case SurfaceKind.Grass:
                    return 0.001f;
                case SurfaceKind.Dirt:
                    return 0.002f;
                case SurfaceKind.RunoffAsphalt:
                    return 0.003f;
                case SurfaceKind.PitLane:
                    return 0.004f;
                case SurfaceKind.Asphalt:
                    return 0.005f;
                default:
                    return KerbY;
            }
        }

        public static Mesh BuildSurface(TrackGeometry geometry, SurfaceKind kind, string name)
        {
            var vertices = new List<Vector2>();
            var triangles = new List<int>();

            foreach (TrackSurface surface in geometry.Surfaces)
            {
                if (surface.Kind != kind)
                {
                    continue;
                }
                // Every surface of this kind feeds the same vertex and index lists, so a kind
                // becomes a single mesh.
                TrackTriangulator.Triangulate(surface, vertices, triangles);
            }

            if (triangles.Count == 0)
            {
                // Null rather than an empty mesh when nothing of this kind triangulated, so
                // callers must check for it.
                return null;
            }

            var arraysVertices = new Vector3[vertices.Count];
            var normals = new Vector3[vertices.Count];
            var uv = new Vector2[vertices.Count];
            float y = HeightOf(kind);
            for (int i = 0; i < vertices.Count; i++)
            {
                arraysVertices[i] = new Vector3(vertices[i].x, y, vertices[i].y);
                normals[i] = Vector3.up;
                // UVs are the plan coordinates in metres, so neighbouring pieces of one kind line
                // up in texture space.
                uv[i] = vertices[i];
            }

            return Build(name, arraysVertices, normals, uv, triangles);
        }

        public static Mesh BuildKerb(TrackKerb kerb, string name)
        {
            return BuildBand(kerb.Points, kerb.Closed, kerb.WidthMetres, KerbY, name);
        }

        public static Mesh BuildMarker(TrackMarker marker, string name)
        {
            // 0.008 puts markers above kerbs (0.006), which are above every surface.
            return BuildBand(marker.Points, false, marker.WidthMetres, 0.008f, name);
        }

        /// <summary>Builds a flat ribbon along a polyline, with mitred joints.</summary>
        private static Mesh BuildBand(List<Vector2> points, bool closed, float widthMetres, float height, string name)
        {
            if (points == null || points.Count < 2)
            {
                return null;
            }

            int n = points.Count;
            // A closed band adds a row that repeats the first point, so the last quad closes the
            // loop. That row's u is the full length, so the texture does not jump back to 0 at the
            // seam. Four points closed give 5 rows and 4 quads.
            int rows = closed ? n + 1 : n;
            // The width is held to at least 1 cm, so a zero or negative width still gives a band
            // of positive width.
            float half = Mathf.Max(0.01f, widthMetres) * 0.5f;

            var vertices = new Vector3[rows * 2];
            var normals = new Vector3[rows * 2];
            var uv = new Vector2[rows * 2];
            var triangles = new List<int>((rows - 1) * 6);

            float along = 0f;
            for (int i = 0; i < rows; i++)
            {
                Vector2 p = points[i % n];
                if (i > 0)
                {
                    // u is arclength in metres along the line, and v runs 0 to 1 across it.
                    along += Vector2.Distance(points[(i - 1) % n], p);
                }

                Vector2 across = AcrossLine(points, closed, i, n);
                Vector2 left = p - across * half;
                Vector2 right = p + across * half;

                vertices[i * 2] = new Vector3(left.x, height, left.y);
                vertices[i * 2 + 1] = new Vector3(right.x, height, right.y);
                normals[i * 2] = Vector3.up;
                normals[i * 2 + 1] = Vector3.up;
                uv[i * 2] = new Vector2(along, 0f);
                uv[i * 2 + 1] = new Vector2(along, 1f);

                if (i == 0)
                {
                    continue;
                }

                int a = (i - 1) * 2;
                int b = i * 2;
                // Wound in plan space. Build reverses every triangle afterwards.
                triangles.Add(a);
                triangles.Add(b);
                triangles.Add(a + 1);
                triangles.Add(a + 1);
                triangles.Add(b);
                triangles.Add(b + 1);
            }

            return Build(name, vertices, normals, uv, triangles);
        }

        public static Mesh BuildBarrier(TrackBarrier barrier, string name)
        {
            if (barrier.Points == null || barrier.Points.Count < 2)
            {
                return null;
            }

            int n = barrier.Points.Count;
            int rows = barrier.Closed ? n + 1 : n;
            // Barriers are at least 5 cm thick.
            float half = Mathf.Max(0.05f, barrier.ThicknessMetres) * 0.5f;

            // Six vertices per station: base-left, top-left, top-right, base-right, then top-left and
            // top-right again for the top face. The sides and top are therefore real planes with
            // their own normals, not slopes.
            var vertices = new Vector3[rows * 6];
            var normals = new Vector3[rows * 6];
            var uv = new Vector2[rows * 6];
            var triangles = new List<int>(rows * 18);

            float along = 0f;
            for (int i = 0; i < rows; i++)
            {
                Vector2 p = barrier.Points[i % n];
                if (i > 0)
                {
                    along += Vector2.Distance(barrier.Points[(i - 1) % n], p);
                }

                // The same sides as the band builder, so each face points away from the barrier.
                Vector2 across = AcrossLine(barrier.Points, barrier.Closed, i, n);
                Vector2 left = p - across * half;
                Vector2 right = p + across * half;

                int row = i * 6;
                vertices[row + 0] = new Vector3(left.x, 0f, left.y);
                vertices[row + 1] = new Vector3(left.x, BarrierHeight, left.y);
                vertices[row + 2] = new Vector3(right.x, BarrierHeight, right.y);
                vertices[row + 3] = new Vector3(right.x, 0f, right.y);
                vertices[row + 4] = vertices[row + 1];
                vertices[row + 5] = vertices[row + 2];

                // across is a unit vector, so the side normals are unit length. The two vertices
                // on the -across side take the negated normal.
                Vector3 sideNormal = new Vector3(across.x, 0f, across.y);
                normals[row + 0] = -sideNormal;
                normals[row + 1] = -sideNormal;
                normals[row + 2] = sideNormal;
                normals[row + 3] = sideNormal;
                normals[row + 4] = Vector3.up;
                normals[row + 5] = Vector3.up;

                for (int c = 0; c < 4; c++)
                {
                    // v steps through 0, 0.333, 0.666 and 0.999 around the four profile vertices.
                    uv[row + c] = new Vector2(along, c * 0.333f);
                }
                // The top face reuses the top edges' UVs.
                uv[row + 4] = uv[row + 1];
                uv[row + 5] = uv[row + 2];

                if (i == 0)
                {
                    continue;
                }

                int a = (i - 1) * 6;
                int b = i * 6;
                // Three faces joining one station to the next: left, top, right. The ends stay open.
                Quad(triangles, a + 0, a + 1, b + 0, b + 1);
                Quad(triangles, a + 4, a + 5, b + 4, b + 5);
                Quad(triangles, a + 2, a + 3, b + 2, b + 3);
            }

            return Build(name, vertices, normals, uv, triangles);
        }

        /// <summary>Two triangles joining a pair of vertices to the matching pair of the next station.</summary>
        private static void Quad(List<int> triangles, int a0, int a1, int b0, int b1)
        {
            triangles.Add(a0);
            triangles.Add(b0);
            triangles.Add(a1);
            triangles.Add(a1);
            triangles.Add(b0);
            triangles.Add(b1);
        }

        /// <summary>
        /// Unit vector across the polyline at station <paramref name="index"/>.
        ///
        /// At a joint this is taken from the *bisector* of the two segment directions, not the
        /// direction of one segment, so the band turns evenly through a bend.
        /// </summary>
        private static Vector2 AcrossLine(List<Vector2> points, bool closed, int index, int count)
        {
            Vector2 p = points[index % count];

            // An open line's ends have only one segment. The missing direction is zero, so the
            // end's cross vector comes from its single segment.
            bool hasIncoming = closed || index > 0;
            bool hasOutgoing = closed || index < count - 1;

            Vector2 incoming = hasIncoming ? (p - points[(index - 1 + count) % count]).normalized : Vector2.zero;
            Vector2 outgoing = hasOutgoing ? (points[(index + 1) % count] - p).normalized : Vector2.zero;

            Vector2 direction = incoming + outgoing;
            // The sum vanishes where the line doubles straight back on itself. In that case the
            // outgoing segment is used, or the incoming one at the last station.
            if (direction.sqrMagnitude < 1e-8f)
            {
                direction = outgoing.sqrMagnitude > 0f ? outgoing : incoming;
            }
            direction = direction.normalized;

            // Turns the direction 90° counter-clockwise in the plan: (1, 0) becomes (0, 1).
            return new Vector2(-direction.y, direction.x);
        }

        private static Mesh Build(
            string name,
            Vector3[] vertices,
            Vector3[] normals,
            Vector2[] uv,
            List<int> triangles)
        {
            var mesh = new Mesh { name = name };
            // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit.
            mesh.indexFormat = vertices.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv;

            // The upward-facing convention reverses which screen direction is counter-clockwise,
            // so every index is swapped here, in one place, rather than in every builder.
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                // Swapping the second and third index flips the winding and leaves the first
                // vertex in place. The caller's list is changed in place.
                int swap = triangles[i + 1];
                triangles[i + 1] = triangles[i + 2];
                triangles[i + 2] = swap;
            }
            mesh.SetTriangles(triangles, 0);
            // Bounds are recomputed once the vertices are set, so the renderer culls against the
            // real extent.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
