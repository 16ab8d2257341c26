using MimeLin.Core;
using MimeLin.Simulation;

namespace MimeLin.Server
{
    // Lifecycle of one connection. Ownership rules:
    //   Connected  -> the next packet from its socket feeds the simulation;
    //   Disconnected -> a neutral car keeps the seat alive, bounded by the
    //     grace period;
    //   Closed     -> the seat is released.
    public enum ConnectionState
    {
        Connecting,
        Connected,
        DisconnectedGracePeriod,
        Closed,
    }

    public sealed class PlayerSession
    {
        // A bot has no socket: the server authors its input and it is ready
        // from the first instant, so a single-player room can start at once.
        public PlayerSession(string playerId, int slot, TeamId team, double nowSeconds, bool isBot = false)
        {
            PlayerId = playerId;
            Slot = slot;
            Team = team;
            State = ConnectionState.Connecting;
            LastSeenSeconds = nowSeconds;
            JoinedAtSeconds = nowSeconds;
            IsBot = isBot;
            // A bot starts ready and ReportReady ignores it, so a bot is always ready.
            IsReady = isBot;
        }

        public string PlayerId { get; }
        public int Slot { get; }
        public bool IsBot { get; }

        // The player's side of the two-team match.
        public TeamId Team { get; private set; }

        // The lobby's ready switch. A bot's switch cannot be changed.
        public bool IsReady { get; private set; }

        public void ReportReady(bool ready)
        {
            if (!IsBot)
            {
                IsReady = ready;
            }
        }

        // Moves the seat to another side.
        public void MoveToTeam(TeamId team)
        {
            Team = team;
        }

        public ConnectionState State { get; private set; }
        public double LastSeenSeconds { get; private set; }
        public double JoinedAtSeconds { get; }
        public double ReconnectDeadlineSeconds { get; private set; }

        // The newest input tick actually applied to the car.
        public Tick LastProcessedInput { get; private set; }
        public Tick LastAcknowledgedSnapshot { get; private set; }
        public int ReconnectCount { get; private set; }

        public void MarkConnected(double nowSeconds)
        {
            State = ConnectionState.Connected;
            LastSeenSeconds = nowSeconds;
            // Zero means no deadline; HasExpired also checks State, so zero is never read as
            // passed.
            ReconnectDeadlineSeconds = 0;
        }

        public void Touch(double nowSeconds)
        {
            LastSeenSeconds = nowSeconds;
        }

        public void RecordProcessedInput(Tick tick)
        {
            // Only a tick that IsAfter the stored one replaces it, so a repeated or out-of-order
            // tick leaves it unchanged.
            if (tick.IsAfter(LastProcessedInput))
            {
                LastProcessedInput = tick;
            }
        }

        public void RecordAcknowledgedSnapshot(Tick tick)
        {
            if (tick.IsAfter(LastAcknowledgedSnapshot))
            {
                LastAcknowledgedSnapshot = tick;
            }
        }

        public void BeginGracePeriod(double nowSeconds, int reconnectWindowSeconds)
        {
            State = ConnectionState.DisconnectedGracePeriod;
            // The deadline is absolute: now 100 with a 30 second window expires at 130, and
            // HasExpired is true from 130 on.
            ReconnectDeadlineSeconds = nowSeconds + reconnectWindowSeconds;
        }

        public void Reconnect(double nowSeconds)
        {
            State = ConnectionState.Connected;
            ReconnectDeadlineSeconds = 0;
            LastSeenSeconds = nowSeconds;
            // Counts reconnects only; the first MarkConnected leaves this at zero.
            ReconnectCount++;
        }

        public void Close()
        {
            State = ConnectionState.Closed;
            ReconnectDeadlineSeconds = 0;
        }

        public bool HasExpired(double nowSeconds)
        {
            return State == ConnectionState.DisconnectedGracePeriod && nowSeconds >= ReconnectDeadlineSeconds;
        }

        // The input the simulation applies for a disconnected seat: for the
        // first two seconds it keeps its last steering and throttle, then it
        // coasts with a neutral input, and after five seconds it brakes to a stop.
        public CarInput DisconnectedInput(in CarInput lastInput, double nowSeconds)
        {
            // Every other state, Closed included, passes the input through untouched.
            if (State != ConnectionState.DisconnectedGracePeriod)
            {
                return lastInput;
            }

            // Measured from the last packet seen, not from when the grace period began. Last seen
            // at 10 and now 13 gives an outage of 3, which is neutral.
            double outage = nowSeconds - LastSeenSeconds;
            if (outage < 2)
            {
                return new CarInput(lastInput.Steer, lastInput.Throttle, 0, 0);
            }

            if (outage < 5)
            {
                return CarInput.Neutral;
            }

            // Fields are zero except the third, which is set to 1.
            return new CarInput(0, 0, 1, 0);
        }
    }
}
