/*
 * Numbers fourteen match states 0 to 13; explicit values keep each number fixed even if members
 * are reordered.
 */
namespace MimeLin.Server
{
    public enum MatchState
    {
        Allocating = 0,
        Starting = 1,
        Ready = 2,
        AcceptingPlayers = 3,
        Countdown = 4,
        Running = 5,
        Finishing = 6,
        ResultCommitted = 7,
        Terminating = 8,
        StartFailed = 9,
        PlayerTimeout = 10,
        ServerTimeout = 11,
        Crashed = 12,
        Aborted = 13,
    }
}
