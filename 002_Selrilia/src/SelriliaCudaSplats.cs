using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

/// <summary>
/// Gaussian splats drawn by a native CUDA rasterizer on Direct3D 12. Each camera gets its own color and
/// depth textures from the plugin and a ring of view parameters that the render event reads.
/// Large .rad scenes are streamed to the plugin in blocks while they decode.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(SelriliaSplatManager))]
public class SelriliaCudaSplats : MonoBehaviour
{
    public static SelriliaCudaSplats Instance { get; private set; }

    // Splats composite into any camera opted in: the VR eyes, but also the quest cameras that exist
    // only when a bonus screen (mini-map, scope, editor coverage) is on. Objects that must stay out
    // of a screen keep false. Last writer per camera wins, so take it over on the frame that sets it.
    private static readonly HashSet<Camera> extraCameras = new HashSet<Camera>();
    public static void SetExtraCamera(Camera cam, bool on)
    {
        if (cam == null) return;
        // Adding a camera twice or removing one that is absent is harmless.
        if (on) extraCameras.Add(cam); else extraCameras.Remove(cam);
    }
    public static bool DrawsFor(Camera cam) => cam != null && extraCameras.Contains(cam);

    /// <summary>Splat depth as the eye sees it, null when the camera has no view. Held by each eye's CameraView, so the two eyes never share one depth texture.</summary>
    public Texture DepthOf(Camera cam) => cam != null && views.TryGetValue(cam, out var view) ? view.depth : null;
    public static bool DepthCompositing { get; set; }

    public static bool Active => Instance != null && Instance.enabledByUser && Instance.available;

    const string Dll = "SelriliaCudaSplat";

    [DllImport(Dll)] static extern int kcs_init();
    [DllImport(Dll)] static extern int kcs_get_error(byte[] buf, int size);
    [DllImport(Dll)] static extern IntPtr kcs_get_render_event_func();
    [DllImport(Dll)] static extern int kcs_get_event_id();

    [DllImport(Dll)] static extern int kcs_add_scene(IntPtr pos, IntPtr scale, IntPtr rot, IntPtr color, IntPtr sh, int count, int shStride);
    [DllImport(Dll)] static extern void kcs_remove_scene(int id);
    [DllImport(Dll)] static extern void kcs_set_scene(int id, ref Matrix4x4 localToWorld, int visible);

    [DllImport(Dll)] static extern int kcs_create_view(int width, int height, out IntPtr colorTex, out IntPtr depthTex);
    [DllImport(Dll)] static extern void kcs_destroy_view(int id);
    [DllImport(Dll)] static extern int kcs_get_stats(float[] stats);

    // Must equal the size of ViewParams; Awake refuses a plugin that disagrees.
    [DllImport(Dll)] static extern int kcs_get_params_size();

    [DllImport(Dll)] static extern int kcs_add_scene_lod(IntPtr pos, IntPtr scale, IntPtr rot, IntPtr color, IntPtr sh,
        int count, int shStride, IntPtr childCount, IntPtr childStart);
    [DllImport(Dll)] static extern void kcs_set_lod(int budget, float pixelAngle);

    [DllImport(Dll)] static extern int kcs_add_scene_streaming(int count, int shStride, int hasLod);
    [DllImport(Dll)] static extern int kcs_upload_range(int id, IntPtr pos, IntPtr scale, IntPtr rot, IntPtr color,
        IntPtr sh, IntPtr childCount, IntPtr childStart, int start, int n);
    [DllImport(Dll)] static extern int kcs_get_lod_stats(float[] stats);

    const int StreamBlock = 1 << 18;

    /// <summary>Turns the reveal effect for newly loaded splats on or off.</summary>
    [DllImport(Dll)] static extern void kcs_set_reveal(int on);

    [DllImport(Dll)] static extern void kcs_set_reveal_view(int id, [In] float[] pos, [In] float[] dir, float tanHalf);

    /// <summary>0 no restriction, 1 side A, 2 side B. The shader discards splat pixels on the wrong side,
    /// so one loaded splat presents as two rooms, one per approach.</summary>
    [DllImport(Dll)] static extern void kcs_set_scene_side(int id, int side);

