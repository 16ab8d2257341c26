/*
 * Builds a square ring track in code, writes and reads it through TrackGeometryJson, validates and
 * bakes it into a surface map, then removes corners of its outer edge and expects the validator to
 * refuse it. A second test checks that the catalog's first entry is the arena and that the oval's
 * baked spawn agrees with its full layout.
 */
using System.Collections.Generic;
using MimeLin.Core;
using MimeLin.Core.Tracks;
using UnityEngine;
using Xunit;

namespace MimeLin.Tests
{
    public class TrackTests
    {
        [Fact]
        public void PipelineRejectsABrokenRingAndBakesAValidTrack()
        {
            // A 100 m asphalt square with a hole from 20 to 80, leaving a band 20 m wide.
            var road = new TrackSurface { Id = "road", Kind = SurfaceKind.Asphalt, Outer = Square(0f, 100f) };
            road.Holes.Add(Square(20f, 80f));
            var geometry = new TrackGeometry { TrackId = "ring", DisplayName = "Anel" };
            geometry.Surfaces.Add(road);
            geometry.Layouts.Add(new TrackLayout
            {
                Id = "main", StartPosition = new Vector2(10f, 50f), WidthMetres = 20f, KnownLengthMetres = 320f,
                Measurement = Square(10f, 90f)
            });
            // The measurement path ends by repeating its first corner, (10, 10).
            geometry.Layouts[0].Measurement.Add(new Vector2(10f, 10f));

            string json = TrackGeometryJson.Write(geometry);
            TrackGeometry read = TrackGeometryJson.Read(json);
            // Writing what was read must give the same text, so nothing is lost in the round trip.
            Assert.Equal(json, TrackGeometryJson.Write(read));
            Assert.True(TrackGeometryValidator.CanBake(TrackGeometryValidator.Validate(read)));

            TrackSurfaceMap map = TrackGeometryBaker.Bake(read, TrackBakeOptions.Default);
            // (10, 50) lies in the band, while (50, 50) lies in the hole and bakes as out of
            // bounds.
            Assert.Equal(SurfaceKind.Asphalt, map.SurfaceAt(10f, 50f));
            Assert.Equal(SurfaceKind.OutOfBounds, map.SurfaceAt(50f, 50f));
            // The layout's 2D start (10, 50) becomes x and z of the spawn, at a height of 0.
            Assert.Equal(new Vector3(10f, 0f, 50f), map.SpawnPosition);

            // Removing two of the four outer corners leaves only two points, which the validator
            // must refuse to bake.
            read.Surfaces[0].Outer.RemoveRange(2, 2);
            Assert.False(TrackGeometryValidator.CanBake(TrackGeometryValidator.Validate(read)));
        }

        [Fact]
        public void CatalogOffersTheArenaAndTheShippedTrack()
        {
            Assert.Equal(TrackCatalog.ArenaId, TrackCatalog.At(0).Id);
            TrackDefinition oval = TrackCatalog.At(TrackCatalog.IndexOf("mimelin_oval"));
            Assert.Equal("mimelin_oval", oval.Geometry.TrackId);
            // The spawn's x must match the full layout's start x to two decimal places.
            Assert.Equal(oval.Geometry.Layout("full").StartPosition.x, oval.SurfaceMap.SpawnPosition.x, 2);
        }

        /// <summary>
        /// Four corners in the order (from, from), (to, from), (to, to), (from, to).
        /// </summary>
        private static List<Vector2> Square(float from, float to)
        {
            return new List<Vector2> { new Vector2(from, from), new Vector2(to, from), new Vector2(to, to), new Vector2(from, to) };
        }
    }
}
