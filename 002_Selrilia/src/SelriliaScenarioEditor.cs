using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

/// Visual editor for scenarios: a mode of the viewer with a viewport in which
/// elements are selected, moved, rotated, scaled, added and removed, lists of the
/// scenario's elements and of the library's files, an inspector, and undo/redo of
/// the scenario's JSON document.
public partial class SelriliaScenarioEditor : MonoBehaviour
{
    private const string StylePath = "SelriliaServerUI/SelriliaScenarioEditor";

    private SelriliaServerUI ui;
    private SelriliaServerController c;
    private SelriliaScenarioPlayer player;
    private SelriliaSplatManager manager;
    private VisualElement root, layer, viewport, gizmos, labels, tools, rightPanel;
    private Button tabViewer, tabEditor;
    private VisualElement elementList, libraryList, bottomHead, bottomBody;
    private ScrollView inspector;
    private TextField nameField;
    private Label statusLabel, clockLabel, hintLabel;
    private VisualElement playhead;
    private string savedText, fileName, selectedElement, selectedRule;
    private bool editing, shownPlaying;
    private float nextSlow;
    private Task<List<(string name, string kind, uint kb)>> scanTask;
    private string scannedFolder;
    private float nextScan;
    private Camera cam;
    private RenderTexture camTarget;
    private SelriliaScenarioPreview preview;
    private bool viewReady;
    private Label originLabel;
    private GizmoMode gizmoMode;
    private Handle hover, dragHandle;
    private Vector3 dragStartWorld, dragStartHit;
    private float dragStartParam, dragStartAngle, dragStartScale;
    private Vector2 dragStartPointer, pointerDown, pointerLast;
    private bool pointerMoved;
    private int draggingPlayer;
    private bool draggingPlayerActive;
    private (string name, bool play)? pendingOpen;
    private string pendingSelect;
    private bool selfTest;
    // Whether headset 1 counts as having walked through the portal while the
    // scenario is not playing.
    private bool viewThrough;
    private string modelStateShown;
    private string treeDragId;
    private Vector2 treeDragFrom;
    private bool treeDragging;
    private Label treeGhost;
    private VisualElement dropRow;
    private string dropTarget, dropMode;

    public static void Attach(SelriliaServerUI ui, SelriliaServerController controller)
    {
        // Attaching twice, or before the UI has a root, does nothing.
        if (ui == null || ui.Root == null || ui.GetComponent<SelriliaScenarioEditor>() != null) return;
        var editor = ui.gameObject.AddComponent<SelriliaScenarioEditor>();
        editor.ui = ui;
        editor.c = controller;
        editor.Build();
    }

    private static T Add<T>(VisualElement parent, T child, string classes = null) where T : VisualElement
    {
        if (classes != null)
            foreach (var cls in classes.Split(' ')) child.AddToClassList(cls);
        parent?.Add(child);
        return child;
    }
    private static VisualElement Div(VisualElement parent, string classes)
    {
        return Add(parent, new VisualElement(), classes);
    }
    private static Label Text(VisualElement parent, string text, string classes)
    {
        return Add(parent, new Label(text), classes);
    }
    private static Button Btn(VisualElement parent, string text, string classes, Action click)
    {
        var button = Add(parent, new Button { text = text }, classes);
        button.clicked += click;
        return button;
    }

