/*
 * Creates uGUI objects from code instead of prefabs. Each helper makes a GameObject with the
 * needed components and parents it with worldPositionStays false, so local layout values are kept.
 * It then sets anchors and sizes and returns the main component. MakeBar and MakeButton build on
 * MakeImage and MakeText, and bar fills share one lazily made white sprite.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GALMETO.UI
{
    /// <summary>Builds UI hierarchies programmatically (prototype has no UI prefabs).</summary>
    public static class UiFactory
    {
        /// <summary>
        /// Fetches the built-in font on every access, so callers that use it repeatedly keep it in
        /// a local.
        /// </summary>
        public static Font DefaultFont => Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        private static Sprite _white;
        public static Sprite WhiteSprite
        {
            get
            {
                // Created on first use and recreated if Unity has destroyed it, since Unity's ==
                // treats a destroyed object as null. The rect covers the whole 4×4 white texture.
                if (_white == null)
                    _white = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.zero);
                return _white;
            }
        }

        /// <summary>Full-screen scalable canvas.</summary>
        public static Transform MakeCanvas(Transform parent, string name, int sortingOrder = 0)
        {
            var go = new GameObject(name, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(parent, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // At 0.5 the scale blends width and height ratios equally against the 1920×1080
            // reference, so the layout keeps its proportions on other aspect ratios.
            scaler.matchWidthOrHeight = 0.5f;
            return go.transform;
        }

        public static Text MakeText(Transform parent, Font font, string name, int size,
            TextAnchor anchor, Vector2 anchorPoint, Vector2 pos, Vector2 sizeDelta)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text), typeof(Shadow));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = anchorPoint;
            // With the pivot equal to the anchor, pos offsets from that same point. Anchor (0,1)
            // with pos (40,-30) puts the text's top-left corner 40 right of and 30 below the
            // screen's top-left.
            rect.pivot = anchorPoint;
            rect.anchoredPosition = pos;
            rect.sizeDelta = sizeDelta;

            var text = go.GetComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.alignment = anchor;
            text.color = Color.white;
            text.raycastTarget = false;
            go.GetComponent<Shadow>().effectDistance = new Vector2(2, -2);
            return text;
        }

        public static Image MakeImage(Transform parent, string name, Color color,
            Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            // Zero offsets make the rect exactly fill its anchor area. When anchorMin equals
            // anchorMax the size is zero until a caller sets sizeDelta.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var image = go.GetComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>Gauge bar: dark background with a colored fill child whose
        ///   fillAmount drives the gauge value.</summary>
        public static void MakeBar(Transform parent, string name, Vector2 pos,
            Color color, out Image fill, Vector2? size = null)
        {
            // Anchors and pivot at (0,0) make pos the bar's bottom-left corner measured from the
            // parent's bottom-left.
            var bg = MakeImage(parent, name, new Color(0, 0, 0, 0.5f),
                Vector2.zero, Vector2.zero);
            var rect = (RectTransform)bg.transform;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = pos;
            rect.sizeDelta = size ?? new Vector2(360, 22);

            fill = MakeImage(bg.transform, "Fill", color, Vector2.zero, Vector2.one);
            // The Filled type needs a sprite to draw. The white sprite tinted by color gives a
            // solid fill that fillAmount clips from left to right.
            fill.sprite = WhiteSprite;
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            var f = (RectTransform)fill.transform;
            // The 3-pixel inset leaves a dark frame of the background visible around the fill.
            f.offsetMin = new Vector2(3, 3);
            f.offsetMax = new Vector2(-3, -3);
        }

        public static Button MakeButton(Transform parent, Font font, string label,
            Vector2 anchorPoint, Vector2 pos, Vector2 size, UnityAction onClick)
        {
            // The label doubles as the GameObject name.
            var image = MakeImage(parent, label, Color.white, anchorPoint, anchorPoint);
            var rect = (RectTransform)image.transform;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            var button = image.gameObject.AddComponent<Button>();
            var colors = button.colors;
            colors.normalColor = new Color(0.25f, 0.06f, 0.05f, 0.85f);
            colors.highlightedColor = new Color(0.7f, 0.1f, 0.07f, 0.95f);
            // Selected matches highlighted, so a clicked or keyboard-selected button keeps the
            // hover color rather than a separate tint.
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = new Color(0.95f, 0.75f, 0.2f, 1f);
            colors.colorMultiplier = 1f;
            button.colors = colors;
            button.onClick.AddListener(onClick);
            // The label uses the button's own size and centered anchoring, so its text is centered
            // over the button.
            var text = MakeText(image.transform, font, "Label", 40, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.5f), Vector2.zero, size);
            text.text = label;
            text.color = new Color(0.98f, 0.9f, 0.7f);
            return button;
        }
    }
}
