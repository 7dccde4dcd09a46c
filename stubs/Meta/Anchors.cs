// Stand-in for the headset SDK's anchors (OVRAnchor and its components, OVRSpatialAnchor): the scene
// describes one plain room, 4 x 4 m and 2.5 m high, centred on the tracking origin (a floor, a ceiling
// and four walls, each a plane anchor, and the room's global mesh, a closed box); spatial anchors are saved and shared in a folder of this machine that
// every headset process uses, so two headsets on one machine see the same anchors at the same place.
// Poses are in tracking space, which lies in the world where the main camera, as the head, puts it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.XR;

/// <summary>The runtime's side: the anchors that this process knows, the room, and the shared folder.</summary>
static class HeadsetSpace
{
    /// <summary>An anchor of the runtime: its pose in tracking space (the engine's handedness) and the
    /// data of its components.</summary>
    internal sealed class Anchor
    {
        public Guid uuid;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public bool localized;
        public bool locatableEnabled;
        public Rect? plane;
        public Bounds? volume;
        public (Vector3[] vertices, int[] indices)? triangles;
        /// <summary>The spatial anchor component that holds it, if any.</summary>
        public OVRSpatialAnchor holder;
    }

    internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "selrilia-headset");
    static readonly Dictionary<Guid, Anchor> known = new Dictionary<Guid, Anchor>();
    static List<Anchor> room;

    static Anchor Add(Guid uuid, Vector3 position, Quaternion rotation)
    {
        var a = new Anchor { uuid = uuid, position = position, rotation = rotation };
        known[uuid] = a;
        return a;
    }

    internal static Anchor Find(Guid uuid) => known.TryGetValue(uuid, out Anchor a) ? a : null;

    /// <summary>A new spatial anchor at a tracking-space pose: located at once.</summary>
    internal static Anchor Create(Vector3 position, Quaternion rotation)
    {
        Anchor a = Add(Guid.NewGuid(), position, rotation);
        a.localized = a.locatableEnabled = true;
        return a;
    }

    /// <summary>The room's plane anchors and its global mesh, with fixed ids as the device keeps its scanned room. Their
    /// locatable component starts disabled, as the SDK has it. The floor is at the tracking origin's
    /// height when the XR input tracks from the floor, else 1.6 m below it (the origin at eye level).</summary>
    internal static List<Anchor> Room()
    {
        if (room != null) return room;
        const float half = 2f, height = 2.5f;
        var inputs = new List<XRInputSubsystem>();
        SubsystemManager.GetSubsystems(inputs);
        float floor = inputs.Any(s => s.running && s.GetTrackingOriginMode() == TrackingOriginModeFlags.Floor) ? 0f : -1.6f;
        room = new List<Anchor>();
        // Each plane's +z is its normal, into the room; the plane lies in its own x-y.
        void AddPlane(string id, Vector3 at, Quaternion facing, float width, float depth)
        {
            Anchor a = Add(new Guid(id), at, facing);
            a.localized = true;
            a.plane = new Rect(-width / 2f, -depth / 2f, width, depth);
            room.Add(a);
        }
        float wall = floor + height / 2f;
        AddPlane("5e1a0000-0000-4000-8000-000000000001", new Vector3(0f, floor, 0f), Quaternion.Euler(-90f, 0f, 0f), 2f * half, 2f * half);
        AddPlane("5e1a0000-0000-4000-8000-000000000002", new Vector3(0f, wall, half), Quaternion.Euler(0f, 180f, 0f), 2f * half, height);
        AddPlane("5e1a0000-0000-4000-8000-000000000003", new Vector3(0f, wall, -half), Quaternion.identity, 2f * half, height);
        AddPlane("5e1a0000-0000-4000-8000-000000000004", new Vector3(half, wall, 0f), Quaternion.Euler(0f, -90f, 0f), 2f * half, height);
        AddPlane("5e1a0000-0000-4000-8000-000000000005", new Vector3(-half, wall, 0f), Quaternion.Euler(0f, 90f, 0f), 2f * half, height);
        AddPlane("5e1a0000-0000-4000-8000-000000000006", new Vector3(0f, floor + height, 0f), Quaternion.Euler(90f, 0f, 0f), 2f * half, 2f * half);
        // The global mesh: the box's eight corners (bit 0 x, bit 1 y, bit 2 z), two triangles a side.
        Anchor mesh = Add(new Guid("5e1a0000-0000-4000-8000-000000000007"), Vector3.zero, Quaternion.identity);
        mesh.localized = true;
        Vector3[] corners = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -half : half, (i & 2) == 0 ? floor : floor + height, (i & 4) == 0 ? -half : half)).ToArray();
        mesh.triangles = (corners, new[] { 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 });
        room.Add(mesh);
        return room;
    }

    /// <summary>An anchor read from a file of the shared folder (saved or shared), known from then on;
    /// one known already keeps its state.</summary>
    internal static Anchor Load(string file)
    {
        if (!Guid.TryParse(Path.GetFileName(file), out Guid uuid)) return null;
        if (Find(uuid) is Anchor live) return live;
        float[] v;
        try { v = File.ReadAllText(file).Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray(); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException) { return null; }
        if (v.Length != 7) return null;
        Anchor a = Add(uuid, new Vector3(v[0], v[1], v[2]), new Quaternion(v[3], v[4], v[5], v[6]));
        a.locatableEnabled = true;
        return a;
    }

    /// <summary>Written whole under a temporary name, then renamed, so no reader sees half a file.</summary>
    internal static void Write(string folder, Anchor a)
    {
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, a.uuid.ToString());
        string temp = file + "." + Environment.ProcessId + ".tmp";
        Vector3 p = a.position;
        Quaternion q = a.rotation;
        File.WriteAllText(temp, string.Join(" ", new[] { p.x, p.y, p.z, q.x, q.y, q.z, q.w }.Select(f => f.ToString("R", CultureInfo.InvariantCulture))));
        File.Move(temp, file, true);
    }

    internal static string Saved => Path.Combine(Folder, "anchors");
    internal static string Group(Guid group) => Path.Combine(Folder, "groups", group.ToString());

    /// <summary>Where tracking space lies in the world: the main camera is the head, so the map takes the
    /// head's tracking pose onto the camera's pose (identity without a camera).</summary>
    internal static (Vector3 position, Quaternion rotation) TrackingToWorld()
    {
        Camera cam = Camera.main;
        if (cam == null) return (Vector3.zero, Quaternion.identity);
        OVRPose head = OVRPlugin.GetNodePose(OVRPlugin.Node.Head, OVRPlugin.Step.Render).ToOVRPose();
        Quaternion rotation = cam.transform.rotation * Quaternion.Inverse(head.orientation);
        return (cam.transform.position - rotation * head.position, rotation);
    }
}

