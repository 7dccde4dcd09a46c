using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Gsplat;
using Selrilia.VR;

/// <summary>
/// Desktop splat library: scans a folder for .ply/.spz/.rad files, loads and unloads them with
/// their saved placement, and publishes the listing and thumbnails to the headset panel.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(SelriliaSplatManager))]
public class SelriliaSplatLibrary : MonoBehaviour
{
    public string Status { get; private set; } = "";

    public class Item
    {
        public string Name;        // as the headset shows it: relative, forward slashes
        public string FullPath;
        public uint SizeKB;
        public SelriliaLibraryProtocol.EntryState State;
        public Placement Placement;
        public string LodPath;     // conversion output (.ply companions only), null if none
        public string ThumbPath;   // unity-side thumbnail path
        public uint ThumbVersion;  // packed LastWriteTime; 0 = no thumbnail
        internal byte[] ThumbBytes;
        /// <summary>
        /// Anything not ending in .rad, meaning .ply or .spz, counts as convertible source.
        /// </summary>
        public bool IsSource => !FullPath.EndsWith(".rad", StringComparison.OrdinalIgnoreCase);
    }

    [Serializable]
    public class Placement
    {
        public Vector3 position = Vector3.zero;
        public float yaw;
        public float scale = 1f;
        public string coordinates = "";   // SourceCoordinates name; empty = use the fallback
        // Thumbnail viewpoint, stored in the asset's placement frame.
        public bool hasView;
        public Vector3 viewPosition;
        public Vector3 viewDirection = Vector3.forward;
        public float viewTanHalf;
        public Quaternion Rotation => Quaternion.Euler(0f, yaw, 0f);
        public SourceCoordinates CoordinatesOr(SourceCoordinates fallback)
        {
            // Case-insensitive parse. An empty, unknown or Unspecified name all fall back.
            return !string.IsNullOrWhiteSpace(coordinates)
                && Enum.TryParse<SourceCoordinates>(coordinates, true, out var parsed)
                && parsed != SourceCoordinates.Unspecified
                ? parsed : fallback;
        }
    }

    public static SelriliaSplatLibrary Instance { get; private set; }
    // Headset commands, queued from any thread and run in Update.
    static readonly ConcurrentQueue<(SelriliaLibraryProtocol.Command op, string name)> remoteCommands = new();
    public static void EnqueueRemoteCommand(SelriliaLibraryProtocol.Command op, string name) => remoteCommands.Enqueue((op, name));
    public string Folder { get; private set; }
    public bool FolderExists { get; private set; }
    public IReadOnlyList<Item> Items => items;

    SelriliaSplatManager manager;

    // Thumbnails live on disk (<entry>.selrilia.jpg); the headset pulls them per name.
    public const string PlacementSuffix = ".selrilia.json";
    public const string ThumbSuffix = ".selrilia.jpg";
    /// <summary>
    /// A "-lod.rad" conversion output shares its source's thumbnail. "dir/a-lod.rad" and
    /// "dir/a.ply" both map to "dir/a.selrilia.jpg", because ChangeExtension with null only drops the
    /// last extension.
    /// </summary>
    public static string ThumbPathFor(string fullPath) => (fullPath.EndsWith("-lod.rad", StringComparison.OrdinalIgnoreCase)
        ? fullPath.Substring(0, fullPath.Length - "-lod.rad".Length) : Path.ChangeExtension(fullPath, null)) + ThumbSuffix;
    static readonly object thumbLock = new object();
    static Dictionary<string, List<byte[]>> thumbChunks = new Dictionary<string, List<byte[]>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the list held in the current set, not a copy. A null or unknown entry gets a new
    /// empty list.
    /// </summary>
    public static List<byte[]> ThumbChunks(string entry) { lock (thumbLock) return entry != null && thumbChunks.TryGetValue(entry, out var c) ? c : new List<byte[]>(); }

