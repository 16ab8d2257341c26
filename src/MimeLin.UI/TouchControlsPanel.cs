/*
 * Builds a full-screen Controls node holding a steering pad, brake and throttle pedals, and, when
 * given a telemetry panel, a button that toggles it. Each pad gets an analog component configured
 * with the input reader's VirtualControlState and the pad's fill image. When the director or its
 * input reader is missing, the state is null, and the pads are still built and given that null.
 * The serialized visibility setting decides whether the whole node starts active.
 */
using MimeLin.Input;
using MimeLin.Prototype;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// The on-screen driving controls: a steering pad on the left, throttle and brake pedals on the
    /// right, all writing the input reader's <see cref="VirtualControlState"/>; and a button that
    /// does F1's job of showing the telemetry.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TouchControlsPanel : MonoBehaviour
    {
        [SerializeField] private TouchControlsVisibility _visibility = TouchControlsVisibility.Automatic;

        private GameObject _controls;

        public void Configure(PrototypeDirector director, TelemetryPanel telemetry)
        {
            UiFactory.ClearChildren(transform);
            VirtualControlState state = director != null && director.InputReader != null
                ? director.InputReader.VirtualControls
                : null;

            _controls = new GameObject("Controls", typeof(RectTransform));
            _controls.transform.SetParent(transform, false);
            RectTransform area = (RectTransform)_controls.transform;
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            area.offsetMin = Vector2.zero;
            area.offsetMax = Vector2.zero;

            Image steerFill;
            // The steering pad sits in the bottom-left corner, 320 wide. The brake's margin of 184
            // is the throttle's margin of 24, plus the throttle's width of 140, plus 20, so the
            // two pedals placed from the bottom-right corner leave a gap between them.
            Corner(Pad("Steer", out steerFill), new Vector2(0f, 0f), 24f, 320f)
                .gameObject.AddComponent<AnalogSteer>().Configure(state, steerFill);
            Image brakeFill;
            Corner(Pad("Brake", out brakeFill), new Vector2(1f, 0f), 184f, 140f)
                .gameObject.AddComponent<AnalogPedal>().Configure(state, VirtualControlAxis.Brake, brakeFill);
            Image throttleFill;
            Corner(Pad("Throttle", out throttleFill), new Vector2(1f, 0f), 24f, 140f)
                .gameObject.AddComponent<AnalogPedal>().Configure(state, VirtualControlAxis.Throttle, throttleFill);

            if (telemetry != null)
            {
                // The TEL button calls the same Toggle that F1 triggers, so both change one shared
                // visibility flag.
                Button button = UiFactory.CreateButton(_controls.transform, "TelemetryToggle", "TEL", 0f, 0f, 72f, 48f,
                    telemetry.Toggle);
                UiFactory.PlaceCorner((RectTransform)button.transform, new Vector2(1f, 0f), 24f, 220f, 72f, 48f);
            }

            // AlwaysVisible shows the controls, Automatic shows them only on a mobile platform,
            // and any other setting hides them. Hidden controls are still built and wired.
            _controls.SetActive(_visibility == TouchControlsVisibility.AlwaysVisible
                                || (_visibility == TouchControlsVisibility.Automatic && Application.isMobilePlatform));
        }

        private Image Pad(string name, out Image fill)
        {
            // Built with zero size, because Corner places and sizes the pad right after.
            Image pad = UiFactory.CreatePanel(_controls.transform, name, 0f, 0f, 0f, 0f);
            // The fill is drawn in the selected-button colour and handed back to the caller, which
            // passes it to the pad's analog component.
            fill = UiFactory.CreateSwatch(pad.transform, "Fill", 0f, 0f, 0f, 0f, UiFactory.ButtonSelected);
            return pad;
        }

        private static RectTransform Corner(Image pad, Vector2 corner, float margin, float width)
        {
            RectTransform rect = pad.rectTransform;
            UiFactory.PlaceCorner(rect, corner, margin, 24f, width, 180f);
            return rect;
        }
    }
}
