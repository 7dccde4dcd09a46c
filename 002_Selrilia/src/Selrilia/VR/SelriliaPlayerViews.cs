using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selrilia.VR
{
    /// <summary>
    /// Fan-out capture for multi-human VR: one side-by-side proxy video stream per connected client.
    ///
    /// Slot 0 keeps SelriliaStereoCameraRig exactly as it is. Each further slot gets a clone rig with the same
    /// resolution, eye separation and clip planes as slot 0. It renders with its own client's head pose into
    /// an independent capture texture and pushes to its own session stream `{address}-{slot}`.
    /// A clone only renders while its client has a tracked pose.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class SelriliaPlayerViews : MonoBehaviour
    {
        SelriliaStereoCameraRig mainRig;
        // Receiver of the tracking packets whose head poses drive the render slots.
        SelriliaVRServerReceiver receiver;
        /// <summary>
        /// Holds only the clone slots 1..N-1; slot 0 stays with mainRig and never appears here, so
        /// StreamTexture(0) returns null.
        /// </summary>
        readonly List<View> views = new List<View>();
        string controllerAddress;
        float captureFps;

        public float CaptureFps { get => captureFps; set => captureFps = value; }

        /// <summary>Create clone rigs for slots 1..N-1. Returns the total number of available slots.</summary>
        public int Initialize(SelriliaStereoCameraRig main, string baseAddress, int playerCount, float fps)
        {
            mainRig = main;
            controllerAddress = baseAddress;
            captureFps = fps;
            // May still be null here; LateUpdate keeps looking it up each frame until it is found.
            receiver = UnityEngine.Object.FindAnyObjectByType<SelriliaVRServerReceiver>();

            IntPtr unityInterfaces = SelriliaNative.GetUnityInterfaces();
            // A playerCount of 1 or less creates no clones, and the total returned is 1.
            for (int slot = 1; slot < playerCount; slot++)
            {
                // A view is kept even when native init fails, but sessionStarted stays false, so
                // it is never captured and its session is never destroyed.
                var view = CreateView(slot, unityInterfaces);
                if (view != null) views.Add(view);
            }

            RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
            Debug.Log($"[SelriliaPlayerViews] {views.Count + 1} player views (slot 0 = main rig, " +
                      string.Join(", ", views.ConvertAll(v => $"slot {v.slot} -> {controllerAddress}-{v.slot}")) + ")");
            return views.Count + 1;
        }

        /// <summary>The offline render texture of a slot, for the reactor's CopyResource.</summary>
        public RenderTexture StreamTexture(int slot)
        {
            // Returns null for slot 0, for unknown slots and for slots whose client has no pose.
            foreach (var v in views) if (v.slot == slot && v.active) return v.rig.stereoTargetTexture;
            return null;
        }

        View CreateView(int slot, IntPtr unityInterfaces)
        {
            var go = new GameObject($"SelriliaPlayerView{slot}");
            go.SetActive(false); // configure the rig before it activates
            go.transform.SetParent(mainRig.transform.parent, false); // match the main rig's coordinate frame
            var rig = go.AddComponent<SelriliaStereoCameraRig>();
            rig.resolutionPreset = mainRig.resolutionPreset;
            rig.eyeWidth = mainRig.eyeWidth;
            rig.eyeHeight = mainRig.eyeHeight;
            rig.eyeRenderResolution = mainRig.eyeRenderResolution;
            rig.ipd = mainRig.ipd;
            rig.playerSlot = slot;
            rig.fieldOfView = mainRig.fieldOfView;
            rig.nearClipPlane = mainRig.nearClipPlane;
            rig.farClipPlane = mainRig.farClipPlane;
            rig.exportDepth = false;
            // Gives each slot its own band of camera depth, 10 apart: slot 2 starts at 20.
            rig.cameraDepthBase = 10f * slot;
            rig.drawPreview = false;
            // Dormant until the slot's client has a pose; LateUpdate switches rendering on.
            rig.renderingEnabled = false;
            go.SetActive(true);
            // Called before stereoWidth and stereoHeight are read for the capture texture below.
            rig.EnsureRenderTextures();

            var view = new View { slot = slot, rig = rig };
            // Same size as the stereo target, so the flipped Blit is one-to-one. No depth buffer.
            view.captureTexture = new RenderTexture(rig.stereoWidth, rig.stereoHeight, 0, RenderTextureFormat.BGRA32);
            view.captureTexture.name = $"SelriliaCapture{slot}";
            view.captureTexture.Create();

            // The native session id is the slot number. The texture must already be created so it
            // has a native pointer. Non-zero means failure.
            if (SelriliaNative.selrilia_session_init_d3d12((uint)slot,
                    view.captureTexture.GetNativeTexturePtr(), unityInterfaces) != 0)
            {
                Debug.LogError($"[SelriliaPlayerViews] D3D12 capture init failed for slot {slot}");
                return view;
            }
            SelriliaNative.selrilia_session_set_display_resolution((uint)slot,
                (uint)rig.stereoWidth, (uint)rig.stereoHeight);
            // Each slot streams under its own address suffix -N.
            if (SelriliaNative.selrilia_session_init((uint)slot, $"{controllerAddress}-{slot}") != 0)
            {
                Debug.LogError($"[SelriliaPlayerViews] native session init failed for slot {slot}: {SelriliaNative.GetError()}");
                // The capture set up above is released with the session.
                SelriliaNative.selrilia_session_destroy((uint)slot);
                return view;
            }
            view.sessionStarted = true;
            return view;
        }

        void LateUpdate()
        {
            // Each frame until the receiver exists; every view stays off until then.
            if (receiver == null) receiver = UnityEngine.Object.FindAnyObjectByType<SelriliaVRServerReceiver>();
            foreach (var v in views)
            {
                var tracker = receiver != null ? receiver.PlayerInSlot(v.slot) : null;
                bool shouldRender = tracker != null && tracker.HasPose;
                // Only on a change, so SetRendering and the log run once per transition.
                if (shouldRender != v.active)
                {
                    v.active = shouldRender;
                    v.rig.SetRendering(shouldRender);
                    Debug.Log($"[SelriliaPlayerViews] slot {v.slot} view {(shouldRender ? "on" : "off")}");
                }
                if (!shouldRender) continue;

                // Head pose relative to the main rig's parent.
                v.rig.transform.localPosition = tracker.HeadPosition;
                v.rig.transform.localRotation = tracker.HeadRotation;
                var packet = tracker.LatestPacket;
                // Keeps the low 6 bits, always 0..63: sequence 130 gives tag 2.
                v.rig.currentPoseTag = (int)packet.sequenceNumber & 63;
                v.rig.SetClientWantsDepth(packet.leftController.HasButton(VRButtonFlags.ClientWantsDepth));
            }
        }

        // Scriptable render pipeline: MonoBehaviour.OnPostRender never fires in URP/HDRP, so the
        // per-view capture is driven from the pipeline's camera callback instead.
        void OnEndCameraRendering(ScriptableRenderContext context, Camera cam)
        {
            foreach (var v in views)
            {
                // Capture once per frame, after the view's right eye has rendered.
                if (!v.sessionStarted || !v.active || cam != v.rig.rightEyeCamera)
                    continue;

                // Each right-eye camera belongs to one view, so once matched nothing else in the
                // loop applies.
                if (!ShouldCapture(v)) return;

                uint session = (uint)v.slot;
                // A negative index means no frame is taken this time, and nothing is composed or
                // copied.
                long frameIndex = SelriliaNative.selrilia_session_video_frame_begin(session);
                if (frameIndex < 0) return;

                // Builds the side-by-side image in stereoTargetTexture; the copy below reads it.
                v.rig.ComposeSBS();
                // Flip vertically while copying, same as the main rig.
                Graphics.Blit(v.rig.stereoTargetTexture, v.captureTexture, new Vector2(1, -1), new Vector2(0, 1));
                SelriliaNative.selrilia_session_queue_d3d12_frame(session, v.captureTexture.GetNativeTexturePtr(),
                    (uint)v.captureTexture.width, (uint)v.captureTexture.height, frameIndex);

                // Encode on the render thread via the native plugin event.
                GL.IssuePluginEvent(SelriliaNative.d3d11RenderEventFunc, SelriliaNative.d3d12RenderEventId);
                return;
            }
        }

        // Optional per-client capture rate cap; 0 or less captures every frame.
        bool ShouldCapture(View view)
        {
            if (captureFps <= 0f) return true;

            double interval = 1.0 / captureFps;
            double now = Time.realtimeSinceStartupAsDouble;
            // Allows a capture up to half an interval early, so frame jitter doesn't push it a
            // whole frame late. At 30 fps the interval is about 33.3 ms and the tolerance about
            // 16.7 ms.
            if (now < view.nextCaptureTime - interval * 0.5) return false;

            // Never lets the schedule lag behind the clock, so a stall doesn't cause a burst of
            // catch-up captures.
            view.nextCaptureTime = Math.Max(view.nextCaptureTime + interval, now);
            return true;
        }

        void OnDestroy()
        {
            // Unsubscribed first, so no capture callback runs while sessions and textures are torn
            // down.
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
            foreach (var v in views)
            {
                if (v.sessionStarted) SelriliaNative.selrilia_session_destroy((uint)v.slot);
                if (v.captureTexture != null)
                {
                    v.captureTexture.Release();
                    Destroy(v.captureTexture);
                }
                if (v.rig != null) Destroy(v.rig.gameObject);
            }
            views.Clear();
        }

        class View
        {
            public int slot;
            public SelriliaStereoCameraRig rig;
            public RenderTexture captureTexture;
            public bool sessionStarted;
            /// <summary>
            /// Starts at 0, so the first check always captures.
            /// </summary>
            public double nextCaptureTime;
            public bool active;
        }
    }
}
