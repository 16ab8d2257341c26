/*
 * Builds a vehicle-picker panel in the same layout as the track panel and keeps it in step with a
 * PrototypeDirector. Configure moves the VehicleChanged subscription to the given director and
 * rebuilds. The arrows call Step, which wraps the active index over the director's catalog and
 * asks the director to select a vehicle. Refresh shows the active definition's name and a
 * one-based "position / count" line, on build and on each VehicleChanged.
 */
using MimeLin.Prototype;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// Steps through the vehicle catalog: the arrows spawn the previous or next car in its place.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VehicleSelectorPanel : MonoBehaviour
    {
        public const float Width = 250f;
        public const float Height = 134f;

        private PrototypeDirector _director;
        private Text _name;
        private Text _position;

        public void Configure(PrototypeDirector director)
        {
            if (_director != null) _director.VehicleChanged -= OnVehicleChanged;
            _director = director;
            if (_director != null) _director.VehicleChanged += OnVehicleChanged;
            Build();
        }

        private void Build()
        {
            UiFactory.ClearChildren(transform);
            UiFactory.CreatePanel(transform, "Background", 0f, 0f, Width, Height);
            UiFactory.CreateText(transform, "Title", "VEHICLE", 10f, 8f, 230f, 20f, fontSize: 15);
            _name = UiFactory.CreateText(transform, "Name", string.Empty, 10f, 34f, 230f, 24f, 18);
            _position = UiFactory.CreateText(transform, "Position", string.Empty, 10f, 60f, 230f, 18f, 12);
            _position.color = HudTheme.TextSecondary;
            UiFactory.CreateButton(transform, "PreviousVehicle", "<", 10f, 84f, 110f, 40f, () => Step(-1));
            UiFactory.CreateButton(transform, "NextVehicle", ">", 130f, 84f, 110f, 40f, () => Step(1));
            Refresh();
        }

        private void Step(int delta)
        {
            // A missing director or catalog counts as an empty catalog, and Step then does
            // nothing.
            int count = _director != null && _director.Catalog != null ? _director.Catalog.Count : 0;
            if (count == 0) return;
            // A negative active index is treated as 0: with index -1, delta 1 and count 3, the
            // step starts from 0 and selects (0 + 1 + 3) % 3 = 1.
            int from = Mathf.Max(0, _director.ActiveVehicleIndex);
            _director.SelectVehicle((from + delta + count) % count);
        }

        private void OnVehicleChanged(VehicleController controller)
        {
            Refresh();
        }

        private void Refresh()
        {
            if (_name == null || _director == null) return;
            VehicleDefinition active = _director.ActiveDefinition;
            int count = _director.Catalog != null ? _director.Catalog.Count : 0;
            // With no active definition the name reads as a dash.
            _name.text = active != null ? active.DisplayName : "—";
            // The index is shown one-based: index 2 of 5 reads "3 / 5", and index -1 reads "0 /
            // 5".
            _position.text = string.Format("{0} / {1}", _director.ActiveVehicleIndex + 1, count);
        }

        private void OnDestroy()
        {
            if (_director != null) _director.VehicleChanged -= OnVehicleChanged;
        }
    }
}
