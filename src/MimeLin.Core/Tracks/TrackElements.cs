using System.Collections.Generic;
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>A filled polygon of one surface kind; holes cut it by the even-odd rule.</summary>
    public sealed class TrackSurface
    {
        public string Id = "";
        public SurfaceKind Kind;
        /// <summary>Paint order in the bake: higher paints over lower.</summary>
        public int Order;
        public List<Vector2> Outer = new List<Vector2>();
        public List<List<Vector2>> Holes = new List<List<Vector2>>();
    }

    /// <summary>A kerb band along a polyline.</summary>
    public sealed class TrackKerb
    {
        public string Id = "";
        public bool Closed;
        public float WidthMetres;
        public List<Vector2> Points = new List<Vector2>();

        public float LengthMetres()
        {
            return TrackMeasure.PolylineLength(Points, Closed);
        }
    }

    /// <summary>A distance board before a corner.</summary>
    public sealed class TrackMarker
    {
        public string Id = "";
        public int DistanceMetres;
        public float WidthMetres;
        public List<Vector2> Points = new List<Vector2>();
    }

    /// <summary>A wall along a polyline.</summary>
    public sealed class TrackBarrier
    {
        public string Id = "";
        public bool Closed;
        public float ThicknessMetres;
        public List<Vector2> Points = new List<Vector2>();
    }

    /// <summary>A named point where segments meet.</summary>
    public sealed class TrackJunction
    {
        public string Id = "";
        public string DisplayName = "";
        public Vector2 Position;
    }

    /// <summary>A stretch of road between two junctions.</summary>
    public sealed class TrackSegment
    {
        public string Id = "";
        public string DisplayName = "";
        public string EntryJunctionId = "";
        public string ExitJunctionId = "";
        public List<Vector2> Centreline = new List<Vector2>();
    }

    /// <summary>One way round the track: its segments, start and measured line.</summary>
    public sealed class TrackLayout
    {
        public string Id = "";
        public string DisplayName = "";
        public Vector2 StartPosition;
        public float StartHeadingDegrees;
        /// <summary>The published length; zero when none is known.</summary>
        public float KnownLengthMetres;
        public float WidthMetres;
        /// <summary>
        /// LengthMetres does not consult ClosedLap.
        /// </summary>
        public bool ClosedLap = true;
        public List<string> SegmentIds = new List<string>();
        /// <summary>The measurement line; a closed one repeats its first point last.</summary>
        public List<Vector2> Measurement = new List<Vector2>();

        public float LengthMetres()
        {
            // The line is measured open because a closed measurement line already repeats its
            // first point last, which closes the lap without an extra segment.
            return TrackMeasure.PolylineLength(Measurement, closed: false);
        }

        /// <summary>Measured less published, metres.</summary>
        public float LengthErrorMetres()
        {
            // With no known length (zero), this returns the whole measured length, not zero.
            // Example: 4655 m measured against 4657 m published gives -2.
            return LengthMetres() - KnownLengthMetres;
        }
    }
}
