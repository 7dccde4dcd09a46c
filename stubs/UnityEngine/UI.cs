// Stand-in for the engine's uGUI (UnityEngine.UI) and IMGUI (UnityEngine.GUI): what IMGUI draws in a
// frame is recorded for the host's screen; uGUI's canvases, rect transforms and graphics store their
// values (nothing is drawn), and the enabled canvases' texts, buttons and input fields answer the host.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Repaint = 7 }
    public enum ScaleMode { ScaleAndCrop, ScaleToFit }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
    }

    public enum FontStyle { Normal, Bold }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { (this.left, this.right, this.top, this.bottom) = (left, right, top, bottom); }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), hover = new GUIStyleState(), onHover = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public bool richText, wordWrap;
        public float fixedHeight;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            (fontSize, fontStyle, padding, richText, wordWrap, fixedHeight) = (other.fontSize, other.fontStyle, other.padding, other.richText, other.wordWrap, other.fixedHeight);
            (normal.background, normal.textColor) = (other.normal.background, other.normal.textColor);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), toggle = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public sealed class GUILayoutOption { }

    /// <summary>Immediate-mode GUI: each control is recorded for the host's screen as it is drawn, and
    /// the host's `click LABEL` / `set LABEL VALUE` reach the first control of the next frame that LABEL
    /// names: its own text (or, without one, the label before it), or the labels of its row and its
    /// text, or words of its row's labels followed by its text.</summary>
    public static class GUI
    {
        internal static readonly List<string> drawn = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static int depth;
        static string lastLabel = "", row, pending, pendingValue;

        /// <summary>A new frame: nothing drawn yet.</summary>
        internal static void BeginFrame()
        {
            drawn.Clear();
            lastLabel = "";
            row = null;
        }

        /// <summary>The host's request that no control took in the frame just drawn; it is dropped.</summary>
        internal static string Unanswered()
        {
            string left = pending;
            pending = null;
            return left;
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) =>
            drawn.Add($"texture {image.name} {image.width}x{image.height}");

        /// <summary>The host's click (value null) or set, for the next frame's controls.</summary>
        internal static void Answer(string label, string value) { pending = label.Trim(); pendingValue = value; }

        /// <summary>Records a control and returns the host's value for it, when it is the one asked for.</summary>
        internal static string Control(string kind, string text, string shown)
        {
            text = Plain(text);
            string label = text.Length > 0 ? text : lastLabel, context = row ?? lastLabel;
            drawn.Add(kind + " " + label + (shown != null ? ": " + shown : ""));
            // `set` reaches the controls that hold a value, `click` the buttons and toggles.
            if (pending == null || (pendingValue != null ? shown == null : kind == "slider" || kind == "field")) return null;
            bool named = label.StartsWith(pending, StringComparison.OrdinalIgnoreCase)
                || (context + " " + text).StartsWith(pending, StringComparison.OrdinalIgnoreCase)
                || (text.Length > 0 && pending.EndsWith(" " + text) && context.Contains(pending.Substring(0, pending.Length - text.Length - 1)));
            if (!named) return null;
            string value = pendingValue ?? "";
            pending = null;
            return value;
        }

        internal static void Label(string text)
        {
            lastLabel = Plain(text);
            if (row != null) row = (row + " " + lastLabel).Trim();
            drawn.Add("label " + lastLabel);
        }

        internal static void Row(bool begin) => row = begin ? "" : null;

        /// <summary>A value the control cannot take: reported, and the control keeps its own.</summary>
        internal static T Refuse<T>(string value, T keep)
        {
            Debug.LogWarning($"[host] '{value}' is not a value for that control");
            return keep;
        }

        /// <summary>The text as rich text shows it: its tags drawn as styles, anything else kept.</summary>
        internal static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", @"</?(b|i|size|color|material|quad)\b[^>]*>", "").Trim();

        public static bool Button(Rect position, string text, GUIStyle style) => Control("button", text, null) != null;
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Control("button", text, null) != null;
        public static bool Toggle(bool value, string text, GUIStyle style) =>
            GUI.Control("toggle", text, value ? "on" : "off") is string set
                ? set.Length == 0 ? !value : bool.TryParse(set, out bool on) ? on : GUI.Refuse(set, value) : value;
        public static float HorizontalSlider(float value, float leftValue, float rightValue) =>
            GUI.Control("slider", "", value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)) is string set
                ? float.TryParse(set, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)
                    ? Mathf.Clamp(v, leftValue, rightValue) : GUI.Refuse(set, value) : value;
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Control("field", "", text) ?? text;
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.Row(true);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUI.Row(true);
        public static void EndHorizontal() => GUI.Row(false);
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace = 2 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum SpriteMeshType { FullRect }

    /// <summary>A rectangle of the UI. Its anchors and pivot stay at the centre of the parent (their
    /// default: nothing moves them), so anchoredPosition is the local position's x and y.</summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
    }

    /// <summary>The root of a UI: whatever its Graphics hold is drawn while it is enabled.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Font : Object { }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, name = texture.name };
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Its listeners, called in the order they were added.</summary>
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    /// <summary>What a canvas draws: its colour and material are stored; nothing is drawn.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        static Material uiDefault;
        Material assigned;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
        /// <summary>The canvas's shared "UI/Default" material.</summary>
        public virtual Material defaultMaterial => uiDefault ??= new Material(Shader.Find("UI/Default"));
        /// <summary>The one assigned, else the default (assigning null goes back to it).</summary>
        public virtual Material material { get => assigned != null ? assigned : defaultMaterial; set => assigned = value; }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Text : Graphic
    {
        string shown = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public string text { get => shown; set => shown = value ?? ""; }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>A text field: setting text from a script calls no listener; the user's edit ends with onEndEdit.</summary>
    public class InputField : MonoBehaviour
    {
        public class EndEditEvent : Events.UnityEvent<string> { }
        string value = "";
        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();
        public string text { get => value; set => this.value = value ?? ""; }
    }

    /// <summary>The host's reach into the canvases: what the enabled ones show, and the user's click on a
    /// button and edit of an input field, found by their GameObject's name.</summary>
    static class Canvases
    {
        /// <summary>A live component under an enabled canvas whose canvases above are all enabled too.</summary>
        static bool Shown(Component c)
        {
            bool under = false;
            for (Transform t = c.transform; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() is Canvas canvas)
                {
                    if (!canvas.enabled) return false;
                    under = true;
                }
            return under;
        }

        static IEnumerable<T> OnScreen<T>() where T : Behaviour
        {
            foreach (GameObject root in Engine.Roots)
                foreach (T c in root.GetComponentsInChildren<T>())
                    if (c.enabled && Shown(c)) yield return c;
        }

        /// <summary>The host's `click NAME`: the button's onClick. False when no shown button has that name.</summary>
        internal static bool Click(string name)
        {
            foreach (Button b in OnScreen<Button>())
                if (b.name == name)
                {
                    Engine.Call(() => b.onClick.Invoke());
                    return true;
                }
            return false;
        }

        /// <summary>The host's `set NAME VALUE`: the input field takes the text as typed, then its edit
        /// ends. The longest NAME that names one wins; false when none does.</summary>
        internal static bool Set(string nameAndValue)
        {
            string[] w = nameAndValue.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int n = w.Length - 1; n >= 1; n--)
            {
                string name = string.Join(' ', w, 0, n), value = string.Join(' ', w, n, w.Length - n);
                foreach (InputField f in OnScreen<InputField>())
                    if (f.name == name)
                    {
                        f.text = value;
                        Engine.Call(() => f.onEndEdit.Invoke(f.text));
                        return true;
                    }
            }
            return false;
        }

        /// <summary>The host's `show`: each shown text (rich-text tags left out, as drawn) and input field.</summary>
        internal static List<string> ScreenLines()
        {
            var lines = new List<string>();
            foreach (GameObject root in Engine.Roots)
                foreach (Behaviour c in root.GetComponentsInChildren<Behaviour>())
                {
                    if (!c.enabled || !Shown(c)) continue;
                    if (c is Text t)
                        lines.Add($"text #{t.name} \"{(t.supportRichText ? GUI.Plain(t.text) : t.text.Trim())}\"");
                    else if (c is InputField f)
                        lines.Add($"field #{f.name}: {f.text}");
                }
            return lines;
        }
    }
}
