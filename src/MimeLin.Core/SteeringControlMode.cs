/*
 * Steering input kind: Digital as the zero default, or Analog.
 */
namespace MimeLin.Core
{
    public enum SteeringControlMode
    {
        Digital = 0,
        Analog = 1,
    }
}
