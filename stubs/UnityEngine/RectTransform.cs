// Stands in for Unity's UI layout core (UnityEngine: RectTransform, Canvas, Sprite, Font and the text enums):
// a RectTransform's rect is laid out from its parent's rect and its anchors as Unity does; a root Canvas spans the
// screen. Nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter }
    public enum HorizontalWrapMode { Overflow }
    public enum VerticalWrapMode { Overflow }

    public sealed class RectTransform : Transform
    {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        Vector2 _sizeDelta = new Vector2(100f, 100f), _anchoredPosition;

        public Vector2 anchorMin { get => _anchorMin; set => Resize(() => _anchorMin = value); }
        public Vector2 anchorMax { get => _anchorMax; set => Resize(() => _anchorMax = value); }
        public Vector2 pivot { get => _pivot; set => Resize(() => _pivot = value); }
        public Vector2 sizeDelta { get => _sizeDelta; set => Resize(() => _sizeDelta = value); }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                Resize(() => { _sizeDelta -= offset; _anchoredPosition += Scale(offset, Vector2.one - _pivot); });
            }
        }

        public Vector2 offsetMax
        {
            get => _anchoredPosition + Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                Resize(() => { _sizeDelta += offset; _anchoredPosition += Scale(offset, _pivot); });
            }
        }

        /// <summary>The rectangle in local space, around the pivot: the parent's size between the anchors plus
        /// sizeDelta; a root Canvas is the screen.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 Size
        {
            get
            {
                if (!(parent is RectTransform p)) return GetComponent<Canvas>() != null ? new Vector2(Screen.width, Screen.height) : _sizeDelta;
                Vector2 parentSize = p.Size;
                return new Vector2(parentSize.x * (_anchorMax.x - _anchorMin.x), parentSize.y * (_anchorMax.y - _anchorMin.y)) + _sizeDelta;
            }
        }

        static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        // Unity tells a rectangle's behaviours, and those below it, when its size changes.
        void Resize(System.Action change)
        {
            Vector2 before = Size;
            change();
            if (Size != before) DimensionsChanged(this);
        }

        static void DimensionsChanged(Transform t)
        {
            foreach (MonoBehaviour mb in t.gameObject.GetComponents<MonoBehaviour>())
                if (mb.isActiveAndEnabled) PlayerLoop.Send(mb, "OnRectTransformDimensionsChange");
            foreach (Transform child in t.Children.ToArray()) DimensionsChanged(child);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overridePixelPerfect { get; set; }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public sealed class Font : Object
    {
        internal Font(string name) { this.name = name; }
    }
}
