/*
 * Loads Gaussian splat files from disk into the scene and removes them again, driven by startup
 * entries, command-line arguments, a polled watch folder, hotkeys and public calls. Each request
 * is resolved to a full path that keys both the in-flight set and the loaded dictionary. Repeated
 * requests for one file therefore share a handle, and an unload during a background decode
 * discards its result. PLY and SPZ files are decoded on a worker thread into a GsplatAsset drawn
 * by a GsplatRenderer, and PLY files can first be trimmed to a splat budget by a pre-pass over the
 * file. Loaded .rad files are opened for streaming instead, and diagnostics read the GPU sort
 * buffers back into the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using Gsplat;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// 
/// Loads .ply / .spz / .rad Gaussian Splat assets at runtime and tears them down again on demand.
/// 
/// Trigger a load/unload from anywhere by calling LoadAsync / Unload, or zero-code through the
/// watch folder: copy a splat into StreamingAssets/Splats and it loads, delete it and it unloads.
/// 
[DisallowMultipleComponent]
public class SelriliaSplatManager : MonoBehaviour
{
    /// <summary>
    /// Inspector description of one file to load in Start, with its placement relative to the rig
    /// (or the world when no rig is used).
    /// </summary>
    [Serializable]
    public class SplatEntry
    {
        [Tooltip("Absolute path, or relative to StreamingAssets")]
        public string path = "";
        public bool loadOnStart = true;
        public Vector3 position = Vector3.zero;
        public Vector3 eulerAngles = Vector3.zero;
        /// <summary>
        /// Clamped to at least 0.0001 when applied, so 0 or a negative value gives a tiny splat
        /// rather than a degenerate transform.
        /// </summary>
        public float scale = 1f;

        [Tooltip("Coordinate frame the splat was trained in (3DGS / SPZ = RUB, COLMAP = RDF)")]
        public SourceCoordinates sourceCoordinates = SourceCoordinates.Rub;
    }

    /// A loaded (or loading) splat. The path is the identity used by Unload().
    public class SplatHandle
    {
        /// <summary>
        /// The full, normalized path produced by ResolvePath, which is the key under which the
        /// handle is stored.
        /// </summary>
        public string Path { get; internal set; }
        public GameObject GameObject { get; internal set; }
        /// <summary>
        /// Set only for .ply and .spz loads; .rad handles leave Renderer and Asset null and carry
        /// Rad and RadCount instead.
        /// </summary>
        public GsplatRenderer Renderer { get; internal set; }
        public GsplatAsset Asset { get; internal set; }
        public SelriliaRad.File Rad { get; internal set; }
        public uint RadCount { get; internal set; }
        public bool IsRad { get; internal set; }
        public SourceCoordinates Coordinates { get; internal set; }

        /// Number of splats in the asset, or nodes of the .rad file
        public uint SplatCount => Asset != null ? Asset.SplatCount : RadCount;

        /// <summary>
        /// Relies on Unity's overloaded null check, so this turns false once the GameObject has
        /// been destroyed.
        /// </summary>
        public bool IsLoaded => GameObject != null;

        /// <summary>
        /// Stays at 1 for PLY/SPZ loads; .rad handles start at 0.
        /// </summary>
        public float StreamProgress { get; internal set; } = 1f;
    }

    [Header("Placement")]
    [Tooltip("Splat origin is placed relative to the CameraRig (the VR tracking origin) so you stand at the splat origin")]
    public bool placeRelativeToRig = true;
    /// <summary>
    /// Found by name ("CameraRig") in Start when left empty; when still null, placements are used
    /// as world coordinates.
    /// </summary>
    public Transform rig;

    [Tooltip("Stops the nebula flythrough while at least one splat is loaded, so you can walk around in it")]
    public bool freezeFlythroughWhileLoaded = true;

    [Header("Loading")]
    public List<SplatEntry> startupSplats = new List<SplatEntry>();
    public CompressionMode compression = CompressionMode.SplatV;

    [Range(0f, 0.99f)]
    [Tooltip("PLY only: drops splats below this opacity while loading (smaller GPU footprint, faster sort)")]
    public float opacityPruneThreshold = 0.02f;

    /// <summary>
    /// Also overridable with --selrilia-max-splats=N; a negative N is clamped to 0, which disables
    /// the budget.
    /// </summary>
    [Tooltip("PLY only: maximum splats kept per file. Bigger scenes keep their most visible " +
             "splats (opacity x area). The D3D11 sorter costs ~9 ms per million splats per sort; 0 = no limit.")]
    public int maxSplatsPerFile = 3_000_000;

    [Range(0, 3)]
    public int shDegree = 3;

    [Tooltip("The project uses Linear color space: splats trained in gamma space need this")]
    public bool gammaToLinear = true;

    /// <summary>
    /// An unknown layer name falls back to layer 0 for each splat GameObject.
    /// </summary>
    public string splatLayerName = "Default";

    [Range(1, 8)]
    [Tooltip("Re-sort splats every N frames (gsplat also re-sorts immediately after a large head move). " +
             "The D3D11 sorter costs ~10 ms per million splats: 1 = every frame, 2-3 recommended at 120 Hz.")]
    public int sortEveryNFrames = 2;

    [Header("Watch Folder")]
    public bool watchFolder = true;
    [Tooltip("Absolute path, or relative to StreamingAssets")]
    public string watchFolderPath = "Splats";
    /// <summary>
    /// Also the default frame for --selrilia-splat files when no --selrilia-splat-coords argument
    /// is given.
    /// </summary>
    public SourceCoordinates watchFolderCoordinates = SourceCoordinates.Rub;
    [Range(0.25f, 10f)]
    public float watchIntervalSeconds = 1f;

    [Header("Runtime Status")]
    [SerializeField] int loadedCount;
    [SerializeField] long loadedSplats;
    [SerializeField] string lastMessage;

    /// <summary>
    /// Keys are full paths compared case-insensitively, so "A.ply" and "a.ply" in one folder count
    /// as one splat.
    /// </summary>
    readonly Dictionary<string, SplatHandle> loaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths whose load is in flight; Unload removes the entry, which LoadAsync takes as a cancel
    /// when its background work returns.
    /// </summary>
    readonly HashSet<string> loading = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last write time (UTC) seen for each watch-folder file, used to tell new, changed and deleted
    /// files apart.
    /// </summary>
    readonly Dictionary<string, DateTime> watchedStamps = new(StringComparer.OrdinalIgnoreCase);
    static readonly string[] SupportedExtensions = { ".ply", ".spz", ".rad" };
    Transform splatRoot;
    NebulaCameraFly nebulaFly;
    /// <summary>
    /// Applied to each newly created splat GameObject so a load during hidden mode stays hidden.
    /// </summary>
    bool visible = true;
    /// <summary>
    /// Compared against unscaled time, so scanning keeps going while the game is paused with
    /// timeScale 0.
    /// </summary>
    float nextWatchTime;

    /// Raised once the renderer exists (handle.Renderer.SorterResource may still be null at that point).
    public event Action<SplatHandle> SplatLoaded;

    /// Raised after a splat was unloaded (by path).
    public event Action<string> SplatUnloaded;

    public IReadOnlyCollection<SplatHandle> Loaded => loaded.Values;

    /// <summary>
    /// Resolves the rig and flythrough, creates the parent for all splats, then starts the
    /// inspector and command-line loads before the watch folder is set up; loads run asynchronously
    /// and are not awaited here.
    /// </summary>
    void Start()
    {
        if (rig == null)
        {
            var rigObject = GameObject.Find("CameraRig");
            if (rigObject != null) rig = rigObject.transform;
        }

        nebulaFly = FindAnyObjectByType<NebulaCameraFly>();

        splatRoot = new GameObject("Gaussian Splats").transform;
        splatRoot.SetParent(transform, false);

        // Companion components are added when missing; LoadRadAsync depends on SelriliaCudaSplats
        // being active.
        if (GetComponent<SelriliaSplatLibrary>() == null) gameObject.AddComponent<SelriliaSplatLibrary>();
        if (GetComponent<SelriliaCudaSplats>() == null) gameObject.AddComponent<SelriliaCudaSplats>();

        foreach (var entry in startupSplats.Where(e => e.loadOnStart && !string.IsNullOrWhiteSpace(e.path)))
            LoadAsync(entry.path, entry.position, Quaternion.Euler(entry.eulerAngles), entry.scale, entry.sourceCoordinates);

        /// --selrilia-splat-pos/-coords place the --selrilia-splat= files: position is local to the rig
        /// (your feet), coords = rub or rdf.
        var args = Environment.GetCommandLineArgs();
        // Position and coordinates are collected over all arguments before loading. They therefore
        // apply to every --selrilia-splat file, whatever the argument order.
        var coords = watchFolderCoordinates;
        // Example: "--selrilia-splat-pos=0,1.5,-2" yields (0, 1.5, -2) below; "0;1.5" fails the
        // three-part check and is reported as an error.
        var pos = Vector3.zero;
        foreach (var arg in args)
        {
            if (arg.StartsWith("--selrilia-splat-pos=", StringComparison.Ordinal))
            {
                var parts = arg.Substring("--selrilia-splat-pos=".Length).Trim('"').Split(',');
                if (parts.Length == 3
                    && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                    pos = new Vector3(x, y, z);
                else Report($"--selrilia-splat-pos invalide (attendu x,y,z) : {arg}", error: true);
            }
            // Because this is a separate if, the else-if branches below are only tested on
            // arguments that are not coordinate arguments.
            if (arg.StartsWith("--selrilia-splat-coords=", StringComparison.Ordinal))
            {
                var value = arg.Substring("--selrilia-splat-coords=".Length).Trim('"');
                // Matched case-insensitively, so "rub" selects SourceCoordinates.Rub.
                if (Enum.TryParse(value, true, out SourceCoordinates parsed)) coords = parsed;
                else Report($"--selrilia-splat-coords inconnu : {value}", error: true);
            }
            else if (arg.StartsWith("--selrilia-max-splats=", StringComparison.Ordinal)
                && int.TryParse(arg.Substring("--selrilia-max-splats=".Length), out var cap))
                maxSplatsPerFile = Mathf.Max(0, cap);
            else if (arg == "--selrilia-splat-cull=0")
            {
                // Only "=0" switches culling off; any other value leaves the global setting as it
                // is.
                GsplatSettings.Instance.SelriliaVisibilityCulling = false;
            }
        }
        Report($"Culling de visibilité des splats : {(GsplatSettings.Instance.SelriliaVisibilityCulling ? "actif" : "désactivé")}");

        // A second pass so every file receives the final position and frame regardless of where it
        // sits among the arguments; each gets no rotation and scale 1.
        foreach (var arg in args)
            if (arg.StartsWith("--selrilia-splat=", StringComparison.Ordinal))
                LoadAsync(arg.Substring("--selrilia-splat=".Length).Trim('"'), pos, null, 1f, coords);

        if (watchFolder)
        {
            string folder = ResolvePath(watchFolderPath);
            try
            {
                // A failure to create the folder is ignored; ScanWatchFolder simply returns while
                // the folder does not exist.
                Directory.CreateDirectory(folder);
            }
            catch (Exception)
            {
            }
            Debug.Log($"[SelriliaSplatManager] Watching '{folder}' for .ply / .spz splats (drop = load, delete = unload)");
        }
    }

    /// <summary>
    /// Runs the timed watch-folder scan, the hotkeys and the runtime status each frame.
    /// </summary>
    void Update()
    {
        if (watchFolder && Time.unscaledTime >= nextWatchTime)
        {
            nextWatchTime = Time.unscaledTime + watchIntervalSeconds;
            ScanWatchFolder();
        }

        if (Input.GetKeyDown(KeyCode.F5))
        {
            // Forgetting all stamps makes every file look new: already loaded ones return their
            // existing handle, and files whose earlier load failed are tried again.
            watchedStamps.Clear();
            ScanWatchFolder();
        }
        if (Input.GetKeyDown(KeyCode.F6)) UnloadAll();
        if (Input.GetKeyDown(KeyCode.F7)) SetVisible(!visible);
        if (Input.GetKeyDown(KeyCode.F8)) LogDiagnostics();

        // Keeps the flythrough frozen during a load as well, not only once a splat is shown.
        if (nebulaFly != null && freezeFlythroughWhileLoaded)
            nebulaFly.freezeDolly = loaded.Count > 0 || loading.Count > 0;

        loadedCount = loaded.Count;
        loadedSplats = loaded.Values.Sum(h => h.SplatCount);
    }

    void OnDestroy() => UnloadAll();

    /// 
    /// Loads (and keeps) a splat file.
    /// .ply is the 3DGS training output; .spz is the compressed Niantic format.
    /// position/rotation default to the placeRelativeToRig placement or identity.
    /// 
    public async Task<SplatHandle> LoadAsync(string path, Vector3? position = null, Quaternion? rotation = null, float scale = 1f, SourceCoordinates sourceCoordinates = SourceCoordinates.Rub)
    {
        string fullPath = ResolvePath(path);
        if (loaded.TryGetValue(fullPath, out var existing)) return existing;
        if (!loading.Add(fullPath)) return null;
        try
        {
            if (!File.Exists(fullPath))
            {
                Report("Splat introuvable : " + fullPath, error: true);
                return null;
            }

            string ext = Path.GetExtension(fullPath).ToLowerInvariant();
            // The .rad path runs inside this try, so its exceptions are reported by the catch
            // below and its in-flight mark is cleared by the finally.
            if (ext == ".rad") return await LoadRadAsync(fullPath, position, rotation, scale, sourceCoordinates);
            bool isSpz = ext == ".spz";
            if (!isSpz && ext != ".ply")
            {
                Report("Format non supporté (.ply / .spz / .rad) : " + fullPath, error: true);
                return null;
            }

            // The format picks the SPZ or PLY asset family; CompressionMode.SplatV picks the
            // compressed type of that family and any other mode the uncompressed one.
            GsplatAsset asset = isSpz
                ? (compression == CompressionMode.SplatV
                    ? (GsplatAsset)ScriptableObject.CreateInstance<GsplatAssetSpz>()
                    : ScriptableObject.CreateInstance<GsplatAssetSpzUncompressed>())
                : (compression == CompressionMode.SplatV
                    ? (GsplatAsset)ScriptableObject.CreateInstance<GsplatAssetSpark>()
                    : ScriptableObject.CreateInstance<GsplatAssetUncompressed>());
            asset.name = Path.GetFileNameWithoutExtension(fullPath);

            var sw = Stopwatch.StartNew();
            // Inspector values are read into locals on the main thread before the worker thread
            // starts.
            float prune = opacityPruneThreshold;
            int budget = maxSplatsPerFile;
            uint sourceCount = 0;

            await Task.Run(() =>
            {
                if (asset is GsplatAssetSpz spz) spz.LoadFromSpz(fullPath, sourceCoordinates);
                else if (asset is GsplatAssetSpzUncompressed spzU) spzU.LoadFromSpz(fullPath, sourceCoordinates);
                else
                {
                    // Only PLY files get a budget threshold, so sourceCount stays 0 for SPZ files.
                    asset.MinImportance = ComputeImportanceThreshold(fullPath, prune, budget, out sourceCount);
                    asset.LoadFromPly(fullPath, null, sourceCoordinates, prune);
                }
            });

            // After the await, "this == null" catches a destroyed manager, and a missing in-flight
            // mark means Unload ran meanwhile; either way the decoded asset is destroyed instead
            // of shown.
            if (this == null || asset == null || !loading.Contains(fullPath))
            {
                if (asset != null) Destroy(asset);
                return null;
            }
            // A threshold above 0 is only returned when the budget actually cut splats.
            if (asset.MinImportance > 0f)
                Report($"{asset.name} : budget de {budget:N0} splats, {asset.SplatCount:N0} gardés sur {sourceCount:N0} (les moins visibles sont ignorés)");

            var go = new GameObject("Splat - " + asset.name);
            int layer = LayerMask.NameToLayer(splatLayerName);
            go.layer = layer >= 0 ? layer : 0;
            go.transform.SetParent(splatRoot, false);
            ApplyPlacement(go.transform, position ?? Vector3.zero, rotation ?? Quaternion.identity, scale);
            go.SetActive(visible);

            var renderer = go.AddComponent<GsplatRenderer>();
            renderer.GammaToLinear = gammaToLinear;
            // Limits the requested degree to the bands the file carries: shDegree 3 on a file with
            // 1 band renders degree 1.
            renderer.SHDegree = Mathf.Min(shDegree, asset.SHBands);
            renderer.AsyncUpload = true;
            // Refreshing every frame sorts only visible splats; a slower refresh also uses the
            // immediate re-sort after a large head move.
            renderer.SortMode = sortEveryNFrames > 1 ? GsplatRenderer.GsplatSortMode.Both : GsplatRenderer.GsplatSortMode.Visible;
            renderer.SortRefreshRate = (uint)Mathf.Max(1, sortEveryNFrames);
            renderer.RenderBeforeUploadComplete = true;
            renderer.GsplatAsset = asset;

            var handle = new SplatHandle
            {
                Path = fullPath,
                GameObject = go,
                Renderer = renderer,
                Asset = asset,
            };
            loaded[fullPath] = handle;
            Report($"Splat chargé : {asset.name} ({asset.SplatCount:N0} splats, SH {asset.SHBands}) en {sw.ElapsedMilliseconds} ms");
            SplatLoaded?.Invoke(handle);
            // Not awaited: the diagnostic dump is logged about five seconds later if the manager
            // still exists.
            LogDiagnosticsLater(5f);
            return handle;
        }
        catch (Exception e)
        {
            Report("Échec du chargement de " + fullPath + " : " + e.Message, error: true);
            return null;
        }
        finally
        {
            loading.Remove(fullPath);
        }
    }

    /// <summary>
    /// Opens a .rad file for streaming; called only from LoadAsync, which owns the in-flight mark
    /// for the path. It waits only until the first nodes are decoded, and decoding continues
    /// afterwards.
    /// </summary>
    async Task<SplatHandle> LoadRadAsync(string fullPath, Vector3? position, Quaternion? rotation, float scale, SourceCoordinates sourceCoordinates)
    {
        if (!SelriliaCudaSplats.Active)
        {
            Report(Path.GetFileName(fullPath) + " : les fichiers .rad (LoD) demandent le rastériseur CUDA", error: true);
            return null;
        }
        var sw = Stopwatch.StartNew();
        var file = SelriliaRad.Open(fullPath, shDegree, sourceCoordinates);
        var decoding = file.StartDecoding();
        while (file.Count == 0 && !decoding.IsCompleted) await Task.Delay(10);
        if (file.Count == 0 || file.Failed)
        {
            var err = file.Error;
            file.Dispose();
            // The file is disposed before throwing; LoadAsync's catch turns the exception into a
            // reported error and a null result.
            throw new InvalidOperationException(string.IsNullOrEmpty(err) ? "empty .rad file" : err);
        }

        // Same cancellation check as for PLY/SPZ loads: an Unload during decoding removes the
        // in-flight mark.
        if (this == null || !loading.Contains(fullPath))
        {
            file.Dispose();
            return null;
        }

        var go = new GameObject("Splat - " + Path.GetFileNameWithoutExtension(fullPath));
        int layer = LayerMask.NameToLayer(splatLayerName);
        go.layer = layer >= 0 ? layer : 0;
        go.transform.SetParent(splatRoot, false);
        ApplyPlacement(go.transform, position ?? Vector3.zero, rotation ?? Quaternion.identity, scale);
        go.SetActive(visible);

        // No renderer is created for the file; the handle only carries it, with its node count and
        // frame.
        var handle = new SplatHandle
        {
            Path = fullPath,
            GameObject = go,
            Rad = file,
            RadCount = (uint)file.Count,
            IsRad = true,
            Coordinates = sourceCoordinates,
            StreamProgress = 0f,
        };
        loaded[fullPath] = handle;
        Report($"Splat LoD ouvert : {Path.GetFileNameWithoutExtension(fullPath)} ({file.Count:N0} noeuds, arbre LoD {(file.HasLod ? "oui" : "non")}) en {sw.ElapsedMilliseconds} ms, lecture en continu");
        SplatLoaded?.Invoke(handle);
        return handle;
    }

    public bool IsLoaded(string path) => loaded.ContainsKey(ResolvePath(path));

    /// True while a file is still being decoded/uploaded in the background.
    public bool IsLoading(string path) => loading.Contains(ResolvePath(path));

    public bool Visible => visible;

    /// Repositions a loaded splat.
    public bool SetPlacement(string path, Vector3 position, Quaternion rotation, float scale)
    {
        // Returns false for unknown paths and for handles whose GameObject is already destroyed.
        if (!loaded.TryGetValue(ResolvePath(path), out var handle) || handle.GameObject == null) return false;
        ApplyPlacement(handle.GameObject.transform, position, rotation, scale);
        return true;
    }

    /// Updates the renderer settings of already loaded splats (tuning UI).
    /// shDegree is clamped per splat to the SH bands its asset carries.
    public void SetRenderSettings(int shDegreeValue, int sortEveryN)
    {
        // Values are clamped to the inspector ranges and stored, so later loads use them too.
        shDegree = Mathf.Clamp(shDegreeValue, 0, 3);
        sortEveryNFrames = Mathf.Clamp(sortEveryN, 1, 8);
        foreach (var h in loaded.Values)
        {
            // .rad handles have no GsplatRenderer and are skipped.
            if (h.Renderer == null) continue;
            h.Renderer.SHDegree = Mathf.Min(shDegree, h.Asset != null ? h.Asset.SHBands : 3);
            h.Renderer.SortMode = sortEveryNFrames > 1 ? GsplatRenderer.GsplatSortMode.Both : GsplatRenderer.GsplatSortMode.Visible;
            h.Renderer.SortRefreshRate = (uint)sortEveryNFrames;
        }
    }

    /// World matrix a placement ends up at (composed with the rig when placeRelativeToRig is set).
    public Matrix4x4 PlacementToWorld(Vector3 pos, Quaternion rot, float scale)
    {
        // Must match ApplyPlacement: the position is turned from rig space into world space and
        // the rig's rotation is applied before the splat's own.
        if (placeRelativeToRig && rig != null)
        {
            pos = rig.TransformPoint(pos);
            rot = rig.rotation * rot;
        }
        return Matrix4x4.TRS(pos, rot, Vector3.one * Mathf.Max(0.0001f, scale));
    }

    /// <summary>
    /// Shared by both loaders and SetPlacement; with a rig, the position (0, 0, 0) puts the splat
    /// origin at the rig's origin.
    /// </summary>
    void ApplyPlacement(Transform t, Vector3 pos, Quaternion rot, float scale)
    {
        if (placeRelativeToRig && rig != null)
            t.SetPositionAndRotation(rig.TransformPoint(pos), rig.rotation * rot);
        else
            t.SetPositionAndRotation(pos, rot);
        t.localScale = Vector3.one * Mathf.Max(0.0001f, scale);
    }

    public bool Unload(SplatHandle handle) => handle != null && Unload(handle.Path);

    /// <summary>
    /// Also cancels an in-flight load by clearing its mark, even when nothing is loaded yet;
    /// returns true only when a loaded handle was removed.
    /// </summary>
    public bool Unload(string path)
    {
        string fullPath = ResolvePath(path);
        loading.Remove(fullPath);
        if (!loaded.TryGetValue(fullPath, out var handle)) return false;
        loaded.Remove(fullPath);

        // Both the scene object and the runtime-created asset are destroyed.
        if (handle.GameObject != null) Destroy(handle.GameObject);
        if (handle.Asset != null) Destroy(handle.Asset);
        // A file not yet handed to the rasterizer is released here; a streamed one is released
        // by its stream.
        handle.Rad?.Dispose();
        handle.Rad = null;
        Report("Splat déchargé : " + Path.GetFileName(fullPath));
        SplatUnloaded?.Invoke(fullPath);
        return true;
    }

    [ContextMenu("Unload All")]
    public void UnloadAll()
    {
        // Clearing the in-flight set first makes every pending load discard its result when its
        // background work finishes.
        loading.Clear();
        // The keys are copied first because Unload removes entries from the dictionary during the
        // loop.
        foreach (var path in loaded.Keys.ToList()) Unload(path);
    }

    [ContextMenu("Reload Watch Folder")]
    public void ReloadWatchFolder()
    {
        // Unloads everything, forgets all stamps and rescans, so each file still in the folder is
        // loaded afresh.
        UnloadAll();
        watchedStamps.Clear();
        ScanWatchFolder();
    }

    public void SetVisible(bool value)
    {
        visible = value;
        foreach (var h in loaded.Values)
            if (h.GameObject != null) h.GameObject.SetActive(value);
    }

    /// <summary>
    /// Logs only if the manager still exists when the delay ends.
    /// </summary>
    async Task LogDiagnosticsLater(float seconds)
    {
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        if (this != null) LogDiagnostics();
    }

    [ContextMenu("Log Diagnostics")]
    public void LogDiagnostics()
    {
        var sb = new StringBuilder("[SelriliaSplatManager] Diagnostic\n");
        sb.AppendLine($"  sorter valid={GsplatSorter.Instance.Valid}, settings valid={GsplatSettings.Instance.Valid}, " +
                      $"wave shader={(GsplatSettings.Instance.ComputeShader ? GsplatSettings.Instance.ComputeShader.name : "none")}, " +
                      $"api={SystemInfo.graphicsDeviceType}, visibility culling={GsplatSettings.Instance.SelriliaVisibilityCulling} (supported={GsplatSorter.Instance.SupportsCulling})");

        foreach (var h in loaded.Values)
        {
            // .rad handles have no renderer and are left out of the dump.
            if (h.GameObject == null || h.Renderer == null) continue;
            var t = h.GameObject.transform;
            var local = h.Asset.Bounds;
            // The eight corners of the local box are transformed with the object's matrix, so the
            // world box also encloses rotated and scaled splats.
            var world = GeometryUtility.CalculateBounds(new[]
            {
                local.min, local.max,
                new Vector3(local.min.x, local.max.y, local.min.z), new Vector3(local.max.x, local.min.y, local.max.z),
                new Vector3(local.min.x, local.min.y, local.max.z), new Vector3(local.max.x, local.max.y, local.min.z),
                new Vector3(local.min.x, local.max.y, local.max.z), new Vector3(local.max.x, local.min.y, local.min.z)
            }, t.localToWorldMatrix);
            sb.AppendLine($"  '{h.Asset.name}' active={h.GameObject.activeInHierarchy} layer={LayerMask.LayerToName(h.GameObject.layer)} " +
                          $"pos={t.position} rot={t.eulerAngles} scale={t.lossyScale}");
            sb.AppendLine($"    asset bounds center={local.center} size={local.size}; world center={world.center} size={world.size}");
            sb.AppendLine($"    splats asset={h.Asset.SplatCount:N0} uploaded={h.Renderer.SplatCount:N0} drawn(remaining)={h.Renderer.RemainingCount:N0} " +
                          $"valid={h.Renderer.Valid} SH={h.Renderer.SHDegree} compression={h.Asset.Compression}");
            AppendOrderBufferStats(sb, h);

            foreach (var cam in Camera.allCameras)
            {
                // Example: layer 0 tests bit 1 of the mask; a cleared bit means that camera does
                // not draw the splat.
                bool renderedBySplats = (cam.cullingMask & (1 << h.GameObject.layer)) != 0;
                var inSplatSpace = t.InverseTransformPoint(cam.transform.position);
                sb.AppendLine($"    cam '{cam.name}' pos={cam.transform.position} fwd={cam.transform.forward} " +
                              $"dist to center={Vector3.Distance(cam.transform.position, world.center):F1} " +
                              $"inside bounds={world.Contains(cam.transform.position)} cam in splat space={inSplatSpace} " +
                              $"near/far={cam.nearClipPlane}/{cam.farClipPlane} cullsSplatLayer={!renderedBySplats} " +
                              $"target={(cam.targetTexture ? cam.targetTexture.name : "screen")}");
            }
        }

        if (loaded.Count == 0) sb.AppendLine("  no splat loaded");
        Debug.Log(sb.ToString());
    }

    /// <summary>
    /// Reads the sorted index buffer (and the visible count when culling applies) back from the GPU
    /// to check the sort. It counts indices past the asset's splat count and repeated indices, and
    /// lists the five most repeated.
    /// </summary>
    static void AppendOrderBufferStats(StringBuilder sb, SplatHandle h)
    {
        var res = h.Renderer.SorterResource;
        if (res?.OrderBuffer == null)
        {
            sb.AppendLine("    order buffer: none");
            return;
        }

        // Only the part of the buffer still to be drawn is examined.
        int count = (int)Math.Min(res.OrderBuffer.count, h.Renderer.RemainingCount);
        if (h.Renderer.SelriliaCullEligible && res.SelriliaCount != null)
        {
            // The counter holds two values: visible splats first, then sort blocks.
            var kc = new uint[2];
            res.SelriliaCount.GetData(kc);
            count = (int)Math.Min(kc[0], (uint)count);
            // Example: 250,000 visible of 1,000,000 remaining prints 25.0 %; Max(1u, …) prevents a
            // division by zero when nothing remains.
            sb.AppendLine($"    visibility culling: {kc[0]:N0} visible splats ({kc[0] * 100.0 / Math.Max(1u, h.Renderer.RemainingCount):F1} %), " +
                          $"{kc[1]:N0} sort blocks");
        }
        var order = new uint[count];
        res.OrderBuffer.GetData(order, 0, 0, count);
        uint total = h.Asset.SplatCount;
        // A histogram over every asset index, so each index in the order should show up at most
        // once.
        var seen = new int[total];
        int outOfRange = 0, distinct = 0;
        foreach (var index in order)
        {
            if (index >= total) { outOfRange++; continue; }
            if (seen[index]++ == 0) distinct++;
        }
        // Splats listed in the order more than once, most frequent first, capped at five.
        var worst = Enumerable.Range(0, (int)total).Where(i => seen[i] > 1).OrderByDescending(i => seen[i]).Take(5);
        sb.AppendLine($"    order buffer: {count:N0} entries, distinct={distinct:N0}, out of range={outOfRange:N0}, " +
                      "most repeated=[" + string.Join(", ", worst.Select(i => $"#{i} x{seen[i]}")) + "], " +
                      "first=" + string.Join(",", order.Take(8)));

        if (res.InputKeys != null)
        {
            // Capped to the order entries examined and to the key buffer size.
            var keys = new float[Math.Min(count, res.InputKeys.count)];
            res.InputKeys.GetData(keys);
            int badKeys = keys.Count(k => float.IsNaN(k) || float.IsInfinity(k));
            int behind = keys.Count(k => k > 0);
            sb.AppendLine($"    depth keys: min={keys.DefaultIfEmpty().Min():F2} max={keys.DefaultIfEmpty().Max():F2} nan/inf={badKeys:N0} behind camera(z>0)={behind:N0} " +
                          $"sorted ascending={IsMostlyAscending(keys):P1}");
            // All-zero keys together with duplicate indices point to a sort that never ran.
            if (keys.All(k => k == 0f) && distinct < count)
                sb.AppendLine("    !! gsplat sort never ran: the active URP renderer has no GsplatURPFeature " +
                              "(editor on Android uses the Mobile quality level / Mobile_Renderer)");
        }
    }

    /// <summary>
    /// Returns the share of neighbouring pairs that do not decrease. Example: keys [1, 2, 1.5, 3]
    /// give 2 ordered pairs out of 3, about 0.667; fewer than two keys count as fully ordered.
    /// </summary>
    static float IsMostlyAscending(float[] keys)
    {
        if (keys.Length < 2) return 1f;
        int ordered = 0;
        for (int i = 1; i < keys.Length; i++) if (keys[i] >= keys[i - 1]) ordered++;
        return ordered / (float)(keys.Length - 1);
    }

    /// <summary>
    /// Syncs the loaded set with the folder: supported files that are new or have a new write time
    /// are loaded, changed ones are unloaded before reloading, and files no longer present are
    /// unloaded.
    /// </summary>
    void ScanWatchFolder()
    {
        string folder = ResolvePath(watchFolderPath);
        if (!Directory.Exists(folder)) return;

        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            // Only the file extension is checked; files with other extensions are ignored.
            if (!SupportedExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
            string fullPath = Path.GetFullPath(file);
            present.Add(fullPath);

            DateTime stamp;
            try { stamp = File.GetLastWriteTimeUtc(fullPath); }
            catch (IOException) { continue; } // mid-copy: retried on the next scan
            // Files still open in another process are skipped without recording a stamp, so the
            // next scan tries them again.
            if (!IsFileReady(fullPath)) continue;

            if (watchedStamps.TryGetValue(fullPath, out var known) && known == stamp) continue;
            bool changed = watchedStamps.ContainsKey(fullPath);
            // The stamp is recorded before loading, so a load that fails is not retried until the
            // file changes or F5 clears the stamps.
            watchedStamps[fullPath] = stamp;
            if (changed) Unload(fullPath); // file changed: reload with the new content
            LoadAsync(fullPath, sourceCoordinates: watchFolderCoordinates);
        }

        // A snapshot list is taken because entries are removed from watchedStamps during the loop.
        foreach (var removed in watchedStamps.Keys.Where(k => !present.Contains(k)).ToList())
        {
            watchedStamps.Remove(removed);
            Unload(removed);
        }
    }

    /// Importance threshold that keeps at most budget splats of a PLY file (0 = keep all).
    static float ComputeImportanceThreshold(string path, float opacityPrune, int budget, out uint sourceCount)
    {
        sourceCount = 0;
        if (budget <= 0) return 0f;
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
        {
            var info = new PlyHeaderInfo(fs);
            sourceCount = info.VertexCount;
            // A file already within budget, or one without opacity or scale properties, needs no
            // threshold.
            if (info.VertexCount <= budget || info.OpacityOffset < 0 || info.ScaleOffset < 0) return 0f;

            // Property offsets are indexes of 4-byte floats, so a record is PropertyCount × 4
            // bytes long.
            int stride = info.PropertyCount * sizeof(float);
            var importance = new float[(int)info.VertexCount];
            var buffer = new byte[stride * 4096];
            /// Logit of the prune opacity, -ln(1/x - 1).
            float logitPrune = opacityPrune > 0f ? Mathf.Log(opacityPrune / (1f - opacityPrune)) : float.NegativeInfinity;
            int kept = 0;

            for (long base0 = 0; base0 < info.VertexCount;)
            {
                int block = (int)Math.Min(4096, info.VertexCount - base0);
                int bytes = block * stride;
                // A single Read may return fewer bytes than asked, so reading repeats until the
                // block is full; an early end of the stream aborts the load.
                for (int filled = 0; filled < bytes;)
                {
                    int read = fs.Read(buffer, filled, bytes - filled);
                    if (read <= 0) throw new EndOfStreamException("PLY tronqué");
                    filled += read;
                }
                for (int i = 0; i < block; i++)
                {
                    int o = i * stride;
                    float rawAlpha = BitConverter.ToSingle(buffer, o + info.OpacityOffset * 4);
                    float score = 0f;
                    // With opacityPrune 0 the threshold is negative infinity and every splat is
                    // scored.
                    if (rawAlpha >= logitPrune) // opacityPrune <= 0 keeps even transparent splats
                    {
                        // The three scale components follow each other in the record, 4 bytes
                        // apart.
                        score = GsplatAsset.SplatImportance(rawAlpha,
                            BitConverter.ToSingle(buffer, o + info.ScaleOffset * 4),
                            BitConverter.ToSingle(buffer, o + info.ScaleOffset * 4 + 4),
                            BitConverter.ToSingle(buffer, o + info.ScaleOffset * 4 + 8));
                        kept++;
                    }
                    importance[base0 + i] = score;
                }
                base0 += block;
            }

            // When pruning alone already leaves the budget or fewer, no importance threshold is
            // needed.
            if (kept <= budget) return 0f;
            Array.Sort(importance); // ascending
            // Example: with 5,000,000 scores and a budget of 3,000,000, the threshold is the score
            // at index 2,000,000, keeping the top 3,000,000 (more when scores tie). float.Epsilon
            // keeps the threshold above 0, and 0 would mean keep all.
            return Mathf.Max(importance[importance.Length - budget], float.Epsilon);
        }
    }

    /// <summary>
    /// Opening with FileShare.None fails while any other handle is open on the file, such as a copy
    /// still being written.
    /// </summary>
    static bool IsFileReady(string path)
    {
        try
        {
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Blank input maps to the StreamingAssets folder itself; surrounding quotes and spaces are
    /// removed, relative paths are taken from StreamingAssets, and GetFullPath normalizes the
    /// result so different spellings of one file share a key.
    /// </summary>
    static string ResolvePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return Application.streamingAssetsPath;
        string p = path.Trim().Trim('"');
        return Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(Application.streamingAssetsPath, p));
    }

    void Report(string message, bool error = false)
    {
        // The last message is kept for the inspector status; errors go to the log as warnings, not
        // as errors.
        lastMessage = message;
        if (error) Debug.LogWarning("[SelriliaSplatManager] " + message);
        else Debug.Log("[SelriliaSplatManager] " + message);
    }
}
