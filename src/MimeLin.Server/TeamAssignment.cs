using System;

namespace MimeLin.Server
{
    // Which side of the match a seat is on.
    public enum TeamId : byte
    {
        None = 0,
        Blue = 1,
        Red = 2,
    }

    // A fixed roster of `MaxPlayers` slots split into sides of `TeamSize`.
    //
    // Kept apart from Unity so the balancing can be tested without standing
    // up a transport or a simulation.
    public sealed class TeamAssignment
    {
        private readonly TeamId[] _slotTeam;
        private readonly bool[] _slotTaken;

        public TeamAssignment(int maxPlayers, int teamCount, int teamSize)
        {
            if (maxPlayers <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxPlayers));
            }

            if (teamCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(teamCount));
            }

            if (teamSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(teamSize));
            }

            // For example, 2 teams of 4 can hold 8 players, while 9 throws here.
            if (teamCount * teamSize < maxPlayers)
            {
                throw new ArgumentException(
                    string.Format("{0} teams of {1} cannot hold {2} players.", teamCount, teamSize, maxPlayers),
                    nameof(maxPlayers));
            }

            MaxPlayers = maxPlayers;
            TeamCount = teamCount;
            TeamSize = teamSize;
            _slotTeam = new TeamId[maxPlayers];
            _slotTaken = new bool[maxPlayers];
        }

        public int MaxPlayers { get; }
        public int TeamCount { get; }
        public int TeamSize { get; }
        public int TakenSlots { get; private set; }
        public bool IsFull => TakenSlots >= MaxPlayers;

        public TeamId TeamOf(int slot)
        {
            // No bounds check: an out-of-range slot throws here, unlike IsTaken.
            return _slotTaken[slot] ? _slotTeam[slot] : TeamId.None;
        }

        // True when `slot` is in range and has a seat taken.
        public bool IsTaken(int slot)
        {
            return slot >= 0 && slot < MaxPlayers && _slotTaken[slot];
        }

        public int CountOn(TeamId team)
        {
            int count = 0;
            for (int i = 0; i < MaxPlayers; i++)
            {
                if (_slotTaken[i] && _slotTeam[i] == team)
                {
                    count++;
                }
            }

            return count;
        }

        // Gives a new connection the first free slot on the emptier side,
        // blue when they are level. Returns false when the room is full or
        // neither side has room.
        public bool TryAssign(out int slot, out TeamId team)
        {
            slot = -1;
            team = TeamId.None;
            if (IsFull)
            {
                return false;
            }

            int blue = CountOn(TeamId.Blue);
            int red = CountOn(TeamId.Red);
            // Ties go to blue: blue 2 against red 2 picks blue, and blue 3 against red 2 picks
            // red.
            team = blue <= red ? TeamId.Blue : TeamId.Red;
            // If both Blue and Red are at TeamSize the call fails even while IsFull is false. This
            // can happen when MaxPlayers exceeds two sides' worth of seats.
            if (CountOn(team) >= TeamSize)
            {
                team = team == TeamId.Blue ? TeamId.Red : TeamId.Blue;
                if (CountOn(team) >= TeamSize)
                {
                    team = TeamId.None;
                    return false;
                }
            }

            // Takes the lowest free index, so a released slot is reused before higher ones.
            for (int i = 0; i < MaxPlayers; i++)
            {
                if (!_slotTaken[i])
                {
                    slot = i;
                    _slotTaken[i] = true;
                    _slotTeam[i] = team;
                    TakenSlots++;
                    return true;
                }
            }

            team = TeamId.None;
            return false;
        }

        // Reserves a given slot for a given team.
        //
        // Returns false rather than overflowing: a full team is refused, never
        // shuffled.
        public bool TryReserve(int slot, TeamId team)
        {
            // None is refused, and a taken slot is refused rather than overwritten.
            if (slot < 0 || slot >= MaxPlayers || team == TeamId.None || _slotTaken[slot])
            {
                return false;
            }

            if (CountOn(team) >= TeamSize)
            {
                return false;
            }

            _slotTaken[slot] = true;
            _slotTeam[slot] = team;
            TakenSlots++;
            return true;
        }

        // Moves a player to the named side, reporting whether anything changed.
        //
        // The same refusal rule as reserving: never move someone into a side
        // that is already at capacity.
        public bool TryMove(int slot, TeamId team)
        {
            if (slot < 0 || slot >= MaxPlayers || !_slotTaken[slot] || team == TeamId.None)
            {
                return false;
            }

            // A move to the current side returns false, the same answer as a refusal.
            if (_slotTeam[slot] == team)
            {
                return false;
            }

            // The slot is on the other side, so this count excludes it.
            if (CountOn(team) >= TeamSize)
            {
                return false;
            }

            // A move leaves TakenSlots unchanged.
            _slotTeam[slot] = team;
            return true;
        }

        // Where this seat stands among its own team's seats, in slot order.
        public int IndexWithinTeam(int slot)
        {
            if (!IsTaken(slot))
            {
                return -1;
            }

            TeamId team = _slotTeam[slot];
            int index = 0;
            // Blue in slots 0, 2 and 5 gives slot 5 an index of 2.
            for (int i = 0; i < slot; i++)
            {
                if (_slotTaken[i] && _slotTeam[i] == team)
                {
                    index++;
                }
            }

            return index;
        }

        // Which seats are on a side, as a bit per slot. Only the first
        // sixteen slots fit a short.
        public ushort SeatMaskOf(TeamId team)
        {
            int mask = 0;
            // Seats in slot 16 and above are left out without notice. Blue in slots 0 and 3 gives
            // a mask of 9.
            for (int slot = 0; slot < MaxPlayers && slot < 16; slot++)
            {
                if (_slotTaken[slot] && _slotTeam[slot] == team)
                {
                    mask |= 1 << slot;
                }
            }

            return (ushort)mask;
        }

        public void Release(int slot)
        {
            // Releasing a free or out-of-range slot does nothing, so a double release cannot drive
            // TakenSlots below zero.
            if (slot < 0 || slot >= MaxPlayers || !_slotTaken[slot])
            {
                return;
            }

            _slotTaken[slot] = false;
            // Cleared so a later TeamOf or CountOn never sees the old side.
            _slotTeam[slot] = TeamId.None;
            TakenSlots--;
        }
    }
}
