// Stand-in for the engine's UI Toolkit (UnityEngine.UIElements): a real element tree (names, class
// lists, inline styles, Q/Query), the USS/TSS rules that decide what shows (display, visibility) and
// where a box is (position, edges, width, height: there is no layout engine, so an element whose box
// its styles do not set fills its parent), UXML read from <output>/Resources as plain XML, events
// dispatched to registered callbacks (trickling down from the panel's root, then bubbling up), the
// scheduler and generateVisualContent run by the frame loop, UIDocument and PanelSettings. The
// host's mouse and wheel reach the element under the pointer; its `click`, `set` and `show` reach
// elements by name (RuntimePanels).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum WhiteSpace { Normal }
    /// <summary>
    /// Unity's StyleKeyword also has Auto and Initial, which this enum lacks.
    /// </summary>
    public enum StyleKeyword { Undefined = 0, Null = 1, None = 3 }
    public enum LengthUnit { Pixel, Percent }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    // ------------------------------------------------------------------ style values

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
    }

    /// <summary>A style value: set (keyword Undefined) or not (Null).</summary>
    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        public StyleLength(Length value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleLength(float value) => new StyleLength(new Length(value));
        public static implicit operator StyleLength(Length value) => new StyleLength(value);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value;
        public StyleKeyword keyword;
        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T> { value = value };
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;
        public static implicit operator StyleColor(Color value) => new StyleColor { value = value };
    }

    public struct Background
    {
        public Texture2D texture;
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleKeyword keyword;
        public StyleBackground(Texture2D texture) { value = new Background { texture = texture }; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
    }

    /// <summary>An element's inline style: what the code sets, read back as set (keyword Null when unset).</summary>
    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength marginLeft { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
    }

    sealed class InlineStyle : IStyle
    {
        /// <summary>By USS property name.</summary>
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        T Get<T>(string property, T unset) => values.TryGetValue(property, out object v) ? (T)v : unset;
        void Put(string property, object value, StyleKeyword keyword)
        {
            if (keyword == StyleKeyword.Null) values.Remove(property); else values[property] = value;
        }
        static readonly StyleLength NoLength = new StyleLength { keyword = StyleKeyword.Null };
        public StyleLength width { get => Get("width", NoLength); set => Put("width", value, value.keyword); }
        public StyleLength height { get => Get("height", NoLength); set => Put("height", value, value.keyword); }
        public StyleLength left { get => Get("left", NoLength); set => Put("left", value, value.keyword); }
        public StyleLength top { get => Get("top", NoLength); set => Put("top", value, value.keyword); }
        public StyleLength minWidth { get => Get("min-width", NoLength); set => Put("min-width", value, value.keyword); }
        public StyleLength marginLeft { get => Get("margin-left", NoLength); set => Put("margin-left", value, value.keyword); }
        public StyleEnum<DisplayStyle> display
        {
            get => Get("display", new StyleEnum<DisplayStyle> { keyword = StyleKeyword.Null });
            set => Put("display", value, value.keyword);
        }
        public StyleEnum<Position> position
        {
            get => Get("position", new StyleEnum<Position> { keyword = StyleKeyword.Null });
            set => Put("position", value, value.keyword);
        }
        public StyleEnum<WhiteSpace> whiteSpace
        {
            get => Get("white-space", new StyleEnum<WhiteSpace> { keyword = StyleKeyword.Null });
            set => Put("white-space", value, value.keyword);
        }
        public StyleColor color { get => Get("color", new StyleColor { keyword = StyleKeyword.Null }); set => Put("color", value, value.keyword); }
        public StyleColor backgroundColor
        {
            get => Get("background-color", new StyleColor { keyword = StyleKeyword.Null });
            set => Put("background-color", value, value.keyword);
        }
        public StyleBackground backgroundImage
        {
            get => Get("background-image", new StyleBackground(StyleKeyword.Null));
            set => Put("background-image", value, value.keyword);
        }
    }

    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
    }

    sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement element;
        internal ResolvedStyle(VisualElement element) { this.element = element; }
        public float width => element.worldBound.width;
        public float height => element.worldBound.height;
    }

    // ------------------------------------------------------------------ events

    public interface IEventHandler { }

    public delegate void EventCallback<in T>(T evt);

    public abstract class EventBase
    {
        internal bool stopped;
        public IEventHandler target { get; internal set; }
        internal IEventHandler currentTarget;
        public void StopPropagation() => stopped = true;
        /// <summary>Disabled elements hear no pointer, click or wheel events.</summary>
        internal virtual bool SkipsDisabled => true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    /// <summary>Positions are in panel pixels from the top left; localPosition is from the element whose
    /// callback runs.</summary>
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        public int button { get; internal set; } = -1;
        public int clickCount { get; internal set; }
        public Vector3 position { get; internal set; }
        public Vector3 localPosition =>
            currentTarget is VisualElement e ? position - new Vector3(e.worldBound.x, e.worldBound.y, 0f) : position;
        public bool ctrlKey { get; internal set; }
        public bool commandKey { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    /// <summary>The system took the pointer away; a mouse never does.</summary>
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        internal override bool SkipsDisabled => false;
    }

    /// <summary>delta.y is positive when the wheel turns toward the user (scrolling down).</summary>
    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; internal set; }
    }

    /// <summary>
    /// Only newValue is carried, whereas Unity's ChangeEvent also has previousValue.
    /// </summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; internal set; }
        internal override bool SkipsDisabled => false;
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        internal readonly List<(Type type, Action<EventBase> call, bool trickle)> callbacks = new List<(Type, Action<EventBase>, bool)>();

        /// <summary>
        /// Each call adds a new entry, so registering the same callback twice makes it run twice.
        /// Unity ignores a second registration of a callback that is already registered for the
        /// same phase.
        /// </summary>
        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new() =>
            callbacks.Add((typeof(T), e => callback((T)e), useTrickleDown == TrickleDown.TrickleDown));
    }

    public interface INotifyValueChanged<T> { }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    /// <summary>While an element holds a pointer, that pointer's events go to it.</summary>
    public static class PointerCaptureHelper
    {
        internal static readonly Dictionary<int, VisualElement> captured = new Dictionary<int, VisualElement>();

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            captured.TryGetValue(pointerId, out VisualElement e) && e == handler;

        /// <summary>
        /// Only the element that loses the pointer hears of the change, through
        /// PointerCaptureOutEvent, whereas Unity also sends a PointerCaptureEvent to the new
        /// holder. Captures here sit in one table for all panels, keyed by pointer id alone, where
        /// Unity keeps them per panel.
        /// </summary>
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId) || !(handler is VisualElement e)) return;
            ReleaseFrom(pointerId);
            captured[pointerId] = e;
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId)) ReleaseFrom(pointerId);
        }

        static void ReleaseFrom(int pointerId)
        {
            if (!captured.Remove(pointerId, out VisualElement old)) return;
            RuntimePanels.Send(new PointerCaptureOutEvent(), old);
        }
    }

    // ------------------------------------------------------------------ focus, panel

    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }
        public FocusController focusController => ((VisualElement)this).panel?.focusController;

        /// <summary>Takes the focus, when the element can and is in a panel.</summary>
        public void Focus()
        {
            // Only focusable and a panel are checked, and no focus or blur event is sent. Unity's
            // Focus also requires the element to be enabled and shown (canGrabFocus), and it sends
            // FocusOut, Blur, FocusIn and Focus events.
            if (focusable && focusController is FocusController f) f.Switch((VisualElement)this);
        }
    }

    public sealed class FocusController
    {
        readonly Panel owner;
        VisualElement focused;
        internal FocusController(Panel owner) { this.owner = owner; }

        /// <summary>Null once the focused element has left the panel.</summary>
        public Focusable focusedElement => focused != null && focused.panel == owner ? focused : null;

        internal void Switch(VisualElement e)
        {
            if (focused == e) return;
            focused = e;
            StyleVersion.Bump();
        }
    }

    public interface IPanel
    {
        FocusController focusController { get; }
    }

    /// <summary>One panel per PanelSettings: the UIDocuments that share the settings share its tree.</summary>
    sealed class Panel : IPanel
    {
        internal readonly PanelSettings settings;
        internal readonly VisualElement visualTree;
        public FocusController focusController { get; }

        internal Panel(PanelSettings settings)
        {
            this.settings = settings;
            visualTree = new VisualElement { pickingMode = PickingMode.Ignore, fillsParent = true, owner = this };
            focusController = new FocusController(this);
        }

        /// <summary>Screen pixels per panel pixel.</summary>
        internal float Scale
        {
            get
            {
                float scale = settings.scale;
                if (settings.scaleMode == PanelScaleMode.ScaleWithScreenSize && settings.referenceResolution.x > 0 && settings.referenceResolution.y > 0)
                {
                    // MatchWidthOrHeight: between the width's and the height's ratio, in log space.
                    double w = Math.Log(Screen.width / (double)settings.referenceResolution.x, 2);
                    double h = Math.Log(Screen.height / (double)settings.referenceResolution.y, 2);
                    scale *= (float)Math.Pow(2, w + (h - w) * settings.match);
                }
                return scale > 0f ? scale : 1f;
            }
        }

        internal Rect Bounds => new Rect(0f, 0f, Screen.width / Scale, Screen.height / Scale);

        /// <summary>From the engine's mouse position (pixels from the bottom left).</summary>
        internal Vector2 FromScreen(Vector3 mouse) => new Vector2(mouse.x / Scale, (Screen.height - mouse.y) / Scale);
    }

    /// <summary>Bumped by whatever changes which rules an element matches (classes, names, the tree,
    /// enabled, checked, focus), so each element's matched rules are worked out again only then.</summary>
    static class StyleVersion
    {
        internal static int current = 1;
        internal static void Bump() => current++;
    }

    // ------------------------------------------------------------------ the element

    public class VisualElement : Focusable, IVisualElementScheduler
    {
        internal VisualElement hierarchyParent;
        internal readonly List<VisualElement> kids = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        internal readonly InlineStyle inline = new InlineStyle();
        /// <summary>A UXML element's style attribute: above the sheets, below the inline style set by code.</summary>
        internal Dictionary<string, string> uxmlStyle;
        internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
        internal Panel owner;
        /// <summary>The panel's root and a document's root fill the panel.</summary>
        internal bool fillsParent;
        /// <summary>A control's own part (a toggle's checkmark, a foldout's header): not listed by `show`.</summary>
        internal bool part;
        internal bool enabledSelf = true, repaint = true;
        internal List<ScheduledItem> scheduled;
        int computedVersion;
        Dictionary<string, string> computed;
        string elementName;

        public string name
        {
            get => elementName;
            set { elementName = value; StyleVersion.Bump(); }
        }
        public PickingMode pickingMode { get; set; }
        public string tooltip { get; set; } = "";
        public IStyle style => inline;
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public IVisualElementScheduler schedule => this;

        public VisualElement parent => hierarchyParent;
        public IPanel panel
        {
            get
            {
                VisualElement top = this;
                while (top.hierarchyParent != null) top = top.hierarchyParent;
                return top.owner;
            }
        }

        /// <summary>Where Add puts children: the element itself, or a control's content part.</summary>
        internal virtual VisualElement contentContainer => this;
        public int childCount => contentContainer.kids.Count;
        public VisualElement this[int index] => contentContainer.kids[index];
        public IEnumerable<VisualElement> Children() => contentContainer.kids.ToArray();
        public int IndexOf(VisualElement element) => contentContainer.kids.IndexOf(element);
        public void Add(VisualElement child) => contentContainer.HierarchyInsert(contentContainer.kids.Count, child);
        public void Insert(int index, VisualElement element) => contentContainer.HierarchyInsert(index, element);

        public void Clear()
        {
            foreach (VisualElement child in contentContainer.kids.ToArray()) child.RemoveFromHierarchy();
        }

        public void RemoveFromHierarchy()
        {
            if (hierarchyParent == null) return;
            hierarchyParent.kids.Remove(this);
            hierarchyParent = null;
            StyleVersion.Bump();
        }

        internal void HierarchyInsert(int index, VisualElement child)
        {
            child.RemoveFromHierarchy();
            kids.Insert(Math.Min(index, kids.Count), child);
            child.hierarchyParent = this;
            child.repaint = true;
            StyleVersion.Bump();
        }

        /// <summary>Whether the element is below this one (itself excluded).</summary>
        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child?.hierarchyParent; e != null; e = e.hierarchyParent) if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (VisualElement e = hierarchyParent; e != null; e = e.hierarchyParent) if (e is T t) return t;
            return null;
        }

        // ---- classes

        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || classes.Contains(className)) return;
            classes.Add(className);
            StyleVersion.Bump();
        }

        public void RemoveFromClassList(string className)
        {
            if (classes.Remove(className)) StyleVersion.Bump();
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }

        public bool ClassListContains(string cls) => classes.Contains(cls);
        public IEnumerable<string> GetClasses() => classes;

        // ---- enabled

        public void SetEnabled(bool value)
        {
            // No unity-disabled class is added, so rules see this state only through :disabled and
            // :enabled. Unity's SetEnabled also puts that class on the element.
            if (enabledSelf == value) return;
            enabledSelf = value;
            StyleVersion.Bump();
        }

        internal bool enabledInHierarchy => enabledSelf && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);

        // ---- drawing and the scheduler

        /// <summary>generateVisualContent runs again in this frame's repaint.</summary>
        public void MarkDirtyRepaint() => repaint = true;

        /// <summary>
        /// The item returned has none of Unity's Every, StartingIn, Until, Pause or Resume, so
        /// nothing can repeat, delay or pause what is scheduled.
        /// </summary>
        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent)
        {
            var item = new ScheduledItem(timerUpdateEvent);
            (scheduled ??= new List<ScheduledItem>()).Add(item);
            return item;
        }

        // ---- styles and boxes

        /// <summary>The USS properties that this element's matching rules give it, the winners of the cascade.</summary>
        internal Dictionary<string, string> Computed()
        {
            if (computedVersion == StyleVersion.current) return computed;
            var found = new List<(int specificity, int order, StyleRule rule)>();
            int sheet = 0;
            void From(StyleSheet s)
            {
                sheet++;
                foreach (StyleRule r in s.Candidates(this))
                    if (r.Matches(this)) found.Add((r.specificity, sheet * 100000 + r.order, r));
            }
            var line = new List<VisualElement>();
            for (VisualElement e = this; e != null; e = e.hierarchyParent) line.Insert(0, e);
            if (line[0].owner?.settings.themeStyleSheet is StyleSheet theme) From(theme);
            foreach (VisualElement e in line) foreach (StyleSheet s in e.sheets) From(s);
            computed = new Dictionary<string, string>();
            foreach (var (_, _, rule) in found.OrderBy(f => f.specificity).ThenBy(f => f.order))
                foreach (var p in rule.properties) computed[p.Key] = p.Value;
            if (uxmlStyle != null) foreach (var p in uxmlStyle) computed[p.Key] = p.Value;
            computedVersion = StyleVersion.current;
            return computed;
        }

        internal bool displayed
        {
            get
            {
                if (inline.values.TryGetValue("display", out object d)) return ((StyleEnum<DisplayStyle>)d).value != DisplayStyle.None;
                return !(Computed().TryGetValue("display", out string css) && css == "none");
            }
        }

        internal bool visibleSelf => !(Computed().TryGetValue("visibility", out string v) && v == "hidden");

        /// <summary>A length of the inline style or of the rules, in pixels; null when unset or auto.</summary>
        float? LengthOf(string property, float basis)
        {
            if (inline.values.TryGetValue(property, out object v))
            {
                var l = (StyleLength)v;
                return l.keyword != StyleKeyword.Undefined ? null : l.value.unit == LengthUnit.Percent ? basis * l.value.value / 100f : l.value.value;
            }
            if (!Computed().TryGetValue(property, out string css)) return null;
            if (!lengths.TryGetValue(css, out var parsed))
            {
                // Only a plain number, optionally followed by px or %, is read. A value given
                // through var() reads as unset, whereas Unity replaces var() with the custom
                // property's value.
                Match m = Regex.Match(css, @"^(-?[\d.]+)(px|%)?$");
                lengths[css] = parsed = m.Success ? (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), m.Groups[2].Value == "%") : null;
            }
            return parsed is (float n, bool percent) ? percent ? basis * n / 100f : n : (float?)null;
        }

        /// <summary>USS lengths as read: the number and whether it is a percentage; null for auto and the rest.</summary>
        static readonly Dictionary<string, (float, bool)?> lengths = new Dictionary<string, (float, bool)?>();

        bool Percent(string property) =>
            inline.values.TryGetValue(property, out object v) ? ((StyleLength)v).value.unit == LengthUnit.Percent
                : Computed().TryGetValue(property, out string css) && css.EndsWith("%");

        /// <summary>The box in panel pixels, and whether the styles fix it on both axes. No layout engine: an
        /// axis is fixed by its size (pixels, or a share of a fixed parent) or, when absolute, by both its
        /// edges; an axis left open fills the rest of the parent from its start edge.</summary>
        internal (Rect rect, bool fixedBox) Box()
        {
            if (hierarchyParent == null)
                return (owner != null ? owner.Bounds : new Rect(0f, 0f, Screen.width, Screen.height), owner != null);
            var (p, parentFixed) = hierarchyParent.Box();
            if (fillsParent) return (p, parentFixed);
            bool absolute = inline.values.TryGetValue("position", out object pos) ? ((StyleEnum<Position>)pos).value == Position.Absolute
                : Computed().TryGetValue("position", out string css) && css == "absolute";
            var (x, w, fx) = Axis(p.x, p.width, parentFixed, absolute, "left", "right", "width");
            var (y, h, fy) = Axis(p.y, p.height, parentFixed, absolute, "top", "bottom", "height");
            return (new Rect(x, y, w, h), fx && fy);
        }

        (float start, float length, bool fixedAxis) Axis(float p0, float span, bool parentFixed, bool absolute, string startEdge, string endEdge, string size)
        {
            float? s = LengthOf(startEdge, span), e = absolute ? LengthOf(endEdge, span) : null, z = LengthOf(size, span);
            if (z is float length)
                return (s is float a ? p0 + a : e is float b ? p0 + span - b - length : p0, length, parentFixed || !Percent(size));
            if (s is float s0 && e is float e0) return (p0 + s0, Math.Max(0f, span - s0 - e0), parentFixed);
            return (p0 + (s ?? 0f), Math.Max(0f, span - (s ?? 0f) - (e ?? 0f)), false);
        }

        public Rect worldBound => Box().rect;
        public Rect contentRect { get { Rect r = worldBound; return new Rect(0f, 0f, r.width, r.height); } }
        public Rect WorldToLocal(Rect world) { Rect r = worldBound; return new Rect(world.x - r.x, world.y - r.y, world.width, world.height); }

        /// <summary>What the host's `click` reaches: the element, or a control's clickable part.</summary>
        internal virtual VisualElement ClickTarget => this;
    }

    public class TemplateContainer : VisualElement { }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            Walk(e).OfType<T>().FirstOrDefault(x => Matches(x, name, className));

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(Walk(e).OfType<T>().Where(x => Matches(x, name, className)));

        static bool Matches(VisualElement e, string name, string className) =>
            (name == null || e.name == name) && (className == null || e.ClassListContains(className));

        /// <summary>The element itself, then its descendants depth first.</summary>
        internal static IEnumerable<VisualElement> Walk(VisualElement e)
        {
            yield return e;
            foreach (VisualElement child in e.kids.ToArray())
                foreach (VisualElement d in Walk(child)) yield return d;
        }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly IEnumerable<T> found;
        internal UQueryBuilder(IEnumerable<T> found) { this.found = found; }
        public List<T> ToList() => found.ToList();
    }

    // ------------------------------------------------------------------ scheduler, drawing

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem { }

    /// <summary>Runs once, in the panel's next update; only while its element is in a panel.</summary>
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action action;
        internal ScheduledItem(Action action) { this.action = action; }

        /// <summary>Runs it; false: it is done for good.</summary>
        internal bool Tick()
        {
            Engine.Call(action);
            return false;
        }
    }

    /// <summary>Vector drawing: there is no GPU, so nothing is recorded.</summary>
    public class Painter2D
    {
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public float lineWidth { get; set; } = 1f;
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ClosePath() { }
        public void Stroke() { }
        public void Fill() { }
    }

    public class MeshGenerationContext
    {
        internal static readonly MeshGenerationContext shared = new MeshGenerationContext();
        public Painter2D painter2D { get; } = new Painter2D();
    }

    // ------------------------------------------------------------------ controls

    public class TextElement : VisualElement
    {
        string shown = "";
        public virtual string text { get => shown; set => shown = value ?? ""; }
    }

    public class Label : TextElement
    {
        public Label() : this("") { }
        public Label(string text)
        {
            AddToClassList("unity-text-element");
            AddToClassList("unity-label");
            this.text = text;
        }
    }

    /// <summary>A click (a press and release on it, or the host's `click`) runs clicked; a press stops at
    /// the button, as its Clickable takes it.</summary>
    public class Button : TextElement
    {
        public event Action clicked;

        public Button()
        {
            AddToClassList("unity-text-element");
            AddToClassList("unity-button");
            focusable = true;
            RegisterCallback<PointerDownEvent>(e => { if (e.button == 0) e.StopPropagation(); });
            RegisterCallback<ClickEvent>(e => clicked?.Invoke());
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Image() { AddToClassList("unity-image"); }
    }

    /// <summary>Its children live in its content container. No layout, so the offset moves nothing.</summary>
    public class ScrollView : VisualElement
    {
        readonly VisualElement content = new VisualElement();
        internal override VisualElement contentContainer => content;
        public Vector2 scrollOffset { get; set; }

        public ScrollView()
        {
            AddToClassList("unity-scroll-view");
            content.AddToClassList("unity-scroll-view__content-container");
            HierarchyInsert(0, content);
        }

        /// <summary>
        /// This always puts the child's top at the top, even when the child is already in view, and
        /// it does not check that the child is in the content. Unity's ScrollTo moves only as far
        /// as needed and throws for an element outside the content container.
        /// </summary>
        public void ScrollTo(VisualElement child) =>
            scrollOffset = new Vector2(scrollOffset.x, Math.Max(0f, child.worldBound.y - content.worldBound.y));
    }

    /// <summary>What the host reads and sets on a control.</summary>
    interface IHostValue
    {
        string Shown { get; }
        bool TrySet(string text);
    }

    /// <summary>Setting the value sends a ChangeEvent when it changes and the field is in a panel.</summary>
    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>, IHostValue
    {
        protected T rawValue;
        /// <summary>
        /// The label is kept only as a string: no Label child is built. Unity's fields hold a Label
        /// element (labelElement) inside the field, which Q&lt;Label&gt;() would find there.
        /// </summary>
        public string label { get; set; }

        protected BaseField(string label)
        {
            this.label = label;
            focusable = true;
            AddToClassList("unity-base-field");
        }

        public virtual T value
        {
            get => rawValue;
            set
            {
                if (EqualityComparer<T>.Default.Equals(rawValue, value)) return;
                T previous = rawValue;
                SetValueWithoutNotify(value);
                if (panel != null && !EqualityComparer<T>.Default.Equals(previous, rawValue))
                    RuntimePanels.Send(new ChangeEvent<T> { newValue = rawValue }, this);
            }
        }

        public virtual void SetValueWithoutNotify(T newValue) => rawValue = newValue;

        string IHostValue.Shown => Show(rawValue);
        bool IHostValue.TrySet(string text)
        {
            if (!TryParse(text, out T v)) return false;
            value = v;
            return true;
        }
        internal virtual string Show(T v) => Convert.ToString(v, CultureInfo.InvariantCulture);
        internal abstract bool TryParse(string text, out T v);
        internal static bool Number(string text, out float v) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    /// <summary>A click flips it. It holds an input with the checkmark, as the engine's toggle does.</summary>
    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label)
        {
            AddToClassList("unity-toggle");
            var input = new VisualElement { part = true, pickingMode = PickingMode.Ignore };
            input.AddToClassList("unity-toggle__input");
            var checkmark = new VisualElement { part = true, pickingMode = PickingMode.Ignore };
            checkmark.AddToClassList("unity-toggle__checkmark");
            input.Add(checkmark);
            Add(input);
            RegisterCallback<ClickEvent>(e => value = !value);
        }

        public override void SetValueWithoutNotify(bool newValue)
        {
            if (rawValue != newValue) StyleVersion.Bump();
            base.SetValueWithoutNotify(newValue);
        }

        internal override string Show(bool v) => v ? "on" : "off";
        internal override bool TryParse(string text, out bool v)
        {
            v = text == "on" || text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            return v || text == "off" || text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class TextField : BaseField<string>
    {
        public bool isDelayed { get; set; }
        public TextField() : base(null) { rawValue = ""; AddToClassList("unity-text-field"); }
        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? "");
        internal override string Show(string v) => "\"" + v + "\"";
        internal override bool TryParse(string text, out string v) { v = text; return true; }
    }

    public class FloatField : BaseField<float>
    {
        public bool isDelayed { get; set; }
        public FloatField() : base(null) { AddToClassList("unity-float-field"); }
        internal override string Show(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        internal override bool TryParse(string text, out float v) => Number(text, out v);
    }

    /// <summary>The value is kept between lowValue and highValue; moving a bound moves the value inside.</summary>
    public abstract class BaseSlider<T> : BaseField<T> where T : IComparable<T>
    {
        T low, high;
        protected BaseSlider(T low, T high) : base(null)
        {
            (this.low, this.high) = (low, high);
            AddToClassList("unity-base-slider");
        }
        public T lowValue { get => low; set { low = value; this.value = rawValue; } }
        public T highValue { get => high; set { high = value; this.value = rawValue; } }
        public override void SetValueWithoutNotify(T newValue) => base.SetValueWithoutNotify(Clamp(newValue));
        T Clamp(T v)
        {
            T min = low.CompareTo(high) <= 0 ? low : high, max = low.CompareTo(high) <= 0 ? high : low;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
        public override T value { get => rawValue; set => base.value = Clamp(value); }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : base(0f, 10f) { AddToClassList("unity-slider"); }
        internal override string Show(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        internal override bool TryParse(string text, out float v) => Number(text, out v);
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : base(0, 10) { AddToClassList("unity-slider-int"); }
        internal override bool TryParse(string text, out int v) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
    }

    public class ProgressBar : VisualElement, IHostValue
    {
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
        public float value { get; set; }
        public string title { get; set; }
        public ProgressBar() { AddToClassList("unity-progress-bar"); }
        string IHostValue.Shown => value.ToString("0.##", CultureInfo.InvariantCulture);
        bool IHostValue.TrySet(string text) => false;
    }

    /// <summary>A header toggle over a content container that shows only while the foldout is open.</summary>
    public class Foldout : VisualElement, INotifyValueChanged<bool>, IHostValue
    {
        readonly Toggle header = new Toggle { part = true };
        readonly VisualElement content = new VisualElement();
        bool open = true;

        public Foldout()
        {
            AddToClassList("unity-foldout");
            header.AddToClassList("unity-foldout__toggle");
            header.SetValueWithoutNotify(true);
            content.AddToClassList("unity-foldout__content");
            HierarchyInsert(0, header);
            HierarchyInsert(1, content);
            header.RegisterValueChangedCallback(e =>
            {
                value = e.newValue;
                e.StopPropagation();
            });
        }

        internal override VisualElement contentContainer => content;
        public string text { get => header.label; set => header.label = value; }

        public bool value
        {
            get => open;
            set
            {
                if (open == value) return;
                SetValueWithoutNotify(value);
                if (panel != null) RuntimePanels.Send(new ChangeEvent<bool> { newValue = value }, this);
            }
        }

        public void SetValueWithoutNotify(bool newValue)
        {
            open = newValue;
            header.SetValueWithoutNotify(newValue);
            content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }

        internal override VisualElement ClickTarget => header;
        string IHostValue.Shown => open ? "open" : "closed";
        bool IHostValue.TrySet(string text)
        {
            if (!((IHostValue)header).TrySet(text)) return false;
            value = header.value;
            return true;
        }
    }

    // ------------------------------------------------------------------ style sheets

    /// <summary>USS kept as rules: a selector (type, #name, .class and the :checked, :disabled, :enabled,
    /// :focus and :root states, joined by descendant or '>' combinators) and its properties as written.
    /// Rules in other states (:hover, :active) never match: nothing hovers here.</summary>
    public class StyleSheet : ScriptableObject
    {
        readonly List<StyleRule> rules = new List<StyleRule>();
        /// <summary>Rules by the #name, first .class or type of their last part, "*" for the rest.</summary>
        readonly Dictionary<string, List<StyleRule>> index = new Dictionary<string, List<StyleRule>>();

        internal static T Parse<T>(string text, string name) where T : StyleSheet, new()
        {
            var sheet = new T { name = name };
            text = Regex.Replace(text, @"/\*.*?\*/", "", RegexOptions.Singleline);
            // @import and other at-rules: the engine's built-in themes are not part of this player.
            text = Regex.Replace(text, @"@[^;{]*;", "");
            foreach (System.Text.RegularExpressions.Match block in Regex.Matches(text, @"([^{}]+)\{([^{}]*)\}"))
            {
                var properties = new Dictionary<string, string>();
                foreach (string declaration in block.Groups[2].Value.Split(';'))
                {
                    int colon = declaration.IndexOf(':');
                    if (colon > 0) properties[declaration.Substring(0, colon).Trim()] = declaration.Substring(colon + 1).Trim();
                }
                foreach (string selector in block.Groups[1].Value.Split(','))
                    if (StyleRule.Parse(selector.Trim(), properties, sheet.rules.Count) is StyleRule rule)
                    {
                        sheet.rules.Add(rule);
                        if (!sheet.index.TryGetValue(rule.key, out var list)) sheet.index[rule.key] = list = new List<StyleRule>();
                        list.Add(rule);
                    }
            }
            return sheet;
        }

        internal IEnumerable<StyleRule> Candidates(VisualElement e)
        {
            IEnumerable<string> keys = e.GetClasses().Select(c => "." + c).Append(e.GetType().Name).Append("*");
            if (e.name != null) keys = keys.Append("#" + e.name);
            foreach (string key in keys.Distinct())
                if (index.TryGetValue(key, out var list)) foreach (StyleRule r in list) yield return r;
        }
    }

    public class ThemeStyleSheet : StyleSheet { }

    sealed class StyleRule
    {
        sealed class Part
        {
            internal string type, id;
            internal string[] classes, states;
            internal bool childOf;
        }

        Part[] parts;
        internal int specificity, order;
        internal string key;
        internal Dictionary<string, string> properties;

        internal static StyleRule Parse(string selector, Dictionary<string, string> properties, int order)
        {
            var parts = new List<Part>();
            bool child = false;
            foreach (string token in selector.Replace(">", " > ").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token == ">") { child = true; continue; }
                System.Text.RegularExpressions.Match m = Regex.Match(token, @"^(\*|[A-Za-z_][\w-]*)?((?:[.#:][\w-]+)*)$");
                if (!m.Success) return null;
                var bits = Regex.Matches(m.Groups[2].Value, @"([.#:])([\w-]+)").Cast<System.Text.RegularExpressions.Match>().ToArray();
                parts.Add(new Part
                {
                    type = m.Groups[1].Success && m.Groups[1].Value != "*" ? m.Groups[1].Value : null,
                    id = bits.Where(b => b.Groups[1].Value == "#").Select(b => b.Groups[2].Value).FirstOrDefault(),
                    classes = bits.Where(b => b.Groups[1].Value == ".").Select(b => b.Groups[2].Value).ToArray(),
                    states = bits.Where(b => b.Groups[1].Value == ":").Select(b => b.Groups[2].Value).ToArray(),
                    childOf = child,
                });
                child = false;
            }
            if (parts.Count == 0) return null;
            Part last = parts[^1];
            return new StyleRule
            {
                parts = parts.ToArray(),
                order = order,
                properties = properties,
                specificity = parts.Sum(p => (p.id != null ? 10000 : 0) + 100 * (p.classes.Length + p.states.Length) + (p.type != null ? 1 : 0)),
                key = last.id != null ? "#" + last.id : last.classes.Length > 0 ? "." + last.classes[0] : last.type ?? "*",
            };
        }

        internal bool Matches(VisualElement e) => Matches(e, parts.Length - 1);

        bool Matches(VisualElement e, int i)
        {
            if (!Fits(parts[i], e)) return false;
            if (i == 0) return true;
            if (parts[i].childOf) return e.hierarchyParent != null && Matches(e.hierarchyParent, i - 1);
            for (VisualElement a = e.hierarchyParent; a != null; a = a.hierarchyParent) if (Matches(a, i - 1)) return true;
            return false;
        }

        static bool Fits(Part p, VisualElement e) =>
            (p.type == null || e.GetType().Name == p.type) && (p.id == null || e.name == p.id)
            && p.classes.All(e.ClassListContains) && p.states.All(s => In(s, e));

        static bool In(string state, VisualElement e) => state switch
        {
            "checked" => e is Toggle t ? t.value : e is Foldout f && f.value,
            "disabled" => !e.enabledInHierarchy,
            "enabled" => e.enabledInHierarchy,
            "focus" => e.focusController?.focusedElement == e,
            "root" => e.hierarchyParent == null,
            _ => false,
        };
    }

    public readonly struct VisualElementStyleSheetSet
    {
        readonly VisualElement element;
        internal VisualElementStyleSheetSet(VisualElement element) { this.element = element; }
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null || element.sheets.Contains(styleSheet)) return;
            element.sheets.Add(styleSheet);
            StyleVersion.Bump();
        }
    }

    // ------------------------------------------------------------------ assets, documents

    /// <summary>A UXML file: each element tag is the UIElements type of that name (or any element type of
    /// the scripts), with its attributes name, class, text, label, value, low-value, high-value, title,
    /// tooltip, picking-mode, focusable, is-delayed and style.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        XElement uxml;

        internal static VisualTreeAsset Parse(string text, string name) =>
            new VisualTreeAsset { name = name, uxml = XElement.Parse(text) };

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            foreach (XElement x in uxml.Elements()) target.Add(Build(x));
        }

        static VisualElement Build(XElement x)
        {
            string tag = x.Name.LocalName;
            Type type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + tag)
                ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                    .FirstOrDefault(t => (t.FullName == tag || t.Name == tag) && typeof(VisualElement).IsAssignableFrom(t));
            // A UXML tag such as Style or Template, which Unity reads as a style sheet or template
            // reference, becomes a plain VisualElement here with a warning, unless a script
            // defines a VisualElement type of that name.
            if (type == null || !typeof(VisualElement).IsAssignableFrom(type))
            {
                Debug.LogWarning($"UXML: unknown element <{tag}>, read as a VisualElement");
                type = typeof(VisualElement);
            }
            var e = (VisualElement)Activator.CreateInstance(type);
            string A(string attribute) => x.Attribute(attribute)?.Value;
            if (A("name") is string name) e.name = name;
            foreach (string c in (A("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            if (A("tooltip") is string tooltip) e.tooltip = tooltip;
            if (A("picking-mode") is string picking) e.pickingMode = Enum.Parse<PickingMode>(picking, true);
            if (A("focusable") is string focusable) e.focusable = focusable == "true";
            if (A("style") is string style)
                e.uxmlStyle = style.Split(';').Select(d => d.Split(':', 2)).Where(d => d.Length == 2)
                    .ToDictionary(d => d[0].Trim(), d => d[1].Trim());
            if (A("text") is string text)
            {
                if (e is TextElement t) t.text = text;
                else if (e is Foldout f) f.text = text;
            }
            if (A("label") is string label) SetLabel(e, label);
            if (A("is-delayed") == "true")
            {
                if (e is TextField tf) tf.isDelayed = true;
                else if (e is FloatField ff) ff.isDelayed = true;
            }
            float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
            switch (e)
            {
                case Slider s:
                    if (A("low-value") is string sl) s.lowValue = F(sl);
                    if (A("high-value") is string sh) s.highValue = F(sh);
                    break;
                case SliderInt si:
                    if (A("low-value") is string il) si.lowValue = int.Parse(il, CultureInfo.InvariantCulture);
                    if (A("high-value") is string ih) si.highValue = int.Parse(ih, CultureInfo.InvariantCulture);
                    break;
                case ProgressBar p:
                    if (A("low-value") is string pl) p.lowValue = F(pl);
                    if (A("high-value") is string ph) p.highValue = F(ph);
                    if (A("title") is string title) p.title = title;
                    if (A("value") is string pv) p.value = F(pv);
                    break;
            }
            if (A("value") is string value && e is IHostValue field && !(e is ProgressBar) && !field.TrySet(value))
                Debug.LogWarning($"UXML: '{value}' is not a value for <{tag}>");
            foreach (XElement child in x.Elements()) e.Add(Build(child));
            return e;
        }

        static void SetLabel(VisualElement e, string label)
        {
            var property = e.GetType().GetProperty("label");
            if (property != null && property.PropertyType == typeof(string)) property.SetValue(e, label);
        }
    }

    /// <summary>Resources.Load of UI assets: <output>/Resources/<path>.uxml, .uss or .tss, read once.</summary>
    static class UIAssets
    {
        static readonly Dictionary<(Type, string), Object> loaded = new Dictionary<(Type, string), Object>();

        internal static bool Handles(Type t) => typeof(VisualTreeAsset).IsAssignableFrom(t) || typeof(StyleSheet).IsAssignableFrom(t);

        internal static Object Load(Type t, string path)
        {
            if (loaded.TryGetValue((t, path), out Object asset)) return asset;
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            string name = Path.GetFileName(path);
            try
            {
                if (t == typeof(VisualTreeAsset) && File.Exists(file + ".uxml")) asset = VisualTreeAsset.Parse(File.ReadAllText(file + ".uxml"), name);
                else if (t == typeof(ThemeStyleSheet) && File.Exists(file + ".tss")) asset = StyleSheet.Parse<ThemeStyleSheet>(File.ReadAllText(file + ".tss"), name);
                else if (t == typeof(StyleSheet) && File.Exists(file + ".uss")) asset = StyleSheet.Parse<StyleSheet>(File.ReadAllText(file + ".uss"), name);
                else if (t == typeof(StyleSheet) && File.Exists(file + ".tss")) asset = StyleSheet.Parse<ThemeStyleSheet>(File.ReadAllText(file + ".tss"), name);
            }
            catch (System.Xml.XmlException e) { Debug.LogError($"{file}.uxml: {e.Message}"); }
            return loaded[(t, path)] = asset;
        }
    }

    public enum PanelScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 2 }
    public enum PanelScreenMatchMode { MatchWidthOrHeight = 0 }

    public class PanelSettings : ScriptableObject
    {
        Panel panel;
        ThemeStyleSheet theme;
        public ThemeStyleSheet themeStyleSheet { get => theme; set { theme = value; StyleVersion.Bump(); } }
        public PanelScaleMode scaleMode = PanelScaleMode.ConstantPixelSize;
        public Vector2Int referenceResolution = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode;
        public float match;
        public float scale = 1f;
        internal Panel Panel => panel ??= new Panel(this);
    }

    /// <summary>When enabled, its root joins its panel settings' panel, built from visualTreeAsset the
    /// first time; when disabled it leaves the panel.</summary>
    public class UIDocument : MonoBehaviour
    {
        public PanelSettings panelSettings;
        public VisualTreeAsset visualTreeAsset;
        TemplateContainer root;
        public VisualElement rootVisualElement => root;

        void OnEnable()
        {
            if (panelSettings == null) return;
            // The tree is kept across disable and enable, so elements and callbacks added in code
            // survive. Unity's UIDocument builds the tree again from visualTreeAsset when it is
            // re-enabled.
            if (root == null)
            {
                root = new TemplateContainer { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore, fillsParent = true };
                visualTreeAsset?.CloneTree(root);
            }
            panelSettings.Panel.visualTree.Add(root);
        }

        void OnDisable() => root?.RemoveFromHierarchy();
    }

    // ------------------------------------------------------------------ the runtime

    /// <summary>The panels of the enabled UIDocuments: the engine's input for them, their schedulers and
    /// repaints each frame, and the host's `click`, `set` and `show`.</summary>
    static class RuntimePanels
    {
        const int Mouse = 0;
        static Vector3? lastMouse;
        static VisualElement pressed, lastClicked;
        static float lastClickTime;
        static int clicks;

        static IEnumerable<Panel> Live() =>
            Engine.Live<UIDocument>().Where(d => d.enabled && d.panelSettings != null && d.rootVisualElement?.panel != null)
                .Select(d => d.panelSettings.Panel).Distinct().ToArray();

        /// <summary>Trickles down from the root, reaches the target, then bubbles up, unless stopped.</summary>
        internal static void Send(EventBase evt, VisualElement target)
        {
            evt.target = target;
            var path = new List<VisualElement>();
            for (VisualElement a = target.hierarchyParent; a != null; a = a.hierarchyParent) path.Add(a);
            for (int i = path.Count - 1; i >= 0 && !evt.stopped; i--) Invoke(path[i], evt, true);
            if (!evt.stopped) Invoke(target, evt, null);
            for (int i = 0; i < path.Count && !evt.stopped; i++) Invoke(path[i], evt, false);
        }

        static void Invoke(VisualElement e, EventBase evt, bool? trickle)
        {
            if (evt.SkipsDisabled && !e.enabledInHierarchy) return;
            evt.currentTarget = e;
            foreach (var (type, call, onTrickle) in e.callbacks.ToArray())
                if (type == evt.GetType() && (trickle == null || onTrickle == trickle)) Engine.Call(() => call(evt));
        }

        static bool Shown(VisualElement e) => e.displayed && e.visibleSelf;

        /// <summary>The topmost shown, pickable element whose fixed box holds the point.</summary>
        static VisualElement Pick(VisualElement e, Vector2 p)
        {
            if (!Shown(e)) return null;
            for (int i = e.kids.Count - 1; i >= 0; i--)
                if (Pick(e.kids[i], p) is VisualElement hit) return hit;
            if (e.pickingMode != PickingMode.Position) return null;
            var (rect, fixedBox) = e.Box();
            return fixedBox && rect.Contains(p) ? e : null;
        }

        /// <summary>The engine's mouse as pointer events: a move when it moved, a press, a release (and a
        /// click on the deepest element under both), and the wheel.</summary>
        internal static void DispatchInput()
        {
            // Only one panel, the last live one, ever gets the mouse, even when documents use
            // different panel settings. Unity offers input to each panel in sorting order.
            Panel panel = Live().LastOrDefault();
            if (panel == null) return;
            Vector2 p = panel.FromScreen(Input.mousePosition);
            VisualElement under = Pick(panel.visualTree, p);
            if (PointerCaptureHelper.captured.TryGetValue(Mouse, out VisualElement holder) && holder.panel != panel)
                PointerCaptureHelper.ReleasePointer(holder, Mouse);
            VisualElement Target() => PointerCaptureHelper.captured.TryGetValue(Mouse, out VisualElement c) ? c : under;
            // Only ctrlKey is read from the keyboard. commandKey, which Unity sets from the
            // Command key, always stays false here.
            T Pointer<T>(int button) where T : PointerEventBase<T>, new() => new T
            {
                pointerId = Mouse, button = button, position = p, clickCount = 1,
                ctrlKey = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
            };

            if (lastMouse != null && lastMouse != Input.mousePosition && Target() is VisualElement moved) Send(Pointer<PointerMoveEvent>(-1), moved);
            lastMouse = Input.mousePosition;
            for (int b = 0; b < 3; b++)
            {
                if (Input.GetMouseButtonUp(b) && Target() is VisualElement up)
                {
                    Send(Pointer<PointerUpEvent>(b), up);
                    if (b == 0 && under != null && Common(pressed, under) is VisualElement clicked)
                    {
                        clicks = clicked == lastClicked && Time.unscaledTime - lastClickTime < 0.5f ? clicks + 1 : 1;
                        (lastClicked, lastClickTime) = (clicked, Time.unscaledTime);
                        ClickEvent click = Pointer<ClickEvent>(0);
                        click.clickCount = clicks;
                        Send(click, clicked);
                    }
                }
                if (Input.GetMouseButtonDown(b))
                {
                    if (b == 0) pressed = under;
                    // A press gives the focus to the nearest focusable element under it, or takes it away.
                    VisualElement focus = under;
                    while (focus != null && !(focus.focusable && focus.enabledInHierarchy)) focus = focus.hierarchyParent;
                    panel.focusController.Switch(focus);
                    if (Target() is VisualElement down) Send(Pointer<PointerDownEvent>(b), down);
                }
            }
            if (Input.mouseScrollDelta.y != 0f && under != null)
                Send(new WheelEvent { delta = new Vector3(Input.mouseScrollDelta.x, -Input.mouseScrollDelta.y, 0f) }, under);
        }

        static VisualElement Common(VisualElement a, VisualElement b)
        {
            for (VisualElement x = a; x != null; x = x.hierarchyParent)
                if (x == b || x.Contains(b)) return x;
            return null;
        }

        /// <summary>The panels' update: scheduled items that are due, then generateVisualContent of each
        /// shown element that was marked (or newly added) since its last repaint.</summary>
        internal static void Update()
        {
            foreach (Panel panel in Live())
            {
                VisualElement[] all = UQueryExtensions.Walk(panel.visualTree).ToArray();
                foreach (VisualElement e in all)
                    if (e.scheduled != null)
                        foreach (ScheduledItem item in e.scheduled.ToArray())
                            if (!item.Tick()) e.scheduled.Remove(item);
                foreach (VisualElement e in all)
                    if (e.generateVisualContent != null && e.repaint && e.panel == panel && Showing(e))
                    {
                        e.repaint = false;
                        Engine.Call(() => e.generateVisualContent(MeshGenerationContext.shared));
                    }
            }
        }

        static bool Showing(VisualElement e)
        {
            for (; e != null; e = e.hierarchyParent) if (!Shown(e)) return false;
            return true;
        }

        // ---- the host

        /// <summary>Shown elements of the live panels, in tree order, a control's own parts left out.</summary>
        static List<VisualElement> OnScreen()
        {
            var list = new List<VisualElement>();
            void Walk(VisualElement e)
            {
                if (!Shown(e)) return;
                list.Add(e);
                foreach (VisualElement child in e.kids.ToArray()) if (!child.part) Walk(child);
            }
            foreach (Panel panel in Live()) Walk(panel.visualTree);
            return list;
        }

        static string Squash(string s) => Regex.Replace(s ?? "", @"\s+", " ").Trim();

        static string OwnText(VisualElement e) => Squash(e switch
        {
            TextElement t => t.text,
            Foldout f => f.text,
            _ => e.GetType().GetProperty("label")?.GetValue(e) as string,
        });

        /// <summary>A field's own label, or the label drawn before it in its row (that of a plain container
        /// before it, too).</summary>
        static string FieldLabel(VisualElement e)
        {
            if (OwnText(e).Length > 0 || e.hierarchyParent == null) return OwnText(e);
            List<VisualElement> row = e.hierarchyParent.kids;
            for (int i = row.IndexOf(e) - 1; i >= 0; i--)
            {
                if (row[i] is Label l && Squash(l.text).Length > 0) return Squash(l.text);
                if (row[i] is IHostValue) break;
                if (row[i].GetType() == typeof(VisualElement) && row[i].Q<Label>() is Label inner && Squash(inner.text).Length > 0) return Squash(inner.text);
            }
            return "";
        }

        /// <summary>By name, then by text (exactly, then its start), then as "CONTEXT NAME": NAME in the row
        /// (the largest block around it that holds no other NAME) whose texts include CONTEXT.</summary>
        static VisualElement Find(string label, Func<VisualElement, bool> accept, Func<VisualElement, string> text)
        {
            // What the pointer could reach: an element that ignores picks is no target.
            List<VisualElement> shown = OnScreen().Where(e => e.pickingMode == PickingMode.Position && accept(e)).ToList();
            string want = Squash(label);
            VisualElement found = shown.FirstOrDefault(e => e.name == want)
                ?? shown.FirstOrDefault(e => string.Equals(e.name, want, StringComparison.OrdinalIgnoreCase))
                ?? shown.FirstOrDefault(e => text(e) == want)
                ?? shown.FirstOrDefault(e => want.Length > 0 && text(e).StartsWith(want, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
            string[] words = want.Split(' ');
            for (int k = 1; k < words.Length; k++)
            {
                string context = string.Join(' ', words, 0, k), target = string.Join(' ', words, k, words.Length - k);
                var named = shown.Where(e => e.name == target || text(e) == target).ToList();
                foreach (VisualElement e in named)
                    for (VisualElement row = e.hierarchyParent; row != null && !named.Any(o => o != e && row.Contains(o)); row = row.hierarchyParent)
                        if (UQueryExtensions.Walk(row).Any(d => d != e && (d.name == context || OwnText(d).Contains(context, StringComparison.OrdinalIgnoreCase))))
                            return e;
            }
            return null;
        }

        /// <summary>The host's `click LABEL`: a click on the element (a button's clicked, a toggle flips, a
        /// row's click callbacks). False when no shown element answers to LABEL.</summary>
        internal static bool Click(string label)
        {
            VisualElement e = Find(label, _ => true, OwnText);
            if (e == null) return false;
            if (!e.enabledInHierarchy) Debug.LogWarning($"[host] '{label}' is disabled");
            else
            {
                Rect r = e.worldBound;
                Send(new ClickEvent { pointerId = Mouse, button = 0, clickCount = 1, position = new Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f) }, e.ClickTarget);
            }
            return true;
        }

        /// <summary>The host's `set LABEL VALUE`: the control that LABEL names (its name, label, or the label
        /// before it) takes VALUE, with its change event. The longest LABEL that names one wins; false when
        /// none does.</summary>
        internal static bool Set(string labelAndValue)
        {
            string[] w = labelAndValue.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int n = w.Length - 1; n >= 1; n--)
            {
                string label = string.Join(' ', w, 0, n), value = string.Join(' ', w, n, w.Length - n);
                if (!(Find(label, e => e is IHostValue, FieldLabel) is VisualElement e)) continue;
                if (!e.enabledInHierarchy) Debug.LogWarning($"[host] '{label}' is disabled");
                else
                {
                    bool taken = false;
                    Engine.Call(() => taken = ((IHostValue)e).TrySet(value));
                    if (!taken) Debug.LogWarning($"[host] '{value}' is not a value for that control");
                }
                return true;
            }
            return false;
        }

        /// <summary>The host's `show`: one line per shown element with a text, a value or a state class (one
        /// with "--" that is not a mere look), indented under the listed element that holds it.</summary>
        internal static List<string> ScreenLines()
        {
            var lines = new List<string>();
            void Walk(VisualElement e, int depth)
            {
                if (!Shown(e)) return;
                string line = Line(e);
                if (line != null) lines.Add(new string(' ', 2 * depth) + line);
                foreach (VisualElement child in e.kids.ToArray()) if (!child.part) Walk(child, line != null ? depth + 1 : depth);
            }
            foreach (Panel panel in Live()) Walk(panel.visualTree, 0);
            return lines;
        }

        static readonly string[] Looks = { "--small", "--icon", "--tight", "--side", "--advanced" };

        static string Line(VisualElement e)
        {
            string text = OwnText(e), value = e is IHostValue v ? v.Shown : null;
            if (e is Image image)
            {
                if (image.image == null || (e.name == null && e.GetClasses().All(c => c.StartsWith("unity-")))) return null;
                value = $"{image.image.name} {image.image.width}x{image.image.height}";
            }
            string[] states = e.GetClasses().Where(c => c.Contains("--") && !Looks.Any(c.EndsWith)).ToArray();
            if (text.Length == 0 && value == null && states.Length == 0) return null;
            string kind = e switch
            {
                Button _ => "button", Toggle _ => "toggle", Slider _ => "slider", SliderInt _ => "slider", TextField _ => "field",
                FloatField _ => "field", Foldout _ => "foldout", ProgressBar _ => "progress", Image _ => "image", Label _ => "label",
                _ => e.GetType() == typeof(VisualElement) || e is TemplateContainer ? "box" : e.GetType().Name,
            };
            return kind + (e.name != null ? " #" + e.name : "") + (states.Length > 0 ? " [" + string.Join(' ', states) + "]" : "")
                + (text.Length > 0 ? " \"" + text + "\"" : "") + (value != null ? ": " + value : "")
                + (e.enabledInHierarchy ? "" : " (disabled)");
        }
    }
}
