using System;
using System.Collections.Generic;

namespace MimeLin.Server
{
    /// <summary>
    /// The backend match-state chain: a pure transition machine with no
    /// engine dependency, so the full lifecycle — including the failure states — can be
    /// driven and asserted in EditMode without a running room. The room owns one of these.
    /// </summary>
    public sealed class MatchLifecycle
    {
        /// <summary>
        /// Only the states listed here can ever be left. Countdown → AcceptingPlayers is the cancel
        /// path back to the room. Every failure state and ResultCommitted lead only to Terminating,
        /// which has no exits. Fail does not consult this table.
        /// </summary>
        static readonly Dictionary<MatchState, MatchState[]> Allowed = new Dictionary<MatchState, MatchState[]>
        {
            { MatchState.Allocating,       new[] { MatchState.Starting, MatchState.StartFailed, MatchState.Aborted } },
            { MatchState.Starting,         new[] { MatchState.Ready, MatchState.StartFailed, MatchState.Crashed, MatchState.Aborted } },
            { MatchState.Ready,            new[] { MatchState.AcceptingPlayers, MatchState.ServerTimeout, MatchState.Crashed, MatchState.Aborted } },
            { MatchState.AcceptingPlayers, new[] { MatchState.Countdown, MatchState.PlayerTimeout, MatchState.ServerTimeout, MatchState.Crashed, MatchState.Aborted } },
            { MatchState.Countdown,        new[] { MatchState.Running, MatchState.AcceptingPlayers, MatchState.Crashed, MatchState.Aborted } },
            { MatchState.Running,          new[] { MatchState.Finishing, MatchState.Crashed, MatchState.Aborted } },
            { MatchState.Finishing,        new[] { MatchState.ResultCommitted, MatchState.Crashed, MatchState.Aborted } },
            { MatchState.ResultCommitted,  new[] { MatchState.Terminating } },
            { MatchState.Terminating,      new MatchState[0] },

            // Failure states funnel into Terminating for cleanup.
            { MatchState.StartFailed,      new[] { MatchState.Terminating } },
            { MatchState.PlayerTimeout,    new[] { MatchState.Terminating } },
            { MatchState.ServerTimeout,    new[] { MatchState.Terminating } },
            { MatchState.Crashed,          new[] { MatchState.Terminating } },
            { MatchState.Aborted,          new[] { MatchState.Terminating } }
        };

        public MatchState State { get; private set; }

        /// <summary>Fires as (previous, current) on every accepted transition.</summary>
        public event Action<MatchState, MatchState> Transitioned;

        public bool IsTerminal => State == MatchState.Terminating;

        /// <summary>Players may only join while the match is being set up.</summary>
        public bool IsAcceptingPlayers => State == MatchState.AcceptingPlayers || State == MatchState.Countdown;

        /// <summary>True while the simulation should advance. Countdown still counts as
        /// "simulating" so the authoritative world clock starts at countdown, not at race start.</summary>
        public bool IsSimulating => State == MatchState.Countdown || State == MatchState.Running;

        /// <summary>
        /// A state missing from the table, or a target not listed for it, is refused.
        /// </summary>
        public bool CanTransitionTo(MatchState next) =>
            Allowed.TryGetValue(State, out MatchState[] targets) && Array.IndexOf(targets, next) >= 0;

        public bool TryTransitionTo(MatchState next)
        {
            if (!CanTransitionTo(next)) return false;
            MatchState prev = State;
            // State is set before the event fires, so handlers see the new value. A handler that
            // throws leaves the transition already made.
            State = next;
            Transitioned?.Invoke(prev, next);
            return true;
        }

        public void TransitionTo(MatchState next)
        {
            // After a refused attempt, State is still the old state, so the message shows the real
            // source.
            if (!TryTransitionTo(next))
                throw new InvalidOperationException($"Illegal match transition {State} → {next}.");
        }

        /// <summary>Enter a failure state from wherever legal. No-op once already terminal.</summary>
        public void Fail(MatchState errorState)
        {
            // Only the five failure states are accepted; anything else is a caller error.
            if (errorState != MatchState.StartFailed && errorState != MatchState.PlayerTimeout &&
                errorState != MatchState.ServerTimeout && errorState != MatchState.Crashed &&
                errorState != MatchState.Aborted)
                throw new ArgumentException($"{errorState} is not an error state.", nameof(errorState));

            // Any non-terminal state may jump straight into a failure state here, even
            // ResultCommitted. A repeat of the current failure is ignored and raises no second
            // event.
            if (State == errorState || IsTerminal) return;
            MatchState prev = State;
            State = errorState;
            Transitioned?.Invoke(prev, errorState);
        }
    }
}
