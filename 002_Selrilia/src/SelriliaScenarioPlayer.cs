using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Gsplat;
using Selrilia.VR;
using Object = UnityEngine.Object;

/// The runtime of the scenario editor, in the headset.
///
/// It sits on the scene's <c>SelriliaSplatManager</c>, through which it loads the
/// scenario's splats; its models, sounds and portal ring are its own children.
///
/// What it does while playing is read-only with respect to the scenario: it builds its
/// own runtime copy of every value (variables, visibility, open portals) from the
/// scenario, and runs the event queue from there. Player positions come from the
/// receiver; with nobody in the headset, simulated players stand in for them, so a
/// scenario can be tested alone.
[DisallowMultipleComponent]
public class SelriliaScenarioPlayer : MonoBehaviour
{
    const float PortalReopenDelay = 2f;

    public static SelriliaScenarioPlayer Instance { get; private set; }

    /// The scenario being played or previewed.
    public JObj Scenario { get; private set; }

    public bool Playing { get; private set; }
    public bool Paused { get; set; }
    public float Speed { get; set; } = 1f;
    public bool Ended { get; private set; }
    public double Clock { get; private set; }

    /// Shows the scenario's splats, models and sounds while it is stopped, for the
    /// editor's preview.
    public bool PreviewAll { get; set; }

    /// The log shown in the run panel: one line per thing that happened and one per
    /// rule that was skipped, with the engine's own words and the scenario's names.
    public class LogEntry { public double time; public string text; public string kind; }
    readonly List<LogEntry> log = new List<LogEntry>();
    public IReadOnlyList<LogEntry> Log => log;
    public IReadOnlyDictionary<string, object> Variables => vars;
    public IReadOnlyDictionary<string, int> Fired => fired;
    public int Revision { get; private set; }

    /// <summary>When the rule last fired in this play, in scenario seconds.</summary>
    public double? FiredAt(string rule) => rule != null && firedAt.TryGetValue(rule, out var t) ? (double?)t : null;

    readonly Dictionary<string, object> vars = new Dictionary<string, object>();
    readonly Dictionary<string, int> fired = new Dictionary<string, int>();
    readonly Dictionary<string, double> firedAt = new Dictionary<string, double>();
    readonly Dictionary<string, bool> varTruth = new Dictionary<string, bool>();

    // Run time values, one per element: its visibility, its switch, its region,
    // its sound. Everything the conditions read and the rules change.
    public class ElementState
    {
        public bool visible;
        public bool open;
        public readonly HashSet<int> crossed = new HashSet<int>();
        public readonly HashSet<int> inside = new HashSet<int>();
        public readonly HashSet<int> forcedInside = new HashSet<int>();
        public bool playing;
        public float fadeFrom;
        public float fadeTo;
        public double fadeStart;
        public double fadeDuration;           // 0 = instant
        public bool fading;
        public double playStart;
        /// Where it stands and how it turns (scene-local, degrees of yaw): the
        /// authored pose until a move action moves it.
        public Vector3 position;
        public float yaw;
        public bool moving;
        public Vector3 moveFrom;
        public Vector3 moveTo;
        public float yawFrom;
        public float yawTo;
        public double moveStart;
        public double moveDuration;
        public float opacity = 1f;
    }
    readonly Dictionary<string, ElementState> states = new Dictionary<string, ElementState>();

    // The event queue: what happened, in the order rules must see it.
    class Event { public string type; public string id; public string name; }
    readonly List<Pending> pending = new List<Pending>();
    readonly Queue<Event> events = new Queue<Event>();
    class Pending { public double at; public int seq; public JObj action; public string rule; }
    int seq;
    bool started;
    readonly HashSet<string> warned = new HashSet<string>();

    /// <summary>
    /// The settings' player count is rounded and kept between 1 and 6, 2 by default. With no
    /// scenario it is 1.
    /// </summary>
    int SimulatedCount => Scenario != null ? Mathf.Clamp((int)Math.Round(Scenario.Obj("settings")?.Num("players", 2) ?? 2), 1, 6) : 1;

    // Scene splats this player loaded, and unloads again.
    readonly HashSet<string> ownedSplats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> failedSplats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> appliedPlacement = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, AudioSource> sounds = new Dictionary<string, AudioSource>();
    readonly Dictionary<AudioSource, int> plays = new Dictionary<AudioSource, int>();   // counted, so a fade leaves a later play alone
    readonly Dictionary<string, string> soundFiles = new Dictionary<string, string>();

    /// <summary>
    /// Makes sure there is one player to call, creating it on the scene's splat
    /// manager (or on an object of its own) the first time.
    /// </summary>
    public static SelriliaScenarioPlayer Ensure()
    {
        if (Instance != null) return Instance;
        var existing = FindAnyObjectByType<SelriliaSplatManager>();
        var host = existing != null ? existing.gameObject : new GameObject("SelriliaScenarioPlayer");
        // Adding the component runs Awake at once, which sets Instance.
        return host.AddComponent<SelriliaScenarioPlayer>();
    }