    private void Build()
    {
        root = ui.Root;
        var style = Resources.Load<StyleSheet>(StylePath);
        if (style != null) root.styleSheets.Add(style);
        else Debug.LogWarning("[SelriliaScenarioEditor] Resources/SelriliaServerUI/SelriliaScenarioEditor.uss missing: the editor has no layout");
        player = SelriliaScenarioPlayer.Ensure();
        player.EditorVisible = EditorShows;
        // The starting document is the saved baseline, so it does not count as unsaved.
        savedText = SelriliaScenarioSchema.Serialize(scenario);
        // The layer goes in before the pairing modal, so the modal is still drawn above the
        // editor. Without a modal it is appended last.
        var modalIndex = root.IndexOf(root.Q("pairing-modal"));
        // Ignoring picks lets clicks on empty parts of the layer reach the viewer beneath.
        layer = new VisualElement { name = "editor-layer", pickingMode = PickingMode.Ignore };
        layer.AddToClassList("ed-layer");
        root.Insert(modalIndex >= 0 ? modalIndex : root.childCount, layer);

        viewport = Div(layer, "ed-viewport");
        viewport.focusable = true;
        gizmos = Div(viewport, "ed-gizmos");
        gizmos.pickingMode = PickingMode.Ignore;
        gizmos.generateVisualContent += Draw;
        labels = Div(viewport, "ed-labels");
        labels.pickingMode = PickingMode.Ignore;
        originLabel = Text(labels, "Scene origin · forward →", "ed-label ed-label--origin");
        originLabel.pickingMode = PickingMode.Ignore;
        viewport.RegisterCallback<PointerDownEvent>(OnPointerDown);
        viewport.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        viewport.RegisterCallback<PointerUpEvent>(OnPointerUp);
        viewport.RegisterCallback<WheelEvent>(OnWheel);
        // These handlers trickle down from the root, so a drag in the element tree still receives
        // moves and releases after the pointer leaves the list.
        root.RegisterCallback<PointerMoveEvent>(OnTreePointerMove, TrickleDown.TrickleDown);
        root.RegisterCallback<PointerUpEvent>(OnTreePointerUp, TrickleDown.TrickleDown);
        root.RegisterCallback<PointerCancelEvent>(ev => CancelTreeDrag(), TrickleDown.TrickleDown);

        tools = Div(layer, "ed-tools");
        var hintChip = Div(layer, "ed-hint-chip k-glass");
        hintChip.pickingMode = PickingMode.Ignore;
        hintLabel = Text(hintChip, "", "k-chip__text");
        hintLabel.pickingMode = PickingMode.Ignore;

        var left = Div(layer, "ed-panel ed-left k-glass");
        var head = Div(left, "ed-head");
        Text(head, "Scenario", "ed-head__title");
        Btn(head, "New", "k-button k-button--small", NewScenario);
        Button open = null;
        // open is declared first so the lambda can pass the button itself as the menu's anchor.
        open = Btn(head, "Open", "k-button k-button--small", () => OpenMenuOfScenarios(open));
        Btn(head, "Save", "k-button k-button--small k-button--primary", Save);
        nameField = Add(left, new TextField(), "k-field");
        // No rebuild, so the field keeps its caret, and typing merges into one undo step.
        nameField.RegisterValueChangedCallback(e => Edit(() => scenario["name"] = e.newValue, false));
        nameField.SetValueWithoutNotify(scenario.Str("name", ""));
        var commands = Div(left, "k-row");
        Btn(commands, "Undo", "k-button k-button--small", Undo).tooltip = "Undo (Ctrl+Z)";
        Btn(commands, "Redo", "k-button k-button--small", Redo).tooltip = "Redo (Ctrl+Y)";
        Btn(commands, "Settings", "k-button k-button--small", () => Select(null, null)).tooltip = "Scenario settings and variables";
        Btn(commands, "Folder", "k-button k-button--small", OpenScenarioFolder).tooltip = "Open the scenarios folder";
        statusLabel = Text(left, "", "k-hint");

        var pages = Add(left, new ScrollView(), "k-pages");
        Text(pages, "ELEMENTS", "k-section");
        elementList = Div(pages, "k-list");
        // If the list loses pointer capture mid-drag, the drag ends rather than staying stuck.
        elementList.RegisterCallback<PointerCaptureOutEvent>(ev =>
        {
            if (treeDragging) CancelTreeDrag();
        });
        var addButtons = Div(pages, "ed-wrap");
        foreach (var type in SelriliaScenarioSchema.ElementTypes)
        {
            var id = type.id;
            Btn(addButtons, "+ " + type.label, "k-button k-button--small", () => AddElement(id)).tooltip = type.help;
        }
        Text(pages, "LIBRARY", "k-section");
        Text(pages, "Click a file to add it to the scenario. Models (.glb, .gltf) and sounds (.wav, .ogg, .mp3) go in the same folder as the splats.", "k-hint");
        libraryList = Div(pages, "k-list");

        rightPanel = Div(layer, "ed-panel ed-right k-glass");
        inspector = Add(rightPanel, new ScrollView(), "k-pages");
        var bottom = Div(layer, "ed-panel ed-bottom k-glass");
        bottomHead = Div(bottom, "ed-head");
        bottomBody = Div(bottom, "ed-columns");
        foreach (var glass in new[] { hintChip, left, rightPanel, bottom }) ui.AddGlass(glass);

        var modeSwitch = new VisualElement { name = "mode-switch" };
        modeSwitch.AddToClassList("ed-mode");
        modeSwitch.AddToClassList("k-glass");
        // This goes directly after the layer, so it is drawn above the editor and still below the
        // modal.
        root.Insert(root.IndexOf(layer) + 1, modeSwitch);
        ui.AddGlass(modeSwitch);
        tabViewer = Btn(modeSwitch, "Viewer", "k-tab", () => SetEditing(false));
        tabEditor = Btn(modeSwitch, "Editor", "k-tab", () => SetEditing(true));
        BuildTools();

        string openName = null;
        bool startEditing = false, startPlaying = false;
        foreach (var arg in Environment.GetCommandLineArgs())
        {
            if (arg == "--selrilia-editor") startEditing = true;
            else if (arg == "--selrilia-scenario-play") startPlaying = true;
            else if (arg.StartsWith("--selrilia-scenario=", StringComparison.Ordinal))
                openName = arg.Substring("--selrilia-scenario=".Length).Trim('"');
            else if (arg.StartsWith("--selrilia-editor-select=", StringComparison.Ordinal))
                pendingSelect = arg.Substring("--selrilia-editor-select=".Length).Trim('"');
            else if (arg == "--selrilia-editor-selftest") selfTest = true;
            else if (arg.StartsWith("--selrilia-editor-view=", StringComparison.Ordinal))
            {
                // For example, "--selrilia-editor-view=30,20,8" gives yaw 30, pitch 20, distance 8.
                // One value that is not a number rejects the whole view, and values after the
                // third are ignored.
                var view = arg.Substring("--selrilia-editor-view=".Length).Split(',')
                    .Select(x => float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : float.NaN)
                    .ToArray();
                if (view.Length >= 3 && !view.Any(float.IsNaN))
                {
                    yaw = view[0];
                    pitch = view[1];
                    distance = view[2];
                    viewReady = true;
                }
            }
        }
        SetEditing(startEditing);
        // Opening is only recorded here, not done.
        if (openName != null) pendingOpen = (openName, startPlaying);
    }

