using MimeLin.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// One page of the menu: a full-screen root under the shell's safe area,
    /// shown or hidden as a whole.
    /// </summary>
    public abstract class MenuScreen
    {
        /// <summary>The page's root, stretched over its parent.</summary>
        protected RectTransform Root { get; }

        protected MenuScreen(Transform parent, string name)
        {
            Root = MenuWidgets.Fill(parent, name, typeof(RectTransform));
        }

        /// <summary>
        /// This reads activeSelf, so a page reports visible while an inactive ancestor still hides
        /// it.
        /// </summary>
        public bool IsVisible => Root.gameObject.activeSelf;

        /// <summary>
        /// Virtual so a page can do more on show or hide. Overrides should still toggle Root, which
        /// IsVisible reads.
        /// </summary>
        public virtual void SetVisible(bool visible)
        {
            Root.gameObject.SetActive(visible);
        }

        /// <summary>
        /// A centred vertical column, a share of the parent's height tall but
        /// never taller than <paramref name="maxHeight"/>.
        /// </summary>
        protected static RectTransform Column(Transform parent, string name, float proportionalHeight,
            float maxHeight, TextAnchor alignment = TextAnchor.UpperCenter)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(VerticalLayoutGroup));
            // worldPositionStays false keeps the anchors and size set below in the parent's local
            // space.
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // A parent without a RectTransform has no height to take a share of, so the column
            // falls back to maxHeight. For example, a 900-tall parent at share 1 gives 900, which
            // the cap below cuts to 420.
            float tall = parent is RectTransform area ? area.rect.height * proportionalHeight : maxHeight;
            // As wide as the pause diagnostics' column.
            rect.sizeDelta = new Vector2(520f, Mathf.Min(tall, maxHeight));

            var layout = go.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 12f;
            layout.childAlignment = alignment;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            return rect;
        }
    }
}
