// Stands in for Unity's UI package (UnityEngine.UI): graphics keep what is set and build their mesh, but draw
// nothing; Button, Slider and InputField keep their values and raise their events as Unity does; layout groups keep
// their settings.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<Vector3> _positions = new List<Vector3>();
        readonly List<Color32> _colors = new List<Color32>();
        readonly List<Vector2> _uvs = new List<Vector2>();
        readonly List<int> _indices = new List<int>();

        public int currentVertCount => _positions.Count;

        public void Clear()
        {
            _positions.Clear();
            _colors.Clear();
            _uvs.Clear();
            _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            _positions.Add(position);
            _colors.Add(color);
            _uvs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2) => _indices.AddRange(new[] { idx0, idx1, idx2 });
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>
        /// This stub always returns the plain rect, while Unity snaps it to whole pixels when the
        /// canvas is pixel-perfect and not in world space.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        /// <summary>
        /// This stub leaves the helper empty, while Unity's Graphic fills it with one quad, four
        /// vertices and two triangles over the pixel-adjusted rect in the graphic's color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        float _value, _minValue, _maxValue = 1f;
        bool _wholeNumbers;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => _minValue; set { _minValue = value; Set(_value, true); } }
        public float maxValue { get => _maxValue; set { _maxValue = value; Set(_value, true); } }
        public bool wholeNumbers { get => _wholeNumbers; set { _wholeNumbers = value; Set(_value, true); } }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public float value { get => _value; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>
        /// This stub clamps, rounds and notifies as Unity's Slider does, but it never moves
        /// fillRect or handleRect, while Unity updates them on each change.
        /// </summary>
        void Set(float input, bool notify)
        {
            float clamped = Mathf.Clamp(input, _minValue, _maxValue);
            if (_wholeNumbers) clamped = Mathf.RoundToInt(clamped);
            if (_value == clamped) return;
            _value = clamped;
            if (notify) onValueChanged.Invoke(clamped);
        }
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string _text = "";

        public Text textComponent { get; set; }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public string text
        {
            get => _text;
            set
            {
                // This stub keeps every character as given, while Unity's InputField, which is
                // single-line by default, drops newlines and tabs before storing the text.
                if (_text == (value ?? "")) return;
                _text = value ?? "";
                onValueChanged.Invoke(_text);
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        /// <summary>
        /// With only this member, the default scale mode is ScaleWithScreenSize, while Unity's
        /// default is ConstantPixelSize, and this stub applies no scaling.
        /// </summary>
        public enum ScaleMode { ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster { }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { FixedColumnCount }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { PreferredSize }

        public FitMode verticalFit { get; set; }
    }
}