    private void BuildTools()
    {
        tools.Clear();
        // While playing the document is locked, so only the camera tools are offered.
        if (player != null && player.Playing)
        {
            Btn(tools, "Overview", "k-button k-button--small ed-tool", ResetView).tooltip = "Back to the starting view";
            HeadsetViewButton();
            return;
        }
        foreach (var (mode, label, key) in new[]
        {
            (GizmoMode.Move, "Move", "W"),
            (GizmoMode.Rotate, "Rotate", "E"),
            (GizmoMode.Scale, "Scale", "R"),
        })
        {
            var button = Btn(tools, label, "k-button k-button--small ed-tool", () =>
            {
                gizmoMode = mode;
                BuildTools();
            });
            button.EnableInClassList("ed-tool--on", gizmoMode == mode);
            button.tooltip = label + " the selected element (" + key + ")";
        }
        Btn(tools, "Frame", "k-button k-button--small ed-tool", () => Focus(selectedElement)).tooltip = "Frame the selected element (F)";
        Btn(tools, "Overview", "k-button k-button--small ed-tool", ResetView).tooltip = "Back to the starting view";
        HeadsetViewButton();
    }
    private void HeadsetViewButton()
    {
        var view = Btn(tools, "Headset view", "k-button k-button--small ed-tool", ToggleHeadsetView);
        view.EnableInClassList("ed-tool--on", headsetView);
        view.tooltip = "(H) As headset 1 will see it: the room around (a stand-in for the passthrough), the scene through the open portal until it walks through";
        // && binds tighter than ||. The toggle appears only in headset view and when not playing;
        // while playing, crossing comes from the player's state.
        if (!headsetView || player != null && player.Playing) return;
        var through = Btn(tools, "Through", "k-button k-button--small ed-tool", () =>
        {
            viewThrough = !viewThrough;
            BuildTools();
        });
        through.EnableInClassList("ed-tool--on", viewThrough);
        through.tooltip = "(T) Headset 1 has walked through the portal: off, as the scenario starts (before it)";
    }
    /// While the scenario plays, whether the first player has crossed the portal;
    /// otherwise the "Through" toggle.
    private bool ViewerCrossed(string portalId)
    {
        if (player == null || !player.Playing) return viewThrough;
        var keys = player.PlayerKeys();
        // Headset 1 is the first player key. With no players, or no state for the portal, it
        // counts as not crossed.
        if (keys.Count > 0)
        {
            var state = player.State(portalId);
            if (state != null) return state.crossed.Contains(keys[0]);
        }
        return false;
    }
    private void ToggleHeadsetView()
    {
        headsetView = !headsetView;
        BuildTools();
    }
    private void SetEditing(bool on)
    {
        editing = on;
        root.EnableInClassList("k-root--editor", on);
        tabViewer.EnableInClassList("k-tab--selected", !on);
        tabEditor.EnableInClassList("k-tab--selected", on);
        if (on)
        {
            // Entering the editor resends the scenario only if it changed, and redraws every
            // panel.
            player.SetScenarioIfChanged(scenario);
            player.PreviewAll = true;
            dirtyLists = dirtyInspector = dirtyBottom = true;
        }
        EnableCamera(on);
    }

