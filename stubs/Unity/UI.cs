// Stand-in for the Unity engine: the uGUI package (UnityEngine.UI) and UnityEvent
// (UnityEngine.Events). Graphics, texts, images, canvas scalers and buttons hold their values,
// since nothing lays out or draws UI here; the host reads the texts to show the screen. A
// button's onClick really calls its listeners when invoked.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    /// <summary>A list of parameterless listeners, called in the order they were added.</summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            if (call != null) _calls.Add(call);
        }

        /// <summary>Removes every registration of <paramref name="call"/>.</summary>

        public void Invoke()
        {
            // A listener may add or remove listeners; this call runs the ones present when it began.
            foreach (var call in _calls.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Base of everything drawn on a canvas.</summary>
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        /// <summary>The nearest enabled Canvas on this object or above it.</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    foreach (var c in t.gameObject.GetComponents<Canvas>())
                    {
                        if (c.enabled) return c;
                    }
                }
                return null;
            }
        }

        public RectTransform rectTransform => (RectTransform)transform;

        // UI graphics live on RectTransforms, as Unity requires.
        internal override void OnAttached() => RectTransforms.Ensure(go);
    }

    public class Text : Graphic
    {
        private string _text = "";

        public string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        private float _fillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        /// <summary>The filled fraction, clamped to 0..1 as Unity clamps it.</summary>
        public float fillAmount
        {
            get => _fillAmount;
            set => _fillAmount = Mathf.Clamp01(value);
        }
    }

    /// <summary>A drop shadow behind a graphic (a mesh effect in Unity).</summary>
    public class Shadow : Behaviour
    {
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : Behaviour
    {
    }

    /// <summary>A selectable's tints for each state.</summary>
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        // Unity's defaults for a new button.
        internal static ColorBlock Default => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        // Listeners added in code are not part of the object's data, so a clone starts with none.
        [NonSerialized] private ButtonClickedEvent _onClick = new ButtonClickedEvent();

        public ColorBlock colors { get; set; } = ColorBlock.Default;

        public ButtonClickedEvent onClick
        {
            get => _onClick;
            set => _onClick = value;
        }
    }
}
