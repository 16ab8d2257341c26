using System;
using UnityEngine;

namespace MimeLin.Paint.Geometry
{
    /// <summary>
    /// Planar pose of a drift tube's footprint in world space. Position is expressed on
    /// the X/Z scoring plane (in metres) and yaw is clockwise rotation around world
    /// up (Y), measured in degrees from the arena's forward (+Z) axis.
    /// </summary>
    public readonly struct FootprintPose
    {
        /// <summary>
        /// Holds world X in x and world Z in y.
        /// </summary>
        public readonly Vector2 Position;
        public readonly float YawDegrees;

        public FootprintPose(Vector2 position, float yawDegrees)
        {
            Position = position;
            YawDegrees = yawDegrees;
        }

        public FootprintPose(float x, float z, float yawDegrees)
        {
            Position = new Vector2(x, z);
            YawDegrees = yawDegrees;
        }

        /// <summary>
        /// Linear interpolation between two poses, choosing the shorter angular
        /// path around the full circle when interpolating yaw so a left/right heading
        /// change never wraps the long way around.
        /// </summary>
        public static FootprintPose Lerp(FootprintPose from, FootprintPose to, float t)
        {
            // DeltaAngle gives the signed shortest difference in [-180, 180]. The result is not
            // normalised: 350 to 10 at t = 0.5 gives 360.
            float yaw = from.YawDegrees + Mathf.DeltaAngle(from.YawDegrees, to.YawDegrees) * t;
            return new FootprintPose(Vector2.Lerp(from.Position, to.Position, t), yaw);
        }

        public override string ToString() => $"({Position.x:F3}, {Position.y:F3}) yaw {YawDegrees:F2}°";
    }

    /// <summary>
    /// Builds the ground footprint of an oriented rectangle in Unity metres. Corners
    /// are emitted in clockwise order on X/Z.
    /// </summary>
    public static class FootprintGeometry
    {
        public const int CornerCount = 4;

        /// <summary>Fills the supplied buffer (at least four entries) with world corners.</summary>
        public static void ComputeCorners(in FootprintPose pose, float length, float width, Vector2[] corners)
        {
            // Throws rather than filling a short buffer partially.
            if (corners == null || corners.Length < CornerCount)
                throw new ArgumentException("Expected an array of at least four corners.", nameof(corners));

            // Length runs along the heading and width across it.
            float half = length * 0.5f;
            float halfWidth = width * 0.5f;
            float radians = pose.YawDegrees * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);

            // The rectangle is centred on the pose position.
            Vector2 forward = new Vector2(sin, cos);
            // Perpendicular to forward. At yaw 0 it points along +X.
            Vector2 right = new Vector2(cos, -sin);
            Vector2 forwardOffset = forward * half;
            Vector2 widthOffset = right * halfWidth;

            // The order is front-left, front-right, rear-right, rear-left. At the origin with yaw
            // 0, length 2 and width 1, this gives (-0.5,1), (0.5,1), (0.5,-1), (-0.5,-1).
            corners[0] = pose.Position + forwardOffset - widthOffset;
            corners[1] = pose.Position + forwardOffset + widthOffset;
            corners[2] = pose.Position - forwardOffset + widthOffset;
            corners[3] = pose.Position - forwardOffset - widthOffset;
        }

        public static Vector2[] ComputeCorners(in FootprintPose pose, float length, float width)
        {
            // Allocates a new array on every call. Use the buffer overload on hot paths.
            var corners = new Vector2[CornerCount];
            ComputeCorners(in pose, length, width, corners);
            return corners;
        }

        /// <summary>Returns the tube footprint as a Clipper 2 path (integer quantised metres).</summary>
        public static Clipper2Lib.Path64 ToPath(in FootprintPose pose, float length, float width)
        {
            var corners = ComputeCorners(in pose, length, width);
            var path = new Clipper2Lib.Path64(CornerCount);
            for (int index = 0; index < CornerCount; index++)
                path.Add(GeometryScale.ToClipper(corners[index]));
            return path;
        }

        /// <summary>
        /// Greatest corner travel between two poses. Used to decide how finely a swept
        /// segment must be subdivided before constructing the hull.
        /// </summary>
        public static float MaximumCornerDisplacement(in FootprintPose from, in FootprintPose to, float length, float width)
        {
            // Corners are matched by index, so turning counts as travel. A 180° spin in place with
            // length 2 and width 1 moves each corner about 2.24 m.
            var fromCorners = ComputeCorners(in from, length, width);
            var toCorners = ComputeCorners(in to, length, width);
            float maximum = 0f;
            for (int index = 0; index < CornerCount; index++)
            {
                float displacement = Vector2.Distance(fromCorners[index], toCorners[index]);
                if (displacement > maximum) maximum = displacement;
            }
            return maximum;
        }
    }
}