    private IEnumerable<JObj> Elements { get { return scenario.Objects("elements"); } }
    private IEnumerable<JObj> Rules { get { return scenario.Objects("rules"); } }
    private JObj Element(string id) { return id == null ? null : SelriliaScenarioSchema.FindElement(scenario, id); }
    private JObj Rule(string id) { return id == null ? null : Rules.FirstOrDefault(r => r.Str("id", "") == id); }
    /// The document agrees with what is saved: one definition of "there are unsaved changes".
    private bool Dirty { get { return SelriliaScenarioSchema.Serialize(scenario) != savedText; } }
    /// While the scenario plays in the viewer the document is not edited.
    private bool Locked { get { return player != null && player.Playing; } }
    /// The scenario's base height (settings.floorY), where new elements are placed.
    private float Floor
    {
        get { return scenario.Obj("settings").F("floorY", 0f); }
    }

    /// One edit: consecutive edits that do not rebuild the inspector and arrive
    /// less than 0.8 s apart share one undo step, so that pressing Undo once does
    /// not undo a single keystroke. The previous document is saved before the first
    /// of them; any edit that rebuilds (an add, a removal) is undone on its own.
    /// 'rebuild' decides whether the inspector is rebuilt afterwards (a control that
    /// is being typed in would lose its caret).
    private void Edit(Action change, bool rebuild = true)
    {
        if (Locked) return;
        // The window is measured from the previous edit, not the first of the run: edits at 10.0
        // s, 10.5 s and 11.2 s share one undo step, because each comes under 0.8 s after the one
        // before. An edit at 12.5 s starts a new step.
        if (Time.unscaledTime - lastEdit > 0.8f || rebuild)
        {
            // The snapshot is taken before change() runs, so Undo returns to the document as it
            // was before the whole run.
            undo.Add(SelriliaScenarioSchema.Serialize(scenario));
            // At most 100 steps are kept; the oldest is dropped first.
            if (undo.Count > 100) undo.RemoveAt(0);
            // Any new step makes the redo history meaningless, so it is emptied.
            redo.Clear();
        }
        // An edit that rebuilds is a step of its own: the next one does not merge into it.
        lastEdit = rebuild ? -10f : Time.unscaledTime;
        change();
        player.ScenarioEdited();
        dirtyLists = dirtyBottom = true;
        if (rebuild) dirtyInspector = true;
    }
    private void Undo()
    {
        if (Locked || undo.Count == 0) return;
        // The current document goes onto redo before the older one replaces it, so Redo can come
        // back to it.
        redo.Add(SelriliaScenarioSchema.Serialize(scenario));
        var previous = undo[undo.Count - 1];
        undo.RemoveAt(undo.Count - 1);
        Restore(previous);
    }
    private void Redo()
    {
        if (Locked || redo.Count == 0) return;
        undo.Add(SelriliaScenarioSchema.Serialize(scenario));
        var next = redo[redo.Count - 1];
        redo.RemoveAt(redo.Count - 1);
        Restore(next);
    }
    /// The document replaced without going through Edit (undo/redo, opening a file).
    private void Restore(string text)
    {
        scenario = SelriliaScenarioSchema.Parse(text);
        // A selection that no longer exists in the restored document is dropped.
        if (Element(selectedElement) == null) selectedElement = null;
        if (Rule(selectedRule) == null) selectedRule = null;
        player.SetScenario(scenario);
        player.PreviewAll = true;
        // This is set without notifying, because the name callback would otherwise make an Edit:
        // that would push an undo step and empty redo during an undo.
        nameField.SetValueWithoutNotify(scenario.Str("name", ""));
        // The next edit is a step of its own, not merged into the one before this document.
        lastEdit = -10f;
        dirtyLists = dirtyInspector = dirtyBottom = true;
    }
    /// 'New' and 'Open': the document leaves undo/redo, because what preceded it
    /// belongs to another document.
    private void SetScenario(JObj next)
    {
        undo.Clear();
        redo.Clear();
        // The document goes through text, so the editor works on a newly parsed object, not the
        // one passed in.
        Restore(SelriliaScenarioSchema.Serialize(next));
    }
    private void Select(string element, string rule)
    {
        selectedElement = element;
        selectedRule = rule;
        dirtyLists = dirtyInspector = dirtyBottom = true;
    }
    private void Status(string text)
    {
        statusLabel.text = text;
    }

