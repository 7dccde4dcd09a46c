using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Gsplat;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public partial class SelriliaScenarioEditor : MonoBehaviour {
    void SimulationPanel() {
        var keys = player.PlayerKeys();
        // With no players at all, All is true and the panel speaks of simulated players.
        var allSimulated = keys.All(SelriliaScenarioPlayer.IsSimulated);
        InspectorHead("Simulation",
            player.Ended ? "Scenario ended."
            : allSimulated ? "No headset: drag the players on the floor to walk through a portal or into a zone, or use the buttons."
            : "Headsets connected: they play for real. The buttons below simulate what they have not done.");

        var buttons = player.OperatorButtons();
        if (buttons.Count > 0) {
            Text(inspector, "OPERATOR", "k-section");
            var row = Div(inspector, "ed-wrap");
            foreach (var (rule, label) in buttons)
                Btn(row, label, "k-button k-button--small k-button--primary",
                    () => player.PressOperator(rule));
        }

        // Portals: what has crossed, and by hand for the rest.
        var portals = Elements.Where(e => e.Str("type") == "portal").ToList();
        if (portals.Count > 0) Text(inspector, "PORTALS", "k-section");
        foreach (var p in portals) {
            var id = p.Str("id");
            var st = player.State(id);
            if (st == null) continue;   // not in this snapshot yet: it has no state
            var card = Div(inspector, "k-card");
            var head = Div(card, "ed-wrap");
            Text(head, p.Str("name"), "ed-card-name");
            Text(head, st.open ? "open" : "closed", "k-pill" + (st.open ? " ed-pill--on" : ""));
            // Only crossings by players still present are counted: two crossed, one of them gone,
            // of three gives "1/3 through".
            Text(head, $"{st.crossed.Count(keys.Contains)}/{keys.Count} through", "k-pill");
            var row = Div(card, "ed-wrap");
            foreach (var key in keys) {
                var k = key;
                Btn(row, $"{SelriliaScenarioPlayer.PlayerName(k)} walks through", "k-button k-button--small",
                    () => player.ForceCross(id, k)).SetEnabled(st.open && !st.crossed.Contains(k));
            }
        }

        // Zones: who is inside.
        var zones = Elements.Where(e => e.Str("type") == "zone").ToList();
        if (zones.Count > 0) Text(inspector, "ZONES", "k-section");
        foreach (var z in zones) {
            var id = z.Str("id");
            var st = player.State(id);
            if (st == null) continue;   // not in this snapshot yet: it has no state
            var card = Div(inspector, "k-card");
            var head = Div(card, "ed-wrap");
            Text(head, z.Str("name"), "ed-card-name");
            Text(head, $"{st.inside.Count} inside", "k-pill" + (st.inside.Count > 0 ? " ed-pill--on" : ""));
            var row = Div(card, "ed-wrap");
            foreach (var key in keys) {
                var k = key;
                var inside = st.inside.Contains(k);
                Btn(row, $"{SelriliaScenarioPlayer.PlayerName(k)} {(inside ? "leaves" : "enters")}", "k-button k-button--small",
                    () => player.ForceZone(id, k, !inside));
            }
        }

        Text(inspector, "STATE", "k-section");
        var states = Div(inspector, "ed-wrap");
        foreach (var e in Elements) {
            var st = player.State(e.Str("id"));
            if (st == null) continue;   // not in this snapshot yet: it has no state
            var t = e.Str("type");
            // Only splats, models and sounds have a state pill; other types are left out.
            if (t == "splat" || t == "model")
                Text(states, e.Str("name"), "k-pill ed-pill" + (st.visible ? " ed-pill--on" : ""));
            else if (t == "sound")
                Text(states, "♪ " + e.Str("name"), "k-pill ed-pill" + (st.playing ? " ed-pill--on" : ""));
        }
        if (player.Variables.Count > 0) {
            Text(inspector, "VARIABLES", "k-section");
            foreach (var kv in player.Variables)
                Text(inspector, kv.Key + " = " + SelriliaJson.ValueText(kv.Value), "k-text");
        }
        Text(inspector, "Not shown here: a headset sees the scene only through the portal's ring until it walks through; spatial sounds come from their place in the headsets.", "k-hint");
    }

    /// <summary>
    /// Percent of the lane width, clamped, so later times sit on the right edge. With timeMax 30,
    /// 15 s gives 50%.
    /// </summary>
    float TimeX(double t) => Mathf.Clamp((float)(t / timeMax) * 100f, 0f, 100f);

    void BuildBottom() {
        bottomHead.Clear();
        bottomBody.Clear();
        // These are dropped so nothing keeps updating labels from a previous build.
        clockLabel = null;
        playhead = null;
        Text(bottomHead, "Timeline and rules", "ed-head__title");
        if (player.Playing) {
            clockLabel = Text(bottomHead, Seconds(player.Clock), "ed-clock");
            var speed = Div(bottomHead, "ed-speed");
            foreach (float sp in new[] { 0.5f, 1f, 2f, 5f }) {
                var s = sp;
                Btn(speed, "×" + s.ToString(CultureInfo.InvariantCulture), "k-tab",
                    () => { player.Speed = s; dirtyBottom = true; }).EnableInClassList("k-tab--selected", Mathf.Approximately(player.Speed, s));
            }
            Btn(bottomHead, player.Paused ? "Resume" : "Pause", "k-button k-button--small", () => { player.Paused = !player.Paused; dirtyBottom = true; }).tooltip = "Space";
            Btn(bottomHead, "Restart", "k-button k-button--small", StartPlaying);
            Btn(bottomHead, "Back to editing", "k-button k-button--small k-button--primary", StopPlaying);
        } else {
            Btn(bottomHead, "+ Rule", "k-button k-button--small", () => AddRule());
            Btn(bottomHead, "▶  Play", "k-button k-button--small k-button--primary", StartPlaying)
                .tooltip = "Play the scenario with simulated players (or the connected headsets)";
        }

        var timeline = Div(bottomBody, "ed-column");
        BuildTimeline(timeline);

        var rules = Add(timeline, new ScrollView(), "k-pages");
        if (!Rules.Any()) Text(rules, "No rule yet. A rule reads \"When … (if …) → actions\": when every player has walked through the portal → show the castle, play the music.", "k-hint");
        foreach (var r in Rules) {
            var id = r.Str("id");
            // Outside play a rule counts as never fired, whatever Fired still holds.
            var fired = player.Playing && player.Fired.TryGetValue(id, out var n) ? n : 0;
            var row = Div(rules, "ed-row" + (id == selectedRule ? " ed-row--selected" : "") + (fired > 0 ? " ed-rule--fired" : "") + (r.Bool("enabled", true) ? "" : " ed-rule--off"));
            row.RegisterCallback<ClickEvent>(_ => Select(null, id));
            Text(row, (r.Str("name").Length > 0 ? r.Str("name") + "  ·  " : "") + SelriliaScenarioSchema.RuleText(scenario, r), "ed-row__text");
            // A rule that has fired shows its count instead of a delete button.
            if (fired > 0) Text(row, fired > 1 ? $"fired ×{fired}" : "fired", "ed-row__info");
            else if (!Locked) Btn(row, "✕", "ed-x", () => DeleteRule(r));
        }

        var log = Add(Div(bottomBody, "ed-column ed-column--side"), new ScrollView(), "k-pages");
        if (!player.Playing) {
            // File names match regardless of case.
            var files = new HashSet<string>(LibraryFiles().Select(f => f.name), StringComparer.OrdinalIgnoreCase);
            // With no library files listed, null is passed instead of a lookup that would answer
            // false for every file.
            var issues = SelriliaScenarioSchema.Validate(scenario, files.Count > 0 ? (Func<string, bool>)(f => files.Contains(f)) : null);
            Text(log, issues.Count == 0 ? "CHECKS: nothing to report" : $"CHECKS ({issues.Count})", "k-section");
            foreach (var i in issues) Text(log, i, "ed-log ed-issue");
            Text(log, Dirty ? "Unsaved changes." : fileName != null ? $"Saved as \"{fileName}\"." : "", "k-hint");
        } else {
            // The simulation has its own panel with the per-player state; the
            // log lands at the bottom continuously.
            Text(log, "LOG", "k-section");
            // Only the last 80 entries are drawn. The Max keeps the skip at zero for shorter logs.
            foreach (var l in player.Log.Skip(Math.Max(0, player.Log.Count - 80)))
                Text(log, l.kind == "action" ? l.text : Seconds(l.time) + "   " + l.text, "ed-log ed-log--" + l.kind);
            // Scrolling waits for the scheduler so the new rows exist in layout first. The LOG
            // heading is always there, so a last child exists even with no entries.
            log.schedule.Execute(() => log.ScrollTo(log[log.childCount - 1]));
        }
    }

    void BuildTimeline(VisualElement parent) {
        // The lane spans whatever the scenario needs, and never less than half a minute.
        var end = Rules.Where(r => r.Obj("trigger").Str("type") is "time" or "start")
            .Select(r => r.Obj("trigger").Num("at") + r.Objects("actions").Select(a => a.Num("delay")).DefaultIfEmpty(0).Max())
            .DefaultIfEmpty(0).Max();
        // While playing, the clock can run past the last timed rule, so the lane grows to keep the
        // playhead on it.
        if (player.Playing) end = Math.Max(end, player.Clock);
        // The lane length is the latest end plus five seconds, rounded up to ten, and never under
        // thirty. An end of 42 s gives 47, so 50 s; an end of 0 gives 10, so 30 s.
        timeMax = Mathf.Max(30f, Mathf.Ceil((float)(end + 5) / 10f) * 10f);
        // Ticks every 5 s up to a minute, 15 s up to three minutes, then every minute. A 50 s lane
        // gets eleven ticks, 0 to 50.
        var step = timeMax <= 60 ? 5f : timeMax <= 180 ? 15f : 60f;
        var lane = Div(parent, "ed-timeline");
        // The small margin keeps the last tick at timeMax even when the float sum lands just above
        // it.
        for (var t = 0f; t <= timeMax + 0.01f; t += step)
            Text(lane, t.ToString("0") + " s", "ed-tick").style.left = Length.Percent(TimeX(t));
        foreach (var r in Rules) {
            var id = r.Str("id");
            var trigger = r.Obj("trigger");
            var type = trigger.Str("type");
            // Only time and start triggers have a fixed place. Other rules appear only once fired,
            // at their firing time, and are skipped before that.
            double? at = type == "time" ? trigger.Num("at") : type == "start" ? 0 : null;
            var fired = player.Playing && player.Fired.ContainsKey(id);
            at ??= fired ? player.FiredAt(id) : null;
            if (at is not double t0) continue;
            var mark = r.Str("name").Length > 0 ? r.Str("name") : r.Objects("actions").FirstOrDefault() is JObj first ? SelriliaScenarioSchema.PartText(scenario, SelriliaScenarioSchema.Actions, first) : "no action";
            var label = Text(lane, mark, "ed-mark" + (fired ? " ed-mark--fired" : ""));
            label.style.left = Length.Percent(TimeX(t0));
            label.tooltip = SelriliaScenarioSchema.RuleText(scenario, r);
            // The row always selects on click, but a mark does nothing while locked.
            label.RegisterCallback<ClickEvent>(_ => { if (!Locked) Select(null, id); });
            // A delayed action is marked where it runs, too.
            foreach (var a in r.Objects("actions").Where(a => a.Num("delay") > 0)) {
                var dot = Text(lane, "▸", "ed-mark-dot");
                dot.style.left = Length.Percent(TimeX(t0 + a.Num("delay")));
                // Dots and the playhead let clicks through to the marks beneath.
                dot.pickingMode = PickingMode.Ignore;
            }
        }
        // The simulation's moving line.
        if (player.Playing) {
            playhead = Div(lane, "ed-playhead");
            playhead.pickingMode = PickingMode.Ignore;
            playhead.style.left = Length.Percent(TimeX(player.Clock));
        }
    }

    // ---------------------------------------------------------------- 3D view

    void EnableCamera(bool on) {
        if (on && cam == null) {
            var go = new GameObject("Scenario editor camera");
            cam = go.AddComponent<Camera>();
            cam.fieldOfView = 60;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 1000f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.004f, 0.006f, 0.020f, 1f);
            cam.cullingMask = ~0;
            // No post-processing and no shadows, but a depth texture.
            cam.depth = -50;
            var data = cam.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = false;
            data.requiresDepthTexture = true;
            data.renderShadows = false;
        }
        // Turning off a camera that was never made has nothing to undo.
        if (cam == null) return;
        if (on) EnsureTarget();
        cam.enabled = on;
        // The extra camera renders the splat set too.
        SelriliaCudaSplats.SetExtraCamera(cam, on);
        // The window shows this camera instead of the main one.
        ui.PreviewOverride = on ? camTarget : null;
        // A near-black GPU clear is invisible; the preview is what really sits
        // in the black, with its own sky.
        if (on && preview == null) preview = new SelriliaScenarioPreview(transform);
        else if (!on && preview != null) { preview.Dispose(); preview = null; }
        if (!on) ForgetSidedView();
    }

    // The player stops drawing behind a sided portal: off in the simulation,
    // and as soon as the editor's own preview stops masking.
    void ForgetSidedView() {
        if (player == null) return;
        player.EditorSidedPortal = null;
        player.EditorCameraSide = 0;
        player.EditorCamera = null;
    }

    void EnsureTarget() {
        // The floor of 64 px keeps a minimized window from asking for an empty texture.
        var w = Mathf.Max(64, Screen.width);
        var h = Mathf.Max(64, Screen.height);
        // The texture is rebuilt only when the screen size changes, and the old one is released
        // first.
        if (camTarget != null && camTarget.width == w && camTarget.height == h) return;
        if (camTarget != null) { camTarget.Release(); Destroy(camTarget); }
        camTarget = new RenderTexture(w, h, 24, RenderTextureFormat.Default) {
            name = "Scenario editor view",
            antiAliasing = 1,
        };
        camTarget.Create();
        cam.targetTexture = camTarget;
        // The UI only shows the texture while editing.
        ui.PreviewOverride = editing ? camTarget : null;
    }

    void OnDestroy() {
        ForgetSidedView();
        if (cam != null) SelriliaCudaSplats.SetExtraCamera(cam, false);
        if (ui != null) ui.PreviewOverride = null;
        preview?.Dispose();
        if (camTarget != null) camTarget.Release();
        if (cam != null) Destroy(cam.gameObject);
    }

    void UpdateCamera() {
        // The lookup repeats every frame until a manager exists. Without one, scene and world
        // coordinates are the same.
        if (manager == null) manager = FindAnyObjectByType<SelriliaSplatManager>();
        if (cam == null) return;
        EnsureTarget();
        // SceneToWorld is rigid: world = R·scene.
        sceneToWorld = manager != null ? manager.PlacementToWorld(Vector3.zero, Quaternion.identity, 1f) : Matrix4x4.identity;
        sceneRotation = sceneToWorld.rotation;
        // The first view is set once the scene transform is known.
        if (!viewReady) { viewReady = true; ResetView(); }
        var o = Quaternion.Euler(pitch, yaw, 0f);
        // The camera orbits: it sits distance back from the target along the view direction.
        var scene = target - o * Vector3.forward * distance;
        cam.transform.SetPositionAndRotation(World(scene), sceneRotation * o);
        // The aspect follows the render target, not the screen.
        cam.aspect = (float)camTarget.width / camTarget.height;
        if (preview == null) return;
        preview.HeadsetView = headsetView;
        preview.ViewerCrossed = ViewerCrossed;
        preview.Update(cam, camTarget, scenario, player, sceneToWorld, selectedElement, c.LibraryFolder, player.ModelLayer());
        // A portal's live view renders a sided "behind" half that is empty from
        // this side; the player must not draw what it overlaps.
        var sided = headsetView && preview.MaskPortalId != null
            ? Element(preview.MaskPortalId) : null;
        var masking = SelriliaScenarioSchema.LeadsSomewhere(sided);
        player.EditorCamera = cam;
        player.EditorSidedPortal = masking ? preview.MaskPortalId : null;
        // 0 means no masking, 1 means seen from the uncrossed side, 2 means from the crossed side.
        player.EditorCameraSide = masking ? (preview.MaskCrossed ? 2 : 1) : 0;
        // The render layers are only there for the preview itself: this camera
        // must draw nothing of them.
        var skip = (preview.RoomLayer >= 0 ? 1 << preview.RoomLayer : 0)
                 | (preview.OverlayLayer >= 0 ? 1 << preview.OverlayLayer : 0);
        cam.cullingMask = ~skip;
        ui.PreviewOverride = preview.Output != null ? preview.Output : camTarget;
    }

    void ResetView() {
        target = new Vector3(0, Floor + 1f, 0);
        yaw = -29f; pitch = 17f; distance = 5.4f;
    }

    // The editor plans in the scene GSplat coordinates, like the server does.
    Vector3 World(Vector3 scene) => sceneToWorld.MultiplyPoint3x4(scene);
    /// <summary>
    /// The inverse is recomputed on every call.
    /// </summary>
    Vector3 SceneOf(Vector3 world) => sceneToWorld.inverse.MultiplyPoint3x4(world);
    Vector3 WorldDir(Vector3 sceneDir) => (sceneRotation * sceneDir).normalized;

    void Focus(string id) {
        var e = Element(id);
        if (e == null) return;
        var p = ScenePosition(e);
        var size = 1.5f;
        switch (e.Str("type")) {
            case "model": {
                if (player.ModelBounds(id) is Bounds b) {
                    p = SceneOf(b.center);
                    // Model bounds are in world space. Their centre is brought back to the scene,
                    // and the size has a floor of 0.5.
                    size = Mathf.Max(0.5f, b.extents.magnitude);
                }
                break;
            }
            case "portal": size = e.F("radius", 1f) * 1.4f; break;
            // A box uses 0.7 of its larger side, a circle its radius, both scaled, plus half a
            // metre. A 4 × 2 box at scale 1 gives 3.3, so a distance of about 8.6.
            case "zone": size = (e.Str("shape") == "box" ? Mathf.Max(e.F("sizeX", 2f), e.F("sizeZ", 2f)) * 0.7f : e.F("radius", 1f)) * e.Obj("transform").F("scale", 1f) + 0.5f; break;
            case "splat": size = 4f; break;
        }
        target = p;
        // A splat's size of 4 gives a distance of 10.4. Everything is kept between 1.5 and 60.
        distance = Mathf.Clamp(size * 2.6f, 1.5f, 60f);
    }

    // View → that element's camera position: the camera goes to where the view
    // was taken from, looking the way the scene looks from there.
    void GoToViewpoint(JObj e, SelriliaSplatLibrary.Placement view) {
        var t = e.Obj("transform");
        var sceneMatrix = Matrix4x4.TRS(ScenePosition(e),
            Quaternion.Euler(t.F("pitch"), SceneYaw(e), t.F("roll")),
            Vector3.one * Mathf.Max(0.0001f, t.F("scale", 1f)));
        var pos = sceneMatrix.MultiplyPoint3x4(view.viewPosition);
        var fwd = sceneMatrix.MultiplyVector(view.viewDirection).normalized;
        distance = 1.5f;
        // The target sits one orbit distance ahead, so the camera itself ends up exactly at the
        // view position.
        target = pos + fwd * distance;
        // These invert the orbit in UpdateCamera, so the camera lands on pos looking along fwd.
        // Pitch is negated because a positive Unity pitch looks down.
        yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
        // The clamp keeps Asin defined when rounding pushes fwd.y just past ±1.
        pitch = -Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
    }

    // Where an element is, in scene coordinates — where the simulation left it
    // when there is one.
    (Vector3, Quaternion, float) PoseOf(JObj e) =>
        !player.Playing ? SelriliaScenarioSchema.WorldPose(scenario, e)
        : player.Pose(e);

    Vector3 ScenePosition(JObj e) => PoseOf(e).Item1;
    float SceneYaw(JObj e) {
        var f = PoseOf(e).Item2 * Vector3.forward;
        // Looking straight up or down, the horizontal direction has no length and Atan2 means
        // nothing, so the Euler yaw is used instead.
        return new Vector2(f.x, f.z).sqrMagnitude > 1e-6f ? Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg : PoseOf(e).Item2.eulerAngles.y;
    }

    // What an element is relative to: its parent in the scene, or the scene.
    (Vector3, Quaternion, float) ParentPose(JObj e) {
        var parent = SelriliaScenarioSchema.Parent(scenario, e);
        return parent == null ? (Vector3.zero, Quaternion.identity, 1f) : SelriliaScenarioSchema.WorldPose(scenario, parent);
    }

    Vector3 ToLocal(JObj e, Vector3 scene) {
        var (pos, rot, scale) = ParentPose(e);
        // Scale is floored so a zero-scale parent cannot divide by zero.
        return Quaternion.Inverse(rot) * (scene - pos) / Mathf.Max(0.0001f, scale);
    }

    // Only in the editor: a hidden element is a document on demand, and left
    // free in the scene it would intercept clicks meant for the structures,
    // drag them, and draw over them.
    bool Hidden(JObj e) => SelriliaScenarioSchema.HiddenInEditor(scenario, e);

    // What the 3D view draws, for who is looking.
    bool EditorShows(JObj e) {
        // The order matters. Hidden elements never show, the operator sees everything else, and
        // only a headset view filters by portal.
        if (Hidden(e)) return false;
        if (!headsetView || preview == null) return true;
        // Through a portal that leads somewhere, a headset sees its other end.
        if (preview.MaskPortalId is string portalId) {
            var portal = Element(portalId);
            if (portal != null && SelriliaScenarioSchema.LeadsSomewhere(portal)) {
                if (SelriliaScenarioSchema.LeadsTo(portal, e.Str("id"))) return true;
                return e.Bool("visibleAtStart");
            }
        }
        // Through a portal that has not been crossed, a headset sees only what
        // the portal reveals, when it reveals anything.
        if (preview.MaskPortalId != null && !preview.MaskCrossed) {
            var portal = Element(preview.MaskPortalId);
            if (portal != null) {
                var reveals = portal.Arr("reveals");
                // An empty or missing reveals list falls through to the visible-at-start rule
                // below.
                if (reveals is { Count: > 0 })
                    return reveals.Any(x => SelriliaJson.ValueText(x) == e.Str("id"));
            }
        }
        return e.Bool("visibleAtStart");
    }

    // A new parent keeps the element where it is in the scene.
    void Reparent(JObj e, string parentId) {
        var pose = SelriliaScenarioSchema.WorldPose(scenario, e);
        Edit(() => SetParentKeeping(e, parentId, pose), true);
    }

    void SetParentKeeping(JObj e, string parentId, (Vector3, Quaternion, float) pose) {
        // The parent must be written before ParentPose reads it, so the local pose is computed
        // against the new parent.
        if (string.IsNullOrEmpty(parentId)) e.Remove("parent");
        else e["parent"] = parentId;
        var (pos, rot, scale) = ParentPose(e);
        // Local = R⁻¹·(scene − parent position) / parent scale. With a parent at (2,0,0) with
        // scale 2 and no rotation, a scene point at (4,0,0) becomes (1,0,0).
        var local = Quaternion.Inverse(rot) * (pose.Item1 - pos) / Mathf.Max(0.0001f, scale);
        var euler = (Quaternion.Inverse(rot) * pose.Item2).eulerAngles;
        var t = e.Obj("transform");
        var position = t.Obj("position");
        position["x"] = Round3(local.x);
        position["y"] = Round3(local.y);
        position["z"] = Round3(local.z);
        // Yaw is stored in 0–360 and pitch and roll in −180–180, each to two decimals.
        t["yaw"] = Math.Round(Mathf.Repeat(euler.y, 360f), 2);
        t["pitch"] = Math.Round(Mathf.DeltaAngle(0f, euler.x), 2);
        t["roll"] = Math.Round(Mathf.DeltaAngle(0f, euler.z), 2);
        t["scale"] = Round3(pose.Item3 / Mathf.Max(0.0001f, scale));
    }

    // ---------------------------------------------------------------- tree drag

    // A press on a row is only a press until the pointer has gone somewhere.
    void OnTreePointerDown(string id, PointerDownEvent ev) {
        // Only the primary button starts a press, and never while locked.
        if (ev.button != 0 || Locked) return;
        treeDragId = id;
        treeDragFrom = ev.position;
        treeDragPointer = ev.pointerId;
        // It becomes a drag only once the pointer has moved.
        treeDragging = false;
    }

    // What the drop said, as the list writes it: "into" a frame, "before" a
    // row, "after" it, or at the end of the list.
    void ClearDrop() {
        if (dropRow != null)
            foreach (var c in new[] { "ed-drop-into", "ed-drop-before", "ed-drop-after" })
                dropRow.RemoveFromClassList(c);
        dropRow = null;
        dropTarget = dropMode = null;
        elementList.RemoveFromClassList("ed-drop-end");
    }
}
