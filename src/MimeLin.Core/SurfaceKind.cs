/*
 * Driving surface categories stored one byte each; Asphalt is the zero default.
 */
namespace MimeLin.Core
{
    public enum SurfaceKind : byte
    {
        Asphalt = 0,
        Kerb = 1,
        Grass = 2,
        Barrier = 3,
        Dirt = 4,
        RunoffAsphalt = 5,
        PitLane = 6,
        OutOfBounds = 7,
    }
}