    /// A new element is placed at the camera's target on the floor (a portal its
    /// radius above it, a sound at 1.2 m, a splat at the origin), inside the
    /// selected group, or the selected element's group, when there is one.
    private void AddElement(string type, string name = null, string file = null,
        Action<JObj> setup = null)
    {
        if (Locked) return;
        JObj element = null;
        Edit(() =>
        {
            element = SelriliaScenarioSchema.NewElement(scenario, type, name, file);
            var start = element.Obj("transform").Obj("position");
            // A splat is placed at the origin at height 0 whatever the floor. With floorY 0.5 and
            // radius 1, a portal is placed at y 1.5.
            start["x"] = type == "splat" ? 0 : Math.Round(target.x, 2);
            start["z"] = type == "splat" ? 0 : Math.Round(target.z, 2);
            start["y"] = type == "portal" ? Floor + element.Num("radius", 1)
                : type == "sound" ? Floor + 1.2
                : type == "splat" ? 0 : Floor;
            if (setup != null) setup(element);
            var parent = Element(selectedElement);
            // The container is the selected group itself, or the group that holds the selected
            // element.
            var container = parent == null ? null : parent.Str("type", "") == "group" ? parent : SelriliaScenarioSchema.Parent(scenario, parent);
            // A new non-group element goes into the container. A new group is nested only when the
            // selected element is itself a group, not when a child of a group is selected.
            if (container != null && type != "group" || container != null && type == "group" && Element(selectedElement)?.Str("type", "") == "group")
            {
                // Inside a group what belongs to it is relative to the group: an
                // element placed under a rotated group would otherwise appear
                // nowhere near its group.
                element["parent"] = container.Str("id", "");
                var placement = element.Obj("transform");
                var position = placement.Obj("position");
                var (origin, rotation, multiplier) = SelriliaScenarioSchema.WorldPose(scenario, container);
                // The world position is brought into the group's frame. For example, with a group
                // at (2, 0, 0), no rotation and a multiplier of 2, the world point (4, 0, 0)
                // becomes (1, 0, 0) and a scale of 1 becomes 0.5. Mathf.Max keeps a zero
                // multiplier from dividing by zero.
                var local = Quaternion.Inverse(rotation)
                    * (new Vector3(position.F("x", 0), position.F("y", 0), position.F("z", 0)) - origin)
                    / Mathf.Max(1e-4f, multiplier);
                position["x"] = Round3(local.x); position["y"] = Round3(local.y); position["z"] = Round3(local.z);
                // The yaw is carried as a heading vector into the group's frame and read back with
                // Atan2. Repeat keeps the result in [0, 360).
                var heading = Quaternion.Inverse(rotation)
                    * (Quaternion.Euler(0f, placement.F("yaw", 0), 0f) * Vector3.forward);
                placement["yaw"] = Math.Round(Mathf.Repeat(Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg, 360f), 2);
                placement["scale"] = Round3(placement.F("scale", 1f) / Mathf.Max(1e-4f, multiplier));
            }
            scenario.List("elements").Add(element);
        });
        // Edit does nothing while Locked, which would leave element null; this method therefore
        // checks Locked itself first.
        Select(element.Str("id", ""), null);
    }
    private void RemoveElement(string id)
    {
        var removed = Element(id);
        if (removed == null) return;
        var container = removed.Str("parent", "");
        // Children of a removed group are not removed with it: what would be lost
        // is the work that was put into arranging them.
        foreach (var child in Elements.Where(e => e.Str("parent", "") == id).ToList())
            Reparent(child, container);
        Edit(() =>
        {
            scenario.List("elements").RemoveAll(e =>
            {
                var o = e as JObj;
                return o != null && o.Str("id", "") == id;
            });
        });
        if (selectedElement == id) Select(null, null);
    }
    private void Duplicate(string id)
    {
        var source = Element(id);
        // The Locked check is needed here for the same reason: copy would otherwise stay null.
        if (source == null || Locked) return;
        JObj copy = null;
        Edit(() =>
        {
            copy = (JObj)SelriliaJson.Clone(source);
            // The new id is derived from the source's id, avoiding every existing id.
            copy["id"] = SelriliaScenarioSchema.UniqueId(id, Elements.Select(e => e.Str("id", "")));
            copy["name"] = source.Str("name", "") + " copy";
            var pos = copy.Obj("transform").Obj("position");
            // The copy is offset 0.5 m along x, so it is not hidden inside the original: x 1.25
            // becomes 1.75.
            pos["x"] = Math.Round(pos.Num("x", 0) + 0.5, 3);
            scenario.List("elements").Add(copy);
        });
        Select(copy.Str("id", ""), null);
    }