    /// <summary>Which side a splat shows on and from which direction it hides, keyed by asset path
    /// because every splat gets a GameObject however it is loaded. Shared scenes must set one entry
    /// per portal; assigning a second side overwrites the first. 0 clears the restriction.</summary>
    public void SetSide(string path, int side)
    {
        if (string.IsNullOrEmpty(path)) return;
        if (side == 0) sides.Remove(path); else sides[path] = side;
    }

    private readonly Dictionary<string, int> sides = new Dictionary<string, int>();
    private readonly Dictionary<int, int> appliedSides = new Dictionary<int, int>();

    /// <summary>Which side each rendering camera views from, and the portal mask behind it.
    /// Null leaves every camera unmasked.</summary>
    public static System.Func<Camera, PortalMask> PortalFor { get; set; }

    public struct PortalMask
    {
        /// <summary>0 discards nothing (mini-map, coverage cameras); 1 or 2 is the viewer sitting
        /// on that side, and the shader asks the mask for the opposite one.</summary>
        public int viewerSide;
        public Vector3 center, normal;
        public float radius;
    }

    public string Status { get; private set; } = "";
    public bool Available => available;
    public bool EnabledByUser => enabledByUser;
    public float LodCutMs { get; private set; }
    public int LodCutSplats { get; private set; }

    public int LodBudget { get; private set; } = 4_000_000;

    /// <summary>Splats a frame may draw, clamped to 250,000 .. 50,000,000. The LoD selection cuts
    /// the scene down to this budget.</summary>
    public void SetLodBudget(int splats)
    {
        // For example, a request for 100,000 becomes 250,000.
        LodBudget = Mathf.Clamp(splats, 250_000, 50_000_000);
        if (available) kcs_set_lod(LodBudget, 0f);
    }

    bool enabledByUser = true, pairEyes = true, revealOnLoad = true;

    bool available;

    struct ViewParams
    {
        public int view, shDegree, gammaToLinear, depthEnabled;
        public float depthAlpha;
        public float p00;
        public int frame, rig;
        public Matrix4x4 worldToView;
        public Matrix4x4 projGpu;
        public Matrix4x4 rigCullVP;
        public Vector4 rigCenter;   // xyz rig position
        public int foveated;
        public float tanHalfFov;
        public float pad0, pad1;
        // The other eye's projection for the pair kernel: the two frusta differ.
        public int pairView; public float pairP00; public float pad2, pad3;
        public Matrix4x4 pairWorldToView;
        public Matrix4x4 pairProjGpu;
        // Which side of the portals this eye looks from, and the portal mask behind it.
        public int portalSide; public float portalPad0, portalPad1, portalPad2;
        public Vector4 portalCenter;   // xyz world position, .w radius
        public Vector4 portalNormal;   // the opposite portal's outward normal
    }

    readonly Dictionary<SelriliaSplatManager.SplatHandle, int> scenes = new Dictionary<SelriliaSplatManager.SplatHandle, int>();

    public class CameraView
    {
        public int id, width, height;
        public bool foveated;
        public float tanHalfFov;
        public Texture2D color, depth;
        public IntPtr paramRing;
        public int ringIndex;
    }

    readonly Dictionary<Camera, CameraView> views = new Dictionary<Camera, CameraView>();

    // One slot per possible frame in flight, so that recording several frames ahead cannot hand a
    // queued pass the next slot's parameters.
    const int RingSlots = 8;

    public static IntPtr RenderEventFunc { get; private set; }
    public static int EventId { get; private set; }

    void Awake()
    {
        // The last instance to wake becomes Instance. OnDestroy clears it only if it is still this
        // one.
        Instance = this;

        // Command-line escape hatches, evaluated before anything opens the device.
        // --selrilia-cuda=0           do not draw through CUDA, gsplat draws the splats
        foreach (var arg in Environment.GetCommandLineArgs())
        {
            // Later arguments override earlier ones, so --selrilia-cuda=1 can undo --selrilia-cuda=0.
            if (arg == "--selrilia-cuda=0") enabledByUser = false;
            else if (arg == "--selrilia-cuda-pair=0") pairEyes = false;
            else if (arg == "--selrilia-reveal=0") revealOnLoad = false;
            else if (arg == "--selrilia-cuda=1") enabledByUser = true;
        }

        manager = GetComponent<SelriliaSplatManager>();
        // Without Direct3D 12, available stays false and gsplat draws every splat.
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D12)
        {
            Status = "needs Direct3D 12";
            return;
        }

