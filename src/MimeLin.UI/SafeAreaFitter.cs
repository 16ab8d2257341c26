/*
 * Fits the attached RectTransform to the screen's safe area, shrunk on every side by an extra
 * pixel inset, by turning pixel bounds into normalised anchors with zero offsets. Awake caches the
 * RectTransform, OnEnable forces a fit, and Update refits whenever the safe area or orientation
 * differs from what was last applied. Apply records both values before handing the work to the
 * static ApplyTo, which callers may also use directly with their own numbers.
 */
using UnityEngine;

namespace MimeLin.UI
{
    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public sealed class SafeAreaFitter : MonoBehaviour
    {
        [SerializeField] private float _extraInsetPixels = 24f;

        private RectTransform _rect;
        private Rect _applied;
        private ScreenOrientation _appliedOrientation;

        public Rect AppliedArea => _applied;

        private void Awake()
        {
            _rect = GetComponent<RectTransform>();
        }

        private void OnEnable()
        {
            Apply(true);
        }

        private void Update()
        {
            if (Screen.safeArea != _applied || Screen.orientation != _appliedOrientation)
            {
                Apply(false);
            }
        }

        private void Apply(bool force)
        {
            if (_rect == null)
            {
                _rect = GetComponent<RectTransform>();
            }

            var area = Screen.safeArea;
            // An unforced call returns early when nothing changed. OnEnable forces the fit so the
            // anchors are set even if the stored values already match.
            if (!force && area == _applied && Screen.orientation == _appliedOrientation)
            {
                return;
            }

            _applied = area;
            _appliedOrientation = Screen.orientation;
            ApplyTo(_rect, area, _extraInsetPixels, Screen.width, Screen.height);
        }

        public static void ApplyTo(
            RectTransform rect,
            Rect safeArea,
            float extraInset,
            int screenWidth,
            int screenHeight)
        {
            if (rect == null || screenWidth <= 0 || screenHeight <= 0)
            {
                return;
            }

            // Bounds are clamped to the screen, then moved inward by the inset. On a 1080x2400
            // screen with a safe area from y 0 to 2300 and an inset of 24, bottom is 24 and top is
            // 2276.
            var min = Mathf.Max(0f, safeArea.xMin) + extraInset;
            var bottom = Mathf.Max(0f, safeArea.yMin) + extraInset;
            var max = Mathf.Min(screenWidth, safeArea.xMax) - extraInset;
            var top = Mathf.Min(screenHeight, safeArea.yMax) - extraInset;
            // When the inset leaves no width, or below no height, that axis falls back to the raw
            // safe area with no clamp or inset.
            if (max <= min)
            {
                min = safeArea.xMin;
                max = safeArea.xMax;
            }
            if (top <= bottom)
            {
                bottom = safeArea.yMin;
                top = safeArea.yMax;
            }

            // Anchors are fractions of the screen size, so a bottom of 24 on a 2400-pixel screen
            // gives 0.01.
            rect.anchorMin = new Vector2(min / screenWidth, bottom / screenHeight);
            rect.anchorMax = new Vector2(max / screenWidth, top / screenHeight);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
