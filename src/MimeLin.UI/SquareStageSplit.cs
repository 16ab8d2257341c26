/*
 * Splits its own rect into a left panel of width Side and a rest panel filling what remains to its
 * right. Apply sets Side to the smaller of the height and 60% of the width. It runs on enable, on
 * every dimension change, and after each property set, including in edit mode.
 */
using UnityEngine;

namespace MimeLin.UI
{
    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class SquareStageSplit : MonoBehaviour
    {
        public const float MaximumWidthShare = 0.6f;

        [SerializeField] private RectTransform _square;
        [SerializeField] private RectTransform _rest;
        [SerializeField] private float _gap = 18f;

        public RectTransform Square { get => _square; set { _square = value; Apply(); } }
        public RectTransform Rest { get => _rest; set { _rest = value; Apply(); } }
        public float Gap { get => _gap; set { _gap = value; Apply(); } }
        public float Side { get; private set; }

        private void OnEnable()
        {
            Apply();
        }

        private void OnRectTransformDimensionsChange()
        {
            Apply();
        }

        public void Apply()
        {
            var parent = transform as RectTransform;
            if (parent == null)
            {
                return;
            }

            var rect = parent.rect;
            // For 1000x400, Side is min(400, 600) = 400. For 500x400, it is min(400, 300) = 300.
            Side = Mathf.Max(0f, Mathf.Min(rect.height, rect.width * MaximumWidthShare));
            if (_square != null)
            {
                _square.anchorMin = new Vector2(0f, 0f);
                _square.anchorMax = new Vector2(0f, 1f);
                _square.pivot = new Vector2(0f, 0.5f);
                _square.anchoredPosition = Vector2.zero;
                // The anchors span the full height and meet at the left edge. So a y of 0 means
                // full parent height, and x is the absolute width.
                _square.sizeDelta = new Vector2(Side, 0f);
            }

            if (_rest != null)
            {
                _rest.anchorMin = Vector2.zero;
                _rest.anchorMax = Vector2.one;
                _rest.pivot = new Vector2(0.5f, 0.5f);
                // The rest panel stretches over the parent, with its left edge pushed past the
                // square plus the gap.
                _rest.offsetMin = new Vector2(Side + _gap, 0f);
                _rest.offsetMax = Vector2.zero;
            }
        }
    }
}