        try
        {
            available = kcs_init() != 0;
            // ViewParams is copied byte for byte into the plugin's ring, so its field order and
            // its padding fields have to match the native struct. Adding, removing or reordering a
            // field changes this size and makes Awake refuse the plugin.
            if (available && kcs_get_params_size() != Marshal.SizeOf(typeof(ViewParams)))
            {
                available = false;
                Status = "SelriliaCudaSplat.dll does not match this build";
            }
            if (available)
            {
                RenderEventFunc = kcs_get_render_event_func();
                EventId = kcs_get_event_id();
                foreach (var arg in Environment.GetCommandLineArgs())
                    if (arg.StartsWith("--selrilia-lod-budget=", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(arg.Substring("--selrilia-lod-budget=".Length), out var b)) LodBudget = b;
                kcs_set_lod(LodBudget, 0f);
                kcs_set_reveal(revealOnLoad ? 1 : 0);
            }
            // Keeps the mismatch message if one was already set.
            if (Status.Length == 0) Status = available ? "ready" : LastError();
        }
        catch (Exception e)
        {
            // A missing plugin or entry point throws into this catch. The component then stays
            // unavailable.
            available = false;
            Status = e.Message;
        }
        Debug.Log("[SelriliaCudaSplats] CUDA rasterizer " + (available ? "available" : "unavailable") + ": " + Status);
    }

    SelriliaSplatManager manager;

    void OnEnable()
    {
        if (manager == null) manager = GetComponent<SelriliaSplatManager>();
        manager.SplatLoaded += OnSplatLoaded;
        manager.SplatUnloaded += OnSplatUnloaded;
    }

    void OnDisable()
    {
        if (manager == null) return;
        manager.SplatLoaded -= OnSplatLoaded;
        manager.SplatUnloaded -= OnSplatUnloaded;
    }

    void OnDestroy()
    {
        foreach (var id in scenes.Values) kcs_remove_scene(id);
        scenes.Clear();
        foreach (var v in views.Values) ReleaseView(v);
        views.Clear();
        if (Instance == this) Instance = null;
    }

    public void SetEnabled(bool on)
    {
        if (on == enabledByUser) return;
        enabledByUser = on;
        // Turning CUDA off gives each splat back to its gsplat renderer. A .rad scene has no such
        // renderer, so it stays hidden.
        foreach (var h in manager.Loaded)
        {
            if (on && available) Upload(h);
            else if (h.Renderer != null) h.Renderer.enabled = true;
            else if (h.IsRad) Debug.LogWarning("[SelriliaCudaSplats] " + h.Path + ": .rad scenes need CUDA, hidden until it is back on");
        }
        // The plugin's scenes are dropped whenever CUDA does not draw.
        if (!on || !available)
        {
            foreach (var id in scenes.Values) kcs_remove_scene(id);
            scenes.Clear();
        }
        Debug.Log("[SelriliaCudaSplats] " + (on ? "CUDA rasterizer" : "gsplat") + " draws the splats");
    }

    /// Where the reveal of a freshly loaded splat starts, keyed by asset path. Consumed by the next
    /// LateUpdate that sees the splat's scene.
    readonly Dictionary<string, (Vector3 pos, Vector3 dir, float tanHalf)> revealViews =
        new Dictionary<string, (Vector3, Vector3, float)>(StringComparer.OrdinalIgnoreCase);

    public void SetRevealView(string path, Vector3 position, Vector3 direction, float tanHalf) =>
        revealViews[path] = (position, direction, tanHalf);

    // Every splat gets a renderer, .ply or .rad, so every splat reaches Upload() below.
    void OnSplatLoaded(SelriliaSplatManager.SplatHandle handle)
    {
        if (Active) Upload(handle);
    }

    void OnSplatUnloaded(string path)
    {
        // Iterates over a copy because removing entries while enumerating the dictionary would
        // throw. Every handle with this path is removed.
        foreach (var kv in new List<KeyValuePair<SelriliaSplatManager.SplatHandle, int>>(scenes))
        {
            if (!string.Equals(kv.Key.Path, path, StringComparison.OrdinalIgnoreCase)) continue;
            kcs_remove_scene(kv.Value);
            scenes.Remove(kv.Key);
        }
    }

