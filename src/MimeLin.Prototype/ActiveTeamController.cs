using MimeLin.Paint.Ownership;
using MimeLin.Paint.Rendering;
using UnityEngine;

namespace MimeLin.Prototype
{
    /// <summary>
    /// The team the training car paints for, and the two team colours. Tab swaps the team.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ActiveTeamController : MonoBehaviour
    {
        [SerializeField] private TeamPalette _palette = new TeamPalette();
        [SerializeField] private PaintOwner _activeTeam = PaintOwner.TeamA;

        public TeamPalette Palette { get { return _palette; } }

        public PaintOwner ActiveTeam { get { return _activeTeam; } }

        /// <summary>The colour the active team paints with.</summary>
        public Color ActiveColor { get { return _palette.ColorOf(_activeTeam); } }

        /// <summary>Swaps between the two teams.</summary>
        public void Toggle()
        {
            // Any value other than TeamA becomes TeamA, so a team left on some other value rejoins
            // the two-team cycle on the first swap.
            _activeTeam = _activeTeam == PaintOwner.TeamA ? PaintOwner.TeamB : PaintOwner.TeamA;
        }
    }
}
