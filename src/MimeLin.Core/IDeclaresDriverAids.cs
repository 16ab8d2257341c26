/*
 * Declares a steering assist, which may be null, and a traction control level.
 */
namespace MimeLin.Core
{
    public interface IDeclaresDriverAids
    {
        SteeringAssist.Settings? DeclaredAssist { get; }
        TractionControlLevel DeclaredTraction { get; }
    }
}
