using System;
using System.Globalization;
using Selrilia.VR;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The streaming side of the PC server: loads the native plugin, chooses the encoder, starts one
/// controller per player slot, creates the player views of the other slots, and submits the main
/// rig's frames (slot 0) to its session at the capture rate.
/// </summary>
public class SelriliaStreamPlugin : MonoBehaviour
{
    /// <summary>The controller pipe of slot 0; slot N streams on address-N.</summary>
    public string address = @"\\.\pipe\selrilia-unity";
    public SelriliaStereoCameraRig stereoRig;
    public bool drawPreview = true;
    public float captureFps;

    /// <summary>The player slots this stream was started with (the settings' players).</summary>
    [NonSerialized] public int playerCount;
    /// <summary>The slots served: the main rig plus each player view.</summary>
    public int ServedPlayers { get; private set; } = 1;
    public SelriliaPlayerViews PlayerViews { get; private set; }
    /// <summary>The encoder the native plugin accepted; empty while there is none.</summary>
    public string EncoderName { get; private set; } = "";

    RenderTexture captureTexture;
    bool sessionStarted;
    double nextCaptureTime;

    void Awake()
    {
        // Read before the controller's Start, which leaves these two to the command line.
        captureFps = SelriliaPcSettings.Current.captureFps;
        foreach (string arg in Environment.GetCommandLineArgs())
        {
            if (arg.StartsWith("--selrilia-capture-fps=", StringComparison.Ordinal)
                && float.TryParse(arg.Substring("--selrilia-capture-fps=".Length), NumberStyles.Float, CultureInfo.InvariantCulture, out float fps))
                captureFps = fps;
            else if (arg.StartsWith("--selrilia-render-fps=", StringComparison.Ordinal)
                && int.TryParse(arg.Substring("--selrilia-render-fps=".Length), out int renderFps))
                Application.targetFrameRate = renderFps;
        }
    }

    void Start()
    {
        SelriliaPcSettings settings = SelriliaPcSettings.Current;
        playerCount = Mathf.Clamp(settings.players, SelriliaServerController.PlayersMin, SelriliaServerController.PlayersMax);
        if (stereoRig == null) stereoRig = FindAnyObjectByType<SelriliaStereoCameraRig>();
        if (stereoRig != null) stereoRig.drawPreview = drawPreview;

        SelriliaNative.Load();
        if (!SelriliaNative.IsLoaded || stereoRig == null)
        {
            Debug.LogWarning("[SelriliaStreamPlugin] no native plugin or stereo rig: nothing is streamed");
            return;
        }
        SelriliaNative.EnableUnityLogging();
        // Any codec other than "h264" counts as HEVC, as in SelriliaServerController.Hevc.
        string encoder = settings.videoCodec == "h264" ? "h264" : "hevc";
        if (SelriliaNative.selrilia_set_encoder(encoder) == 0) EncoderName = encoder;
        else Debug.LogError($"[SelriliaStreamPlugin] encoder {encoder} refused: {SelriliaNative.GetError()}");

        SelriliaControllerHost.EnsureRunning(address, playerCount);
        PlayerViews = gameObject.AddComponent<SelriliaPlayerViews>();
        ServedPlayers = PlayerViews.Initialize(stereoRig, address, playerCount, captureFps);

        // Slot 0 streams the main rig's target, captured as the player views capture theirs.
        captureTexture = new RenderTexture(stereoRig.stereoWidth, stereoRig.stereoHeight, 0, RenderTextureFormat.BGRA32);
        captureTexture.name = "SelriliaCapture0";
        captureTexture.Create();
        if (SelriliaNative.selrilia_session_init_d3d12(0, captureTexture.GetNativeTexturePtr(), SelriliaNative.GetUnityInterfaces()) != 0)
            Debug.LogError("[SelriliaStreamPlugin] D3D12 capture init failed for slot 0");
        else
        {
            SelriliaNative.selrilia_session_set_display_resolution(0, (uint)captureTexture.width, (uint)captureTexture.height);
            sessionStarted = SelriliaNative.selrilia_session_init(0, address) == 0;
            if (!sessionStarted) Debug.LogError($"[SelriliaStreamPlugin] native session init failed for slot 0: {SelriliaNative.GetError()}");
        }
        RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
        Debug.Log($"[SelriliaStreamPlugin] encoder {EncoderName}, {ServedPlayers} slot(s), capture {captureFps:F0} fps");
    }

    void Update()
    {
        if (PlayerViews != null) PlayerViews.CaptureFps = captureFps;
        SelriliaNative.FlushLogs();
    }

    // After the rig has composed its stereo target from the right eye.
    void OnEndCameraRendering(ScriptableRenderContext context, Camera cam)
    {
        if (!sessionStarted || stereoRig == null || cam != stereoRig.rightEyeCamera) return;
        double now = Time.realtimeSinceStartupAsDouble, interval = captureFps > 0f ? 1.0 / captureFps : 0.0;
        // Half an interval early is allowed, and the schedule never lags behind the clock.
        if (now < nextCaptureTime - interval * 0.5) return;
        nextCaptureTime = Math.Max(nextCaptureTime + interval, now);

        long frameIndex = SelriliaNative.selrilia_session_video_frame_begin(0);
        if (frameIndex < 0) return;
        Graphics.Blit(stereoRig.stereoTargetTexture, captureTexture, new Vector2(1, -1), new Vector2(0, 1));
        SelriliaNative.selrilia_session_queue_d3d12_frame(0, captureTexture.GetNativeTexturePtr(),
            (uint)captureTexture.width, (uint)captureTexture.height, frameIndex);
        GL.IssuePluginEvent(SelriliaNative.d3d11RenderEventFunc, SelriliaNative.d3d12RenderEventId);
    }

    /// <summary>What the host headset sees: the main rig's stereo target.</summary>
    public RenderTexture PreviewTexture => stereoRig != null ? stereoRig.stereoTargetTexture : null;
    /// <summary>The left eye: the left half, above the tag band at the bottom.</summary>
    public Rect PreviewUV => EyeUV(PreviewAspect);
    public float PreviewAspect => stereoRig != null ? stereoRig.eyeWidth / (float)stereoRig.eyeHeight : 16f / 9f;

    /// <summary>The middle of the left eye at the given aspect, in the stereo target's UV.</summary>
    public Rect EyeUV(float aspect)
    {
        if (stereoRig == null) return new Rect(0f, 0f, 1f, 1f);
        float w = stereoRig.eyeWidth, h = stereoRig.eyeHeight, band = stereoRig.stereoHeight - h;
        float cropW = Mathf.Min(w, h * aspect), cropH = Mathf.Min(h, w / aspect);
        return new Rect((w - cropW) * 0.5f / stereoRig.stereoWidth, (band + (h - cropH) * 0.5f) / stereoRig.stereoHeight,
            cropW / stereoRig.stereoWidth, cropH / stereoRig.stereoHeight);
    }

    void OnDestroy()
    {
        RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
        if (sessionStarted) SelriliaNative.selrilia_session_destroy(0);
        if (captureTexture != null) captureTexture.Release();
    }
}