public readonly struct OVRAnchor
{
    public enum FetchResult { Success = 0, Failure = -1000 }
    public enum SaveResult { Success = 0, Failure = -1000 }
    public enum EraseResult { Success = 0, Failure = -1000 }
    public enum ShareResult { Success = 0, Failure = -1000 }

    /// <summary>Which anchors to fetch: those with one of the ids (when given) and the component (when
    /// given).</summary>
    public struct FetchOptions
    {
        public IEnumerable<Guid> Uuids;
        public Type SingleComponentType;
    }

    readonly HeadsetSpace.Anchor anchor;
    internal OVRAnchor(HeadsetSpace.Anchor anchor) { this.anchor = anchor; }

    /// <summary>By id: the room's, this process's and the saved anchors; without ids: the room's.</summary>
    public static OVRTask<OVRResult<List<OVRAnchor>, FetchResult>> FetchAnchorsAsync(List<OVRAnchor> anchors, FetchOptions options,
        Action<List<OVRAnchor>, int> incrementalResultsCallback = null)
    {
        if (anchors == null) throw new ArgumentNullException(nameof(anchors));
        anchors.Clear();
        IEnumerable<HeadsetSpace.Anchor> found;
        if (options.Uuids != null)
            found = options.Uuids.Distinct().Select(id => HeadsetSpace.Find(id) ?? HeadsetSpace.Room().FirstOrDefault(r => r.uuid == id)
                ?? HeadsetSpace.Load(Path.Combine(HeadsetSpace.Saved, id.ToString()))).Where(a => a != null).ToList();
        else
            found = HeadsetSpace.Room().ToList();
        anchors.AddRange(found.Select(a => new OVRAnchor(a)).Where(a => options.SingleComponentType == null || a.Has(options.SingleComponentType)));
        incrementalResultsCallback?.Invoke(anchors, 0);
        return OVRTask<OVRResult<List<OVRAnchor>, FetchResult>>.Later(new OVRResult<List<OVRAnchor>, FetchResult>(anchors, FetchResult.Success));
    }

    /// <summary>Each component type: whether an anchor has it, and the component on that anchor. Every
    /// anchor is locatable.</summary>
    static readonly Dictionary<Type, (Func<HeadsetSpace.Anchor, bool> has, Func<HeadsetSpace.Anchor, object> of)> components =
        new Dictionary<Type, (Func<HeadsetSpace.Anchor, bool>, Func<HeadsetSpace.Anchor, object>)>
        {
            [typeof(OVRLocatable)] = (a => true, a => new OVRLocatable(a)),
            [typeof(OVRBounded2D)] = (a => a.plane.HasValue, a => new OVRBounded2D(a)),
            [typeof(OVRBounded3D)] = (a => a.volume.HasValue, a => new OVRBounded3D(a)),
            [typeof(OVRTriangleMesh)] = (a => a.triangles.HasValue, a => new OVRTriangleMesh(a)),
        };

    bool Has(Type component) => anchor != null && components.TryGetValue(component, out var c) && c.has(anchor);

    public bool TryGetComponent<T>(out T component) where T : struct, IOVRAnchorComponent<T>
    {
        bool has = Has(typeof(T));
        component = has ? (T)components[typeof(T)].of(anchor) : default;
        return has;
    }
}

