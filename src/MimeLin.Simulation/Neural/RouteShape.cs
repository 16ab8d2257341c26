using MimeLin.Core.Tracks;
using MimeLin.Simulation.Course;
using UnityEngine;

namespace MimeLin.Simulation.Neural
{
    /// <summary>
    /// How the rest of a recorded route looks from this car, in its own terms:
    /// the offset from the centerline, the heading against the route, and a row
    /// of points ahead in the car's frame.
    /// </summary>
    public sealed class RouteShape
    {
        public const int DefaultPoints = 8;
        public const float DefaultReachMeters = 60f;

        private readonly CourseRoute _route;
        private readonly int _points;
        private readonly float _reach;

        public RouteShape(CourseRoute route, int points = DefaultPoints, float reachMeters = DefaultReachMeters)
        {
            _route = route;
            _points = Mathf.Max(1, points);
            _reach = Mathf.Max(1f, reachMeters);
        }

        /// <summary>Number of values returned: offset, heading, then the points.</summary>
        public int Length => 2 + 2 * _points;

        public int Points => _points;
        public float ReachMeters => _reach;

        /// <summary>
        /// Writes the shape. With no route from here the shape is all zeros: offset
        /// central, heading square, no line ahead. The route of `progress` is used
        /// when there is one; the route given at construction is the fallback.
        /// </summary>
        public void Read(in CarState state, CourseProgress progress, float[] into, int at)
        {
            // Cleared first, so every early return below leaves zeros.
            for (int k = 0; k < Length; k++) into[at + k] = 0f;

            CourseRoute route = progress?.Route ?? _route;
            if (route == null || progress == null) return;
            TrackRibbon road = route.Ribbon;
            if (road == null || road.HalfWidthMeters <= 0f) return;

            // For example, 1.5 m off a 3 m half-width reads 0.5. Anywhere off the road reads ±1.
            into[at] = Mathf.Clamp(progress.OffsetMeters / road.HalfWidthMeters, -1f, 1f);
            // The euler yaw runs 0..360, and DeltaAngle folds the wrap. Past ±90° from the route
            // the value saturates.
            into[at + 1] = Mathf.Clamp(
                Mathf.DeltaAngle(route.HeadingDegreesAt(progress.StationMeters), Heading(in state)) / 90f,
                -1f, 1f);

            Quaternion inverse = Quaternion.Inverse(state.Rotation);
            float station = progress.StationMeters;
            // With the defaults the points are 7.5 m apart, out to 60 m.
            float step = _reach / _points;
            for (int k = 0; k < _points; k++)
            {
                float along = station + step * (k + 1);
                // On an open route, points past the end pile up on its last point.
                along = route.IsClosed ? route.Wrap(along) : Mathf.Min(along, route.LengthMeters);
                Vector3 ahead = inverse * (route.PointAt(along, 0f) - state.Position);
                // In the car's frame x is sideways and z is ahead, both scaled by the reach.
                into[at + 2 + k * 2] = Mathf.Clamp(ahead.x / _reach, -1f, 1f);
                into[at + 3 + k * 2] = Mathf.Clamp(ahead.z / _reach, -1f, 1f);
            }
        }

        private static float Heading(in CarState state)
        {
            return state.Rotation.eulerAngles.y;
        }
    }
}
