/*
 * Describes selectable tracks and builds the catalog of them. TrackDefinition holds a track's
 * fixed settings and loads its geometry and surface map from Resources on first access, caching
 * the result. TrackCatalog builds its list once on first use: it always puts the built-in arena
 * first and appends each entry read from the JSON manifest. It then resolves ids and indices
 * against that list, falling back to the arena when a lookup misses.
 */
using System.Collections.Generic;
using MimeLin.Core.Tracks;
using UnityEngine;

namespace MimeLin.Core
{
    /// <summary>
    /// A selectable track: its identity, its layouts, and where its map,
    /// geometry and surface live.
    /// </summary>
    public sealed class TrackDefinition
    {
        public readonly string Id;
        public readonly string DisplayName;
        public readonly float HalfExtentMeters;
        public readonly bool PaintsTerritory;
        public readonly string Summary;

        public readonly string SurfaceMapResource;
        public readonly IReadOnlyList<string> LayoutIds;
        public readonly string GeometryResource;
        public readonly int MaxPlayers;
        public readonly bool ClosedLap;

        /// <summary>
        /// Each loaded flag is set before its Resources load, so a load is tried once per instance.
        /// A failed load logs once, and every later read returns null.
        /// </summary>
        private TrackSurfaceMap _surfaceMap;
        private bool _surfaceMapLoaded;
        private TrackGeometry _geometry;
        private bool _geometryLoaded;

        public TrackGeometry Geometry
        {
            get
            {
                // An empty or null resource name returns null with no load or log. The catalog
                // passes empty strings for missing manifest fields, so those tracks land here.
                if (_geometryLoaded || string.IsNullOrEmpty(GeometryResource)) return _geometry;
                _geometryLoaded = true;
                var asset = Resources.Load<TextAsset>(GeometryResource);
                if (asset == null)
                {
                    Debug.LogError($"[MimeLin] track '{Id}' names the geometry '{GeometryResource}', which is not under a Resources folder. It will draw from its baked map.");
                    return null;
                }

                // The parse result is kept even if it is null, because the loaded flag is already
                // set.
                _geometry = TrackGeometryJson.Read(asset.text);
                return _geometry;
            }
        }

        public TrackSurfaceMap SurfaceMap
        {
            get
            {
                if (_surfaceMapLoaded || string.IsNullOrEmpty(SurfaceMapResource)) return _surfaceMap;
                _surfaceMapLoaded = true;
                _surfaceMap = Resources.Load<TrackSurfaceMap>(SurfaceMapResource);
                if (_surfaceMap == null)
                    Debug.LogError($"[MimeLin] track '{Id}' names the surface map '{SurfaceMapResource}', which is not under a Resources folder. It will drive as an empty square.");
                return _surfaceMap;
            }
        }

        /// <summary>
        /// True whenever a surface map name is given, whether or not the asset actually loads.
        /// </summary>
        public bool IsShaped => !string.IsNullOrEmpty(SurfaceMapResource);

        public TrackDefinition(string id, string displayName, float halfExtentMeters,
            bool paintsTerritory, string summary, string surfaceMapResource = null,
            IReadOnlyList<string> layoutIds = null, string geometryResource = null,
            int maxPlayers = 8, bool closedLap = true)
        {
            Id = id;
            DisplayName = displayName;
            HalfExtentMeters = halfExtentMeters;
            PaintsTerritory = paintsTerritory;
            Summary = summary;
            SurfaceMapResource = surfaceMapResource;
            // A missing layout list becomes empty, so LayoutIds is never null and HasLayout can
            // iterate it.
            LayoutIds = layoutIds ?? System.Array.Empty<string>();
            GeometryResource = geometryResource;
            // Zero or negative caps fall back to 8 players.
            MaxPlayers = maxPlayers > 0 ? maxPlayers : 8;
            ClosedLap = closedLap;
        }

        public bool HasLayout(string layoutId)
        {
            // An empty or null layout id matches every track, including those with no layouts.
            if (string.IsNullOrEmpty(layoutId)) return true;
            foreach (var id in LayoutIds)
            {
                if (id == layoutId) return true;
            }

            return false;
        }

        /// <summary>
        /// Side of the square the track covers.
        /// </summary>
        public float SideMeters => HalfExtentMeters * 2f;

        /// <summary>
        /// Corner to opposite corner of the square.
        /// </summary>
        public float LongestRunMeters => SideMeters * 1.414f;
    }

    public static class TrackCatalog
    {
        public const string ArenaId = "arena";
        public const string RbcRacingId = "br_mg_rbc_racing";

        /// <summary>The browsable track set.</summary>
        public const string ManifestResource = "Tracks/tracks";

        private static IReadOnlyList<TrackDefinition> _all;

        /// <summary>Default session size cap.</summary>
        public const int DefaultMaxPlayers = 8;

        /// <summary>
        /// Built on first read and cached in the static field; the manifest is not read again.
        /// </summary>
        public static IReadOnlyList<TrackDefinition> All => _all ?? (_all = Load());

        /// <summary>
        /// Falls back to the arena when the manifest has no such id, because IndexOf returns -1 and
        /// At maps that to Arena.
        /// </summary>
        public static TrackDefinition RbcRacing => At(IndexOf(RbcRacingId));

        private static IReadOnlyList<TrackDefinition> Load()
        {
            // The arena goes in first, so it sits at index 0 whether or not the manifest loads.
            var list = new List<TrackDefinition> { Arena };
            var asset = Resources.Load<TextAsset>(ManifestResource);
            if (asset == null)
            {
                Debug.LogError($"[MimeLin] the track cadastre '{ManifestResource}' is not under a Resources folder. Only the arena will be offered.");
                return list;
            }

            foreach (var entry in Json.Parse(asset.text)["tracks"].Items())
            {
                var id = entry["id"].AsString("");
                // Entries without an id are skipped; every other field has a default, such as 8
                // players and a closed lap.
                if (string.IsNullOrEmpty(id)) continue;

                var layoutIds = new List<string>();
                foreach (var layout in entry["layoutIds"].Items())
                {
                    layoutIds.Add(layout.AsString(""));
                }

                list.Add(new TrackDefinition(
                    id,
                    entry["displayName"].AsString(""),
                    entry["halfExtentMeters"].AsFloat(0f),
                    entry["paintsTerritory"].AsBool(false),
                    entry["summary"].AsString(""),
                    entry["surfaceMapResource"].AsString(""),
                    layoutIds,
                    entry["geometryResource"].AsString(""),
                    entry["maxPlayers"].AsInt(DefaultMaxPlayers),
                    entry["closedLap"].AsBool(true)));
            }

            return list;
        }
        public static int Count => All.Count;

        public static TrackDefinition At(int index)
        {
            // Any out-of-range index, including -1, returns the arena instead of throwing.
            if (index < 0 || index >= All.Count) return Arena;
            return All[index];
        }

        public static int IndexOf(string id)
        {
            for (var i = 0; i < All.Count; i++)
            {
                // The first match wins, so a manifest entry reusing the arena id is never found.
                if (All[i].Id == id) return i;
            }

            return -1;
        }

        /// <summary>
        /// The arena has no surface map, geometry or layouts, so it is unshaped and accepts only an
        /// empty layout id.
        /// </summary>
        public static readonly TrackDefinition Arena = new TrackDefinition(
            ArenaId, "Arena", ArenaDimensions.BoundaryHalfExtentMeters, true,
            "a pista da partida — pinta e pontua");
    }
}
