/*
 * Arena sizes in metres; the derived ones are stored as the floats their sums give, e.g. the wall
 * sits one barrier thickness inside the boundary.
 */
namespace MimeLin.Core
{
    public static class ArenaDimensions
    {
        public const float ScoringHalfExtentMeters = 80f;
        public const float ScoringCornerRadiusMeters = 10f;
        public const float BoundaryHalfExtentMeters = 102.4f;
        public const float BarrierThicknessMeters = 0.45f;
        public const float WallHalfExtentMeters = 101.950005f;
        public const float GroundHalfExtentMeters = 102.4f;
        public const float BoundarySideMeters = 204.8f;
        public const float ScoringSideMeters = 160f;
        /// <summary>
        /// Four straight sides of 160 − 2·10 = 140 plus one full circle of radius 10: 560 +
        /// 62.83185.
        /// </summary>
        public const float ScoringPerimeterMeters = 622.83185f;
        public const float EscapeWidthMeters = 22.400002f;
    }
}