    /// <summary>Writes a JPEG thumbnail next to the entry and rescans.</summary>
    public void SaveThumbnail(Item item, byte[] jpeg)
    {
        try
        {
            File.WriteAllBytes(ThumbPathFor(item.FullPath), jpeg);
            Debug.Log($"[SelriliaSplatLibrary] thumbnail of {item.Name} saved ({jpeg.Length / 1024} KB)");
        }
        catch (Exception e) { Status = "Thumbnail not saved: " + e.Message; }
        Rescan();
    }

    // Stores the thumbnail viewpoint relative to the asset's placement, so it follows the asset.
    public void SetThumbnailView(Item item, Vector3 eye, Vector3 direction, float tanHalf)
    {
        if (manager == null) return;
        var p = item.Placement ?? new Placement();
        // The inverse maps world space into the asset's frame. The view then moves, turns and
        // scales with later placement changes.
        var worldToPlacement = manager.PlacementToWorld(p.position, p.Rotation, p.scale).inverse;
        p.hasView = true;
        p.viewPosition = worldToPlacement.MultiplyPoint3x4(eye);
        p.viewDirection = worldToPlacement.MultiplyVector(direction).normalized;
        p.viewTanHalf = tanHalf;
        SetPlacement(item, p);
    }

    // The stored thumbnail viewpoint in world space, if the item has one.
    public bool TryGetView(Item item, out Vector3 eye, out Vector3 direction, out float tanHalf)
    {
        var p = item?.Placement;
        eye = direction = Vector3.zero;
        tanHalf = 0f;
        if (p == null || !p.hasView || manager == null) return false;
        var placementToWorld = manager.PlacementToWorld(p.position, p.Rotation, p.scale);
        eye = placementToWorld.MultiplyPoint3x4(p.viewPosition);
        direction = placementToWorld.MultiplyVector(p.viewDirection).normalized;
        tanHalf = p.viewTanHalf;
        // The direction is either unit length or zero after normalizing, so this rejects only a
        // degenerate stored direction.
        return direction.sqrMagnitude > 0.5f;
    }

    private void Awake()
    {
        Instance = this;
        manager = GetComponent<SelriliaSplatManager>();
        if (GetComponent<SelriliaLodConverter>() == null)
            gameObject.AddComponent<SelriliaLodConverter>();
        // The event is static. OnDestroy unsubscribes so a destroyed library is not kept alive or
        // called.
        SelriliaLodConverter.Converted += OnConverted;
    }

    void Start()
    {
        string arg = null;
        foreach (var a in Environment.GetCommandLineArgs())
            if (a.StartsWith("--selrilia-library=", StringComparison.OrdinalIgnoreCase))
                arg = a.Substring("--selrilia-library=".Length).Trim('"');
        string remembered = SelriliaPcSettings.Current.libraryFolder;
        string path = !string.IsNullOrWhiteSpace(arg) ? arg
            : !string.IsNullOrWhiteSpace(remembered) ? remembered
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Splatara");
        // Only the default folder is created when missing.
        bool isDefault = string.IsNullOrWhiteSpace(arg) && string.IsNullOrWhiteSpace(remembered);
        SetFolder(path, save: false, create: isDefault);
    }

    void OnConverted(string source) => Rescan();

    void OnDestroy()
    {
        SelriliaLodConverter.Converted -= OnConverted;
        // Only clears Instance when it still points here, leaving a newer instance alone.
        if (Instance == this) Instance = null;
    }

