// Stand-in for Unity's uGUI types (plain, no engine, no rendering): UIBehaviour, Graphic,
// MaskableGraphic, Image, Text, Selectable, Button, ColorBlock and Navigation.
using UnityEngine.Events;

namespace UnityEngine.EventSystems {
    public abstract class UIBehaviour : MonoBehaviour {
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}

namespace UnityEngine.UI {
    using UnityEngine.EventSystems;

    public abstract class Graphic : UIBehaviour {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic {
        /// <summary>
        /// Unity's Image.Type also has Tiled and Filled; this stub offers only Simple and Sliced.
        /// </summary>
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic {
        public string text { get; set; }
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        // Stand-in metric: half the font size per character below U+2E80, the full size for wider (CJK) ones.
        public float preferredWidth {
            get {
                float w = 0f;
                if (!string.IsNullOrEmpty(text))
                    foreach (var r in text.EnumerateRunes()) w += r.Value < 0x2E80 ? fontSize * 0.5f : fontSize;
                return w;
            }
        }
    }

    public class Selectable : UIBehaviour {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    }

    public class Button : Selectable {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>
    /// Unity's ColorBlock also carries disabledColor and colorMultiplier, both set in its default
    /// block; this stub has neither field.
    /// </summary>
    public struct ColorBlock {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
        public float fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock {
            normalColor = new Color(1f, 1f, 1f, 1f), highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f), selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            fadeDuration = 0.1f,
        };
    }

    public struct Navigation {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode { get; set; }
    }
}
