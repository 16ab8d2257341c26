/*
 * Answers whether a world X/Z position may be painted.
 */
namespace MimeLin.Core
{
    public interface IPaintableRegion
    {
        bool IsPaintable(float worldX, float worldZ);
    }
}
