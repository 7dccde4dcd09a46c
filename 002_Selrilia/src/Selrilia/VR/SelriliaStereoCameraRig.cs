using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Selrilia.VR
{
    /// <summary>
    /// Stereo rig: two eye cameras (plus two narrower inner cameras for the foveated layout) render into their own
    /// render textures; after the right eye renders, both eyes are combined side by side into stereoTargetTexture,
    /// which is also drawn over the desktop window as a preview.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public class SelriliaStereoCameraRig : MonoBehaviour
    {
        /// <summary>Which player this rig streams.</summary>
        [NonSerialized] public int playerSlot;

        [Header("Cameras")]
        public Camera leftEyeCamera;
        public Camera rightEyeCamera;

        // Inner (sharp) cameras of the foveated stream: they only render the center of each eye
        [NonSerialized] public Camera leftInnerCamera;
        [NonSerialized] public Camera rightInnerCamera;
        [NonSerialized] public RenderTexture leftInnerRT;
        [NonSerialized] public RenderTexture rightInnerRT;

        // Splat textures of the GPU path, one per eye (set through SetCudaEye)
        [NonSerialized] public Texture leftCudaEye;
        [NonSerialized] public Texture rightCudaEye;

        [Header("Render Targets")]
        public RenderTexture leftEyeRT;
        public RenderTexture rightEyeRT;
        // Side-by-side composite of both eyes, also drawn as the desktop preview.
        public RenderTexture stereoTargetTexture;

        // Low-resolution depth of each eye camera, exported with the stream (256x192 per eye).
        [NonSerialized] public RenderTexture leftDepthRT;
        [NonSerialized] public RenderTexture rightDepthRT;
        public const int DepthExportWidth = 256;
        public const int DepthExportHeight = 192;

        // Eye render resolution when it differs from the stream (--selrilia-eye-res=N).
        [Tooltip("Eye render resolution (square side, pixels) when > 0 (--selrilia-eye-res=N). Lower than eyeWidth renders the scene cheaper and the SBS combiner upscales it bilinearly into the streamed frame.")]
        public int eyeRenderResolution;

        [Header("Multi-player")]
        [Tooltip("Eye cameras render at depths base-1 (left) and base (right). Each player's rig gets its own range so its two eyes render back to back (they share one Gaussian splat sort).")]
        public float cameraDepthBase;

        [NonSerialized] public RenderTexture leftSceneDepthRT;
        [NonSerialized] public RenderTexture rightSceneDepthRT;
        bool leftSceneDepth;
        bool rightSceneDepth;
        bool depthForcedByCli;
        Material sbsMaterial;

        // Turns the eye cameras on or off; the inner cameras only run when foveated and the GPU splat path is not active.
        public void SetRendering(bool on)
        {
            renderingEnabled = on;
            if (leftEyeCamera != null) leftEyeCamera.enabled = on;
            if (rightEyeCamera != null) rightEyeCamera.enabled = on;
            if (leftInnerCamera != null) leftInnerCamera.enabled = on && foveated && !CudaFovea;
            if (rightInnerCamera != null) rightInnerCamera.enabled = on && foveated && !CudaFovea;
        }

        // Single-channel float target for the scene depth of an eye camera, sized like the camera's pixels.
        // Created on demand; returns null for cameras that are not this rig's eyes.
        public RenderTexture SceneDepthTarget(Camera cam)
        {
            bool left = cam == leftEyeCamera;
            if (!left && cam != rightEyeCamera) return null;
            RenderTexture rt = left ? leftSceneDepthRT : rightSceneDepthRT;
            // The texture is recreated whenever the camera's pixel size changes, for example after
            // EnsureRenderTextures resizes the eye RT.
            if (rt == null || rt.width != cam.pixelWidth || rt.height != cam.pixelHeight)
            {
                if (rt != null) rt.Release();
                rt = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 0, RenderTextureFormat.RFloat)
                {
                    name = left ? "LeftSceneDepth" : "RightSceneDepth",
                    filterMode = FilterMode.Point                                // read this texel only: never box-averaged with neighbouring ones
                };
                rt.Create();
                if (left) leftSceneDepthRT = rt; else rightSceneDepthRT = rt;
            }
            return rt;
        }

        public void SetSceneDepth(Camera cam, bool written)     // reports whether the scene depth of this eye was written this frame
        {
            if (cam == leftEyeCamera) leftSceneDepth = written;
            else if (cam == rightEyeCamera) rightSceneDepth = written;
        }

        // GPU path: stores the splat texture rendered for this eye camera.
        public void SetCudaEye(Camera cam, Texture tex)
        {
            if (cam == leftEyeCamera) leftCudaEye = tex;
            else if (cam == rightEyeCamera) rightCudaEye = tex;
        }

        // Re-asserts the inner cameras' state at most once per frame.
        void LateUpdate()
        {
            // This is needed because SetupStereoCameras enables the inner cameras without checking
            // the GPU splat path. It applies the same rule as SetRendering.
            bool inner = renderingEnabled && foveated && !CudaFovea;
            if (leftInnerCamera != null && leftInnerCamera.enabled != inner) leftInnerCamera.enabled = inner;
            if (rightInnerCamera != null && rightInnerCamera.enabled != inner) rightInnerCamera.enabled = inner;
        }

        /// <summary>Switches the foveated layout at runtime: re-sets the cameras and their render targets.</summary>
        public void SetFoveated(bool on)
        {
            if (on == foveated) return;
            foveated = on;
            Debug.Log("[SelriliaStereoCameraRig] foveated stream " + (on ? "on" : "off"));
            // The rebuild resizes the eye RTs, since EyeRenderWidth depends on foveated, and
            // retargets the inner cameras. Inner RTs are kept when switching off and reused when
            // switching back on.
            SetupStereoCameras();
        }

        /// <summary>
        /// Effective rendered resolution of the eye cameras. Non-foveated: eyeWidth unless eyeRenderResolution is set
        /// lower: the renderer upscales to the streamed eyeWidth by bilinear filtering.
        /// Foveated: outerResolution, with the eye aspect ratio.
        /// </summary>
        public int EyeRenderWidth => foveated ? outerResolution : (eyeRenderResolution > 0 ? Mathf.Min(eyeRenderResolution, eyeWidth) : eyeWidth);
        /// <summary>
        /// Example: foveated with outerResolution 1152 and a 2048x2208 eye gives 1152x1242, and
        /// eyeRenderResolution is ignored. Not foveated with eyeRenderResolution 1024 and a 1920
        /// square eye gives 1024x1024. eyeRenderResolution never raises the size above
        /// eyeWidth/eyeHeight.
        /// </summary>
        public int EyeRenderHeight => foveated ? Mathf.RoundToInt(outerResolution * (eyeHeight * 1f / eyeWidth)) : (eyeRenderResolution > 0 ? Mathf.Min(Mathf.RoundToInt(eyeRenderResolution * (eyeHeight * 1f / eyeWidth)), eyeHeight) : eyeHeight);
        public int stereoWidth => eyeWidth * 2;
        /// <summary>
        /// Worked numbers: eyeHeight 1920 gives ceil(2048) = 2048, already a multiple of 16.
        /// eyeHeight 2048 gives ceil(2184.53) = 2185, rounded up to 2192. eyeHeight 1080 gives
        /// 1152. The composite is always taller than eyeHeight.
        /// </summary>
        public int stereoHeight => (Mathf.CeilToInt(eyeHeight * 16f / 15f) + 15) / 16 * 16;    // eye height plus a band, rounded up to a multiple of 16

        // Enabled rigs, looked up by the static camera queries below
        static readonly List<SelriliaStereoCameraRig> activeRigs = new List<SelriliaStereoCameraRig>();

        // Depth export target of an eye camera: true with the target only for enabled rigs that export depth.
        public static bool TryGetDepthExportTarget(Camera cam, out RenderTexture target)
        {
            target = null;
            if (cam == null) return false;
            for (int i = 0; i < activeRigs.Count; i++)
            {
                SelriliaStereoCameraRig rig = activeRigs[i];
                if (rig == null || !rig.exportDepth) continue;
                // A rig that exports depth but has no depth RT yet leaves target null, and the
                // search moves on. The method returns true only with a non-null target.
                if (cam == rig.leftEyeCamera) target = rig.leftDepthRT;
                else if (cam == rig.rightEyeCamera) target = rig.rightDepthRT;
                if (target != null) return true;
            }
            return false;
        }

        // Is this camera one of an enabled rig's eye cameras (or inner cameras, when foveated)?
        public static bool IsStreamCamera(Camera cam)
        {
            if (cam == null) return false;
            for (int i = 0; i < activeRigs.Count; i++)
            {
                SelriliaStereoCameraRig rig = activeRigs[i];
                if (rig == null) continue;
                if (cam == rig.leftEyeCamera || cam == rig.rightEyeCamera) return true;
                // Inner cameras count only while foveated, so after SetFoveated(false) they are no
                // longer stream cameras even though they still exist.
                if (rig.foveated && (cam == rig.leftInnerCamera || cam == rig.rightInnerCamera)) return true;
            }
            return false;
        }

        // Sets the per-eye resolution from the preset; Custom keeps eyeWidth and eyeHeight.
        public void ApplyResolutionPreset()
        {
            switch (resolutionPreset)
            {
                // Every preset except Custom overwrites eyeWidth and eyeHeight, and this runs from
                // Awake, OnEnable and OnValidate. Hand-set values therefore only hold with Custom.
                case StereoResolutionPreset.Quest3Max_4096x2048:
                    eyeWidth = 2048;
                    eyeHeight = 2048;
                    break;
                case StereoResolutionPreset.Quest3FullHeight_4096x2208:
                    eyeWidth = 2048;
                    eyeHeight = 2208;
                    break;
                case StereoResolutionPreset.Quest3High_3840x1920:
                    eyeWidth = 1920;
                    eyeHeight = 1920;
                    break;
                case StereoResolutionPreset.Quest3Balanced_2880x1440:
                    eyeWidth = 1440;
                    eyeHeight = 1440;
                    break;
                case StereoResolutionPreset.HD_1920x1080:
                    eyeWidth = 960;
                    eyeHeight = 1080;
                    break;
            }
        }

        // The headset asks for depth (6DoF timewarp) or not (rotation only); ignored when the command line forced it.
        public void SetClientWantsDepth(bool wanted)
        {
            // The rebuild is needed because the eye cameras' requiresDepthOption follows
            // exportDepth. Depth RTs that already exist stay allocated when depth is turned off;
            // ComposeSBS checks exportDepth before binding them.
            if (depthForcedByCli || wanted == exportDepth) return;
            exportDepth = wanted;
            Debug.Log("[SelriliaStereoCameraRig] Quest timewarp " + (wanted ? "6DoF" : "rotation") + ": depth export " + (wanted ? "enabled" : "disabled"));
            SetupStereoCameras();
        }

        [Header("Stereo Settings")]
        [Tooltip("Interpupillary distance in meters (default 63mm)")]
        public float ipd = 0.063f;
        [Tooltip("Field of view in degrees. Must cover Quest 3 lens FOV (~104°x96°) + a small margin for timewarp. Sent to the Quest inside the pose tag.")]
        [Range(60f, 140f)]
        public float fieldOfView = 125f;
        public float nearClipPlane = 0.05f;
        public float farClipPlane = 600f;

        [Tooltip("Sequence number of the Quest pose used to render the current frame (stamped into the image for timewarp). -1 = none.")]
        [NonSerialized] public int currentPoseTag = -1;

        [Header("Resolution Preset")]
        public StereoResolutionPreset resolutionPreset = StereoResolutionPreset.Quest3High_3840x1920;

        [Header("Per-Eye Resolution")]
        public int eyeWidth = 2048;
        public int eyeHeight = 2048;

        [Header("Foveated stream")]
        [Tooltip("Lays each eye out by angle with more pixels at the center (SelriliaFoveation.hlsl) and renders the center with a second, narrower camera: ~2.3x the detail where you look, for about the same rendered pixels. --selrilia-foveation=0 / 1, or the PC panel.")]
        public bool foveated = true;
        [Tooltip("FOV of the sharp center cameras (degrees)")]
        public float innerFieldOfView = 70f;
        [Tooltip("Resolution (square) of the sharp center cameras: 1600 at 70 degrees matches the center density of the stream")]
        public int innerResolution = 1600;
        [Tooltip("Resolution (square) of the wide eye cameras when foveated: they only fill the periphery")]
        public int outerResolution = 1152;

        [Header("Positional Timewarp (6DoF)")]
        [Tooltip("Streams a low-resolution depth map of each eye inside the video frame so the Quest can reproject head translations (Link-style). Requires SelriliaDepthExportFeature on the PC URP renderer.")]
        public bool exportDepth = true;

        [Tooltip("Draw the stereo frame over the PC window (main rig only)")]
        public bool drawPreview = true;

        [Tooltip("Eye cameras render; off while the player of this rig is not connected (saves the GPU)")]
        public bool renderingEnabled = true;

        bool CudaFovea => foveated && SelriliaCudaSplats.Active;    // GPU splat path active

        public enum StereoResolutionPreset
        {
            [Tooltip("2048x2048 per eye (SBS 4096x2048) - Optimal Quest 3 sharpness within H.264 NVENC hardware limit")]
            Quest3Max_4096x2048,
            [Tooltip("2048x2208 per eye (SBS 4096x2208) - Full vertical height of Quest 3 LCD panel")]
            Quest3FullHeight_4096x2208,
            [Tooltip("1920x1920 per eye (SBS 3840x1920) - 4K VR standard, smooth and balanced")]
            Quest3High_3840x1920,
            [Tooltip("1440x1440 per eye (SBS 2880x1440) - Fast 90Hz high frame rate")]
            Quest3Balanced_2880x1440,
            [Tooltip("960x1080 per eye (SBS 1920x1080) - Half-SBS 1080p")]
            HD_1920x1080,
            [Tooltip("Custom resolution defined by eyeWidth and eyeHeight")]
            Custom
        }

        void Awake()
        {
            // If both --selrilia-no-depth and --selrilia-depth are given, no-depth wins because it
            // is checked first.
            string[] cliArgs = Environment.GetCommandLineArgs();
            // Eye resolution lower than the stream: the eyes render at this size and are upscaled bilinearly into the streamed frame
            foreach (string arg in cliArgs)
            {
                // Non-numeric values and values below 256 are ignored. With several valid
                // arguments, the last one wins.
                if (arg.StartsWith("--selrilia-eye-res=", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(arg.Substring("--selrilia-eye-res=".Length), out int eyeRes) && eyeRes >= 256)
                {
                    eyeRenderResolution = eyeRes;
                    Debug.Log($"[SelriliaStereoCameraRig] --selrilia-eye-res: eyes rendered at {eyeRes}px, upscaled into the stream");
                }
            }
            // Foveated layout from the command line
            foreach (string arg in cliArgs)
            {
                // Only these exact spellings are recognised, and the last one on the command line
                // wins.
                if (arg == "--selrilia-foveation=0") foveated = false;
                else if (arg == "--selrilia-foveation=1") foveated = true;
            }
            // Depth export forced from the command line: the headset's request no longer changes it
            if (Array.IndexOf(cliArgs, "--selrilia-no-depth") >= 0) { exportDepth = false; depthForcedByCli = true; Debug.Log("[SelriliaStereoCameraRig] --selrilia-no-depth: depth export disabled"); }
            else if (Array.IndexOf(cliArgs, "--selrilia-depth") >= 0) { exportDepth = true; depthForcedByCli = true; Debug.Log("[SelriliaStereoCameraRig] --selrilia-depth: depth export always on"); }
            // This runs after the arguments are read, so the targets are sized with the preset's
            // eyeWidth/eyeHeight and the command-line foveation.
            ApplyResolutionPreset();
            SetupStereoCameras();
        }

        void OnEnable()
        {
            ApplyResolutionPreset();
            // This also runs right after Awake. The second setup finds the existing cameras and
            // correctly sized textures and only reapplies settings. After OnDisable released the
            // textures, this is where they are created again.
            SetupStereoCameras();
            RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
            // The guard lists a rig once however often it is enabled. OnDisable and OnDestroy may
            // both remove it and release textures; the null checks make the second pass do
            // nothing.
            if (!activeRigs.Contains(this)) activeRigs.Add(this);
        }

        void OnDisable()
        {
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
            activeRigs.Remove(this);
            ReleaseTextures();
        }

        void OnDestroy()
        {
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
            activeRigs.Remove(this);
            ReleaseTextures();
        }

        void OnValidate()
        {
            ApplyResolutionPreset();
            UpdateEyeSeparation();
            // This only resizes targets that already exist, so editing a fresh component in the
            // inspector creates no textures.
            if (isActiveAndEnabled && (leftEyeRT != null || stereoTargetTexture != null))
                EnsureRenderTextures();
        }

        // Setup Stereo Cameras
        public void SetupStereoCameras()
        {
            // Eye cameras are first looked up by child name and only created when missing, so
            // repeated setups reuse the same objects.
            Camera myCam = GetComponent<Camera>();
            if (myCam != null && myCam != leftEyeCamera && myCam != rightEyeCamera)
                myCam.enabled = true;

            if (leftEyeCamera == null)
            {
                var l = transform.Find("LeftEyeCamera");
                if (l != null) leftEyeCamera = l.GetComponent<Camera>();
                if (leftEyeCamera == null)
                {
                    var lObj = new GameObject("LeftEyeCamera");
                    lObj.transform.SetParent(transform, false);
                    leftEyeCamera = lObj.AddComponent<Camera>();
                }
            }

            if (rightEyeCamera == null)
            {
                var r = transform.Find("RightEyeCamera");
                if (r != null) rightEyeCamera = r.GetComponent<Camera>();
                if (rightEyeCamera == null)
                {
                    var rObj = new GameObject("RightEyeCamera");
                    rObj.transform.SetParent(transform, false);
                    rightEyeCamera = rObj.AddComponent<Camera>();
                }
            }

            // Inner cameras of the foveated layout: always set up, enabled only when foveated;
            // their depths sit under the outer eye cameras
            leftInnerCamera = FindOrCreateCamera(leftInnerCamera, "LeftInnerCamera");
            rightInnerCamera = FindOrCreateCamera(rightInnerCamera, "RightInnerCamera");
            ConfigureCamera(leftInnerCamera, cameraDepthBase - 3f, innerFieldOfView, false);
            ConfigureCamera(rightInnerCamera, cameraDepthBase - 2f, innerFieldOfView, false);
            // This overrides the enabled state ConfigureCamera just set from renderingEnabled
            // alone, so ConfigureCamera must stay above these two lines.
            leftInnerCamera.enabled = renderingEnabled && foveated;     // LateUpdate turns them off again while the GPU splat path is active
            rightInnerCamera.enabled = renderingEnabled && foveated;

            // Camera depth sets the render order. With cameraDepthBase 0, the inner cameras render
            // at -3 and -2, the left eye at -1 and the right eye at 0. The right eye therefore
            // renders last of the rig, and every texture ComposeSBS reads has already been drawn
            // when it runs.
            ConfigureCamera(leftEyeCamera, cameraDepthBase - 1f, fieldOfView, exportDepth);
            ConfigureCamera(rightEyeCamera, cameraDepthBase, fieldOfView, exportDepth);

            // The rig's own camera only serves as the settings source of the eye cameras: it stays enabled but draws nothing.
            if (myCam != null && myCam != leftEyeCamera && myCam != rightEyeCamera)
                myCam.cullingMask = 0;

            UpdateEyeSeparation();
            // This runs after ConfigureCamera, so the eye target textures are assigned after
            // CopyFrom has copied the rig camera onto each eye.
            EnsureRenderTextures();
        }

        Camera FindOrCreateCamera(Camera cam, string name)
        {
            if (cam != null) return cam;
            Transform t = transform.Find(name);
            if (t != null && t.TryGetComponent(out Camera c)) return c;
            var obj = new GameObject(name);
            obj.transform.SetParent(transform, false);
            return obj.AddComponent<Camera>();
        }

        void ConfigureCamera(Camera cam, float depth, float fov, bool needsDepth)
        {
            if (cam == null) return;

            Camera mainCam = GetComponent<Camera>();
            // Everything set after CopyFrom overrides the copied values. If these assignments
            // moved above it, the rig camera's settings would win, including the culling mask 0 it
            // carries after the first setup.
            if (mainCam != null && mainCam != cam)
                cam.CopyFrom(mainCam);

            cam.enabled = renderingEnabled;                 // off = at rest (not connected): the RT keeps its last frame
            cam.depth = depth;
            cam.clearFlags = CameraClearFlags.SolidColor;   // solid dark background behind the scene
            cam.backgroundColor = new Color(0.004f, 0.006f, 0.02f, 1f);
            cam.fieldOfView = fov;
            cam.nearClipPlane = nearClipPlane;
            cam.farClipPlane = farClipPlane;
            // Full viewport, whatever rect was copied from the rig camera.
            cam.rect = new Rect(0, 0, 1, 1);

            // HDR on unless --selrilia-no-hdr is given
            cam.allowHDR = Array.IndexOf(Environment.GetCommandLineArgs(), "--selrilia-no-hdr") < 0;
            cam.cullingMask = -1;                           // render every layer, not the mask copied from the rig's camera

            // URP settings of the eye cameras: plain base cameras, no post-processing or anti-aliasing, outside XR rendering
            var eyeData = cam.GetComponent<UniversalAdditionalCameraData>();
            if (eyeData == null) eyeData = cam.gameObject.AddComponent<UniversalAdditionalCameraData>();
            eyeData.renderType = CameraRenderType.Base;     // CopyFrom can bring an Overlay type
            eyeData.renderPostProcessing = false;
            eyeData.antialiasing = AntialiasingMode.None;   // encoder-ready output must not be modified by TAA/FXAA/SMAA
            eyeData.allowXRRendering = false;
            eyeData.requiresDepthOption = needsDepth ? CameraOverrideOption.On : CameraOverrideOption.UsePipelineSettings;
        }

        // Update Eye Separation
        public void UpdateEyeSeparation()
        {
            // Each eye sits half the IPD from the rig center: 0.063 m gives ±0.0315 m.
            float ofs = ipd * 0.5f;
            if (leftEyeCamera != null)
            {
                leftEyeCamera.transform.localPosition = new Vector3(-ofs, 0f, 0f);
                leftEyeCamera.transform.localRotation = Quaternion.identity;
                leftEyeCamera.fieldOfView = fieldOfView;
                leftEyeCamera.nearClipPlane = nearClipPlane;
                leftEyeCamera.farClipPlane = farClipPlane;
            }
            if (rightEyeCamera != null)
            {
                rightEyeCamera.transform.localPosition = new Vector3(ofs, 0f, 0f);
                rightEyeCamera.transform.localRotation = Quaternion.identity;
                rightEyeCamera.fieldOfView = fieldOfView;
                rightEyeCamera.nearClipPlane = nearClipPlane;
                rightEyeCamera.farClipPlane = farClipPlane;
            }
            if (leftInnerCamera != null)
            {
                // The inner cameras share their eye's position and rotation, so the sharp center
                // and the periphery are rendered from one viewpoint.
                leftInnerCamera.transform.localPosition = new Vector3(-ofs, 0f, 0f);
                leftInnerCamera.transform.localRotation = Quaternion.identity;
                leftInnerCamera.fieldOfView = innerFieldOfView;
            }
            if (rightInnerCamera != null)
            {
                rightInnerCamera.transform.localPosition = new Vector3(ofs, 0f, 0f);
                rightInnerCamera.transform.localRotation = Quaternion.identity;
                rightInnerCamera.fieldOfView = innerFieldOfView;
            }
        }

        // EnsureRenderTextures
        public void EnsureRenderTextures()
        {
            // Nothing is created or retargeted while either eye dimension is zero or negative, for
            // example a Custom preset left unset.
            if (eyeWidth <= 0 || eyeHeight <= 0) return;

            if (leftEyeRT == null || leftEyeRT.width != EyeRenderWidth || leftEyeRT.height != EyeRenderHeight)
            {
                if (leftEyeRT != null) leftEyeRT.Release();
                leftEyeRT = new RenderTexture(EyeRenderWidth, EyeRenderHeight, 24, RenderTextureFormat.Default)
                {
                    name = "LeftEyeRT",
                    antiAliasing = 1,
                    useMipMap = false,
                    filterMode = FilterMode.Bilinear
                };
                leftEyeRT.Create();
            }

            if (rightEyeRT == null || rightEyeRT.width != EyeRenderWidth || rightEyeRT.height != EyeRenderHeight)
            {
                if (rightEyeRT != null) rightEyeRT.Release();
                rightEyeRT = new RenderTexture(EyeRenderWidth, EyeRenderHeight, 24, RenderTextureFormat.Default)
                {
                    name = "RightEyeRT",
                    antiAliasing = 1,
                    useMipMap = false,
                    filterMode = FilterMode.Bilinear
                };
                rightEyeRT.Create();
            }

            // Foveated layout: square inner RTs for the sharp center cameras
            if (foveated)
            {
                leftInnerRT = EnsureColorRT(leftInnerRT, "LeftInnerRT", innerResolution);
                rightInnerRT = EnsureColorRT(rightInnerRT, "RightInnerRT", innerResolution);
            }
            // Targets follow the live flag (SetFoveated)
            if (leftInnerCamera != null) leftInnerCamera.targetTexture = foveated ? leftInnerRT : null;
            if (rightInnerCamera != null) rightInnerCamera.targetTexture = foveated ? rightInnerRT : null;

            // The SBS composite, cleared to black when (re)created
            int stereoWidth = this.stereoWidth;
            int stereoHeight = this.stereoHeight;
            if (stereoTargetTexture == null || stereoTargetTexture.width != stereoWidth || stereoTargetTexture.height != stereoHeight)
            {
                if (stereoTargetTexture != null) stereoTargetTexture.Release();
                stereoTargetTexture = new RenderTexture(stereoWidth, stereoHeight, 0, RenderTextureFormat.Default)
                {
                    name = "StereoSBSTargetRT",
                    antiAliasing = 1,
                    useMipMap = false,
                    filterMode = FilterMode.Bilinear
                };
                stereoTargetTexture.Create();
                // The previous active target is restored so rendering already in progress is not
                // redirected.
                RenderTexture prevActive = RenderTexture.active;
                RenderTexture.active = stereoTargetTexture;
                GL.Clear(true, true, Color.black);
                RenderTexture.active = prevActive;
            }

            // Depth export: a 256x192 target for each eye
            if (exportDepth)
            {
                leftDepthRT = EnsureDepthExportRT(leftDepthRT, "LeftEyeDepthExport");
                rightDepthRT = EnsureDepthExportRT(rightDepthRT, "RightEyeDepthExport");
            }

            if (leftEyeCamera != null) leftEyeCamera.targetTexture = leftEyeRT;
            if (rightEyeCamera != null) rightEyeCamera.targetTexture = rightEyeRT;
        }

        // Square color RT (no mips) for the inner eye cameras
        static RenderTexture EnsureColorRT(RenderTexture rt, string name, int size)
        {
            // IsCreated also catches a texture whose GPU side was lost, which is then rebuilt at
            // the same size.
            if (rt != null && rt.width == size && rt.height == size && rt.IsCreated()) return rt;
            if (rt != null) rt.Release();
            rt = new RenderTexture(size, size, 24, RenderTextureFormat.Default)
            {
                name = name,
                antiAliasing = 1,
                useMipMap = false,
                filterMode = FilterMode.Bilinear,   // the combiner's bilinear UV lookups stay seam-free
                wrapMode = TextureWrapMode.Clamp
            };
            rt.Create();
            return rt;
        }

        static RenderTexture EnsureDepthExportRT(RenderTexture rt, string name)
        {
            // The size is fixed at 256x192, so only a missing or lost texture is rebuilt.
            if (rt != null && rt.IsCreated()) return rt;
            if (rt != null) rt.Release();
            // Half-float single channel where supported, ARGBHalf otherwise
            RenderTextureFormat fmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf) ? RenderTextureFormat.RHalf : RenderTextureFormat.ARGBHalf;
            rt = new RenderTexture(DepthExportWidth, DepthExportHeight, 0, fmt, RenderTextureReadWrite.Linear)
            {
                name = name,
                useMipMap = false,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            rt.Create();
            // Clear to 0
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            // This clears color only, because the texture has no depth buffer. Until the first
            // depth write, the exported depth reads 0 rather than undefined memory.
            GL.Clear(false, true, Color.black);
            RenderTexture.active = prev;
            return rt;
        }

        // ==================== URP Rendering Callbacks ====================
        void OnEndCameraRendering(ScriptableRenderContext context, Camera cam)
        {
            // Compose the SBS target after the right eye only (one copy per frame).
            if (cam == rightEyeCamera)
            {
                // This relies on the right eye having the highest depth of the rig. Composing
                // after the left eye would pair a new left frame with the previous right one.
                ComposeSBS();
            }
        }

        // Compose SBS: combines both eyes side by side into stereoTargetTexture, through the SBS combiner shader
        // when it is available, by direct copy or plain Blit otherwise.
        public void ComposeSBS()
        {
            // If any of the three targets is missing, the composite keeps its previous frame.
            if (leftEyeRT == null || rightEyeRT == null || stereoTargetTexture == null) return;

            // Combiner material, created on first use
            if (sbsMaterial == null)
            {
                // Shader.Find returns null for a shader not included in the build. While it does,
                // the lookup is repeated on every compose and the fallback below is used.
                Shader sbsShader = Shader.Find("Hidden/Selrilia/SBSCombiner");
                if (sbsShader != null)
                {
                    sbsMaterial = new Material(sbsShader) { hideFlags = HideFlags.DontSave };
                }
            }

            if (sbsMaterial != null)
            {
                sbsMaterial.SetTexture("_LeftTex", leftEyeRT);
                sbsMaterial.SetTexture("_RightTex", rightEyeRT);
                // Low 6 bits of the pose tag; -1 = none this frame
                sbsMaterial.SetFloat("_PoseTag", currentPoseTag >= 0 ? (currentPoseTag & 63) : -1f);
                sbsMaterial.SetFloat("_FovTag", fieldOfView);               // the Quest recovers this frame's exact projection from these tags
                // Sent in millimetres, so the default 0.063 m becomes 63.
                sbsMaterial.SetFloat("_IpdTag", ipd * 1000f);
                sbsMaterial.SetFloat("_TargetIsSRGB", stereoTargetTexture.sRGB ? 1f : 0f);

                // Foveated layout: the center comes from the inner RTs, or from the GPU splat textures when that path is active.
                bool cudaFovea = foveated && leftCudaEye != null && rightCudaEye != null && CudaFovea;
                bool useInner = foveated && (cudaFovea || (leftInnerRT != null && rightInnerRT != null));
                sbsMaterial.SetFloat("_Foveated", useInner ? 1f : 0f);
                sbsMaterial.SetFloat("_CudaFovea", cudaFovea ? 1f : 0f);
                if (cudaFovea)
                {
                    sbsMaterial.SetTexture("_LeftCuda", leftCudaEye);           // full foveated splat frame per eye
                    sbsMaterial.SetTexture("_RightCuda", rightCudaEye);
                }

                // Scene depth against splat depth: only when both eyes wrote their scene depth this frame and the GPU path has depth for both.
                SelriliaCudaSplats cuda = SelriliaCudaSplats.Instance;
                // The scene-depth flags hold whatever SetSceneDepth last reported for each eye
                // camera.
                bool sceneDepth = cudaFovea && leftSceneDepth && rightSceneDepth && cuda != null && SelriliaCudaSplats.DepthCompositing
                    && cuda.DepthOf(leftEyeCamera) != null && cuda.DepthOf(rightEyeCamera) != null;
                sbsMaterial.SetFloat("_SceneDepthOn", sceneDepth ? 1f : 0f);
                if (sceneDepth)
                {
                    sbsMaterial.SetTexture("_LeftSceneDepth", leftSceneDepthRT);
                    sbsMaterial.SetTexture("_RightSceneDepth", rightSceneDepthRT);
                    sbsMaterial.SetTexture("_LeftCudaDepth", cuda.DepthOf(leftEyeCamera));
                    sbsMaterial.SetTexture("_RightCudaDepth", cuda.DepthOf(rightEyeCamera));
                }
                if (useInner)
                {
                    if (!cudaFovea)
                    {
                        sbsMaterial.SetTexture("_LeftInner", leftInnerRT);
                        sbsMaterial.SetTexture("_RightInner", rightInnerRT);
                    }
                    // These are the half-angle tangents of the two frusta. At 125 and 70 degrees
                    // they are about 1.92 and 0.70, so the inner image spans roughly the middle
                    // 36% of the outer image plane.
                    sbsMaterial.SetFloat("_TanOuter", Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad));
                    sbsMaterial.SetFloat("_TanInner", Mathf.Tan(innerFieldOfView * 0.5f * Mathf.Deg2Rad));
                }

                bool depthEnabled = exportDepth && leftDepthRT != null && rightDepthRT != null;
                sbsMaterial.SetFloat("_DepthEnabled", depthEnabled ? 1f : 0f);
                if (depthEnabled)
                {
                    sbsMaterial.SetTexture("_LeftDepth", leftDepthRT);
                    sbsMaterial.SetTexture("_RightDepth", rightDepthRT);
                }

                // leftEyeRT is only the Blit source. Both eyes are bound by name above.
                Graphics.Blit(leftEyeRT, stereoTargetTexture, sbsMaterial);
            }
            else
            {
                // Fallback: direct copy when the eyes render at the streamed size, plain Blit otherwise
                if (SystemInfo.copyTextureSupport.HasFlag(CopyTextureSupport.Basic) && EyeRenderWidth == eyeWidth && EyeRenderHeight == eyeHeight)
                {
                    // CopyTexture does not scale, so this path needs eye RTs of exactly eyeWidth x
                    // eyeHeight. The left eye lands at x 0 and the right at x eyeWidth. Rows above
                    // eyeHeight keep their contents, which are black after creation.
                    Graphics.CopyTexture(leftEyeRT, 0, 0, 0, 0, eyeWidth, eyeHeight, stereoTargetTexture, 0, 0, 0, 0);
                    Graphics.CopyTexture(rightEyeRT, 0, 0, 0, 0, eyeWidth, eyeHeight, stereoTargetTexture, 0, 0, eyeWidth, 0);
                }
                else
                {
                    Graphics.Blit(leftEyeRT, stereoTargetTexture);
                }
            }
        }

        #region Desktop Preview Mirroring

        void OnGUI()
        {
            // OnGUI runs several times per frame for layout and input events, so drawing only on
            // Repaint draws the preview once. ScaleToFit keeps the frame's aspect ratio and
            // letterboxes it in the window.
            if (drawPreview && stereoTargetTexture != null && Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), stereoTargetTexture, ScaleMode.ScaleToFit);
            }
        }

        #endregion

        public void ReleaseTextures()
        {
            if (sbsMaterial != null)
            {
                // DestroyImmediate is used because the rig also runs in edit mode under
                // [ExecuteAlways], where Destroy cannot be called.
                DestroyImmediate(sbsMaterial);
                sbsMaterial = null;
            }

            if (leftEyeRT != null)
            {
                leftEyeRT.Release();
                DestroyImmediate(leftEyeRT);
                leftEyeRT = null;
            }

            if (rightEyeRT != null)
            {
                rightEyeRT.Release();
                DestroyImmediate(rightEyeRT);
                rightEyeRT = null;
            }

            if (leftInnerRT != null)
            {
                leftInnerRT.Release();
                DestroyImmediate(leftInnerRT);
                leftInnerRT = null;
            }

            if (rightInnerRT != null)
            {
                rightInnerRT.Release();
                DestroyImmediate(rightInnerRT);
                rightInnerRT = null;
            }

            if (leftDepthRT != null)
            {
                leftDepthRT.Release();
                DestroyImmediate(leftDepthRT);
                leftDepthRT = null;
            }

            if (rightDepthRT != null)
            {
                rightDepthRT.Release();
                DestroyImmediate(rightDepthRT);
                rightDepthRT = null;
            }

            // The scene depth targets come back on demand through SceneDepthTarget.
            foreach (RenderTexture rt in new[] { leftSceneDepthRT, rightSceneDepthRT })
            {
                if (rt != null)
                {
                    rt.Release();
                    DestroyImmediate(rt);
                }
            }
            leftSceneDepthRT = rightSceneDepthRT = null;

            if (stereoTargetTexture != null)
            {
                stereoTargetTexture.Release();
                DestroyImmediate(stereoTargetTexture);
                stereoTargetTexture = null;
            }
        }
    }
}
