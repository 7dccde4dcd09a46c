/*
 * Builds the editor's side panel from the scenario JSON. BuildInspector chooses one view from
 * playback state and selection: the simulation panel, an element, a rule, or the scenario's own
 * settings. Each view creates controls whose callbacks write straight into the shared JObj tree,
 * mostly through Edit. Fields turns a ScenarioType's field list into those controls, and PartCard
 * wraps Fields with a type picker and remove and reorder buttons for a rule's trigger, conditions
 * and actions. VariableNames and SignalNames gather names from the scenario as completions for
 * text inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class SelriliaScenarioEditor : MonoBehaviour
{
    // The names of the variables the scenario uses (declared or already set in rules), for completion.
    IEnumerable<string> VariableNames()
    {
        // Declared variables come first. Nothing removes duplicates, so a name that is declared
        // and also used in a rule is yielded more than once.
        foreach (JObj v in scenario.Objects("variables")) yield return v.Str("name", "");
        foreach (JObj r in Rules)
        {
            // Each rule contributes its trigger, then every condition item, then every action.
            // Only parts of type "variable" or "setVariable" that have a non-empty name yield that
            // name.
            foreach (JObj part in new[] { r.Obj("trigger") }.Concat(r.Obj("conditions").Objects("items")).Concat(r.Objects("actions")))
            {
                if (part.Str("type", "") == "variable" || part.Str("type", "") == "setVariable")
                    if (part.Str("name", "").Length > 0) yield return part.Str("name", "");
            }
        }
    }

    // The signals the rules trigger, for completion.
    IEnumerable<string> SignalNames() => Rules.SelectMany(r => new[] { r.Obj("trigger") }.Concat(r.Objects("actions")))
        .Where(p => p.Str("type", "") == "signal" && p.Str("name", "").Length > 0)
        .Select(p => p.Str("name", ""));

    // Draws a part's (or the element's) parameters as controls, reading and writing the JSON in place.
    void Fields(VisualElement parent, ScenarioType def, JObj obj)
    {
        // For an unknown type no controls are built, so nothing can change that part's JSON from
        // here.
        if (def == null) { Text(parent, "This type is unknown to this build: it is kept as it is in the file.", "k-hint"); return; }
        foreach (ScenarioField f in def.fields)
        {
            // showIf is evaluated once, while the panel is built, against obj as it is at that
            // moment.
            if (f.showIf != null && !f.showIf(obj)) continue;
            string key = f.key;
            switch (f.kind)
            {
                case ScenarioFieldKind.Number:
                    // A missing key reads as 0. The callback writes the new number directly under
                    // the field's key.
                    Nudge(parent, f.label, obj.Num(key, 0), f.step, v => Edit(() => obj[key] = v), f.help);
                    break;
                case ScenarioFieldKind.Bool:
                    Switch(parent, f.label, obj.Bool(key, false), v => Edit(() => obj[key] = v), f.help);
                    break;
                case ScenarioFieldKind.Select:
                    // Each option is passed as the pair (o[0], o[1]), in the same value-then-label
                    // order as the (id, name) pairs built for element choices.
                    Choice(parent, f.label, f.options.Select(o => (o[0], o[1])), obj.Str(key, ""), v => Edit(() => obj[key] = v), f.help);
                    break;
                case ScenarioFieldKind.File:
                    // The continue skips previewFile fields entirely, so they get no control.
                    if (key == "previewFile") continue;
                    // The leading ("", "(none)") entry lets the file be cleared. A null fileKind
                    // offers every library file, and the file name serves as both value and label.
                    Choice(parent, f.label, new[] { ("", "(none)") }.Concat(LibraryFiles().Where(x => f.fileKind == null || x.kind == f.fileKind).Select(x => (x.name, x.name))), obj.Str(key, ""), v => Edit(() => obj[key] = v), f.help);
                    break;
                case ScenarioFieldKind.Element:
                    // Stores the element's id and shows its name. A null elementTypes accepts
                    // elements of every type.
                    Choice(parent, f.label, Elements.Where(e => f.elementTypes == null || f.elementTypes.Contains(e.Str("type", ""))).Select(e => (e.Str("id", ""), e.Str("name", ""))), obj.Str(key, ""), v => Edit(() => obj[key] = v), f.help);
                    break;
                case ScenarioFieldKind.Elements:
                    Text(parent, f.label + (f.help != null ? "  ·  " + f.help : ""), "k-hint");
                    // The root element is never offered. Each remaining eligible element gets one
                    // switch showing whether its id is in the list.
                    foreach (JObj e in Elements.Where(e => e.Str("type", "") != "root" && (f.elementTypes == null || f.elementTypes.Contains(e.Str("type", "")))))
                    {
                        string id = e.Str("id", "");
                        Switch(parent, e.Str("name", ""), obj.List(key).Contains(id), on =>
                        {
                            Edit(delegate
                            {
                                List<object> l = obj.List(key);
                                // Removing first and adding back only when switched on keeps the
                                // id from being added twice. When switched on, the id ends up at
                                // the end of the list.
                                l.Remove(id);
                                if (on) l.Add(id);
                            });
                        });
                    }
                    break;
                case ScenarioFieldKind.Value:
                    // ValueText shows the stored value as text. ParseValue turns the typed text
                    // back into a number, a boolean or text.
                    TextInput(parent, f.label, SelriliaJson.ValueText(obj[key]), v => Edit(() => obj[key] = SelriliaJson.ParseValue(v), false), "A number, true / false, or text");
                    break;
                case ScenarioFieldKind.Vec3:
                {
                    // A zero vector is written when key holds no object, so v3 below is never
                    // null. This write happens at build time, outside Edit.
                    if (obj.Obj(key) == null) obj[key] = SelriliaJson.Parse("{\"x\":0,\"y\":0,\"z\":0}");
                    JObj v3 = obj.Obj(key);
                    // Each axis steps by 0.1 and writes into the same v3 object. Each pass of the
                    // foreach captures its own `a`, so the callbacks do not all write "z".
                    foreach (string a in new[] { "x", "y", "z" }) Nudge(parent, f.label + "  " + a.ToUpperInvariant(), v3.Num(a, 0), 0.1f, v => Edit(() => v3[a] = v));
                    if (!Locked)
                    {
                        // The button exists only when the editor is not Locked and the part's
                        // "target" names an existing element.
                        JObj moved = Element(obj.Str("target", ""));
                        if (moved != null)
                        {
                            Btn(parent, "Use its current place", "k-button k-button--small", () => Edit(delegate
                            {
                                // Copies the element's position into the vector. It also copies
                                // the element's yaw into obj["yaw"], beside the vector rather than
                                // inside it.
                                v3["x"] = Position(moved)[0]; v3["y"] = Position(moved)[1];
                                v3["z"] = Position(moved)[2]; obj["yaw"] = moved.Obj("transform").Num("yaw", 0);
                            })).tooltip = "Copy the element's position and heading here";
                        }
                    }
                    break;
                }
                case ScenarioFieldKind.Variable:
                    // Offers the current VariableNames as completions.
                    TextInput(parent, f.label, obj.Str(key, ""), v => Edit(() => obj[key] = v, false), f.help, VariableNames());
                    break;
                default:
                    // A model is looked up only for a "clip" field, and only that case uses it.
                    JObj model = key == "name" && obj.Str("type", "") == "signal" ? null : key == "clip" ? Element(obj.Str("target", "")) : null;
                    // The "name" field of a signal part completes from SignalNames, and a "clip"
                    // field completes from the target model's clips. Any other field, or a clip
                    // whose target is missing, gets no completions.
                    TextInput(parent, f.label, obj.Str(key, ""), v => Edit(() => obj[key] = v, false), f.help, key == "name" && obj.Str("type", "") == "signal" ? SignalNames() : key == "clip" && model != null ? player.ModelClips(model.Str("id", "")) : null);
                    break;
            }
        }
    }

    // The contents of the side panel: the selected element, the selected rule, or the scenario's own settings.
    void BuildInspector()
    {
        // The offset is read before Clear, because clearing and rebuilding the content resets the
        // scroll position.
        Vector2 scroll = inspector.scrollOffset;
        inspector.Clear();
        // While playing, only the simulation panel is shown and none of the editing views are
        // built.
        if (player.Playing) SimulationPanel();
        else
        {
            // A selected element takes precedence over a selected rule. With neither selected, the
            // scenario settings are shown.
            JObj e = Element(selectedElement), r = Rule(selectedRule);
            if (e != null) ElementInspector(e);
            else if (r != null) RuleInspector(r);
            else ScenarioInspector();
        }
        // Rebuilding the panel must not jump back to its top while the designer is working in it.
        inspector.schedule.Execute(() => inspector.scrollOffset = scroll);
    }

    /// <summary>
    /// The title goes in its own head container. The hint is added below it only when non-empty.
    /// </summary>
    void InspectorHead(string title, string hint)
    {
        Text(Div(inspector, "ed-head"), title, "ed-head__title");
        if (!string.IsNullOrEmpty(hint)) Text(inspector, hint, "k-hint");
    }

    void ScenarioInspector()
    {
        InspectorHead("Scenario settings", "Select an element or a rule to edit it. Positions are in meters from the scene origin (the room's shared anchor): X right, Y up, Z forward.");
        VisualElement card = Div(inspector, "k-card");
        TextInput(card, "Description", scenario.Str("description", ""), v => Edit(() => scenario["description"] = v, false));
        JObj settings = scenario.Obj("settings");
        // The count is rounded, then clamped to 1–6. For example 7.6 rounds to 8 and becomes 6,
        // 0.4 rounds to 0 and becomes 1, and 2.5 rounds to 2 because Math.Round rounds halves to
        // even.
        Nudge(card, "Simulated players", settings.Num("players", 2), 1, v => Edit(() => settings["players"] = Math.Max(1.0, Math.Min(6.0, Math.Round(v)))), "Players of the simulation in this editor. In the viewer, \"every player\" means every connected headset.");
        Nudge(card, "Floor height (m)", settings.Num("floorY", 0), 0.1f, v => Edit(() => settings["floorY"] = v), "Height of the floor in the scene's frame");

        Text(inspector, "VARIABLES", "k-section");
        Text(inspector, "Counters or flags the rules use (starting value).", "k-hint");
        List<object> vars = scenario.List("variables");
        // ToList iterates over a copy, so the Remove callbacks change vars without touching the
        // list being looped. Entries that are not objects are skipped.
        foreach (JObj v in vars.OfType<JObj>().ToList())
        {
            VisualElement card2 = Div(inspector, "k-card");
            // Blank or whitespace-only input is ignored and the old name stays. Otherwise the
            // trimmed text replaces the name of this entry only.
            TextInput(card2, "Name", v.Str("name", ""), x => Edit(delegate { if (x.Trim().Length > 0) v["name"] = x.Trim(); }, false));
            TextInput(card2, "Starts at", SelriliaJson.ValueText(v["value"]), x => Edit(() => v["value"] = SelriliaJson.ParseValue(x), false));
            // Removes this exact object from the list by reference.
            Btn(card2, "Remove", "k-button k-button--small k-button--danger", () => Edit(() => vars.Remove(v), true));
        }
        Btn(inspector, "+ Variable", "k-button k-button--small", () => Edit(delegate
        {
            JObj v = new JObj();
            // UniqueId builds a name from "counter" that none of the existing variable names
            // already uses. The starting value is the number 0.
            v["name"] = SelriliaScenarioSchema.UniqueId("counter", vars.OfType<JObj>().Select(x => x.Str("name", "")));
            v["value"] = (double)0;
            vars.Add(v);
        }, true));

        Text(inspector, "HEADSET VIEW", "k-section");
        Text(inspector, "\"Headset view\" (H) shows the scenario as a headset will: a stand-in room where the headset shows the real room (passthrough), the scene only through the open portal until the view walks through it. The room's floor center sits at X, Z from the scene origin.", "k-hint");
        // Creates previewRoom when it is missing, so room is never null below. The write happens
        // while building, not inside Edit.
        if (settings.Obj("previewRoom") == null) settings["previewRoom"] = new JObj();
        JObj room = settings.Obj("previewRoom");
        VisualElement card3 = Div(inspector, "k-card");
        // An empty value means the default furnished room. Only library files of kind "model" are
        // offered.
        Choice(card3, "Room", new[] { ("", "Default furnished room") }.Concat(LibraryFiles().Where(x => x.kind == "model").Select(x => (x.name, x.name))), room.Str("model", ""), v => Edit(delegate
        {
            room["model"] = v;
            // The host headset's room scan is already at its place around the scene origin.
            if (v.StartsWith("rooms/room-scan-")) { room["x"] = 0.0; room["z"] = 0.0; room["yaw"] = 0.0; }
        }, true), "A glTF model of your real room is the closest to the headset. \"rooms/room-scan-…\" is the scan the host headset sent: it sits exactly where the real room is around the scene origin.");
        // Size controls appear only for the default room. The minimums are 1 m wide, 1 m deep and
        // 1.8 m high.
        if (room.Str("model", "").Length == 0)
        {
            Nudge(card3, "Width X (m)", room.Num("width", 6), 0.5f, v => Edit(() => room["width"] = Math.Max(1.0, v)));
            Nudge(card3, "Depth Z (m)", room.Num("depth", 6), 0.5f, v => Edit(() => room["depth"] = Math.Max(1.0, v)));
            Nudge(card3, "Height (m)", room.Num("height", 2.7), 0.1f, v => Edit(() => room["height"] = Math.Max(1.8, v)));
        }
        Nudge(card3, "Center X (m)", room.Num("x", 0), 0.25f, v => Edit(() => room["x"] = v));
        // An unset center Z reads as 1, while an unset X reads as 0.
        Nudge(card3, "Center Z (m)", room.Num("z", 1), 0.25f, v => Edit(() => room["z"] = v));
        Nudge(card3, "Heading (°)", room.Num("yaw", 0), 15, v => Edit(() => room["yaw"] = v));

        Text(inspector, "CONTROLS", "k-section");
        Text(inspector, "View: left drag orbits, right or middle drag pans, the wheel zooms, F frames the selection, double click in the list frames an element.\nSelected element: W move (arrows, the yellow square slides on the floor), E rotate (rings), R scale; hold Ctrl to snap.\nH: headset view on / off.\nKeys: Delete, Ctrl+D duplicate, Ctrl+Z / Ctrl+Y, Ctrl+S, Esc.", "k-hint");
    }

    void ElementInspector(JObj e)
    {
        string id = e.Str("id", ""), type = e.Str("type", "");
        // def is null for a type the schema does not know. The header then quotes the raw type,
        // and Fields shows its hint instead of controls.
        ScenarioType def = SelriliaScenarioSchema.Find(SelriliaScenarioSchema.ElementTypes, type);
        InspectorHead(def != null ? def.label : "Type \"" + type + "\"", def != null ? def.help : null);
        VisualElement card = Div(inspector, "k-card");
        TextInput(card, "Name", e.Str("name", ""), v => Edit(() => e["name"] = v, false));
        // Groups for which SelriliaScenarioSchema.IsInside(scenario, x, e) holds are left out of
        // the choices.
        IEnumerable<(string, string)> groups = Elements.Where(x => x.Str("type", "") == "group" && !SelriliaScenarioSchema.IsInside(scenario, x, e)).Select(x => (x.Str("id", ""), x.Str("name", "")));
        // A group change goes through Reparent rather than a direct write.
        Choice(card, "Group", new[] { ("", "(none)") }.Concat(groups), e.Str("parent", ""), v => Reparent(e, v), "Put it in a group: it then moves, turns, scales and hides with the group");
        // Turning the switch off removes the key instead of storing false, so the file carries
        // editorHidden only when it is true. This path skips Edit and calls ScenarioEdited and
        // sets dirtyLists itself.
        Switch(card, "Hidden in the editor", e.Bool("editorHidden", false), v => { if (v) e["editorHidden"] = true; else e.Remove("editorHidden"); player.ScenarioEdited(); dirtyLists = true; }, "Only in this editor: the headsets still show it as the scenario says");
        if (type == "group")
        {
            // Counts only direct children whose parent is this group, not elements nested deeper.
            List<JObj> inside = Elements.Where(x => x.Str("parent", "") == id).ToList();
            Text(card, inside.Count == 0 ? "Empty. Select it, then add elements (they go in it), or choose it as an element's group." : $"Holds {inside.Count} element(s).", "k-hint");
        }

        // Reads transform and position without null checks, so both are expected to exist on every
        // element.
        JObj t = e.Obj("transform"), p = t.Obj("position");
        Text(inspector, "PLACEMENT", "k-section");
        JObj pnt = SelriliaScenarioSchema.Parent(scenario, e);
        if (pnt != null) Text(inspector, "Relative to the group \"" + pnt.Str("name", "") + "\".", "k-hint");
        VisualElement card2 = Div(inspector, "k-card");
        Nudge(card2, "Left / right (m)", p.Num("x", 0), 0.1f, v => Edit(() => p["x"] = v));
        Nudge(card2, "Height (m)", p.Num("y", 0), 0.1f, v => Edit(() => p["y"] = v));
        Nudge(card2, "Forward / back (m)", p.Num("z", 0), 0.1f, v => Edit(() => p["z"] = v));
        Nudge(card2, "Heading (°)", t.Num("yaw", 0), 15, v => Edit(() => t["yaw"] = v));
        // Scale never drops below 0.001, so zero or negative input becomes 0.001.
        Nudge(card2, "Scale", t.Num("scale", 1), 0.1f, v => Edit(() => t["scale"] = Math.Max(0.001, v)));
        // The foldout starts open when pitch or roll is non-zero, so an existing tilt is visible
        // at once.
        Foldout fold = Add(card2, new Foldout { text = "Tilt (advanced)", value = Math.Abs(t.Num("pitch", 0)) > 0 || Math.Abs(t.Num("roll", 0)) > 0 }, "ed-foldout");
        Nudge(fold, "Pitch (°)", t.Num("pitch", 0), 5, v => Edit(() => t["pitch"] = v));
        Nudge(fold, "Roll (°)", t.Num("roll", 0), 5, v => Edit(() => t["roll"] = v));
        VisualElement row = Div(card2, "k-row k-row--tight");
        Btn(row, "Frame it", "k-button k-button--small", () => Focus(id));
        if (type == "splat")
        {
            // The library item is matched by name against the splat's file. The viewpoint button
            // needs a placement that has a view.
            SelriliaSplatLibrary.Item item = c.LibraryItems.FirstOrDefault(i => i.Name == e.Str("file", ""));
            if (item != null && item.Placement != null && item.Placement.hasView) Btn(row, "Go to its viewpoint", "k-button k-button--small", () => GoToViewpoint(e, item.Placement)).tooltip = "The viewpoint of the scene's thumbnail";
        }

        Text(inspector, "SETTINGS", "k-section");
        VisualElement card3 = Div(inspector, "k-card");
        Fields(card3, def, e);
        if (type == "splat")
        {
            // SplatProblem returns null when there is nothing to report.
            string problem = player.SplatProblem(e.Str("file", ""));
            if (problem != null) Text(card3, "Not shown: " + problem + ".", "k-hint ed-issue");
        }
        if (type == "model")
        {
            // While the model is loading, only "Loading…" is shown and ModelProblem is not asked.
            // The clip list below is read either way.
            if (player.ModelLoading(id)) Text(card3, "Loading…", "k-hint");
            else { string problem = player.ModelProblem(id); if (problem != null) Text(card3, problem, "k-hint ed-issue"); }
            IReadOnlyList<string> clips = player.ModelClips(id);
            if (clips.Count > 0) Text(card3, "Animations: " + string.Join(", ", clips), "k-hint");
        }

        VisualElement row2 = Div(inspector, "k-row");
        Btn(row2, "Duplicate", "k-button k-button--small", () => Duplicate(id)).tooltip = "Ctrl+D";
        Btn(row2, "Delete", "k-button k-button--small k-button--danger", () => RemoveElement(id));
    }

    void PartCard(VisualElement parent, ScenarioType[] registry, JObj part, Action<string> setType, Action remove = null, Action<int> move = null, bool delay = false)
    {
        VisualElement card = Div(parent, "k-card");
        VisualElement head = Div(card, "ed-field");
        ScenarioType def = SelriliaScenarioSchema.Find(registry, part.Str("type", ""));
        // Picking the type it already has keeps the part as it is.
        Choice(head, null, registry.Select(t => (t.id, t.label)), part.Str("type", ""), t => { if (t != part.Str("type", "")) setType(t); });
        // The arrows appear only when move is given, and they pass -1 for up and +1 for down.
        if (move != null) { Btn(head, "↑", "ed-x", () => move(-1)); Btn(head, "↓", "ed-x", () => move(1)); }
        if (remove != null) Btn(head, "✕", "ed-x", remove);
        if (def != null && def.help != null) Text(card, def.help, "k-hint");
        // Only cards built with delay true, which are actions, get this control. The delay is
        // clamped to zero or more.
        if (delay) Nudge(card, "After (s)", part.Num("delay", 0), 0.5f, v => Edit(() => part["delay"] = Math.Max(0.0, v)), "Delay after the rule fires");
        Fields(card, def, part);
    }

    // A rule: a trigger, optional conditions and actions.
    void RuleInspector(JObj r)
    {
        InspectorHead("Rule", SelriliaScenarioSchema.RuleText(scenario, r));
        VisualElement card = Div(inspector, "k-card");
        TextInput(card, "Name", r.Str("name", ""), v => Edit(() => r["name"] = v, false));
        // A missing "enabled" or "once" key reads as true.
        Switch(card, "Enabled", r.Bool("enabled", true), v => Edit(() => r["enabled"] = v, true));
        Switch(card, "Only once", r.Bool("once", true), v => Edit(() => r["once"] = v, true));

        Text(inspector, "WHEN", "k-section");
        // Choosing another trigger type replaces the trigger with a fresh part, keeping none of
        // its old settings. The trigger has no remove or move buttons.
        PartCard(inspector, SelriliaScenarioSchema.Triggers, r.Obj("trigger"), type => Edit(() => r["trigger"] = SelriliaScenarioSchema.NewPart(SelriliaScenarioSchema.Triggers, type), true), null, null);

        Text(inspector, "ONLY IF (optional)", "k-section");
        JObj cond = r.Obj("conditions");
        List<object> items = cond.List("items");
        // The AND/OR choice appears only with two or more conditions. A missing "match" reads as
        // an empty string.
        if (items.Count > 1)
            Choice(inspector, "It takes", new[] { ("all", "every condition (AND)"), ("any", "at least one (OR)") }, cond.Str("match", ""), v => Edit(() => cond["match"] = v, true));
        for (int i = 0; i < items.Count; i++)
        {
            // Copies the index so each callback keeps its own position rather than the loop
            // variable's final value.
            int index = i;
            PartCard(inspector, SelriliaScenarioSchema.Conditions, (JObj)items[i], type => Edit(() => items[index] = SelriliaScenarioSchema.NewPart(SelriliaScenarioSchema.Conditions, type), true), () => Edit(() => items.RemoveAt(index), true), null);
        }
        // A new condition starts as type "variable".
        Btn(inspector, "+ Condition", "k-button k-button--small", () => Edit(() => items.Add(SelriliaScenarioSchema.NewPart(SelriliaScenarioSchema.Conditions, "variable")), true));

        Text(inspector, "THEN", "k-section");
        List<object> actions = r.List("actions");
        for (int i = 0; i < actions.Count; i++)
        {
            int index = i;
            JObj action = (JObj)actions[i];
            // Changing an action's type builds a fresh part but carries the old delay over, so
            // only the other settings reset.
            PartCard(inspector, SelriliaScenarioSchema.Actions, action, type => Edit(delegate { JObj n = SelriliaScenarioSchema.NewPart(SelriliaScenarioSchema.Actions, type); n["delay"] = action.Num("delay", 0); actions[index] = n; }, true), () => Edit(() => actions.RemoveAt(index), true), dir =>
            {
                Edit(delegate
                {
                    int target = index + dir;
                    // Moves past either end do nothing. For example, index 0 with dir -1 gives
                    // target -1 and returns, as does the last index with +1.
                    if (target < 0 || target >= actions.Count) return;
                    object moving = actions[index];
                    actions[index] = actions[target];
                    actions[target] = moving;
                }, true);
            }, true);
        }
        // A new action starts as type "show".
        Btn(inspector, "+ Action", "k-button k-button--small", () => Edit(() => actions.Add(SelriliaScenarioSchema.NewPart(SelriliaScenarioSchema.Actions, "show")), true));

        VisualElement row = Div(inspector, "k-row");
        string id = r.Str("id", "");
        Btn(row, "Delete the rule", "k-button k-button--small k-button--danger", delegate
        {
            // Removes the rule by reference. The selection is cleared only if it pointed at this
            // rule, compared through the id saved before the removal.
            Edit(() => scenario.List("rules").Remove(r), true);
            if (selectedRule == id) Select(null, null);
        });
    }
}
