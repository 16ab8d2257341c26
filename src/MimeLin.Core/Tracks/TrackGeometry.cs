using System.Collections.Generic;
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// One authored track as <see cref="TrackGeometryJson"/> reads it: surfaces, stamps,
    /// junctions, segments and layouts, all in course metres.
    /// </summary>
    public sealed class TrackGeometry
    {
        public int SchemaVersion = 1;
        public string TrackId = "";
        public int Revision = 1;
        public string DisplayName = "";
        public TrackSourceMetadata Source = new TrackSourceMetadata();
        public TrackCalibration Calibration = new TrackCalibration();
        public List<TrackSurface> Surfaces = new List<TrackSurface>();
        public List<TrackKerb> Kerbs = new List<TrackKerb>();
        public List<TrackMarker> Markers = new List<TrackMarker>();
        public List<TrackBarrier> Barriers = new List<TrackBarrier>();
        public List<TrackJunction> Junctions = new List<TrackJunction>();
        public List<TrackSegment> Segments = new List<TrackSegment>();
        public List<TrackLayout> Layouts = new List<TrackLayout>();

        /// <summary>What the surfaces' outer rings and the barriers cover; empty without either.</summary>
        public TrackBounds Bounds()
        {
            // Holes, kerbs, markers, junctions, segments and layout lines do not widen the box.
            TrackBounds bounds = TrackBounds.Empty;
            foreach (TrackSurface surface in Surfaces)
            {
                foreach (Vector2 point in surface.Outer)
                {
                    bounds = bounds.Encapsulate(point);
                }
            }

            foreach (TrackBarrier barrier in Barriers)
            {
                foreach (Vector2 point in barrier.Points)
                {
                    bounds = bounds.Encapsulate(point);
                }
            }

            return bounds;
        }

        /// <summary>The layout with this id, or null.</summary>
        public TrackLayout Layout(string id)
        {
            // Ids are compared ordinally and case-sensitively. With duplicate ids, the first in
            // the list wins.
            foreach (TrackLayout layout in Layouts)
            {
                if (layout.Id == id)
                {
                    return layout;
                }
            }

            return null;
        }
    }

    /// <summary>Where the geometry came from, for the report.</summary>
    public sealed class TrackSourceMetadata
    {
        public string Description = "";
        public string Attribution = "";
        public string RetrievedOn = "";
        public bool IsOfficialSurvey;
    }

    /// <summary>The reference image the geometry was traced on and its control points.</summary>
    public sealed class TrackCalibration
    {
        public string ReferenceImage = "";
        public string SourceUrl = "";
        public int ImageWidthPixels;
        public int ImageHeightPixels;
        public List<ReferenceControlPoint> ControlPoints = new List<ReferenceControlPoint>();

        /// <summary>Pixels to metres, solved from the control points.</summary>
        public SimilarityTransform Transform()
        {
            return SimilarityTransform.Solve(ControlPoints);
        }

        /// <summary>How far each control point lands from its metres once the solved transform is applied.</summary>
        public CalibrationResidual Residual()
        {
            SimilarityTransform transform = Transform();
            float sum = 0f;
            float squares = 0f;
            float maximum = 0f;
            foreach (ReferenceControlPoint point in ControlPoints)
            {
                // Each pixel position is mapped to metres and compared with the metres given for
                // the same point.
                float miss = Vector2.Distance(transform.Apply(point.Pixel), point.TrackMetres);
                sum += miss;
                squares += miss * miss;
                maximum = Mathf.Max(maximum, miss);
            }

            int count = ControlPoints.Count;
            // With no control points, every figure is zero rather than the result of a division by
            // zero.
            return count == 0
                ? new CalibrationResidual(0, 0f, 0f, 0f)
                : new CalibrationResidual(count, sum / count, Mathf.Sqrt(squares / count), maximum);
        }
    }

    /// <summary>The calibration's misfit, metres.</summary>
    public readonly struct CalibrationResidual
    {
        public readonly int PointCount;
        public readonly float MeanMetres;
        public readonly float RootMeanSquareMetres;
        public readonly float MaximumMetres;

        public CalibrationResidual(int pointCount, float meanMetres, float rootMeanSquareMetres, float maximumMetres)
        {
            PointCount = pointCount;
            MeanMetres = meanMetres;
            RootMeanSquareMetres = rootMeanSquareMetres;
            MaximumMetres = maximumMetres;
        }

        /// <summary>Two points always fit exactly; only a third can show a misfit.</summary>
        public bool IsFalsifiable => PointCount >= 3;
    }
}
