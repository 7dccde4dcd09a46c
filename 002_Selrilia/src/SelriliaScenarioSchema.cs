/*
 * Defines the scenario format as static registries of element, trigger, condition and action
 * kinds, and gives each kind its typed fields and defaults. Normalize, NormalizeElement,
 * NormalizeRule and Part turn loosely written JSON objects into a regular shape: WithFields fills
 * each registry field from the item or its default and carries any other keys over as copies.
 * Parse checks the format tag and version before normalizing, and Serialize normalizes before
 * writing, so both directions produce the same shape. Editing helpers create ids, elements, rules
 * and parts; pose helpers walk the "parent" chain of groups. PartText, RuleText and Validate read
 * the same registries to describe rules and report problems, and Compare evaluates the variable
 * and time operators.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using SF = ScenarioFieldKind;

/// <summary>
/// The Splatara scenario format (splatara-scenario v 1): named splats, models, portals,
/// sounds, zones and groups, variables, and rules. Each rule: when its trigger fires and
/// its conditions hold, run its actions (each after an optional delay) in order.
/// The registries below describe every kind and its fields; the editors build their
/// controls from them.
/// </summary>
public static class SelriliaScenarioSchema
{
    /// <summary>
    /// Parse rejects any text whose "format" value differs from this exact string.
    /// </summary>
    public const string Format = "splatara-scenario";
    /// <summary>
    /// Parse accepts versions from 1 up to this value and throws a FormatException for anything
    /// newer.
    /// </summary>
    public const int Version = 1;
    public const string FileSuffix = ".scenario.json";

    /// <summary>
    /// Each pair is the value stored in an item's "who" field and the label shown for it; WhoText
    /// tests only for "all", so "any", a missing value or any other value reads as the one-player
    /// case.
    /// </summary>
    static readonly string[][] Who = { new[] { "any", "one player" }, new[] { "all", "every player" } };
    /// <summary>
    /// Stored operator and display symbol pairs; OpText looks up the symbol here, and Compare
    /// handles these same six operators and returns false for any other.
    /// </summary>
    static readonly string[][] Ops = { new[] { "==", "=" }, new[] { "!=", "≠" }, new[] { ">", ">" },
                                       new[] { ">=", "≥" }, new[] { "<", "<" }, new[] { "<=", "≤" } };

    // Source frame conventions for an asset: what the viewer applies on top of
    // the file's own orientation when it loads in this scene. "" = the viewer's default.
    static readonly string[][] Coords =
    {
        new[] { "", "viewer default" }, new[] { "RDF", "RDF (COLMAP, OpenCV)" },
        new[] { "RUB", "RUB (3DGS, OpenGL, SPZ)" }, new[] { "LUF", "LUF (glTF)" },
        new[] { "RUF", "RUF (Unity)" }, new[] { "LDB", "LDB" }, new[] { "RDB", "RDB" },
        new[] { "LUB", "LUB" }, new[] { "LDF", "LDF" },
    };

    /// <summary>
    /// The elements that are things in the scene (what a rule can show, hide, animate and
    /// detect). Type plus fields (controls and defaults): the web editor builds from this
    /// exact list.
    /// </summary>
    public static readonly ScenarioType[] ElementTypes =
    {
        new ScenarioType
        {
            // Each id is the type tag stored in an item's "type" and matched exactly by Find, so
            // renaming one leaves older files' items of that kind without defaults in WithFields
            // and makes Validate report them as unknown; the showIf lambdas get the whole element,
            // so portal placement and distance appear only while its "leadsTo" list is empty.
            id = "splat", label = "Splat", color = Rgb(124, 196, 255),
            help = "A gaussian splat scene (.rad with levels of detail preferably, .ply, .spz).",
            fields = new[]
            {
                FileOf("file", "File", "splat"),
                FileOf("previewFile", "Preview file", "splat", "Only used by the web editor's preview."),
                Select("coordinates", "Source frame", "", Coords),
                Flag("visibleAtStart", "Visible at start", false),
            },
        },
        new ScenarioType
        {
            id = "portal", label = "Portal", color = Rgb(255, 179, 71),
            help = "The ring of sparks to walk through. Its position is the center of the ring; " +
                   "its heading is the way through. Without \"Leads to\" it opens from the real " +
                   "room (passthrough) into the scene; with it, from one scene into another.",
            fields = new[]
            {
                Num("radius", "Radius (m)", 1d, 0.05f),
                new ScenarioField { key = "leadsTo", label = "Leads to (the other side)", kind = SF.Elements,
                    def = new List<object>(), types = new[] { "splat", "model" },
                    help = "The splats and models on the other side of the ring. While it is open they " +
                           "show only through the ring, and everything else visible only on this side. " +
                           "Walking through swaps the sides for that player; once everyone is through " +
                           "and it closes, this side hides and the other one stays. None checked: a " +
                           "portal from the real room (passthrough) into the scene." },
                Select("placement", "Where", "scene", new[] {
                    new[] { "scene", "fixed (position above)" }, new[] { "frontOfHost", "in front of the first headset" },
                    new[] { "atHand", "at the host's right hand" }}, e => !LeadsSomewhere(e)),
                Num("distance", "In front of the host (m)", 1d, 0.1f, null,
                    e => !LeadsSomewhere(e) && e.Str("placement", "") == "frontOfHost"),
                Flag("openAtStart", "Open at start"),
                new ScenarioField { key = "reveals", label = "Shown through the ring before crossing", kind = SF.Elements,
                    def = new List<object>(), types = new[] { "splat", "model" }, showIf = e => !LeadsSomewhere(e),
                    help = "Until a player walks through, only the checked splats and models show inside the ring, " +
                           "even hidden ones (the scene waiting on the other side). None checked: whatever is " +
                           "visible at that moment." },
                Flag("closeWhenAllCrossed", "Closes once everyone is through", true) },
        },
        new ScenarioType
        {
            id = "model", label = "3D model", color = Rgb(182, 240, 156),
            help = "A glTF model (.glb, .gltf).",
            fields = new[] { FileOf("file", "File", "model"), Flag("visibleAtStart", "Visible at start", false) },
        },
        new ScenarioType
        {
            id = "sound", label = "Sound", color = Rgb(232, 160, 255),
            help = "An audio file (.wav, .mp3, .ogg).",
            fields = new[]
            {
                FileOf("file", "File", "sound"),
                Num("volume", "Volume", 1d, 0.05f),
                Flag("loop", "Loop"),
                Flag("spatial", "Spatial (comes from its position)"),
                Flag("playAtStart", "Plays at start"),
                Num("duration", "Length (s)", 0d, 0.1f, "Filled in from the file; used by the \"sound ends\" trigger."),
            },
        },
        new ScenarioType { id = "group", label = "Group", color = Rgb(200, 200, 210),
            help = "An empty object to organize the scenario: elements put in it (their \"Group\") move, turn and " +
                   "scale with it, and hide with it in the editor." },
        new ScenarioType
        {
            id = "zone", label = "Zone", color = Rgb(255, 224, 102),
            help = "An invisible area on the floor: rules fire when a player walks in or out (height is ignored).",
            fields = new[]
            {
                Select("shape", "Shape", "circle", new[] { new[] { "circle", "circle" }, new[] { "box", "rectangle" } }),
                Num("radius", "Radius (m)", 1d, 0.1f, null, e => e.Str("shape", "") != "box"),
                Num("sizeX", "Width X (m)", 2d, 0.1f, null, e => e.Str("shape", "") == "box"),
                Num("sizeZ", "Depth Z (m)", 2d, 0.1f, null, e => e.Str("shape", "") == "box"),
            },
        },
    };

    /// <summary>Triggers: what starts a rule.</summary>
    public static readonly ScenarioType[] Triggers =
    {
        new ScenarioType { id = "start", label = "At the start", text = (t, n) => "the scenario starts" },
        new ScenarioType { id = "time", label = "After N seconds",
            fields = new[] { Num("at", "Seconds from the start", 5d, 0.5f) },
            text = (t, n) => N(t.Num("at", 0d)) + " s have passed" },
        new ScenarioType { id = "portalCrossed", label = "Portal crossed",
            fields = new[] { El("portal", "Portal", "portal"), Select("who", "Who", "all", Who) },
            text = (t, n) => WhoText(t, "a player walks", "every player has walked") + " through " + n(t.Str("portal", "")) },
        new ScenarioType { id = "zoneEnter", label = "Zone entered",
            fields = new[] { El("zone", "Zone", "zone"), Select("who", "Who", "any", Who) },
            text = (t, n) => WhoText(t, "a player enters", "every player is in") + " " + n(t.Str("zone", "")) },
        new ScenarioType { id = "zoneExit", label = "Zone left",
            fields = new[] { El("zone", "Zone", "zone"), Select("who", "Who", "any", new[] { new[] { "any", "a player leaves" }, new[] { "all", "the zone is empty" } }) },
            text = (t, n) => (t.Str("who", "") == "all") ? n(t.Str("zone", "")) + " is empty" : "a player leaves " + n(t.Str("zone", "")) },
        new ScenarioType { id = "soundEnded", label = "Sound ends",
            fields = new[] { El("sound", "Sound", "sound") },
            text = (t, n) => n(t.Str("sound", "")) + " ends" },
        new ScenarioType { id = "variable", label = "Variable reaches a value",
            fields = new[] { Var(), Select("op", "Compare", "==", Ops), Val() },
            text = (t, n) => Named(t.Str("name", "")) + " " + OpText(t.Str("op", "")) + " " + SelriliaJson.ValueText(t["value"]) },
        new ScenarioType { id = "signal", label = "Signal received",
            fields = new[] { Text("name", "Signal name") },
            help = "Sent by another rule's \"send a signal\" action: chains rules.",
            text = (t, n) => "signal \"" + Named(t.Str("name", "")) + "\"" },
        new ScenarioType { id = "operator", label = "Operator button",
            fields = new[] { Text("label", "Button text", "Next") },
            help = "A button in this window while the scenario plays.",
            text = (t, n) => "the operator presses \"" + Named(t.Str("label", "")) + "\"" },
    };

    /// <summary>Conditions: states that must hold (all or any of them) for a rule to run its actions.</summary>
    public static readonly ScenarioType[] Conditions =
    {
        new ScenarioType { id = "variable", label = "Variable",
            fields = new[] { Var(), Select("op", "Compare", "==", Ops), Val() },
            text = (c, n) => Named(c.Str("name", "")) + " " + OpText(c.Str("op", "")) + " " + SelriliaJson.ValueText(c["value"]) },
        new ScenarioType { id = "playersInZone", label = "Players in a zone",
            fields = new[] { El("zone", "Zone", "zone"), Select("who", "Who", "any", new[] { new[] { "any", "at least one player" }, new[] { "all", "every player" }, new[] { "none", "no player" } }) },
            text = (c, n) => (c.Str("who", "") == "all" ? "every player" : c.Str("who", "") == "none" ? "no player" : "at least one player") + " in " + n(c.Str("zone", "")) },
        new ScenarioType { id = "portalCrossed", label = "Portal crossed",
            fields = new[] { El("portal", "Portal", "portal"), Select("who", "Who", "all", Who) },
            text = (c, n) => WhoText(c, "a player has", "every player has") + " walked through " + n(c.Str("portal", "")) },
        new ScenarioType { id = "portalOpen", label = "Portal open / closed",
            fields = new[] { El("portal", "Portal", "portal"), State("Open") },
            text = (c, n) => n(c.Str("portal", "")) + " is " + (c.Bool("state", true) ? "open" : "closed") },
        new ScenarioType { id = "visible", label = "Element visible / hidden",
            fields = new[] { El("target", "Element", "splat", "model"), State("Visible") },
            text = (c, n) => n(c.Str("target", "")) + " is " + (c.Bool("state", true) ? "visible" : "hidden") },
        new ScenarioType { id = "soundPlaying", label = "Sound playing",
            fields = new[] { El("sound", "Sound", "sound"), State("Playing") },
            text = (c, n) => n(c.Str("sound", "")) + " " + (c.Bool("state", true) ? "is playing" : "is not playing") },
        new ScenarioType { id = "time", label = "Elapsed time",
            fields = new[] { Select("op", "Compare", ">=", Ops), Num("value", "Seconds", 10d, 1f) },
            text = (c, n) => "time " + OpText(c.Str("op", "")) + " " + N(c.Num("value", 0d)) + " s" },
    };

    /// <summary>Actions: what a rule does, in order, each after its optional delay.</summary>
    public static readonly ScenarioType[] Actions =
    {
        new ScenarioType { id = "show", label = "Show",
            fields = new[] { El("target", "Element", "splat", "model"), Fade(1.5) },
            text = (a, n) => "show " + n(a.Str("target", "")) },
        new ScenarioType { id = "hide", label = "Hide",
            fields = new[] { El("target", "Element", "splat", "model"), Fade(1.5) },
            text = (a, n) => "hide " + n(a.Str("target", "")) },
        new ScenarioType { id = "openPortal", label = "Open a portal",
            fields = new[] { El("target", "Portal", "portal") },
            text = (a, n) => "open " + n(a.Str("target", "")) },
        new ScenarioType { id = "closePortal", label = "Close a portal",
            fields = new[] { El("target", "Portal", "portal") },
            text = (a, n) => "close " + n(a.Str("target", "")) },
        new ScenarioType { id = "playSound", label = "Play a sound",
            fields = new[] { El("target", "Sound", "sound") },
            text = (a, n) => "play " + n(a.Str("target", "")) },
        new ScenarioType { id = "stopSound", label = "Stop a sound",
            fields = new[] { El("target", "Sound", "sound"), Fade(0.5) },
            text = (a, n) => "stop " + n(a.Str("target", "")) },
        new ScenarioType { id = "move", label = "Move",
            help = "Position and heading in its group's frame (the scene's without a group).",
            fields = new[] { El("target", "Element", "splat", "model", "portal", "sound", "zone", "group"),
                             new ScenarioField { key = "position", label = "To position (m)", kind = SF.Vec3 }, Num("yaw", "Final heading (°)", 0d, 5f), Num("duration", "Duration (s)", 2d, 0.1f) },
            text = (a, n) => "move " + n(a.Str("target", "")) },
        new ScenarioType { id = "playAnimation", label = "Play a model animation",
            fields = new[] { El("target", "Model", "model"), Text("clip", "Clip name (empty = first)"), Flag("loop", "Loop") },
            text = (a, n) => "animate " + n(a.Str("target", "")) },
        new ScenarioType { id = "setVariable", label = "Change a variable",
            fields = new[] { Var(), Select("op", "Operation", "set", new[] { new[] { "set", "set to" }, new[] { "add", "add" } }), Val() },
            text = (a, n) => Named(a.Str("name", "")) + " " + (a.Str("op", "") == "add" ? "+=" : "=") + " " + SelriliaJson.ValueText(a["value"]) },
        new ScenarioType { id = "signal", label = "Send a signal",
            fields = new[] { Text("name", "Signal name") },
            text = (a, n) => "signal \"" + Named(a.Str("name", "")) + "\"" },
        new ScenarioType { id = "end", label = "End the scenario", text = (a, n) => "end the scenario" },
    };

    // -------------------------------------------------------------- field helpers

    /// <summary>Whether a portal leads to another scene (its "leadsTo" list is not empty).</summary>
    public static bool LeadsSomewhere(JObj portal)
    {
        // A null portal or a missing "leadsTo" list both give false.
        var t = portal == null ? null : portal.Arr("leadsTo");
        return t != null && t.Count > 0;
    }

    /// <summary>
    /// Compares the text form of each "leadsTo" entry with id, so an entry stored as a non-string
    /// value still matches its text; a null portal gives false.
    /// </summary>
    public static bool LeadsTo(JObj portal, string id)
    {
        var t = portal == null ? null : portal.Arr("leadsTo");
        return t != null && t.Any(x => SelriliaJson.ValueText(x) == id);
    }

    /// <summary>
    /// The default is boxed as a double, and WithFields unboxes it with a (double) cast, so every
    /// Number field needs a double default; showIf decides when the field applies to the current
    /// item.
    /// </summary>
    static ScenarioField Num(string key, string label, double def, float step = 0.1f, string help = null,
        Func<JObj, bool> showIf = null)
    {
        return new ScenarioField { key = key, label = label, kind = SF.Number, def = def, step = step, help = help, showIf = showIf };
    }

    /// <summary>
    /// WithFields unboxes def with a (bool) cast; a stored value that is not a real bool is
    /// replaced by this default.
    /// </summary>
    static ScenarioField Flag(string key, string label, bool def = false, string help = null)
    {
        return new ScenarioField { key = key, label = label, kind = SF.Bool, def = def, help = help };
    }

    /// <summary>
    /// The string default goes through the default branch of WithFields, which casts it to string.
    /// </summary>
    static ScenarioField Text(string key, string label, string def = "", string help = null)
    {
        return new ScenarioField { key = key, label = label, kind = SF.Text, def = def, help = help };
    }

    /// <summary>
    /// Options are value and label pairs; def should be one of the values, because WithFields
    /// stores it as is when the key is absent.
    /// </summary>
    static ScenarioField Select(string key, string label, string def, string[][] options, Func<JObj, bool> showIf = null)
    {
        return new ScenarioField { key = key, label = label, kind = SF.Select, def = def, options = options, showIf = showIf };
    }

    /// <summary>
    /// File fields start empty; Validate checks only the field keyed "file", so "Not chosen" is
    /// reported for "file" and never for "previewFile".
    /// </summary>
    static ScenarioField FileOf(string key, string label, string fileKind, string help = null)
    {
        return new ScenarioField { key = key, label = label, kind = SF.File, def = "", fileKind = fileKind, help = help };
    }

    /// <param name="types">The element kinds that can fill in, as in their type tag
    /// (one reference can hold only one of them).</param>
    static ScenarioField El(string key, string label, params string[] types)
    {
        // The default empty reference matches no element in Validate's id table, so a new part
        // reports that it has no target until one is chosen.
        return new ScenarioField { key = key, label = label, kind = SF.Element, def = "", types = types };
    }

    /// <summary>
    /// Variable names are kept as text through the default branch of WithFields.
    /// </summary>
    static ScenarioField Var(string key = "name")
    {
        return new ScenarioField { key = key, label = "Variable", kind = SF.Variable, def = "" };
    }

    static ScenarioField Val()
    {
        // Value fields keep whatever JSON type they hold (number, bool or text), which is why
        // Compare converts both sides before comparing.
        return new ScenarioField { key = "value", label = "Value", kind = SF.Value, def = 1d };
    }

    /// <summary>
    /// Key "state" with default true; the condition texts also read Bool("state", true), so a
    /// missing state reads as open, visible or playing.
    /// </summary>
    static ScenarioField State(string label) { return Flag("state", label, true); }

    /// <summary>
    /// Converts 0–255 channels to Unity's 0–1 range, e.g. Rgb(255, 179, 71) gives about (1, 0.702,
    /// 0.278).
    /// </summary>
    static Color Rgb(int r, int g, int b) { return new Color(r / 255f, g / 255f, b / 255f); }

    static string WhoText(JObj p, string any, string all) { return p.Str("who", "") == "all" ? all : any; }

    static string OpText(string op) { var o = Ops.FirstOrDefault(x => x[0] == op); return o != null ? o[1] : op; }

    /// <summary>
    /// Rounds to two decimals before formatting, e.g. 1.234 becomes 1.23 and 0.5 stays 0.5.
    /// </summary>
    static string N(double v) { return SelriliaJson.NumberText(Math.Round(v, 2)); }

    /// <summary>
    /// Shared by show, hide and stop-sound actions under the key "fade", with a different default
    /// per action.
    /// </summary>
    static ScenarioField Fade(double def = 1.5) { return Num("fade", "Fade (s)", def); }

    /// <summary>
    /// Empty names show as "?" in rule texts instead of vanishing.
    /// </summary>
    static string Named(string s) { return string.IsNullOrEmpty(s) ? "?" : s; }

    /// <summary>
    /// Returns the first kind whose id matches, or null; the same id may appear in several
    /// registries (such as "variable" and "time"), so the registry passed decides which kind is
    /// meant.
    /// </summary>
    public static ScenarioType Find(ScenarioType[] registry, string id)
    {
        return registry.FirstOrDefault(t => t.id == id);
    }

    // -------------------------------------------------------------- normalize

    static JObj Vec3(object v, double dx = 0, double dy = 0, double dz = 0)
    {
        // Anything that is not an object is read as an empty one, so every axis takes its default;
        // keys other than x, y and z are dropped.
        var o = v as JObj ?? new JObj();
        return new JObj { ["x"] = o.Num("x", dx), ["y"] = o.Num("y", dy), ["z"] = o.Num("z", dz) };
    }

    /// <summary>Adds the registry's defaults to an item and carries over its declared fields.</summary>
    static JObj WithFields(JObj src, ScenarioType def, JObj head)
    {
        // An unknown type (def null) gets no defaults: the item keeps only what head already holds
        // plus its own keys carried over below.
        foreach (var f in def != null ? def.fields : new ScenarioField[0])
        {
            // The key may be absent; each branch below decides between this value and the field
            // default.
            var v = src[f.key];
            switch (f.kind)
            {
                // Passes the field default as the fallback for values that do not convert to a
                // number.
                case SF.Number: head[f.key] = SelriliaJson.ToNumber(v, (double)f.def); break;
                // Only a real bool is kept; text such as "true" is replaced by the default.
                case SF.Bool:   head[f.key] = v is bool bb ? bb : (bool)f.def; break;
                // Vec3 fields always come out as a fresh x/y/z object with zero defaults.
                case SF.Vec3:   head[f.key] = Vec3(v); break;
                // Each entry becomes its text form, e.g. a list [3, "a"] holds text entries for
                // both; a value that is not a list becomes an empty list.
                case SF.Elements: head[f.key] = (v is List<object> l ? l.Select(x => (object)SelriliaJson.ValueText(x)).ToList() : new List<object>()); break;
                // A present key is kept even when its value is null; only a missing key takes the
                // default.
                case SF.Value:  head[f.key] = src.Has(f.key) ? v : f.def; break;
                // Text, select, file, element and variable fields: a missing or null value takes
                // the string default, anything else is stored as its text.
                default:        head[f.key] = src.Has(f.key) && v != null ? SelriliaJson.ValueText(v) : (string)f.def; break;
            }
        }
        // The rest of the item is carried over as written.
        foreach (var key in src.Keys)
            if (!head.Has(key)) head[key] = SelriliaJson.Clone(src[key]);
        // Keys appear in a fixed order: head first, then the registry fields, then the remaining
        // keys.
        return head;
    }

    /// <summary>An element: its state and shape.</summary>
    public static JObj NormalizeElement(JObj e)
    {
        // A missing transform yields position 0,0,0, zero angles and scale 1.
        var t0 = e.Obj("transform") ?? new JObj();
        var transform = new JObj
        {
            ["position"] = Vec3(t0["position"]),
            ["yaw"] = t0.Num("yaw", 0), ["pitch"] = t0.Num("pitch", 0), ["roll"] = t0.Num("roll", 0),
            ["scale"] = t0.Num("scale", 1),
        };
        // The name falls back to the id only when "name" is absent; an empty name stays empty.
        var head = new JObj
        {
            ["id"] = e.Str("id", ""), ["type"] = e.Str("type", ""),
            ["name"] = e.Has("name") ? e.Str("name", "") : e.Str("id", ""),
        };
        // An element's group is its parent (optional: at the root without it).
        if (e.Str("parent", "").Length > 0) head["parent"] = e.Str("parent", "");
        head["transform"] = transform;
        // Editor display markers, kept only when set.
        if (e.Bool("editorHidden", false)) head["editorHidden"] = true;
        if (e.Bool("editorCollapsed", false)) head["editorCollapsed"] = true;
        // Without this removal, a "parent" of "" or an "editorHidden" of false that head left out
        // would be copied back by the carry-over loop in WithFields.
        var src = (JObj)SelriliaJson.Clone(e);
        foreach (var key in new[] { "parent", "editorHidden", "editorCollapsed" })
            if (!head.Has(key)) src.Remove(key);
        // The element's type picks the registry entry whose fields are filled in.
        return WithFields(src, Find(ElementTypes, e.Str("type", "")), head);
    }

    /// <summary>A rule's trigger, condition or action: a kind in a registry and its fields.
    /// Actions also get their delay (never negative).</summary>
    static JObj Part(JObj src, ScenarioType[] registry, bool action)
    {
        // Parts of an unknown type keep their type and their own keys, with no defaults added.
        var head = new JObj { ["type"] = src.Str("type", "") };
        // Negative delays are clamped to zero, e.g. -2 becomes 0; triggers and conditions get no
        // delay key.
        if (action) head["delay"] = Math.Max(0d, src.Num("delay", 0d));
        return WithFields(src, Find(registry, src.Str("type", "")), head);
    }

    public static JObj NormalizeRule(JObj r)
    {
        // Rules are enabled and run once unless the item says otherwise.
        var head = new JObj
        {
            ["id"] = r.Str("id", ""), ["name"] = r.Str("name", ""),
            ["enabled"] = r.Bool("enabled", true), ["once"] = r.Bool("once", true),
        };
        var trig = r.Obj("trigger");
        // A rule without a trigger object fires at the start.
        if (trig == null) { trig = new JObj(); trig["type"] = "start"; }
        head["trigger"] = Part(trig, Triggers, false);
        var conds = r.Obj("conditions") ?? new JObj();
        // Any "match" other than "any", including a missing one, becomes "all".
        var condNorm = new JObj
        {
            ["match"] = conds.Str("match", "") == "any" ? "any" : "all",
            ["items"] = conds.Objects("items").Select(c => (object)Part(c, Conditions, false)).ToList(),
        };
        head["conditions"] = condNorm;
        // Actions go through Part with action set, so each one gets a non-negative "delay".
        head["actions"] = r.Objects("actions").Select(a => (object)Part(a, Actions, true)).ToList();
        // Keys not produced above are copied unchanged, so data this code does not know survives a
        // round trip.
        foreach (var key in r.Keys) if (!head.Has(key)) head[key] = SelriliaJson.Clone(r[key]);
        return head;
    }

    /// <summary>A whole scenario, cleaned up: what the viewer runs and the editors produce.</summary>
    public static JObj Normalize(JObj s)
    {
        // A null scenario normalizes to an empty one named "New scenario".
        s = s ?? new JObj();
        var head = new JObj
        {
            ["format"] = Format,
            ["version"] = 1d,
            ["name"] = s.Has("name") ? s.Str("name", "") : "New scenario",
            ["description"] = s.Str("description", ""),
        };
        // At least one player; the floor height in meters.
        var st = s.Obj("settings") ?? new JObj();
        // Settings are cloned so unknown settings keys survive; players is rounded and raised to
        // at least one, e.g. 3.6 gives 4 and 0.3 gives 1.
        var stNorm = (JObj)SelriliaJson.Clone(st);
        stNorm["players"] = Math.Max(1d, Math.Round(st.Num("players", 2)));
        stNorm["floorY"] = st.Num("floorY", 0);
        head["settings"] = stNorm;
        // Variables without a name are dropped; a missing or null value becomes 0.
        head["variables"] = s.Objects("variables").Where(v => v.Str("name", "").Length > 0)
            .Select(v => (object)new JObj { ["name"] = v.Str("name", ""), ["value"] = v.Has("value") && v["value"] != null ? v["value"] : (object)0d }).ToList();
        // Elements lacking an id or a type are dropped before normalizing.
        head["elements"] = s.Objects("elements").Where(e => e.Str("id", "").Length > 0 && e.Str("type", "").Length > 0)
            .Select(e => (object)NormalizeElement(e)).ToList();
        // Rules lacking an id are dropped.
        head["rules"] = s.Objects("rules").Where(r => r.Str("id", "").Length > 0).Select(r => (object)NormalizeRule(r)).ToList();
        // Any other keys are kept untouched.
        foreach (var key in s.Keys)
            if (!head.Has(key)) head[key] = SelriliaJson.Clone(s[key]);
        return head;
    }

    /// <summary>
    /// Writing always passes through Normalize, so a saved file has the same shape Parse returns,
    /// plus a final newline.
    /// </summary>
    public static string Serialize(JObj s) { return SelriliaJson.Write(Normalize(s)) + "\n"; }

    public static JObj Parse(string text)
    {
        // Text that does not parse to an object, or carries another format tag, is refused before
        // any version check.
        var o = SelriliaJson.Parse(text) as JObj;
        if (o == null || o.Str("format", "") != Format) throw new FormatException("This file is not a Splatara scenario.");
        // A missing version reads as 0 and is rejected as invalid.
        var v = o.Num("version", 0);
        if (v < 1) throw new FormatException("Invalid scenario version.");
        if (v > Version) throw new FormatException("Scenario version " + v + ", newer than this build (version " + Version + ").");
        // Normalizing here gives callers the same shape whether they load a file or create one
        // with Empty.
        return Normalize(o);
    }

    public static JObj Empty() { return Normalize(new JObj { ["name"] = "New scenario" }); }

    // -------------------------------------------------------------- edition

    /// <summary>A stable, URL-safe identifier not already in use; never empty.</summary>
    public static string UniqueId(string wanted, IEnumerable<string> taken)
    {
        // Example: "Éclat Rouge!" decomposes É into E plus an accent mark, which is skipped; the
        // space and "!" become dashes, and trimming gives "eclat-rouge".
        var clean = new StringBuilder();
        foreach (var ch in (wanted ?? "").Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (char.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            // Characters outside a–z and 0–9 that do not decompose become a single dash, and no
            // dash is added before the first kept character.
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) clean.Append(ch);
            else if (clean.Length > 0 && clean[clean.Length - 1] != '-') clean.Append('-');
        }
        var id = clean.ToString().Trim('-');
        // An input with no usable character, such as "!!!", becomes "x".
        if (id.Length == 0) id = "x";
        var used = new HashSet<string>(taken);
        if (!used.Contains(id)) return id;
        // Tries "-2", "-3" and so on until one is free, e.g. with "rule-1" and "rule-1-2" taken it
        // returns "rule-1-3"; the loop ends because the taken set is finite.
        for (var n = 2; ; n++) if (!used.Contains(id + "-" + n)) return id + "-" + n;
    }

    public static JObj NewElement(JObj scenario, string type, string name = null, string file = null)
    {
        var def = Find(ElementTypes, type);
        // The number counts existing elements of the same type plus one, e.g. with two portals a
        // new one is named "Portal 3" with id "portal-3", or a suffixed id if that is taken.
        var n = scenario.Objects("elements").Count(x => x.Str("type", "") == type) + 1;
        var e = new JObj();
        // When a name is given, the id is derived from that name instead of the type.
        e["id"] = UniqueId(name ?? type + "-" + n, scenario.Objects("elements").Select(x => x.Str("id", "")));
        e["type"] = type;
        e["name"] = name ?? ((def != null ? def.label : type) + " " + n);
        if (file != null) e["file"] = file;
        // Normalizing adds the type's field defaults, so the new element is complete before it is
        // inserted.
        return NormalizeElement(e);
    }

    public static JObj NewRule(JObj scenario)
    {
        // Counting rules plus one gives "rule-3" when two exist; UniqueId adds a suffix if an
        // earlier deletion left that id in use.
        var n = scenario.Objects("rules").Count() + 1;
        return NormalizeRule(new JObj { ["id"] = UniqueId("rule-" + n, scenario.Objects("rules").Select(x => x.Str("id", ""))) });
    }

    public static JObj NewPart(ScenarioType[] registry, string type)
    {
        // The registry is compared by reference with Actions, so only action parts get a delay.
        return Part(new JObj { ["type"] = type }, registry, registry == Actions);
    }

    public static JObj FindElement(JObj scenario, string id)
    {
        // With duplicate ids, the first element wins; Validate reports the duplicates.
        return scenario.Objects("elements").FirstOrDefault(e => e.Str("id", "") == id);
    }

    /// <summary>An element's position: its group's frame when it has one (field "parent"),
    /// otherwise the scene's (yaw/pitch/roll degrees, Unity's own order).</summary>
    public static (Vector3, Quaternion, float) LocalPose(JObj e)
    {
        var t = e.Obj("transform") ?? new JObj();
        var p = t.Obj("position") ?? new JObj();
        // Unity's Euler applies roll about z, then pitch about x, then yaw about y; scale is kept
        // above zero, so 0 or -1 becomes 0.0001.
        return (new Vector3(p.F("x", 0), p.F("y", 0), p.F("z", 0)),
            Quaternion.Euler(t.F("pitch", 0), t.F("yaw", 0), t.F("roll", 0)), Mathf.Max(0.0001f, t.F("scale", 1)));
    }

    /// <summary>The group (the parent element), or null for the scene root and any id unknown here.</summary>
    public static JObj Parent(JObj scenario, JObj e)
    {
        var pid = e.Str("parent", "");
        // An element naming itself as parent is treated as being at the root.
        return pid.Length > 0 && pid != e.Str("id", "") ? FindElement(scenario, pid) : null;
    }

    /// <summary>Its position in the scene (its groups' transforms applied in order).</summary>
    public static (Vector3 position, Quaternion rotation, float scale) WorldPose(JObj scenario, JObj e,
        Func<JObj, (Vector3, Quaternion, float)> local = null)
    {
        // A caller-supplied local function replaces LocalPose for the element and for every group
        // above it.
        var pose = local != null ? local(e) : LocalPose(e);
        var at = e;
        // At most 32 levels are applied, so a cycle of parents stops instead of looping.
        for (var i = 0; i < 32; i++)
        {
            var p = Parent(scenario, at);
            if (p == null) break;
            var l = local != null ? local(p) : LocalPose(p);
            // The child pose is scaled, rotated and offset by the group. Example: group at
            // (1,0,0), yaw 90, scale 2, child at (0,0,1): scaled (0,0,2), rotated (2,0,0), plus
            // offset gives (3,0,0), with scale twice the child's.
            pose = (l.Item1 + l.Item2 * (pose.Item1 * l.Item3),
                l.Item2 * pose.Item2, l.Item3 * pose.Item3);
            at = p;
        }
        return pose;
    }

    /// <summary>The element and its groups, innermost first (at most 32 levels, so a cycle ends).</summary>
    public static IEnumerable<JObj> SelfAndGroups(JObj scenario, JObj e)
    {
        var at = e;
        for (var depth = 0; depth < 32 && at != null; depth++)
        {
            // The element itself comes first, then each group outward until the root or the
            // 32-level cap.
            yield return at;
            at = Parent(scenario, at);
        }
    }

    /// <summary>Whether it is hidden in the editor's element list (its own marker or a group's above it).</summary>
    public static bool HiddenInEditor(JObj scenario, JObj e)
    {
        // A hidden group hides everything under it in the list, even when its children have no
        // marker.
        return SelfAndGroups(scenario, e).Any(x => x.Bool("editorHidden", false));
    }

    /// <summary>Whether an element is that same group or inside it at any depth (move-in picker).</summary>
    public static bool IsInside(JObj scenario, JObj candidate, JObj group)
    {
        // The candidate itself is yielded first, so a group counts as inside itself.
        return SelfAndGroups(scenario, candidate).Any(x => x == group);
    }

    // -------------------------------------------------------------- reports

    /// <summary>One trigger, condition or action as text, using its registry's descriptor.</summary>
    public static string PartText(JObj scenario, ScenarioType[] registry, JObj p)
    {
        var def = Find(registry, p.Str("type", ""));
        // Unknown kinds still produce a line instead of throwing.
        if (def == null) return p.Str("type", "") + " (unknown type)";
        // The lookup gives a quoted element name; an id with no element shows as deleted, and an
        // empty id shows "(to choose)".
        return def.text(p, id =>
        {
            var e = FindElement(scenario, id);
            return e != null ? "\"" + e.Str("name", "") + "\"" : (id.Length > 0 ? "\"" + id + "\" (deleted)" : "(to choose)");
        });
    }

    public static string RuleText(JObj scenario, JObj rule)
    {
        var cond = rule.Obj("conditions");
        // Conditions are joined with "or" or "and" according to match; with no conditions the "
        // if" part is omitted.
        var ifs = string.Join(cond.Str("match", "") == "any" ? " or " : " and ",
            cond.Objects("items").Select(c => PartText(scenario, Conditions, c)));
        var acts = rule.Objects("actions").Select(a =>
            PartText(scenario, Actions, a) + (a.Num("delay", 0d) > 0d ? " (+" + N(a.Num("delay", 0d)) + " s)" : "")).ToList();
        // Example result: When the scenario starts → show "Forest", play "Wind".
        return "When " + PartText(scenario, Triggers, rule.Obj("trigger"))
            + (ifs.Length > 0 ? " if " + ifs : "") + " → "
            + (acts.Count > 0 ? string.Join(", ", acts) : "no action");
    }

    /// <summary>Problems to show alongside: dangling references, unknown registry types, empty rules.</summary>
    public static List<string> Validate(JObj scenario, Func<string, bool> fileExists)
    {
        var issues = new List<string>();
        // Element ids must be unique: a repeated id is reported, and references reach its first
        // element, as FindElement does.
        var byId = new Dictionary<string, JObj>();
        // TryAdd keeps the first element for each id, so later duplicates are reported here and
        // references resolve to the first one.
        foreach (var e in scenario.Objects("elements"))
            if (!byId.TryAdd(e.Str("id", ""), e)) issues.Add("\"" + e.Str("name", "") + "\": its id \"" + e.Str("id", "") + "\" is already used");
        Action<JObj, ScenarioType[], JObj, string> check = (rule, registry, p, what) =>
        {
            // Messages name the rule by its name, or by its id when the name is empty.
            var rname = rule.Str("name", "").Length > 0 ? rule.Str("name", "") : rule.Str("id", "");
            var def = Find(registry, p.Str("type", ""));
            // An unknown kind has no field list to check, so the lambda stops after reporting it.
            if (def == null) { issues.Add("Rule \"" + rname + "\": " + what + " \"" + p.Str("type", "") + "\" unknown to this build"); return; }
            // Only single-element references are checked; Elements lists such as "leadsTo" and
            // "reveals" are not.
            foreach (var f in def.fields.Where(u => u.kind == SF.Element))
            {
                JObj target;
                // A missing or dangling reference is reported as "has no" followed by the field
                // label.
                if (!byId.TryGetValue(p.Str(f.key, ""), out target))
                    issues.Add("Rule \"" + rname + "\": " + what + " \"" + def.label + "\" has no " + f.label.ToLowerInvariant());
                else if (!f.types.Contains(target.Str("type", "")))
                    issues.Add("Rule \"" + rname + "\": \"" + target.Str("name", "") + "\" is the wrong kind for \"" + def.label + "\"");
            }
        };
        foreach (var e in scenario.Objects("elements"))
        {
            var def = Find(ElementTypes, e.Str("type", ""));
            var who = "\"" + e.Str("name", "") + "\"";
            // The parent must resolve to an element of type "group"; a self-parent, an unknown id
            // or a non-group all report it missing.
            if (e.Str("parent", "").Length > 0)
            { var g = Parent(scenario, e); if (g == null || g.Str("type", "") != "group") issues.Add(who + ": its group \"" + e.Str("parent", "") + "\" is missing"); }
            // Unknown element types skip the file checks below.
            if (def == null) { issues.Add(who + ": type \"" + e.Str("type", "") + "\" unknown to this build (kept as is)"); continue; }
            foreach (var f in def.fields)
            {
                // Only the field keyed "file" is checked.
                if (f.kind != SF.File || f.key != "file") continue;
                if (e.Str("file", "").Length == 0) issues.Add(who + ": no file chosen");
                else if (fileExists != null && !fileExists(e.Str("file", ""))) issues.Add(who + ": \"" + e.Str("file", "") + "\" is not in the library");
            }
        }
        foreach (var r in scenario.Objects("rules"))
        {
            check(r, Triggers, r.Obj("trigger"), "trigger");
            // The rule is read in normalized form, with a "conditions" object present.
            foreach (var c in r.Obj("conditions").Objects("items")) check(r, Conditions, c, "condition");
            foreach (var a in r.Objects("actions")) check(r, Actions, a, "action");
            // A rule with no actions is reported even when its trigger and conditions are valid.
            if (!r.Objects("actions").Any()) issues.Add("Rule \"" + (r.Str("name", "").Length > 0 ? r.Str("name", "") : r.Str("id", "")) + "\": no action");
        }
        return issues;
    }

    /// <summary>Numbers when both are (booleans count as 1 and 0), text otherwise.</summary>
    public static bool Compare(object a, string op, object b)
    {
        // Booleans become 1 or 0; other values use NaN as the fallback, which marks them as not
        // numeric.
        double x = a is bool ba ? (ba ? 1 : 0) : SelriliaJson.ToNumber(a, double.NaN);
        double y = b is bool bb ? (bb ? 1 : 0) : SelriliaJson.ToNumber(b, double.NaN);
        // When both sides are numeric, they are compared as numbers, e.g. Compare(true, "==", 1d)
        // is true.
        if (!double.IsNaN(x) && !double.IsNaN(y))
        {
            switch (op)
            {
                case "==": return x == y; case "!=": return x != y; case ">": return x > y;
                case ">=": return x >= y; case "<": return x < y; case "<=": return x <= y;
                // An unknown operator never holds.
                default: return false;
            }
        }
        // Otherwise the text forms are compared ordinally, so uppercase sorts before lowercase:
        // "Zebra" < "apple" holds.
        var c = string.CompareOrdinal(SelriliaJson.ValueText(a), SelriliaJson.ValueText(b));
        switch (op)
        {
            case "==": return c == 0; case "!=": return c != 0; case ">": return c > 0;
            case ">=": return c >= 0; case "<": return c < 0; case "<=": return c <= 0;
            default: return false;
        }
    }
}
