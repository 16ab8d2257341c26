using System;
using Clipper2Lib;
using UnityEngine;

namespace MimeLin.Paint.Geometry
{
    /// <summary>
    /// Single authoritative conversion between Unity metres and the deterministic
    /// Clipper 2 integer coordinate grid.
    /// </summary>
    public static class GeometryScale
    {
        /// <summary>
        /// A millimetre grid. Changing it rescales every stored path and area.
        /// </summary>
        public const double UnitsPerMeter = 1000d;
        public const double SquareUnitsPerSquareMeter = UnitsPerMeter * UnitsPerMeter;

        /// <summary>Converts a point on the X/Z scoring plane to Clipper's integer grid.</summary>
        public static Point64 ToClipper(float unityX, float unityZ)
        {
            // Math.Round rounds midpoints to even by default.
            return new Point64(
                (long)Math.Round(unityX * UnitsPerMeter),
                (long)Math.Round(unityZ * UnitsPerMeter));
        }

        public static Point64 ToClipper(Vector2 planarPosition) => ToClipper(planarPosition.x, planarPosition.y);

        public static Vector2 ToUnity(Point64 point)
        {
            // Divides in double before narrowing to float.
            return new Vector2((float)(point.X / UnitsPerMeter), (float)(point.Y / UnitsPerMeter));
        }

        public static long MetersToUnits(double meters) => (long)Math.Round(meters * UnitsPerMeter);

        public static double UnitsToMeters(long units) => units / UnitsPerMeter;

        /// <summary>
        /// Example: 2,500,000 square units is 2.5 m².
        /// </summary>
        public static double AreaToSquareMeters(double areaInSquareUnits) => areaInSquareUnits / SquareUnitsPerSquareMeter;

        /// <summary>Absolute polygon area in square Unity metres.</summary>
        public static double PathAreaSquareMeters(Path64 path)
        {
            if (path == null || path.Count < 3) return 0d;
            // The absolute value makes the result independent of winding order.
            return AreaToSquareMeters(Math.Abs(Clipper.Area(path)));
        }

        /// <summary>Absolute sum of signed polygon areas in square Unity metres.</summary>
        public static double PathsAreaSquareMeters(Paths64 paths)
        {
            if (paths == null || paths.Count == 0) return 0d;
            double areaInUnitsSquared = 0d;
            // Signed areas are summed, so holes wound opposite to their outer path subtract before
            // the absolute value is taken.
            foreach (Path64 path in paths) areaInUnitsSquared += Clipper.Area(path);
            return AreaToSquareMeters(Math.Abs(areaInUnitsSquared));
        }
    }
}
