/*
 * Tags what supplied a drive intent; None is the zero default.
 */
namespace MimeLin.Core
{
    public enum DriveIntentSource
    {
        None = 0,
        Steering = 1,
        PowerOver = 2,
        Hydro = 3,
    }
}
