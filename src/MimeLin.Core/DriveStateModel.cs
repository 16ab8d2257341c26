/*
 * Selects a drive state model: Off as zero, Two or Three.
 */
namespace MimeLin.Core
{
    public enum DriveStateModel
    {
        Off = 0,
        Two = 1,
        Three = 2,
    }
}