/// <summary>Marks the component types that an anchor may have.</summary>
public interface IOVRAnchorComponent<T> { }

/// <summary>The anchor's pose in tracking space, once the component is enabled.</summary>
public readonly struct OVRLocatable : IOVRAnchorComponent<OVRLocatable>
{
    public readonly struct TrackingSpacePose
    {
        public Vector3? Position { get; }
        public Quaternion? Rotation { get; }
        public bool IsPositionTracked { get; }
        public bool IsRotationTracked { get; }
        internal TrackingSpacePose(Vector3 position, Quaternion rotation, bool tracked)
        {
            Position = position;
            Rotation = rotation;
            IsPositionTracked = IsRotationTracked = tracked;
        }
    }

    readonly HeadsetSpace.Anchor anchor;
    internal OVRLocatable(HeadsetSpace.Anchor anchor) { this.anchor = anchor; }

    public bool IsEnabled => anchor != null && anchor.locatableEnabled;

    public OVRTask<bool> SetEnabledAsync(bool enabled, double timeout = 0)
    {
        if (anchor == null) return OVRTask<bool>.Later(false);
        anchor.locatableEnabled = enabled;
        return OVRTask<bool>.Later(true);
    }

    public bool TryGetSceneAnchorPose(out TrackingSpacePose pose)
    {
        pose = IsEnabled ? new TrackingSpacePose(anchor.position, anchor.rotation, anchor.localized) : default;
        return IsEnabled;
    }
}

/// <summary>A plane: its rectangle and outline in its own x-y.</summary>
public readonly struct OVRBounded2D : IOVRAnchorComponent<OVRBounded2D>
{
    readonly HeadsetSpace.Anchor anchor;
    internal OVRBounded2D(HeadsetSpace.Anchor anchor) { this.anchor = anchor; }

    public bool IsEnabled => anchor?.plane != null;
    public Rect BoundingBox => anchor?.plane ?? default;

    /// <summary>The outline is the rectangle's four corners.</summary>
    public bool TryGetBoundaryPointsCount(out int count)
    {
        count = IsEnabled ? 4 : 0;
        return IsEnabled;
    }

    /// <summary>Counter-clockwise from the lower left; false when the array is shorter than the count.</summary>
    public bool TryGetBoundaryPoints(NativeArray<Vector2> positions)
    {
        if (!IsEnabled || positions.Length < 4) return false;
        Rect r = BoundingBox;
        positions[0] = new Vector2(r.xMin, r.yMin);
        positions[1] = new Vector2(r.xMax, r.yMin);
        positions[2] = new Vector2(r.xMax, r.yMax);
        positions[3] = new Vector2(r.xMin, r.yMax);
        return true;
    }
}

/// <summary>A volume: its box in its own space.</summary>
public readonly struct OVRBounded3D : IOVRAnchorComponent<OVRBounded3D>
{
    readonly HeadsetSpace.Anchor anchor;
    internal OVRBounded3D(HeadsetSpace.Anchor anchor) { this.anchor = anchor; }

    public bool IsEnabled => anchor?.volume != null;
    public Bounds BoundingBox => anchor?.volume ?? default;
}

