/*
 * Builds Unity UI nodes in code. Each Create method goes through the private Create, which makes a
 * GameObject with a RectTransform under the parent and positions it with Place. The caller's
 * method then adds an Image, Text, Button or Slider to that node. Buttons and sliders are built on
 * top of panels, with a child label or fill swatch. CreateIconButton works on a node that already
 * exists: it clears the node's children before stretching a new label over it. Colours come from
 * the constants here and from HudTheme.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// Builds the panels' pieces in code: every position is in pixels from the parent's top-left
    /// corner, y growing downward.
    /// </summary>
    public static class UiFactory
    {
        /// <summary>
        /// Button and slider backgrounds. CreateIconButton also uses it for its Image.
        /// </summary>
        public static readonly Color ButtonNormal = new Color(0.20f, 0.23f, 0.29f, 0.95f);
        /// <summary>
        /// Slider fill colour.
        /// </summary>
        public static readonly Color ButtonSelected = new Color(0.16f, 0.46f, 0.78f, 0.95f);
        public static readonly Color WarningText = new Color(1f, 0.78f, 0.30f, 1f);

        /// <summary>Anchors <paramref name="rect"/> to its parent's top-left corner at x, y, sized w by h.</summary>
        public static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchors and pivot both sit at the top-left, so anchoredPosition measures from the
            // parent's top-left corner to this rect's top-left corner.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Unity's y axis grows upward, so y is negated. For example, Place(r, 10, 20, 100, 30)
            // gives anchoredPosition (10, -20): the top edge sits 20 px below the parent's top.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>Anchors <paramref name="rect"/> to a corner of its parent, inset by the margins.</summary>
        public static void PlaceCorner(RectTransform rect, Vector2 corner, float marginX, float marginY,
            float width, float height)
        {
            // corner is a normalised anchor such as (1, 0) for bottom-right. Anchor and pivot both
            // take it, so the rect hugs that corner.
            rect.anchorMin = corner;
            rect.anchorMax = corner;
            rect.pivot = corner;
            // On the far side of an axis (above 0.5), the margin is negated so the inset still
            // points inward. Corner (1, 1) with margins 8 and 12 gives (-8, -12); corner (0, 0)
            // gives (8, 12). A value of exactly 0.5 counts as the near side.
            rect.anchoredPosition = new Vector2(
                corner.x > 0.5f ? -marginX : marginX,
                corner.y > 0.5f ? -marginY : marginY);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>Destroys every child, detached first so a rebuild in the same frame cannot find them.</summary>
        public static void ClearChildren(Transform parent)
        {
            // Runs from the last child down, because detaching a child shifts the indices of the
            // children after it.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                child.transform.SetParent(null, false);
                // Object.Destroy only takes effect at the end of the frame, which is why the
                // detach above happens first.
                UnityEngine.Object.Destroy(child);
            }
        }

        public static Image CreatePanel(Transform parent, string name, float x, float y, float width, float height)
        {
            // Same as the overload below, with HudTheme.Surface as the colour.
            return CreatePanel(parent, name, x, y, width, height, HudTheme.Surface);
        }

        public static Image CreatePanel(Transform parent, string name, float x, float y, float width, float height,
            Color colour)
        {
            // The Image keeps its default raycast target, so panels catch pointer hits, unlike
            // swatches and labels.
            Image image = Create(parent, name, x, y, width, height).AddComponent<Image>();
            image.color = colour;
            return image;
        }

        public static Image CreateSwatch(Transform parent, string name, float x, float y, float width, float height,
            Color colour)
        {
            Image image = CreatePanel(parent, name, x, y, width, height, colour);
            // Purely visual: it never becomes a raycast hit.
            image.raycastTarget = false;
            return image;
        }

        public static Text CreateText(Transform parent, string name, string text, float x, float y, float width,
            float height, int fontSize = 14, TextAnchor alignment = TextAnchor.UpperLeft)
        {
            Text label = Create(parent, name, x, y, width, height).AddComponent<Text>();
            label.text = text;
            label.font = HudTheme.Font;
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.color = HudTheme.TextPrimary;
            // Turned off so a label over a button or panel does not take its pointer hits.
            label.raycastTarget = false;
            return label;
        }

        public static Button CreateButton(Transform parent, string name, string label, float x, float y,
            float width, float height, Action onClick)
        {
            Image background = CreatePanel(parent, name, x, y, width, height, ButtonNormal);
            Button button = background.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            // The label is a child with the button's own size at (0, 0), so it covers the whole
            // background and centres the text.
            CreateText(background.transform, "Label", label, 0f, 0f, width, height, 15, TextAnchor.MiddleCenter);
            // The Action is wrapped in a lambda to fit the UnityEvent listener. A null onClick
            // gives a button with no listener.
            if (onClick != null) button.onClick.AddListener(() => onClick());
            return button;
        }

        /// <summary>Turns an existing square node into a button showing <paramref name="label"/>.</summary>
        public static Button CreateIconButton(GameObject target, string label)
        {
            // Reuses an existing Image or Button rather than adding another, since a GameObject
            // can carry only one Graphic.
            Image background = target.GetComponent<Image>();
            if (background == null) background = target.AddComponent<Image>();
            background.color = ButtonNormal;
            Button button = target.GetComponent<Button>();
            if (button == null) button = target.AddComponent<Button>();
            button.targetGraphic = background;
            // Removes any earlier label, so calling this twice on the same node still leaves a
            // single label.
            ClearChildren(target.transform);
            // Created at zero size, then stretched below with full anchors and zero offsets, so it
            // fills the target whatever the target's size.
            Text text = CreateText(target.transform, "Label", label, 0f, 0f, 0f, 0f, 22, TextAnchor.MiddleCenter);
            RectTransform rect = text.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return button;
        }

        /// <summary>A 0..1 slider starting at <paramref name="value"/>, reporting each change.</summary>
        public static Slider CreateSlider(Transform parent, string name, float x, float y, float width, float height,
            float value, Action<float> onChanged)
        {
            Image background = CreatePanel(parent, name, x, y, width, height, ButtonNormal);
            Slider slider = background.gameObject.AddComponent<Slider>();
            slider.targetGraphic = background;
            // The fill starts at zero size; the Slider component sizes fillRect from its value.
            slider.fillRect = CreateSwatch(background.transform, "Fill", 0f, 0f, 0f, 0f, ButtonSelected).rectTransform;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // The listener is attached after the starting value is set, so setting that value does
            // not fire onChanged.
            slider.value = value;
            if (onChanged != null) slider.onValueChanged.AddListener(v => onChanged(v));
            return slider;
        }

        private static GameObject Create(Transform parent, string name, float x, float y, float width, float height)
        {
            GameObject node = new GameObject(name, typeof(RectTransform));
            // worldPositionStays is false, so the node keeps local values and Place's pixel
            // offsets apply relative to the parent.
            node.transform.SetParent(parent, false);
            Place((RectTransform)node.transform, x, y, width, height);
            return node;
        }
    }
}
