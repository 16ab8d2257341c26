/*
 * Builds two menu screens in code. The home screen turns four button presses into events. The
 * lobby screen shows a room-state payload and passes team, bot, start and leave presses on as
 * events. Each constructor builds its whole widget tree under the base class's Root; the only
 * widgets made later are the lobby's roster rows. The lobby is driven by calling Apply with each
 * RoomStatePayload and the local slot. Apply rewrites the code, hint, status and button states,
 * then rebuilds the roster from scratch. A message passed to SetStatus lasts only until the next
 * Apply.
 */
using System;
using MimeLin.Networking.Protocol;
using MimeLin.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// A single column of four buttons, each with a hint label below it. Every handler uses
    /// ?.Invoke, so a press with no subscriber does nothing.
    /// </summary>
    public sealed class HomeScreen : MenuScreen
    {
        /// <summary>
        /// Raised from the button lambdas in the constructor; subscribers decide where navigation
        /// goes.
        /// </summary>
        public event Action MultiplayerChosen;
        public event Action TrainingChosen;
        public event Action TuningChosen;
        public event Action ControlsChosen;

        public HomeScreen(Transform parent) : base(parent, "HomeScreen")
        {
            RectTransform choices = Column(Root, "Choices", 1f, 420f, TextAnchor.MiddleCenter);

            Text caption = MenuWidgets.Label(choices.transform, "Caption",
                "Escolha como jogar", 18, HudTheme.TextSecondary, TextAnchor.MiddleCenter);
            // Min and preferred height are both 34, so the caption keeps one fixed height inside
            // the column's layout.
            var captionLayout = caption.gameObject.AddComponent<LayoutElement>();
            captionLayout.minHeight = 34f;
            captionLayout.preferredHeight = 34f;

            MenuWidgets.Button(choices.transform, "Multiplayer", "Multiplayer",
                HudTheme.MenuControlPrimary, () => MultiplayerChosen?.Invoke(), 104f, 26);
            Text multiplayerHint = MenuWidgets.Label(choices.transform, "MultiplayerHint",
                "Entre numa sala aberta ou crie a sua",
                18, HudTheme.TextSecondary, TextAnchor.UpperCenter);
            // Each hint gets a preferred height of 30, so it sits as a short line directly under
            // its button.
            multiplayerHint.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;

            MenuWidgets.Button(choices.transform, "Training", "Treino",
                HudTheme.MenuControl, () => TrainingChosen?.Invoke(), 104f, 26);
            Text trainingHint = MenuWidgets.Label(choices.transform, "TrainingHint",
                "Sozinho na arena, sem cronômetro",
                18, HudTheme.TextSecondary, TextAnchor.UpperCenter);
            trainingHint.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;

            MenuWidgets.Button(choices.transform, "Tuning", "Garagem",
                HudTheme.MenuControlQuiet, () => TuningChosen?.Invoke(), 104f, 26);
            Text tuningHint = MenuWidgets.Label(choices.transform, "TuningHint",
                "Escolha e prepare o carro antes de jogar", 18, HudTheme.TextSecondary, TextAnchor.UpperCenter);
            tuningHint.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;

            MenuWidgets.Button(choices.transform, "ControlSettings", "Controles",
                HudTheme.MenuControlQuiet, () => ControlsChosen?.Invoke(), 104f, 26);
            Text controlsHint = MenuWidgets.Label(choices.transform, "ControlSettingsHint",
                "Direção e acelerador do seu jeito", 18, HudTheme.TextSecondary, TextAnchor.UpperCenter);
            controlsHint.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
        }
    }

    /// <summary>The lounge. It reads like a lobby: a large room code, who is here, which team each player is
    /// on, and the host's controls. It says what it is rather than shouting "ready".</summary>
    public sealed class LobbyScreen : MenuScreen
    {
        /// <summary>
        /// Apply rewrites these three labels on every call, and SetStatus also writes _status.
        /// </summary>
        private readonly Text _code;
        private readonly Text _status;
        private readonly Text _hint;
        /// <summary>
        /// Content of the scroll list; RebuildRoster destroys all its children and recreates one
        /// row per occupied slot.
        /// </summary>
        private readonly RectTransform _roster;
        private readonly Button _blue;
        private readonly Button _red;
        private readonly Button _bots;
        private readonly Button _start;
        private readonly Button _leave;

        public event Action<byte> TeamChosen;
        public event Action BotRequested;
        public event Action StartRequested;
        public event Action LeaveRequested;

        /// <summary>
        /// Reflects the rows built on the last rebuild, so it equals the number of slots whose team
        /// is not None.
        /// </summary>
        public int RowCount => _rows.Count;
        public Button StartButton => _start;
        public Button BlueButton => _blue;
        public Button RedButton => _red;
        public Button LeaveButton => _leave;
        public Button AddBotButton => _bots;

        /// <summary>
        /// Holds the same row objects that BuildRow parents under _roster; it is cleared together
        /// with the destroyed children.
        /// </summary>
        private readonly System.Collections.Generic.List<GameObject> _rows = new System.Collections.Generic.List<GameObject>();

        public LobbyScreen(Transform parent) : base(parent, "LobbyScreen")
        {
            // A fully transparent scrim with raycastTarget on catches pointer events across the
            // screen, so UI behind the lobby cannot be clicked while nothing visible is added.
            MenuWidgets.Scrim(Root, "Blocker", new Color(0f, 0f, 0f, 0f)).raycastTarget = true;

            RectTransform body = MenuWidgets.Fill(Root, "Body", typeof(RectTransform));
            // The room column has flexibleWidth 1 and takes the space left over; the action rail
            // is pinned at 420 wide.
            var row = body.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 18f;
            row.padding = new RectOffset(44, 44, 44, 44);
            row.childForceExpandHeight = true;
            row.childForceExpandWidth = false;
            row.childControlHeight = true;
            row.childControlWidth = true;

            // The room itself, with its join code at the top in big type.
            var room = new GameObject("Room", typeof(RectTransform), typeof(VerticalLayoutGroup));
            room.transform.SetParent(body, false);
            var roomColumn = room.GetComponent<VerticalLayoutGroup>();
            roomColumn.spacing = 12f;
            roomColumn.childForceExpandHeight = false;
            roomColumn.childForceExpandWidth = true;
            roomColumn.childControlHeight = true;
            roomColumn.childControlWidth = true;
            var roomLayout = room.AddComponent<LayoutElement>();
            roomLayout.flexibleWidth = 1f;

            _code = MenuWidgets.Label(room.transform, "Code", "…", 46, HudTheme.TextPrimary, TextAnchor.LowerLeft);
            _code.gameObject.AddComponent<LayoutElement>().preferredHeight = 62f;
            _hint = MenuWidgets.Label(room.transform, "Hint",
                "Compartilhe este c\u00f3digo para algu\u00e9m entrar.", 18, HudTheme.TextSecondary, TextAnchor.UpperLeft);
            _hint.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
            _status = MenuWidgets.Label(room.transform, "Status", "Conectando…",
                18, HudTheme.TextSecondary, TextAnchor.UpperLeft);
            _status.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;

            _roster = MenuWidgets.ScrollList(room.transform, "Players");

            // The actions beside it. A fixed rail so the buttons keep one shape as the roster changes.
            var rail = new GameObject("Actions", typeof(RectTransform), typeof(VerticalLayoutGroup));
            rail.transform.SetParent(body, false);
            var railColumn = rail.GetComponent<VerticalLayoutGroup>();
            railColumn.spacing = 18f;
            railColumn.childAlignment = TextAnchor.UpperCenter;
            railColumn.childForceExpandHeight = false;
            railColumn.childForceExpandWidth = true;
            railColumn.childControlHeight = true;
            railColumn.childControlWidth = true;
            var railLayout = rail.AddComponent<LayoutElement>();
            railLayout.minWidth = 420f; railLayout.preferredWidth = 420f;

            var teamCaption = MenuWidgets.Label(rail.transform, "RailTitle", "Seu time",
                18, HudTheme.TextSecondary, TextAnchor.LowerCenter);
            teamCaption.gameObject.AddComponent<LayoutElement>().preferredHeight = 62f;
            _blue = MenuWidgets.Button(rail.transform, "TeamBlue", "Azul", HudTheme.TeamColour(WireTeam.Blue),
                () => TeamChosen?.Invoke(WireTeam.Blue), 104f, 26);
            _red = MenuWidgets.Button(rail.transform, "TeamRed", "Vermelho", HudTheme.TeamColour(WireTeam.Red),
                () => TeamChosen?.Invoke(WireTeam.Red), 104f, 26);

            _bots = MenuWidgets.Button(rail.transform, "AddBot", "Adicionar bots", HudTheme.MenuControl,
                () => BotRequested?.Invoke(), 104f, 26);
            _start = MenuWidgets.Button(rail.transform, "Start", "Iniciar partida", HudTheme.MenuControlPrimary,
                () => StartRequested?.Invoke(), 104f, 26);
            _leave = MenuWidgets.Button(rail.transform, "LeaveRoom", "Sair da sala", HudTheme.MenuControlQuiet,
                () => LeaveRequested?.Invoke(), 104f, 26);

            // Start stays hidden until an Apply reports that the recipient is the host.
            _start.gameObject.SetActive(false);
        }

        /// <summary>
        /// A null message becomes an empty string, so the label is blanked instead of left
        /// unchanged.
        /// </summary>
        public void SetStatus(string message) => _status.text = message ?? string.Empty;

        /// <summary>
        /// A negative localSlot means the player has no seat. It is treated as team None, so both
        /// team buttons can be enabled while the room is waiting. The status is written last and
        /// replaces any earlier SetStatus text.
        /// </summary>
        public void Apply(in RoomStatePayload room, int localSlot)
        {
            // An empty join code falls back to the same ellipsis placeholder the constructor
            // shows.
            _code.text = string.IsNullOrEmpty(room.JoinCode) ? "…" : room.JoinCode;
            int seated = room.SeatedPlayers;
            // Example: 3 seated of 4 with 2 humans and 1 bot gives "3 de 4 — 2 jogadores e 1 bot."
            // With no bots it gives the team split, e.g. "3 de 4 jogadores. Azul 2, vermelho 1."
            // With one or no seats taken it shows the share prompt.
            _hint.text = seated <= 1
                ? "Compartilhe este c\u00f3digo para algu\u00e9m entrar."
                : room.Bots > 0
                    ? $"{seated} de {room.MaximumPlayers} — {room.HumanPlayers} " +
                      (room.HumanPlayers == 1 ? "jogador" : "jogadores") +
                      (room.Bots == 1 ? " e 1 bot." : $" e {room.Bots} bots.")
                    : $"{seated} de {room.MaximumPlayers} jogadores. Azul {room.BluePlayers}, vermelho {room.RedPlayers}.";

            RebuildRoster(in room, localSlot);

            // The guard keeps TeamOf from being called with a negative slot.
            byte localTeam = localSlot >= 0 ? room.TeamOf(localSlot) : WireTeam.None;
            bool seatable = room.IsWaitingForPlayers;
            // A team button is disabled for the team the player is already on, and both are
            // disabled once the room stops waiting for players.
            _blue.interactable = seatable && localTeam != WireTeam.Blue;
            _red.interactable = seatable && localTeam != WireTeam.Red;
            MenuWidgets.SetCaption(_blue, localTeam == WireTeam.Blue ? "Azul (você)" : "Azul");
            MenuWidgets.SetCaption(_red, localTeam == WireTeam.Red ? "Vermelho (você)" : "Vermelho");

            // Only the host sees Start. It is clickable only when the payload says the game can
            // start and the room is still waiting.
            _start.gameObject.SetActive(room.RecipientIsHost);
            _start.interactable = room.RecipientIsHost && room.CanStartNow && room.IsWaitingForPlayers;
            // Example: with 4 seated and a maximum of 4, adding bots is disabled.
            _bots.interactable = seatable && seated < room.MaximumPlayers;

            // Status precedence is countdown, then match begun, then room closed, then players
            // loading, then the host or guest message. Example: 2500 ms gives 2.5, rounded up to
            // 3, so "Começando em 3…"; zero or negative milliseconds give "Começando…".
            if (room.Phase == RoomPhase.Countdown)
            {
                int seconds = Mathf.CeilToInt(room.CountdownMilliseconds / 1000f);
                SetStatus(seconds > 0 ? $"Começando em {seconds}…" : "Começando…");
            }
            else if (room.HasBegun) SetStatus("Partida em andamento.");
            else if (!room.IsWaitingForPlayers) SetStatus("A sala foi encerrada.");
            else if (!room.EveryoneIsReady)
            {
                // Example: 4 seated and 3 ready gives 1, which selects the singular message.
                int waitingFor = seated - room.ReadyPlayers;
                SetStatus(waitingFor == 1
                    ? "Esperando 1 jogador terminar de carregar."
                    : $"Esperando {waitingFor} jogadores terminarem de carregar.");
            }
            else
            {
                // A host who cannot start yet sees the seated count against MinimumPlayers, e.g.
                // "Faltam jogadores: 1 de 2."
                SetStatus(room.RecipientIsHost
                    ? (room.CanStartNow
                        ? "Você é o anfitrião. Comece quando quiser."
                        : $"Faltam jogadores: {seated} de {room.MinimumPlayers}.")
                    : "Esperando o anfitrião começar.");
            }
        }

        private void RebuildRoster(in RoomStatePayload room, int localSlot)
        {
            // DestroyImmediate removes each child at once, shrinking childCount during the loop.
            // Walking backwards keeps each remaining index valid, and no old rows linger beside
            // the new ones until the end of the frame.
            for (int i = _roster.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(_roster.GetChild(i).gameObject);
            _rows.Clear();

            // One row per player already known, including bots.
            for (int slot = 0; slot < room.MaximumPlayers; slot++)
            {
                byte team = room.TeamOf(slot);
                if (team == WireTeam.None) continue;
                _rows.Add(BuildRow(slot, team, slot == localSlot, slot == room.HostSlot, room.IsReady(slot), room.IsBot(slot)));
            }
        }

        /// <summary>
        /// Lays out one row 96 high: an 18-wide team swatch, a flexible name label and a 140-wide
        /// team-name label. The row is parented under _roster, and the caller keeps it in _rows.
        /// </summary>
        private GameObject BuildRow(int slot, byte team, bool isLocal, bool isHost, bool isReady, bool isBot)
        {
            var row = new GameObject($"Player_{slot}", typeof(RectTransform), typeof(Image));
            row.transform.SetParent(_roster, false);
            row.GetComponent<Image>().color = HudTheme.MenuControl;
            var rowLayout = row.AddComponent<LayoutElement>();
            rowLayout.minHeight = 96f;
            rowLayout.preferredHeight = 96f;
            var rowGroup = row.AddComponent<HorizontalLayoutGroup>();
            rowGroup.spacing = 16f;
            rowGroup.padding = new RectOffset(16, 16, 12, 12);
            rowGroup.childAlignment = TextAnchor.MiddleLeft;
            rowGroup.childForceExpandHeight = true;
            rowGroup.childForceExpandWidth = false;
            rowGroup.childControlHeight = true;
            rowGroup.childControlWidth = true;

            var swatch = new GameObject("Team", typeof(RectTransform), typeof(Image));
            swatch.transform.SetParent(row.transform, false);
            swatch.GetComponent<Image>().color = HudTheme.TeamColour(team);
            var swatchLayout = swatch.AddComponent<LayoutElement>();
            swatchLayout.minWidth = 18f; swatchLayout.preferredWidth = 18f;

            // Slot numbers are shown 1-based. Example: slot 2, human, not ready, local and host
            // gives "Jogador 3  · carregando  (você)  - anfitrião". Bots never show the loading
            // marker.
            string text = isBot ? $"Bot {slot + 1}" : $"Jogador {slot + 1}";
            if (!isReady && !isBot) text += "  · carregando";
            if (isLocal) text += "  (você)";
            if (isHost) text += "  - anfitrião";

            var name = MenuWidgets.Label(row.transform, "Label", text, 26, HudTheme.TextPrimary, TextAnchor.MiddleLeft);
            // flexibleWidth 1 lets the name take all width left between the fixed swatch and the
            // side label.
            name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            var side = MenuWidgets.Label(row.transform, "Side", HudTheme.TeamName(team),
                18, HudTheme.TextSecondary, TextAnchor.MiddleRight);
            side.gameObject.AddComponent<LayoutElement>().preferredWidth = 140f;
            return row;
        }
    }
}
