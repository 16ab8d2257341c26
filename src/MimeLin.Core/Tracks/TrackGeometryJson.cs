/*
 * Converts a TrackGeometry to and from indented JSON text. Write builds the whole document in one
 * StringBuilder, section by section. Member, WritePoints and AppendPointLines handle indentation
 * as levels of two spaces, and their comma flag says whether another member follows in the same
 * object. Read parses the text with Json.Parse and copies each member into a new TrackGeometry,
 * falling back to defaults for absent values. Items turns absent arrays into empty ones. Points
 * are two-element arrays in both directions, and every list keeps its file order, which the baker
 * depends on for equal-order surfaces and for the default layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// Reading and writing of the authored geometry file, by hand.
    ///
    /// <para>Written without Unity's JSON utility because that utility's shape restrictions
    /// would force every nested table flat — and a geometry file is nothing but nested
    /// tables.</para>
    /// </summary>
    public static class TrackGeometryJson
    {
        /// <summary>
        /// Every member is emitted, including empty arrays, so a file written here never relies on
        /// the fallbacks in Read; each section writer appends its own closing line and, except the
        /// last, its trailing comma.
        /// </summary>
        public static string Write(TrackGeometry geometry)
        {
            var json = new StringBuilder(4096);
            json.Append("{\n");

            // Member appends the value text as given, so strings go through Json.Escape first and
            // integers are formatted with the invariant culture, keeping the text independent of
            // the machine's locale.
            Member(json, 1, "schemaVersion", geometry.SchemaVersion.ToString(CultureInfo.InvariantCulture), true);
            Member(json, 1, "trackId", Json.Escape(geometry.TrackId), true);
            Member(json, 1, "revision", geometry.Revision.ToString(CultureInfo.InvariantCulture), true);
            Member(json, 1, "displayName", Json.Escape(geometry.DisplayName), true);

            WriteSource(json, geometry.Source);
            WriteCalibration(json, geometry.Calibration);
            WriteSurfaces(json, geometry.Surfaces);
            WriteKerbs(json, geometry.Kerbs);
            WriteMarkers(json, geometry.Markers);
            WriteBarriers(json, geometry.Barriers);
            WriteJunctions(json, geometry.Junctions);
            WriteSegments(json, geometry.Segments);
            WriteLayouts(json, geometry.Layouts);

            TrimTrailingComma(json);
            json.Append("}\n");
            return json.ToString();
        }

        /// <summary>
        /// Lists are appended in file order, and the baker relies on that order: surfaces with
        /// equal Order are painted in the order read here, and with no layout id the first layout
        /// read supplies the start.
        /// </summary>
        public static TrackGeometry Read(string text)
        {
            Json.Value root = Json.Parse(text);
            // The argument passed to each As* call is its fallback, so an absent schemaVersion or
            // revision reads as 1 and an absent name as an empty string.
            var geometry = new TrackGeometry
            {
                SchemaVersion = root["schemaVersion"].AsInt(1),
                TrackId = root["trackId"].AsString(""),
                Revision = root["revision"].AsInt(1),
                DisplayName = root["displayName"].AsString("")
            };

            // Source and calibration are optional: when the member is absent the geometry keeps
            // whatever it was constructed with.
            Json.Value source = root["source"];
            if (source != null)
            {
                geometry.Source = new TrackSourceMetadata
                {
                    Description = source["description"].AsString(""),
                    Attribution = source["attribution"].AsString(""),
                    RetrievedOn = source["retrievedOn"].AsString(""),
                    IsOfficialSurvey = source["isOfficialSurvey"].AsBool(false)
                };
            }

            Json.Value calibration = root["calibration"];
            if (calibration != null)
            {
                geometry.Calibration = new TrackCalibration
                {
                    ReferenceImage = calibration["referenceImage"].AsString(""),
                    SourceUrl = calibration["sourceUrl"].AsString(""),
                    ImageWidthPixels = calibration["imageWidthPixels"].AsInt(0),
                    ImageHeightPixels = calibration["imageHeightPixels"].AsInt(0)
                };
                // Control points are read in file order; the solved block that Write emits beside
                // them is not read here.
                foreach (Json.Value point in Items(calibration["controlPoints"]))
                {
                    geometry.Calibration.ControlPoints.Add(new ReferenceControlPoint
                    {
                        Note = point["note"].AsString(""),
                        Pixel = ReadPoint(point["pixel"]),
                        TrackMetres = ReadPoint(point["trackMetres"]),
                        Confidence = point["confidence"].AsFloat(1f)
                    });
                }
            }

            // Kind goes through ParseKind, so an unknown or misspelt kind becomes Asphalt instead
            // of failing the read; an absent order reads as 0.
            foreach (Json.Value surface in Items(root["surfaces"]))
            {
                var authored = new TrackSurface
                {
                    Id = surface["id"].AsString(""),
                    Kind = ParseKind(surface["kind"].AsString("")),
                    Order = surface["order"].AsInt(0),
                    Outer = ReadPoints(surface["outer"])
                };
                // Each hole is its own point array; a surface with no holes member gets an empty
                // Holes list through Items.
                foreach (Json.Value hole in Items(surface["holes"]))
                {
                    authored.Holes.Add(ReadPoints(hole));
                }

                geometry.Surfaces.Add(authored);
            }

            // Kerb, marker and barrier widths fall back to nonzero values (0.75, 0.9 and 0.6
            // metres), so omitting a width does not give zero width.
            foreach (Json.Value kerb in Items(root["kerbs"]))
            {
                geometry.Kerbs.Add(new TrackKerb
                {
                    Id = kerb["id"].AsString(""),
                    Closed = kerb["closed"].AsBool(false),
                    WidthMetres = kerb["widthMetres"].AsFloat(0.75f),
                    Points = ReadPoints(kerb["points"])
                });
            }

            // distanceMetres is read as an integer with 50 as its fallback, and Write writes it
            // back as an integer.
            foreach (Json.Value marker in Items(root["markers"]))
            {
                geometry.Markers.Add(new TrackMarker
                {
                    Id = marker["id"].AsString(""),
                    DistanceMetres = marker["distanceMetres"].AsInt(50),
                    WidthMetres = marker["widthMetres"].AsFloat(0.9f),
                    Points = ReadPoints(marker["points"])
                });
            }

            foreach (Json.Value barrier in Items(root["barriers"]))
            {
                geometry.Barriers.Add(new TrackBarrier
                {
                    Id = barrier["id"].AsString(""),
                    Closed = barrier["closed"].AsBool(false),
                    ThicknessMetres = barrier["thicknessMetres"].AsFloat(0.6f),
                    Points = ReadPoints(barrier["points"])
                });
            }

            foreach (Json.Value junction in Items(root["junctions"]))
            {
                geometry.Junctions.Add(new TrackJunction
                {
                    Id = junction["id"].AsString(""),
                    DisplayName = junction["displayName"].AsString(""),
                    Position = ReadPoint(junction["position"])
                });
            }

            foreach (Json.Value segment in Items(root["segments"]))
            {
                geometry.Segments.Add(new TrackSegment
                {
                    Id = segment["id"].AsString(""),
                    DisplayName = segment["displayName"].AsString(""),
                    EntryJunctionId = segment["entryJunctionId"].AsString(""),
                    ExitJunctionId = segment["exitJunctionId"].AsString(""),
                    Centreline = ReadPoints(segment["centreline"])
                });
            }

            // closedLap falls back to true, unlike the other booleans in Read. An absent
            // startPosition reads as (0,0) through ReadPoint, and the baker only keeps that start
            // if the cell under it is road.
            foreach (Json.Value layout in Items(root["layouts"]))
            {
                var authored = new TrackLayout
                {
                    Id = layout["id"].AsString(""),
                    DisplayName = layout["displayName"].AsString(""),
                    StartPosition = ReadPoint(layout["startPosition"]),
                    StartHeadingDegrees = layout["startHeadingDegrees"].AsFloat(0f),
                    KnownLengthMetres = layout["knownLengthMetres"].AsFloat(0f),
                    WidthMetres = layout["widthMetres"].AsFloat(0f),
                    ClosedLap = layout["closedLap"].AsBool(true),
                    Measurement = ReadPoints(layout["measurement"])
                };
                // Segment ids are kept as plain strings in file order; nothing here checks them
                // against the segments read above.
                foreach (Json.Value reference in Items(layout["segmentIds"]))
                {
                    authored.SegmentIds.Add(reference.AsString(""));
                }

                geometry.Layouts.Add(authored);
            }

            return geometry;
        }

        /// <summary>
        /// Writes the enum member's name, so Kerb is written as "Kerb" and reads back through
        /// ParseKind as Kerb; the "Curb" spelling is only ever read, never written.
        /// </summary>
        public static string KindName(SurfaceKind kind)
        {
            return kind.ToString();
        }

        /// <summary>
        /// "Curb" reads as a kerb; unknown names fall back to asphalt.
        /// </summary>
        public static SurfaceKind ParseKind(string name)
        {
            // Checked first so this alternate spelling maps to Kerb without depending on
            // Enum.TryParse.
            if (name == "Curb")
            {
                return SurfaceKind.Kerb;
            }

            // The generic Enum.TryParse without an ignoreCase argument is case-sensitive, so
            // "kerb" in lower case falls back to Asphalt. An empty or null name does the same. A
            // numeric string such as "2" parses to that underlying value even when no member
            // defines it.
            return !Enum.TryParse(name, out SurfaceKind kind) ? SurfaceKind.Asphalt : kind;
        }

        /// <summary>
        /// Written even when every field is empty; isOfficialSurvey is the last member, so it is
        /// the only one without a comma.
        /// </summary>
        private static void WriteSource(StringBuilder json, TrackSourceMetadata source)
        {
            json.Append("  \"source\": {\n");
            Member(json, 2, "description", Json.Escape(source.Description), true);
            Member(json, 2, "attribution", Json.Escape(source.Attribution), true);
            Member(json, 2, "retrievedOn", Json.Escape(source.RetrievedOn), true);
            Member(json, 2, "isOfficialSurvey", source.IsOfficialSurvey ? "true" : "false", false);
            json.Append("  },\n");
        }

        /// <summary>
        /// Writes the image metadata and control points, then a solved block computed from them
        /// through Transform and Residual, so writing a calibration runs the solve.
        /// </summary>
        private static void WriteCalibration(StringBuilder json, TrackCalibration calibration)
        {
            json.Append("  \"calibration\": {\n");
            Member(json, 2, "referenceImage", Json.Escape(calibration.ReferenceImage), true);
            Member(json, 2, "sourceUrl", Json.Escape(calibration.SourceUrl), true);
            Member(json, 2, "imageWidthPixels", calibration.ImageWidthPixels.ToString(CultureInfo.InvariantCulture), true);
            Member(json, 2, "imageHeightPixels", calibration.ImageHeightPixels.ToString(CultureInfo.InvariantCulture), true);

            json.Append("    \"controlPoints\": [\n");
            for (int i = 0; i < calibration.ControlPoints.Count; i++)
            {
                ReferenceControlPoint point = calibration.ControlPoints[i];
                // Each control point goes on a single line, with a comma after every point but the
                // last so the array stays valid JSON.
                json.Append("      { \"note\": ").Append(Json.Escape(point.Note))
                    .Append(", \"pixel\": ").Append(Point(point.Pixel))
                    .Append(", \"trackMetres\": ").Append(Point(point.TrackMetres))
                    .Append(", \"confidence\": ").Append(Json.Number(point.Confidence))
                    .Append(" }").Append(i < calibration.ControlPoints.Count - 1 ? "," : "").Append('\n');
            }

            json.Append("    ],\n");

            // The solved reading is written back next to the control points it came from, so a
            // reviewer can see the fit and its residuals without running anything. It is derived:
            // the loader re-solves, and would never trust these numbers over the points.
            SimilarityTransform transform = calibration.Transform();
            CalibrationResidual residual = calibration.Residual();
            json.Append("    \"solved\": {\n");
            Member(json, 3, "metresPerPixel", Json.Number(transform.MetresPerPixel), true);
            Member(json, 3, "rotationDegrees", Json.Number(transform.RotationDegrees), true);
            Member(json, 3, "translationMetres", Point(transform.TranslationMetres), true);
            Member(json, 3, "residualMeanMetres", Json.Number(residual.MeanMetres), true);
            Member(json, 3, "residualRmsMetres", Json.Number(residual.RootMeanSquareMetres), true);
            Member(json, 3, "residualMaxMetres", Json.Number(residual.MaximumMetres), false);
            // Closes both the solved object and the calibration object; solved is calibration's
            // last member, so no comma follows its brace.
            json.Append("    }\n  },\n");
        }

        private static void WriteSurfaces(StringBuilder json, List<TrackSurface> surfaces)
        {
            json.Append("  \"surfaces\": [\n");
            for (int s = 0; s < surfaces.Count; s++)
            {
                TrackSurface surface = surfaces[s];
                json.Append("    {\n");
                Member(json, 3, "id", Json.Escape(surface.Id), true);
                Member(json, 3, "kind", Json.Escape(KindName(surface.Kind)), true);
                Member(json, 3, "order", surface.Order.ToString(CultureInfo.InvariantCulture), true);
                WritePoints(json, 3, "outer", surface.Outer, true);

                // holes is a surface's last member, so neither its empty inline form "holes": []
                // nor its closing bracket takes a comma.
                json.Append("      \"holes\": [");
                if (surface.Holes.Count == 0)
                {
                    json.Append("]\n");
                }
                else
                {
                    json.Append('\n');
                    for (int h = 0; h < surface.Holes.Count; h++)
                    {
                        // Hole brackets sit at eight spaces and their points at indent 5, which is
                        // ten spaces.
                        json.Append("        [\n");
                        AppendPointLines(json, 5, surface.Holes[h]);
                        json.Append("        ]");
                        if (h < surface.Holes.Count - 1) json.Append(',');
                        json.Append('\n');
                    }

                    json.Append("      ]\n");
                }

                json.Append("    }").Append(s < surfaces.Count - 1 ? "," : "").Append('\n');
            }

            json.Append("  ],\n");
        }

        private static void WriteKerbs(StringBuilder json, List<TrackKerb> kerbs)
        {
            json.Append("  \"kerbs\": [\n");
            for (int i = 0; i < kerbs.Count; i++)
            {
                TrackKerb kerb = kerbs[i];
                json.Append("    {\n");
                Member(json, 3, "id", Json.Escape(kerb.Id), true);
                Member(json, 3, "closed", kerb.Closed ? "true" : "false", true);
                Member(json, 3, "widthMetres", Json.Number(kerb.WidthMetres), true);
                // The points array is the object's last member, so it is written without a
                // trailing comma; markers, barriers, segments and layouts pass false for the same
                // reason.
                WritePoints(json, 3, "points", kerb.Points, false);
                json.Append("    }").Append(i < kerbs.Count - 1 ? "," : "").Append('\n');
            }

            json.Append("  ],\n");
        }

        private static void WriteMarkers(StringBuilder json, List<TrackMarker> markers)
        {
            json.Append("  \"markers\": [\n");
            for (int i = 0; i < markers.Count; i++)
            {
                TrackMarker marker = markers[i];
                json.Append("    {\n");
                Member(json, 3, "id", Json.Escape(marker.Id), true);
                Member(json, 3, "distanceMetres", marker.DistanceMetres.ToString(CultureInfo.InvariantCulture), true);
                Member(json, 3, "widthMetres", Json.Number(marker.WidthMetres), true);
                WritePoints(json, 3, "points", marker.Points, false);
                json.Append("    }").Append(i < markers.Count - 1 ? "," : "").Append('\n');
            }

            json.Append("  ],\n");
        }

        private static void WriteBarriers(StringBuilder json, List<TrackBarrier> barriers)
        {
            json.Append("  \"barriers\": [\n");
            for (int i = 0; i < barriers.Count; i++)
            {
                TrackBarrier barrier = barriers[i];
                json.Append("    {\n");
                Member(json, 3, "id", Json.Escape(barrier.Id), true);
                Member(json, 3, "closed", barrier.Closed ? "true" : "false", true);
                Member(json, 3, "thicknessMetres", Json.Number(barrier.ThicknessMetres), true);
                WritePoints(json, 3, "points", barrier.Points, false);
                json.Append("    }").Append(i < barriers.Count - 1 ? "," : "").Append('\n');
            }

            json.Append("  ],\n");
        }

        private static void WriteJunctions(StringBuilder json, List<TrackJunction> junctions)
        {
            json.Append("  \"junctions\": [\n");
            for (int i = 0; i < junctions.Count; i++)
            {
                TrackJunction junction = junctions[i];
                // Junctions are written one object per line, since each holds only an id, a name
                // and one point.
                json.Append("    { \"id\": ").Append(Json.Escape(junction.Id))
                    .Append(", \"displayName\": ").Append(Json.Escape(junction.DisplayName))
                    .Append(", \"position\": ").Append(Point(junction.Position))
                    .Append(" }").Append(i < junctions.Count - 1 ? "," : "").Append('\n');
            }

            json.Append("  ],\n");
        }

        private static void WriteSegments(StringBuilder json, List<TrackSegment> segments)
        {
            json.Append("  \"segments\": [\n");
            for (int i = 0; i < segments.Count; i++)
            {
                TrackSegment segment = segments[i];
                json.Append("    {\n");
                Member(json, 3, "id", Json.Escape(segment.Id), true);
                Member(json, 3, "displayName", Json.Escape(segment.DisplayName), true);
                Member(json, 3, "entryJunctionId", Json.Escape(segment.EntryJunctionId), true);
                Member(json, 3, "exitJunctionId", Json.Escape(segment.ExitJunctionId), true);
                WritePoints(json, 3, "centreline", segment.Centreline, false);
                json.Append("    }").Append(i < segments.Count - 1 ? "," : "").Append('\n');
            }

            json.Append("  ],\n");
        }

        private static void WriteLayouts(StringBuilder json, List<TrackLayout> layouts)
        {
            json.Append("  \"layouts\": [\n");
            for (int i = 0; i < layouts.Count; i++)
            {
                TrackLayout layout = layouts[i];
                json.Append("    {\n");
                Member(json, 3, "id", Json.Escape(layout.Id), true);
                Member(json, 3, "displayName", Json.Escape(layout.DisplayName), true);
                Member(json, 3, "startPosition", Point(layout.StartPosition), true);
                Member(json, 3, "startHeadingDegrees", Json.Number(layout.StartHeadingDegrees), true);
                Member(json, 3, "knownLengthMetres", Json.Number(layout.KnownLengthMetres), true);
                Member(json, 3, "widthMetres", Json.Number(layout.WidthMetres), true);
                Member(json, 3, "closedLap", layout.ClosedLap ? "true" : "false", true);

                // segmentIds are written inline on one line; an empty list gives "segmentIds": [],
                // followed by a comma because measurement comes after it.
                json.Append("      \"segmentIds\": [");
                for (int s = 0; s < layout.SegmentIds.Count; s++)
                {
                    json.Append(Json.Escape(layout.SegmentIds[s]));
                    if (s < layout.SegmentIds.Count - 1)
                    {
                        json.Append(", ");
                    }
                }

                json.Append("],\n");

                WritePoints(json, 3, "measurement", layout.Measurement, false);
                json.Append("    }").Append(i < layouts.Count - 1 ? "," : "").Append('\n');
            }

            // Layouts are the last top-level member, so this closing bracket has no comma.
            json.Append("  ]\n");
        }

        // A point is written as a one-line two-element array.
        private static string Point(Vector2 point)
        {
            // ReadPoint expects the same shape, taking element 0 as x and element 1 as y.
            return "[" + Json.Number(point.x) + ", " + Json.Number(point.y) + "]";
        }

        private static Vector2 ReadPoint(Json.Value value)
        {
            if (value == null)
            {
                // An absent point reads as the origin instead of failing the read.
                return Vector2.zero;
            }

            return new Vector2(value.At(0).AsFloat(0f), value.At(1).AsFloat(0f));
        }

        private static List<Vector2> ReadPoints(Json.Value value)
        {
            var points = new List<Vector2>();
            foreach (Json.Value item in Items(value))
            {
                points.Add(ReadPoint(item));
            }

            return points;
        }

        /// <summary>
        /// Turns an absent member into an empty sequence so the loops in Read and ReadPoints need
        /// no null checks; as an iterator, it calls value.Items() only when enumerated.
        /// </summary>
        private static IEnumerable<Json.Value> Items(Json.Value value)
        {
            if (value == null)
            {
                yield break;
            }

            foreach (Json.Value item in value.Items())
            {
                yield return item;
            }
        }

        /// <summary>
        /// Indent counts levels of two spaces: indent 3 puts the key at six spaces and the point
        /// lines one level deeper, at eight. An empty list is written inline as "key": [].
        /// </summary>
        private static void WritePoints(StringBuilder json, int indent, string key, List<Vector2> points, bool comma)
        {
            string tabs = new string(' ', indent * 2);
            if (points.Count == 0)
            {
                json.Append(tabs).Append('"').Append(key).Append("\": []").Append(comma ? "," : "").Append('\n');
                return;
            }

            json.Append(tabs).Append('"').Append(key).Append("\": [\n");
            AppendPointLines(json, indent + 1, points);
            json.Append(tabs).Append(']').Append(comma ? "," : "").Append('\n');
        }

        /// <summary>
        /// Writes one point per line with a comma after every point but the last; the caller writes
        /// the enclosing brackets.
        /// </summary>
        private static void AppendPointLines(StringBuilder json, int indent, List<Vector2> points)
        {
            string tabs = new string(' ', indent * 2);
            for (int i = 0; i < points.Count; i++)
            {
                json.Append(tabs).Append(Point(points[i])).Append(i < points.Count - 1 ? "," : "").Append('\n');
            }
        }

        /// <summary>
        /// Writes one "key": value line with the value appended verbatim, so callers must pass text
        /// that is already valid JSON; comma says whether another member follows.
        /// </summary>
        private static void Member(StringBuilder json, int indent, string key, string value, bool comma)
        {
            json.Append(new string(' ', indent * 2)).Append('"').Append(key).Append("\": ")
                .Append(value).Append(comma ? "," : "").Append('\n');
        }

        /// <summary>
        /// Walks back over trailing whitespace only. A comma found first is removed; any other
        /// non-whitespace character ends the scan with the text unchanged, as when Write's output
        /// ends in the layouts' "  ]".
        /// </summary>
        private static void TrimTrailingComma(StringBuilder json)
        {
            for (int i = json.Length - 1; i >= 0; i--)
            {
                if (json[i] == ',')
                {
                    json.Remove(i, 1);
                    return;
                }

                if (!char.IsWhiteSpace(json[i]))
                {
                    return;
                }
            }
        }
    }
}
