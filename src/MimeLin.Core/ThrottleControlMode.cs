/*
 * Throttle input kind: Simple as the zero default, or Analog.
 */
namespace MimeLin.Core
{
    public enum ThrottleControlMode
    {
        Simple = 0,
        Analog = 1,
    }
}
