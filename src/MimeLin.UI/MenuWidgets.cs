/*
 * Builds the menu's UI nodes in code with Unity UI. Fill makes a node stretched over its parent,
 * and Scrim, CoverImage, ScrollList and the slider's parts reuse it. Label makes text in the
 * HudTheme font that lets clicks through. Button, ControlRow and NumberField are built from these
 * pieces. Each new object is parented without keeping its world position, so it takes its place
 * from the parent's layout. SetCaption relies on Button having put a Text under the button.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// Builds the menu's pieces in code. Unlike <see cref="UiFactory"/>, the pieces are sized by
    /// the layout group they sit in, not placed in pixels.
    /// </summary>
    public static class MenuWidgets
    {
        /// <summary>A node carrying <paramref name="components"/>, stretched over its parent.</summary>
        public static RectTransform Fill(Transform parent, string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            // When the component list has no RectTransform, the object has a plain Transform, the
            // cast gives null, and adding a RectTransform replaces it.
            var rect = go.transform as RectTransform ?? go.AddComponent<RectTransform>();
            // Passing false keeps the local values, so the anchors and offsets set below are
            // measured against the parent.
            rect.SetParent(parent, false);
            // Anchors from zero to one with zero offsets make the rect follow the parent's edges
            // at whatever size the parent takes.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        /// <summary>A flat colour over the whole parent; it lets clicks through unless told otherwise.</summary>
        public static Image Scrim(Transform parent, string name, Color colour)
        {
            var image = Fill(parent, name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            image.color = colour;
            // Clicks fall through to whatever lies beneath; a caller that wants the scrim to block
            // input sets this back to true.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>The parent covered by <paramref name="sprite"/>; nothing shows without one.</summary>
        public static Image CoverImage(Transform parent, string name, Sprite sprite)
        {
            var image = Fill(parent, name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            image.sprite = sprite;
            // An Image with no sprite would still draw as a solid block of its colour, so it is
            // turned off instead.
            image.enabled = sprite != null;
            image.raycastTarget = false;
            return image;
        }

        public static Text Label(Transform parent, string name, string text, int size, Color colour,
            TextAnchor alignment = TextAnchor.MiddleCenter)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var label = go.GetComponent<Text>();
            label.font = HudTheme.Font;
            label.text = text;
            label.fontSize = size;
            label.color = colour;
            label.alignment = alignment;
            // Labels never take the click, so a caption laid over a button leaves the press to the
            // button.
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// A filled button showing <paramref name="caption"/>: at least <paramref name="width"/> wide,
        /// its caption <paramref name="height"/> points tall.
        /// </summary>
        public static Button Button(Transform parent, string name, string caption, Color colour, Action onClick,
            float width, int height)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, height * 2.5f);
            var image = go.GetComponent<Image>();
            image.color = colour;
            var button = go.GetComponent<Button>();
            // Making the image the target graphic lets the button tint it on hover and press.
            button.targetGraphic = image;
            // Wrapping onClick in a lambda adapts the plain Action to the listener type. With a
            // null onClick, the button gets no listener at all.
            if (onClick != null) button.onClick.AddListener(() => onClick());

            // The caption is stretched over the whole face, so its centred text sits in the middle
            // of the button.
            var label = Label(go.transform, "Label", caption, height, HudTheme.TextPrimary);
            var rect = label.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return button;
        }

        public static void SetCaption(Button button, string caption)
        {
            // Passing true includes inactive children. The first Text found is the caption that
            // Button adds, so the button must have a Text child.
            button.GetComponentInChildren<Text>(true).text = caption;
        }

        /// <summary>
        /// A vertical list that scrolls; returns the content rows go under. Its parent, the
        /// scrolling frame, carries the LayoutElement that sizes the list.
        /// </summary>
        public static RectTransform ScrollList(Transform parent, string name)
        {
            var frame = new GameObject(name, typeof(RectTransform), typeof(ScrollRect), typeof(LayoutElement));
            frame.transform.SetParent(parent, false);
            var content = Fill(frame.transform, "Content", typeof(RectTransform), typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter));
            var layout = content.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            // Without this, rows would be stretched to share the frame's height instead of keeping
            // their own height.
            layout.childForceExpandHeight = false;
            // The content grows with its rows, which gives the ScrollRect something taller than
            // the frame to scroll through.
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = frame.GetComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = (RectTransform)frame.transform;
            scroll.horizontal = false;
            // A flexible height of 1 lets the list take whatever height the parent's layout has
            // left over.
            frame.GetComponent<LayoutElement>().flexibleHeight = 1f;
            return content;
        }

        /// <summary>
        /// One adjustable setting: its caption and current value above a 0..1 slider between a
        /// low and a high caption. The slider's parent is the row.
        /// </summary>
        public static Slider ControlRow(Transform list, string name, string caption, string low, string high,
            out Text value)
        {
            // The row's vertical layout stacks, in order, the caption, the value, the slider and
            // the range captions, inside a preferred height of 96.
            var row = new GameObject(name, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(list, false);
            row.GetComponent<LayoutElement>().preferredHeight = 96f;
            Label(row.transform, "Caption", caption, 18, HudTheme.TextPrimary, TextAnchor.LowerLeft);
            // The value label starts empty and is handed back through the out parameter for the
            // caller to fill as the slider moves.
            value = Label(row.transform, "Value", string.Empty, 18, HudTheme.TextSecondary, TextAnchor.LowerLeft);

            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Slider));
            go.transform.SetParent(row.transform, false);
            var slider = go.GetComponent<Slider>();
            slider.targetGraphic = go.GetComponent<Image>();
            slider.targetGraphic.color = HudTheme.MenuControlQuiet;
            // Fill and handle both start stretched. The slider then sets their anchors from its
            // value, so the handle's 16 of extra width becomes its drawn width.
            var fill = Fill(go.transform, "Fill", typeof(RectTransform), typeof(Image));
            fill.GetComponent<Image>().color = HudTheme.TextSecondary;
            slider.fillRect = fill;
            var handle = Fill(go.transform, "Handle", typeof(RectTransform), typeof(Image));
            handle.GetComponent<Image>().color = HudTheme.TextPrimary;
            handle.sizeDelta = new Vector2(16f, 0f);
            slider.handleRect = handle;

            // The horizontal layout puts the low caption at the left end and the high caption at
            // the right end, under the slider.
            var ends = new GameObject("Range", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            ends.transform.SetParent(row.transform, false);
            Label(ends.transform, "Low", low, 15, HudTheme.TextSecondary, TextAnchor.MiddleLeft);
            Label(ends.transform, "High", high, 15, HudTheme.TextSecondary, TextAnchor.MiddleRight);
            return slider;
        }

        /// <summary>A text field for a number; its LayoutElement is the caller's to size.</summary>
        public static InputField NumberField(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(InputField), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = HudTheme.MenuControlQuiet;
            var field = go.GetComponent<InputField>();
            field.targetGraphic = go.GetComponent<Image>();
            var text = Label(go.transform, "Text", string.Empty, 18, HudTheme.TextPrimary, TextAnchor.MiddleLeft);
            // With rich text off, anything typed shows exactly as typed instead of being read as
            // markup.
            text.supportRichText = false;
            var textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            // The input field writes what is typed into this label.
            field.textComponent = text;
            return field;
        }
    }
}
