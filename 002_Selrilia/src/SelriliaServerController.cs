using System.Collections.Generic;
using System.Linq;
using Selrilia.VR;
using Meta.XR.EnvironmentDepth;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Everything the server window does, behind one component: start and stop the stream, pair
/// headsets, show what each of them sees, change bitrate, frame rates, SH degree and sorting,
/// show or hide the splat, choose walking or orbit for the headsets, and load or unload the .ply
/// files in the library folder.
/// </summary>
public class SelriliaServerController : MonoBehaviour
{
    /// <summary>Fired when something the window shows has changed.</summary>
    public event System.Action Changed;

    public static SelriliaServerController Instance { get; private set; }

    public SelriliaStreamPlugin plugin;

    /// <summary>The last values chosen, loaded at startup and saved shortly after each change.</summary>
    SelriliaPcSettings settings;
    SelriliaVRServerReceiver receiver;
    SelriliaSplatManager splats;
    SelriliaPlayerViews views;
    SelriliaStereoCameraRig rig;
    float fpsSmoothed;

    void Awake()
    {
        // The last component to wake becomes Instance.
        Instance = this;
        settings = SelriliaPcSettings.Current;
    }

    /// <summary>Files from the former data folder (Selrilia/Selrilia Quest Client), so pairings and
    /// settings survive. Runs before anything else reads or writes those files.</summary>
    [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void MigrateDataFolder()
    {
        try
        {
            string folder = Application.persistentDataPath; // .../Selrilia/Kessel Link
            string root = System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(folder)); // the AppData Roaming folder
            string old = System.IO.Path.Combine(root, "Selrilia", "Selrilia Quest Client");
            // Skipped when there is no parent folder, no former folder, settings already exist
            // here, or both paths are the same folder ignoring case.
            if (string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(old)
                || System.IO.File.Exists(System.IO.Path.Combine(folder, "selrilia-pc-settings.json"))
                || string.Equals(System.IO.Path.GetFullPath(old), System.IO.Path.GetFullPath(folder),
                                 System.StringComparison.OrdinalIgnoreCase)) return;
            System.IO.Directory.CreateDirectory(folder);
            foreach (string name in new[] { "selrilia-pc-settings.json", "selrilia-paired-headsets.json" })
            {
                string from = System.IO.Path.Combine(old, name), to = System.IO.Path.Combine(folder, name);
                // Existing files are never overwritten. Each file is copied only if it is missing
                // here.
                if (System.IO.File.Exists(from) && !System.IO.File.Exists(to))
                {
                    System.IO.File.Copy(from, to);
                    Debug.Log("[SelriliaServerController] " + name + " copied from " + old);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[SelriliaServerController] former data folder not migrated: " + e.Message);
        }
    }

    void OnDestroy()
    {
        // Cleared only by the component that holds it, so destroying another copy leaves Instance
        // in place.
        if (Instance == this) Instance = null;
    }

    void Start()
    {
        // Falls back to a plugin on the same object.
        if (plugin == null) plugin = GetComponent<SelriliaStreamPlugin>();
        receiver = Object.FindAnyObjectByType<SelriliaVRServerReceiver>();
        splats = Object.FindAnyObjectByType<SelriliaSplatManager>();
        views = Object.FindAnyObjectByType<SelriliaPlayerViews>();

        var args = System.Environment.GetCommandLineArgs();
        // A prefix match, so a flag with any value, even an empty one, counts as given.
        bool Has(string flag) => args.Any(a => a.StartsWith(flag, System.StringComparison.Ordinal));

        // The command line wins over the saved setting (handy for testing).
        if (!Has("--selrilia-capture-fps=")) ApplyCaptureFps(settings.captureFps);
        if (!Has("--selrilia-render-fps=")) Application.targetFrameRate = settings.renderFps;
        else settings.renderFps = Application.targetFrameRate; // keep the window in step with the command line

        if (receiver != null)
        {
            receiver.locomotionSpeed = settings.locomotionSpeed;
            receiver.snapTurnDegrees = settings.snapTurnDegrees;
            receiver.groupMovement = settings.groupMovement;
            receiver.groupSteering = settings.groupHostSteers
                ? SelriliaVRServerReceiver.GroupSteering.Host : SelriliaVRServerReceiver.GroupSteering.Everyone;
            receiver.portalAtHand = settings.portalAtHand;
            receiver.portalDistance = Mathf.Clamp(settings.portalDistance, PortalDistanceMin, PortalDistanceMax);
            // One headset a stream slot: one more is told the server is full.
            receiver.maxPlayers = Players;
            // The receiver can change these on its own: it clamps a walk-in portal to this PC's
            // play area. Keep the saved setting in step with what it actually ended up with.
            receiver.PortalChanged += () =>
            {
                settings.portalAtHand = receiver.portalAtHand;
                settings.portalDistance = receiver.portalDistance;
                Notify();
            };
        }

        // These two start from the saved settings and are overridden by the command line.
        int sh = settings.shDegree, sort = settings.sortEveryNFrames;
        foreach (string a in args)
        {
            // A value that does not parse leaves int.TryParse's 0 in place of the saved setting.
            // Neither value is clamped here or written to the settings.
            if (a.StartsWith("--selrilia-sh=", System.StringComparison.Ordinal))
                int.TryParse(a.Substring("--selrilia-sh=".Length), out sh);
            else if (a.StartsWith("--selrilia-sort-every=", System.StringComparison.Ordinal))
                int.TryParse(a.Substring("--selrilia-sort-every=".Length), out sort);
        }
        if (splats != null) splats.SetRenderSettings(sh, sort);

        if (!Has("--selrilia-foveation=")) ApplyFoveated(settings.foveated);
        if (!Has("--selrilia-cuda=") && SelriliaCudaSplats.Instance != null)
            SelriliaCudaSplats.Instance.SetEnabled(settings.cudaSplats);
        // Example: 12 million becomes 12,000,000 Gaussians.
        if (!Has("--selrilia-lod-budget=") && SelriliaCudaSplats.Instance != null)
            SelriliaCudaSplats.Instance.SetLodBudget(Mathf.RoundToInt(settings.lodBudgetMillions * 1_000_000f));

        ApplyBitrate();
    }

    float saveAt = -1f;
    float applyBitrateAt = -1f;
    int[] sessionStates = new int[0];

    void Update()
    {
        // Exponential smoothing with weight 0.05; the Max keeps a zero frame time from dividing by
        // zero. Example: steady at 60 fps, one 30 fps frame gives 58.5.
        fpsSmoothed = Mathf.Lerp(fpsSmoothed, 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime), 0.05f);
        LogFrameTimings();

        // Re-apply the bitrate to each headset's stream once it has connected, and follow each
        // session's state so the whole window does not have to ask 5 times a second.
        int count = SessionCount;
        // When the session count changes, the array is rebuilt with every state 0 (NotStarted). A
        // session that is already streaming then counts as newly streaming on the next pass and
        // gets its bitrate sent again.
        if (sessionStates.Length != count) sessionStates = new int[count];
        for (int slot = 0; slot < count; slot++)
        {
            int state = SelriliaNative.selrilia_session_get_state((uint)slot);
            // Sent only on the transition into Streaming, not every frame. In Auto (0) nothing is
            // sent here; the headsets keep their own choice.
            if (state == (int)VideoState.Streaming && sessionStates[slot] != (int)VideoState.Streaming
                && settings.bitrateMbps > 0)
                SelriliaNative.selrilia_session_set_bitrate((uint)slot, (uint)(settings.bitrateMbps * 1_000_000));
            sessionStates[slot] = state;
        }
        if (applyBitrateAt > 0f && Time.unscaledTime >= applyBitrateAt)
        {
            applyBitrateAt = -1f;
            ApplyBitrate();
        }

        if (saveAt > 0f && Time.unscaledTime >= saveAt)
        {
            saveAt = -1f;
            SelriliaPcSettings.Save();
        }

        AutoThumbnails();
        CapturePendingThumbnail();
    }

    void OnApplicationQuit()
    {
        // Saves a change made less than a second before quitting, which Update would otherwise not
        // have saved yet.
        if (saveAt > 0f) SelriliaPcSettings.Save();
    }

    // --- diagnostics -------------------------------------------------------------------

    readonly FrameTiming[] timings = new FrameTiming[1];
    float perfStart = -1f;
    void LogFrameTimings()
    {
        FrameTimingManager.CaptureFrameTimings();
        // Only frames with a GPU time are averaged; every frame counts toward fps.
        if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].gpuFrameTime > 0)
        {
            perfGpu += timings[0].gpuFrameTime;
            perfCpu += timings[0].cpuFrameTime;
            perfMain += timings[0].cpuMainThreadFrameTime;
            perfRender += timings[0].cpuRenderThreadFrameTime;
            perfPresentWait += timings[0].cpuMainThreadPresentWaitTime;
            perfSamples++;
        }
        perfFrames++;
        if (perfStart < 0f) perfStart = Time.realtimeSinceStartup;
        float span = Time.realtimeSinceStartup - perfStart;
        // Averages are logged every 2 s, then the counters restart.
        if (span < 2f) return;
        // At least 1, so the averages are 0 rather than a division by zero when no timings
        // arrived. The gpu and cpu values show -1 then.
        int n = Mathf.Max(1, perfSamples);
        Debug.Log(System.FormattableString.Invariant(
            $"[SelriliaPerfPC] fps={perfFrames / span:F1} gpu={(perfSamples > 0 ? perfGpu / perfSamples : -1):F2} cpu={(perfSamples > 0 ? perfCpu / perfSamples : -1):F2} main={perfMain / n:F2} render={perfRender / n:F2} presentwait={perfPresentWait / n:F2}"));
        perfStart = Time.realtimeSinceStartup;
        perfFrames = 0; perfSamples = 0; perfGpu = perfCpu = perfMain = perfRender = perfPresentWait = 0;
    }
    int perfFrames; double perfGpu, perfCpu, perfMain, perfRender, perfPresentWait; int perfSamples;

    void Notify()
    {
        saveAt = Time.unscaledTime + 1f; // a burst of slider movement saves once, a second after it stops
        Changed?.Invoke();
    }

    // --- state -------------------------------------------------------------------------

    public bool PanelVisible
    {
        get => settings.panelVisible;
        set
        {
            if (value == settings.panelVisible) return;
            settings.panelVisible = value;
            Notify();
        }
    }

    /// <summary>The PC frame rate, smoothed.</summary>
    public float PcFps => fpsSmoothed;

    /// <summary>What the host headset sees, small.</summary>
    public RenderTexture PreviewTexture => plugin != null ? plugin.PreviewTexture : null;
    /// <summary>The part of the preview the headsets display.</summary>
    public Rect PreviewUV => plugin != null ? plugin.PreviewUV : new Rect(0f, 0f, 1f, 1f);
    public float PreviewAspect => plugin != null ? plugin.PreviewAspect : 16f / 9f;

    public struct ConnectedView
    {
        public int slot;
        public RenderTexture texture;
        public string label;
    }
    readonly List<ConnectedView> connectedViews = new List<ConnectedView>();

    /// <summary>What each connected headset sees right now, host first, with the name its pairing
    /// was given — enough to open a window per headset on the PC. Slots with no tracked player
    /// or no texture are left out.</summary>
    public List<ConnectedView> ConnectedViews()
    {
        // The same list is cleared and returned on every call; callers must not keep it across
        // calls.
        connectedViews.Clear();
        if (plugin == null) return connectedViews;
        SelriliaPlayerViews playerViews = plugin.PlayerViews;
        for (int slot = 0; slot < SessionCount; slot++)
        {
            SelriliaTrackedPlayer player = Player(slot);
            if (player == null || !player.HasPose) continue;
            // Slot 0 shows the preview; other slots need their stream texture from the player
            // views.
            RenderTexture texture = slot == 0 ? plugin.PreviewTexture : playerViews != null ? playerViews.StreamTexture(slot) : null;
            if (texture == null) continue;
            // The label is 1-based: slot 0 shows as "1 · name".
            connectedViews.Add(new ConnectedView
                { slot = slot, texture = texture, label = $"{slot + 1} · {HeadsetName(player.ClientId)}" });
        }
        return connectedViews;
    }

    /// <summary>How wide one eye's image is in the same texture the preview is.</summary>
    public Rect EyeUV(float aspect) => plugin != null ? plugin.EyeUV(aspect) : new Rect(0f, 0f, 1f, 1f);
    public bool DrawWindowPreview
    {
        get => plugin != null && plugin.drawPreview;
        set { if (plugin != null) { plugin.drawPreview = value; if (plugin.stereoRig != null) plugin.stereoRig.drawPreview = value; } }
    }

    /// <summary>How many headset sessions the running stream serves, at least one.</summary>
    public int SessionCount => Mathf.Max(1, plugin != null ? plugin.ServedPlayers : 1);

    public const int PlayersMin = 1, PlayersMax = 4;

    /// <summary>How many headsets are encoded at once: one to four. Starting the stream
    /// reads this, so a change takes effect the next time it starts.</summary>
    public int Players
    {
        // Clamped on reading too, so an out-of-range saved value still gives 1–4.
        get => Mathf.Clamp(settings.players, PlayersMin, PlayersMax);
        set
        {
            int clamped = Mathf.Clamp(value, PlayersMin, PlayersMax);
            if (clamped == settings.players) return;
            settings.players = clamped;
            Notify();
        }
    }

    public bool PlayersNeedRestart => plugin != null && Players != plugin.playerCount;

    /// <summary>Whether a tracking receiver for the headsets is in the scene.</summary>
    public bool HasTrackingReceiver => receiver != null;

    public enum VideoState { NotStarted, Connecting, Connected, Streaming, Error, Stopping }

    /// <summary>The stream of one headset (slot 0-3) as the SDK reports it. Out-of-range slots
    /// are NotStarted.</summary>
    public VideoState SessionState(int slot)
    {
        // An out-of-range slot reads as 0 (NotStarted). Native values outside 0–5 become Error.
        int s = slot >= 0 && slot < sessionStates.Length ? sessionStates[slot] : 0;
        return s < 0 || s > (int)VideoState.Stopping ? VideoState.Error : (VideoState)s;
    }

    public static string StateName(VideoState state) => state switch
    {
        VideoState.Connecting => "connecting…",
        VideoState.Connected => "connected",
        VideoState.Streaming => "streaming",
        VideoState.Error => "error",
        VideoState.Stopping => "stopping",
        _ => "not started",
    };

    // --- pairing and viewers ---------------------------------------------------------------

    /// <summary>The player using this slot, or null if nobody is in it.</summary>
    public SelriliaTrackedPlayer Player(int slot) =>
        receiver != null ? receiver.PlayerInSlot(slot) : null;

    /// <summary>The name this PC gave the headset's pairing (the headset does not know it).</summary>
    public string HeadsetName(uint clientId)
    {
        SelriliaPairingServer pairing = SelriliaPairingServer.Instance;
        if (pairing != null)
            foreach (SelriliaPairingServer.PairedHeadset h in pairing.Headsets())
                if (h.id == clientId) return h.name;
        return "headset";
    }

    public bool PairingPresent => SelriliaPairingServer.Instance != null;
    public string PairingUnavailableReason => SelriliaPairingServer.Instance?.UnavailableReason;
    public string ServerName => SelriliaPairingServer.Instance?.ServerName ?? System.Environment.MachineName;
    public List<SelriliaPairingServer.Request> PendingPairings() =>
        SelriliaPairingServer.Instance?.PendingRequests() ?? new List<SelriliaPairingServer.Request>();
    public List<SelriliaPairingServer.PairedHeadset> PairedHeadsets() =>
        SelriliaPairingServer.Instance?.Headsets() ?? new List<SelriliaPairingServer.PairedHeadset>();
    public void AnswerPairing(SelriliaPairingServer.Request request, bool accept) =>
        SelriliaPairingServer.Instance?.Answer(request, accept);
    public void RemoveHeadset(uint id) => SelriliaPairingServer.Instance?.Remove(id);
    public static string FormatCode(int code) => SelriliaPairingProtocol.FormatCode(code);

    // Bitrate. 0 (the Auto button) leaves it to the headsets. Applied to every session, and
    // again whenever a headset starts streaming.
    public const int BitrateMinMbps = 10, BitrateMaxMbps = 200, BitrateStepMbps = 5, BitrateManualDefaultMbps = 50;

    public bool BitrateAuto
    {
        get => settings.bitrateMbps <= 0;
        set
        {
            if (value == BitrateAuto) return;
            // Leaving Auto always starts from 50 Mbit/s, not from the last manual value.
            settings.bitrateMbps = value ? 0 : BitrateManualDefaultMbps;
            // Applying after a short delay, and again on every change, lets a burst of steps reach
            // the sessions once.
            applyBitrateAt = Time.unscaledTime + 0.3f;
            Notify();
        }
    }
    public int BitrateMbps
    {
        get => Mathf.Max(0, settings.bitrateMbps);
        set
        {
            // Rounds to the nearest 5 Mbit/s, then clamps to 10–200. Example: 47 → 9.4 → 9 → 45;
            // 12 → 10. Mathf.RoundToInt rounds halves to even, so 12.5 gives 10.
            int clamped = Mathf.Clamp(Mathf.RoundToInt(value / 5f) * 5, BitrateMinMbps, BitrateMaxMbps);
            if (clamped == settings.bitrateMbps) return;
            settings.bitrateMbps = clamped;
            applyBitrateAt = Time.unscaledTime + 0.5f;
            Notify();
        }
    }
    void ApplyBitrate()
    {
        // In Auto this sends 0, which hands the choice to the headsets.
        uint bits = (uint)(Mathf.Max(0, settings.bitrateMbps) * 1_000_000);
        for (int slot = 0; slot < SessionCount; slot++)
            SelriliaNative.selrilia_session_set_bitrate((uint)slot, bits);
        Debug.Log($"[SelriliaServerController] bitrate " +
                  (bits == 0 ? "requested by the headsets" : $"{settings.bitrateMbps} Mbit/s"));
    }

    public bool Foveated
    {
        get
        {
            // The rig is looked up once and kept.
            if (rig == null) rig = plugin != null && plugin.stereoRig != null
                ? plugin.stereoRig
                : Object.FindAnyObjectByType<SelriliaStereoCameraRig>();
            return rig != null && rig.foveated;
        }
        set
        {
            // Compared with the rig's actual state, not the saved one. ApplyFoveated sets every
            // rig in the scene.
            if (value == Foveated) return;
            settings.foveated = value;
            ApplyFoveated(value);
            Notify();
        }
    }
    static void ApplyFoveated(bool on)
    {
        foreach (SelriliaStereoCameraRig r in Object.FindObjectsByType<SelriliaStereoCameraRig>(FindObjectsSortMode.None))
            r.SetFoveated(on);
    }

    public bool Hevc
    {
        // Any value other than "h264", including an empty one, counts as HEVC.
        get => settings.videoCodec != "h264";
        set
        {
            if (value == Hevc) return;
            settings.videoCodec = value ? "hevc" : "h264";
            Notify();
        }
    }
    /// <summary>
    /// Empty when there is no plugin. CodecNeedsRestart is then false.
    /// </summary>
    public string EncoderName => plugin != null ? plugin.EncoderName : "";
    /// <summary>True when the encoder running in this session is not the one the setting asks for.</summary>
    public bool CodecNeedsRestart => EncoderName.Length > 0 && EncoderName.StartsWith("hevc") != Hevc;

    public const float CaptureFpsMin = 30f, CaptureFpsMax = 120f;
    public float CaptureFps
    {
        get => plugin != null ? plugin.captureFps : settings.captureFps;
        set
        {
            // Whole frames per second only. Example: 59.6 → 60. The comparison is with what the
            // plugin runs at now.
            float clamped = Mathf.Clamp(Mathf.Round(value), CaptureFpsMin, CaptureFpsMax);
            if (Mathf.Approximately(clamped, CaptureFps)) return;
            settings.captureFps = clamped;
            ApplyCaptureFps(clamped);
            Notify();
        }
    }
    void ApplyCaptureFps(float fps)
    {
        if (plugin != null) plugin.captureFps = fps;
        if (views != null) views.CaptureFps = fps;
    }

    public const int RenderFpsMin = 30, RenderFpsMax = 144;
    public int RenderFps
    {
        get => Application.targetFrameRate;
        set
        {
            int clamped = Mathf.Clamp(value, RenderFpsMin, RenderFpsMax);
            if (clamped == Application.targetFrameRate) return;
            Application.targetFrameRate = settings.renderFps = clamped;
            Notify();
        }
    }

    public const float SpeedMin = 0.5f, SpeedMax = 6f;
    public float LocomotionSpeed
    {
        get => receiver != null ? receiver.locomotionSpeed : settings.locomotionSpeed;
        set
        {
            // Tenth of a metre per second steps keep the readout tidy and the range sane.
            float clamped = Mathf.Clamp(Mathf.Round(value * 10f) / 10f, SpeedMin, SpeedMax);
            // Without a receiver the change is ignored and not saved. The same holds for the other
            // receiver settings below.
            if (receiver == null || Mathf.Approximately(clamped, receiver.locomotionSpeed)) return;
            receiver.locomotionSpeed = settings.locomotionSpeed = clamped;
            Notify();
        }
    }

    public const float SnapTurnMin = 15f, SnapTurnMax = 90f, SnapTurnStep = 15f;
    public float SnapTurnDegrees
    {
        get => receiver != null ? receiver.snapTurnDegrees : settings.snapTurnDegrees;
        set
        {
            // Rounds to 15° steps, then clamps to 15–90. Example: 37 → 2.47 → 2 → 30.
            float clamped = Mathf.Clamp(Mathf.Round(value / SnapTurnStep) * SnapTurnStep,
                                        SnapTurnMin, SnapTurnMax);
            if (receiver == null || Mathf.Approximately(clamped, receiver.snapTurnDegrees)) return;
            receiver.snapTurnDegrees = settings.snapTurnDegrees = clamped;
            Notify();
        }
    }

    public bool GroupMovement
    {
        get => receiver != null ? receiver.groupMovement : settings.groupMovement;
        set
        {
            if (receiver == null || value == receiver.groupMovement) return;
            receiver.groupMovement = settings.groupMovement = value;
            Notify();
        }
    }

    /// <summary>Stepping into the space to move around it, where the room is shared.</summary>
    public bool WalkInPortal
    {
        get => receiver != null && receiver.walkInPortal;
        set
        {
            if (receiver == null || value == receiver.walkInPortal) return;
            // Not written to the settings, so it lasts only this run.
            receiver.walkInPortal = value;
            Notify();
        }
    }
    /// <summary>Re-anchor the window right now, at the hand or in front.</summary>
    public void PlaceWalkInPortal()
    {
        if (receiver == null) return;
        if (receiver.portalAtHand) receiver.PlaceRoomPortalAtHand();
        else receiver.PlaceRoomPortal();
    }

    /// <summary>The receiver's room debug display.</summary>
    public bool ShowRoomDebug
    {
        get => receiver != null && receiver.showRoomDebug;
        set
        {
            if (receiver == null || value == receiver.showRoomDebug) return;
            receiver.showRoomDebug = value;
            Notify();
        }
    }

    /// <summary>Whether a headset shares the host's room anchor, or why not, for its window on
    /// the PC.</summary>
    public string RoomStatus(SelriliaTrackedPlayer player)
    {
        if (receiver == null || player == null || !player.HasPose) return "";
        if (!receiver.colocation) return "room sharing off";
        SelriliaTrackedPlayer host = null;
        foreach (SelriliaTrackedPlayer p in receiver.Players)
            if (p.HasPose && (host == null || p.Slot < host.Slot)) host = p;
        VRTrackingPacket pk = player.LatestPacket;
        if (!pk.hasAnchor)
            return pk.hasColoc ? $"own space: {ColocHint(pk)}" : "own space (room not shared yet)";
        if (host == null || host == player)
            return pk.hasColoc && pk.colocState == VRTrackingPacket.ColocHostFailed
                ? $"room anchor {pk.anchorId:X4}, NOT shared: {ColocHint(pk)}"
                : $"room anchor {pk.anchorId:X4}";
        VRTrackingPacket hp = host.LatestPacket;
        if (!hp.hasAnchor) return "the host has no room anchor";
        return pk.anchorId == hp.anchorId
            ? $"room shared with the host ({pk.anchorId:X4})"
            : $"DIFFERENT room anchor than the host ({pk.anchorId:X4} / {hp.anchorId:X4})";
    }

    /// <summary>Whether the headset's environment depth occludes the splat, for its window on
    /// the PC: the button greyed out, the permission, the state the player left it in, or that
    /// no images arrive yet. Empty until it reports.</summary>
    public string OcclusionStatus(SelriliaTrackedPlayer player)
    {
        if (player == null || !player.HasPose) return "";
        VRTrackingPacket pk = player.LatestPacket;
        if (!pk.hasOccl) return "";
        byte f = pk.occlFlags;
        // Bits are tested in this order, and the first cleared bit decides the text. With every
        // bit set, the room surface count decides.
        if ((f & VRTrackingPacket.OcclStarted) == 0) return "occlusion " + pk.occlText;
        if ((f & VRTrackingPacket.OcclSupported) == 0) return "occlusion unavailable (button greyed): " + pk.occlText;
        if ((f & VRTrackingPacket.OcclPermission) == 0) return "occlusion: spatial data permission not granted to the app";
        if ((f & VRTrackingPacket.OcclEnabled) == 0) return "occlusion off (headset menu)";
        if ((f & VRTrackingPacket.OcclDepth) == 0) return "occlusion on, but no depth images from the headset yet";
        return pk.occlRoomSurfaces == 0
            ? "occlusion on, room scan not loaded (Space Setup done on this headset?)"
            : $"occlusion on ({pk.occlRoomSurfaces} room surfaces)";
    }

    static string ColocHint(VRTrackingPacket pk)
    {
        string text = string.IsNullOrEmpty(pk.colocText) ? "" : pk.colocText;
        // States without a case show the headset's own text.
        return pk.colocState switch
        {
            VRTrackingPacket.ColocWaiting => "waiting for the PC",
            VRTrackingPacket.ColocHostPreparing => text,
            VRTrackingPacket.ColocGuestLooking => "looking for the host: Bluetooth on, both headsets on the same Wi-Fi, host app open",
            VRTrackingPacket.ColocGuestLoading => "host found, loading its anchor",
            VRTrackingPacket.ColocGuestNoAnchor => $"{text}: turn on Enhanced spatial services (Settings > Privacy) on both headsets, then relaunch the host",
            VRTrackingPacket.ColocGuestNotLocalized => "anchor received but not found in this room: walk to the host's spot, look around in good light",
            VRTrackingPacket.ColocHostFailed => $"{text}: check Enhanced spatial services (Settings > Privacy) on this headset",
            VRTrackingPacket.ColocGuestFailed => $"{text}: check Bluetooth and the app's spatial data permission",
            _ => text,
        };
    }

    public bool PortalAtHand
    {
        get => receiver != null ? receiver.portalAtHand : settings.portalAtHand;
        set
        {
            if (receiver == null || value == receiver.portalAtHand) return;
            receiver.portalAtHand = settings.portalAtHand = value;
            Notify();
        }
    }
    public const float PortalDistanceMin = 0.5f, PortalDistanceMax = 4f;
    public float PortalDistance
    {
        get => receiver != null ? receiver.portalDistance : settings.portalDistance;
        set
        {
            if (receiver == null) return;
            value = Mathf.Clamp(value, PortalDistanceMin, PortalDistanceMax);
            // Changes under 5 mm are ignored, so the portal is not re-placed for them.
            if (Mathf.Abs(value - receiver.portalDistance) < 0.005f) return;
            receiver.portalDistance = settings.portalDistance = value;
            if (receiver.walkInPortal && !receiver.portalAtHand)
                receiver.PlaceRoomPortal(); // re-anchor at the new distance
            Notify();
        }
    }
    public bool HostSteers
    {
        get => receiver != null ? receiver.groupSteering == SelriliaVRServerReceiver.GroupSteering.Host : settings.groupHostSteers;
        set
        {
            if (receiver == null || value == HostSteers) return;
            receiver.groupSteering = value ? SelriliaVRServerReceiver.GroupSteering.Host
                                           : SelriliaVRServerReceiver.GroupSteering.Everyone;
            settings.groupHostSteers = value;
            Notify();
        }
    }

    public bool HasSplats => splats != null;
    public bool SplatsVisible { get => splats != null && splats.Visible;
        // Calls Changed, not Notify: visibility is not part of the settings and schedules no save.
        set { if (splats == null || value == splats.Visible) return; splats.SetVisible(value); Changed?.Invoke(); } }

    /// <summary>The CUDA renderer: whether it is in the scene, whether it can run, and its
    /// status text.</summary>
    public bool CudaPresent => SelriliaCudaSplats.Instance != null;
    public bool CudaAvailable => SelriliaCudaSplats.Instance != null && SelriliaCudaSplats.Instance.Available;
    public string CudaStatus => SelriliaCudaSplats.Instance != null ? SelriliaCudaSplats.Instance.Status : "";
    public bool CudaEnabled
    {
        get => SelriliaCudaSplats.Instance != null && SelriliaCudaSplats.Instance.EnabledByUser;
        set
        {
            SelriliaCudaSplats cuda = SelriliaCudaSplats.Instance;
            if (cuda == null || value == cuda.EnabledByUser) return;
            cuda.SetEnabled(value); settings.cudaSplats = value; Notify();
        }
    }

    /// <summary>The GPU LoD budget in million Gaussians, in 0.5 steps.</summary>
    public float LodBudgetMillions
    {
        get => SelriliaCudaSplats.Instance != null
            ? SelriliaCudaSplats.Instance.LodBudget / 1_000_000f : settings.lodBudgetMillions;
        set
        {
            SelriliaCudaSplats cuda = SelriliaCudaSplats.Instance;
            // Rounds to 0.5 million, then clamps to 0.5–12. Example: 3.3 → 6.6 → 7 → 3.5, sent as
            // 3,500,000.
            float v = Mathf.Clamp(Mathf.Round(value / LodBudgetStepMillions) * LodBudgetStepMillions, LodBudgetMinMillions, LodBudgetMaxMillions);
            if (cuda == null || Mathf.Approximately(v, LodBudgetMillions)) return;
            cuda.SetLodBudget(Mathf.RoundToInt(v * 1_000_000f)); settings.lodBudgetMillions = v; Notify();
        }
    }
    public const float LodBudgetMinMillions = 0.5f, LodBudgetMaxMillions = 12f, LodBudgetStepMillions = 0.5f;

    /// <summary>Gaussians the LoD cut drew and how long the cut took; the renderer's own
    /// numbers. Zero without the CUDA renderer.</summary>
    public float LodDrawnMillions => SelriliaCudaSplats.Instance != null ? SelriliaCudaSplats.Instance.LodCutSplats / 1_000_000f : 0f;
    public float LodCutMs => SelriliaCudaSplats.Instance != null ? SelriliaCudaSplats.Instance.LodCutMs : 0f;

    public const int ShDegreeMax = 3;
    public int ShDegree
    {
        get => settings.shDegree;
        set
        {
            int v = Mathf.Clamp(value, 0, ShDegreeMax);
            if (v == settings.shDegree) return;
            settings.shDegree = v;
            if (splats != null) splats.SetRenderSettings(v, settings.sortEveryNFrames);
            Notify();
        }
    }

    public const int SortEveryMin = 1, SortEveryMax = 4;
    public int SortEveryNFrames
    {
        get => settings.sortEveryNFrames;
        set
        {
            int v = Mathf.Clamp(value, SortEveryMin, SortEveryMax);
            if (v == settings.sortEveryNFrames) return;
            settings.sortEveryNFrames = v;
            if (splats != null) splats.SetRenderSettings(settings.shDegree, v);
            Notify();
        }
    }

    // --- library ---

    public bool HasLibrary => SelriliaSplatLibrary.Instance != null;

    public string LibraryFolder => SelriliaSplatLibrary.Instance?.Folder ?? "";
    public bool LibraryFolderExists => SelriliaSplatLibrary.Instance != null && SelriliaSplatLibrary.Instance.FolderExists;
    public string LibraryStatus => SelriliaSplatLibrary.Instance?.Status ?? "";
    public System.Collections.Generic.IReadOnlyList<SelriliaSplatLibrary.Item> LibraryItems =>
        SelriliaSplatLibrary.Instance != null ? SelriliaSplatLibrary.Instance.Items
                                           : System.Array.Empty<SelriliaSplatLibrary.Item>();

    public void SetLibraryFolder(string path) { SelriliaSplatLibrary.Instance?.SetFolder(path, true, false); }
    public void RescanLibrary() { SelriliaSplatLibrary.Instance?.Rescan(); }
    public void OpenLibraryFolder()
    {
        if (!LibraryFolderExists) return;
        Application.OpenURL("file:///" + LibraryFolder.Replace('\\', '/'));
    }

    /// <summary>An item is shown in the scene, or is waiting for its file to be read.</summary>
    public static bool IsActive(SelriliaSplatLibrary.Item item) =>
        item.State == SelriliaLibraryProtocol.EntryState.Loaded || item.State == SelriliaLibraryProtocol.EntryState.Loading;
    public bool AnyActive => LibraryItems.Any(IsActive);
    public void Load(SelriliaSplatLibrary.Item item) { SelriliaSplatLibrary.Instance?.Load(item.Name, false); }
    public void Unload(SelriliaSplatLibrary.Item item) { SelriliaSplatLibrary.Instance?.Unload(item.Name); }
    public void UnloadAll() { SelriliaSplatLibrary.Instance?.UnloadAll(); }

    public bool ConverterAvailable => SelriliaLodConverter.Instance != null && SelriliaLodConverter.Instance.ToolFound;
    public bool CanConvert(SelriliaSplatLibrary.Item item)
    {
        SelriliaLodConverter converter = SelriliaLodConverter.Instance;
        // ConverterAvailable is tested before the converter's own calls, so they are not reached
        // when there is no converter.
        return item.IsSource && item.LodPath == null && ConverterAvailable
            && !converter.IsConverting(item.FullPath) && !converter.IsQueued(item.FullPath);
    }
    public void Convert(SelriliaSplatLibrary.Item item) { SelriliaSplatLibrary.Instance?.Convert(item.Name); }

    public enum LodStatus { None, Queued, Converting, Failed, Ready, Rad, Streaming }
    public struct LodInfo
    {
        public LodStatus status;
        public float progress;
        public float elapsedSeconds;
        public float expectedSeconds;
        public string phase;
    }

    /// <summary>The Details text while a conversion runs: past the estimate it says it is taking
    /// longer than estimated instead of showing a percentage.</summary>
    public static string ConvertingText(LodInfo lod)
    {
        // Example: 75 s elapsed of an expected 200 s, progress 0.375, gives "~38 % (1:15 of ~4
        // min)". At 250 s it gives "4:10, longer than estimated".
        int seconds = (int)lod.elapsedSeconds;
        string phase = string.IsNullOrEmpty(lod.phase) ? "" : " · " + lod.phase;
        return lod.elapsedSeconds <= lod.expectedSeconds
            ? $"converting{phase} · ~{Mathf.RoundToInt(lod.progress * 100f)} % ({seconds / 60}:{seconds % 60:00} of ~{Mathf.CeilToInt(lod.expectedSeconds / 60f)} min)"
            : $"converting{phase} · {seconds / 60}:{seconds % 60:00}, longer than estimated";
    }

    public LodInfo ItemLod(SelriliaSplatLibrary.Item item)
    {
        SelriliaSplatLibrary library = SelriliaSplatLibrary.Instance;
        if (!item.IsSource)
        {
            // A .rad alone is already the streaming format — or a .rad that still downloads.
            float progress = library != null ? library.StreamProgress(item) : 1f;
            // Without a library, a .rad counts as fully arrived.
            return item.State == SelriliaLibraryProtocol.EntryState.Loaded && progress < 1f
                ? new LodInfo { status = LodStatus.Streaming, progress = progress }
                : new LodInfo { status = LodStatus.Rad, progress = 1f };
        }
        if (item.LodPath != null) return new LodInfo { status = LodStatus.Ready, progress = 1f };
        SelriliaLodConverter converter = SelriliaLodConverter.Instance;
        if (converter == null) return new LodInfo { status = LodStatus.None };
        if (converter.IsConverting(item.FullPath))
        {
            float seconds = converter.CurrentSeconds, expected = converter.ExpectedSeconds;
            // Progress stops at 0.99, so a running conversion never reads 100 %. The expected time
            // is treated as at least 1 s, so it never divides by zero.
            return new LodInfo { status = LodStatus.Converting, elapsedSeconds = seconds,
                expectedSeconds = expected, progress = Mathf.Min(0.99f, seconds / Mathf.Max(1f, expected)),
                phase = converter.CurrentPhase };
        }
        if (converter.IsQueued(item.FullPath)) return new LodInfo { status = LodStatus.Queued };
        if (converter.HasFailed(item.FullPath)) return new LodInfo { status = LodStatus.Failed };
        return new LodInfo { status = LodStatus.None };
    }

    public void SetPlacement(SelriliaSplatLibrary.Item item, SelriliaSplatLibrary.Placement placement) =>
        SelriliaSplatLibrary.Instance?.SetPlacement(item, placement);

    /// <summary>The coordinate frames a source file can be read in, cycled in this order.</summary>
    public static readonly string[] SourceFrames = { "auto", "RDF", "RUB", "LUF", "RUF" };
    public static string SourceFrame(SelriliaSplatLibrary.Item item) =>
        item.Placement != null && !string.IsNullOrWhiteSpace(item.Placement.coordinates)
            ? item.Placement.coordinates.ToUpperInvariant() : "auto";
    /// <summary>Keeps the current placement, stores the new frame and reloads the file.</summary>
    public void SetSourceFrame(SelriliaSplatLibrary.Item item, string frame)
    {
        SelriliaSplatLibrary library = SelriliaSplatLibrary.Instance;
        if (library == null) return;
        SelriliaSplatLibrary.Placement now = item.Placement ?? new SelriliaSplatLibrary.Placement();
        // Position, yaw, scale and the thumbnail view are kept; "auto" or null is stored as empty
        // coordinates.
        var placement = new SelriliaSplatLibrary.Placement { position = now.position, yaw = now.yaw, scale = now.scale,
            coordinates = frame == null || frame == "auto" ? "" : frame, hasView = now.hasView,
            viewPosition = now.viewPosition, viewDirection = now.viewDirection, viewTanHalf = now.viewTanHalf };
        library.SetPlacement(item, placement);
        // Unloading and loading again makes the file be read in the new frame.
        library.Unload(item.Name);
        library.Load(item.Name, false);
    }

    public void NextSourceFrame(SelriliaSplatLibrary.Item item)
    {
        // IndexOf gives -1 for a frame not in the list, so the next one is "auto". "RUF" wraps
        // back to "auto".
        int i = System.Array.IndexOf(SourceFrames, SourceFrame(item));
        SetSourceFrame(item, SourceFrames[(i + 1) % SourceFrames.Length]);
    }

    // --- model thumbnails (the library's image strip) ---

    readonly Dictionary<string, (uint version, Texture2D texture)> thumbTextures = new();
    public Texture2D Thumbnail(SelriliaSplatLibrary.Item item)
    {
        if (item.ThumbVersion == 0) return null;
        // Cached by path. A higher ThumbVersion means the file was rewritten, so the image is read
        // again and the old texture is destroyed below.
        if (thumbTextures.TryGetValue(item.ThumbPath, out var cached) && cached.version == item.ThumbVersion)
            return cached.texture;
        // The 2 × 2 size is a placeholder; LoadImage resizes the texture to the file's image.
        var texture = new Texture2D(2, 2, TextureFormat.RGB24, false) { name = "SelriliaThumbnail" };
        try { texture.LoadImage(System.IO.File.ReadAllBytes(item.ThumbPath)); }
        catch (System.Exception) { Object.Destroy(texture); return null; }
        // An image with its depth beside it: keep the left, colour square.
        if (texture.width == 2 * texture.height)
        {
            // Unity's pixel origin is bottom left, so reading columns 0 to side-1 keeps the colour
            // half of a colour-plus-depth pair.
            int side = texture.height;
            var square = new Texture2D(side, side, TextureFormat.RGB24, false) { name = "SelriliaThumbnail" };
            square.SetPixels(texture.GetPixels(0, 0, side, side));
            square.Apply(false);
            Object.Destroy(texture);
            texture = square;
        }
        // When nothing was cached, cached is the default tuple, whose texture is null.
        if (cached.texture != null) Object.Destroy(cached.texture);
        thumbTextures[item.ThumbPath] = (item.ThumbVersion, texture);
        return texture;
    }

    readonly Dictionary<string, float> loadedSince = new Dictionary<string, float>();
    /// <summary>
    /// Names stay here for the rest of the run. Each item is tried once, even if CaptureThumbnail
    /// returned false or the model was unloaded in between.
    /// </summary>
    readonly HashSet<string> autoThumbDone = new HashSet<string>();

    void AutoThumbnails()
    {
        // Items are checked at most once a second.
        if (Time.unscaledTime < nextThumbCheck || !HasLibrary) return;
        nextThumbCheck = Time.unscaledTime + 1f;
        foreach (SelriliaSplatLibrary.Item item in LibraryItems)
        {
            // A .rad that is still streaming does not count as shown yet, so the delay starts only
            // once it has fully arrived.
            bool shown = item.State == SelriliaLibraryProtocol.EntryState.Loaded
                && ItemLod(item).status != LodStatus.Streaming;
            // Unloading restarts the wait for the next time the item is shown.
            if (!shown) { loadedSince.Remove(item.Name); continue; }
            if (!loadedSince.TryGetValue(item.Name, out float since)) loadedSince[item.Name] = since = Time.unscaledTime;
            if (item.ThumbVersion != 0 || autoThumbDone.Contains(item.Name)) continue;
            if (Time.unscaledTime - since < AutoThumbnailDelay) continue; // let it snap into place first
            // One capture at a time: a second one would replace it, so the next item waits for it.
            if (pendingThumb != null) break;
            autoThumbDone.Add(item.Name); // only try once
            CaptureThumbnail(item);
        }
    }

    public const int ThumbnailSize = 256;
    const float AutoThumbnailDelay = 6f;
    float nextThumbCheck;
    SelriliaSplatLibrary.Item pendingThumb;
    int pendingThumbFrame;
    Material thumbDepthMaterial;
    static readonly int UVRectId = Shader.PropertyToID("_SelriliaUVRect");

    /// <summary>Schedules a thumbnail of the model a few frames from now. False when there is
    /// no preview or no library.</summary>
    public bool CaptureThumbnail(SelriliaSplatLibrary.Item item)
    {
        if (PreviewTexture == null || SelriliaSplatLibrary.Instance == null) return false;
        // Only one capture can be pending. A second call before it fires replaces the first item.
        pendingThumb = item;
        pendingThumbFrame = Time.frameCount + 3; // the images are three frames old after the drawing
        if (SelriliaCudaSplats.Active) SelriliaCudaSplats.Instance.RequestDepth(6); // the CUDA splat has no depth prepass to sample
        return true;
    }

    /// <summary>A square cut from the middle of the preview; where depth exists, a second square
    /// with the model's depth beside the image.</summary>
    void CapturePendingThumbnail()
    {
        if (pendingThumb == null || Time.frameCount < pendingThumbFrame) return;
        SelriliaSplatLibrary.Item item = pendingThumb;
        // Cleared before the checks below, so a capture whose preview or library has gone is
        // dropped, not retried.
        pendingThumb = null;
        RenderTexture source = PreviewTexture;
        SelriliaSplatLibrary library = SelriliaSplatLibrary.Instance;
        if (source == null || library == null) return;
        Rect uv = PreviewUV;
        // Takes the largest square centred in the part of the preview the headsets display.
        // Example: a 1920 × 1080 source with PreviewUV (0, 0, 0.5, 1) gives px 960 and py 1080.
        // The square is 960 wide, offset (1080 - 960) / 2 / 1080 ≈ 0.056 down, giving (0, 0.056,
        // 0.5, 0.889).
        float px = uv.width * source.width, py = uv.height * source.height;
        float side = Mathf.Min(px, py);
        Rect square = new(uv.x + (px - side) * 0.5f / source.width, uv.y + (py - side) * 0.5f / source.height,
            side / source.width, side / source.height);
        // The colour shot is sRGB; the depth target below is linear, so depth values are not
        // gamma-converted.
        var shot = RenderTexture.GetTemporary(ThumbnailSize, ThumbnailSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(source, shot, new Vector2(square.width, square.height), new Vector2(square.x, square.y));
        // The active render texture is restored after ReadPixels so later rendering draws to its
        // own target.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = shot;
        var texture = new Texture2D(ThumbnailSize, ThumbnailSize, TextureFormat.RGB24, false);
        texture.ReadPixels(new Rect(0, 0, ThumbnailSize, ThumbnailSize), 0, 0);
        texture.Apply(false);
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(shot);
        Color32[] depth = CaptureThumbnailDepth(square);
        if (depth != null)
        {
            // The saved layout is 512 × 256, with colour on the left and depth on the right.
            // Thumbnail relies on exactly this: an image twice as wide as it is high is cut back
            // to its left square.
            var pair = new Texture2D(2 * ThumbnailSize, ThumbnailSize, TextureFormat.RGB24, false);
            Color32[] colors = texture.GetPixels32(), both = new Color32[2 * ThumbnailSize * ThumbnailSize];
            for (int row = 0; row < ThumbnailSize; row++)
            {
                // Rows are interleaved. Row r of the colour image goes to r * 512 and the same row
                // of depth to r * 512 + 256. Both arrays must be ThumbnailSize × ThumbnailSize.
                System.Array.Copy(colors, row * ThumbnailSize, both, row * 2 * ThumbnailSize, ThumbnailSize);
                System.Array.Copy(depth, row * ThumbnailSize, both, row * 2 * ThumbnailSize + ThumbnailSize, ThumbnailSize);
            }
            pair.SetPixels32(both);
            pair.Apply(false);
            Object.Destroy(texture);
            texture = pair;
        }
        byte[] jpg = texture.EncodeToJPG(85);
        Object.Destroy(texture);
        // The view is stored before the image is saved.
        SaveThumbnailView(item, square);
        library.SaveThumbnail(item, jpg);
        Changed?.Invoke();
    }

    /// <summary>Remembers the left eye camera's position, the direction through the middle of
    /// the square and the tangent of half its width, so the thumbnail view can be rendered again.</summary>
    void SaveThumbnailView(SelriliaSplatLibrary.Item item, Rect square)
    {
        SelriliaStereoCameraRig rig = plugin != null ? plugin.stereoRig : null;
        Camera eye = rig != null ? rig.leftEyeCamera : null;
        if (eye == null || SelriliaSplatLibrary.Instance == null) return;
        const float margin = 0.0625f;
        // Maps the square from preview coordinates into the left eye's viewport. U is divided by
        // 0.5, so the preview's left half spans the eye's full width. V has the margin taken off
        // the bottom and is rescaled over what remains. Example: a square at x 0.1, y 0.3, width
        // 0.2 gives u0 0.2, uw 0.4 and v0 (0.3 - 0.0625) / 0.9375 ≈ 0.253. CaptureThumbnailDepth
        // uses the same mapping, so the two must change together.
        float u0 = square.x / 0.5f, v0 = (square.y - margin) / (1f - margin);
        float uw = square.width / 0.5f, vh = square.height / (1f - margin);
        Vector3 center = eye.ViewportPointToRay(new Vector3(u0 + uw * 0.5f, v0 + vh * 0.5f, 0f)).direction;
        Vector3 edge = eye.ViewportPointToRay(new Vector3(u0 + uw, v0 + vh * 0.5f, 0f)).direction;
        // The tangent of the angle from the square's centre to its right edge, the half width of
        // the field. Example: a half angle of 45° gives 1.
        float half = Mathf.Tan(Vector3.Angle(center, edge) * Mathf.Deg2Rad);
        SelriliaSplatLibrary.Instance.SetThumbnailView(item, eye.transform.position, center, half);
        Debug.Log($"[SelriliaServerController] thumbnail view of {item.Name}: {eye.transform.position} toward {center}, half field {Mathf.Atan(half) * Mathf.Rad2Deg:F0}°");
    }

    /// <summary>The LoD splat's own depth over the picked square, drawn by the thumbnail depth
    /// shader. Null when depth is not being captured.</summary>
    Color32[] CaptureThumbnailDepth(Rect square)
    {
        SelriliaStereoCameraRig rig = plugin != null ? plugin.stereoRig : null;
        // Depth exists only with the CUDA renderer active. Otherwise this returns null and the
        // thumbnail is a single square.
        Texture depth = SelriliaCudaSplats.Active && rig != null
            ? SelriliaCudaSplats.Instance.DepthOf(rig.leftEyeCamera) : null;
        if (depth == null) return null;
        if (thumbDepthMaterial == null)
        {
            // The shader is looked up once and its material kept. Without the shader, thumbnails
            // have no depth half.
            Shader shader = Shader.Find("Hidden/Selrilia/ThumbDepth");
            if (shader == null) return null;
            thumbDepthMaterial = new Material(shader);
        }
        const float margin = 0.0625f;
        // Same preview-to-eye mapping as SaveThumbnailView. If either one changes alone, the depth
        // square no longer lines up with the colour square.
        thumbDepthMaterial.SetVector(UVRectId,
            new Vector4(square.x / 0.5f, (square.y - margin) / (1f - margin),
                square.width / 0.5f, square.height / (1f - margin)));
        // Linear, matching the linear Texture2D below.
        var target = RenderTexture.GetTemporary(ThumbnailSize, ThumbnailSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        Graphics.Blit(depth, target, thumbDepthMaterial);
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = target;
        var texture = new Texture2D(ThumbnailSize, ThumbnailSize, TextureFormat.RGB24, false, true);
        texture.ReadPixels(new Rect(0, 0, ThumbnailSize, ThumbnailSize), 0, 0);
        texture.Apply(false);
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(target);
        Color32[] pixels = texture.GetPixels32();
        Object.Destroy(texture);
        return pixels;
    }
}