    private static double Round3(double v) { return Math.Round(v, 3); }

    /// A time in seconds, to a tenth.
    private static string Seconds(double t)
    {
        // The invariant culture keeps '.' as the decimal separator: 12.34 gives "12.3 s".
        return t.ToString("F1", CultureInfo.InvariantCulture) + " s";
    }

    /// Adds a library file as an element named after the file (without a "-lod"
    /// suffix). A model is visible at start; a splat takes the placement recorded
    /// with it in the library, when there is one.
    private void AddFromLibrary(string name, string kind, SelriliaSplatLibrary.Placement placement)
    {
        var baseName = Path.GetFileNameWithoutExtension(name);
        // The suffix match ignores case: "Hall-LOD.ply" gives "Hall".
        if (baseName.EndsWith("-lod", StringComparison.OrdinalIgnoreCase)) baseName = baseName.Substring(0, baseName.Length - 4);
        // Only the scenario's first splat appears at its start.
        var firstSplat = kind == "splat" && !Elements.Any(e => e.Str("type", "") == "splat");
        AddElement(kind, baseName, name, e =>
        {
            if (kind == "model") e["visibleAtStart"] = true;
            if (kind != "splat") return;
            e["visibleAtStart"] = firstSplat;
            if (placement == null) return;
            var t = e.Obj("transform");
            var pos = t.Obj("position");
            pos["x"] = Round3(placement.position.x);
            pos["y"] = Round3(placement.position.y);
            pos["z"] = Round3(placement.position.z);
            t["yaw"] = Round3(placement.yaw);
            // A recorded scale of zero or less is taken as 1.
            t["scale"] = Round3(placement.scale <= 0 ? 1 : placement.scale);
            e["coordinates"] = placement.coordinates ?? "";
        });
    }