    void Upload(SelriliaSplatManager.SplatHandle handle)
    {
        // Each handle is uploaded at most once, so repeated load events or SetEnabled calls do
        // nothing for it.
        if (scenes.ContainsKey(handle)) return;

        // .rad scenes are streamed; other assets go up in one piece below, and a rejection leaves the
        // splat to gsplat.
        if (handle.IsRad)
        {
            if (handle.Rad != null)
            {
                // An already-open file is not read twice.
                var preopened = handle.Rad;
                // The field is cleared before streaming because StreamRad disposes the file. A
                // later Upload, such as after SetEnabled turns CUDA off and on, opens the file
                // again through ReloadRad.
                handle.Rad = null;
                StreamRad(handle, preopened);
            }
            else ReloadRad(handle);
            return;
        }

        if (!(handle.Asset is Gsplat.GsplatAssetUncompressed a) || a.Positions == null || a.Positions.Length == 0)
        {
            Debug.LogWarning("[SelriliaCudaSplats] " + handle.Path + ": only uncompressed splats can use CUDA, " +
                             "gsplat draws it");
            return;
        }

        int count = a.Positions.Length;
        // This is SH elements per splat. For example, 45,000 SH values over 1,000 splats gives a
        // stride of 45. It is 0 when there are no SHs.
        int shStride = a.SHs != null && count > 0 ? a.SHs.Length / count : 0;

        // The arrays stay pinned so the collector cannot move them while the plugin copies from
        // them. When shStride is 0, the SH entry is a default handle that is never allocated, so
        // the loop that frees the handles skips it.
        var pin = new GCHandle[]
        {
            GCHandle.Alloc(a.Positions, GCHandleType.Pinned),
            GCHandle.Alloc(a.Scales, GCHandleType.Pinned),
            GCHandle.Alloc(a.Rotations, GCHandleType.Pinned),
            GCHandle.Alloc(a.Colors, GCHandleType.Pinned),
            shStride > 0 ? GCHandle.Alloc(a.SHs, GCHandleType.Pinned) : default
        };
        int cudaId;
        try
        {
            cudaId = kcs_add_scene(pin[0].AddrOfPinnedObject(), pin[1].AddrOfPinnedObject(),
                pin[2].AddrOfPinnedObject(), pin[3].AddrOfPinnedObject(),
                shStride > 0 ? pin[4].AddrOfPinnedObject() : IntPtr.Zero, count, shStride);
        }
        finally
        {
            foreach (var p in pin) if (p.IsAllocated) p.Free();
        }

        if (cudaId == 0)
        {
            Status = LastError();
            Debug.LogWarning("[SelriliaCudaSplats] upload failed, gsplat draws " + handle.Path + ": " + Status);
            return;
        }
        scenes[handle] = cudaId;
        // CUDA owns the draw from here; the prefab's own renderer would only draw the same splats again.
        if (handle.Renderer != null) handle.Renderer.enabled = false;
        Debug.Log($"[SelriliaCudaSplats] {a.name}: {count:N0} splats uploaded to CUDA (SH stride {shStride})");
    }

    int depthRequestedUntil = -1;

