using MimeLin.Input;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// Hold to drive. Pressing gives full output; sliding the thumb down
    /// from where it went down eases off, reaching zero at
    /// <see cref="TravelPixels"/> below its origin.
    /// </summary>
    public sealed class AnalogPedal : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IDragHandler
    {
        /// <summary>
        /// How far the thumb must slide below its origin to ease the output
        /// from full down to zero.
        /// </summary>
        public const float TravelPixels = 220f;

        VirtualControlState _state;
        VirtualControlAxis _axis = VirtualControlAxis.Throttle;
        Image _fill;
        RectTransform _fillRect;

        bool _held;
        float _originY;
        float _value;

        /// <summary>Current output, `0..1`.</summary>
        public float Value => _value;

        /// <summary>True while a finger is down on the pedal.</summary>
        public bool IsHeld => _held;

        /// Wires the pedal to <paramref name="state"/>. `fill` tracks the
        /// output height; it may be null in headless scenes.
        public void Configure(VirtualControlState state, VirtualControlAxis axis, Image fill = null)
        {
            _state = state;
            _axis = axis;
            _fill = fill;
            _fillRect = fill == null ? null : (RectTransform)fill.transform;
            // Configuring always starts the pedal released and pushes zero to the new state.
            Apply(0f);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _held = true;
            // Drags are measured from where the finger went down, not from the pedal's centre.
            _originY = eventData.position.y;
            Apply(1f);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Drags arriving after a release are ignored, so a late event cannot re-open the
            // pedal.
            if (!_held) return;
            // Only downward travel counts; sliding above the origin keeps full output. For
            // example, 110 px down gives 0.5, and 220 px or more gives 0.
            float raised = Mathf.Max(0f, _originY - eventData.position.y);
            Apply(1f - Mathf.Clamp01(raised / TravelPixels));
        }

        public void OnPointerUp(PointerEventData eventData) => Release();

        /// <summary>
        /// Releases without a pointer event: a recentred gesture or lost
        /// focus must not leave the car throttling forever.
        /// </summary>
        public void Release()
        {
            _held = false;
            Apply(0f);
        }

        /// <summary>
        /// Disabling the pedal mid-press writes zero to the state instead of leaving the last value
        /// there.
        /// </summary>
        void OnDisable() => Release();

        void Apply(float value)
        {
            _value = Mathf.Clamp01(value);
            // With no state configured, only the local value and the fill change.
            _state?.Set(_axis, _value);

            if (_fillRect == null) return;
            _fillRect.anchorMin = Vector2.zero;
            // The fill is anchored to the bottom and its top anchor is the output, so its height
            // is the output's share of the pedal.
            _fillRect.anchorMax = new Vector2(1f, _value);
            _fillRect.offsetMin = Vector2.zero;
            _fillRect.offsetMax = Vector2.zero;
        }
    }
}