    private string ScenarioFolder
    {
        get
        {
            return string.IsNullOrEmpty(c.LibraryFolder)
                ? null : Path.Combine(c.LibraryFolder, "scenarios");
        }
    }
    /// A file name from a scenario's name: invalid characters become spaces, runs
    /// of spaces one space, at most 80 characters, "scenario" when nothing is left.
    private static string SafeName(string name)
    {
        var valid = new StringBuilder();
        // For example, "  Tour / Hall  " gives "Tour Hall". The 80-character cut comes after
        // spaces are collapsed.
        foreach (var c in name ?? "") valid.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? ' ' : c);
        var trimmed = string.Join(" ", valid.ToString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        return trimmed.Length == 0 ? "scenario" : trimmed.Substring(0, Math.Min(80, trimmed.Length));
    }
    /// A new, empty scenario. The previous one is not saved for you: the old file
    /// stays where it was, and Undo brings the whole thing back.
    private void NewScenario()
    {
        if (Locked) return;
        var previous = Dirty ? SelriliaScenarioSchema.Serialize(scenario) : null;
        SetScenario(SelriliaScenarioSchema.Empty());
        // The empty document is the saved baseline, so a fresh scenario does not count as unsaved.
        savedText = SelriliaScenarioSchema.Serialize(scenario);
        fileName = null;
        Select(null, null);
        if (previous != null)
        {
            // The unsaved document is pushed after SetScenario has emptied undo, so it becomes the
            // only step.
            undo.Add(previous);
            Status("New scenario. The previous one was not saved: Undo brings it back.");
        }
        else Status("New scenario.");
    }
    private void OpenScenarioFolder()
    {
        var folder = ScenarioFolder;
        if (folder == null)
        {
            Status("No library folder: choose one in the Scenes tab of the viewer.");
            return;
        }
        try
        {
            Directory.CreateDirectory(folder);
            // The path is given as a file URL with forward slashes.
            Application.OpenURL("file:///" + folder.Replace('\\', '/'));
        }
        catch (Exception e) { Status(e.Message); }
    }
    /// Saved in the library's scenarios folder as 'Name.scenario.json'.
    private void Save()
    {
        var folder = ScenarioFolder;
        if (folder == null)
        {
            Status("No library folder: choose one in the Scenes tab of the viewer.");
            return;
        }
        var name = SafeName(scenario.Str("name", ""));
        var text = SelriliaScenarioSchema.Serialize(scenario);
        try
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name + ".scenario.json");
            // Through a temporary file and a move, so that the file is never left
            // half written.
            File.WriteAllText(path + ".tmp", text, new UTF8Encoding(false));
            // File.Move fails when the destination exists, so the old file is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
            // The baseline and file name change only once the move has succeeded; after a failure
            // the document still counts as unsaved.
            savedText = text;
            fileName = name;
            Status("Saved: " + path);
        }
        catch (Exception e) { Status("Not saved: " + e.Message); }
        // The bottom panel is refreshed whether or not the save succeeded.
        dirtyBottom = true;
    }
    private void OpenScenario(string name)
    {
        try
        {
            // A missing library folder makes Path.Combine throw, which the catch reports like any
            // other failure to open.
            var text = File.ReadAllText(Path.Combine(ScenarioFolder, name + ".scenario.json"));
            var previous = Dirty ? SelriliaScenarioSchema.Serialize(scenario) : null;
            SetScenario(SelriliaScenarioSchema.Parse(text));
            // This is pushed after SetScenario has cleared undo; otherwise the clear would lose
            // it.
            if (previous != null) undo.Add(previous);
            savedText = SelriliaScenarioSchema.Serialize(scenario);
            fileName = name;
            Select(null, null);
            // A file not written in the canonical form is rewritten in it when saved.
            Status(savedText == text.Replace("\r\n", "\n") ? "\"" + name + "\" opened."
                : "\"" + name + "\" opened; it will be rewritten in its canonical form when saved.");
        }
        catch (Exception e) { Status("\"" + name + "\" not opened: " + e.Message); }
    }
}
