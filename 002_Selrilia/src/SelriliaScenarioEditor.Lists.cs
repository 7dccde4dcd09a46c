/*
 * Runs the scenario editor's per-frame loop and builds its list panels. Update waits for a
 * deferred scenario open. Then, while editing, it polls the camera, keys and labels and runs
 * SlowRefresh every half second. It also compares playback state, revision and a simulation
 * fingerprint with the last shown values to raise the dirtyLists, dirtyInspector and dirtyBottom
 * flags, which the end of the same Update turns into at most one rebuild per panel. SlowRefresh
 * scans the library folder for models and sounds on a worker task and picks the result up on a
 * later call, and LibraryFiles joins that result with the viewer's splats. The control builders
 * lower down create inspector rows that are disabled while Locked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// Scenario editor. The STAGE is a Gsplat viewer with a gizmo over what is selected (W E R switch between
/// move, rotate and scale) and click picking. The camera over the stage: drag it with the left button (orbit),
/// the right button pans, the wheel zooms. The session plays there.
///
/// The list on the left holds the elements and the library; CTRL+Z and CTRL+S work. F frames. H shows the
/// stage as the players wear it, with a status line saying which mask is over the eyes.
public partial class SelriliaScenarioEditor : MonoBehaviour {

    // ---------- scenarios ----------

    /// Lists the saved scenarios of the library and opens the chosen one.
    void OpenMenuOfScenarios(VisualElement anchor) {
        // Nothing opens while Locked.
        if (Locked) return;
        var names = new List<string>();
        try {
            // The shown name, which is also the one handed to OpenScenario, is the file name with
            // its last FileSuffix.Length characters cut off. Sorting ignores case.
            if (ScenarioFolder != null && Directory.Exists(ScenarioFolder))
                names = Directory.GetFiles(ScenarioFolder, "*.scenario.json").Select(f => Path.GetFileName(f)[..^SelriliaScenarioSchema.FileSuffix.Length]).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        } catch (Exception e) { Status(e.Message); }
        // Both a failed listing and an empty folder end here, with a status line and no menu.
        if (names.Count == 0) { Status("No saved scenario in this library yet."); return; }
        // Each name is both the value and the label; passing fileName as the current value marks
        // the open scenario in the menu.
        OpenMenu(anchor, names.Select(n => (n, n)), fileName, OpenScenario);
    }

    // ---------- library files ----------

    /// The library's splats, then the other files found in its folder.
    IEnumerable<(string name, string kind, uint kb)> LibraryFiles() {
        // Splats come first, then whatever the last completed background scan left in extraFiles.
        foreach (var it in c.LibraryItems) yield return (it.Name, "splat", it.SizeKB);
        foreach (var f in extraFiles) yield return f;
    }
    /// <summary>
    /// Below 1024 KB it shows KB, below 1024*1024 KB it shows whole MB by integer division,
    /// otherwise GB with one decimal in invariant culture: 1536 gives "1 MB", 1572864 gives "1.5
    /// GB".
    /// </summary>
    static string Size(uint kb) => kb < 1024 * 1024 ? (kb < 1024 ? kb + " KB" : (kb / 1024) + " MB") : System.FormattableString.Invariant($"{kb / 1048576f:F1} GB");

    // ---------- the loop ----------

    void Update() {
        // Until the UI root exists there is nothing to drive.
        if (root == null) return;

        // Deferred opening: the viewer is being loaded. A library with no splat has been scanned
        // by 6 s.
        if (pendingOpen.HasValue && (c.LibraryItems.Count > 0 || Time.unscaledTime > 6f) && Time.unscaledTime > 2f) {
            // Cleared before opening, so the deferred open runs once. The condition above waits at
            // least 2 s of unscaled time, then for either splats to appear or 6 s to pass.
            var p = pendingOpen.Value;
            pendingOpen = null;
            OpenScenario(p.name);
            if (selfTest) SelfTest();
            if (pendingSelect != null)
                Select(Element(pendingSelect) != null ? pendingSelect : null, Rule(pendingSelect) != null ? pendingSelect : null);
            // Playback starts only after the scenario is open.
            if (p.play) player.Play();
        }

        if (!editing) return;

        UpdateCamera();
        // A tree drag whose left button is no longer held is dropped.
        if (treeDragId != null && !Input.GetMouseButton(0)) CancelTreeDrag();
        Keys();
        UpdateLabels();
        // The gizmo layer is repainted every frame, since the camera and selection can move at any
        // time.
        gizmos.MarkDirtyRepaint();

        // Throttles SlowRefresh to about twice a second.
        if (Time.unscaledTime >= nextSlow) {
            nextSlow = Time.unscaledTime + .5f;
            SlowRefresh();
        }

        // Playback changes the shape of the panels.
        if (player.Playing != shownPlaying) {
            shownPlaying = player.Playing;
            dirtyLists = dirtyInspector = dirtyBottom = true;
            // Any gizmo drag in progress is abandoned when playback starts or stops.
            dragHandle = Handle.None;
            BuildTools();
        }
        // A new revision always refreshes the bottom panel, but refreshes the inspector only
        // during playback.
        if (player.Revision != shownRevision) {
            shownRevision = player.Revision;
            dirtyBottom = true;
            if (player.Playing) dirtyInspector = true;
        }
        // The stage moves when the session moves: the players walk, the handles wave, a door opens.
        if (player.Playing) {
            // The string fingerprint is compared to the last one, so the inspector is rebuilt only
            // when something visible in the session changed.
            var sig = SimSignature();
            if (sig != shownSimSignature) { shownSimSignature = sig; dirtyInspector = true; }
            if (clockLabel != null) clockLabel.text = Seconds(player.Clock);
            if (playhead != null) playhead.style.left = Length.Percent(TimeX(player.Clock));
        }

        // Each flag is cleared before its build, so a builder that raises the flag again gets
        // another rebuild next frame instead of having it wiped.
        if (dirtyLists) { dirtyLists = false; BuildElementList(); }
        if (dirtyInspector) { dirtyInspector = false; BuildInspector(); }
        if (dirtyBottom) { dirtyBottom = false; BuildBottom(); }
    }

    /// The files that don't arrive as splats, scanned off the thread: a model, a sound…
    static List<(string name, string kind, uint kb)> ScanExtras(string folder) {
        // Static and given only the folder, so it can run on a Task.Run worker without touching
        // editor state.
        var found = new List<(string name, string kind, uint kb)>();
        // Extensions are lowercased before the lookup, so ".WAV" counts as a sound; any other
        // extension is skipped.
        var kinds = new Dictionary<string, string> {
            { ".glb", "model" }, { ".gltf", "model" }, { ".wav", "sound" }, { ".mp3", "sound" }, { ".ogg", "sound" },
        };
        try {
            foreach (var file in Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true })) {
                if (!kinds.TryGetValue(Path.GetExtension(file).ToLowerInvariant(), out var kind)) continue;
                // The stored name is the path relative to the folder with forward slashes: folder
                // "C:/lib" and file "C:/lib\snd\a.wav" give "snd/a.wav".
                var name = file.Substring(folder.Length).TrimStart('\\', '/').Replace('\\', '/');
                // Size in KB, clamped to the uint range.
                found.Add((name, kind, (uint)Math.Min(uint.MaxValue, new FileInfo(file).Length / 1024)));
                // The 500-file cap applies in enumeration order, before sorting, so which files
                // survive it depends on that order.
                if (found.Count >= 500) break; // enough
            }
        } catch (Exception) { }
        found.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        return found;
    }

    void SlowRefresh() {
        // The library, every so often: the viewer loads groups and the user spawns them.
        string folder = c.LibraryFolder;
        // A finished scan is harvested only if it ran to completion and the library folder is
        // still the one it scanned; faulted or stale results are dropped.
        if (scanTask != null && scanTask.IsCompleted) {
            if (scanTask.Status == TaskStatus.RanToCompletion && scannedFolder == folder)
                extraFiles = scanTask.Result.Select(x => (x.name, x.kind, x.kb)).ToList();
            // The task is cleared in every case so a new scan can start.
            scanTask = null;
        }
        // At most one scan runs at a time, and new scans start no sooner than 5 s apart.
        if (scanTask == null && Time.unscaledTime >= nextScan && !string.IsNullOrEmpty(folder) && c.LibraryFolderExists) {
            nextScan = Time.unscaledTime + 5f;
            scannedFolder = folder;
            scanTask = Task.Run(() => ScanExtras(folder));
        }

        // The signature holds the folder and the file names but not the sizes, so a size change
        // alone does not rebuild the library list.
        string sig = folder + "|" + string.Join("|", LibraryFiles().Select(f => f.name));
        if (sig != librarySignature) { librarySignature = sig; BuildLibrary(); if (!Locked) dirtyInspector = true; }

        // A sound's length, once the engine has loaded it.
        foreach (var e in Elements.Where(e => e.Str("type") == "sound")) {
            // A length of zero or less is treated as not loaded yet and skipped.
            float d = player.LoadedSoundLength(e.Str("id"));
            // Duration is stored rounded to 2 decimals and written only when it differs by more
            // than .005: a loaded 3.14159 s stores 3.14 once, then stays. The inspector is rebuilt
            // only if this sound is selected.
            if (d > 0 && Math.Abs(e.Num("duration") - Math.Round(d, 2)) > .005) { e["duration"] = Math.Round(d, 2); dirtyInspector |= e.Str("id") == selectedElement; }
        }

        // A model finishing its load is the inspector's business: its status line, its clip list.
        var sel = Element(selectedElement);
        if (sel?.Str("type") == "model" && !Locked) {
            // Loading flag, problem text and clip count are joined into one string, so a change in
            // any of them triggers one inspector rebuild.
            string m = (player.ModelLoading(selectedElement) ? "loading" : "") + player.ModelProblem(selectedElement) + player.ModelClips(selectedElement).Count;
            if (m != modelStateShown) { modelStateShown = m; dirtyInspector = true; }
        }

        string hint = Locked
            ? "Left drag: orbit  ·  right drag: pan  ·  wheel: zoom  ·  drag the players on the floor"
            : "Left drag: orbit  ·  right drag: pan  ·  wheel: zoom  ·  click: select  ·  W E R: move, rotate, scale  ·  F: frame";
        // In headset view with a known mask state, that state and any room problem go on a first
        // line above the mouse hints.
        hintLabel.text = headsetView && preview != null && preview.MaskState.Length > 0
            ? "Headset view: " + preview.MaskState + (preview.RoomProblem != null ? "  ·  " + preview.RoomProblem : "") + "\n" + hint
            : hint;
    }

    string SimSignature() {
        var s = new System.Text.StringBuilder();
        // Ended, paused and speed come first, then player keys, per-element state, variables and
        // operator buttons; elements with no state are skipped.
        s.Append(player.Ended).Append(player.Paused).Append(player.Speed);
        foreach (var k in player.PlayerKeys()) s.Append(k).Append(',');
        foreach (var e in Elements) {
            var st = player.State(e.Str("id"));
            if (st == null) continue;
            // Only the count of crossed entries enters the fingerprint, while the inside list goes
            // in by content.
            s.Append(st.visible ? 'v' : '-').Append(st.open ? 'o' : '-').Append(st.playing ? 'p' : '-')
                .Append(st.crossed.Count).Append(':').Append(string.Join(".", st.inside)).Append(';');
        }
        foreach (var v in player.Variables) s.Append(v.Key).Append('=').Append(SelriliaJson.ValueText(v.Value));
        foreach (var b in player.OperatorButtons()) s.Append(b.rule);
        return s.ToString();
    }

    bool Typing() {
        // The focused element may sit inside a text or float field, which is why ancestors are
        // checked too.
        VisualElement f = root.panel?.focusController?.focusedElement as VisualElement;
        if (f == null) return false;
        return f is TextField || f is FloatField || f.GetFirstAncestorOfType<TextField>() != null || f.GetFirstAncestorOfType<FloatField>() != null;
    }

    void Keys() {
        // Shortcuts are ignored while the user is typing into a field.
        if (Typing()) return;
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        // Save is refused while Locked, but undo and redo below are not gated here.
        if (ctrl && Input.GetKeyDown(KeyCode.S)) { if (!Locked) Save(); return; }
        // Only the left Shift turns Ctrl+Z into redo.
        if (ctrl && Input.GetKeyDown(KeyCode.Z)) { if (Input.GetKey(KeyCode.LeftShift)) Redo(); else Undo(); return; }
        if (ctrl && Input.GetKeyDown(KeyCode.Y)) { Redo(); return; }
        if (ctrl && Input.GetKeyDown(KeyCode.D)) { Duplicate(selectedElement); return; }
        // Any other Ctrl combination is swallowed so that, for example, Ctrl+W does not switch the
        // gizmo.
        if (ctrl) return;

        if (Input.GetKeyDown(KeyCode.F)) Focus(selectedElement);
        if (Input.GetKeyDown(KeyCode.H)) ToggleHeadsetView();
        // T toggles viewThrough only in headset view and only while not playing.
        if (Input.GetKeyDown(KeyCode.T) && headsetView && !player.Playing) { viewThrough = !viewThrough; BuildTools(); }

        if (Locked) {
            // Playing: the keys that move the session, nothing else.
            if (Input.GetKeyDown(KeyCode.Space)) { player.Paused = !player.Paused; dirtyBottom = true; }
            return;
        }
        // The else-if chain handles at most one of these keys per frame.
        if (Input.GetKeyDown(KeyCode.W)) { gizmoMode = GizmoMode.Move; BuildTools(); }
        else if (Input.GetKeyDown(KeyCode.E)) { gizmoMode = GizmoMode.Rotate; BuildTools(); }
        else if (Input.GetKeyDown(KeyCode.R)) { gizmoMode = GizmoMode.Scale; BuildTools(); }
        else if (Input.GetKeyDown(KeyCode.Delete) && selectedElement != null) RemoveElement(selectedElement);
        else if (Input.GetKeyDown(KeyCode.Escape)) Select(null, null);
    }

    void Nudge(VisualElement parent, string label, double value, float step, Action<double> set, string help = null) {
        var row = Div(parent, "k-nudge");
        var l = Text(row, label, "k-nudge__label"); if (help != null) row.tooltip = l.tooltip = help;
        // isDelayed makes typed text commit only on Enter or loss of focus, not on each keystroke.
        var f = new FloatField { value = (float)value, isDelayed = true };
        // The buttons only change the field value, and its change callback below calls set. From
        // 1.2 with step 0.1, "+" gives 1.3.
        Btn(row, "−", "k-button k-button--icon", () => f.value = (float)Math.Round(f.value - step, 3));
        Add(row, f, "k-nudge__field");
        Btn(row, "+", "k-button k-button--icon", () => f.value = (float)Math.Round(f.value + step, 3));
        // Values reach set rounded to 3 decimals.
        f.RegisterValueChangedCallback(e => set(Math.Round(e.newValue, 3)));
        row.SetEnabled(!Locked);
    }

    VisualElement Field(VisualElement parent, string label, string help = null) {
        var f = Div(parent, "ed-field");
        var l = Text(f, label, "ed-field__label");
        if (help != null) f.tooltip = l.tooltip = help;
        return f;
    }

    TextField TextInput(VisualElement parent, string label, string value, Action<string> set, string help = null, IEnumerable<string> suggestions = null) {
        // A null value shows as an empty field.
        var f = Add(Field(parent, label, help), new TextField { value = value ?? "" }, "k-field");
        f.SetEnabled(!Locked);
        f.RegisterValueChangedCallback(e => set(e.newValue));
        // Empty and duplicate suggestions are dropped; the pick button appears only if some remain
        // and the editor is not Locked.
        var list = suggestions != null ? suggestions.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList() : null;
        if (list != null && list.Count > 0 && !Locked) {
            Button pick = null;
            // pick is declared first so the lambda can anchor the menu on the button itself. A
            // choice writes the field and calls set.
            pick = Btn(f.parent, "▾", "k-button k-button--small ed-pick", () => OpenMenu(pick, list.Select(s => (s, s)), null, chosen => { f.value = chosen; set(chosen); }));
            pick.tooltip = "Choose an existing one";
        }
        return f;
    }

    void Switch(VisualElement parent, string label, bool value, Action<bool> set, string help = null) {
        var t = Add(parent, new Toggle(label) { value = value }, "k-toggle k-switch");
        if (help != null) t.tooltip = help;
        // When the checkmark part exists, a knob that ignores picking is placed inside it for the
        // switch look.
        var cb = t.Q(null, "unity-toggle__checkmark");
        if (cb != null) { var knob = new VisualElement { pickingMode = PickingMode.Ignore }; knob.AddToClassList("k-switch__knob"); cb.Add(knob); }
        t.SetEnabled(!Locked);
        t.RegisterValueChangedCallback(e => set(e.newValue));
    }

    void Choice(VisualElement parent, string label, IEnumerable<(string value, string text)> options, string value, Action<string> set, string help = null) {
        var list = options.ToList();
        // An unmatched value yields a default tuple with null text, so the label becomes "(to
        // choose)" for an empty value or, say, "door2 (missing)".
        var text = list.FirstOrDefault(o => o.value == value).text ?? (string.IsNullOrEmpty(value) ? "(to choose)" : value + " (missing)");
        Button b = null;
        b = Btn(label != null ? Field(parent, label, help) : parent, text + "  ▾", "k-button ed-select", () => OpenMenu(b, list, value, set));
        b.SetEnabled(!Locked);
    }

    void OpenMenu(VisualElement anchor, IEnumerable<(string value, string text)> options, string current, Action<string> pick) {
        // The catcher is laid under the menu over the root; a press on the catcher itself, not on
        // the menu, closes it.
        var catcher = new VisualElement() { };
        catcher.AddToClassList("ed-catcher");
        var box = Add(catcher, new ScrollView(), "ed-menu");
        root.Add(catcher);

        var wb = anchor.worldBound;
        var lt = root.WorldToLocal(wb);
        var choices = options.ToList();
        // The height estimate is 32 per item plus 14, capped at 360: five items give 174.
        float h = Mathf.Min(360, choices.Count * 32 + 14);
        // The left edge is kept between 8 and 320 short of the root width.
        box.style.left = Mathf.Clamp(lt.xMin, 8, Mathf.Max(8, root.resolvedStyle.width - 320));
        // The menu opens below the anchor unless it would pass the bottom, then above it: anchor
        // bottom 700, height 174 and root 800 give 878 > 800, so it opens above.
        box.style.top = lt.yMax + 4 + h > root.resolvedStyle.height ? Mathf.Max(8, lt.yMin - 4 - h) : lt.yMax + 4;
        box.style.minWidth = Mathf.Max(200, lt.width);

        catcher.RegisterCallback<PointerDownEvent>(e => { if (e.target == catcher) catcher.RemoveFromHierarchy(); });
        foreach (var (value, text) in choices)
            Btn(box, text, "ed-menu__item" + (value == current ? " ed-menu__item--current" : ""), () => {
                // The menu is removed before pick runs, so pick can rebuild the UI freely.
                catcher.RemoveFromHierarchy();
                pick(value);
            });
    }

    // ---------- the tree ----------

    void BuildElementList() {
        elementList.Clear();
        // rowById is refilled as rows are built, so it only holds rows currently shown.
        rowById.Clear();
        if (!Elements.Any())
            Text(elementList, "No element yet. Add a splat from the library below.", "k-hint");
        var all = Elements.ToList();
        // Roots are elements without a group parent, including those whose parent is missing or
        // not a group.
        foreach (var e in all.Where(x => SelriliaScenarioSchema.Parent(scenario, x)?.Str("type") != "group"))
            ElementRow(e, all, 0);
    }

    /// One row, then the group's contents when it is unfolded. A group is an element like the others.
    void ElementRow(JObj e, List<JObj> all, int depth) {
        if (depth > 32) return; // a cycle in the file
        string id = e.Str("id");
        var type = SelriliaScenarioSchema.Find(SelriliaScenarioSchema.ElementTypes, e.Str("type"));
        bool isGroup = e.Str("type") == "group";
        // A group is never listed as its own child.
        var children = isGroup ? all.Where(x => x.Str("parent") == id && x != e).ToList() : new List<JObj>();

        bool hidden = Hidden(e);
        var row = Div(elementList, "ed-row" + (id == selectedElement ? " ed-row--selected" : "") + (hidden ? " ed-row--hidden" : ""));
        // Each nesting level indents by 16.
        row.style.marginLeft = depth * 16;
        rowById[id] = row;
        row.RegisterCallback<PointerDownEvent>(ev => OnTreePointerDown(id, ev));
        row.RegisterCallback<ClickEvent>(ev => { Select(id, null); if (ev.clickCount == 2) Focus(id); });
        row.tooltip = "Double click: frame it  ·  drag: into a group (on it) or before / after another";

        if (isGroup) {
            bool folded = e.Bool("editorCollapsed");
            // The folded flag lives on the element itself and is removed rather than set to false.
            var tw = Btn(row, folded ? "▸" : "▾", "ed-twisty", () => { if (folded) e.Remove("editorCollapsed"); else e["editorCollapsed"] = true; dirtyLists = dirtyBottom = true; });
            tw.tooltip = folded ? "Show what it holds" : "Fold it";
        } else {
            Div(row, "ed-row__dot").style.backgroundColor = type != null ? type.color : Color.gray;
        }
        Text(row, e.Str("name"), "ed-row__text");
        Text(row, isGroup ? children.Count + "" : (type != null ? type.label : e.Str("type")), "ed-row__info");
        // The eye toggles editorHidden, tells the player the scenario changed, and rebuilds the
        // lists.
        var eye = Btn(row, e.Bool("editorHidden") ? "○" : "●", "ed-eye", () => { if (e.Bool("editorHidden")) e.Remove("editorHidden"); else e["editorHidden"] = true; player.ScenarioEdited(); dirtyLists = dirtyBottom = true; });
        eye.tooltip = e.Bool("editorHidden") ? "Hidden in the editor: show it" : "Hide it in the editor (not in the headsets)";
        if (!Locked) {
            var x = Btn(row, "✕", "ed-x", () => RemoveElement(id));
            x.tooltip = isGroup ? "Delete the group (what it holds stays)" : "Delete";
        }

        // The contents of a folded group get no rows.
        if (isGroup && !e.Bool("editorCollapsed"))
            foreach (var k in children) ElementRow(k, all, depth + 1);
    }

    void BuildLibrary() {
        libraryList.Clear();
        if (!c.LibraryFolderExists)
            Text(libraryList, "No library folder: choose one in the Scenes tab of the viewer.", "k-hint");
        // The three sections always show, even when empty; other kinds never appear.
        var kinds = new[] { ("splat", "Splats"), ("model", "3D models"), ("sound", "Sounds") };
        var files = LibraryFiles().ToList();
        foreach (var (kind, label) in kinds) {
            var group = files.Where(f => f.kind == kind).ToList();
            Text(libraryList, label + " (" + group.Count + ")", "k-hint");
            foreach (var file in group) {
                // Copied into locals so each row's click handler captures its own file.
                var name = file.name;
                var fileKind = file.kind;
                var row = Div(libraryList, "ed-row");
                row.RegisterCallback<ClickEvent>(e => {
                    if (Locked) return;
                    var it0 = c.LibraryItems.FirstOrDefault(i => i.Name == name);
                    // Placement comes from the matching splat entry; for models and sounds it is
                    // null.
                    AddFromLibrary(name, fileKind, it0?.Placement);
                });
                row.tooltip = "Add to the scenario";
                // A thumbnail is looked up only for splats found in LibraryItems.
                var th = fileKind == "splat" ? c.LibraryItems.FirstOrDefault(i => i.Name == name) is { } it ? c.Thumbnail(it) : null : null;
                if (th != null) Div(row, "ed-thumb").style.backgroundImage = new StyleBackground(th);
                Text(row, name, "ed-row__text");
                Text(row, Size(file.kb), "ed-row__info");
            }
        }
    }
}
