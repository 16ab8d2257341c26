using MimeLin.Input;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// Drag sideways to steer; the farther from centre you hold, the harder
    /// the car turns.
    ///
    /// Centre is wherever the finger went down, not a fixed mark on screen.
    /// </summary>
    public sealed class AnalogSteer : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IDragHandler
    {
        /// <summary>
        /// Finger travel, in pixels, for a full turn.
        /// </summary>
        public const float TravelPixels = 150f;

        VirtualControlState _state;
        RectTransform _fillRect;

        bool _held;
        float _originX;
        float _value;

        /// <summary>Current output, `-1..1`.</summary>
        public float Value => _value;

        /// <summary>True while a finger is down on the stick.</summary>
        public bool IsHeld => _held;

        /// <summary>
        /// Wires the stick to <paramref name="state"/>. `fill` shows the
        /// steering amount and direction; it may be null in headless scenes.
        /// </summary>
        public void Configure(VirtualControlState state, Image fill = null)
        {
            _state = state;
            _fillRect = fill == null ? null : (RectTransform)fill.transform;
            // Starts at centre, so a newly wired state never inherits a stale steer.
            Apply(0f);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _held = true;
            _originX = eventData.position.x;
            Apply(0f);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_held) return;
            // Offset from where the finger went down, scaled so TravelPixels is a full turn. For
            // example, 75 px right gives 0.5, and 300 px gives 2, which is clamped to 1.
            Apply((eventData.position.x - _originX) / TravelPixels);
        }

        public void OnPointerUp(PointerEventData eventData) => Release();

        /// <summary>
        /// Releases without a pointer event: a recentred gesture or lost
        /// focus must not leave the car steering forever.
        /// </summary>
        public void Release()
        {
            _held = false;
            Apply(0f);
        }

        /// <summary>
        /// Disabling mid-drag sends no pointer-up, so release here or SteerAxis stays at its last
        /// value.
        /// </summary>
        void OnDisable() => Release();

        void Apply(float value)
        {
            _value = Mathf.Clamp(value, -1f, 1f);
            if (_state != null) _state.SteerAxis = _value;

            if (_fillRect == null) return;

            // Grow away from centre so the direction of the turn reads on
            // the bar itself, not just on the car.
            float half = Mathf.Abs(_value) * 0.5f;
            // Example: -0.6 gives half 0.3 and anchors 0.2..0.5. +0.6 gives 0.5..0.8.
            _fillRect.anchorMin = new Vector2(_value < 0f ? 0.5f - half : 0.5f, 0f);
            _fillRect.anchorMax = new Vector2(_value < 0f ? 0.5f : 0.5f + half, 1f);
            // Zero offsets make the rect follow its anchors exactly.
            _fillRect.offsetMin = Vector2.zero;
            _fillRect.offsetMax = Vector2.zero;
        }
    }
}