/// <summary>A scanned mesh: the room's global mesh.</summary>
public readonly struct OVRTriangleMesh : IOVRAnchorComponent<OVRTriangleMesh>
{
    readonly HeadsetSpace.Anchor anchor;
    internal OVRTriangleMesh(HeadsetSpace.Anchor anchor) { this.anchor = anchor; }

    public bool IsEnabled => anchor?.triangles != null;

    public bool TryGetCounts(out int vertexCount, out int triangleCount)
    {
        vertexCount = IsEnabled ? anchor.triangles.Value.vertices.Length : 0;
        triangleCount = IsEnabled ? anchor.triangles.Value.indices.Length / 3 : 0;
        return IsEnabled;
    }

    /// <summary>False unless the arrays hold exactly the vertices and three indices a triangle.</summary>
    public bool TryGetMesh(NativeArray<Vector3> positions, NativeArray<int> indices)
    {
        if (!TryGetCounts(out int vertexCount, out int triangleCount) || positions.Length != vertexCount || indices.Length != triangleCount * 3)
            return false;
        var (vertices, triangles) = anchor.triangles.Value;
        for (int i = 0; i < vertexCount; i++) positions[i] = vertices[i];
        for (int i = 0; i < triangles.Length; i++) indices[i] = triangles[i];
        return true;
    }
}

/// <summary>A spatial anchor: created at the object's pose in its first frame (unless an unbound anchor
/// was bound to it first); the object then follows the anchor.</summary>
public class OVRSpatialAnchor : MonoBehaviour
{
    HeadsetSpace.Anchor anchor;
    readonly List<OVRTask<bool>> waiting = new List<OVRTask<bool>>();

    public Guid Uuid => anchor?.uuid ?? Guid.Empty;
    public bool Created => anchor != null;
    public bool Localized => anchor != null && anchor.localized;
    public bool IsTracked => Localized;

    /// <summary>True once created and localized; false when the anchor never will be (destroyed first).</summary>
    public OVRTask<bool> WhenLocalizedAsync()
    {
        if (Localized) return OVRTask<bool>.Later(true);
        OVRTask<bool> task = OVRTask<bool>.Pending();
        waiting.Add(task);
        return task;
    }

    void Start()
    {
        if (anchor != null) return;
        var (origin, turn) = HeadsetSpace.TrackingToWorld();
        Quaternion back = Quaternion.Inverse(turn);
        anchor = HeadsetSpace.Create(back * (transform.position - origin), back * transform.rotation);
        anchor.holder = this;
        Settle(true);
    }

    void Settle(bool localized)
    {
        foreach (OVRTask<bool> task in waiting) task.CompleteLater(localized);
        waiting.Clear();
    }

    void LateUpdate()
    {
        if (!Localized) return;
        var (origin, turn) = HeadsetSpace.TrackingToWorld();
        transform.SetPositionAndRotation(origin + turn * anchor.position, turn * anchor.rotation);
    }

    void OnDestroy()
    {
        if (anchor != null && anchor.holder == this) anchor.holder = null;
        Settle(false);
    }

    public OVRTask<OVRResult<OVRAnchor.SaveResult>> SaveAnchorAsync() =>
        OVRTask<OVRResult<OVRAnchor.SaveResult>>.Later(new OVRResult<OVRAnchor.SaveResult>(
            Created && Store(HeadsetSpace.Saved, anchor) ? OVRAnchor.SaveResult.Success : OVRAnchor.SaveResult.Failure));

