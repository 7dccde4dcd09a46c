/*
 * Builds a headset-style preview for the scenario editor. Each Update call blits the editor
 * camera's render into Output through a compositing material. It then moves two private cameras to
 * the editor camera's pose, and they draw the preview room and the portal overlay into their own
 * render textures for the next call to use. Render pipeline callbacks, hooked in the constructor
 * and unhooked in Dispose, switch on the room-layer and overlay-layer renderers only while their
 * own camera renders. Portals are kept per element id and eased open and closed, the room is
 * rebuilt whenever its settings key changes, and a model room is read on a worker thread and built
 * on a later call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Selrilia.VR;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// The scenario editor's headset preview. The editor camera's render is composited with a
/// preview room, which is a loaded model or a generated default room drawn as a wireframe.
/// The room is rendered on a layer of its own. One portal's circle and plane mask the view.
/// Each portal's frame and sparks are drawn on an overlay layer. While the scenario plays,
/// the frames open and close along the timeline.
/// </summary>
public class SelriliaScenarioPreview {
    /// <summary>
    /// Transition lengths in unscaled seconds: openness rises from 0 to 1 over OpenSeconds after a
    /// portal opens and falls back over CloseSeconds after it closes.
    /// </summary>
    private const float OpenSeconds = 1.2f;
    private const float CloseSeconds = 1.5f;

    /// <summary>
    /// Parent of the cameras, portal quads, spark objects and room objects this preview creates.
    /// </summary>
    private readonly Transform host;
    private Camera roomCam, overlayCam;
    private RenderTexture roomRT, overlayRT;
    private Material composite;
    private Light roomKeyLight, roomFillLight;
    /// <summary>
    /// Crossed state of the masked portal from the latest UpdateMask, copied to MaskCrossed.
    /// </summary>
    private bool crossed;
    /// <summary>
    /// Matrices and mask of the previous Update call. The composite pass pairs these with roomRT
    /// and overlayRT, which the preview cameras drew after that call. The default value has valid
    /// false, so the first call copies the scene plainly.
    /// </summary>
    private Frame last;
    /// <summary>
    /// Lists that the camera callbacks toggle. RegisterRoom replaces the room list; MakePortal adds
    /// to the overlay list and DestroyPortal removes from it.
    /// </summary>
    private readonly List<Renderer> roomRenderers = new List<Renderer>();
    private readonly List<Renderer> overlayRenderers = new List<Renderer>();

    /// <summary>
    /// Composited image, the same size as the editor camera's texture; null when no free layers
    /// exist or the camera or texture is missing.
    /// </summary>
    public RenderTexture Output { get; private set; }
    /// <summary>
    /// Stays -1 until the first Update finds a free layer, and stays -1 if none is free.
    /// </summary>
    public int RoomLayer { get; private set; } = -1;
    public int OverlayLayer { get; private set; } = -1;
    public string MaskPortalId { get; private set; }
    public bool MaskCrossed { get; private set; }
    /// <summary>
    /// Readable account of what the mask shows. Each Update rebuilds it, and it stays empty while
    /// HeadsetView is off.
    /// </summary>
    public string MaskState { get; private set; } = "";

    /// <summary>
    /// When false, the room camera is disabled and no mask is computed, but the overlay camera
    /// still draws the portal frames.
    /// </summary>
    public bool HeadsetView = true;

    public SelriliaScenarioPreview(Transform host) {
        this.host = host;
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        RenderPipelineManager.endCameraRendering += OnEndCamera;
    }

    /// <summary>
    /// Runtime state of one portal element. quad and material stay null when the portal shader
    /// can't be found, leaving only the sparks.
    /// </summary>
    private class Portal {
        public GameObject quad;
        public Material material;
        public SelriliaPortalSparks sparks;
        public float openness;
        public bool open;
        public float openedAt = -10f, closedAt = -10f;   // transition starts, in unscaled time
    }
    /// <summary>
    /// Keyed by element id; UpdatePortals adds new ids and removes ids the scenario no longer has.
    /// </summary>
    private readonly Dictionary<string, Portal> portals = new Dictionary<string, Portal>();
    /// <summary>
    /// Materials and edge meshes made here, all destroyed by Dispose.
    /// </summary>
    private readonly List<UnityEngine.Object> created = new List<UnityEngine.Object>();

    /// <summary>
    /// Unhooks the callbacks first, so they stop touching renderers that are about to be destroyed.
    /// The render textures are released.
    /// </summary>
    public void Dispose() {
        RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
        RenderPipelineManager.endCameraRendering -= OnEndCamera;
        DestroyRoom();
        foreach (var p in portals.Values) DestroyPortal(p);
        portals.Clear();
        foreach (var rt in new[] { roomRT, overlayRT, Output }) if (rt != null) rt.Release();
        foreach (var o in created) if (o != null) UnityEngine.Object.Destroy(o);
        if (roomCam != null) UnityEngine.Object.Destroy(roomCam.gameObject);
        if (overlayCam != null) UnityEngine.Object.Destroy(overlayCam.gameObject);
    }

    // Only the preview's own cameras render its two layers, and the renderers are switched off
    // again afterwards, so the other cameras never see them.
    // Driven off the render pipeline rather than Camera.onPreRender.
    private void OnBeginCamera(ScriptableRenderContext context, Camera cam) {
        bool forRoom = cam == roomCam && roomCam != null;
        bool forOverlay = cam == overlayCam && overlayCam != null;
        // Any other camera, such as the editor camera, gets both lists switched off and never
        // draws the preview layers, whatever its culling mask.
        foreach (var r in roomRenderers) if (r != null) r.enabled = forRoom;
        foreach (var r in overlayRenderers) if (r != null) r.enabled = forOverlay;
    }
    private void OnEndCamera(ScriptableRenderContext context, Camera cam) {
        // Switching everything off after each camera keeps the renderers hidden between renders,
        // whichever camera ran last.
        foreach (var r in roomRenderers) if (r != null) r.enabled = false;
        foreach (var r in overlayRenderers) if (r != null) r.enabled = false;
    }

    /// <summary>
    /// Scans layers from 30 down to 8 for one with no name that is not in taken. With layers 30 to
    /// 28 unnamed and modelLayer 30, the room gets 29 and the overlay 28. Returns -1 when none is
    /// free.
    /// </summary>
    private static int FreeLayer(params int[] taken) {
        for (int i = 30; i >= 8; i--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i)) && Array.IndexOf(taken, i) < 0) return i;
        return -1;
    }

    private static void SetLayer(Transform t, int layer) {
        t.gameObject.layer = layer;
        // Recursive so every descendant, including edge children added by Wireframe, ends up on
        // the layer.
        foreach (Transform c in t) SetLayer(c, layer);
    }

    /// <summary>
    /// Makes a child camera of host that draws only the given layer over a solid background, with
    /// HDR, post-processing and shadows off. Depth -60 orders it before cameras of higher depth.
    /// </summary>
    private Camera MakeCamera(string name, int layer, Color background) {
        var c = new GameObject(name).AddComponent<Camera>();
        c.transform.SetParent(host, false);
        c.clearFlags = CameraClearFlags.SolidColor;
        c.backgroundColor = background;
        c.cullingMask = 1 << layer;
        c.depth = -60;
        c.allowHDR = false;
        var data = c.GetUniversalAdditionalCameraData();
        data.renderPostProcessing = false;
        data.renderShadows = false;
        return c;
    }

    /// <summary>
    /// Returns rt unchanged when its size already matches. Otherwise the old texture is released
    /// and destroyed and a new one without MSAA is created, so callers must store the returned
    /// value.
    /// </summary>
    private static RenderTexture Ensure(RenderTexture rt, int w, int h, RenderTextureFormat format,
                                        int depth, string name) {
        if (rt != null && rt.width == w && rt.height == h) return rt;
        if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
        rt = new RenderTexture(w, h, depth, format) { name = name, antiAliasing = 1 };
        rt.Create();
        return rt;
    }

    /// <summary>
    /// Composites the editor camera's render `sceneRT` with the preview room and the portal
    /// overlay into Output. The masking uses the frame recorded on the previous call. The
    /// cameras, the room and the portals are then updated for the next frame. The room model
    /// is looked up under `libraryFolder`.
    /// </summary>
    public void Update(Camera sceneCam, RenderTexture sceneRT, JObj scenario,
                       SelriliaScenarioPlayer player, Matrix4x4 sceneToWorld, string selected,
                       string libraryFolder, int modelLayer) {
        // Chosen once: the room layer avoids modelLayer, and the overlay layer avoids both.
        if (RoomLayer < 0) {
            RoomLayer = FreeLayer(modelLayer);
            OverlayLayer = FreeLayer(modelLayer, RoomLayer);
        }
        // A null Output tells the caller there is no preview this frame.
        if (RoomLayer < 0 || OverlayLayer < 0 || sceneCam == null || sceneRT == null) {
            Output = null;
            return;
        }
        int w = sceneRT.width, h = sceneRT.height;

        // Loaded lazily. Without the shader, the plain blit below is used on every call.
        if (composite == null) {
            var shader = Resources.Load<Shader>("SelriliaEditorPortalView");
            if (shader != null) {
                composite = new Material(shader) { name = "SelriliaEditorPortalView" };
                created.Add(composite);
            }
        }
        Output = Ensure(Output, w, h, RenderTextureFormat.Default, 0, "Scenario editor headset view");

        // Compositing needs a frame recorded by an earlier call and both preview textures, so the
        // first call always takes the plain path.
        if (composite != null && last.valid && roomRT != null && overlayRT != null) {
            composite.SetTexture("_RoomTex", roomRT);
            composite.SetTexture("_OverlayTex", overlayRT);
            composite.SetMatrix("_InvViewProj", last.invViewProj);
            composite.SetVector("_Eye", last.eye);
            composite.SetVector("_PortalMask", last.mask);
            composite.SetVector("_PortalPlane", last.plane);
            // Ghosting 0.6 applies only once a model room is built; it is 0 for the default box
            // and while a model still loads.
            composite.SetFloat("_RoomGhost", roomKey != null && roomKey.StartsWith("model:") && room != null ? 0.6f : 0f);
            Graphics.Blit(sceneRT, Output, composite);
        } else {
            Graphics.Blit(sceneRT, Output);
        }

        // Both cameras are made together, so overlayCam exists whenever roomCam does.
        if (roomCam == null) {
            roomCam = MakeCamera("Scenario preview room camera", RoomLayer,
                                 new Color(0.08f, 0.08f, 0.09f));
            overlayCam = MakeCamera("Scenario preview ring camera", OverlayLayer, new Color(0, 0, 0, 0));
        }
        roomRT = Ensure(roomRT, w, h, RenderTextureFormat.Default, 24, "Scenario preview room");
        // Half-float ARGB keeps the alpha of the transparent background, so only portal pixels
        // carry coverage.
        overlayRT = Ensure(overlayRT, w, h, RenderTextureFormat.ARGBHalf, 24, "Scenario preview rings");
        // Copying pose and projection makes the preview renders line up pixel for pixel with
        // sceneRT.
        foreach (var pc in new[] { roomCam, overlayCam }) {
            pc.transform.SetPositionAndRotation(sceneCam.transform.position,
                                                sceneCam.transform.rotation);
            pc.fieldOfView = sceneCam.fieldOfView;
            pc.nearClipPlane = sceneCam.nearClipPlane;
            pc.farClipPlane = sceneCam.farClipPlane;
            pc.aspect = sceneCam.aspect;
        }
        roomCam.targetTexture = roomRT;
        overlayCam.targetTexture = overlayRT;
        roomCam.enabled = HeadsetView;
        overlayCam.enabled = true;

        // Room and portals are updated before the mask, because UpdateMask reads the openness set
        // here and the room state.
        UpdateRoom(scenario, sceneToWorld, libraryFolder);
        UpdatePortals(scenario, player, sceneToWorld);

        var f = new Frame { valid = true, eye = sceneCam.transform.position };
        // The inverse view-projection maps clip space back to world space for the next call's
        // composite.
        f.invViewProj = (sceneCam.projectionMatrix * sceneCam.worldToCameraMatrix).inverse;
        // With no masking portal, plane stays zero and mask keeps its zero default.
        f.plane = Vector4.zero;
        MaskState = "";
        if (!HeadsetView) MaskPortalId = null;   // not looking: no portal is being viewed through
        if (HeadsetView) UpdateMask(scenario, player, sceneToWorld, selected, sceneCam.transform.position, ref f);
        last = f;
    }

    /// <summary>
    /// Object.Destroy takes effect at the end of the frame, so the quad's renderer can still be
    /// fetched and removed after the destroy call.
    /// </summary>
    private void DestroyPortal(Portal p) {
        if (p.quad != null) UnityEngine.Object.Destroy(p.quad);
        if (p.material != null) UnityEngine.Object.Destroy(p.material);
        if (p.sparks != null) {
            overlayRenderers.Remove(p.sparks.GetComponent<Renderer>());
            UnityEngine.Object.Destroy(p.sparks.gameObject);
        }
        if (p.quad != null) overlayRenderers.Remove(p.quad.GetComponent<Renderer>());
    }

    /// <summary>
    /// Render queue Transparent + 1000 is 4000. Both renderers start disabled; OnBeginCamera
    /// enables them only for the overlay camera.
    /// </summary>
    private Portal MakePortal(string id) {
        var p = new Portal();
        var shader = Shader.Find("Selrilia/PortalEntry");
        if (shader != null) {
            p.material = new Material(shader) { name = "SelriliaEditorPortal", renderQueue = (int)RenderQueue.Transparent + 1000 };
            p.material.SetFloat("_Window", 0f);
            p.material.SetFloat("_Spark", 1f);
            p.material.SetFloat("_Alpha", 1f);
            p.quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            p.quad.name = "Scenario preview portal " + id;
            // The collider is removed so the preview quad takes no part in physics or raycasts.
            UnityEngine.Object.Destroy(p.quad.GetComponent<Collider>());
            p.quad.transform.SetParent(host, false);
            var mr = p.quad.GetComponent<MeshRenderer>();
            mr.sharedMaterial = p.material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.enabled = false;
            p.quad.layer = OverlayLayer;
            overlayRenderers.Add(mr);
        }
        p.sparks = SelriliaPortalSparks.Create("Scenario preview sparks " + id);
        if (p.sparks != null) {
            p.sparks.transform.SetParent(host, false);
            p.sparks.gameObject.layer = OverlayLayer;
            var spr = p.sparks.GetComponent<Renderer>();
            spr.enabled = false;
            overlayRenderers.Add(spr);
        }
        return p;
    }

    // Scene yaw becomes a world heading by the rotation part of the scene->world matrix.
    private static Quaternion Heading(Matrix4x4 sceneToWorld, float yaw) {
        // Example: yaw 90 with an identity scene rotation gives a quarter turn about Y.
        return sceneToWorld.rotation * Quaternion.Euler(0f, yaw, 0f);
    }

    /// <summary>
    /// Brings portals in line with the scenario's portal elements and sets each one's animation,
    /// pose and sparks. Elements that share an id share one Portal, and the later element's pose
    /// wins.
    /// </summary>
    private void UpdatePortals(JObj scenario, SelriliaScenarioPlayer player, Matrix4x4 sceneToWorld) {
        var seen = new HashSet<string>();
        foreach (var e in scenario.Objects("elements")) {
            if (e.Str("type", "") != "portal") continue;
            string id = e.Str("id", "");
            seen.Add(id);
            Portal p;
            if (!portals.TryGetValue(id, out p)) portals[id] = p = MakePortal(id);
            // While editing, or when the player has no state for the id, a portal counts as open.
            var state = player.Playing ? player.State(id) : null;
            bool open = state == null || state.open;
            // Timestamps change only when the state flips. A new Portal starts with open false, so
            // it always eases open from zero.
            if (open != p.open) {
                p.open = open;
                if (open) p.openedAt = Time.unscaledTime; else p.closedAt = Time.unscaledTime;
            }
            // Smoothstep of the linear progress. 0.6 s after opening t = 0.5 and openness is 0.5;
            // at 0.3 s t = 0.25 and openness is 0.15625. Closing counts down from 1 over 1.5 s.
            float t = open
                ? Mathf.Clamp01((Time.unscaledTime - p.openedAt) / OpenSeconds)
                : 1f - Mathf.Clamp01((Time.unscaledTime - p.closedAt) / CloseSeconds);
            p.openness = t * t * (3f - 2f * t);

            var pose = PortalPose(scenario, player, e);
            var pos = pose.position;
            float yaw = pose.yaw;
            float radius = e.F("radius", 1f);

            var worldPos = sceneToWorld.MultiplyPoint3x4(pos);
            var rot = Heading(sceneToWorld, yaw);
            // The x component of the lossy scale stands for the uniform scene scale.
            float scaleFactor = sceneToWorld.lossyScale.x;
            if (p.quad != null) {
                p.quad.SetActive(p.openness > 0.001f);
                p.quad.transform.SetPositionAndRotation(worldPos, rot);
                // The quad side is the scaled diameter over 0.8: radius 1 at scale 1 gives 2.5.
                p.quad.transform.localScale = Vector3.one * (2f * radius * scaleFactor / 0.8f);
                // The floor of 0.001 keeps _Open above zero.
                p.material.SetFloat("_Open", Mathf.Max(p.openness, 0.001f));
            }
            // The spark ring follows openness with a floor of 0.01, and the last argument is 1
            // while open and 0 while closing.
            p.sparks?.Set(worldPos, rot,
                                Mathf.Max(0.01f, radius * p.openness * scaleFactor),
                                open ? 1f : 0f);
        }
        // ToList takes a copy first, so entries are removed from the dictionary outside its
        // enumeration.
        foreach (var id in portals.Keys.Where(k => !seen.Contains(k)).ToList()) {
            DestroyPortal(portals[id]);
            portals.Remove(id);
        }
    }

    // Where a portal's frame is. While playing, this is its live pose. While editing, it is
    // the declared pose. The yaw is the heading of the portal's forward direction.
    private static (Vector3 position, float yaw) PortalPose(JObj scenario, SelriliaScenarioPlayer player,
                                                            JObj e) {
        // Item1 is the position and Item2 the rotation. Forward (1,0,0) gives yaw 90, and (0,0,-1)
        // gives 180.
        var pose = player.Playing ? player.Pose(e) : SelriliaScenarioSchema.WorldPose(scenario, e, null);
        var heading = pose.Item2 * Vector3.forward;
        return (pose.Item1, Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg);
    }

    private static Vector3 Position(JObj e) {
        var p = e.Obj("transform").Obj("position");
        return new Vector3(p.F("x", 0), p.F("y", 0), p.F("z", 0));
    }

    /// <summary>Tells, per portal id, whether the viewer is on the far side of that portal.</summary>
    public Func<string, bool> ViewerCrossed { get; set; }

    /// <summary>Picks the one portal whose circle masks the current view. While the scenario
    /// plays, this is the first open portal. While editing, it is the selected portal, else
    /// the first. The frame gets its world disc (centre and radius) and its plane (facing, plus
    /// a mode: 3 when it leads to another scene, 2 when crossed, else 1).</summary>
    private void UpdateMask(JObj scenario, SelriliaScenarioPlayer player, Matrix4x4 sceneToWorld,
                            string selected, Vector3 eye, ref Frame f) {
        JObj masked = null;
        var candidates = scenario.Objects("elements").Where(x => x.Str("type", "") == "portal").ToList();
        // While playing, the editor selection is ignored, and portals with openness at or below
        // 0.001 are passed over.
        if (player.Playing)
            masked = candidates.FirstOrDefault(x => portals.TryGetValue(x.Str("id", ""), out var p)
                                                 && p.openness > 0.001f);
        else
            masked = candidates.FirstOrDefault(x => x.Str("id", "") == selected)
                     ?? candidates.FirstOrDefault();
        // While editing, the chosen portal can itself be closed; no portal then masks, and the
        // scene shows everywhere.
        if (masked == null || !portals.TryGetValue(masked.Str("id", ""), out var m) || m.openness <= 0.001f) {
            MaskPortalId = null;
            MaskState = candidates.Count == 0 ? "no portal: the scene shows everywhere"
                                              : "no open portal: the scene shows everywhere";
            if (roomKey != null && roomKey.StartsWith("model:"))
                MaskState += room != null ? " (the room model's edges over it)" : " (loading the room model…)";
            return;
        }
        string id = masked.Str("id", "");
        var maskPose = PortalPose(scenario, player, masked);
        var pos = maskPose.position;
        float yaw = maskPose.yaw;
        // World radius: radius 1, openness 0.5 and scene scale 2 give 1.
        float wr = masked.F("radius", 1f) * m.openness * sceneToWorld.lossyScale.x;
        var worldPos = sceneToWorld.MultiplyPoint3x4(pos);
        var facing = Heading(sceneToWorld, yaw) * Vector3.forward;
        // With ViewerCrossed unset, no portal counts as crossed.
        crossed = ViewerCrossed != null && ViewerCrossed(id);
        bool leads = SelriliaScenarioSchema.LeadsSomewhere(masked);
        f.mask = new Vector4(worldPos.x, worldPos.y, worldPos.z, wr);
        // The fourth component carries the mode, and leading elsewhere outranks crossed.
        f.plane = new Vector4(facing.x, facing.y, facing.z, leads ? 3f : crossed ? 2f : 1f);
        string name = masked.Str("name", "");
        MaskPortalId = id;
        MaskCrossed = crossed;
        if (leads) {
            MaskState = crossed
                ? "through \"" + name + "\": in the scene it leads to, the first one back through its ring"
                : "before \"" + name + "\": the scene it leads to shows through its ring";
            return;
        }
        MaskState = crossed
            ? "through \"" + name + "\": the room shows back through its ring"
            : "before \"" + name + "\": the scene shows only through its ring";
    }

    // The scene's preview room: a loaded model, or the placeholder box.
    private GameObject room;
    private string roomKey;
    private SelriliaGltf roomModel;
    private Task<(byte[] binary, string folder)> roomReading;
    public string RoomProblem { get; private set; }
    private Material fillMaterial, lineMaterial;
    private static readonly Color WireFill = new Color(0.055f, 0.065f, 0.08f), WireLine = new Color(0.55f, 0.72f, 0.8f);

    /// <summary>
    /// roomKey and RoomProblem stay untouched, so UpdateRoom alone decides when to rebuild.
    /// Clearing the renderer list keeps the callbacks off destroyed renderers.
    /// </summary>
    private void DestroyRoom() {
        if (room != null) UnityEngine.Object.Destroy(room);
        room = null;
        roomModel?.Destroy();
        roomModel = null;
        roomRenderers.Clear();
    }

    /// <summary>
    /// Out-of-range sizes are clamped: width 0.5 becomes 1 and height 12 becomes 10.
    /// </summary>
    private void UpdateRoom(JObj scenario, Matrix4x4 sceneToWorld, string libraryFolder) {
        var settings = scenario.Obj("settings") ?? new JObj();
        var spec = settings.Obj("previewRoom") ?? new JObj();
        string model = spec.Str("model", "");
        float w = Mathf.Clamp(spec.F("width", 6f), 1f, 60f);
        float d = Mathf.Clamp(spec.F("depth", 6f), 1f, 60f);
        float h = Mathf.Clamp(spec.F("height", 2.7f), 1.8f, 10f);
        // Width 6, depth 6 and height 2.7 give "box:6.00x6.00x2.70". Size changes below the second
        // decimal keep the same key and the same room.
        string key = model.Length > 0 ? "model:" + model : FormattableString.Invariant($"box:{w:F2}x{d:F2}x{h:F2}");

        if (key != roomKey) {
            roomKey = key;
            DestroyRoom();
            RoomProblem = null;
            // A read still running for the room before is dropped with it.
            roomReading = null;
            if (model.Length > 0) {
                string full = null;
                // A path that can't be combined or resolved leaves full null and is reported as
                // not found.
                try { full = string.IsNullOrEmpty(libraryFolder) ? null : Path.GetFullPath(Path.Combine(libraryFolder, model)); } catch (Exception) { }
                if (full == null || !File.Exists(full))
                    RoomProblem = "room model not found";
                else {
                    // Read on another thread so a large model doesn't stall the editor; the
                    // room is built on the first frame this method sees the read done.
                    roomReading = Task.Run(() => SelriliaGltf.ReadFile(full));
                }
            } else room = BuildDefaultRoom(w, d, h);
            if (room != null) RegisterRoom(room);
        }

        // IsCompleted is also true for a faulted task; Result then throws and the catch records
        // the error.
        if (roomReading != null && roomReading.IsCompleted) {
            try {
                var (binary, folder) = roomReading.Result;
                roomModel = SelriliaGltf.Build(binary, folder, "Scenario preview room model", RoomLayer);
                room = new GameObject("Scenario preview room");
                roomModel.Root.transform.SetParent(room.transform, false);
                RegisterRoom(room);
            } catch (Exception e) {
                // Task.Result wraps failures in an AggregateException, so its inner exception
                // carries the readable message.
                RoomProblem = (e is AggregateException ae ? ae.InnerException ?? ae : e).Message;
            }
            // A failed read is not retried until the room key changes.
            roomReading = null;
        }
        if (room == null) return;

        // The room stands at its set place and heading on the scene's floor, in scene units.
        var o = new Vector3(spec.F("x", 0f), settings.F("floorY", 0f), spec.F("z", 1f));
        room.transform.SetPositionAndRotation(sceneToWorld.MultiplyPoint3x4(o), Heading(sceneToWorld, spec.F("yaw", 0f)));
        // Scaling by the scene scale keeps room sizes in scene units.
        room.transform.localScale = Vector3.one * sceneToWorld.lossyScale.x;
    }

    /// <summary>
    /// Wireframe runs before SetLayer, so the edge children it adds land on the room layer too, and
    /// they are picked up by the renderer list. Inactive children are included.
    /// </summary>
    private void RegisterRoom(GameObject go) {
        go.transform.SetParent(host, false);
        Wireframe(go);
        SetLayer(go.transform, RoomLayer);
        roomRenderers.Clear();
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) {
            r.enabled = false;
            r.shadowCastingMode = ShadowCastingMode.Off;
            roomRenderers.Add(r);
        }
    }

    private Material WireMaterial(Color color, float offset) {
        // The shared wireframe shader, else URP's unlit one, with a depth offset.
        var wireShader = Resources.Load<Shader>("SelriliaPreviewWire");
        var m = new Material(wireShader != null ? wireShader : Shader.Find("Universal Render Pipeline/Unlit")) { name = "Preview room wire" };
        // Both colour names are set, so the colour reaches either the preview shader or the URP
        // unlit one.
        m.SetColor("_Color", color);
        m.SetColor("_BaseColor", color);
        m.SetFloat("_OffsetFactor", offset);
        // The fill material gets offset 1 and the line material offset 0.
        m.SetFloat("_OffsetUnits", offset);
        m.SetFloat("_Cull", (float)CullMode.Back);
        created.Add(m);
        return m;
    }

    // The room as a wireframe. Each mesh is filled with the dark face colour. A child line
    // mesh of its feature edges is drawn over it in the line colour.
    private void Wireframe(GameObject go) {
        // Made once and shared by every room built later.
        if (fillMaterial == null) fillMaterial = WireMaterial(WireFill, 1f);
        if (lineMaterial == null) lineMaterial = WireMaterial(WireLine, 0f);
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) {
            // Each material slot gets the fill material, with at least one slot.
            r.sharedMaterials = Enumerable.Repeat(fillMaterial, Mathf.Max(1, r.sharedMaterials.Length)).ToArray();
            var mesh = (r as SkinnedMeshRenderer)?.sharedMesh ?? r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null || r is SkinnedMeshRenderer) continue;   // skinned meshes get no edge lines
            // The mesh's own feature edges, at a 25-degree threshold.
            var lines = EdgeMesh(mesh, 25f);
            if (lines == null) continue;
            created.Add(lines);
            var child = new GameObject("Edges");
            child.transform.SetParent(r.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = lines;
            var mr = child.AddComponent<MeshRenderer>();
            mr.sharedMaterial = lineMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }
    }

    // The feature edges of a triangle mesh are the edges that bound only one face, those
    // shared by more than two, and those whose two faces turn by at least the threshold.
    // They are returned as a line-topology mesh in the source mesh's own space.
    private static Mesh EdgeMesh(Mesh mesh, float creaseDegrees) {
        // Vertices are welded by position first, so seams between materials don't count as edges.
        if (!mesh.isReadable) return null;
        // Positions are rounded to thousandths for welding, so (0.0004,0,0) merges with the
        // origin.
        var vertices = mesh.vertices;
        var ids = new Dictionary<Vector3Int, int>();
        var positions = new List<Vector3>();
        var weldOf = new int[vertices.Length];
        for (int i = 0; i < vertices.Length; i++) {
            var key = Vector3Int.RoundToInt(vertices[i] * 1000f);
            if (!ids.TryGetValue(key, out int id)) { id = positions.Count; positions.Add(vertices[i]); ids[key] = id; }
            weldOf[i] = id;
        }
        // Maps each welded edge to the normals of the faces that use it.
        var faces = new Dictionary<long, List<Vector3>>();
        for (int s = 0; s < mesh.subMeshCount; s++) {
            if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
            var tris = mesh.GetTriangles(s);
            for (int i = 0; i + 2 < tris.Length; i += 3) {
                int a = weldOf[tris[i]], b = weldOf[tris[i + 1]], c = weldOf[tris[i + 2]];
                // Faces that collapse after welding, or have near-zero area, add no edges.
                if (a == b || b == c || a == c) continue;
                var n = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                if (n.sqrMagnitude < 1e-12f) continue;
                n.Normalize();
                foreach (var e in new[] { (a, b), (b, c), (c, a) }) {
                    // The smaller index goes in the high 32 bits, so (7,3) and (3,7) both pack to
                    // (3 << 32) | 7.
                    long key = e.Item1 < e.Item2 ? ((long)e.Item1 << 32) | (uint)e.Item2 : ((long)e.Item2 << 32) | (uint)e.Item1;
                    if (!faces.TryGetValue(key, out var list)) faces[key] = list = new List<Vector3>(2);
                    list.Add(n);
                }
            }
        }
        // cos 25° ≈ 0.906. Two faces count as a crease when the absolute dot product of their
        // normals is below this, so faces folded back past 155° do not count.
        var cosine = Mathf.Cos(creaseDegrees * Mathf.Deg2Rad);
        var edges = new List<int>();
        foreach (var face in faces) {
            var list = face.Value;
            if (list.Count == 1 || (list.Count == 2 && Mathf.Abs(Vector3.Dot(list[0], list[1])) < cosine) || list.Count > 2) {
                edges.Add((int)(face.Key >> 32));
                edges.Add((int)(face.Key & 0xFFFFFFFF));
            }
        }
        if (edges.Count == 0) return null;
        var lines = new Mesh { name = mesh.name + " edges" };
        // More than 65535 welded positions need 32-bit indices.
        lines.indexFormat = positions.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        lines.SetVertices(positions);
        lines.SetIndices(edges, MeshTopology.Lines, 0, true, 0);
        lines.RecalculateBounds();
        return lines;
    }

    /// <summary>
    /// Creates the two directional lights once. Their culling masks limit them to the room layer,
    /// and neither casts shadows.
    /// </summary>
    private void EnsureRoomLights() {
        if (roomKeyLight != null) return;
        roomKeyLight = new GameObject("Scenario preview room light").AddComponent<Light>();
        roomKeyLight.transform.SetParent(host, false);
        roomKeyLight.type = LightType.Directional;
        roomKeyLight.intensity = 0.9f;
        roomKeyLight.color = new Color(1f, 0.96f, 0.9f);
        roomKeyLight.transform.rotation = Quaternion.Euler(60f, 25f, 0f);
        roomKeyLight.cullingMask = 1 << RoomLayer;
        roomKeyLight.shadows = LightShadows.None;
        roomFillLight = new GameObject("Scenario preview room fill light").AddComponent<Light>();
        roomFillLight.transform.SetParent(host, false);
        roomFillLight.type = LightType.Directional;
        roomFillLight.intensity = 0.45f;
        roomFillLight.transform.rotation = Quaternion.Euler(-30f, 200f, 0f);
        roomFillLight.cullingMask = 1 << RoomLayer;
        roomFillLight.shadows = LightShadows.None;
    }

    /// <summary>
    /// Emission is the base colour times the factor: 0.35 by default, 1.2 for glass and 1.6 for the
    /// lamp.
    /// </summary>
    private Material RoomMaterial(Color color, float emission = 0.35f) {
        var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        var m = new Material(shader) { name = "Preview room" };
        m.SetColor("_BaseColor", color);
        m.SetFloat("_Smoothness", 0.15f);
        m.SetFloat("_Metallic", 0f);
        m.SetColor("_EmissionColor", color * emission);
        m.EnableKeyword("_EMISSION");
        created.Add(m);
        return m;
    }

    /// <summary>
    /// A collider-free cube scaled so that size is its full extent around center in parent space.
    /// </summary>
    private GameObject Box(Transform parent, string name, Vector3 center, Vector3 size, Material mat) {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        go.transform.localScale = size;
        go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    /// <summary>
    /// A collider-free quad scaled to size in its local X and Y, placed and turned in parent space.
    /// </summary>
    private GameObject Panel(Transform parent, string name, Vector3 center, Quaternion rotation, Vector2 size, Material mat) {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = name;
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        go.transform.localRotation = rotation;
        go.transform.localScale = new Vector3(size.x, size.y, 1f);
        go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    /// <summary>
    /// The origin is the floor centre, and walls stand at ±w/2 and ±d/2. Fixed furniture sizes are
    /// capped so pieces fit narrow rooms.
    /// </summary>
    private GameObject BuildDefaultRoom(float w, float d, float h) {
        var go = new GameObject("Scenario preview room (default)");
        var t = go.transform;

        var floor = RoomMaterial(new Color(0.52f, 0.40f, 0.29f));
        var wall = RoomMaterial(new Color(0.82f, 0.80f, 0.76f));
        var wallAccent = RoomMaterial(new Color(0.62f, 0.68f, 0.72f));
        var ceiling = RoomMaterial(new Color(0.90f, 0.90f, 0.88f));
        var wood = RoomMaterial(new Color(0.45f, 0.31f, 0.20f));
        var fabric = RoomMaterial(new Color(0.33f, 0.39f, 0.48f));
        var accent = RoomMaterial(new Color(0.60f, 0.30f, 0.25f));
        var wood2 = RoomMaterial(new Color(0.55f, 0.42f, 0.32f));
        var glass = RoomMaterial(new Color(0.70f, 0.85f, 1.00f), 1.2f);
        var lampMat = RoomMaterial(new Color(1f, 0.97f, 0.88f), 1.6f);

        // Enclosure: floor, ceiling and four walls.
        Panel(t, "Floor", Vector3.zero, Quaternion.Euler(90, 0, 0), new Vector2(w, d), floor);
        Panel(t, "Ceiling", new Vector3(0f, h, 0f), Quaternion.Euler(-90, 0, 0), new Vector2(w, d), ceiling);
        Panel(t, "Wall front", new Vector3(0f, h / 2f, d / 2f), Quaternion.identity, new Vector2(w, h), wall);
        Panel(t, "Wall back", new Vector3(0f, h / 2f, -d / 2f), Quaternion.Euler(0, 180, 0), new Vector2(w, h), wall);
        Panel(t, "Wall right", new Vector3(w / 2f, h / 2f, 0f), Quaternion.Euler(0, 90, 0), new Vector2(d, h), wallAccent);
        Panel(t, "Wall left", new Vector3(-w / 2f, h / 2f, 0f), Quaternion.Euler(0, -90, 0), new Vector2(d, h), wall);

        // Skirting board and openings.
        Box(t, "Skirting front", new Vector3(0f, 0.05f, d / 2f - 0.01f), new Vector3(w, 0.10f, 0.02f), wood);
        Box(t, "Skirting back", new Vector3(0f, 0.05f, -d / 2f + 0.01f), new Vector3(w, 0.10f, 0.02f), wood);
        Box(t, "Skirting right", new Vector3(w / 2f - 0.01f, 0.05f, 0f), new Vector3(0.02f, 0.10f, d), wood);
        Box(t, "Skirting left", new Vector3(-w / 2f + 0.01f, 0.05f, 0f), new Vector3(0.02f, 0.10f, d), wood);
        Box(t, "Door", new Vector3(-w / 2f + 0.03f, 1.02f, -d / 2f + 1.0f), new Vector3(0.04f, 2.04f, 0.9f), wood2);
        Box(t, "Window", new Vector3(w / 2f - 0.03f, 1.5f, 0.3f), new Vector3(0.04f, 1.1f, 1.6f), glass);
        Box(t, "Ceiling light", new Vector3(0f, h - 0.03f, 0f), new Vector3(0.6f, 0.04f, 0.6f), lampMat);

        // Furniture, sized to fit the room.
        Box(t, "Rug", new Vector3(0f, 0.006f, -0.4f), new Vector3(Mathf.Min(2.4f, w - 1f), 0.012f, Mathf.Min(1.7f, d - 1f)), accent);
        // w = 6 gives a 2-wide sofa; w = 2 gives 0.8.
        var sofaWidth = Mathf.Min(2f, w - 1.2f);
        var seatY = 0.22f;
        Box(t, "Sofa seat", new Vector3(0f, seatY, -d / 2f + 0.5f), new Vector3(sofaWidth, 0.44f, 0.85f), fabric);
        Box(t, "Sofa back", new Vector3(0f, 0.6f, -d / 2f + 0.15f), new Vector3(sofaWidth, 0.55f, 0.2f), fabric);
        Box(t, "Sofa arm left", new Vector3(-sofaWidth / 2f + 0.1f, 0.55f, -d / 2f + 0.5f), new Vector3(0.2f, 0.25f, 0.85f), fabric);
        Box(t, "Sofa arm right", new Vector3(sofaWidth / 2f - 0.1f, 0.55f, -d / 2f + 0.5f), new Vector3(0.2f, 0.25f, 0.85f), fabric);
        var tableC = new Vector3(w / 2f - 0.9f, 0f, d / 2f - 0.8f);
        Box(t, "Table top", tableC + new Vector3(0, 0.73f, 0f), new Vector3(1.2f, 0.04f, 0.7f), wood);
        foreach (var leg in new[] { new Vector3(-0.55f, 0, -0.3f), new Vector3(0.55f, 0, -0.3f),
                                    new Vector3(-0.55f, 0, 0.3f), new Vector3(0.55f, 0, 0.3f) })
            Box(t, "Table leg", tableC + leg + new Vector3(0, 0.36f, 0f), new Vector3(0.05f, 0.72f, 0.05f), wood);
        var shelfC = new Vector3(-w / 2f + 0.2f, 0f, d / 2f - 1.2f);
        Box(t, "Shelf", shelfC + new Vector3(0, 0.9f, 0f), new Vector3(0.35f, 1.8f, 0.9f), wood);
        // Book rows sit at heights 0.57, 1.02 and 1.47.
        for (int i = 1; i <= 3; i++)
            Box(t, "Books", shelfC + new Vector3(0.05f, (0.45f * i) + 0.12f, 0f), new Vector3(0.25f, 0.22f, 0.7f), wallAccent);
        return go;
    }

    /// <summary>
    /// The values the composite material reads; valid separates a recorded frame from the default.
    /// </summary>
    private struct Frame {
        public bool valid;
        public Matrix4x4 invViewProj;
        public Vector3 eye;
        public Vector4 mask, plane;
    }
}
