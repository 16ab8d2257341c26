/*
 * Draws a bottom-centre dashboard of speed, gear and engine revs. Each Show call derives all three
 * from the car's definition, state and throttle through PowertrainReadout, then rewrites the
 * labels.
 */
using MimeLin.Simulation;
using MimeLin.UI;
using MimeLin.Vehicle.Config;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// The driving overlay: road speed, gear and revs of the car being driven.
    /// </summary>
    public sealed class DriveHud : MenuScreen
    {
        private readonly Text _speed;
        private readonly Text _gear;
        private readonly Text _rpm;

        public DriveHud(Transform parent) : base(parent, "DriveHud")
        {
            var dash = MenuWidgets.Fill(Root, "Dash", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            // The dashboard covers the middle 40% of the screen's width and the bottom 14% of its
            // height.
            dash.anchorMin = new Vector2(0.3f, 0f);
            dash.anchorMax = new Vector2(0.7f, 0.14f);
            _speed = MenuWidgets.Label(dash, "Speed", "0 km/h", 46, HudTheme.TextPrimary);
            _gear = MenuWidgets.Label(dash, "Gear", "1ª", 46, HudTheme.TextPrimary);
            _rpm = MenuWidgets.Label(dash, "Rpm", "0 rpm", 18, HudTheme.TextSecondary);
        }

        public void Show(VehicleDefinition definition, CarState state, float throttle)
        {
            PowertrainReadout readout = PowertrainReadout.From(definition, in state, throttle);
            _speed.text = $"{readout.SpeedKilometresPerHour:F0} km/h";
            // Negative gears show their label unchanged. Forward gears get the ordinal sign, so a
            // label of 3 shows as 3ª.
            _gear.text = readout.Gear < 0 ? readout.GearLabel : readout.GearLabel + "ª";
            _rpm.text = $"{readout.EngineRpm:F0} rpm";
        }
    }
}
