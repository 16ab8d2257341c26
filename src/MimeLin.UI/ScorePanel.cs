/*
 * Fills two team lines and a status line, either from the local director's scoreboard or from a
 * networked match that pushes its figures through ShowMatch. Configure must run first, because it
 * builds the texts; before that, Update and the Show methods change no text. _networked chooses
 * the source: ShowMatch sets it and Refresh then returns early, so local scores never overwrite a
 * match. ShowNoMatch clears it. Each frame, Update follows the ScoreHud switch and refreshes at
 * most once per quarter second.
 */
using MimeLin.Core;
using MimeLin.Paint.Ownership;
using MimeLin.Paint.Rendering;
using MimeLin.Paint.Scoring;
using MimeLin.Prototype;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// The score strip along the top: each team's painted area and share of the paint, and which
    /// team the car paints for. Hidden while the efficiency panel has the score HUD switched off.
    /// During a networked match it shows the match's areas and clock instead.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ScorePanel : MonoBehaviour, IMatchScoreView
    {
        public const float Width = 588f;
        public const float Height = 84f;

        private const float RefreshSeconds = 0.25f;

        private PrototypeDirector _director;
        private GameObject _content;
        private Text _teamA;
        private Text _teamB;
        private Text _status;
        private float _sinceRefresh;
        private bool _networked;

        public void Configure(PrototypeDirector director)
        {
            _director = director;
            Build();
        }

        private void Build()
        {
            UiFactory.ClearChildren(transform);
            _content = UiFactory.CreatePanel(transform, "Background", 0f, 0f, Width, Height).gameObject;
            _teamA = UiFactory.CreateText(_content.transform, "TeamA", string.Empty, 12f, 8f, 276f, 36f, 20);
            _teamB = UiFactory.CreateText(_content.transform, "TeamB", string.Empty, 300f, 8f, 276f, 36f, 20,
                TextAnchor.UpperRight);
            _status = UiFactory.CreateText(_content.transform, "Status", string.Empty, 12f, 52f, 564f, 24f, 14);
            _status.color = HudTheme.TextSecondary;
            Refresh();
        }

        private void Update()
        {
            if (_content == null) return;
            // Comparing first means SetActive is called only when the switch changes, not on every
            // frame.
            if (_content.activeSelf != PerformanceFlags.ScoreHud) _content.SetActive(PerformanceFlags.ScoreHud);

            // Unscaled time keeps the refresh going even when game time is slowed or paused.
            _sinceRefresh += Time.unscaledDeltaTime;
            // The timer keeps counting while the HUD is hidden, so the first frame after it shows
            // again refreshes at once.
            if (!PerformanceFlags.ScoreHud || _sinceRefresh < RefreshSeconds) return;
            _sinceRefresh = 0f;
            Refresh();
        }

        public void ShowMatch(float blueAreaSquareMetres, float redAreaSquareMetres, float claimableAreaSquareMetres,
            int elapsedSeconds, int remainingSeconds)
        {
            // Set before the null check, so match mode holds even if the panel is built later.
            _networked = true;
            if (_content == null) return;
            // With blue at 30 m² and red at 10 m², painted is 40, so the shares are 75% and 25%.
            // With nothing painted, both shares are 0 instead of a division by zero.
            float painted = blueAreaSquareMetres + redAreaSquareMetres;
            _teamA.text = Line("BLUE", blueAreaSquareMetres, painted > 0f ? blueAreaSquareMetres / painted : 0f);
            _teamA.color = HudTheme.TeamColour(1);
            _teamB.text = Line("RED", redAreaSquareMetres, painted > 0f ? redAreaSquareMetres / painted : 0f);
            _teamB.color = HudTheme.TeamColour(2);
            // Remaining seconds are split into minutes and zero-padded seconds: 125 shows as "2:05
            // left".
            _status.text = string.Format("{0}:{1:00} left   arena {2:F0} m²", remainingSeconds / 60, remainingSeconds % 60,
                claimableAreaSquareMetres);
        }

        public void ShowNoMatch()
        {
            _networked = false;
            if (_content != null) Refresh();
        }

        private void Refresh()
        {
            if (_networked) return;
            PaintScoreboard score = _director != null ? _director.Scoreboard : null;
            ActiveTeamController teams = _director != null ? _director.TeamController : null;
            // Without a director, scoreboard or team controller, the texts keep whatever they last
            // showed.
            if (score == null || teams == null) return;

            TeamPalette palette = teams.Palette;
            _teamA.text = Line("TEAM A", score.TeamAArea, score.ShareOfPainted(PaintOwner.TeamA));
            _teamA.color = palette.ColorOf(PaintOwner.TeamA);
            _teamB.text = Line("TEAM B", score.TeamBArea, score.ShareOfPainted(PaintOwner.TeamB));
            _teamB.color = palette.ColorOf(PaintOwner.TeamB);
            _status.text = "painting " + Name(teams.ActiveTeam) + "   leader " + Name(score.Leader)
                           + string.Format("   arena {0:F0} m²", score.ScoringArea);
        }

        private static string Line(string team, double area, double share)
        {
            // P0 rounds the share to a whole percent, so 0.753 shows as 75%.
            return string.Format("{0}  {1:F1} m²  {2:P0}", team, area, share);
        }

        private static string Name(PaintOwner owner)
        {
            switch (owner)
            {
                case PaintOwner.TeamA: return "Team A";
                case PaintOwner.TeamB: return "Team B";
                default: return "—";
            }
        }
    }
}
