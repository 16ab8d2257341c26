/*
 * Hands out car views by slot and releases them singly or all together.
 */
namespace MimeLin.Core
{
    public interface ICarViewFactory
    {
        ICarView Acquire(int slot, int teamId, bool isLocalPlayer, string carId);
        void Release(int slot);
        void ReleaseAll();
    }
}
