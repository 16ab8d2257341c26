/*
 * Builds a flat mesh of a band halfBandMeters either side of a ribbon's centreline at a fixed
 * height, with one vertex pair per station. Stations are spaced to divide the ribbon length
 * evenly, and each pair takes UVs from the texture layout's row at that distance and its strip.
 * Where the strip changes, a duplicate pair with the old strip's UVs closes the previous run, and
 * the new run starts unstitched, so UVs never blend across strips. UV channel 1 carries each
 * vertex's 2D forward.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MimeLin.Core.Tracks
{
    public static class TrackRibbonMesh
    {
        public const float DefaultStationSpacingMeters = 0.5f;

        public static Mesh Build(
            TrackRibbon ribbon, RibbonTextureLayout layout,
            float halfBandMeters, float heightMeters, string name,
            float stationSpacingMeters = DefaultStationSpacingMeters)
        {
            if (ribbon == null || halfBandMeters <= 0f || stationSpacingMeters <= 0f)
                return null;

            // Example: a 1000 m ribbon at 0.5 m gives 2000 segments and 2001 stations; the last
            // station sits at the full length, which on a closed lap falls back on the start.
            var segments = Mathf.Max(3, Mathf.RoundToInt(ribbon.LengthMeters / stationSpacingMeters));
            var spacing = ribbon.LengthMeters / segments;
            // Spreads the layout's rows evenly along the ribbon, so row is a fractional row index.
            var rowsPerMetre = layout.Rows / ribbon.LengthMeters;

            var vertices = new List<Vector3>((segments + 8) * 2);
            var normals = new List<Vector3>(vertices.Capacity);
            var uv = new List<Vector2>(vertices.Capacity);
            var forwards = new List<Vector2>(vertices.Capacity);
            var triangles = new List<int>(segments * 6);

            var currentStrip = -1;
            var previous = -1;
            for (var station = 0; station <= segments; station++)
            {
                var distance = station * spacing;
                var row = distance * rowsPerMetre;
                // The final station is forced into the last strip.
                var strip = station == segments ? layout.Strips - 1 : layout.StripOf(Mathf.FloorToInt(row));
                if (strip != currentStrip && currentStrip >= 0)
                {
                    var seam = Emit(ribbon, layout, distance, row, currentStrip, halfBandMeters, heightMeters,
                        vertices, normals, uv, forwards);
                    Stitch(triangles, previous, seam);
                    previous = -1;
                }

                var vertex = Emit(ribbon, layout, distance, row, strip, halfBandMeters, heightMeters,
                    vertices, normals, uv, forwards);
                if (previous >= 0) Stitch(triangles, previous, vertex);
                previous = vertex;
                currentStrip = strip;
            }

            var mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
            // 32-bit indices are needed because the vertex count exceeds 65 535 on ribbons longer
            // than about 16 km at the default spacing.
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetUVs(1, forwards);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Appends the inner vertex (right of forward) and the outer one (left), both facing up,
        /// and returns the inner index; Stitch relies on the outer being index + 1.
        /// </summary>
        private static int Emit(
            TrackRibbon ribbon, RibbonTextureLayout layout, float distance, float row, int strip,
            float halfBandMeters, float heightMeters, List<Vector3> vertices, List<Vector3> normals,
            List<Vector2> uv, List<Vector2> forwards)
        {
            var centre = ribbon.PointAt(distance, 0f);
            var forward = ribbon.ForwardAt(distance);
            var left = new Vector2(-forward.y, forward.x);
            var inner = centre - left * halfBandMeters;
            var outer = centre + left * halfBandMeters;

            var index = vertices.Count;
            vertices.Add(new Vector3(inner.x, heightMeters, inner.y));
            vertices.Add(new Vector3(outer.x, heightMeters, outer.y));
            normals.Add(Vector3.up);
            normals.Add(Vector3.up);
            uv.Add(layout.Uv(row, strip, 0f));
            uv.Add(layout.Uv(row, strip, 1f));
            forwards.Add(forward);
            forwards.Add(forward);
            return index;
        }

        /// <summary>
        /// Two triangles covering the quad between consecutive vertex pairs.
        /// </summary>
        private static void Stitch(List<int> triangles, int from, int to)
        {
            triangles.Add(from);
            triangles.Add(from + 1);
            triangles.Add(to);
            triangles.Add(from + 1);
            triangles.Add(to + 1);
            triangles.Add(to);
        }
    }
}
