/*
 * Writes solid colours into a row-major Color32 array. FillRegion fills a plain rectangle.
 * FillPaths scans each pixel row inside a region, gathers where every path's edges cross that
 * row's centre line into one shared list, sorts them and fills between alternate pairs. Because
 * crossings from all paths are pooled, overlapping paths cancel out under the even-odd rule. The
 * single static list means calls must not run concurrently.
 */
using System.Collections.Generic;
using Clipper2Lib;
using UnityEngine;

namespace MimeLin.Paint.Rendering
{
    /// <summary>
    /// Edge-crossing scanline rasterizer for Clipper paths.
    /// </summary>
    public static class PolygonRasterizer
    {
        /// <summary>
        /// Reused and cleared for every row to avoid allocating per row.
        /// </summary>
        private static readonly List<float> Crossings = new(64);

        /// <summary>
        /// Has no bounds checks, so the region must lie inside the texture.
        /// </summary>
        public static void FillRegion(Color32[] pixels, int textureWidth, RectInt region, Color32 color)
        {
            for (var y = region.yMin; y < region.yMax; y++)
            {
                var offset = y * textureWidth;
                for (var x = region.xMin; x < region.xMax; x++)
                {
                    pixels[offset + x] = color;
                }
            }
        }

        /// <summary>
        /// Even-odd edge-crossing fill sampled at pixel centres and limited to the given region.
        /// </summary>
        public static void FillPaths(Color32[] pixels, int textureWidth, RectInt region,
            IReadOnlyList<Path64> paths, in PaintTextureSpace space, Color32 color)
        {
            if (paths == null || paths.Count == 0 || region.width <= 0 || region.height <= 0)
            {
                return;
            }

            for (var y = region.yMin; y < region.yMax; y++)
            {
                var sampleY = y + 0.5f;
                Crossings.Clear();
                for (var index = 0; index < paths.Count; index++)
                {
                    var path = paths[index];
                    // A path with fewer than three vertices encloses no area.
                    if (path.Count < 3)
                    {
                        continue;
                    }

                    var vertices = path.Count;
                    // Starting from the last vertex includes the closing edge back to the first.
                    var previous = space.ToPixel(path[vertices - 1]);
                    for (var point = 0; point < vertices; point++)
                    {
                        var vertex = space.ToPixel(path[point]);
                        // Half-open test: a vertex exactly on the sample line counts as below it,
                        // so shared vertices yield one crossing, and horizontal edges yield none,
                        // which also prevents division by zero below.
                        var beforeEdge = previous.y <= sampleY;
                        var afterEdge = vertex.y <= sampleY;
                        if (beforeEdge != afterEdge)
                        {
                            // Example: previous (10, 2), vertex (20, 6), sampleY 4.5 gives
                            // interpolation 2.5 / 4 = 0.625 and x = 16.25.
                            var interpolation = (sampleY - previous.y) / (vertex.y - previous.y);
                            Crossings.Add(previous.x + interpolation * (vertex.x - previous.x));
                        }

                        previous = vertex;
                    }
                }

                // One crossing cannot form a span; with an odd count, the last unpaired crossing
                // is ignored.
                if (Crossings.Count < 2)
                {
                    continue;
                }

                Crossings.Sort();
                var rowOffset = y * textureWidth;
                for (var pair = 0; pair + 1 < Crossings.Count; pair += 2)
                {
                    // A pixel is filled when its centre x + 0.5 lies between the two crossings.
                    // Crossings 3.2 and 7.9 give begin ceil(2.7) = 3 and end floor(7.4) = 7, which
                    // fills pixels 3 to 7.
                    var begin = Mathf.Max(region.xMin,
                        Mathf.CeilToInt(Crossings[pair] - 0.5f));
                    // Clamping to the region keeps spans from writing into neighbouring tiles.
                    var end = Mathf.Min(region.xMax - 1,
                        Mathf.FloorToInt(Crossings[pair + 1] - 0.5f));
                    for (var x = begin; x <= end; x++)
                    {
                        pixels[rowOffset + x] = color;
                    }
                }
            }
        }
    }
}
