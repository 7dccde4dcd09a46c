/*
 * Each frame, Update reads the slot the PC client assigned and switches between host and guest
 * roles. SwitchRole tears down the previous anchor and session, then starts one of two paths: the
 * host loads or creates an anchor, advertises and shares it, while the guest discovers a session
 * and loads the group's shared anchor, retrying every 3 seconds. A generation counter rises on
 * each switch; every async run captures it and checks it after its awaits, so a stale run discards
 * its result. TryGetAnchorPose turns the bound anchor into a position and yaw through a separately
 * fetched OVRLocatable, and it feeds both the periodic log and the debug marker. State and Status
 * report progress as a packet code plus text, and AnchorId folds the anchor uuid into 32 bits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selrilia.VR;

/// <summary>
/// Local co-location: takes the role from the slot the PC assigned (slot 0 hosts). The host loads or
/// creates a saved spatial anchor, advertises a colocation session and shares the anchor to it; a guest
/// discovers the session and loads the same anchor.
/// </summary>
public class SelriliaColocation : MonoBehaviour
{
    /// <summary>
    /// Pending lasts only until the first slot arrives; after that the role is Host or Guest and
    /// changes only through SwitchRole.
    /// </summary>
    public enum Role { Pending, Host, Guest }
    public Role CurrentRole { get; private set; } = Role.Pending;

    /// <summary>
    /// PlayerPrefs key holding the host's last saved anchor uuid as text: LoadSavedAnchor reads it,
    /// CreateAnchor writes it after a successful save, and Reanchor deletes it.
    /// </summary>
    private const string PrefsAnchorKey = "Selrilia_Coloc_Anchor";

    public SelriliaQuestClient client;
    public string Status { get; private set; } = "waiting for the PC";
    /// <summary>
    /// A VRTrackingPacket code that moves together with Status, since both are set only by
    /// SetStatus.
    /// </summary>
    public byte State { get; private set; } = VRTrackingPacket.ColocWaiting;

    private OVRSpatialAnchor anchor;
    /// <summary>
    /// For the host this is the advertisement's group uuid; for a guest it is the last discovered
    /// advertisement uuid. Empty means none yet, which blocks guest retries in Update and the share
    /// step in Reanchor.
    /// </summary>
    private System.Guid groupUuid;
    /// <summary>
    /// Set while LoadSharedAnchor runs, so Update does not start a second load on top of it.
    /// </summary>
    private bool loadingShared;
    private int generation; // invalidates running async work whenever the role changes
    /// <summary>
    /// Unscaled time before which Update will not retry a guest load; each failed attempt sets it 3
    /// seconds ahead.
    /// </summary>
    private float nextGuestRetry;
    /// <summary>
    /// Stops a second Reanchor call from starting while one is still awaiting.
    /// </summary>
    private bool reanchoring;

    private void SetStatus(byte state, string text) { State = state; Status = text; }

    /// <summary>
    /// Zero until an anchor is bound; SetAnchorId never produces zero, so zero always means no
    /// anchor.
    /// </summary>
    public uint AnchorId { get; private set; }

    private void Start()
    {
        if (client == null) client = GetComponent<SelriliaQuestClient>();
        // Makes sure an OVRManager exists, creating a bare one when the scene has none.
        if (FindAnyObjectByType<OVRManager>() == null) new GameObject("OVRManager").AddComponent<OVRManager>();
    }

    private Transform marker;
    private float nextLog;
    /// <summary>
    /// Valid only while hasLocatable is set and locatableFor equals the current anchor uuid;
    /// anything else triggers a refetch.
    /// </summary>
    private OVRLocatable locatable;
    private bool hasLocatable;
    /// <summary>
    /// Together with nextFetchTime, this allows at most one fetch in flight and at most one new
    /// start every 2 seconds.
    /// </summary>
    private bool fetchingLocatable;
    private float nextFetchTime;
    private System.Guid locatableFor;
    // The raw scene-anchor pose can face the opposite way from the anchor object; the correction
    // (0 or 180 degrees) is measured once per fetched locatable.
    private float yawOffset;
    private bool hasYawOffset;

    private void Update()
    {
        // -1 means no slot is assigned yet, which leaves the current role untouched.
        int slot = client != null ? client.AssignedSlot : -1;
        if (slot >= 0)
        {
            // Example: slot 0 becomes Host, while slot 1 or slot 3 becomes Guest.
            var wanted = slot == 0 ? Role.Host : Role.Guest;
            if (wanted != CurrentRole) SwitchRole(wanted, slot);
        }
        UpdateMarker(client != null && client.ShowRoomDebug);
        // Guest retry path: it needs a known group, no bound anchor, no load in progress and an
        // elapsed delay. The first load for a group comes from OnSessionDiscovered instead.
        if (CurrentRole == Role.Guest && anchor == null && !loadingShared && groupUuid != System.Guid.Empty
            && Time.unscaledTime >= nextGuestRetry)
        {
            LoadSharedAnchor(groupUuid);
        }
        if (Time.unscaledTime >= nextLog)
        {
            // Throttles the status log to one line every 5 seconds of unscaled time.
            nextLog = Time.unscaledTime + 5f;
            var pose = TryGetAnchorPose(out var p, out var y) ? $"anchor=({p.x:F2},{p.y:F2},{p.z:F2}) yaw={y:F1}" : "no anchor pose";
            Debug.Log($"[SelriliaColoc] {CurrentRole}: {Status}; {pose} id={AnchorId:X8}");
        }
    }

    /// <summary>
    /// World-frame position and yaw of the shared anchor, read from OVR's raw scene-anchor pose. The yaw
    /// is turned by 180 degrees when the raw pose disagrees with the anchor object by more than 90.
    /// </summary>
    public bool TryGetAnchorPose(out Vector3 position, out float yawDegrees)
    {
        position = Vector3.zero;
        yawDegrees = 0f;
        // Only an anchor that is both localized and currently tracked gives a pose.
        if (anchor == null || !anchor.Localized || !anchor.IsTracked) return false;
        // This also catches an anchor replaced by Reanchor or a role switch, because the new uuid
        // no longer matches locatableFor.
        if (!hasLocatable || locatableFor != anchor.Uuid)
        {
            // (re)fetch the locatable whenever the anchor's uuid changes
            if (!fetchingLocatable && Time.unscaledTime >= nextFetchTime)
            {
                nextFetchTime = Time.unscaledTime + 2f;
                FetchLocatable(anchor.Uuid);
            }
            // Returns false until the async fetch completes, so callers see no pose for at least
            // one frame after the anchor changes.
            return false;
        }

        if (!locatable.TryGetSceneAnchorPose(out var pose) || !pose.Position.HasValue || !pose.Rotation.HasValue) return false;

        // Projects the forward vector onto the horizontal plane, keeping only heading and dropping
        // pitch.
        Vector3 forward = pose.Rotation.Value * Vector3.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 1e-6f) return false; // degenerate, nothing to snap to yet
        // Yaw is measured clockwise from +Z: a forward of (1,0,0) gives 90, and (0,0,-1) gives
        // 180.
        float rawYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;

        if (!hasYawOffset)
        {
            // compare against the anchor object's own heading
            Vector3 f = anchor.transform.rotation * Vector3.forward;
            float trueYaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            // Example: raw 170 against object -10 gives DeltaAngle 180, so the offset is 180. Raw
            // 30 against object 40 gives 10, so the offset is 0.
            yawOffset = Mathf.Abs(Mathf.DeltaAngle(rawYaw, trueYaw)) > 90f ? 180f : 0f;
            hasYawOffset = true;
            Debug.Log($"[SelriliaColoc] raw anchor yaw {rawYaw:F1}, object yaw {trueYaw:F1} -> offset {yawOffset:F0}");
        }

        position = pose.Position.Value;
        // Wraps the result into [-180, 180). Example: raw 170 plus offset 180 plus 180 is 530,
        // Repeat gives 170, and subtracting 180 yields -10.
        yawDegrees = Mathf.Repeat(rawYaw + yawOffset + 180f, 360f) - 180f;
        return true;
    }

    private async void FetchLocatable(System.Guid uuid)
    {
        fetchingLocatable = true;
        try
        {
            var found = new List<OVRAnchor>();
            var opts = new OVRAnchor.FetchOptions { Uuids = new[] { uuid } };
            var result = await OVRAnchor.FetchAnchorsAsync(found, opts);
            // Only the first fetched anchor is used; any failure leaves hasLocatable false, so the
            // next pose read after 2 seconds retries.
            if (result.Success && found.Count > 0 && found[0].TryGetComponent<OVRLocatable>(out var loc))
            {
                locatable = loc;
                locatableFor = uuid;
                hasLocatable = true;
                hasYawOffset = false; // re-measure on the next pose read; a new anchor instance can have a different bias
            }
            else
            {
                Debug.LogWarning($"[SelriliaColoc] anchor {uuid} not fetchable for raw pose: {result.Status}");
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
        finally
        {
            // Cleared in finally, so even a thrown fetch does not block later retries.
            fetchingLocatable = false;
        }
    }

    private async void SwitchRole(Role wanted, int slot)
    {
        var was = CurrentRole;
        CurrentRole = wanted;
        // Raised before any await, so host, guest or re-anchor runs from the old role see a
        // mismatch when they resume.
        generation++;
        Debug.Log($"[SelriliaColoc] role {was} -> {wanted} (slot {slot})");
        // The old anchor object goes away at once, so pose reads return false until the new role
        // binds its own anchor.
        if (anchor != null) Destroy(anchor.gameObject);
        anchor = null;
        hasLocatable = false;
        // Clearing the group stops Update's guest retry until a new session is discovered or
        // advertised.
        groupUuid = System.Guid.Empty;
        AnchorId = 0;
        try
        {
            if (was == Role.Guest)
            {
                // Unsubscribes before stopping discovery, so no late discovery event reaches
                // OnSessionDiscovered.
                OVRColocationSession.ColocationSessionDiscovered -= OnSessionDiscovered;
                await OVRColocationSession.StopDiscoveryAsync();
            }
            else if (was == Role.Host)
            {
                await OVRColocationSession.StopAdvertisementAsync();
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[SelriliaColoc] stopping the {was} session: {e.Message}");
        }
        // A later SwitchRole during the awaits above has already changed CurrentRole; bailing out
        // here means only the newest switch starts a host or guest path.
        if (CurrentRole != wanted) return; // switched again meanwhile
        SetStatus(wanted == Role.Host ? VRTrackingPacket.ColocHostPreparing : VRTrackingPacket.ColocGuestLooking,
                  wanted == Role.Host ? "preparing the room anchor" : "starting the host search");
        switch (wanted)
        {
            case Role.Host:
                RunHost();
                break;
            case Role.Guest:
                StartGuest();
                break;
        }
    }

    /// <summary>
    /// Debug mode: a marker at the shared anchor's pose (axes: right X red / up Y green / forward Z blue).
    /// Parented to the headset's parent.
    /// </summary>
    private void UpdateMarker(bool show)
    {
        // Hides the marker whenever debug is off or no pose is available; the object is kept for
        // reuse instead of being destroyed.
        if (!show || !TryGetAnchorPose(out var pos, out var yaw))
        {
            if (marker != null && marker.gameObject.activeSelf) marker.gameObject.SetActive(false);
            return;
        }
        var head = client != null && client.headTransform != null ? client.headTransform : (Camera.main != null ? Camera.main.transform : null);
        if (head == null) return;
        if (marker == null) marker = BuildMarker();
        // With worldPositionStays false, the position and yaw below are assigned as local values
        // under the head's parent.
        if (marker.parent != head.parent) marker.SetParent(head.parent, false);
        marker.localPosition = pos;
        // yaw only, so it's readable as the room's "up"
        marker.localRotation = Quaternion.Euler(0f, yaw, 0f);
        if (!marker.gameObject.activeSelf) marker.gameObject.SetActive(true);
    }

    /// <summary>
    /// Each bar is offset by half its length so it starts at the origin. The red X bar, 0.5 long
    /// and centred at 0.25, spans 0 to 0.5. The blue Z bar spans 0 to 0.8. A 6 cm white cube marks
    /// the origin.
    /// </summary>
    private static Transform BuildMarker()
    {
        var root = new GameObject("SelriliaAnchorMarker").transform;
        Axis(root, new Vector3(0.25f, 0, 0), new Vector3(0.5f, 0.02f, 0.02f), new Color(1f, 0.25f, 0.25f));
        Axis(root, new Vector3(0, 0.25f, 0), new Vector3(0.02f, 0.5f, 0.02f), new Color(0.3f, 1f, 0.3f));
        Axis(root, new Vector3(0, 0, 0.4f), new Vector3(0.02f, 0.02f, 0.8f), new Color(0.3f, 0.5f, 1f));
        Axis(root, Vector3.zero, Vector3.one * 0.06f, Color.white);
        return root;
    }

    private static void Axis(Transform root, Vector3 center, Vector3 size, Color color)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Removes the collider so the marker bars take no part in physics or raycasts.
        Destroy(g.GetComponent<Collider>());
        g.transform.SetParent(root, false);
        g.transform.localPosition = center;
        g.transform.localScale = size;
        var mat = SelriliaQuestUI.OnTopMaterial();
        // Without a material, the cube keeps its default look; with one, each bar gets its own
        // copy so the colours stay separate.
        if (mat != null) g.GetComponent<MeshRenderer>().sharedMaterial = new Material(mat) { color = color };
    }

    private async void RunHost()
    {
        int gen = generation;
        try
        {
            var fromSave = await LoadSavedAnchor();
            // A saved anchor is tried first so the host keeps the same room origin across runs;
            // creation happens only when loading yields nothing.
            if (fromSave == null) fromSave = await CreateAnchor();
            // Both loaders have already logged why they failed; CreateAnchor also set the failed
            // status.
            if (fromSave == null) return;
            // If the role changed while loading, the anchor is destroyed here so no orphan object
            // is left behind.
            if (gen != generation) { Destroy(fromSave.gameObject); return; }
            anchor = fromSave;
            SetAnchorId(anchor.Uuid);

            // The advertisement carries the anchor uuid's 16 bytes as its payload.
            var adv = await OVRColocationSession.StartAdvertisementAsync(anchor.Uuid.ToByteArray());
            if (!adv.Success)
            {
                SetStatus(VRTrackingPacket.ColocHostFailed, $"advertisement failed: {adv.Status}");
                Debug.LogWarning("[SelriliaColoc] " + Status);
                return;
            }
            // A role switch during advertisement ends this run before the group is stored or the
            // anchor is shared, and stops the advertisement unless the device is host again.
            if (gen != generation)
            {
                if (CurrentRole != Role.Host) await OVRColocationSession.StopAdvertisementAsync();
                return;
            }
            // Stored so Reanchor can later share a new anchor into the same group.
            groupUuid = adv.Value;
            var shared = await OVRSpatialAnchor.ShareAsync(new[] { anchor }, groupUuid);
            SetStatus(shared.Success ? VRTrackingPacket.ColocHosting : VRTrackingPacket.ColocHostFailed,
                      shared.Success ? $"hosting group {groupUuid}" : $"anchor sharing failed: {shared.Status} (Enhanced spatial services on?)");
            Debug.Log("[SelriliaColoc] " + Status);
        }
        catch (Exception e)
        {
            SetStatus(VRTrackingPacket.ColocHostFailed, "host error: " + e.Message);
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Host only: erases the current anchor, creates a fresh one at the current head pose and shares it
    /// to the existing group.
    /// </summary>
    public async void Reanchor()
    {
        // Only the host can re-anchor, and never while another re-anchor is still awaiting.
        if (CurrentRole != Role.Host || reanchoring) return;
        reanchoring = true;
        int gen = generation;
        try
        {
            Debug.Log("[SelriliaColoc] re-anchoring at the current head pose");
            var old = anchor;
            // Cleared before the awaits, so pose reads and the marker see no anchor while the
            // erase and create are in progress.
            anchor = null;
            hasLocatable = false;
            if (old != null)
            {
                await old.EraseAnchorAsync();
                Destroy(old.gameObject);
            }
            // Deleted so a later RunHost cannot reload the erased anchor; CreateAnchor writes the
            // new uuid only if its save succeeds.
            PlayerPrefs.DeleteKey(PrefsAnchorKey);
            var fresh = await CreateAnchor();
            // The role changed while creating: the anchor belongs to a stale run, as in RunHost.
            if (gen != generation) { if (fresh != null) Destroy(fresh.gameObject); return; }
            anchor = fresh;
            if (anchor == null) return;
            SetAnchorId(anchor.Uuid);
            // If the advertisement never completed, the new anchor is created and saved but not
            // shared.
            if (groupUuid != System.Guid.Empty)
            {
                var shared = await OVRSpatialAnchor.ShareAsync(new[] { anchor }, groupUuid);
                SetStatus(shared.Success ? VRTrackingPacket.ColocHosting : VRTrackingPacket.ColocHostFailed,
                          shared.Success ? $"hosting group {groupUuid} (re-anchored)" : $"anchor sharing failed: {shared.Status}");
            }
        }
        catch (Exception e)
        {
            SetStatus(VRTrackingPacket.ColocHostFailed, "re-anchor error: " + e.Message);
            Debug.LogException(e);
        }
        finally
        {
            reanchoring = false;
        }
    }

    private async OVRTask<OVRSpatialAnchor> LoadSavedAnchor()
    {
        // A missing or unparsable key returns null, and the caller then creates a new anchor.
        if (!Guid.TryParse(PlayerPrefs.GetString(PrefsAnchorKey, ""), out Guid saved)) return null;
        var unbound = new List<OVRSpatialAnchor.UnboundAnchor>();
        var result = await OVRSpatialAnchor.LoadUnboundAnchorsAsync(new[] { saved }, unbound);
        if (!result.Success || unbound.Count == 0)
        {
            Debug.Log($"[SelriliaColoc] saved anchor {saved} not found ({result.Status}), creating a new one");
            return null;
        }
        var ua = unbound[0];
        // An anchor that is not yet localized gets up to 10 seconds to localize before it is
        // abandoned.
        if (!ua.Localized && !await ua.LocalizeAsync(10d))
        {
            Debug.LogWarning($"[SelriliaColoc] saved anchor {saved} did not localize, creating a new one");
            return null;
        }
        var go = new GameObject("SelriliaSharedAnchor");
        var sa = go.AddComponent<OVRSpatialAnchor>();
        ua.BindTo(sa);
        SetStatus(VRTrackingPacket.ColocHostPreparing, "saved anchor loaded");
        Debug.Log($"[SelriliaColoc] saved anchor {saved} loaded");
        return sa;
    }

    private async OVRTask<OVRSpatialAnchor> CreateAnchor()
    {
        var head = client != null && client.headTransform != null ? client.headTransform : Camera.main.transform;
        var forward = head.forward;
        forward.y = 0;
        // When the head looks straight up or down, the level forward vector is near zero, so world
        // forward stands in to keep LookRotation valid.
        if (forward.sqrMagnitude < 1e-6f) forward = Vector3.forward;
        var go = new GameObject("SelriliaSharedAnchor");
        // The anchor sits at the head position with heading only, so its forward stays level even
        // if the head is tilted.
        go.transform.SetPositionAndRotation(head.position, Quaternion.LookRotation(forward.normalized, Vector3.up));
        var sa = go.AddComponent<OVRSpatialAnchor>();
        if (!await sa.WhenLocalizedAsync())
        {
            SetStatus(VRTrackingPacket.ColocHostFailed, "anchor creation failed");
            Debug.LogWarning("[SelriliaColoc] " + Status);
            Destroy(go);
            return null;
        }
        var save = await sa.SaveAnchorAsync();
        // A failed save is not fatal: the anchor still serves this session, but no key is written,
        // so the next host run creates another.
        if (save.Success)
        {
            PlayerPrefs.SetString(PrefsAnchorKey, sa.Uuid.ToString());
            PlayerPrefs.Save();
        }
        SetStatus(VRTrackingPacket.ColocHostPreparing, $"anchor created (saved: {save.Status})");
        Debug.Log($"[SelriliaColoc] anchor {sa.Uuid} created, save {save.Status}");
        return sa;
    }

    private async void StartGuest()
    {
        // Subscribes before discovery starts, so sessions reported right away are not missed.
        OVRColocationSession.ColocationSessionDiscovered += OnSessionDiscovered;
        var start = await OVRColocationSession.StartDiscoveryAsync();
        SetStatus(start.Success ? VRTrackingPacket.ColocGuestLooking : VRTrackingPacket.ColocGuestFailed,
                  start.Success ? "looking for the host" : $"discovery failed: {start.Status}");
        Debug.Log("[SelriliaColoc] " + Status);
    }

    private void OnSessionDiscovered(OVRColocationSession.Data data)
    {
        // Ignores events once an anchor is bound or the device is no longer a guest.
        if (CurrentRole != Role.Guest || anchor != null) return;
        // A repeat of the same group is skipped; retries for that group come from Update instead.
        if (data.AdvertisementUuid == groupUuid) return;
        groupUuid = data.AdvertisementUuid;
        Debug.Log($"[SelriliaColoc] found session {groupUuid}");
        LoadSharedAnchor(groupUuid);
    }

    private async void LoadSharedAnchor(System.Guid group)
    {
        int gen = generation;
        loadingShared = true;
        // Keeps a failure status visible during retries instead of flipping back to loading on
        // each attempt.
        if (State != VRTrackingPacket.ColocGuestNoAnchor && State != VRTrackingPacket.ColocGuestNotLocalized)
        {
            SetStatus(VRTrackingPacket.ColocGuestLoading, "host found, loading its anchor");
        }
        try
        {
            var unbound = new List<OVRSpatialAnchor.UnboundAnchor>();
            var result = await OVRSpatialAnchor.LoadUnboundSharedAnchorsAsync(group, unbound);
            if (!result.Success || unbound.Count == 0)
            {
                SetStatus(VRTrackingPacket.ColocGuestNoAnchor, $"no shared anchor yet ({result.Status})");
                nextGuestRetry = Time.unscaledTime + 3f;
                return;
            }
            var ua = unbound[0];
            if (!ua.Localized && !await ua.LocalizeAsync(10d))
            {
                SetStatus(VRTrackingPacket.ColocGuestNotLocalized, "shared anchor did not localize (same room as the host?)");
                nextGuestRetry = Time.unscaledTime + 3f;
                return;
            }
            // If the role or group changed while loading, the result is dropped and nothing is
            // bound.
            if (gen != generation || group != groupUuid) return;
            var go = new GameObject("SelriliaSharedAnchor");
            var sa = go.AddComponent<OVRSpatialAnchor>();
            ua.BindTo(sa);
            anchor = sa;
            SetAnchorId(sa.Uuid);
            SetStatus(VRTrackingPacket.ColocGuestJoined, $"joined group {group}");
            Debug.Log("[SelriliaColoc] " + Status);
            // Discovery stops only after a successful join; the guest keeps this anchor until the
            // next role switch.
            OVRColocationSession.ColocationSessionDiscovered -= OnSessionDiscovered;
            await OVRColocationSession.StopDiscoveryAsync();
        }
        catch (Exception e)
        {
            SetStatus(VRTrackingPacket.ColocGuestFailed, "guest error: " + e.Message);
            nextGuestRetry = Time.unscaledTime + 3f;
            Debug.LogException(e);
        }
        finally
        {
            loadingShared = false;
        }
    }

    private void SetAnchorId(System.Guid uuid)
    {
        var b = uuid.ToByteArray();
        // XORs the uuid's four 32-bit words together, so all 16 bytes affect the id.
        uint id = BitConverter.ToUInt32(b, 0) ^ BitConverter.ToUInt32(b, 4) ^ BitConverter.ToUInt32(b, 8) ^ BitConverter.ToUInt32(b, 12);
        // A fold that comes out to 0 is mapped to 1, keeping 0 reserved for no anchor.
        AnchorId = id == 0 ? 1 : id;
    }

    private void OnDestroy()
    {
        if (marker != null) Destroy(marker.gameObject);
        // The event is static, so it is unsubscribed here to stop it from calling into a destroyed
        // component.
        OVRColocationSession.ColocationSessionDiscovered -= OnSessionDiscovered;
    }
}
