/*
 * Turns a centreline into an evenly sampled ribbon and answers queries in a frame where s is
 * distance along the centreline and t is the signed lateral offset, positive to the left. Build
 * resamples the input and spaces its stations so that a whole number of segments fills the length.
 * It then stores a unit forward and a signed curvature for each station, and the private
 * constructor derives the length, the tightest radius and a bucket grid over the samples. PointAt,
 * ForwardAt and CurvatureAt wrap or clamp s and blend two neighbouring stations. TryProject maps a
 * world point back to (s, t) through the bucket grid.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    public sealed class TrackRibbon
    {
        /// <summary>
        /// This is the requested spacing; Build stretches it so that stations tile the length
        /// exactly.
        /// </summary>
        public const float DefaultSampleSpacingMeters = 0.25f;

        /// <summary>
        /// Curvature is measured between stations about this far apart on each side, e.g. 8
        /// stations at 0.25 m.
        /// </summary>
        private const float CurvatureStencilMeters = 2f;

        /// <summary>
        /// Parallel per-station arrays: position, unit forward, and signed curvature (1/radius,
        /// positive where the centreline turns left).
        /// </summary>
        private readonly Vector2[] _points;
        private readonly Vector2[] _forwards;
        private readonly float[] _curvature;
        /// <summary>
        /// Spatial hash over the samples: _bucketHead holds the first sample index in each bucket
        /// (−1 when empty), and _bucketNext links each sample to the next one in the same bucket,
        /// ending at −1.
        /// </summary>
        private readonly int[] _bucketHead;
        private readonly int[] _bucketNext;
        private readonly float _bucketSize;
        private readonly int _bucketColumns;
        private readonly int _bucketRows;
        private readonly Vector2 _bucketOrigin;

        private TrackRibbon(
            Vector2[] points, Vector2[] forwards, float[] curvature,
            float widthMeters, float sampleSpacingMeters, bool closed)
        {
            _points = points;
            _forwards = forwards;
            _curvature = curvature;
            IsClosed = closed;
            SampleSpacingMeters = sampleSpacingMeters;
            WidthMeters = widthMeters;
            // A closed lap has as many segments as stations because the last station joins the
            // first; an open ribbon has one fewer. For example, 400 stations at 0.25 m give 100 m
            // closed or 99.75 m open.
            LengthMeters = (closed ? points.Length : points.Length - 1) * sampleSpacingMeters;

            // The loop keeps the largest absolute curvature; its reciprocal is the tightest
            // radius, and a ribbon with zero curvature everywhere reports infinity.
            var minimum = 0f;
            for (var i = 0; i < curvature.Length; i++)
                minimum = Mathf.Max(minimum, Mathf.Abs(curvature[i]));
            MinimumRadiusMeters = minimum > 0f ? 1f / minimum : float.PositiveInfinity;

            // Buckets are at least 4 m and one metre wider than the track, e.g. 13 m for a 12 m
            // track, so any point within one bucket of a sample finds it in TryProject's 3×3
            // search.
            _bucketSize = Mathf.Max(4f, WidthMeters + 1f);
            var min = points[0];
            var max = points[0];
            for (var i = 1; i < points.Length; i++)
            {
                min = Vector2.Min(min, points[i]);
                max = Vector2.Max(max, points[i]);
            }
            // The origin sits one bucket below the minimum, and the +3 leaves a spare column and
            // row on each side, so samples never fall into an edge bucket.
            _bucketOrigin = min - new Vector2(_bucketSize, _bucketSize);
            _bucketColumns = Mathf.Max(1, Mathf.CeilToInt((max.x - min.x) / _bucketSize) + 3);
            _bucketRows = Mathf.Max(1, Mathf.CeilToInt((max.y - min.y) / _bucketSize) + 3);
            _bucketHead = new int[_bucketColumns * _bucketRows];
            _bucketNext = new int[points.Length];
            for (var i = 0; i < _bucketHead.Length; i++) _bucketHead[i] = -1;
            // Each sample is pushed onto the front of its bucket's list, so lists run from the
            // highest sample index down.
            for (var i = 0; i < points.Length; i++)
            {
                var bucket = BucketOf(points[i]);
                _bucketNext[i] = _bucketHead[bucket];
                _bucketHead[bucket] = i;
            }
        }

        public float LengthMeters { get; }
        public bool IsClosed { get; }
        public float WidthMeters { get; }
        public float HalfWidthMeters => WidthMeters * 0.5f;
        public float SampleSpacingMeters { get; }
        public int SampleCount => _points.Length;

        public float MinimumRadiusMeters { get; }
        /// <summary>
        /// True when the tightest bend is no wider than half the track. The inner edge then reaches
        /// or passes the centre of curvature, and offsets on that side overlap.
        /// </summary>
        public bool FoldsOverItself => MinimumRadiusMeters <= HalfWidthMeters;

        /// <summary>
        /// Builds from the first layout whose Id matches, or from the very first layout when
        /// layoutId is null or empty. Returns null for a null geometry, when nothing matches, or
        /// when Build rejects the layout.
        /// </summary>
        public static TrackRibbon For(TrackGeometry geometry, string layoutId)
        {
            if (geometry == null) return null;
            for (var i = 0; i < geometry.Layouts.Count; i++)
            {
                var layout = geometry.Layouts[i];
                if (string.IsNullOrEmpty(layoutId) || layout.Id == layoutId)
                    return Build(layout.Measurement, layout.WidthMetres,
                        DefaultSampleSpacingMeters, layout.ClosedLap);
            }
            return null;
        }

        public static TrackRibbon Build(
            IReadOnlyList<Vector2> centreline, float widthMeters,
            float sampleSpacingMeters = DefaultSampleSpacingMeters, bool closed = true)
        {
            if (centreline == null || centreline.Count < 3 || widthMeters <= 0f || sampleSpacingMeters <= 0f)
                return null;

            var smooth = closed
                ? TrackCurve.ResampleClosed(centreline, sampleSpacingMeters)
                : TrackCurve.ResampleOpen(centreline, sampleSpacingMeters);
            var length = TrackMeasure.PolylineLength(smooth, closed);
            // Curves no longer than three spacings are rejected, e.g. 0.75 m or less at the
            // default spacing.
            if (length <= sampleSpacingMeters * 3f) return null;

            // The length is rounded to a whole segment count and the spacing is stretched to fit:
            // a 100.1 m lap at 0.25 m gives 400 segments of 0.25025 m.
            var sourceSegments = Mathf.Max(3, Mathf.RoundToInt(length / sampleSpacingMeters));
            var spacing = length / sourceSegments;
            var stations = closed ? sourceSegments : sourceSegments + 1;
            var points = ResampleUniform(smooth, stations, spacing, closed);

            var forwards = new Vector2[stations];
            // Forward is the normalised central difference of the two neighbours, clamped at open
            // ends and wrapped on laps; a zero difference falls back to +X.
            for (var i = 0; i < stations; i++)
            {
                var step = points[Neighbour(i + 1, stations, closed)] - points[Neighbour(i - 1, stations, closed)];
                forwards[i] = step.sqrMagnitude > 0f ? step.normalized : new Vector2(1f, 0f);
            }

            // At the first and last station of an open ribbon, the clamped neighbour coincides
            // with the station itself, so Menger returns 0 there.
            var stencil = Mathf.Max(1, Mathf.RoundToInt(CurvatureStencilMeters / spacing));
            var curvature = new float[stations];
            for (var i = 0; i < stations; i++)
            {
                curvature[i] = Menger(
                    points[Neighbour(i - stencil, stations, closed)],
                    points[i],
                    points[Neighbour(i + stencil, stations, closed)]);
            }

            return new TrackRibbon(points, forwards, curvature, widthMeters, spacing, closed);
        }

        /// <summary>
        /// Signed curvature of the circle through three points: twice their cross product over the
        /// product of the three side lengths. It is 0 when the points are collinear or coincident.
        /// Example: (−1,0), (0,1), (1,0) gives cross −2 and denominator √2·√2·2 = 4, so −1, a right
        /// turn of radius 1.
        /// </summary>
        private static float Menger(Vector2 back, Vector2 at, Vector2 ahead)
        {
            var a = at - back;
            var b = ahead - at;
            var c = ahead - back;
            var cross = a.x * b.y - a.y * b.x;
            var denominator = a.magnitude * b.magnitude * c.magnitude;
            return denominator > 0f ? 2f * cross / denominator : 0f;
        }

        /// <summary>
        /// Wraps an index around a closed lap, where the double modulo handles negatives (−1 of 400
        /// becomes 399), or clamps it to the ends of an open one.
        /// </summary>
        private static int Neighbour(int index, int count, bool closed)
        {
            if (!closed) return Mathf.Clamp(index, 0, count - 1);
            return ((index % count) + count) % count;
        }

        /// <summary>
        /// Places count points step apart by arc length along the polyline, starting at its first
        /// vertex; carried is how far along the current segment the previous point lies. Needs at
        /// least two vertices.
        /// </summary>
        private static Vector2[] ResampleUniform(IReadOnlyList<Vector2> centreline, int count, float step, bool closed)
        {
            var result = new Vector2[count];
            var segment = 0;
            var segmentCount = centreline.Count;
            var carried = 0f;
            var from = centreline[0];
            var to = centreline[1 % segmentCount];
            var lengthOfSegment = Vector2.Distance(from, to);
            result[0] = from;

            for (var i = 1; i < count; i++)
            {
                var distance = step;
                // While the step overruns the rest of the current segment, that remainder is spent
                // and the walk moves on; zero-length segments are passed over this way.
                while (distance > lengthOfSegment - carried)
                {
                    distance -= lengthOfSegment - carried;
                    carried = 0f;
                    segment++;
                    // Once an open line runs out of segments, this point and every later one are
                    // pinned to the final vertex, because carrying the full length gives a
                    // fraction of 1.
                    if (!closed && segment + 1 >= segmentCount)
                    {
                        from = centreline[segmentCount - 2];
                        to = centreline[segmentCount - 1];
                        lengthOfSegment = Vector2.Distance(from, to);
                        carried = lengthOfSegment;
                        distance = 0f;
                        break;
                    }
                    // A closed line wraps to vertex 0, so its last segment is the closing one.
                    from = centreline[segment % segmentCount];
                    to = centreline[(segment + 1) % segmentCount];
                    lengthOfSegment = Vector2.Distance(from, to);
                    if (lengthOfSegment <= 0f) lengthOfSegment = 0f;
                }
                carried += distance;
                result[i] = lengthOfSegment > 0f
                    ? Vector2.LerpUnclamped(from, to, carried / lengthOfSegment)
                    : from;
            }

            return result;
        }

        /// <summary>
        /// Open ribbons clamp s to [0, Length]; closed ones fold it around the lap using C#'s
        /// sign-keeping %. With Length 100, −5 becomes 95 and 250 becomes 50.
        /// </summary>
        public float Wrap(float s)
        {
            if (!IsClosed) return Mathf.Clamp(s, 0f, LengthMeters);
            var wrapped = s % LengthMeters;
            return wrapped < 0f ? wrapped + LengthMeters : wrapped;
        }

        /// <summary>
        /// If the two station forwards cancel to zero, the lower station's forward is returned.
        /// </summary>
        public Vector2 ForwardAt(float s)
        {
            Blend(s, out var index, out var next, out var fraction);
            var lerped = Vector2.LerpUnclamped(_forwards[index], _forwards[next], fraction);
            return lerped.sqrMagnitude > 0f ? lerped.normalized : _forwards[index];
        }

        /// <summary>
        /// Forward rotated a quarter turn anticlockwise, the direction of positive t.
        /// </summary>
        public Vector2 LeftAt(float s)
        {
            var forward = ForwardAt(s);
            return new Vector2(-forward.y, forward.x);
        }

        /// <summary>
        /// The interpolated centre is moved t metres along the left normal of the interpolated
        /// forward; negative t goes right.
        /// </summary>
        public Vector2 PointAt(float s, float t)
        {
            Blend(s, out var index, out var next, out var fraction);
            var centre = Vector2.LerpUnclamped(_points[index], _points[next], fraction);
            var forward = Vector2.LerpUnclamped(_forwards[index], _forwards[next], fraction);
            if (forward.sqrMagnitude > 0f) forward = forward.normalized;
            return centre + new Vector2(-forward.y, forward.x) * t;
        }

        public float CurvatureAt(float s)
        {
            Blend(s, out var index, out var next, out var fraction);
            return Mathf.LerpUnclamped(_curvature[index], _curvature[next], fraction);
        }

        /// <summary>
        /// Area scale of a thin strip at offset t relative to the centreline, since arc length
        /// scales by 1 − t·κ. For a 50 m left bend (κ = 0.02), t = 5 on the inside gives 0.9 and t
        /// = −5 on the outside gives 1.1.
        /// </summary>
        public float AreaFactorAt(float s, float t) => 1f - t * CurvatureAt(s);

        /// <summary>
        /// Converts s into the lower station, the next station and the fraction between them, the
        /// basis of every interpolated query.
        /// </summary>
        private void Blend(float s, out int index, out int next, out float fraction)
        {
            var position = Wrap(s) / SampleSpacingMeters;
            index = Mathf.FloorToInt(position);
            fraction = position - index;
            if (!IsClosed)
            {
                // Past the last station of an open ribbon, that station is held with no blend.
                if (index >= _points.Length - 1)
                {
                    index = _points.Length - 1;
                    fraction = 0f;
                }
                next = Mathf.Min(index + 1, _points.Length - 1);
                return;
            }
            // After float rounding, Wrap can return exactly the lap length, which would point one
            // past the last station; that position maps back to station 0.
            if (index >= _points.Length)
            {
                index = 0;
                fraction = 0f;
            }
            next = (index + 1) % _points.Length;
        }

        private int BucketOf(Vector2 world)
        {
            var column = Mathf.Clamp(Mathf.FloorToInt((world.x - _bucketOrigin.x) / _bucketSize), 0, _bucketColumns - 1);
            var row = Mathf.Clamp(Mathf.FloorToInt((world.y - _bucketOrigin.y) / _bucketSize), 0, _bucketRows - 1);
            return row * _bucketColumns + column;
        }

        /// <summary>
        /// Finds the nearest sample among the point's bucket and its eight neighbours, then
        /// projects exactly onto the two segments that meet at that sample. Returns false only when
        /// those nine buckets hold no sample, leaving s and t at 0.
        /// </summary>
        public bool TryProject(Vector2 world, out float s, out float t)
        {
            s = 0f;
            t = 0f;
            var column = Mathf.Clamp(Mathf.FloorToInt((world.x - _bucketOrigin.x) / _bucketSize), 0, _bucketColumns - 1);
            var row = Mathf.Clamp(Mathf.FloorToInt((world.y - _bucketOrigin.y) / _bucketSize), 0, _bucketRows - 1);

            var nearest = -1;
            var nearestSquared = float.MaxValue;
            for (var dy = -1; dy <= 1; dy++)
            {
                var bucketRow = row + dy;
                if (bucketRow < 0 || bucketRow >= _bucketRows) continue;
                for (var dx = -1; dx <= 1; dx++)
                {
                    var bucketColumn = column + dx;
                    if (bucketColumn < 0 || bucketColumn >= _bucketColumns) continue;
                    var sample = _bucketHead[bucketRow * _bucketColumns + bucketColumn];
                    while (sample >= 0)
                    {
                        var distance = (_points[sample] - world).sqrMagnitude;
                        if (distance < nearestSquared)
                        {
                            nearestSquared = distance;
                            nearest = sample;
                        }
                        sample = _bucketNext[sample];
                    }
                }
            }
            if (nearest < 0) return false;

            var count = _points.Length;
            // Uses segments nearest−1→nearest and nearest→nearest+1, wrapping on laps. On open
            // ribbons both are clamped inside the polyline, so nearest 0 projects onto segment 0
            // twice.
            var previous = IsClosed ? (nearest - 1 + count) % count : Mathf.Max(0, nearest - 1);
            var next = IsClosed ? nearest : Mathf.Min(nearest, count - 2);
            var forward = Project(previous, world, out var forwardS, out var forwardT);
            var backward = Project(next, world, out var reverseS, out var reverseT);
            // The closer projection wins, and a tie keeps the first one.
            if (forward <= backward)
            {
                s = forwardS;
                t = forwardT;
            }
            else
            {
                s = reverseS;
                t = reverseT;
            }
            return true;
        }

        /// <summary>
        /// Projects onto the segment that starts at index, clamped to its ends, and returns the
        /// squared distance. t is the cross product of the segment direction with the offset
        /// (positive left, as in PointAt), and s is the station distance plus the fraction along:
        /// index 10 with alpha 0.4 at 0.25 m gives 2.6.
        /// </summary>
        private float Project(int index, Vector2 world, out float s, out float t)
        {
            // An open ribbon has no segment starting at its last station.
            if (!IsClosed && index >= _points.Length - 1) index = _points.Length - 2;
            var end = IsClosed ? (index + 1) % _points.Length : index + 1;
            var start = _points[index];
            var segment = _points[end] - start;
            var lengthSquared = segment.sqrMagnitude;
            var alpha = lengthSquared > 0f
                ? Mathf.Clamp01(Vector2.Dot(world - start, segment) / lengthSquared)
                : 0f;
            var projection = start + segment * alpha;
            var offset = world - projection;
            var forward = lengthSquared > 0f ? segment.normalized : _forwards[index];
            t = forward.x * offset.y - forward.y * offset.x;
            s = Wrap((index + alpha) * SampleSpacingMeters);
            return offset.sqrMagnitude;
        }
    }
}
