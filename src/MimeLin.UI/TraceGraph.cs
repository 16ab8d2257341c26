/*
 * A UI graphic that draws line traces inside its rect from points in normalised 0..1 space, with
 * horizontal grid lines and vertical marker lines. Callers create Series with AddSeries and fill
 * their Points lists directly. OnPopulateMesh rebuilds the whole mesh each time, drawing the grid,
 * then the markers, then each series in insertion order, so later series lie on top. None of the
 * mutators here call SetVerticesDirty, so a redraw depends on the mesh being rebuilt by other
 * means.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    [DisallowMultipleComponent]
    public sealed class TraceGraph : MaskableGraphic
    {
        private readonly List<Series> _series = new List<Series>(4);
        private readonly List<Marker> _markers = new List<Marker>(8);

        /// <summary>
        /// The count of bands, not lines: 4 draws interior lines at 25%, 50% and 75%. A value of 1
        /// or less draws none.
        /// </summary>
        public int GridLines = 4;
        public Color GridColour = new Color(1f, 1f, 1f, 0.06f);

        public IReadOnlyList<Series> Traces => _series;

        public Series AddSeries(Color colour, float thickness = 2f)
        {
            var series = new Series { Colour = colour, Thickness = thickness };
            _series.Add(series);
            return series;
        }

        public void ClearMarkers()
        {
            _markers.Clear();
        }

        public void AddMarker(float normalisedX, Color colour)
        {
            // X is clamped, so a marker outside 0..1 is drawn on the nearest edge.
            _markers.Add(new Marker(Mathf.Clamp01(normalisedX), colour));
        }

        public void ClearPoints()
        {
            for (var i = 0; i < _series.Count; i++)
            {
                // The Series objects stay in the list, so references from AddSeries remain valid;
                // only their points are emptied.
                _series[i].Points.Clear();
            }
            _markers.Clear();
        }

        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            var rect = GetPixelAdjustedRect();
            // A collapsed rect produces an empty mesh.
            if (rect.width <= 1f || rect.height <= 1f)
            {
                return;
            }

            for (var i = 1; i < GridLines; i++)
            {
                var y = rect.yMin + rect.height * i / GridLines;
                // Each grid line is a quad one pixel thick, centred on y.
                AddQuad(helper, new Vector2(rect.xMin, y - 0.5f), new Vector2(rect.xMax, y + 0.5f), GridColour);
            }

            foreach (var marker in _markers)
            {
                var x = rect.xMin + rect.width * marker.X;
                AddQuad(helper, new Vector2(x - 0.5f, rect.yMin), new Vector2(x + 0.5f, rect.yMax), marker.Colour);
            }

            foreach (var series in _series)
            {
                DrawSeries(helper, series, rect);
            }
        }

        private static void DrawSeries(VertexHelper helper, Series series, Rect rect)
        {
            var count = series.Points.Count;
            if (count < 2)
            {
                return;
            }

            // Points are thinned to about one per pixel of width. With 2048 points over 500
            // pixels, stride is ceil(4.096) = 5, so every fifth point is used.
            var stride = Mathf.Max(1, Mathf.CeilToInt(count / Mathf.Max(1f, rect.width)));
            var half = series.Thickness * 0.5f;
            var previous = ToPixels(series.Points[0], rect);
            for (var index = stride; index < count; index += stride)
            {
                var current = ToPixels(series.Points[index], rect);
                AddSegment(helper, previous, current, half, series.Colour);
                previous = current;
            }

            // The stride can skip the last point, so it is joined on unless it lies within 0.1
            // pixel of the last drawn one.
            var final = ToPixels(series.Points[count - 1], rect);
            if ((final - previous).sqrMagnitude > 0.01f)
            {
                AddSegment(helper, previous, final, half, series.Colour);
            }
        }

        private static Vector2 ToPixels(Vector2 normalised, Rect rect)
        {
            return new Vector2(
                rect.xMin + rect.width * Mathf.Clamp01(normalised.x),
                rect.yMin + rect.height * Mathf.Clamp01(normalised.y));
        }

        private static void AddSegment(VertexHelper helper, Vector2 a, Vector2 b, float half, Color colour)
        {
            var direction = b - a;
            var length = direction.magnitude;
            // A zero-length segment would divide by zero when its normal is computed.
            if (length < 0.0001f)
            {
                return;
            }

            // The perpendicular is scaled to half the thickness. Each segment is its own quad,
            // with no joins between segments.
            var normal = new Vector2(-direction.y, direction.x) / length * half;
            var index = helper.currentVertCount;
            helper.AddVert(a - normal, colour, Vector2.zero);
            helper.AddVert(a + normal, colour, Vector2.zero);
            helper.AddVert(b + normal, colour, Vector2.zero);
            helper.AddVert(b - normal, colour, Vector2.zero);
            helper.AddTriangle(index, index + 1, index + 2);
            helper.AddTriangle(index + 2, index + 3, index);
        }

        private static void AddQuad(VertexHelper helper, Vector2 min, Vector2 max, Color colour)
        {
            var index = helper.currentVertCount;
            helper.AddVert(new Vector3(min.x, min.y), colour, Vector2.zero);
            helper.AddVert(new Vector3(min.x, max.y), colour, Vector2.zero);
            helper.AddVert(new Vector3(max.x, max.y), colour, Vector2.zero);
            helper.AddVert(new Vector3(max.x, min.y), colour, Vector2.zero);
            helper.AddTriangle(index, index + 1, index + 2);
            helper.AddTriangle(index + 2, index + 3, index);
        }

        public sealed class Series
        {
            /// <summary>
            /// Coordinates are normalised and get clamped to 0..1 when drawn. The capacity of 2048
            /// is reserved up front.
            /// </summary>
            public readonly List<Vector2> Points = new List<Vector2>(2048);
            public Color Colour = Color.white;
            public float Thickness = 2f;
        }

        public readonly struct Marker
        {
            public readonly float X;
            public readonly Color Colour;

            public Marker(float x, Color colour)
            {
                X = x;
                Colour = colour;
            }
        }
    }
}
