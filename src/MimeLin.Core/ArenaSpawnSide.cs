/*
 * A two-valued arena side, with West as 0 and East as 1.
 */
namespace MimeLin.Core
{
    public enum ArenaSpawnSide
    {
        West = 0,
        East = 1,
    }
}
