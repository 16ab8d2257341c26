/*
 * Lists open rooms in a fixed number of pre-built row buttons and raises events for join, refresh,
 * create and back, leaving the requests themselves to its owner. Show fills the rows from a
 * listing, hides the rest and remembers each row's join code. SetInteractable disables every
 * action except Back while a request runs. SetVisible asks for a refresh each time the screen goes
 * from hidden to shown.
 */
using System;
using System.Collections.Generic;
using MimeLin.Client.Session;
using MimeLin.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// The open rooms: a row per listed room, a field for a typed code, and
    /// the create, refresh and back actions. It lists again whenever it opens.
    /// </summary>
    public sealed class RoomsScreen : MenuScreen
    {
        private readonly Text _status;
        /// <summary>
        /// _rows and _codes run in parallel: row i joins with _codes[i]. Both are sized by the rows
        /// argument and updated together in Show.
        /// </summary>
        private readonly Button[] _rows;
        private readonly string[] _codes;
        private readonly InputField _code;
        /// <summary>
        /// These are the controls SetInteractable toggles. Back is never added, so it stays usable
        /// while a request runs.
        /// </summary>
        private readonly List<Selectable> _actions = new List<Selectable>();

        public event Action RefreshRequested;
        public event Action CreateRequested;
        public event Action<string> JoinRequested;
        public event Action BackRequested;

        public RoomsScreen(Transform parent, int rows) : base(parent, "RoomsScreen")
        {
            var body = Column(Root, "Rooms", 0.9f, 820f);
            MenuWidgets.Label(body, "Title", "Salas abertas", 26, HudTheme.TextPrimary)
                .gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;
            _status = MenuWidgets.Label(body, "Status", string.Empty, 18, HudTheme.TextSecondary);
            _status.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;

            _rows = new Button[rows];
            _codes = new string[rows];
            for (int i = 0; i < rows; i++)
            {
                // The lambda captures this copy of i. Capturing the loop variable itself would
                // make every row read its final value, rows, which is out of range.
                int row = i;
                // The code is read at click time, so the button always follows whatever Show last
                // stored for its row.
                _rows[i] = MenuWidgets.Button(body, "Room" + i, "…", HudTheme.MenuControl,
                    () => JoinRequested?.Invoke(_codes[row]), 104f, 18);
                _rows[i].gameObject.SetActive(false);
                _actions.Add(_rows[i]);
            }

            var entry = new GameObject("Entry", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            entry.transform.SetParent(body, false);
            entry.AddComponent<LayoutElement>().preferredHeight = 96f;
            var field = new GameObject("JoinCode", typeof(RectTransform), typeof(Image), typeof(InputField));
            field.transform.SetParent(entry.transform, false);
            field.GetComponent<Image>().color = HudTheme.MenuControlQuiet;
            _code = field.GetComponent<InputField>();
            _code.targetGraphic = field.GetComponent<Image>();
            _actions.Add(_code);
            _actions.Add(MenuWidgets.Button(entry.transform, "Join", "Entrar", HudTheme.MenuControlPrimary,
                () => JoinRequested?.Invoke(_code.text), 104f, 26));

            _actions.Add(MenuWidgets.Button(body, "Refresh", "Atualizar", HudTheme.MenuControl,
                () => RefreshRequested?.Invoke(), 104f, 26));
            _actions.Add(MenuWidgets.Button(body, "Create", "Criar sala", HudTheme.MenuControl,
                () => CreateRequested?.Invoke(), 104f, 26));
            MenuWidgets.Button(body, "Back", "Voltar", HudTheme.MenuControlQuiet,
                () => BackRequested?.Invoke(), 104f, 26);
        }

        public void SetStatus(string message)
        {
            _status.text = message ?? string.Empty;
        }

        /// <summary>Greys the actions out while a request is running.</summary>
        public void SetInteractable(bool interactable)
        {
            foreach (Selectable action in _actions) action.interactable = interactable;
        }

        public void Show(IReadOnlyList<RoomListing> listings)
        {
            for (int i = 0; i < _rows.Length; i++)
            {
                // Rows beyond the listing are hidden and their codes cleared, as are all rows when
                // the listing is null. Listings beyond the row count are not shown.
                bool listed = listings != null && i < listings.Count;
                _codes[i] = listed ? listings[i].JoinCode : null;
                if (listed) MenuWidgets.SetCaption(_rows[i], listings[i].ToString());
                _rows[i].gameObject.SetActive(listed);
            }
        }

        public override void SetVisible(bool visible)
        {
            // Computed before base.SetVisible changes IsVisible, so only a change from hidden to
            // shown triggers a refresh. Showing a screen that is already visible does not.
            bool opening = visible && !IsVisible;
            base.SetVisible(visible);
            if (opening) RefreshRequested?.Invoke();
        }
    }
}
