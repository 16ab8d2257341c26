/*
 * Names the four states a match connection can be in.
 */
namespace MimeLin.Client.Session
{
    public enum MatchConnectionState
    {
        Idle,
        Connecting,
        Connected,
        Disconnected
    }
}
