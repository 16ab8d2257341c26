/*
 * Shows a finished match's result. Show walks the player entries once, writing a line for each and
 * finding the local player's team. It then picks the headline from the draw flag, the winner and
 * that team, and fills in the two team areas. Leave is the only action.
 */
using System;
using MimeLin.Networking.Protocol;
using MimeLin.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// The verdict of a finished match: who won, each team's area and each
    /// player's share, largest first.
    /// </summary>
    public sealed class ResultScreen : MenuScreen
    {
        private readonly Text _headline;
        private readonly Text _teams;
        private readonly Text _players;

        public event Action LeaveRequested;

        public ResultScreen(Transform parent) : base(parent, "ResultScreen")
        {
            // The scrim is a raycast target, so input stops here and does not reach whatever lies
            // behind the verdict.
            MenuWidgets.Scrim(Root, "Dim", new Color(0.02f, 0.02f, 0.03f, 0.92f)).raycastTarget = true;
            var body = Column(Root, "Result", 0.8f, 620f);
            _headline = MenuWidgets.Label(body, "Headline", string.Empty, 46, HudTheme.TextPrimary);
            _headline.gameObject.AddComponent<LayoutElement>().preferredHeight = 62f;
            _teams = MenuWidgets.Label(body, "Teams", string.Empty, 26, HudTheme.TextPrimary);
            _teams.gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;
            _players = MenuWidgets.Label(body, "Players", string.Empty, 18, HudTheme.TextSecondary,
                TextAnchor.UpperCenter);
            _players.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            MenuWidgets.Button(body, "Leave", "Voltar ao início", HudTheme.MenuControlPrimary,
                () => LeaveRequested?.Invoke(), 104f, 26);
        }

        public void Show(MatchResultPayload result, int localSlot)
        {
            // Stays None if no entry has the local slot. The headline then names the winning team
            // instead of saying Vitória or Derrota.
            byte localTeam = WireTeam.None;
            var lines = new System.Text.StringBuilder();
            foreach (PlayerAreaEntry player in result.Players)
            {
                if (player.Slot == localSlot) localTeam = player.Team;
                // Slots are zero-based, so slot 0 is shown as Jogador 1. The local player's own
                // line is marked.
                lines.Append($"Jogador {player.Slot + 1} · {HudTheme.TeamName(player.Team)} · {player.AreaSquareMeters:F1} m²")
                    .Append(player.Slot == localSlot ? "  (você)\n" : "\n");
            }

            // Checked in order: a draw overrides everything, then an unknown local team gives a
            // neutral winner line, then win or loss by comparing the local team with the winner.
            _headline.text = result.IsDraw ? "Empate"
                : localTeam == WireTeam.None ? $"{HudTheme.TeamName(result.Winner)} venceu"
                : localTeam == result.Winner ? "Vitória!" : "Derrota";
            _teams.text = $"Azul {result.BlueAreaSquareMeters:F1} m²  ·  Vermelho {result.RedAreaSquareMeters:F1} m²";
            _players.text = lines.ToString();
        }
    }
}
