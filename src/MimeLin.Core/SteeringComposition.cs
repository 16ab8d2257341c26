/*
 * How steering is composed: Blend as the zero default, or Reference.
 */
namespace MimeLin.Core
{
    public enum SteeringComposition
    {
        Blend = 0,
        Reference = 1,
    }
}
