/*
 * What limits throttle: None as zero, Slip, Cornering or Drift.
 */
namespace MimeLin.Core
{
    public enum ThrottleLimitSource
    {
        None = 0,
        Slip = 1,
        Cornering = 2,
        Drift = 3,
    }
}
