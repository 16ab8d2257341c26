/*
 * Traction control strength: Off as zero, Weak or Strong.
 */
namespace MimeLin.Core
{
    public enum TractionControlLevel
    {
        Off = 0,
        Weak = 1,
        Strong = 2,
    }
}