    void Awake()
    {
        // The latest instance to wake becomes the one Ensure returns.
        Instance = this;
        manager = GetComponent<SelriliaSplatManager>() ?? FindAnyObjectByType<SelriliaSplatManager>();
        // the backdrop asks here for each camera's portal mask, and the ring is
        // switched on and off around every camera
        SelriliaCudaSplats.PortalFor = CameraPortal;
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        RenderPipelineManager.endCameraRendering += OnEndCamera;
    }
    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        // The hook is removed only if it is still this player's, so one set by another instance
        // stays.
        if (SelriliaCudaSplats.PortalFor == (System.Func<Camera, SelriliaCudaSplats.PortalMask>)CameraPortal)
            SelriliaCudaSplats.PortalFor = null;
        RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
        RenderPipelineManager.endCameraRendering -= OnEndCamera;
        if (ringObject != null) Object.Destroy(ringObject);
        if (ringMaterial != null) Object.Destroy(ringMaterial);
    }

    /// The sided portal the editor is editing, shown while the scenario is stopped.
    public string EditorSidedPortal { get; set; }

    /// The editor's own camera: it is told EditorCameraSide instead of a player's side.
    public Camera EditorCamera { get; set; }

    /// The side the editor's camera is on: 0 = none, 1 = this side, 2 = beyond
    /// the portal.
    public int EditorCameraSide { get; set; }

    /// <summary>
    /// The sided portal that exists right now: while playing the open one, while
    /// stopped the one the editor is editing; null when there is none.
    /// </summary>
    public JObj SidedPortal()
    {
        if (Scenario == null) return null;
        var id = Playing ? openPortal : EditorSidedPortal;
        var element = id != null ? Element(id) : null;
        return SelriliaScenarioSchema.LeadsSomewhere(element) ? element : null;
    }

    // Which side of a sided portal an object is on: 0 with no portal, 2 for what
    // the portal leads to, 1 for everything else.
    static int SideOf(JObj portal, string id) =>
        portal == null ? 0
            : SelriliaScenarioSchema.LeadsTo(portal, id) ? 2
                : 1;

    /// Which side a camera is on: the editor's camera is told EditorCameraSide;
    /// while stopped every camera is on this side; while playing, a headset's
    /// camera is beyond the portal once its player has walked through.
    int CameraSide(Camera cam, JObj portal)
    {
        if (portal == null || cam == null) return 0;
        // The editor camera takes its side from the editor, whether the scenario is playing or
        // not.
        if (cam == EditorCamera) return EditorCameraSide;
        if (!Playing) return 1;   // no one is playing: this side, so its aperture shows
        var rig = cam.transform.parent != null ? cam.transform.parent.GetComponent<SelriliaStereoCameraRig>() : null;
        if (rig == null) rig = cam.GetComponent<SelriliaStereoCameraRig>();
        // A camera with no rig, on itself or its parent, counts as slot 0.
        var slot = rig != null ? rig.playerSlot : 0;
        var st = State(portal.Str("id", ""));
        // A player is beyond the portal only while its slot is in the crossed set.
        return st == null || !st.crossed.Contains(slot) ? 1 : 2;
    }

    /// The sided portal's mask for one camera, on the side it is on; no mask otherwise.
    SelriliaCudaSplats.PortalMask CameraPortal(Camera cam)
    {
        var portal = sidedNow;
        var side = CameraSide(cam, portal);
        // The default mask means no masking at all.
        if (side == 0 || !RingWorld(portal, out var c, out var n, out var r)) return default;   // no mask
        return new SelriliaCudaSplats.PortalMask { viewerSide = side, center = c, normal = n, radius = r };
    }


    // ---- the ring: the drawn boundary of the sided portal, for the stream camera ----

    string ringFor;                 // the portal the transition below is about
    float ringOpenedAt;             // when it started unfolding
    GameObject ringObject;
    Renderer ringRenderer;
    Material ringMaterial;
    bool ringShown;

    /// How far open the ring is drawn, 0..1: a portal floods in rather than
    /// popping, over a second and a bit. The editor always shows it whole.
    float RingOpenness => Playing ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - ringOpenedAt) / 1.2f)) : 1f;

    /// The ring's place in the world, or false when there isn't one (not a sided
    /// portal, or already closed). Shared by the mask and the drawn ring, so they
    /// can never disagree about where the portal is.
    bool RingWorld(JObj portal, out Vector3 center, out Vector3 normal, out float radius)
    {
        if (portal == null || manager == null)
        {
            center = normal = Vector3.zero; radius = 0f;
            return false;
        }
        var pose = Pose(portal);
        var portalToWorld = manager.PlacementToWorld(pose.position, pose.rotation, 1f);
        center = portalToWorld.GetColumn(3);
        normal = portalToWorld.rotation * Vector3.forward;   // the placement's own normal, read from where it stands
        // Authored radius × element scale × world scale of the placement × openness. With 1, 1.5,
        // 2 and 0.5 that gives 1.5 m.
        radius = portal.F("radius", 1f) * pose.scale * portalToWorld.lossyScale.x * RingOpenness;
        // At the moment a portal opens its openness is 0, so there is neither mask nor ring until
        // it grows past 1 mm.
        return radius > 0.001f;
    }

    /// Places the ring of the current sided portal, for the stream camera alone;
    /// each new portal unfolds afresh.
    void UpdateStreamRing()
    {
        var id = sidedNow?.Str("id", "");
        // A new portal, or none, restarts the unfolding.
        if (id != ringFor) { ringFor = id; ringOpenedAt = Time.unscaledTime; }   // a new portal unfolds afresh
        var show = RingWorld(sidedNow, out var c, out var n, out var r);
        if (show && ringObject == null)
        {
            // the ring's own shader, loaded at runtime
            var shader = Resources.Load<Shader>("SelriliaStreamPortalRing");
            if (shader != null)
            {
                ringMaterial = new Material(shader) { name = "SelriliaStreamPortalRing" };
                ringObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
                ringObject.name = "Scenario portal ring (stream)";
                Object.Destroy(ringObject.GetComponent<Collider>());
                ringObject.transform.SetParent(transform, false);   // scene-local, like everything the scenario places
                ringRenderer = ringObject.GetComponent<Renderer>();
                ringRenderer.sharedMaterial = ringMaterial;
                ringRenderer.shadowCastingMode = ShadowCastingMode.Off;
                ringRenderer.receiveShadows = false;
                ringRenderer.enabled = false;   // OnBeginCamera turns it on for the stream camera alone
                // on the models' layer
                ringObject.layer = ModelLayer() >= 0 ? ModelLayer() : 0;
            }
        }
        // Without the shader there is no ring, and depth compositing does not count it.
        ringShown = show && ringObject != null;
        if (ringObject == null) return;
        if (ringObject.activeSelf != ringShown) ringObject.SetActive(ringShown);
        if (!ringShown) return;
        ringObject.transform.SetPositionAndRotation(c, Quaternion.LookRotation(n, Vector3.up));
        // The quad is one unit across, so it is scaled to the diameter 2r and divided by this
        // object's scale, because it is parented here. With r = 0.8 and a parent scale of 2, the
        // local scale is 0.8.
        ringObject.transform.localScale = Vector3.one * (2f * r / Mathf.Max(0.0001f, transform.lossyScale.x));
    }

    void OnBeginCamera(ScriptableRenderContext context, Camera cam)
    {
        // The ring renders for the stream camera alone, only between this camera's begin and end.
        if (ringRenderer != null) ringRenderer.enabled = ringShown && SelriliaStereoCameraRig.IsStreamCamera(cam);
        // a model on the other side of the sided portal is switched off for this camera
        var portal = sidedNow;
        var side = CameraSide(cam, portal);
        if (side == 0) return;
        foreach (var m in models)
        {
            var mSide = SideOf(portal, m.Key);
            if (mSide == 0 || mSide == side || m.Value.gltf == null || m.Value.gltf.Root == null) continue;
            foreach (var r in m.Value.gltf.Root.GetComponentsInChildren<Renderer>())
                if (r.enabled) { r.enabled = false; switchedOff.Add(r); }
        }
    }
    void OnEndCamera(ScriptableRenderContext context, Camera cam)
    {
        if (ringRenderer != null) ringRenderer.enabled = false;   // only on while its camera renders
        // Destroyed renderers are skipped.
        foreach (var r in switchedOff) if (r != null) r.enabled = true;
        switchedOff.Clear();
    }

    /// The last head position of each headset, to see when one steps across a
    /// sided portal.
    readonly Dictionary<int, Vector3> lastHead = new Dictionary<int, Vector3>();
    readonly List<Renderer> switchedOff = new List<Renderer>();

    void UpdateSidedCrossings(JObj e)
    {
        var st = State(e.Str("id", ""));
        if (st == null || receiver == null) return;
        var pose = Pose(e);
        var centre = pose.position;
        var yawRad = Heading(pose.rotation) * Mathf.Deg2Rad;
        // A unit vector along the floor: a heading of 90° gives (1, 0, 0).
        var front = new Vector3(Mathf.Sin(yawRad), 0f, Mathf.Cos(yawRad));
        var radius = e.F("radius", 1f) * pose.scale;
        foreach (var p in receiver.Players)
        {
            if (!p.HasPose) continue;
            var head = p.HeadPosition;
            if (lastHead.TryGetValue(p.Slot, out var before))
            {
                // The signed distance from the portal's plane, positive on the front side.
                var dBefore = (before.x - centre.x) * front.x + (before.z - centre.z) * front.z;
                var dAfter = (head.x - centre.x) * front.x + (head.z - centre.z) * front.z;
                // a STRICT side change: a head that arrives on the plane itself is
                // on neither side, and dBefore*dAfter would have called it crossed
                if (dBefore != dAfter && dBefore * dAfter < 0f)
                {
                    // The fraction of the step at which it meets the plane: dBefore 0.3 and dAfter
                    // -0.1 give t = 0.75.
                    var t = dBefore / (dBefore - dAfter);
                    var hit = new Vector2(Mathf.Lerp(before.x, head.x, t) - centre.x, Mathf.Lerp(before.z, head.z, t) - centre.z);
                    if (hit.magnitude <= radius)
                    {
                        // A second pass through the ring of a sided portal takes the player back
                        // out. Walking back raises no event.
                        if (st.crossed.Contains(p.Slot)) { st.crossed.Remove(p.Slot); Say($"{PlayerName(p.Slot)} walks back through {Name(e.Str("id", ""))}", "event"); }
                        else CrossPortal(e.Str("id", ""), p.Slot);
                    }
                }
            }
            // The head is recorded even when there was nothing to compare, so the next frame has a
            // step to test.
            lastHead[p.Slot] = head;
        }
    }

    /// Closing a sided portal once everyone has gone through hides the side they
    /// left and shows the other; before then both sides stay as they were.
    void CloseSided(JObj portal, ElementState st)
    {
        var keys = PlayerKeys();
        // With nobody through, closing changes nothing and says nothing.
        if (st.crossed.Count == 0) return;
        // With only some through, both sides stay as they were, with one warning per play.
        if (!All(st.crossed, keys))
        {
            WarnOnce(Name(portal.Str("id", "")) + " closed before everyone was through: both sides stay as they were.");
            return;
        }
        foreach (var e in Scenario.Objects("elements"))
        {
            var type = e.Str("type", "");
            if (type != "splat" && type != "model") continue;
            var s = State(e.Str("id", ""));
            if (s == null) continue;
            // Everything the portal leads to shows at full opacity and everything else hides, at
            // once, with any fade cut short.
            var show = SelriliaScenarioSchema.LeadsTo(portal, e.Str("id", ""));
            // Elements already in place and not fading are left alone.
            if (show == s.visible && !s.fading) continue;
            s.visible = show;
            s.opacity = show ? 1f : 0f;
            s.fading = false;
        }
        Say("Behind " + Name(portal.Str("id", "")) + ": this side hides, the other side stays", "state");
    }

    public ElementState State(string id) => id != null && states.TryGetValue(id, out var s) ? s : null;

    /// Which elements show in the editor's preview while the scenario is stopped.
    public System.Func<JObj, bool> EditorVisible { get; set; }

    // Each element's scene-local pose, its own while the player has not moved it.
    (Vector3 position, Quaternion rotation, float scale) LocalNow(JObj e)
    {
        var st = State(e.Str("id", ""));
        if (st == null) return SelriliaScenarioSchema.LocalPose(e);
        var t = e.Obj("transform");
        // Position and yaw can be moved by actions. Pitch, roll and scale always stay as authored,
        // with the scale floored above zero.
        return (st.position, Quaternion.Euler(t.F("pitch"), st.yaw, t.F("roll")), Mathf.Max(0.0001f, t.F("scale", 1f)));
    }

    /// Where it stands now, attachments included: a wall's door or a room's window
    /// moves with it, the same as in the editor's scene (SelriliaScenarioSchema.WorldPose).
    public (Vector3 position, Quaternion rotation, float scale) Pose(JObj e)
        => SelriliaScenarioSchema.WorldPose(Scenario, e, LocalNow);
    public (Vector3 position, Quaternion rotation, float scale) Pose(string id)
    { var e = Element(id); return e == null ? (Vector3.zero, Quaternion.identity, 1f) : Pose(e); }

    static float Heading(Quaternion q)
    {
        var f = q * Vector3.forward;
        // Heading from the horizontal part of forward. When forward points almost straight up or
        // down, shorter than 0.001, Euler yaw is used instead.
        return new Vector2(f.x, f.z).sqrMagnitude > 1e-6f ? Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg : q.eulerAngles.y;
    }

    public void SetScenario(JObj scenario)
    {
        // Stop first, so the receiver gets its portal settings back before the scenario changes.
        if (Playing) Stop();
        Scenario = scenario;
        ResetStates();
        if (scenario == null)
        {
            // An empty keep set unloads every splat this player loaded.
            UnloadOwned(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            DropModels(false);
        }
        ResetSimulated();
    }
    /// <summary>
    /// Reference equality only: a scenario edited in place is the same object and is not reset
    /// here.
    /// </summary>
    public void SetScenarioIfChanged(JObj scenario) { if (!ReferenceEquals(Scenario, scenario)) SetScenario(scenario); }

    /// The editor edited the scenario while it is stopped: what the engine reads is
    /// what the inspector wrote. While playing, edits wait for the next play.
    public void ScenarioEdited() { if (!Playing) ResetStates(); }

    void ResetStates()
    {
        states.Clear();
        if (Scenario == null) return;
        foreach (var e in Scenario.Objects("elements"))
        {
            var type = e.Str("type", "");
            var t = e.Obj("transform");
            var p = t.Obj("position");
            // Only splats and models can start hidden.
            var visible = type == "splat" || type == "model" ? e.Bool("visibleAtStart", false) : true;   // a decoration is always there
            // States are keyed by id, so a repeated id keeps the last element's state.
            states[e.Str("id", "")] = new ElementState
            {
                visible = visible,
                opacity = visible ? 1f : 0f,
                open = type == "portal" && e.Bool("openAtStart", false),
                position = new Vector3(p.F("x"), p.F("y"), p.F("z")),
                yaw = t.F("yaw"),
            };
        }
    }

    public void Play()
    {
        if (Scenario == null) return;
        // Stop does nothing when not playing. Otherwise it restores the receiver before play
        // begins again.
        Stop();
        ResetStates();
        log.Clear();
        vars.Clear();
        // Variables start from their authored values. A repeated name keeps the last one.
        foreach (var v in Scenario.Objects("variables")) vars[v.Str("name", "")] = v["value"];
        fired.Clear();
        firedAt.Clear();
        varTruth.Clear();
        // Each variable trigger starts from its truth at the start, so only a change that makes it
        // true fires it.
        foreach (var r in Scenario.Objects("rules"))
            if (r.Obj("trigger").Str("type", "") == "variable")
                varTruth[r.Str("id", "")] = SelriliaScenarioSchema.Compare(Var(r.Obj("trigger").Str("name", "")), r.Obj("trigger").Str("op", ""), r.Obj("trigger")["value"]);
        pending.Clear();
        events.Clear();
        warned.Clear();
        seq = 0;
        Clock = 0;
        // The first tick announces the start, opens the portals and plays the sounds marked to
        // start, then queues the start event.
        started = false;
        ResetSimulated();
        Ended = false;
        Paused = false;
        Playing = true;
        if (receiver == null) receiver = FindAnyObjectByType<SelriliaVRServerReceiver>();
        if (receiver != null)
        {
            savedAutoClose = receiver.portalAutoClose;
            // The old value is kept so that Stop can give it back.
            receiver.portalAutoClose = false;   // the scenario's rules own the portal now
        }
        Revision++;
    }

    /// Stops the play and puts everything back as the scenario defines it: its
    /// portal closes and the receiver gets its own auto-close back.
    public void Stop()
    {
        if (!Playing) return;
        Playing = false;
        Ended = false;
        foreach (var s in sounds.Values) s.Stop();
        foreach (var m in models.Values) if (m.gltf?.Root != null) { var anim = m.gltf.Root.GetComponent<Animation>(); if (anim != null) anim.Stop(); }   // and rewound, like sounds
        if (receiver != null)
        {
            // The receiver's portal is closed only when the scenario has one open.
            if (openPortal != null) receiver.CloseRoomPortal();
            receiver.portalAutoClose = savedAutoClose;
        }
        // The next play waits out the reopen delay after this close too.
        if (openPortal != null) portalClosedAt = Time.unscaledTime;   // the next portal waits out the overlap
        openPortal = null;
        ResetStates();
        Revision++;
    }

    void Say(string text, string kind = "info")
    {
        log.Add(new LogEntry { time = Clock, text = text, kind = kind });
        // The log keeps the last 400 lines.
        if (log.Count > 400) log.RemoveAt(0);
        Revision++;
        // Invariant formatting always writes a decimal point.
        Debug.Log(FormattableString.Invariant($"[SelriliaScenario] {Clock:F1} s  {text}"));
    }
    void WarnOnce(string text)
    {
        // Each text warns once per play, because Play clears the set.
        if (warned.Add(text)) Say(text, "warn");
    }

    JObj Element(string id) => SelriliaScenarioSchema.FindElement(Scenario, id);
    /// <summary>
    /// Quoted, falling back to the id when there is no such element.
    /// </summary>
    string Name(string id) => "\"" + (Element(id)?.Str("name", "") ?? id) + "\"";

    // -------- players

    public List<int> PlayerKeys()
    {
        var keys = new List<int>();
        if (receiver == null) receiver = FindAnyObjectByType<SelriliaVRServerReceiver>();
        if (receiver != null) foreach (var p in receiver.Players) if (p.HasPose) keys.Add(p.Slot);
        // With nobody in the headset there is still someone to watch the scenario play:
        // as many simulated players as the settings ask for, side by side around the origin.
        if (keys.Count > 0) return keys;
        // A changed player count in the settings puts the simulated players back at their start.
        if (simulated.Count != SimulatedCount) ResetSimulated();
        // Simulated keys are -1, -2, …, and key k sits in slot -k-1.
        for (int i = 0; i < simulated.Count; i++) keys.Add(-1 - i);
        return keys;
    }
    void ResetSimulated()
    {
        simulated.Clear();
        simulatedBefore.Clear();
        int count = SimulatedCount;
        for (int i = 0; i < count; i++)
        {
            // They stand 0.7 m apart, centred on x = 0: three players stand at -0.7, 0 and 0.7.
            var pos = new Vector2((i - (count - 1) / 2f) * 0.7f, 0f);
            simulated.Add(pos);
            simulatedBefore.Add(pos);
        }
    }

    public static bool IsSimulated(int key) => key < 0;
    /// <summary>
    /// Key 0 is "Headset 1" and key -1 is "Player 1".
    /// </summary>
    public static string PlayerName(int key) => key >= 0 ? $"Headset {key + 1}" : $"Player {-key}";

    public Vector2 PlayerPosition(int key)
    {
        if (key < 0)
            return -key - 1 < simulated.Count ? simulated[-key - 1] : Vector2.zero;
        var p = receiver != null ? receiver.PlayerInSlot(key) : null;
        return p == null ? Vector2.zero : new Vector2(p.HeadPosition.x, p.HeadPosition.z);
    }
    public void MoveSimulated(int key, float x, float z)
    {
        int i = -key - 1;
        if (key >= 0 || i >= simulated.Count) return;
        simulated[i] = new Vector2(x, z);
    }
    readonly List<Vector2> simulated = new List<Vector2>();
    readonly List<Vector2> simulatedBefore = new List<Vector2>();

    /// <summary>
    /// False when there are no keys, so a rule for "all" never holds with nobody there.
    /// </summary>
    static bool All(HashSet<int> set, List<int> keys) => keys.Count > 0 && keys.All(set.Contains);

    // The editor's shortcuts: a player walks through a portal, or into or out of a
    // zone (a simulated player is moved there instead).
    public void ForceCross(string portalId, int key) => CrossPortal(portalId, key);
    public void ForceZone(string zoneId, int key, bool inside)
    {
        var st = State(zoneId);
        if (st == null) return;
        if (key < 0)
        {
            int count = SimulatedCount;
            int i = -key - 1;
            var at = Pose(zoneId).position;
            // A simulated player is moved instead: into the zone's centre, offset 0.2 m in x per
            // index so they do not overlap, or back out to its start spot.
            MoveSimulated(key, inside ? at.x + i * 0.2f : (i - (count - 1) / 2f) * 0.7f, inside ? at.z : 0f);
            return;
        }
        // A headset cannot be moved, so it is marked inside until the mark is removed, wherever it
        // really stands.
        if (inside) st.forcedInside.Add(key); else st.forcedInside.Remove(key);
    }

    // -------- operator buttons

    public void PressOperator(string ruleId) => events.Enqueue(new Event { type = "operator", id = ruleId });

    /// The buttons to show: one per rule that can still fire, labelled with the
    /// trigger's label, or the rule's name when it has none.
    public List<(string rule, string label)> OperatorButtons()
    {
        var list = new List<(string rule, string label)>();
        if (!Playing || Scenario == null) return list;
        foreach (var r in Scenario.Objects("rules"))
        {
            // Operator rules show while enabled, and a once-only rule disappears after it fires.
            if (!r.Bool("enabled", true) || r.Obj("trigger").Str("type", "") != "operator") continue;
            if (r.Bool("once", true) && fired.ContainsKey(r.Str("id", ""))) continue;
            var label = r.Obj("trigger").Str("label", "");
            list.Add((r.Str("id", ""), label.Length > 0 ? label : r.Str("name", "")));
        }
        return list;
    }

    // -------- ticking

    void Update()
    {
        // One frame advances at most 0.25 s and Speed counts as at least 0.05. A 1 s hitch at
        // Speed 2 moves the scenario 0.5 s.
        if (Playing && !Paused && !Ended) Tick(Mathf.Min(Time.deltaTime, 0.25f) * Mathf.Max(0.05f, Speed));
        ApplyScene();
    }

    void Tick(double dt)
    {
        var keys = PlayerKeys();
        if (!started)
        {
            started = true;
            Say("Scenario started", "start");
            foreach (var e in Scenario.Objects("elements"))
            {
                if (e.Str("type", "") == "sound" && e.Bool("playAtStart", false)) PlaySound(e.Str("id", ""));
                // With several portals marked to open at start, each closes the one before, so the
                // last one listed stays open.
                if (e.Str("type", "") == "portal" && e.Bool("openAtStart", false)) OpenPortal(e.Str("id", ""), true);
            }
            events.Enqueue(new Event { type = "start" });
        }
        double before = Clock;
        Clock += dt;

        foreach (var r in Scenario.Objects("rules"))
        {
            var trigger = r.Obj("trigger");
            if (trigger.Str("type", "") != "time") continue;
            double at = trigger.Num("at");
            // Time rules fire on the tick whose step passes their second: with at = 3, a tick from
            // 2.9 to 3.05 fires it and no later tick does. A rule at 0 or below fires on the first
            // tick, the only one that starts at 0, even though that tick never passes it.
            if (before < at && Clock >= at || (at <= 0 && before == 0))
                events.Enqueue(new Event { type = "time", id = r.Str("id", "") });
        }

        // sounds reaching the end of their file end where they stand
        foreach (var e in Scenario.Objects("elements"))
        {
            if (e.Str("type", "") != "sound") continue;
            var s = states[e.Str("id", "")];
            var length = SoundLength(e);
            // Looping sounds and sounds of unknown length never end by themselves. A clip of 12.4
            // s started at 3 s ends on the first tick at or after 15.4 s.
            if (!s.playing || e.Bool("loop", false) || length <= 0 || Clock - s.playStart < length) continue;
            s.playing = false;
            Say(Name(e.Str("id", "")) + " ended", "event");
            events.Enqueue(new Event { type = "soundEnded", id = e.Str("id", "") });
        }

        // Crossings come before zones, and the simulated players' positions are remembered last. A
        // move made between ticks is therefore seen as exactly one step.
        UpdatePortalCrossings(keys);
        UpdateSimulatedCrossings(keys);
        UpdateZones(keys);
        // The next tick measures each simulated step from here.
        for (int i = 0; i < simulated.Count; i++) simulatedBefore[i] = simulated[i];

        // Settle events and due actions in turn: what an action changes is seen
        // by the conditions before the next thing runs, and no rule fires twice.
        for (int guard = 0; guard < 2000; guard++)
        {
            if (events.Count > 0)
            {
                var ev = events.Dequeue();
                foreach (var r in Scenario.Objects("rules"))
                {
                    if (!r.Bool("enabled", true) || !Matches(r, ev, keys)) continue;
                    TryFire(r, keys);
                }
                continue;
            }
            // Once the scenario has ended, no further actions run, but events already queued are
            // still handed to the rules.
            if (pending.Count == 0 || Ended) break;
            // Ties on time keep the order actions were queued in, through seq. The list is
            // re-sorted each pass because a run action can queue new ones.
            pending.Sort((a, b) => a.at != b.at ? a.at.CompareTo(b.at) : a.seq.CompareTo(b.seq));
            if (pending[0].at > Clock) break;
            var p = pending[0];
            pending.RemoveAt(0);
            Run(p, keys);
        }

        Animate();
    }

    void UpdatePortalCrossings(List<int> keys)
    {
        if (openPortal == null || receiver == null) return;
        // A sided portal is crossed by head tracking here, not by the headset's own status.
        if (SelriliaScenarioSchema.LeadsSomewhere(Element(openPortal))) { UpdateSidedCrossings(Element(openPortal)); return; }
        foreach (var p in receiver.Players)
        {
            if (!p.HasPose || !p.LatestPacket.hasStatus) continue;
            bool crossed = (p.LatestPacket.statusFlags & VRTrackingPacket.StatusPortalCrossed) != 0;
            // Repeats are ignored by CrossPortal, so reporting on every frame is harmless.
            if (crossed) CrossPortal(openPortal, p.Slot);
        }
        // For the first second after an open, a closed receiver portal is not taken as a close,
        // which gives the receiver time to catch up. One still waiting to be placed (in front of
        // the host, at its hand) is not closed.
        if (!receiver.walkInPortal && Time.unscaledTime - portalOpenedAt > 1f)
        {
            var portal = State(openPortal);
            if (portal != null && portal.open)
            {
                portal.open = false;
                Say(Name(openPortal) + " was closed from outside the scenario", "state");
                openPortal = null;
                portalClosedAt = Time.unscaledTime;
            }
        }
    }

    /// Simulated players cross the same way, on the floor: a step that changes which
    /// side of the portal's plane they are on, within its radius, is a crossing.
    void UpdateSimulatedCrossings(List<int> keys)
    {
        foreach (var e in Scenario.Objects("elements"))
        {
            if (e.Str("type", "") != "portal") continue;
            var st = State(e.Str("id", ""));
            if (st == null || !st.open) continue;
            var pose = Pose(e);
            var centre = pose.position;
            var yawRad = Heading(pose.rotation) * Mathf.Deg2Rad;
            var front = new Vector3(Mathf.Sin(yawRad), 0f, Mathf.Cos(yawRad));
            foreach (var key in keys)
            {
                int i = -key - 1;
                // A simulated player crosses each opening once. Only headsets can walk back, in
                // the sided case.
                if (key >= 0 || i >= simulated.Count || st.crossed.Contains(key)) continue;
                var before = simulatedBefore[i];
                var after = simulated[i];
                // The simulated position's y holds the floor z.
                var dBefore = (before.x - centre.x) * front.x + (before.y - centre.z) * front.z;
                var dAfter = (after.x - centre.x) * front.x + (after.y - centre.z) * front.z;
                // Here a step that starts or ends exactly on the plane, with a product of 0, does
                // count. Equal distances are excluded, so the division below never divides by
                // zero.
                if (dBefore == dAfter || dBefore * dAfter > 0) continue;
                var t = dBefore / (dBefore - dAfter);
                var hit = Vector2.Lerp(before, after, t) - new Vector2(centre.x, centre.z);
                if (hit.magnitude <= e.F("radius", 1f) * pose.scale) CrossPortal(e.Str("id", ""), key);
            }
        }
    }

    void CrossPortal(string id, int key)
    {
        var st = State(id);
        var e = Playing ? Element(id) : null;
        // Crossings count only while playing, through an open portal, and once per player per
        // opening.
        if (e == null || st == null || !st.open || !st.crossed.Add(key)) return;
        var keys = PlayerKeys();
        Say($"{PlayerName(key)} walks through {Name(id)} ({st.crossed.Count(keys.Contains)}/{keys.Count})", "event");
        events.Enqueue(new Event { type = "portalCrossed", id = id });
        // Portals close after the last crossing unless they say otherwise.
        if (e.Bool("closeWhenAllCrossed", true) && All(st.crossed, keys))
        {
            ClosePortal(id);
            Say($"{Name(id)} closes: everyone is through", "state");
        }
    }

    // -------- zones: a cylinder around a point, or a square around a spot turned by its heading

    bool InZone(JObj e, ElementState st, Vector3 head)
    {
        var pose = Pose(e);
        float scale = pose.scale;
        float dx = head.x - pose.position.x, dz = head.z - pose.position.z;
        // Anything that is not a box is a circle of radius × scale.
        if (e.Str("shape", "") != "box") return Mathf.Sqrt(dx * dx + dz * dz) <= e.F("radius", 1f) * scale;
        float yawRad = Heading(pose.rotation) * Mathf.Deg2Rad;
        // Rotated into the zone's own frame: with a heading of 90°, a point 1 m along the front
        // (dx = 1) lands at lz = 1.
        float lx = dx * Mathf.Cos(yawRad) - dz * Mathf.Sin(yawRad);
        float lz = dx * Mathf.Sin(yawRad) + dz * Mathf.Cos(yawRad);
        // sizeX and sizeZ are full widths: the default 2 reaches 1 m either side.
        return Mathf.Abs(lx) <= e.F("sizeX", 2f) * scale / 2f && Mathf.Abs(lz) <= e.F("sizeZ", 2f) * scale / 2f;
    }

    void UpdateZones(List<int> keys)
    {
        foreach (var e in Scenario.Objects("elements"))
        {
            if (e.Str("type", "") != "zone") continue;
            var id = e.Str("id", "");
            var st = states[id];
            foreach (var k in keys)
            {
                // A forced mark wins over the player's real position.
                bool inside = st.forcedInside.Contains(k);
                if (!inside && k < 0)
                {
                    var p = PlayerPosition(k);
                    // Simulated players stand at floor height. The Vector2's y is z.
                    inside = InZone(e, st, new Vector3(p.x, 0, p.y));
                }
                else if (!inside && receiver != null)
                {
                    var p = receiver.PlayerInSlot(k);
                    if (p != null && p.HasPose) inside = InZone(e, st, p.HeadPosition);
                }
                if (inside == st.inside.Contains(k)) continue;
                // One event per player per change. Matches reads the zone when the event is
                // handled, not when it was raised, so if three players enter in the same tick, all
                // three events already see everyone inside.
                if (inside) st.inside.Add(k); else st.inside.Remove(k);
                Say($"{PlayerName(k)} {(inside ? "enters" : "leaves")} {Name(id)}", "event");
                events.Enqueue(new Event { type = inside ? "zoneEnter" : "zoneExit", id = id });
            }
            // Players that are gone leave the zone without an exit event.
            st.inside.RemoveWhere(k => !keys.Contains(k));
        }
    }

    // -------- rules

    bool Matches(JObj rule, Event ev, List<int> keys)
    {
        var trigger = rule.Obj("trigger");
        string type = trigger.Str("type", "");
        if (type != ev.type) return false;
        bool all = trigger.Str("who", "") == "all";
        switch (type)
        {
            case "start": return true;
            // Time and operator events carry their own rule's id, so each wakes only that rule.
            case "time": case "operator": return ev.id == rule.Str("id", "");
            case "portalCrossed":
                if (ev.id != trigger.Str("portal", "")) return false;
                return !all || (State(ev.id) is var s && s != null && All(s.crossed, keys));
            case "zoneEnter":
                if (ev.id != trigger.Str("zone", "")) return false;
                return !all || (State(ev.id) is var z && z != null && All(z.inside, keys));
            case "zoneExit":
                if (ev.id != trigger.Str("zone", "")) return false;
                // For "all", leaving means the zone is now empty.
                return !all || (State(ev.id) is var z2 && z2 != null && z2.inside.Count == 0);
            case "soundEnded": return ev.id == trigger.Str("sound", "");
            case "signal": return ev.name == trigger.Str("name", "");
            case "variable":
            {
                if (ev.name != trigger.Str("name", "")) return false;
                // edge-detected: checked after every change, fires only on the
                // change that makes it true, so a loop cannot re-trigger it
                bool now = SelriliaScenarioSchema.Compare(Var(ev.name), trigger.Str("op", ""), trigger["value"]);
                // The last truth is kept per rule, not per variable, so two rules on the same
                // variable each fire on their own rising edge.
                bool was = varTruth.TryGetValue(rule.Str("id", ""), out var w) && w;
                varTruth[rule.Str("id", "")] = now;
                return now && !was;
            }
            default: return false;
        }
    }

    /// <summary>
    /// A variable that is missing or null reads as 0.
    /// </summary>
    object Var(string name) => vars.TryGetValue(name ?? "", out var v) && v != null ? v : 0d;

    bool Check(JObj c, List<int> keys)
    {
        // The wanted state defaults to true. Only the portal, visibility and sound checks read it.
        bool wanted = c.Bool("state", true);
        switch (c.Str("type", ""))
        {
            case "variable":
                return SelriliaScenarioSchema.Compare(Var(c.Str("name", "")), c.Str("op", ""), c["value"]);
            case "time":
                return SelriliaScenarioSchema.Compare(Clock, c.Str("op", ""), c["value"]);
            case "playersInZone":
            {
                var s = State(c.Str("zone", ""));
                int inside = s != null ? s.inside.Count : 0;
                switch (c.Str("who", ""))
                {
                    case "all": return s != null && All(s.inside, keys);
                    case "none": return inside == 0;
                    default: return inside > 0;
                }
            }
            case "portalCrossed":
            {
                var s = State(c.Str("portal", ""));
                if (s == null) return false;
                return c.Str("who", "") == "all" ? All(s.crossed, keys) : s.crossed.Count > 0;
            }
            case "portalOpen":
            {
                var s = State(c.Str("portal", ""));
                return s != null && s.open == wanted;
            }
            case "visible":
            {
                var s = State(c.Str("target", ""));
                return s != null && s.visible == wanted;
            }
            case "soundPlaying":
            {
                var s = State(c.Str("sound", ""));
                return s != null && s.playing == wanted;
            }
        }
        return false;
    }

    void TryFire(JObj rule, List<int> keys)
    {
        var id = rule.Str("id", "");
        // Rules are once-only unless they say otherwise.
        if (rule.Bool("once", true) && fired.ContainsKey(id)) return;
        var group = rule.Obj("conditions");
        var tests = group.Objects("items").ToList();
        // No conditions means the rule always passes. "any" needs one condition to hold, anything
        // else needs all of them.
        bool ok = tests.Count == 0 ||
                  (group.Str("match", "") == "any" ? tests.Any(c => Check(c, keys)) : tests.All(c => Check(c, keys)));
        var name = rule.Str("name", "").Length > 0 ? rule.Str("name", "") : SelriliaScenarioSchema.PartText(Scenario, SelriliaScenarioSchema.Triggers, rule.Obj("trigger"));
        // A skipped rule is not marked as fired, so a once-only rule can still fire on a later
        // event.
        if (!ok) { Say($"Rule \"{name}\": conditions not met", "skip"); return; }
        fired[id] = fired.TryGetValue(id, out var n) ? n + 1 : 1;
        firedAt[id] = Clock;
        Say($"Rule \"{name}\" fired", "rule");
        foreach (var a in rule.Objects("actions"))
            // every action waits out its own delay, in the order the rule lists them;
            // a target that is gone by then simply does nothing
            pending.Add(new Pending { at = Clock + a.Num("delay", 0), seq = seq++, action = a, rule = id });
    }

    void Run(Pending p, List<int> keys)
    {
        var a = p.action;
        var target = a.Str("target", "");
        var s = State(target);
        Say("→ " + SelriliaScenarioSchema.PartText(Scenario, SelriliaScenarioSchema.Actions, a), "action");
        // what each action type does while the scenario plays: visibility,
        // portals, sounds, movement, animation, variables and signals
        switch (a.Str("type", ""))
        {
            case "show": case "hide":
            {
                if (s == null) break;
                bool show = a.Str("type", "") == "show";
                s.visible = show;
                if (Element(target)?.Str("type", "") == "model")
                {
                    // models can ANIMATE their fade: opacity is what the renderer reads
                    float to = show ? 1f : 0f;
                    // A fade starts from the current opacity, so a fade reversed midway does not
                    // jump. A fade of 0 is instant.
                    s.fading = a.Num("fade") > 0; s.fadeFrom = s.opacity; s.fadeTo = to; s.fadeStart = Clock; s.fadeDuration = a.Num("fade");
                    if (!s.fading) s.opacity = to;
                }
                else if (!show && a.Num("fade") > 0) WarnOnce("Hiding a splat has no fade yet: it disappears at once.");
                break;
            }
            case "openPortal":
            {
                if (s == null) break;
                // one room portal at a time: a second open waits until the last
                // close has settled
                float wait = PortalReopenDelay - (Time.unscaledTime - portalClosedAt);
                if (wait > 0)
                {
                    Say(FormattableString.Invariant($"(opening {Name(target)} in {wait:F1} s, once the previous portal has closed)"), "skip");
                    // It is queued again with a fresh seq, so it runs after anything else due at
                    // that moment, and it keeps its rule id.
                    pending.Add(new Pending { at = Clock + wait, seq = seq++, action = a, rule = p.rule });
                    break;
                }
                OpenPortal(target, false);
                break;
            }
            case "closePortal":
            {
                if (s == null) break;
                ClosePortal(target);
                break;
            }
            case "playSound": PlaySound(target); break;
            case "stopSound":
            {
                if (s == null) break;
                s.playing = false;
                if (sounds.TryGetValue(target, out var src))
                {
                    var fade = a.F("fade", 0f);
                    StartCoroutine(FadeOut(src, fade));
                }
                break;
            }
            case "move":
            {
                if (s == null) break;
                var to = a.Obj("position") ?? new JObj();
                s.moving = true;
                s.moveFrom = s.position;
                s.moveTo = new Vector3(to.F("x"), to.F("y"), to.F("z"));
                s.yawFrom = s.yaw;
                s.yawTo = s.yawFrom + Mathf.DeltaAngle(s.yawFrom, a.F("yaw"));   // the short way round to the final heading
                // A negative duration counts as 0, and Animate finishes the move on its next pass.
                s.moveStart = Clock; s.moveDuration = Math.Max(0, a.Num("duration"));
                break;
            }
            case "playAnimation":
            {
                if (!PlayAnimation(target, a.Str("clip", ""), a.Bool("loop", false)))
                    WarnOnce(Name(target) + ": no animation to play (none in the file, or the model is not loaded).");
                break;
            }
            case "setVariable":
            {
                var name = a.Str("name", "");
                // "add" adds the two as numbers. Anything else stores the value as given. The
                // event is raised even when the value is unchanged.
                vars[name] = a.Str("op", "") == "add" ? SelriliaJson.ToNumber(Var(name), 0) + SelriliaJson.ToNumber(a["value"], 0) : a["value"];
                events.Enqueue(new Event { type = "variable", name = name });
                break;
            }
            case "signal":
                events.Enqueue(new Event { type = "signal", name = a.Str("name", "") });
                break;
            case "end":
                Ended = true;
                // Sounds stop counting as playing, so no "ended" events follow the end.
                foreach (var e in Scenario.Objects("elements")) states[e.Str("id", "")].playing = false;
                foreach (var src in sounds.Values) StartCoroutine(FadeOut(src, 1f));
                Say("Scenario ended", "start");
                break;
            default:
                WarnOnce("Action \"" + a.Str("type", "") + "\" is unknown to this build: ignored.");
                break;
        }
    }

    // -------- what each action does to its target, once per frame

    void Animate()
    {
        foreach (var st in states.Values)
        {
            if (st.fading)
            {
                // Fades are linear. A duration of 0 lands on the target straight away.
                float p = st.fadeDuration > 0 ? Mathf.Clamp01((float)((Clock - st.fadeStart) / st.fadeDuration)) : 1f;
                st.opacity = Mathf.Lerp(st.fadeFrom, st.fadeTo, p);
                if (p >= 1f) st.fading = false;
            }
            if (st.moving)
            {
                float p = st.moveDuration > 0 ? Mathf.Clamp01((float)((Clock - st.moveStart) / st.moveDuration)) : 1f;
                // Smoothstep: p = 0.25 gives 0.15625, and p = 0.5 gives 0.5.
                float e = p * p * (3 - 2 * p);   // ease in and out
                st.position = Vector3.LerpUnclamped(st.moveFrom, st.moveTo, e);
                st.yaw = Mathf.LerpUnclamped(st.yawFrom, st.yawTo, e);
                if (p >= 1f) st.moving = false;
            }
        }
        // a portal placed in the scene follows its element when it moves
        if (openPortal != null)
        {
            var portal = Element(openPortal);
            // A sided portal has no room portal on the headsets to follow it.
            if (portal != null && portal.Str("placement", "") == "scene" && receiver != null && !SelriliaScenarioSchema.LeadsSomewhere(portal))
            {
                var pose = Pose(portal);
                // The room portal is placed again only after a move of more than 1 mm or a turn of
                // more than 0.05°, not on every frame.
                if ((pose.position - placedPortalAt).sqrMagnitude > 1e-6f || Mathf.Abs(Mathf.DeltaAngle(Heading(pose.rotation), placedPortalYaw)) > 0.05f)
                {
                    placedPortalAt = pose.position;
                    placedPortalYaw = Heading(pose.rotation);
                    receiver.PlaceRoomPortalAt(placedPortalAt, placedPortalYaw, portal.F("radius", 1f) * pose.scale);
                }
            }
        }
    }

    SelriliaSplatManager manager;
    SelriliaVRServerReceiver receiver;
    string openPortal;
    /// <summary>
    /// Far in the past, so the first portal of a session never waits.
    /// </summary>
    float portalClosedAt = -100f;             // when the previous portal last closed
    bool savedAutoClose = true;
    float portalOpenedAt;
    JObj sidedNow;                                                 // the sided portal that exists right now
    Vector3 placedPortalAt;
    float placedPortalYaw;

    void OpenPortal(string id, bool atStart)
    {
        var e = Element(id);
        var st = State(id);
        if (e == null || st == null) return;
        // Opening a second portal closes the first, which also starts the reopen wait.
        if (openPortal != null && openPortal != id)
        {
            Say(Name(openPortal) + " closes: one portal at a time", "state");
            ClosePortal(openPortal);
        }
        st.open = true;
        // Each opening starts with nobody through, so a portal opened again needs everyone to
        // cross again.
        st.crossed.Clear();
        openPortal = id;
        portalOpenedAt = Time.unscaledTime;
        if (atStart) Say(Name(id) + " is open", "state");
        // a sided portal has no machine behind it: the scenario decides which
        // side each camera shows
        if (SelriliaScenarioSchema.LeadsSomewhere(e))
        {
            // The first frame after an open only records heads. A head already past the plane does
            // not count as a crossing.
            lastHead.Clear();   // a head that was already past it counts nothing
            // Another scene is not supported here, so such a portal is placed where the scenario
            // puts it.
            if (e.Str("placement", "") != "scene" && e.Has("placement")) WarnOnce(Name(id) + " leads to another scene: it stands where the scenario puts it.");
            return;
        }
        if (receiver == null) { WarnOnce("No tracking receiver in the scene: the portal only exists in the scenario's logic."); return; }
        switch (e.Str("placement", ""))
        {
            case "frontOfHost":
                receiver.portalRadius = e.F("radius", 1f);
                receiver.portalAtHand = false;
                // The distance in front of the host is kept between 0.5 and 4 m.
                receiver.portalDistance = Mathf.Clamp(e.F("distance", 1f), 0.5f, 4f);
                receiver.walkInPortal = true;
                receiver.PlaceRoomPortal();
                break;
            case "atHand":
                receiver.portalRadius = e.F("radius", 1f);
                receiver.portalAtHand = true;
                receiver.walkInPortal = true;
                if (!receiver.PlaceRoomPortalAtHand())
                    WarnOnce("The host's right controller is not tracked: press B on it to place the portal.");
                break;
            default:
                var pose = Pose(e);
                placedPortalAt = pose.position;
                placedPortalYaw = Heading(pose.rotation);
                receiver.PlaceRoomPortalAt(placedPortalAt, placedPortalYaw, e.F("radius", 1f) * pose.scale);
                break;
        }
    }

    // Until a player walks through the open portal, only what it reveals shows inside the ring,
    // hidden or not. Null when it reveals nothing, or someone is through.
    bool? Revealed(string id)
    {
        var portal = Element(openPortal);
        var reveals = SelriliaScenarioSchema.LeadsSomewhere(portal) ? null : portal?.Arr("reveals");
        if (reveals is not { Count: > 0 } || State(openPortal) is not { crossed.Count: 0 }) return null;
        return reveals.Any(x => SelriliaJson.ValueText(x) == id);
    }

    void ClosePortal(string id)
    {
        var st = State(id);
        if (st != null) st.open = false;
        // Closing a portal that is not the open one only changes its state.
        if (openPortal != id) return;
        openPortal = null;
        portalClosedAt = Time.unscaledTime;
        var e = Element(id);
        if (SelriliaScenarioSchema.LeadsSomewhere(e))
        {
            // The sides are switched only during a play. A close from Stop leaves everything to
            // ResetStates.
            if (st != null && Playing) CloseSided(e, st);
            return;
        }
        if (receiver != null) receiver.CloseRoomPortal();
    }

    // -------- sounds

    // The full path a project file resolves to, or null without a library folder.
    string FullPath(string file)
    {
        string folder = SelriliaSplatLibrary.Instance != null ? SelriliaSplatLibrary.Instance.Folder : null;
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(file)) return null;
        // A path with invalid characters gives null instead of throwing.
        try { return Path.GetFullPath(Path.Combine(folder, file)); }
        catch (Exception) { return null; }
    }

    double SoundLength(JObj e)
    {
        if (sounds.TryGetValue(e.Str("id", ""), out var src) && src.clip != null && src.clip.length > 0)
            return src.clip.length;
        return e.Num("duration");
    }

    /// Seconds in the file, for the engine inspector; 0 while it is not loaded.
    public float LoadedSoundLength(string id)
        => sounds.TryGetValue(id, out var src) && src.clip != null ? src.clip.length : 0f;

    void EnsureSounds()
    {
        if (Scenario == null) return;
        foreach (var e in Scenario.Objects("elements"))
        {
            if (e.Str("type", "") != "sound") continue;
            var id = e.Str("id", "");
            var file = e.Str("file", "");
            // A sound is reloaded only when its file changes.
            if (soundFiles.TryGetValue(id, out var was) && was == file) continue;
            soundFiles[id] = file;
            if (!sounds.TryGetValue(id, out var source))
            {
                var host = new GameObject("Scenario sound " + id);
                host.transform.SetParent(transform, false);
                source = sounds[id] = host.AddComponent<AudioSource>();
                source.playOnAwake = false;
            }
            // The old clip is dropped at once, so it never plays while the new one loads.
            source.Stop();
            source.clip = null;
            string full = FullPath(file);
            if (full != null && File.Exists(full)) StartCoroutine(LoadClip(source, id, full));
        }
    }

    IEnumerator LoadClip(AudioSource source, string id, string full)
    {
        string ext = Path.GetExtension(full).ToLowerInvariant();
        var type = ext == ".wav" ? AudioType.WAV : ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".mp3" ? AudioType.MPEG : AudioType.UNKNOWN;
        using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(full).AbsoluteUri, type))
        {
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success) { Debug.LogWarning($"[SelriliaScenario] sound '{full}' not loaded: {request.error}"); yield break; }
            var clip = DownloadHandlerAudioClip.GetContent(request);
            // The clip is dropped if the source is gone or the element's file changed during the
            // load.
            if (source != null && soundFiles.TryGetValue(id, out var now) && FullPath(now) == full)
            {
                source.clip = clip;
                Revision++;
            }
        }
    }

    void PlaySound(string id)
    {
        var e = Element(id);
        var st = State(id);
        if (e == null || st == null) return;
        st.playing = true;
        st.playStart = Clock;
        // The state plays even without a clip, so conditions and the authored duration still work.
        if (!sounds.TryGetValue(id, out var source) || source.clip == null)
        {
            WarnOnce(Name(id) + ": the file is not loaded (missing, or a format Unity does not read): played silently.");
            return;
        }
        source.loop = e.Bool("loop", false);
        source.volume = Mathf.Clamp01(e.F("volume", 1f));
        source.spatialBlend = e.Bool("spatial", false) ? 1f : 0f;
        plays[source] = plays.GetValueOrDefault(source) + 1;
        source.Play();
    }

    IEnumerator FadeOut(AudioSource source, float seconds)
    {
        float from = source.volume;
        int play = plays.GetValueOrDefault(source);
        // A fade of 0 or less stops at once. The loop also ends when the source stops by itself.
        // Real time is used, so Pause and Speed have no effect.
        for (float t = 0; t < seconds && source.isPlaying && plays.GetValueOrDefault(source) == play; t += Time.unscaledDeltaTime)
        {
            source.volume = from * (1 - t / seconds);
            yield return null;
        }
        // A play that began during the fade goes on, at its own volume.
        if (plays.GetValueOrDefault(source) != play) yield break;
        source.Stop();
        // The volume is restored after stopping, so the next play does not start silent.
        source.volume = from;
    }

    // -------- the scene splats of the scenario, owned by this object

    void UnloadOwned(HashSet<string> keep)
    {
        if (manager == null) return;
        // A copy is taken, because the loop removes from the set.
        foreach (var p in ownedSplats.Where(p => !keep.Contains(p)).ToList())
        {
            // A splat the manager no longer has is only forgotten.
            if (manager.IsLoaded(p) || manager.IsLoading(p)) manager.Unload(p);
            ownedSplats.Remove(p);
            appliedPlacement.Remove(p);
            requestedCoords.Remove(p);
        }
    }

    /// Why a scenario splat is not visible, for the editor to say instead of showing nothing.
    public string SplatProblem(string file)
    {
        string full = FullPath(file);
        return full != null && failedSplats.TryGetValue(full, out var why) ? why : null;
    }

    // The coordinate system each source is being loaded under: a change remakes
    // it, since a splat read the other way up is not the same object here.
    readonly Dictionary<string, Gsplat.SourceCoordinates> requestedCoords = new Dictionary<string, Gsplat.SourceCoordinates>(StringComparer.OrdinalIgnoreCase);

    // Every frame: puts each element of the scenario where it stands now, and
    // shows or hides it.
    void ApplyScene()
    {
        if (manager == null) return;
        if (Scenario == null)
        {
            // no scenario: no models
            DropModels(false);
            return;
        }

        bool show = Playing || PreviewAll;
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Computed once per frame, before rendering, so the mask, the ring, models and splats all
        // agree.
        sidedNow = show ? SidedPortal() : null;
        UpdateStreamRing();
        if (show)
        {
            EnsureSounds();
            foreach (var e in Scenario.Objects("elements"))
            {
                string id = e.Str("id", ""), type = e.Str("type", "");
                if (!states.TryGetValue(id, out var st)) continue;
                var pose = Pose(e);
                var rotation = pose.rotation;
                if (type == "sound" && sounds.TryGetValue(id, out var source))
                    source.transform.position = manager.PlacementToWorld(pose.position, rotation, 1f).MultiplyPoint3x4(Vector3.zero);
                if (type == "model") { ApplyModel(e, st, pose); continue; }
                if (type != "splat") continue;
                string full = FullPath(e.Str("file", ""));
                // A file listed by several elements loads once, at the first one's pose.
                if (full == null || !wanted.Add(full)) continue;
                // "auto", or a value that does not parse, uses the manager's watch-folder default.
                var coords = Enum.TryParse(e.Str("coordinates", ""), true, out SourceCoordinates c) && c != SourceCoordinates.Unspecified ? c : manager.watchFolderCoordinates;
                float scale = pose.scale;
                Vector3 position = pose.position;
                var h = manager.Loaded.FirstOrDefault(x => string.Equals(x.Path, full, StringComparison.OrdinalIgnoreCase));
                // changing the coordinate system remakes the source (a splat read the
                // other way up is not a different scale of the same object, it is the
                // wrong object)
                if (h != null && requestedCoords.TryGetValue(full, out var asked) && asked != coords)
                {
                    manager.Unload(full);
                    appliedPlacement.Remove(full);
                    h = null;
                }
                if (h == null)
                {
                    // A failed file is not retried until it leaves the scenario, which clears its
                    // failure.
                    if (manager.IsLoading(full) || failedSplats.ContainsKey(full)) continue;
                    if (!File.Exists(full)) { failedSplats[full] = "file not found"; continue; }   // said, instead of nothing
                    // Only a splat this player started loading is owned. One the manager already
                    // had is never unloaded from here.
                    if (!manager.IsLoaded(full)) ownedSplats.Add(full);
                    requestedCoords[full] = coords;
                    // while stopped, no reveal view for it
                    if (!Playing && SelriliaCudaSplats.Active) SelriliaCudaSplats.Instance.SetRevealView(full, Vector3.zero, Vector3.forward, -1f);
                    // Not awaited. The result reaches the editor through failedSplats and
                    // Revision.
                    _ = LoadSplat(full, position, rotation, scale, coords);
                    continue;
                }
                // already loaded: follow the element whenever it or the placement moves
                var shown = manager.PlacementToWorld(Vector3.zero, Quaternion.identity, 1f);
                // The key includes the manager's own placement, so a moved scene re-applies too.
                // Changes below the printed precision are not applied.
                string placement = $"{position.x:F4},{position.y:F4},{position.z:F4},{rotation.x:F4},{rotation.y:F4},{rotation.z:F4},{rotation.w:F4},{scale:F4}|" +
                                   $"{shown.m03:F3},{shown.m13:F3},{shown.m23:F3},{shown.m00:F3},{shown.m02:F3}";
                if (!appliedPlacement.TryGetValue(full, out var applied) || applied != placement)
                {
                    manager.SetPlacement(full, position, rotation, scale);
                    appliedPlacement[full] = placement;
                }
                // the side of the sided portal it is on goes with the splat
                int objectSide = SideOf(sidedNow, id);
                if (SelriliaCudaSplats.Active)
                {
                    SelriliaCudaSplats.Instance.SetSide(full, objectSide);
                    if (objectSide != 0) SelriliaCudaSplats.Instance.SetRevealView(full, Vector3.zero, Vector3.forward, -1f);
                }
                // visibility: what lies beyond the sided portal is always there while playing
                bool visible = Playing ? (Revealed(id) ?? st.visible) || objectSide == 2 : EditorVisible == null || EditorVisible(e);
                // Nothing is toggled while the manager hides all splats.
                if (h.GameObject != null && h.GameObject.activeSelf != visible && manager.Visible) h.GameObject.SetActive(visible);
            }
        }
        // a splat that left the scenario is forgotten and unloaded
        foreach (var p in failedSplats.Keys.Where(p => !wanted.Contains(p)).ToList()) failedSplats.Remove(p);
        UnloadOwned(wanted);
        DropModels(show);
    }

    // -------- 3D models (glTF 2.0): read, decoded on the spot (SelriliaGltf)

    class Model
    {
        public string file;
        public Task<(byte[], string)> reading;
        public SelriliaGltf gltf;
        public string problem;
        public bool transparent;
        public float shownOpacity = -1f;
        public readonly List<Color> baseColors = new List<Color>();
        public readonly List<bool> blendedInFile = new List<bool>();   // BLEND in the file: stays transparent after a fade
    }
    readonly Dictionary<string, Model> models = new Dictionary<string, Model>();

    /// Why a scenario model is not visible, for the editor to say instead of showing
    /// nothing: the file could not be read or used, or what it did say while it was
    /// being read. Null while it loads or once it is fine.
    public string ModelProblem(string id)
    {
        if (!models.TryGetValue(id, out var m)) return null;
        if (m.problem != null) return m.problem;
        return m.gltf != null && m.gltf.Warnings.Count > 0 ? string.Join(" ", m.gltf.Warnings.Distinct()) : null;
    }
    public bool ModelLoading(string id) => models.TryGetValue(id, out var m) && m.gltf == null && m.problem == null;
    public IReadOnlyList<string> ModelClips(string id)
        => models.TryGetValue(id, out var m) && m.gltf != null ? m.gltf.ClipNames : (IReadOnlyList<string>)Array.Empty<string>();

    /// The world bounds of a loaded model BEFORE the element's own scale, which is
    /// the proportion it has in the file: the editor scales each model to the
    /// largest one of them.
    public Bounds? ModelBounds(string id)
    {
        // Null while the model is not loaded, not active, or has no renderers.
        if (!models.TryGetValue(id, out var m) || m.gltf == null || m.gltf.Root == null || !m.gltf.Root.activeInHierarchy) return null;
        Bounds? b = null;
        foreach (var r in m.gltf.Root.GetComponentsInChildren<Renderer>())
            if (!b.HasValue) b = r.bounds; else { var x = b.Value; x.Encapsulate(r.bounds); b = x; }
        return b;
    }

    int modelLayer = -1;

    /// A layer no ordinary object is on (the highest unnamed one from 8 up), so
    /// that the models' own lights light only them. 0 when none is free.
    public int ModelLayer()
    {
        // Cached after the first search, from layer 31 down to 8.
        if (modelLayer >= 0) return modelLayer;
        for (int i = 31; i >= 8; i--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) { modelLayer = i; break; }
        if (modelLayer < 0) modelLayer = 0;
        return modelLayer;
    }

    // Two lights of the models' own, on while a model is on screen.
    Light keyLight, fillLight;
    void EnsureLights(bool on)
    {
        if (on && keyLight == null)
        {
            int layer = ModelLayer();
            // with no free layer the lights light everything
            int mask = layer > 0 ? 1 << layer : -1;
            keyLight = new GameObject("Scenario model light").AddComponent<Light>();
            keyLight.transform.SetParent(transform, false);
            keyLight.type = LightType.Directional;
            keyLight.intensity = 1.3f;
            keyLight.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            keyLight.cullingMask = mask;
            keyLight.shadows = LightShadows.None;
            fillLight = new GameObject("Scenario model fill light").AddComponent<Light>();
            fillLight.transform.SetParent(transform, false);
            fillLight.type = LightType.Directional;
            fillLight.intensity = 0.55f;
            fillLight.color = new Color(0.75f, 0.82f, 1f);
            fillLight.transform.rotation = Quaternion.Euler(-20f, 150f, 0f);
            fillLight.cullingMask = mask;
            fillLight.shadows = LightShadows.None;
        }
        if (keyLight != null && keyLight.enabled != on) { keyLight.enabled = on; fillLight.enabled = on; }
    }

    static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        foreach (Transform c in t) SetLayer(c, layer);
    }

    /// The builder, its animations and its materials all live on the main thread;
    /// only the file read is done off it, once per file.
    void ApplyModel(JObj e, ElementState st, (Vector3 position, Quaternion rotation, float scale) pose)
    {
        string id = e.Str("id", "");
        string file = e.Str("file", "");
        // A changed file destroys the old model and reads the new one.
        if (!models.TryGetValue(id, out var m) || m.file != file)
        {
            if (m != null) m.gltf?.Destroy();
            models[id] = m = new Model { file = file };
            string full = FullPath(file);
            if (string.IsNullOrEmpty(file)) m.problem = "no file chosen";
            else if (full == null || !File.Exists(full)) m.problem = "file not found";
            else m.reading = Task.Run(() => SelriliaGltf.ReadFile(full));
            Revision++;
        }
        // Checked each frame. Result rethrows a failed read wrapped in an AggregateException,
        // which is unwrapped below.
        if (m.reading != null && m.reading.IsCompleted)
        {
            try
            {
                var (bin, folder) = m.reading.Result;
                m.gltf = SelriliaGltf.Build(bin, folder, "Scenario model " + id, ModelLayer());
                m.gltf.Root.transform.SetParent(transform, false);   // scene-local, like everything placed here
                SetLayer(m.gltf.Root.transform, ModelLayer());
                // baseColors lines up with Materials by index. A material with no base colour
                // counts as white.
                foreach (var mat in m.gltf.Materials) m.baseColors.Add(mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor") : Color.white);
                foreach (var mat in m.gltf.Materials) m.blendedInFile.Add(mat.GetFloat("_Surface") >= 0.5f);
                if (m.gltf.Warnings.Count > 0) Debug.LogWarning("[SelriliaScenario] model " + file + ": " + string.Join(" ", m.gltf.Warnings.Distinct()));
            }
            catch (Exception ex) { m.problem = (ex is AggregateException agg ? agg.InnerException ?? ex : ex).Message; Debug.LogWarning("[SelriliaScenario] model " + file + " not loaded: " + m.problem); }
            // Cleared after the first try, so the model is built at most once per file.
            m.reading = null;
            Revision++;
        }
        if (m.gltf == null || m.gltf.Root == null) return;

        // the scenario's placement, like a loaded splat's
        var modelToWorld = manager.PlacementToWorld(pose.position, pose.rotation, 1f);
        var root = m.gltf.Root.transform;
        root.SetPositionAndRotation(modelToWorld.GetColumn(3), modelToWorld.rotation);
        root.localScale = Vector3.one * Mathf.Max(0.0001f, pose.scale);
        float opacity = Playing ? (SideOf(sidedNow, e.Str("id", "")) == 2 ? 1f : Revealed(e.Str("id", "")) is bool r ? (r ? 1f : 0f) : st.opacity) : (EditorVisible == null || EditorVisible(e) ? 1f : 0f);
        // A model below 0.002 opacity is switched off altogether.
        bool seen = opacity > 0.002f;
        if (m.gltf.Root.activeSelf != seen) m.gltf.Root.SetActive(seen);
        // The materials are left alone while the opacity moves by less than 0.002. The starting
        // value of -1 forces the first pass.
        if (Mathf.Abs(opacity - m.shownOpacity) < 0.002f) return;
        m.shownOpacity = opacity;
        // Anything short of 0.999 is drawn blended.
        bool blended = opacity < 0.999f;
        for (int i = 0; i < m.gltf.Materials.Count; i++)
        {
            var mat = m.gltf.Materials[i];
            // The surface mode is switched only when blending changes and the material is still in
            // the other mode: a _Surface below 0.5 is opaque. One the file made transparent stays so.
            if (blended != m.transparent && !m.blendedInFile[i] && mat.GetFloat("_Surface") < 0.5f == blended) SelriliaGltf.SetTransparent(mat, blended);
            // Alpha always scales the file's own colour, so repeated fades do not compound.
            var c = m.baseColors[i]; c.a *= opacity;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
        }
        m.transparent = blended;
    }

    /// Plays the named clip of the model, or its first clip when the file has no
    /// clip of that name.
    bool PlayAnimation(string id, string clip, bool loop)
    {
        if (!models.TryGetValue(id, out var m) || m.gltf == null || m.gltf.ClipNames.Count == 0) return false;
        var animation = m.gltf.Root.GetComponent<Animation>();
        if (animation == null) return false;
        string name = !string.IsNullOrEmpty(clip) && m.gltf.ClipNames.Contains(clip) ? clip : m.gltf.ClipNames[0];
        // ClampForever holds the last frame after a single play.
        animation[name].wrapMode = loop ? WrapMode.Loop : WrapMode.ClampForever;
        // Stopping first restarts a clip that is already playing.
        animation.Stop();
        animation.Play(name);
        return true;
    }

    /// Models belong to the scenario: with it gone, or neither playing nor
    /// previewed, they are gone too.
    void DropModels(bool show)
    {
        // Only model elements of the scenario are kept, and none when nothing is shown.
        var keep = new HashSet<string>(show && Scenario != null
            ? Scenario.Objects("elements").Where(x => x.Str("type", "") == "model").Select(x => x.Str("id", ""))
            : Enumerable.Empty<string>());
        foreach (var k in models.Keys.Where(k => !keep.Contains(k)).ToList()) { models[k].gltf?.Destroy(); models.Remove(k); }
        bool any = models.Values.Any(x => x.gltf != null && x.gltf.Root != null && x.gltf.Root.activeSelf);
        EnsureLights(any);
        // depth compositing while a model or the ring is on screen
        SelriliaCudaSplats.DepthCompositing = any || ringShown;
    }

    async Task LoadSplat(string full, Vector3 position, Quaternion rotation, float scale, SourceCoordinates coords)
    {
        try
        {
            var h = await manager.LoadAsync(full, position, rotation, scale, coords);
            // A null handle is a failure only while this component still exists and the manager
            // does not have the file.
            if (h == null && this != null && !manager.IsLoaded(full)) failedSplats[full] = "could not be loaded (see the log)";
        }
        catch (Exception ex) { failedSplats[full] = ex.Message; }
        Revision++;
    }
}
