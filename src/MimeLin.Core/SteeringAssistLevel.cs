/*
 * Steering assist strength: Off as zero, Weak or Strong.
 */
namespace MimeLin.Core
{
    public enum SteeringAssistLevel
    {
        Off = 0,
        Weak = 1,
        Strong = 2,
    }
}
