// tools/headless: one short command for each offline job, creating the game's own classes and printing or
// writing what they return.
using System;
using System.Collections.Generic;
using System.IO;
using MimeLin.Core;
using MimeLin.Core.Tracks;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "track" when args.Length == 3: return Track(args[1], args[2]);
            default:
                Console.Error.WriteLine("usage: headless track <geometry.json> <out dir>");
                return 2;
        }
    }

    // Reads and validates a track's geometry, bakes its surface map, and writes the map asset and the report.
    static int Track(string geometryPath, string outDir)
    {
        TrackGeometry geometry = TrackGeometryJson.Read(File.ReadAllText(geometryPath));
        List<TrackIssue> issues = TrackGeometryValidator.Validate(geometry);
        foreach (TrackIssue issue in issues) Console.WriteLine(issue);
        if (!TrackGeometryValidator.CanBake(issues))
        {
            Console.Error.WriteLine($"{geometry.TrackId}: the geometry has errors; nothing was baked");
            return 1;
        }
        TrackSurfaceMap map = TrackGeometryBaker.Bake(geometry, TrackBakeOptions.Default);
        Directory.CreateDirectory(outDir);
        string mapPath = Path.Combine(outDir, geometry.TrackId + "_surface.asset.json");
        File.WriteAllText(mapPath, JsonUtility.ToJson(map));
        string reportPath = Path.Combine(outDir, geometry.TrackId + "_report.md");
        File.WriteAllText(reportPath, TrackReport.Write(geometry, map, issues));
        Console.WriteLine($"{geometry.TrackId}: {map.CellsPerSide} cells a side, hash {map.ContentHash:X16}; wrote {mapPath} and {reportPath}");
        return 0;
    }
}
