/*
 * Contract for showing a round-trip ping in milliseconds, or an offline state.
 */
namespace MimeLin.Core
{
    public interface IConnectionQualityView
    {
        void ShowPing(double roundTripMilliseconds);
        void ShowOffline();
    }
}