    public void SetFolder(string path, bool save = true, bool create = false)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try { path = Path.GetFullPath(path.Trim().Trim('"')); }
        catch (Exception e) { Status = "Invalid folder: " + e.Message; return; }
        if (create)
        {
            // Creation errors are ignored; FolderExists below reports the outcome.
            try { Directory.CreateDirectory(path); }
            catch (Exception) { }
        }
        Folder = path;
        FolderExists = Directory.Exists(path);
        // The old listing is cleared at once, so the headset sees an empty list until the first
        // scan merges.
        items = new List<Item>();
        // A scan of the folder before is dropped, so its files never merge into this one.
        scanTask = null;
        nextScan = 0; // force a scan on the next update
        if (save) { SelriliaPcSettings.Current.libraryFolder = path; SelriliaPcSettings.Save(); }
        Debug.Log($"[SelriliaSplatLibrary] folder '{path}'");
    }

    public void Rescan() { nextScan = 0; }

    // Headset commands first, then a folder scan every few seconds off the main thread,
    // and the state publish four times a second.
    void Update()
    {
        while (remoteCommands.TryDequeue(out var rc))
        {
            Debug.Log($"[SelriliaSplatLibrary] headset: {rc.op} '{rc.name}'");
            if (rc.op == SelriliaLibraryProtocol.Command.UnloadAll) UnloadAll();
            else if (rc.op == SelriliaLibraryProtocol.Command.Load) Load(rc.name, fromHeadset: true);
            else Unload(rc.name);
        }
        if (scanTask is { IsCompleted: true })
        {
            // A faulted scan is dropped and the previous listing stays. The next scan starts when
            // nextScan comes round.
            if (scanTask.Status == TaskStatus.RanToCompletion) MergeScan(scanTask.Result);
            scanTask = null;
        }
        if (scanTask == null && Time.unscaledTime >= nextScan && Folder != null)
        {
            // nextScan is set before the scan starts. A Rescan during a running scan still sets it
            // to 0, and that scan starts once the running one completes.
            nextScan = Time.unscaledTime + 3.0f;
            string folder = Folder;
            scanTask = Task.Run(() => Scan(folder));
        }

        if (Time.unscaledTime >= nextPublish)
        {
            nextPublish = Time.unscaledTime + 0.25f;
            RefreshStates();
            Publish();
        }
    }

    // ---- Asset operations (shared by the pad and the headset's commands) ----

    public void Load(string name, bool fromHeadset = false)
    {
        var item = Find(name);
        if (item == null || manager == null) return;
        // Already loaded or loading is a no-op, so a repeated command does not start a second
        // load.
        if (manager.IsLoaded(item.FullPath) || manager.IsLoading(item.FullPath)) return;
        // Clears an earlier failure so the entry shows Loading again instead of Failed.
        failed.Remove(item.FullPath);
        var p = item.Placement ?? new Placement();
        if (SelriliaCudaSplats.Active)
        {
            // A headset load passes a fixed forward view with -1 instead of the stored viewpoint.
            if (fromHeadset)
                SelriliaCudaSplats.Instance.SetRevealView(item.FullPath, Vector3.zero, Vector3.forward, -1f);
            else if (TryGetView(item, out var eye, out var direction, out var tanHalf))
                SelriliaCudaSplats.Instance.SetRevealView(item.FullPath, eye, direction, tanHalf);
        }
        // Not awaited. The load runs on its own, and a failure shows up through `failed` on a
        // later RefreshStates.
        LoadAndTrack(item.FullPath, p);
        RefreshStates();
    }

    public void Convert(string name)
    {
        var item = Find(name);
        if (item == null || !item.IsSource || SelriliaLodConverter.Instance == null) return;
        SelriliaLodConverter.Instance.Request(item.FullPath, urgent: true);
    }

    // Streaming progress of the loaded handle for this item; 1 when none is loaded.
    public float StreamProgress(Item item) =>
        manager.Loaded.FirstOrDefault(h => string.Equals(h.Path, item.FullPath, StringComparison.OrdinalIgnoreCase))?.StreamProgress ?? 1f;

    async Task LoadAndTrack(string fullPath, Placement p)
    {
        var handle = await manager.LoadAsync(fullPath, p.position, p.Rotation, p.scale,
            p.CoordinatesOr(manager.watchFolderCoordinates));
        // `this != null` uses Unity's destroyed-object check, so no failure is recorded once the
        // component is gone after the await. A null handle counts as a failure only if the path
        // did not end up loaded anyway.
        if (handle == null && this != null && !manager.IsLoaded(fullPath) && !cancelled.Remove(fullPath)) failed.Add(fullPath);
    }

    public void Unload(string name)
    {
        var item = Find(name);
        if (item == null || manager == null) return;
        // Clearing the failure lets a failed entry return to Unloaded.
        failed.Remove(item.FullPath);
        if (manager.IsLoading(item.FullPath)) cancelled.Add(item.FullPath);
        manager.Unload(item.FullPath);
        RefreshStates();
    }

    public void UnloadAll()
    {
        if (manager == null) return;
        foreach (var item in items)
            if (manager.IsLoaded(item.FullPath) || manager.IsLoading(item.FullPath))
            {
                if (manager.IsLoading(item.FullPath)) cancelled.Add(item.FullPath);
                manager.Unload(item.FullPath);
            }
        failed.Clear();
        RefreshStates();
    }

    public void SetPlacement(Item item, Placement placement)
    {
        item.Placement = placement;
        manager.SetPlacement(item.FullPath, placement.position, placement.Rotation, placement.scale);
        // Saved next to the entry. A "-lod.rad" thus gets its own file, which then takes
        // precedence over its source's in ReadPlacement.
        try { File.WriteAllText(item.FullPath + PlacementSuffix, JsonUtility.ToJson(placement, true)); }
        catch (Exception e) { Status = "Placement not saved: " + e.Message; }
    }

    public Item FindItem(string name) => Find(name);

    Item Find(string name) => items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

    static readonly string[] Extensions = { ".ply", ".spz", ".rad" };
    const int MaxEntries = 500; // cap the walk; a manager UI won't show more usefully anyway

    // Off the main thread: walking a slow volume can take seconds.
    static List<Item> Scan(string folder)
    {
        var list = new List<Item>();
        if (!Directory.Exists(folder)) return null;
        var stack = new Stack<string>();
        stack.Push(folder);
        // The cap applies to the walk order, which is depth-first from the last-pushed subfolder.
        // The sort below only orders the entries that were kept.
        while (stack.Count > 0 && list.Count < MaxEntries)
        {
            string dir = stack.Pop();
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir)) stack.Push(sub);
                // ToLowerInvariant makes the extension match case-insensitive.
                var names = Directory.EnumerateFiles(dir).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
                foreach (var f in names)
                {
                    bool rad = f.EndsWith(".rad", StringComparison.OrdinalIgnoreCase);
                    if (rad && File.Exists(f + ".converting")) continue; // not a finished asset yet
                    var fi = new FileInfo(f);
                    // Relative to the scanned root, with forward slashes. "C:\Lib\sub\x.ply" under
                    // "C:\Lib" becomes "sub/x.ply".
                    string rel = f.Substring(folder.Length).TrimStart('\\', '/').Replace('\\', '/');
                    string full = Path.GetFullPath(f);
                    // Sizes are floored to whole KB, so 1500 bytes becomes 1. The Min keeps the
                    // cast from wrapping past uint.MaxValue.
                    var item = new Item { Name = rel, FullPath = full, SizeKB = (uint)Math.Min(uint.MaxValue, fi.Length / 1024), Placement = ReadPlacement(f, names), LodPath = !rad && SelriliaLodConverter.HasLod(full) ? SelriliaLodConverter.LodPathFor(full) : null, ThumbPath = ThumbPathFor(full) };
                    var th = new FileInfo(item.ThumbPath);
                    if (th.Exists && th.Length > 0)
                    {
                        // Version: seconds xor size, low bit set so it is never 0; a touched-up
                        // image refreshes even when written within the same second.
                        item.ThumbVersion = (uint)(th.LastWriteTimeUtc.Ticks / TimeSpan.TicksPerSecond) ^ (uint)th.Length | 1;
                        try { item.ThumbBytes = File.ReadAllBytes(item.ThumbPath); }
                        catch (Exception) { item.ThumbVersion = 0; } // file busy: retry next rescan
                    }
                    list.Add(item);
                    if (list.Count >= MaxEntries) break;
                }
            }
            catch (Exception) { /* unreadable subfolder: skip */ }
        }
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    static Placement ReadPlacement(string file, List<string> siblings)
    {
        try
        {
            string p = file + PlacementSuffix;
            // Conversion output without a placement of its own uses its source's.
            if (!File.Exists(p) && file.EndsWith("-lod.rad", StringComparison.OrdinalIgnoreCase))
            {
                string stem = file.Substring(0, file.Length - "-lod.rad".Length);
                // Only siblings in the same directory are searched, because `names` holds just
                // that directory's matches.
                var src = siblings.FirstOrDefault(f => !f.EndsWith(".rad", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.ChangeExtension(f, null), stem, StringComparison.OrdinalIgnoreCase));
                if (src != null) p = src + PlacementSuffix;
            }
            if (File.Exists(p))
                return JsonUtility.FromJson<Placement>(File.ReadAllText(p)) ?? new Placement();
        }
        catch (Exception) { }
        return new Placement();
    }

    // Takes over a finished scan and re-encodes the thumbnails for the headset.
    void MergeScan(List<Item> scanned)
    {
        // Scan returns null only when the folder is missing. That case becomes an empty listing
        // with FolderExists false.
        FolderExists = scanned != null;
        items = scanned ?? new List<Item>();
        RefreshStates();
        var chunks = new Dictionary<string, List<byte[]>>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (item.ThumbVersion != 0 && item.ThumbBytes != null)
                chunks[item.Name] = SelriliaLibraryProtocol.EncodeThumb(item.Name, item.ThumbVersion, item.ThumbBytes);
            // Raw bytes are dropped once encoded, so items keep only the version and the chunk set
            // holds the data.
            item.ThumbBytes = null;
        }
        // The whole set is swapped under the lock. ThumbChunks readers therefore see either the
        // old set or the new one, never a mix.
        lock (thumbLock) thumbChunks = chunks;
    }

    void RefreshStates()
    {
        foreach (var item in items)
        {
            if (manager.IsLoaded(item.FullPath)) item.State = SelriliaLibraryProtocol.EntryState.Loaded;
            else if (manager.IsLoading(item.FullPath)) item.State = SelriliaLibraryProtocol.EntryState.Loading;
            else if (failed.Contains(item.FullPath)) item.State = SelriliaLibraryProtocol.EntryState.Failed;
            else item.State = SelriliaLibraryProtocol.EntryState.Unloaded;
        }
        int loaded = 0;
        long splats = 0;
        foreach (var handle in manager.Loaded)
        {
            loaded++;
            splats += handle.SplatCount;
        }
        Status = !FolderExists && Folder != null ? "Folder not found: " + Folder
            : loaded == 0 ? $"{items.Count} file(s), nothing loaded"
            : $"{loaded} loaded, {splats / 1e6:F1} M splats";
        var converter = SelriliaLodConverter.Instance;
        if (converter != null && converter.Current != null)
            Status += " · converting " + Path.GetFileName(converter.Current) + " to .rad";
    }

    void Publish()
    {
        var entries = items.Select(i => new SelriliaLibraryProtocol.Entry { name = i.Name, sizeKB = i.SizeKB, state = i.State, thumb = i.ThumbVersion }).ToList();
        // Includes each thumbnail version, so a rewritten thumbnail republishes even when names
        // and states are unchanged.
        string signature = Status + "|" + string.Join("|", entries.Select(e => $"{e.name}:{(int)e.state}:{e.thumb}"));
        if (signature == publishedSignature) return;
        publishedSignature = signature;
        // The revision only rises when the signature changes. With an unchanged signature the same
        // chunk set stays published.
        revision++;
        EncodedChunks = SelriliaLibraryProtocol.EncodeState(revision, Status, entries);
    }

    Task<List<Item>> scanTask;
    float nextScan, nextPublish;
    List<Item> items = new List<Item>();
    readonly HashSet<string> failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Loads unloaded before they finished: their null handle is no failure.
    readonly HashSet<string> cancelled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // ---- Library protocol ----
    // One immutable chunk set rebuilt only when the published signature changes, swapped by reference.
    uint revision;
    /// <summary>
    /// Starts as revision 0 with no entries, so readers have a valid set before the first publish.
    /// </summary>
    public static volatile List<byte[]> EncodedChunks = SelriliaLibraryProtocol.EncodeState(0, "", new List<SelriliaLibraryProtocol.Entry>());
    // Status plus <entry>:<state>:<thumb version> per item, as last published.
    string publishedSignature = "";
}
