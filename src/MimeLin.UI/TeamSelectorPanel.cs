/*
 * Two buttons that show and set which team the car paints for. Configure stores the director and
 * builds the panel. Choose goes through the director's ToggleTeam, which swaps teams, so it calls
 * it only when the pressed team is not already active. Refresh runs on every frame and recolours
 * the buttons only when the controller's active team differs from the one last shown.
 */
using MimeLin.Paint.Ownership;
using MimeLin.Prototype;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// Which team the car paints for: the active team's button is lit, pressing the other swaps.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TeamSelectorPanel : MonoBehaviour
    {
        public const float Width = 250f;
        public const float Height = 104f;

        private PrototypeDirector _director;
        private Button _teamA;
        private Button _teamB;
        private PaintOwner _shown = PaintOwner.None;

        public void Configure(PrototypeDirector director)
        {
            _director = director;
            Build();
        }

        private void Build()
        {
            UiFactory.ClearChildren(transform);
            UiFactory.CreatePanel(transform, "Background", 0f, 0f, Width, Height);
            UiFactory.CreateText(transform, "Title", "TEAM", 10f, 8f, 230f, 20f, fontSize: 15);
            _teamA = UiFactory.CreateButton(transform, "TeamAButton", "Team A", 10f, 40f, 110f, 48f,
                () => Choose(PaintOwner.TeamA));
            _teamB = UiFactory.CreateButton(transform, "TeamBButton", "Team B", 130f, 40f, 110f, 48f,
                () => Choose(PaintOwner.TeamB));
            // Resetting to None makes the first Refresh colour the freshly built buttons,
            // whichever team is active.
            _shown = PaintOwner.None;
            Refresh();
        }

        private void Choose(PaintOwner team)
        {
            if (_director == null || _director.TeamController == null) return;
            // Pressing the already active team's button does nothing, since a toggle would swap
            // away from it.
            if (_director.TeamController.ActiveTeam != team) _director.ToggleTeam();
            Refresh();
        }

        // Tab swaps the team too, so the lit button follows the controller.
        private void Update()
        {
            Refresh();
        }

        private void Refresh()
        {
            if (_teamA == null || _director == null || _director.TeamController == null) return;
            PaintOwner active = _director.TeamController.ActiveTeam;
            // Unchanged teams skip the recolouring, which keeps the per-frame call cheap.
            if (active == _shown) return;
            _shown = active;
            // An active team that is neither A nor B leaves both buttons in the normal colour.
            _teamA.targetGraphic.color = active == PaintOwner.TeamA ? UiFactory.ButtonSelected : UiFactory.ButtonNormal;
            _teamB.targetGraphic.color = active == PaintOwner.TeamB ? UiFactory.ButtonSelected : UiFactory.ButtonNormal;
        }
    }
}
