using System.Collections.Generic;
using MimeLin.Core;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// The gear button and the developer panels it reveals.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DeveloperOverlay : MonoBehaviour
    {
        [SerializeField] DeveloperToolsAvailability _availability;
        [SerializeField] bool _openByDefault;
        [SerializeField] List<GameObject> _panels = new List<GameObject>();
        [SerializeField] List<DeveloperTab> _tabs = new List<DeveloperTab>();
        [SerializeField] GameObject _gear;
        [SerializeField] GameObject _tabBar;
        [SerializeField] List<Button> _tabButtons = new List<Button>();

        bool _open;
        DeveloperTab _activeTab;

        /// <summary>The tab currently shown while the overlay is open.</summary>
        public DeveloperTab ActiveTab
        {
            get => _activeTab;
            set { _activeTab = value; ApplyVisibility(); }
        }

        /// <summary>Every panel registered so far.</summary>
        public IReadOnlyList<GameObject> Panels => _panels;

        /// <summary>True while the panels are shown.</summary>
        public bool IsOpen => _open;

        /// <summary>True when this platform should show the gear.</summary>
        public bool ToolsAvailable
        {
            // Any value other than Always or Never defers to DeveloperTooling.IsAvailable.
            get => _availability switch
            {
                DeveloperToolsAvailability.Always => true,
                DeveloperToolsAvailability.Never => false,
                _ => DeveloperTooling.IsAvailable,
            };
        }

        /// <summary>How the gear decides whether to be visible.</summary>
        public DeveloperToolsAvailability Availability
        {
            get => _availability;
            set { _availability = value; ApplyVisibility(); }
        }

        /// <summary>Adds a panel to show or hide together, on the Physics tab.</summary>
        public void Register(GameObject panel) => Register(panel, DeveloperTab.Physics);

        /// <summary>Adds a panel to show or hide together, on the tab given.</summary>
        public void Register(GameObject panel, DeveloperTab tab)
        {
            // Null and already-registered panels are ignored, so registering a panel again keeps
            // its first tab.
            if (panel == null || _panels.Contains(panel)) return;
            _panels.Add(panel);
            while (_tabs.Count < _panels.Count - 1) _tabs.Add(DeveloperTab.Physics);
            _tabs.Add(tab);
            ApplyVisibility();
        }

        /// <summary>Hands the bar and its buttons to the overlay, to drive.</summary>
        public void AttachTabBar(GameObject tabBar, params Button[] buttons)
        {
            _tabBar = tabBar;
            _tabButtons.Clear();
            _tabButtons.AddRange(buttons);
            ApplyVisibility();
        }

        /// <summary>Hands the gear button to the overlay, to show and hide.</summary>
        public void AttachGear(GameObject gear)
        {
            _gear = gear;
            ApplyVisibility();
        }

        /// <summary>Opens the panels, or closes them.</summary>
        public void Toggle() => SetOpen(!_open);

        /// <summary>Shows the panels (<see langword="true"/>) or hides them.</summary>
        public void SetOpen(bool open)
        {
            _open = open;
            ApplyVisibility();
        }

        void OnEnable()
        {
            // Open by default only where the tools are available at all.
            _open = _openByDefault && ToolsAvailable;
            ApplyVisibility();
        }

        void ApplyVisibility()
        {
            bool available = ToolsAvailable;

            // The gear follows availability alone. The tab bar and panels also need the overlay to
            // be open.
            if (_gear != null) _gear.SetActive(available);

            bool shown = available && _open;

            if (_tabBar != null) _tabBar.SetActive(shown);

            for (int i = 0; i < _panels.Count; i++)
            {
                if (_panels[i] == null) continue;
                // A panel with no tab entry counts as Physics, the same as the padding in
                // Register.
                DeveloperTab tab = i < _tabs.Count ? _tabs[i] : DeveloperTab.Physics;
                _panels[i].SetActive(shown && tab == _activeTab);
            }

            for (int i = 0; i < _tabButtons.Count; i++)
            {
                if (_tabButtons[i] == null) continue;
                // A button's index is compared with the tab's integer value, so buttons must be
                // attached in DeveloperTab order.
                if (_tabButtons[i].targetGraphic is Image image)
                    image.color = i == (int)_activeTab ? UiFactory.ButtonSelected : UiFactory.ButtonNormal;
            }
        }
    }
}