    public OVRTask<OVRResult<OVRAnchor.EraseResult>> EraseAnchorAsync()
    {
        var status = OVRAnchor.EraseResult.Failure;
        if (Created)
        {
            try
            {
                File.Delete(Path.Combine(HeadsetSpace.Saved, Uuid.ToString()));
                status = OVRAnchor.EraseResult.Success;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }
        return OVRTask<OVRResult<OVRAnchor.EraseResult>>.Later(new OVRResult<OVRAnchor.EraseResult>(status));
    }

    /// <summary>Copies the anchors into the group, where any headset process loads them from.</summary>
    public static OVRTask<OVRResult<OVRAnchor.ShareResult>> ShareAsync(IEnumerable<OVRSpatialAnchor> anchors, Guid groupUuid)
    {
        List<OVRSpatialAnchor> list = anchors?.ToList();
        bool ok = list != null && list.Count > 0 && groupUuid != Guid.Empty && list.All(a => a != null && a.Created)
            && list.All(a => Store(HeadsetSpace.Group(groupUuid), a.anchor));
        return OVRTask<OVRResult<OVRAnchor.ShareResult>>.Later(new OVRResult<OVRAnchor.ShareResult>(
            ok ? OVRAnchor.ShareResult.Success : OVRAnchor.ShareResult.Failure));
    }

    static bool Store(string folder, HeadsetSpace.Anchor a)
    {
        try { HeadsetSpace.Write(folder, a); return true; }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
    }

    /// <summary>The saved anchors among the ids; ids not saved, and anchors that a component of this
    /// process holds, are left out.</summary>
    public static OVRTask<OVRResult<List<UnboundAnchor>, OVRAnchor.FetchResult>> LoadUnboundAnchorsAsync(IEnumerable<Guid> uuids,
        List<UnboundAnchor> unboundAnchors, Action<List<UnboundAnchor>, int> onIncrementalResultsAvailable = null) =>
        Unbound(uuids.Select(id => Path.Combine(HeadsetSpace.Saved, id.ToString())), unboundAnchors, onIncrementalResultsAvailable);

    /// <summary>The anchors shared to the group so far.</summary>
    public static OVRTask<OVRResult<List<UnboundAnchor>, OVRAnchor.FetchResult>> LoadUnboundSharedAnchorsAsync(Guid groupUuid,
        List<UnboundAnchor> unboundAnchors, Action<List<UnboundAnchor>, int> onIncrementalResultsAvailable = null)
    {
        string folder = HeadsetSpace.Group(groupUuid);
        return Unbound(Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0], unboundAnchors, onIncrementalResultsAvailable);
    }

    static OVRTask<OVRResult<List<UnboundAnchor>, OVRAnchor.FetchResult>> Unbound(IEnumerable<string> files,
        List<UnboundAnchor> unboundAnchors, Action<List<UnboundAnchor>, int> onIncrementalResultsAvailable)
    {
        if (unboundAnchors == null) throw new ArgumentNullException(nameof(unboundAnchors));
        unboundAnchors.Clear();
        unboundAnchors.AddRange(files.Where(File.Exists).Select(HeadsetSpace.Load).Where(a => a != null && a.holder == null)
            .Select(a => new UnboundAnchor(a)));
        onIncrementalResultsAvailable?.Invoke(unboundAnchors, 0);
        return OVRTask<OVRResult<List<UnboundAnchor>, OVRAnchor.FetchResult>>.Later(
            new OVRResult<List<UnboundAnchor>, OVRAnchor.FetchResult>(unboundAnchors, OVRAnchor.FetchResult.Success));
    }

    /// <summary>A loaded anchor not yet held by a component: it localizes on request, then binds to a new
    /// OVRSpatialAnchor before that one's first frame.</summary>
    public readonly struct UnboundAnchor
    {
        readonly HeadsetSpace.Anchor anchor;
        internal UnboundAnchor(HeadsetSpace.Anchor anchor) { this.anchor = anchor; }

        public bool Localized => anchor != null && anchor.localized;

        /// <summary>The room is the one the anchor was made in, so it always localizes.</summary>
        public OVRTask<bool> LocalizeAsync(double timeout = 0)
        {
            if (anchor == null) return OVRTask<bool>.Later(false);
            anchor.localized = true;
            return OVRTask<bool>.Later(true);
        }

        public void BindTo(OVRSpatialAnchor spatialAnchor)
        {
            if (spatialAnchor == null) throw new ArgumentNullException(nameof(spatialAnchor));
            if (anchor == null) throw new InvalidOperationException("The unbound anchor is not valid.");
            if (spatialAnchor.Created) throw new InvalidOperationException($"The spatial anchor is already bound to {spatialAnchor.Uuid}.");
            if (anchor.holder != null) throw new InvalidOperationException($"The anchor {anchor.uuid} is already bound to a spatial anchor.");
            spatialAnchor.anchor = anchor;
            anchor.holder = spatialAnchor;
            if (anchor.localized) spatialAnchor.Settle(true);
        }
    }
}