    void StreamRad(SelriliaSplatManager.SplatHandle handle, SelriliaRad.File file)
    {
        int total = file.Count;
        int cudaId = kcs_add_scene_streaming(total, file.ShStride, file.HasLod ? 1 : 0);
        if (cudaId == 0)
        {
            Status = LastError();
            Debug.LogWarning("[SelriliaCudaSplats] " + handle.Path + ": " + Status);
            file.Dispose();
            return;
        }
        // The scene is registered before any data arrives. A duplicate Upload returns early, and
        // an unload can remove the scene while its nodes are still streaming.
        scenes[handle] = cudaId;
        handle.StreamProgress = 0f;

        // The arrays are owned by the file and live until Dispose.
        IntPtr pos = file.Positions, scale = file.Scales, rot = file.Rotations, color = file.Colors, sh = file.SHs;
        IntPtr childCount = file.ChildCounts, childStart = file.ChildStarts;
        string name = Path.GetFileName(handle.Path);

        // Nodes land in file order as they are decoded; everything not yet uploaded simply contributes
        // nothing to the cut.
        Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            int uploaded = 0;
            try
            {
                // Copies at most StreamBlock splats per call. For example, 600,000 decoded nodes
                // go up as 262,144, 262,144 and 75,712.
                while (uploaded < total)
                {
                    // Only nodes that are already decoded are copied.
                    int decoded = file.Decoded;
                    if (decoded > uploaded)
                    {
                        int block = Math.Min(StreamBlock, decoded - uploaded);
                        // When the plugin rejects a range, streaming stops and whatever was
                        // uploaded so far stays in the scene.
                        if (kcs_upload_range(cudaId, pos, scale, rot, color, sh, childCount, childStart, uploaded, block) == 0) break;
                        uploaded += block;
                        // This is written from the worker thread.
                        handle.StreamProgress = (float)uploaded / total;
                    }
                    else if (file.Failed)
                    {
                        // Not silent: a truncated file leaves part of the scene missing.
                        Debug.LogWarning($"[SelriliaCudaSplats] {name}: read stopped at {uploaded:N0} / {total:N0} splats: {file.Error}");
                        break;
                    }
                    else Thread.Sleep(4);
                }
                // This logs only when every node arrived. Partial loads are reported by the
                // warnings above.
                if (uploaded >= total) Debug.Log($"[SelriliaCudaSplats] {name}: {total:N0} LoD nodes streamed to CUDA in {sw.ElapsedMilliseconds} ms " +
                    $"(SH stride {file.ShStride}, budget {LodBudget:N0} splats)");
            }
            finally
            {
                // The file is released on the worker thread on every exit path, including a break.
                // The pointers taken above are not valid after this.
                file.Dispose();
            }
        });
    }

    async void ReloadRad(SelriliaSplatManager.SplatHandle handle)
    {
        try
        {
            // No open file was handed over, so open and decode it here.
            var file = SelriliaRad.Open(handle.Path, manager.shDegree, handle.Coordinates);
            var decoding = file.StartDecoding();
            while (file.Count == 0 && !decoding.IsCompleted) await Task.Delay(10);

            // The await may resume after the component was destroyed, CUDA was switched off, the
            // object was unloaded, or another path already uploaded the scene. In each case the
            // file is released here.
            if (this == null || !Active || handle.GameObject == null || scenes.ContainsKey(handle) || file.Count == 0)
            {
                file.Dispose();
                return;
            }
            StreamRad(handle, file);
        }
        catch (Exception e) { Debug.LogWarning("[SelriliaCudaSplats] " + handle.Path + ": " + e.Message); }
    }

    float nextStats;

    void LateUpdate()
    {
        // A camera destroyed since its last frame, such as a bonus screen's, leaves its view
        // behind: released here rather than at the component's end.
        foreach (var gone in new List<Camera>(views.Keys))
            if (gone == null) { ReleaseView(views[gone]); views.Remove(gone); }
        if (!Active) return;

        // Uses unscaled time so the two-second report continues while the game is paused.
        if (Time.unscaledTime >= nextStats)
        {
            nextStats = Time.unscaledTime + 2f;
            // lodStats[0] is the cut time in ms and lodStats[1] is the number of splats in the
            // cut. Both read as 0 when the plugin reports no cut.
            bool cutVisible = kcs_get_lod_stats(lodStats) > 0;
            LodCutMs = cutVisible ? lodStats[0] : 0f;
            LodCutSplats = cutVisible ? (int)lodStats[1] : 0;
            if (kcs_get_stats(stats) > 0)
                Debug.Log(FormattableString.Invariant(
                          $"[SelriliaCudaPerf] views={stats[7]:F0} frame={stats[0]:F2} pre={stats[1]:F2} scan={stats[2]:F2} sort={stats[3]:F2} render={stats[4]:F2} view={stats[5]:F2} keys={stats[6]:F1}M")
                      + (cutVisible ? FormattableString.Invariant($" lodcut={LodCutSplats / 1e6:F2}M in {LodCutMs:F0}ms") : "")
                      + FormattableString.Invariant($" | fencewait={stats[8]:F2} rt: view={stats[9]:F2} framestage={stats[10]:F2} count={stats[11]:F2} end={stats[12]:F2}"));
        }

        bool visible = manager.Visible;
        foreach (var kv in scenes)
        {
            var go = kv.Key.GameObject;
            if (go == null) continue;
            Matrix4x4 l2w = go.transform.localToWorldMatrix;
            // The transform and visibility are sent every frame, and a hidden manager hides every
            // scene.
            kcs_set_scene(kv.Value, ref l2w, visible && go.activeInHierarchy ? 1 : 0);

            // Which side this splat shows on, and from where it hides; sent only when it changes.
            int side = sides.TryGetValue(kv.Key.Path, out var s) ? s : 0;
            int applied;
            // A scene id seen for the first time always gets one call, even for side 0.
            if (!appliedSides.TryGetValue(kv.Value, out applied) || applied != side)
            {
                appliedSides[kv.Value] = side;
                kcs_set_scene_side(kv.Value, side);
            }
            // Each reveal view is used once, by the first scene whose path matches, compared
            // without case.
            if (revealViews.Count > 0 && revealViews.TryGetValue(kv.Key.Path, out var rv))
            {
                revealViews.Remove(kv.Key.Path);
                kcs_set_reveal_view(kv.Value, new[] { rv.pos.x, rv.pos.y, rv.pos.z },
                                              new[] { rv.dir.x, rv.dir.y, rv.dir.z }, rv.tanHalf);
            }
        }
    }

    /// Write this camera's view parameters into the next slot of its ring, creating the view
    /// when its size changed.
    public CameraView PrepareCamera(Camera cam, bool depthEnabled, float depthAlpha)
    {
        // Returns null when CUDA is inactive, no scene is uploaded, or the camera draws straight
        // to the screen. Callers must skip the pass in that case.
        if (!Active || scenes.Count == 0 || cam.targetTexture == null) return null;

        int w = cam.pixelWidth, h = cam.pixelHeight;

        // Foveated eyes render at the rig's eye resolution rather than the camera's own.
        var q = cam.transform.parent != null ? cam.transform.parent.GetComponent<Selrilia.VR.SelriliaStereoCameraRig>() : null;
        bool foveated = q != null && q.foveated && (cam == q.leftEyeCamera || cam == q.rightEyeCamera);
        if (foveated) { w = q.eyeWidth; h = q.eyeHeight; }

        // A size change, such as toggling foveation, replaces the view, and the old view's
        // textures are released first.
        if (!views.TryGetValue(cam, out var view) || view.width != w || view.height != h)
        {
            if (view != null) ReleaseView(view);
            view = CreateView(w, h);
            // The released view must not stay in the map to be released again.
            if (view == null) { views.Remove(cam); return null; }
            views[cam] = view;
        }

        view.foveated = foveated;
        view.tanHalfFov = foveated ? Mathf.Tan(q.fieldOfView * 0.5f * Mathf.Deg2Rad) : 0f;

        Transform rig = cam.transform.parent != null ? cam.transform.parent : cam.transform;
        var qr = rig.GetComponent<Selrilia.VR.SelriliaStereoCameraRig>();
        // Widens the culling frustum by 10 degrees and caps it at 170 degrees so the perspective
        // stays finite. For example, 90 becomes 100 and 165 becomes 170.
        float cullFov = Mathf.Min(170f, (qr != null ? qr.fieldOfView : cam.fieldOfView) + 10f);
        var vp = new ViewParams
        {
            frame = Time.frameCount,
            rig = rig.GetInstanceID(),
            rigCullVP = Matrix4x4.Perspective(cullFov, cam.aspect, cam.nearClipPlane, cam.farClipPlane)
                        * (Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * rig.worldToLocalMatrix),
            rigCenter = rig.position,
            foveated = view.foveated ? 1 : 0,
            tanHalfFov = view.tanHalfFov,
            view = view.id,
            shDegree = manager.shDegree,
            gammaToLinear = manager.gammaToLinear ? 1 : 0,
            depthEnabled = depthEnabled || DepthCompositing || Time.frameCount <= depthRequestedUntil ? 1 : 0,
            depthAlpha = depthAlpha,
            p00 = cam.projectionMatrix.m00,
            worldToView = cam.worldToCameraMatrix,
            projGpu = GL.GetGPUProjectionMatrix(cam.projectionMatrix, true),
            pairView = -1
        };

        // Portal geometry, not pixels: the mask is computed from the portal's position, normal and radius.
        if (PortalFor != null)
        {
            var m = PortalFor(cam);
            // Any other viewerSide leaves portalSide at 0, which means no mask for this camera.
            if (m.viewerSide == 1 || m.viewerSide == 2)
            {
                vp.portalSide = m.viewerSide;
                vp.portalCenter = new Vector4(m.center.x, m.center.y, m.center.z, m.radius);
                vp.portalNormal = m.normal;
            }
        }

        // The left eye's pass also carries the right eye's view, so both eyes can be rendered together.
        if (pairEyes && q != null && cam == q.leftEyeCamera && q.rightEyeCamera != null &&
            views.TryGetValue(q.rightEyeCamera, out var other) && other.foveated == view.foveated)
        {
            var cam2 = q.rightEyeCamera;
            vp.pairView = other.id;
            vp.pairP00 = cam2.projectionMatrix.m00;
            vp.pairWorldToView = cam2.worldToCameraMatrix;
            vp.pairProjGpu = GL.GetGPUProjectionMatrix(cam2.projectionMatrix, true);
        }

        // The index moves forward before the write, so CurrentParams points at the slot just
        // filled. PrepareCamera has to run before CurrentParams for that frame. After slot 7 the
        // index wraps back to slot 0.
        view.ringIndex = (view.ringIndex + 1) % RingSlots;
        // Byte offset of the slot is ringIndex times the struct size. For example, slot 3 starts
        // at paramRing plus three struct sizes.
        IntPtr slot = (IntPtr)((long)view.paramRing + (long)view.ringIndex * Marshal.SizeOf(typeof(ViewParams)));
        // No old contents need freeing here, because ViewParams holds only value fields.
        Marshal.StructureToPtr(vp, slot, false);
        return view;
    }

    /// <summary>
    /// Keep splat depth enabled for the given number of frames from now.
    /// </summary>
    public void RequestDepth(int frames)
    {
        // Max keeps a shorter request from cutting short a longer one. For example, at frame 100,
        // RequestDepth(30) holds until frame 130, and a later RequestDepth(5) at frame 110 leaves
        // it at 130.
        depthRequestedUntil = Mathf.Max(depthRequestedUntil, Time.frameCount + frames);
    }

    /// Pointer to the current slot of this view's parameter ring.
    public static IntPtr CurrentParams(CameraView view)
    {
        // Returns the slot that PrepareCamera filled most recently, not a new one.
        return (IntPtr)((long)view.paramRing + (long)view.ringIndex * Marshal.SizeOf(typeof(ViewParams)));
    }

    CameraView CreateView(int w, int h)
    {
        int id = kcs_create_view(w, h, out IntPtr colorTex, out IntPtr depthTex);
        if (id == 0)
        {
            Status = LastError();
            Debug.LogWarning($"[SelriliaCudaSplats] view {w}x{h} failed: {Status}");
            return null;
        }

        // These wrap textures that the plugin created. The native resources go away with
        // kcs_destroy_view, not with Destroy.
        var color = Texture2D.CreateExternalTexture(w, h, TextureFormat.RGBAHalf, false, true, colorTex);
        var depth = Texture2D.CreateExternalTexture(w, h, TextureFormat.RFloat, false, true, depthTex);

        return new CameraView
        {
            id = id, width = w, height = h,
            color = color, depth = depth,
            paramRing = Marshal.AllocHGlobal(RingSlots * Marshal.SizeOf(typeof(ViewParams)))
        };
    }

    static void ReleaseView(CameraView v)
    {
        if (v == null) return;
        if (v.color != null) Destroy(v.color);
        if (v.depth != null) Destroy(v.depth);
        kcs_destroy_view(v.id);
    }

    static string LastError()
    {
        var buf = new byte[512];
        try
        {
            int n = kcs_get_error(buf, buf.Length);
            // The length is capped at 511 bytes, however long the plugin reports the message to
            // be.
            return System.Text.Encoding.UTF8.GetString(buf, 0, Math.Min(n, buf.Length - 1));
        }
        catch (Exception e) { return e.Message; }
    }

    readonly float[] stats = new float[13];
    readonly float[] lodStats = new float[2];
}
