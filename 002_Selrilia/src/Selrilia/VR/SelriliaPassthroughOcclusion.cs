/*
 * Shows real-world objects over a streamed virtual scene by loading the scanned room as meshes and
 * comparing their rendered depth with the runtime's environment depth. LoadRoom fetches scene
 * anchors asynchronously and AddOccluder turns each into hosts that LateUpdate poses every frame
 * through the tracking-to-Unity mapping kept by UpdateOvrToUnity. Apply pushes the current on/off
 * state into passthrough, the occlude material keyword, the camera clear and every occluder. When
 * the keep-map shader exists, BuildKeepMap runs before the main camera renders: it builds a
 * per-eye keep map, can blend it with history and shift it along estimated flow, then publishes
 * the result as a shader global. Start must run first, since it creates the materials, command
 * buffer and static instance that the per-frame code and TryCollectRoomScan read.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.XR;
using UnityEngine.XR.Management;
using Meta.XR.EnvironmentDepth;
using Unity.Collections;
using UnityEngine.Android;
using Debug = UnityEngine.Debug;

namespace Selrilia.VR
{
    /// <summary>
    /// One scene component driven by Unity callbacks. Start records it as the static instance used
    /// by TryCollectRoomScan, and its static properties expose state to other code.
    /// </summary>
    public class SelriliaPassthroughOcclusion : MonoBehaviour
    {
        // Needed to read the scanned room: the global mesh, volumes and planes.
        const string ScenePermission = "com.oculus.permission.USE_SCENE";

        // Keep map: per-pixel room-vs-content test from the rendered room
        // depth and the environment depth.
        static readonly int ReprojectionId =
            Shader.PropertyToID("_EnvironmentDepthReprojectionMatrices");
        /// <summary>
        /// Property IDs are cached once so per-frame SetGlobal calls skip string lookups. The Keep,
        /// Flow and Predict names are the globals that the keep-map passes recorded in BuildKeepMap
        /// read and write.
        /// </summary>
        static readonly int KeepNowId = Shader.PropertyToID("_SelriliaKeepNow");
        static readonly int KeepHistoryId = Shader.PropertyToID("_SelriliaKeepHistory");
        static readonly int KeepInvId = Shader.PropertyToID("_SelriliaKeepInv");
        static readonly int KeepPrevId = Shader.PropertyToID("_SelriliaKeepPrev");
        static readonly int KeepBlendId = Shader.PropertyToID("_SelriliaKeepBlend");
        static readonly int KeepLastId = Shader.PropertyToID("_SelriliaKeepLast");
        static readonly int FlowOldId = Shader.PropertyToID("_SelriliaFlowOld");
        static readonly int FlowPrevId = Shader.PropertyToID("_SelriliaFlowPrev");
        static readonly int FlowGridId = Shader.PropertyToID("_SelriliaFlowGrid");
        /// <summary>
        /// Flow maps are allocated 2 * FlowGrid by FlowGrid texels, e.g. 40 by 20, and BuildKeepMap
        /// also sends this value to the shader as _SelriliaFlowGrid, so both sides agree on the
        /// layout.
        /// </summary>
        const int FlowGrid = 20;
        static readonly int FlowId = Shader.PropertyToID("_SelriliaFlow");
        static readonly int PredictSrcId = Shader.PropertyToID("_SelriliaPredictSrc");
        static readonly int PredictLeadId = Shader.PropertyToID("_SelriliaPredictLead");
        static readonly int RoomMinId = Shader.PropertyToID("_SelriliaRoomMin");
        static readonly int KeepMapId = Shader.PropertyToID("_SelriliaKeepMap");
        static readonly int RoomDepthId = Shader.PropertyToID("_SelriliaRoomDepth");
        static readonly int KeepTexelId = Shader.PropertyToID("_SelriliaKeepTexel");
        static readonly int EyeId = Shader.PropertyToID("_SelriliaEye");
        /// <summary>
        /// Proximity halo globals, written every frame by UpdateProximity while the halo is on:
        /// head position, the two hand points, the body distance vector and the hand distance
        /// vector.
        /// </summary>
        static readonly int ProxHeadId = Shader.PropertyToID("_SelriliaProxHead");
        static readonly int ProxHand0Id = Shader.PropertyToID("_SelriliaProxHand0");
        static readonly int ProxHand1Id = Shader.PropertyToID("_SelriliaProxHand1");
        static readonly int ProxBodyId = Shader.PropertyToID("_SelriliaProxBody");
        static readonly int ProxHandsId = Shader.PropertyToID("_SelriliaProxHands");
        // Edge-guided refinement: head-locked camera frame and
        // OVR-tracking -> Unity transform.
        static readonly int OvrToUnityId = Shader.PropertyToID("_SelriliaOvrToUnity");
        /// <summary>
        /// Set each Update to 1 only when occlusion is active and the depth manager reports depth
        /// available this frame.
        /// </summary>
        static readonly int EnabledId = Shader.PropertyToID("_SelriliaOcclusionEnabled");
        /// <summary>
        /// Written by UpdateGuidedLobals' caller path each LateUpdate: 1 only when guided edges are
        /// chosen and the passthrough camera and two reprojection matrices are ready.
        /// </summary>
        static readonly int GuidedId = Shader.PropertyToID("_SelriliaGuided");
        static readonly int DebugId = Shader.PropertyToID("_SelriliaOcclusionDebug");
        static readonly int CamTexId = Shader.PropertyToID("_SelriliaCamTex");
        static readonly int CamViewId = Shader.PropertyToID("_SelriliaCamView");
        static readonly int CamIntrId = Shader.PropertyToID("_SelriliaCamIntr");
        static readonly int DepthInv0Id = Shader.PropertyToID("_SelriliaDepthInv0");
        static readonly int DepthInv1Id = Shader.PropertyToID("_SelriliaDepthInv1");
        static readonly int EyePos0Id = Shader.PropertyToID("_SelriliaEyePos0");
        static readonly int EyePos1Id = Shader.PropertyToID("_SelriliaEyePos1");
        // Depth refinement: low-res camera for guided filtering, the two
        // refined depth maps, and the parameters read by the display shader.
        static readonly int CamLowId = Shader.PropertyToID("_SelriliaCamLow");
        /// <summary>
        /// Texel-size vectors use the (1/width, 1/height, width, height) layout built by TexelSize.
        /// </summary>
        static readonly int CamDepthTexelId = Shader.PropertyToID("_SelriliaCamDepth_TexelSize");
        static readonly int CoarseCamDepthTexelId = Shader.PropertyToID("_SelriliaCoarseCamDepth_TexelSize");
        static readonly int CamToWorldId = Shader.PropertyToID("_SelriliaCamToWorld");
        static readonly int CoarseCamDepthId = Shader.PropertyToID("_SelriliaCoarseCamDepth");
        static readonly int CamDepthId = Shader.PropertyToID("_SelriliaCamDepth");
        static readonly int RefineParamsId = Shader.PropertyToID("_SelriliaRefineParams");
        /// <summary>
        /// Reset to 0 at the start of every BuildKeepMap call; the recorded command buffer raises
        /// it to 1 only on frames where the merged room UV pass ran.
        /// </summary>
        static readonly int MergedId = Shader.PropertyToID("_SelriliaOcclusionMerged");
        static readonly int RoomUVId = Shader.PropertyToID("_SelriliaRoomUVTex");
        /// <summary>
        /// This class only reads this global, in BuildKeepMap. An unset global float reads as 0,
        /// which keeps merged mode off.
        /// </summary>
        static readonly int GridId = Shader.PropertyToID("_SelriliaMarchGrid");
        static readonly int RoomEye0Id = Shader.PropertyToID("_SelriliaRoomEye0");
        static readonly int RoomEye1Id = Shader.PropertyToID("_SelriliaRoomEye1");

        /// <summary>
        /// True while shared depth is chosen and occlusion is active; refreshed every Update.
        /// </summary>
        public static bool SharedDepthActive { get; private set; }

        /// <summary>
        /// Empty while occlusion is supported; otherwise the reason string built once in
        /// UpdateDiagnosis.
        /// </summary>
        public static string DiagnosisText { get; private set; }
        // Bits: 1 supported, 2 scene permission, 4 depth available, 8 enabled.
        public static byte DiagnosisFlags { get; private set; }
        /// <summary>
        /// Number of occluder hosts, refreshed every 2 s by UpdateDiagnosis; 0 means no room has
        /// been loaded yet.
        /// </summary>
        public static int DiagnosisRoomSurfaces { get; private set; }

        /// <summary>
        /// Creates a flow map on first use and clears it so the first flow pass reads zeros rather
        /// than undefined texels. An existing texture is returned as it is and is never resized or
        /// recreated.
        /// </summary>
        static RenderTexture EnsureFlow(RenderTexture rt, string name)
        {
            if (rt != null)
            {
                return rt;
            }
            rt = new RenderTexture(2 * FlowGrid, FlowGrid, 0, RenderTextureFormat.ARGBHalf,
                                   RenderTextureReadWrite.Linear)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            rt.Create();
            // GL.Clear acts on the active render target, so the new texture is made active for the
            // clear and the previous target is restored to leave other rendering unaffected.
            var previous = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
            return rt;
        }

        // Collects the scanned room as one mesh in the given anchor frame:
        // only the global mesh when there is one, otherwise all room
        // occluders. False until the room is located. Main thread only.
        public static bool TryCollectRoomScan(Vector3 anchorPosition, float anchorYaw,
                                              List<Vector3> vertices,
                                              List<int> triangles)
        {
            SelriliaPassthroughOcclusion instance =
                SelriliaPassthroughOcclusion.instance;
            // Any of these means the scan is missing, loading or not placed: Start never reached
            // the instance, no camera, some anchor not tracked, a load in flight, or nothing
            // loaded. The output lists are left untouched in that case.
            if (instance == null || instance.cam == null || !instance.roomLocated ||
                instance.loadingRoom || instance.occluders.Count == 0)
            {
                return false;
            }
            // Points are taken from world space into the camera's parent (the rig), so the anchor
            // below is in rig coordinates. Without a parent, world space is used directly.
            Transform head = instance.cam.transform.parent;
            // The anchor's height is dropped and only its yaw is undone: each point becomes
            // invAnchor * (rigPoint - anchorXZ). E.g. anchor yaw 90 and a point 1 m along +X from
            // the anchor give (0, 0, 1), straight ahead in the anchor frame.
            Quaternion invAnchor = Quaternion.Euler(0.0f, -anchorYaw, 0.0f);
            Vector3 anchor = new Vector3(anchorPosition.x, 0.0f, anchorPosition.z);
            // When a global mesh host exists, the volume and plane hosts are skipped, so the
            // output never mixes the dense mesh with box and plane approximations.
            bool hasGlobalMesh = instance.occluders.Exists(
                o => o != null && o.name.EndsWith("GlobalMesh"));
            // Reused buffer: GetVertices overwrites its contents for each mesh, so no points carry
            // over between occluders.
            var points = new List<Vector3>();
            foreach (GameObject occluder in instance.occluders)
            {
                if (occluder == null || (hasGlobalMesh && !occluder.name.EndsWith("GlobalMesh")))
                {
                    continue;
                }
                Mesh mesh = occluder.GetComponent<MeshFilter>().sharedMesh;
                if (mesh == null)
                {
                    continue;
                }
                // Offsets this mesh's indices past the vertices already in the list, including any
                // the caller passed in, so appended triangles point at the right vertices.
                int baseIndex = vertices.Count;
                mesh.GetVertices(points);
                foreach (Vector3 point in points)
                {
                    Vector3 world = occluder.transform.TransformPoint(point);
                    Vector3 local = head != null ? head.InverseTransformPoint(world) : world;
                    vertices.Add(invAnchor * (local - anchor));
                }
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    foreach (int index in mesh.GetTriangles(sub))
                    {
                        triangles.Add(baseIndex + index);
                    }
                }
            }
            // False when nothing usable was collected, although vertices may still have been
            // appended if no mesh had triangles.
            return vertices.Count > 0 && triangles.Count > 0;
        }

        /// <summary>
        /// Runs every Update. It toggles the halo renderers only when the on state changes, which
        /// keeps the log to one line per change, then refreshes the halo globals each frame while
        /// on.
        /// </summary>
        void UpdateProximity()
        {
            bool on = proximityOn && SelriliaQuestScene.Shown &&
                      proximity.Count > 0 && cam != null;
            if (on != proximityShown)
            {
                proximityShown = on;
                foreach (MeshRenderer renderer in proximity)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = on;
                    }
                }
                Debug.Log($"[SelriliaOcclusion] proximity halo {(on ? "on" : "off")} " +
                          $"({proximity.Count} mesh(es), from {proximityFar * 100.0f:F0} cm)");
            }
            if (!on)
            {
                return;
            }
            // The floor height is resampled every 2 s: the lowest halo bound, but never higher
            // than 1 m below the head. E.g. head at 1.6 m and lowest bound 0.2 m gives 0.2; if
            // every bound is above 0.6 m the floor is 0.6.
            if (Time.unscaledTime >= nextProximityFloor)
            {
                nextProximityFloor = Time.unscaledTime + 2.0f;
                float floor = float.MaxValue;
                foreach (MeshRenderer renderer in proximity)
                {
                    if (renderer != null)
                    {
                        floor = Mathf.Min(floor, renderer.bounds.min.y);
                    }
                }
                proximityFloor = Mathf.Min(floor, cam.transform.position.y - 1.0f);
            }
            Shader.SetGlobalVector(ProxHeadId, cam.transform.position);
            // Body halo vector: x is 45% of the far distance (0.18 m at the default 0.4 m), y the
            // far distance, z the floor height, w the opacity.
            Shader.SetGlobalVector(ProxBodyId, new Vector4(
                proximityFar * 0.45f, proximityFar, proximityFloor, proximityOpacity));
            // Hand halo vector: a fixed 0.08 m, then the far distance capped at 0.25 m, so the
            // default 0.4 m becomes 0.25 m.
            Shader.SetGlobalVector(ProxHandsId,
                new Vector4(0.08f, Mathf.Min(0.25f, proximityFar), 0.0f, 0.0f));
            Shader.SetGlobalVector(ProxHand0Id, HandPoint(true));
            Shader.SetGlobalVector(ProxHand1Id, HandPoint(false));
        }

        /// <summary>
        /// Returns a hand position in world space with w = 1, or Vector4.zero when neither source
        /// gives one, so w separates a real point from a missing hand.
        /// </summary>
        Vector4 HandPoint(bool left)
        {
            Transform head = cam.transform.parent;
            // The hand-tracking pointer is tried first; the controller on that XR node is the
            // fallback, and its position is used only when it reports itself tracked.
            if (!SelriliaHandInput.TryPointer(left, out Vector3 local,
                                           out Quaternion rotation))
            {
                InputDevice device = InputDevices.GetDeviceAtXRNode(
                    left ? XRNode.LeftHand : XRNode.RightHand);
                if (!device.isValid ||
                    !device.TryGetFeatureValue(CommonUsages.isTracked, out bool tracked) ||
                    !tracked ||
                    !device.TryGetFeatureValue(CommonUsages.devicePosition, out local))
                {
                    return Vector4.zero;
                }
            }
            // Both sources are rig-local and are moved into world space through the camera's
            // parent; without a parent they are used as they are.
            Vector3 world = head != null ? head.TransformPoint(local) : local;
            return new Vector4(world.x, world.y, world.z, 1.0f);
        }

        /// <summary>
        /// Looks for the quest client each frame until one is found, then flips the room debug
        /// renderers only when its ShowRoomDebug flag changes.
        /// </summary>
        void UpdateRoomDebug()
        {
            if (questClient == null)
            {
                questClient = FindAnyObjectByType<SelriliaQuestClient>();
            }
            bool on = questClient != null && questClient.ShowRoomDebug;
            if (on == roomDebugShown)
            {
                return;
            }
            roomDebugShown = on;
            foreach (MeshRenderer renderer in roomDebug)
            {
                if (renderer != null)
                {
                    renderer.enabled = on;
                }
            }
            Debug.Log($"[SelriliaOcclusion] room scan {(on ? "shown" : "hidden")} " +
                      $"({roomDebug.Count} mesh(es))");
        }

        /// <summary>
        /// E.g. a 320-texel square target gives (0.003125, 0.003125, 320, 320).
        /// </summary>
        static Vector4 TexelSize(RenderTexture rt)
        {
            return new Vector4(1.0f / rt.width, 1.0f / rt.height, rt.width, rt.height);
        }

        [Tooltip("Show real people over the streamed scene")]
        public bool occlusionEnabled = true;
        /// <summary>
        /// Copied into the occlude material once in Start, but into the keep material on every
        /// BuildKeepMap, so later edits reach only the keep-map path and the capture metadata.
        /// </summary>
        [Tooltip("A real object must be this much (m) in front of the scanned room to show through")]
        public float bias = 0.15f;
        [Tooltip("Width (m) of the transition between virtual and real")]
        public float softness = 0.06f;
        /// <summary>
        /// Ping-pong pair for the temporal blend: keepHistoryIndex picks the texture read this
        /// frame, and the other one is written and becomes the next read.
        /// </summary>
        readonly RenderTexture[] keepHistory = new RenderTexture[2];
        /// <summary>
        /// Frame number of the last history write. The start value -100 makes the first blend see
        /// no valid history.
        /// </summary>
        int keepHistoryFrame = -100;
        /// <summary>
        /// History weight in 0..0.95, set from the launch extra in Start; 0 skips the temporal pass
        /// entirely.
        /// </summary>
        float keepTemporal = 0.8f;
        /// <summary>
        /// Reused list filled from the environment depth reprojection global on each BuildKeepMap,
        /// so no array is allocated per frame.
        /// </summary>
        readonly List<Matrix4x4> reprojectionNow = new List<Matrix4x4>();
        /// <summary>
        /// Inverses of the current reprojection matrices, sent to the passes as _SelriliaKeepInv.
        /// </summary>
        readonly Matrix4x4[] keepInverse = new Matrix4x4[2];
        /// <summary>
        /// Reprojection matrices of the frame that wrote the history, sent with the next blend so
        /// the pass has the matrices the history was built with.
        /// </summary>
        readonly Matrix4x4[] keepPrevious = new Matrix4x4[2];
        /// <summary>
        /// Range 0..0.5; only sent as a global once in Start.
        /// </summary>
        float keepSharp = 0.15f;
        /// <summary>
        /// Prediction lead in seconds, 0..0.15. 0 disables depth-frame tracking as well as the flow
        /// and predict passes.
        /// </summary>
        float predictLatency = 0.040f;
        /// <summary>
        /// Ping-pong flow pair; flowIndex points at the latest written flow.
        /// </summary>
        readonly RenderTexture[] flowMaps = new RenderTexture[2];
        /// <summary>
        /// Reprojection matrices of the latest and previous depth frame. They advance together only
        /// when a depth-frame change is detected.
        /// </summary>
        readonly Matrix4x4[] depthMatricesNow = new Matrix4x4[2];
        readonly Matrix4x4[] depthMatricesLast = new Matrix4x4[2];
        /// <summary>
        /// Time of the latest depth-frame change. The start value -10 makes the first gap exceed
        /// the 0.25 s limit, so the first interval sample is never used.
        /// </summary>
        float depthFrameAt = -10.0f;
        /// <summary>
        /// Smoothed time between depth frames, starting at 30 Hz and adjusted in BuildKeepMap.
        /// </summary>
        float depthInterval = 1.0f / 30.0f;
        bool roomDilate = true;
        /// <summary>
        /// One block per eye carrying _SelriliaEye 0 or 1, filled in Start; BuildKeepMap passes it
        /// with each draw to select the array slice.
        /// </summary>
        readonly MaterialPropertyBlock[] eyeBlocks =
            { new MaterialPropertyBlock(), new MaterialPropertyBlock() };
        /// <summary>
        /// Host objects of the room meshes, one per successful AddOccluder. Halo hosts are not in
        /// this list, so only real occluders feed the keep map, the room scan and the capture.
        /// </summary>
        readonly List<GameObject> occluders = new List<GameObject>();
        readonly List<MeshRenderer> roomDebug = new List<MeshRenderer>();
        readonly List<MeshRenderer> proximity = new List<MeshRenderer>();
        bool proximityOn = true;
        float proximityFar = 0.4f;
        float proximityOpacity = 0.3f;
        /// <summary>
        /// Tracking-to-Unity mapping kept by UpdateOvrToUnity; identity until the first head pose
        /// sample.
        /// </summary>
        Matrix4x4 ovrToUnity = Matrix4x4.identity;
        // Set in Start from the launch extras / remembered choice.
        bool guidedEdges = true;
        /// <summary>
        /// Copies of the first two reprojection matrices taken in UpdateGuidedGlobals; their
        /// inverses go to the shaders and the matrices themselves to the capture metadata.
        /// </summary>
        readonly Matrix4x4[] depthMatrices = new Matrix4x4[2];
        [Tooltip("Refined depth map size (camera space); 1280 = full camera resolution")]
        public int refinedSize = 1280;
        [Tooltip("Joint bilateral upsampling: spatial sigma in coarse texels")]
        public float spatialSigma = 1.0f;
        /// <summary>
        /// Passthrough camera frame last refined; -1 forces the first refinement.
        /// </summary>
        int refinedFrame = -1;
        bool mergedKeep = true;
        bool appliedShown = true;
        /// <summary>
        /// Colour sigma of the joint bilateral upsampling, sent together with spatialSigma as
        /// _SelriliaRefineParams.
        /// </summary>
        float colorSigma = 0.08f;
        /// <summary>
        /// Every transform posed from an anchor each LateUpdate: occluder hosts and halo hosts
        /// alike, so one anchor can have two entries here.
        /// </summary>
        readonly List<(OVRLocatable, Transform)> placed =
            new List<(OVRLocatable, Transform)>();
        bool sharedDepth = true;

        /// <summary>
        /// Occlusion counts as on only while the user setting is on and a scene is shown.
        /// </summary>
        bool Active => occlusionEnabled && SelriliaQuestScene.Shown;
        /// <summary>
        /// Merged mode needs the keep-map shader, no guided edges, and either no debug view or a
        /// view of 9 or more; views 1 to 8 use the full per-pixel variant that Apply selects.
        /// </summary>
        bool MergedActive => mergedKeep && keepMaterial != null &&
                             !guidedEdges &&
                             (debugView <= 0 || debugView >= 9);

        /// <summary>
        /// A non-negative launch extra overrides the shared setting before anything else starts;
        /// otherwise the value already held by SelriliaQuestScene stands.
        /// </summary>
        void Awake()
        {
            // Read before the loader initializes: the extra decides whether
            // the feature ever starts.
            int fromExtra = SelriliaQuestProvisioning.GetIntExtra(
                "selrilia_occlusion", -1);
            if (fromExtra >= 0)
            {
                SelriliaQuestScene.OcclusionEnabled = fromExtra != 0;
            }
            occlusionEnabled = SelriliaQuestScene.OcclusionEnabled;
        }

        /// <summary>
        /// Builds everything the per-frame code relies on: the passthrough layer, occluder
        /// materials, the keep-map hook, settings from launch extras and optional helper
        /// components. If the occluder shader is missing it disables the component and returns
        /// before the instance is recorded.
        /// </summary>
        void Start()
        {
            cam = Camera.main;
            // Passthrough stays up behind the opaque occluders; an OVRManager
            // is added if the scene lacks one.
            var manager = FindAnyObjectByType<OVRManager>();
            if (manager == null)
            {
                manager = new GameObject("OVRManager").AddComponent<OVRManager>();
            }
            // Passthrough on: the real world behind the scene, and the opaque
            // occluder surfaces show it.
            manager.isInsightPassthroughEnabled = true;
            // Requests sustained-high CPU and GPU levels from the runtime; the log line reports
            // the values stored.
            OVRManager.suggestedCpuPerfLevel = OVRManager.ProcessorPerformanceLevel.SustainedHigh;
            OVRManager.suggestedGpuPerfLevel = OVRManager.ProcessorPerformanceLevel.SustainedHigh;
            Debug.Log($"[SelriliaOcclusion] perf levels requested: CPU " +
                      $"{OVRManager.suggestedCpuPerfLevel}, GPU {OVRManager.suggestedGpuPerfLevel}");

            // Apply later flips this layer's hidden flag to switch passthrough on and off.
            passthrough = gameObject.AddComponent<OVRPassthroughLayer>();

            Shader occluderShader = Shader.Find("Selrilia/PassthroughOccluder");
            if (occluderShader == null)
            {
                Debug.LogError("[SelriliaOcclusion] shader Selrilia/PassthroughOccluder not found");
                enabled = false;
                return;
            }
            // Prime pass at 2400, the occlusion pass right after it.
            primeMaterial = new Material(occluderShader)
            {
                name = "SelriliaOccluderPrime",
                renderQueue = 2400
            };
            // Each material keeps one pass of the same shader: the prime material disables
            // UniversalForward and the occlude material disables SRPDefaultUnlit. Queue 2400
            // therefore draws one pass and 2401 the other over the same room mesh.
            primeMaterial.SetShaderPassEnabled("UniversalForward", false);
            occludeMaterial = new Material(occluderShader)
            {
                name = "SelriliaOccluderOcclude",
                renderQueue = 2401
            };
            occludeMaterial.SetShaderPassEnabled("SRPDefaultUnlit", false);
            // Bias and softness are copied once here; the keep material receives them again every
            // frame.
            occludeMaterial.SetFloat("_SelriliaOcclusionBias", bias);
            occludeMaterial.SetFloat("_SelriliaOcclusionSoftness", softness);

            // Without the keep-map shader no keep map is built, merged mode cannot turn on, and
            // Apply selects the full per-pixel variant.
            Shader keepShader = Shader.Find("Hidden/Selrilia/OcclusionKeepMap");
            if (keepShader != null)
            {
                keepMaterial = new Material(keepShader)
                {
                    name = "SelriliaOcclusionKeepMap"
                };
                keepCommands = new CommandBuffer { name = "Selrilia occlusion keep map" };
                eyeBlocks[0].SetFloat(EyeId, 0);
                eyeBlocks[1].SetFloat(EyeId, 1);
                // The hook fires for every camera; BuildKeepMap filters to the main camera and
                // OnDestroy removes it.
                RenderPipelineManager.beginCameraRendering += BuildKeepMap;
            }
            else
            {
                Debug.LogWarning("[SelriliaOcclusion] Hidden/Selrilia/OcclusionKeepMap missing: per-pixel room test");
            }

            SelriliaQuestScene.OcclusionSupported =
                EnvironmentDepthManager.IsSupported;
            // Bit 4, checked below, stops the depth manager from being added at all.
            occlusionDebug = SelriliaQuestProvisioning.GetIntExtra("selrilia_occldbg", 0);
            mergedKeep = SelriliaQuestProvisioning.GetIntExtra("selrilia_occlmerge", 1) != 0;
            roomDilate = SelriliaQuestProvisioning.GetIntExtra("selrilia_roomdilate", 1) != 0;
            // Recorded only after the occluder shader check, so TryCollectRoomScan keeps returning
            // false when Start bailed out.
            instance = this;
            proximityOn = SelriliaQuestProvisioning.GetIntExtra("selrilia_proximity", 1) != 0;
            // Launch extras are clamped and then scaled: proximity 15..300 cm becomes 0.15..3 m,
            // and opacity 5..100 % becomes 0.05..1. E.g. the default 40 gives 0.4 m.
            proximityFar = Mathf.Clamp(
                SelriliaQuestProvisioning.GetIntExtra("selrilia_proximity_cm", 40), 15, 300) / 100.0f;
            proximityOpacity = Mathf.Clamp(
                SelriliaQuestProvisioning.GetIntExtra("selrilia_proximity_alpha", 30), 5, 100) / 100.0f;
            // Temporal keep-map blend: smooths the ~30 Hz depth map cadence.
            keepTemporal = Mathf.Clamp(
                SelriliaQuestProvisioning.GetIntExtra("selrilia_keeptemporal", 80), 0, 95) / 100.0f;
            // Mid-frame reprojection sharpens: 0 off, 15 default, 50 max.
            keepSharp = Mathf.Clamp(
                SelriliaQuestProvisioning.GetIntExtra("selrilia_keepsharp", 15), 0, 50) / 100.0f;
            Shader.SetGlobalFloat("_SelriliaKeepSharp", keepSharp);
            // History-flow prediction: shift the blended map along its own
            // recent motion toward where it is heading; 0 off, 40 ms default.
            predictLatency = Mathf.Clamp(
                SelriliaQuestProvisioning.GetIntExtra("selrilia_predict", 40), 0, 150) / 1000.0f;
            Debug.Log($"[SelriliaOcclusion] keep map: room dilation {(roomDilate ? "on" : "off")}, " +
                      $"temporal {keepTemporal:F2}, sharp {keepSharp:F2}");
            // Merged starts off; BuildKeepMap raises it only on frames where the merged pass was
            // recorded.
            Shader.SetGlobalFloat(MergedId, 0.0f);
            if (occlusionDebug != 0)
            {
                Debug.Log($"[SelriliaOcclusion] cost diagnosis {occlusionDebug}");
            }
            // The depth manager is added only when supported and diagnosis bit 4 is clear.
            // RemoveHands false leaves hands in the environment depth.
            if (EnvironmentDepthManager.IsSupported && (occlusionDebug & 4) == 0)
            {
                depthManager = gameObject.AddComponent<EnvironmentDepthManager>();
                depthManager.RemoveHands = false;
            }
            else
            {
                Debug.LogWarning("[SelriliaOcclusion] environment depth not supported on this device / runtime (Quest 2?): no occlusion, the scene alone");
            }
            // Nothing else in this class writes _SelriliaOvrToUnity, so shaders see identity here.
            Shader.SetGlobalMatrix(OvrToUnityId, Matrix4x4.identity);

            // Remembered extras persist in PlayerPrefs: guided edges and lab captures default to
            // off, shared depth to on.
            guidedEdges = RememberedExtra("selrilia_guided", "Selrilia_Guided", 0) != 0;
            debugView = SelriliaQuestProvisioning.GetIntExtra("selrilia_occl_debug", 0);
            // Lab captures; remembered across launches.
            dumpEnabled = RememberedExtra("selrilia_dump", "Selrilia_Dump", 0) != 0;
            // The passthrough camera is needed only for guided edges or lab captures;
            // UpdateGuidedGlobals and HandleDumpRequest both check it for null.
            if (guidedEdges || dumpEnabled)
            {
                passthroughCamera = gameObject.AddComponent<SelriliaPassthroughCamera>();
            }
            // Hand occlusion: 1 on, 2 with its debug color.
            int handDebug = RememberedExtra("selrilia_hands", "Selrilia_Hands", 0);
            if (handDebug != 0)
            {
                handOcclusion = gameObject.AddComponent<SelriliaHandOcclusion>();
                handOcclusion.ShowDebugColor(handDebug == 2);
            }
            // Stays 0 until UpdateGuidedGlobals finds the camera and depth matrices ready.
            Shader.SetGlobalFloat(GuidedId, 0.0f);
            Shader.SetGlobalFloat(DebugId, debugView);
            sharedDepth = RememberedExtra("selrilia_shared", "Selrilia_SharedDepth", 1) != 0;
            Shader.SetGlobalFloat("_SelriliaSharedDepth", sharedDepth ? 1.0f : 0.0f);
            Shader.SetGlobalFloat("_SelriliaVirtualBias", 0.0f);
            Shader.SetGlobalFloat("_SelriliaVirtualSoft", 0.15f);
            // No room is loaded yet, so this call sets passthrough, the keyword, the camera clear
            // and the merged latch. Occluders get their state in AddOccluder and in the Apply
            // after each load.
            Apply();
            Debug.Log($"[SelriliaOcclusion] edges: {(guidedEdges ? "camera" : "depth only")}, " +
                      $"shared depth {sharedDepth}, " +
                      $"lab captures {dumpEnabled}, debug view {debugView} (launch extras)");
        }

        /// <summary>
        /// A launch extra of 0 or more wins and is stored for later launches; a negative result
        /// (the default asked for) falls back to the stored preference or defaultValue. E.g.
        /// launching once with selrilia_guided 1 keeps guided edges on later without the extra.
        /// </summary>
        static int RememberedExtra(string extra, string prefsKey, int defaultValue)
        {
            int fromExtra = SelriliaQuestProvisioning.GetIntExtra(extra, -1);
            if (fromExtra >= 0)
            {
                PlayerPrefs.SetInt(prefsKey, fromExtra);
                PlayerPrefs.Save();
                return fromExtra;
            }
            return PlayerPrefs.GetInt(prefsKey, defaultValue);
        }

        /// <summary>
        /// Builds the head-locked label on first use as a camera child, 0.8 m ahead and 0.16 m
        /// down. Later calls only replace the text and keep it shown for 6 s from now; nothing
        /// happens until a camera exists.
        /// </summary>
        void ShowMessage(string text)
        {
            if (label == null && cam != null)
            {
                label = new GameObject("SelriliaOcclusionLabel", typeof(RectTransform));
                label.transform.SetParent(cam.transform, false);
                label.transform.localPosition = new Vector3(0.0f, -0.16f, 0.8f);
                // World-space canvas at 1 mm per unit, so the 700 by 90 unit panel is 0.7 m by
                // 0.09 m in front of the eyes.
                label.transform.localScale = Vector3.one * 0.001f;
                var canvas = label.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.sortingOrder = 200;
                ((RectTransform)label.transform).sizeDelta = new Vector2(700.0f, 90.0f);
                var background = new GameObject("Background",
                    typeof(RectTransform)).AddComponent<Image>();
                background.transform.SetParent(label.transform, false);
                ((RectTransform)background.transform).sizeDelta = new Vector2(700.0f, 90.0f);
                background.color = new Color(0.08f, 0.08f, 0.1f, 0.85f);
                labelText = new GameObject("Text", typeof(RectTransform)).AddComponent<Text>();
                labelText.transform.SetParent(label.transform, false);
                ((RectTransform)labelText.transform).sizeDelta = new Vector2(680.0f, 80.0f);
                labelText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                labelText.fontSize = 28;
                labelText.alignment = TextAnchor.MiddleCenter;
                labelText.horizontalOverflow = HorizontalWrapMode.Wrap;
                labelText.color = new Color(1.0f, 0.85f, 0.2f);
                SelriliaQuestUI.DrawOnTop(label);
            }
            if (label == null)
            {
                return;
            }
            labelText.text = text;
            label.SetActive(true);
            labelUntil = Time.unscaledTime + 6.0f;
        }

        /// <summary>
        /// Per-frame driver. Captures, room debug and diagnosis run first, then permission and room
        /// loading, then the tracking mapping and halos. occlusionEnabled is recomputed from the
        /// shared settings before Active is compared with the last applied state, so a change from
        /// any source triggers Apply once.
        /// </summary>
        void Update()
        {
            HandleDumpRequest();
            UpdateRoomDebug();
            UpdateDiagnosis();
            if (label != null && Time.unscaledTime > labelUntil && label.activeSelf)
            {
                label.SetActive(false);
            }

            if (guidedEdges && passthroughCamera != null &&
                passthroughCamera.Unavailable && !warnedNoCamera)
            {
                warnedNoCamera = true;
                ShowMessage("Camera unavailable (low battery?): depth-only edges. Restart the headset.");
            }
            // Permission is requested at most once. When it is granted later, the next Update
            // starts the load; if it is never granted, no room is loaded.
            if (!sceneRequested)
            {
                if (Permission.HasUserAuthorizedPermission(ScenePermission))
                {
                    sceneRequested = true;
                    LoadRoom();
                }
                else if (!permissionRequested)
                {
                    permissionRequested = true;
                    Permission.RequestUserPermission(ScenePermission);
                    Debug.Log($"[SelriliaOcclusion] requesting {ScenePermission}");
                }
            }
            // Retries only after a finished load produced nothing; LoadRoom itself moves
            // nextRoomRetry 10 s ahead when it starts.
            if (sceneRequested && !loadingRoom && occluders.Count == 0 &&
                Time.unscaledTime >= nextRoomRetry)
            {
                nextRoomRetry = Time.unscaledTime + 10.0f;
                LoadRoom();
            }

            UpdateOvrToUnity();
            UpdateProximity();
            occlusionEnabled = SelriliaQuestScene.OcclusionEnabled &&
                               SelriliaQuestScene.OcclusionSupported;
            if (Active != appliedActive || SelriliaQuestScene.Shown != appliedShown)
            {
                Apply();
            }
            // The shader enable also needs environment depth to be available this frame, not only
            // the Active state.
            Shader.SetGlobalFloat(EnabledId,
                Active && depthManager != null && depthManager.IsDepthAvailable ? 1.0f : 0.0f);
            SharedDepthActive = sharedDepth && Active;
            if (Time.unscaledTime >= nextLog)
            {
                nextLog = Time.unscaledTime + 5.0f;
                // Translation column of the mapping, logged every 5 s together with its yaw and
                // the depth texture size.
                Vector3 origin = ovrToUnity.GetColumn(3);
                Texture depthTex = Shader.GetGlobalTexture("_EnvironmentDepthTexture");
                string depthText = depthTex != null
                    ? $"{depthTex.width}x{depthTex.height}" : "none";
                Debug.Log($"[SelriliaOcclusion] enabled={occlusionEnabled} " +
                          $"depth={(depthManager != null && depthManager.IsDepthAvailable)} " +
                          $"depthTex={depthText} occluders={occluders.Count} " +
                          $"ovrToUnity t=({origin.x:F2},{origin.y:F2},{origin.z:F2}) " +
                          $"yaw={ovrToUnity.rotation.eulerAngles.y:F1}");
            }
        }

        // Lab captures on request: a request file, polled twice a second,
        // starts one.
        void HandleDumpRequest()
        {
            if (!dumpEnabled)
            {
                return;
            }
            // The request file is checked at most every 0.5 s and deleted when seen, so each file
            // yields at most one capture. A request that arrives while a capture is running is
            // dropped.
            bool requested = false;
            if (Time.unscaledTime >= nextDumpPoll)
            {
                nextDumpPoll = Time.unscaledTime + 0.5f;
                if (System.IO.File.Exists(SelriliaOcclusionDump.RequestFile))
                {
                    System.IO.File.Delete(SelriliaOcclusionDump.RequestFile);
                    requested = true;
                }
            }
            if (!requested || (dump != null && dump.Active))
            {
                return;
            }
            // refineMaterial exists only after the first RefineCameraDepth, so a capture waits
            // until refinement has run at least once.
            if (passthroughCamera == null || !passthroughCamera.Ready || refineMaterial == null)
            {
                Debug.LogWarning("[SelriliaOcclusionDump] camera / depth not ready, nothing captured");
                ShowMessage("capture: camera not ready");
                return;
            }

            var occluderList = new List<(Transform, Mesh)>();
            // The occluders alone: placed also holds each anchor's halo host, which occludes nothing.
            foreach (GameObject o in occluders)
            {
                Transform t = o != null ? o.transform : null;
                if (t != null && t.TryGetComponent(out MeshFilter filter))
                {
                    occluderList.Add((t, filter.sharedMesh));
                }
            }
            // One dump object is reused across captures; Begin returns the path of the started
            // capture, shown here by file name only.
            if (dump == null)
            {
                dump = new SelriliaOcclusionDump();
            }
            string started = dump.Begin(occluderList);
            ShowMessage("capture " + System.IO.Path.GetFileName(started));
        }

        /// <summary>
        /// Snapshot of the matrices and parameters for one captured frame. Eye positions are the
        /// translation column of each inverse stereo view matrix. It reads the refine targets and
        /// passthrough camera, which exist whenever RefineCameraDepth calls it.
        /// </summary>
        SelriliaOcclusionDumpMeta DumpMeta()
        {
            Matrix4x4 viewInv = cam.GetStereoViewMatrix(Camera.StereoscopicEye.Left).inverse;
            Vector3 eye0 = viewInv.GetColumn(3);
            viewInv = cam.GetStereoViewMatrix(Camera.StereoscopicEye.Right).inverse;
            Vector3 eye1 = viewInv.GetColumn(3);
            return new SelriliaOcclusionDumpMeta
            {
                cameraFrame = passthroughCamera.FrameCount,
                time = Time.realtimeSinceStartupAsDouble,
                coarseSize = coarseCamDepth.width,
                refinedSize = refinedCamDepth.width,
                envReprojection0 = SelriliaOcclusionDumpMeta.Rows(depthMatrices[0]),
                envReprojection1 = SelriliaOcclusionDumpMeta.Rows(depthMatrices[1]),
                envZBufferParams = SelriliaOcclusionDumpMeta.Vec(
                    Shader.GetGlobalVector("_EnvironmentDepthZBufferParams")),
                camView = SelriliaOcclusionDumpMeta.Rows(
                    Shader.GetGlobalMatrix(CamViewId)),
                camIntrinsics = SelriliaOcclusionDumpMeta.Vec(passthroughCamera.Intrinsics),
                camLatencyMs = passthroughCamera.latencyMs,
                ovrToUnity = SelriliaOcclusionDumpMeta.Rows(Matrix4x4.identity),
                anchorToUnity = SelriliaOcclusionDumpMeta.Rows(ovrToUnity),
                eyePos0 = SelriliaOcclusionDumpMeta.Vec(eye0),
                eyePos1 = SelriliaOcclusionDumpMeta.Vec(eye1),
                leftView = SelriliaOcclusionDumpMeta.Rows(cam.GetStereoViewMatrix(Camera.StereoscopicEye.Left)),
                leftProj = SelriliaOcclusionDumpMeta.Rows(cam.GetStereoProjectionMatrix(Camera.StereoscopicEye.Left)),
                rightView = SelriliaOcclusionDumpMeta.Rows(cam.GetStereoViewMatrix(Camera.StereoscopicEye.Right)),
                rightProj = SelriliaOcclusionDumpMeta.Rows(cam.GetStereoProjectionMatrix(Camera.StereoscopicEye.Right)),
                bias = bias,
                softness = softness,
                colorSigma = colorSigma,
                spatialSigma = spatialSigma
            };
        }

        /// <summary>
        /// Runs at the start of each camera's render and records one command buffer: room depth per
        /// eye, an optional min filter, the keep map, flow, temporal blend, prediction and the
        /// merged UV grid, ending with the chosen map published as _SelriliaKeepMap. It returns
        /// before recording on other cameras, with occlusion off, no room, diagnosis bit 2 or no
        /// depth; _SelriliaOcclusionMerged stays 0 on those frames.
        /// </summary>
        void BuildKeepMap(ScriptableRenderContext context, Camera camera)
        {
            if (camera != cam)
            {
                return;
            }
            Shader.SetGlobalFloat(MergedId, 0.0f);
            if (!Active || keepMaterial == null ||
                occluders.Count == 0 || (occlusionDebug & 2) != 0)
            {
                return;
            }
            if (depthManager == null || !depthManager.IsDepthAvailable)
            {
                return;
            }
            Texture depthTexture = Shader.GetGlobalTexture("_EnvironmentDepthTexture");
            if (depthTexture == null)
            {
                return;
            }
            // Every map matches the environment depth texture's size, so a size change reallocates
            // them through EnsureMap.
            int w = depthTexture.width;
            int h = depthTexture.height;
            roomDepthMap = EnsureMap(roomDepthMap, w, h,
                RenderTextureFormat.RHalf, FilterMode.Point, "SelriliaRoomDepth");
            // With fewer than two matrices, prediction and the temporal blend are skipped this
            // frame, but the plain keep map is still built.
            Shader.GetGlobalMatrixArray(ReprojectionId, reprojectionNow);
            bool predicting = predictLatency > 0.0f && reprojectionNow.Count >= 2;
            bool depthChanged = false;
            if (predicting)
            {
                float now = Time.unscaledTime;
                // A resized depth texture invalidates the tracked pair, the last map and the flow,
                // since the old maps are about to be reallocated.
                if (keepMap != null && (keepMap.width != w || keepMap.height != h))
                {
                    hasDepthFrame = hasLastKeep = flowValid = false;
                }
                // A new depth frame is detected by the left-eye reprojection matrix changing;
                // render frames between depth updates keep the previous pair.
                depthChanged = !hasDepthFrame ||
                               !reprojectionNow[0].Equals(depthMatricesNow[0]);
                if (depthChanged)
                {
                    float gap = now - depthFrameAt;
                    bool gapOk = hasDepthFrame && gap < 0.25f;
                    // The interval moves 10% toward the gap, clamped to 8.3..100 ms. E.g. interval
                    // 33.3 ms and a 20 ms gap: 33.3 + 0.1 * (20 - 33.3) is about 32 ms.
                    if (gapOk)
                    {
                        depthInterval = Mathf.Lerp(depthInterval,
                            Mathf.Clamp(gap, 1.0f / 120.0f, 0.100f), 0.1f);
                    }
                    else
                    {
                        flowValid = false;
                    }
                    // After a gap, two-frame prediction would extrapolate a
                    // stale pair: keep the map current, history held off.
                    hasLastKeep = gapOk;
                    // Previous change becomes the flow base; a change spanning
                    // more than a quarter second ends flow tracking.
                    RenderTexture oldNow = keepMapLast;
                    // The two keep maps are swapped rather than copied: the map built last becomes
                    // keepMapLast and the older texture is reused as the new target. On the first
                    // change keepMap becomes null and EnsureMap creates it below.
                    keepMapLast = keepMap;
                    keepMap = oldNow;
                    for (int e = 0; e < 2; e++)
                    {
                        depthMatricesLast[e] = depthMatricesNow[e];
                        depthMatricesNow[e] = reprojectionNow[e];
                    }
                    depthFrameAt = now;
                    hasDepthFrame = true;
                    depthFramesCounted++;
                }
                else if (now - depthFrameAt > 0.25f)
                {
                    // No depth change for more than 0.25 s also stops flow use, so a stalled depth
                    // stream is not extrapolated.
                    flowValid = false;
                }
                if (now >= nextPredictLog)
                {
                    // The counter covers the 5 s between log lines, so dividing by 5 gives depth
                    // frames per second.
                    Debug.Log($"[SelriliaOcclusion] prediction: {depthFramesCounted / 5.0f:F0} depth frames/s " +
                              $"(interval {depthInterval * 1000.0f:F0} ms), " +
                              $"lead {predictLatency * 1000.0f:F0} ms, flow {(flowValid ? "on" : "off")}");
                    depthFramesCounted = 0;
                    nextPredictLog = now + 5.0f;
                }
                // keepMapLast is created even before its first swap, so the flow pass always has a
                // texture to read.
                keepMapLast = EnsureMap(keepMapLast, w, h,
                    RenderTextureFormat.R8, FilterMode.Bilinear, "SelriliaKeepMapLast");
            }
            keepMap = EnsureMap(keepMap, w, h,
                RenderTextureFormat.R8, FilterMode.Bilinear, "SelriliaKeepMap");
            keepMaterial.SetFloat("_SelriliaOcclusionBias", bias);
            keepMaterial.SetFloat("_SelriliaOcclusionSoftness", softness);
            // Same layout as TexelSize, for the depth-sized arrays.
            keepMaterial.SetVector(KeepTexelId, new Vector4(1.0f / w, 1.0f / h, w, h));
            keepMaterial.SetTexture(RoomDepthId, roomDepthMap);
            if (roomDilate)
            {
                roomMinMap = EnsureMap(roomMinMap, w, h,
                    RenderTextureFormat.RHalf, FilterMode.Point, "SelriliaRoomMin");
            }
            // Without dilation the room-min slot reads the plain room depth, so the keep pass
            // always has both inputs bound.
            keepMaterial.SetTexture(RoomMinId, roomDilate ? roomMinMap : roomDepthMap);

            // Recorded from scratch each frame, since occluders, targets and matrices may all
            // change between frames.
            keepCommands.Clear();
            for (int e = 0; e < 2; e++)
            {
                // Each map is a two-slice array with one slice per eye. eyeBlocks passes the slice
                // index to the shader as _SelriliaEye.
                keepCommands.SetRenderTarget(roomDepthMap, 0, CubemapFace.Unknown, e);
                // Colour-only clear to 10000 (the depth clear is off), so texels that no room
                // surface covers read as very far away.
                keepCommands.ClearRenderTarget(false, true, new Color(10000, 10000, 10000, 10000));
                foreach (GameObject occluder in occluders)
                {
                    // Inactive hosts are skipped; Apply deactivates every host when occlusion is
                    // off.
                    if (occluder == null || !occluder.activeInHierarchy)
                    {
                        continue;
                    }
                    Mesh mesh = occluder.GetComponent<MeshFilter>().sharedMesh;
                    if (mesh == null)
                    {
                        continue;
                    }
                    for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    {
                        // Shader pass 0 of the keep material, drawn once per submesh; the eye
                        // block selects the slice this draw belongs to.
                        keepCommands.DrawMesh(mesh, occluder.transform.localToWorldMatrix,
                                              keepMaterial, sub, 0, eyeBlocks[e]);
                    }
                }
                if (roomDilate)
                {
                    keepCommands.SetRenderTarget(roomMinMap, 0, CubemapFace.Unknown, e);
                    // Pass 3 fills roomMinMap with one procedural 3-vertex triangle; the material
                    // has roomDepthMap bound from above.
                    keepCommands.DrawProcedural(Matrix4x4.identity, keepMaterial, 3,
                                                MeshTopology.Triangles, 3, 1, eyeBlocks[e]);
                }
                keepCommands.SetRenderTarget(keepMap, 0, CubemapFace.Unknown, e);
                // Pass 1 writes this eye's slice of the keep map from the room depth inputs bound
                // on the material.
                keepCommands.DrawProcedural(Matrix4x4.identity, keepMaterial, 1,
                                            MeshTopology.Triangles, 3, 1, eyeBlocks[e]);
            }
            // The current map, unless motion prediction or history displaces
            // it below.
            RenderTexture displayBuffer = keepMap;
            // The inverses are published only when both reprojection matrices exist.
            if (reprojectionNow.Count >= 2)
            {
                for (int e = 0; e < 2; e++)
                {
                    keepInverse[e] = reprojectionNow[e].inverse;
                }
                keepCommands.SetGlobalMatrixArray(KeepInvId, keepInverse);
            }
            // Estimate where the map is heading (history flow); after the
            // temporal blend it moves the map onto the upcoming display time.
            keepCommands.SetGlobalFloat(FlowGridId, FlowGrid);
            // Flow is updated only on frames where a new depth frame arrived and the last keep map
            // is trusted. Pass 5 reads the new and last maps, the last matrices and the old flow,
            // and writes the other flow buffer, which then becomes the latest.
            if (predicting && depthChanged && hasLastKeep)
            {
                flowMaps[0] = EnsureFlow(flowMaps[0], "SelriliaFlowA");
                flowMaps[1] = EnsureFlow(flowMaps[1], "SelriliaFlowB");
                keepCommands.SetGlobalMatrixArray(FlowPrevId, depthMatricesLast);
                keepCommands.SetGlobalTexture(KeepNowId, keepMap);
                keepCommands.SetGlobalTexture(KeepLastId, keepMapLast);
                keepCommands.SetGlobalTexture(FlowOldId, flowMaps[flowIndex]);
                keepCommands.SetRenderTarget(flowMaps[1 - flowIndex]);
                keepCommands.DrawProcedural(Matrix4x4.identity, keepMaterial, 5,
                                            MeshTopology.Triangles, 3, 1);
                flowIndex = 1 - flowIndex;
                flowValid = true;
            }
            if (keepTemporal > 0.0f && reprojectionNow.Count >= 2)
            {
                // References are taken before EnsureMap so a reallocation can be detected: a new
                // texture means the history holds nothing usable.
                var previousHistory = (keepHistory[0], keepHistory[1]);
                keepHistory[0] = EnsureMap(keepHistory[0], w, h,
                    RenderTextureFormat.R8, FilterMode.Bilinear, "SelriliaKeepHistoryA");
                keepHistory[1] = EnsureMap(keepHistory[1], w, h,
                    RenderTextureFormat.R8, FilterMode.Bilinear, "SelriliaKeepHistoryB");
                // Reset the history on skipped frames or fresh buffers.
                bool historyValid = previousHistory.Item1 == keepHistory[0] &&
                                    previousHistory.Item2 == keepHistory[1] &&
                                    Time.frameCount - keepHistoryFrame <= 2;
                // History counts only when neither texture was replaced and the last write was at
                // most 2 frames ago; otherwise a blend weight of 0 is sent.
                RenderTexture history = keepHistory[keepHistoryIndex];
                RenderTexture target = keepHistory[1 - keepHistoryIndex];
                keepCommands.SetGlobalMatrixArray(KeepPrevId, keepPrevious);
                keepCommands.SetGlobalFloat(KeepBlendId, historyValid ? keepTemporal : 0.0f);
                keepCommands.SetGlobalTexture(KeepNowId, keepMap);
                keepCommands.SetGlobalTexture(KeepHistoryId, history);
                for (int e = 0; e < 2; e++)
                {
                    keepCommands.SetRenderTarget(target, 0, CubemapFace.Unknown, e);
                    keepCommands.DrawProcedural(Matrix4x4.identity, keepMaterial, 4,
                                                MeshTopology.Triangles, 3, 1, eyeBlocks[e]);
                    // Stores this frame's matrices for the next blend, matching the history just
                    // written.
                    keepPrevious[e] = reprojectionNow[e];
                }
                keepHistoryIndex = 1 - keepHistoryIndex;
                keepHistoryFrame = Time.frameCount;
                displayBuffer = target;
            }
            if (predicting && flowValid)
            {
                keepPredicted = EnsureMap(keepPredicted, w, h,
                    RenderTextureFormat.R8, FilterMode.Bilinear, "SelriliaKeepPredicted");
                // Lead in depth-frame intervals: latency plus time since the last depth frame,
                // divided by the interval and capped at 5. E.g. 40 ms latency, 10 ms since the
                // frame and a 33 ms interval: (0.04 + 0.01) / 0.033 is about 1.5.
                float lead = (predictLatency + Time.unscaledTime - depthFrameAt) /
                             Mathf.Max(depthInterval, 0.001f);
                keepCommands.SetGlobalFloat(PredictLeadId, Mathf.Min(lead, 5.0f));
                // Prediction starts from whichever map is current: the blended history when the
                // temporal pass ran, else the raw keep map.
                keepCommands.SetGlobalTexture(PredictSrcId, displayBuffer);
                keepCommands.SetGlobalTexture(FlowId, flowMaps[flowIndex]);
                for (int e = 0; e < 2; e++)
                {
                    keepCommands.SetRenderTarget(keepPredicted, 0, CubemapFace.Unknown, e);
                    keepCommands.DrawProcedural(Matrix4x4.identity, keepMaterial, 6,
                                                MeshTopology.Triangles, 3, 1, eyeBlocks[e]);
                }
                displayBuffer = keepPredicted;
            }
            // The chosen map is published last, so it is the raw, blended or predicted map
            // depending on which passes ran.
            keepCommands.SetGlobalTexture(KeepMapId, displayBuffer);
            // Merged mode: a room UV grid, marched per eye, for the display
            // shader.
            int roomGrid = Mathf.RoundToInt(Shader.GetGlobalFloat(GridId));
            // Merged mode follows the state taken in Apply. It needs _SelriliaMarchGrid at 2 or
            // more and stays off while diagnosis bit 1 hides the meshes.
            bool merged = mergedApplied && (occlusionDebug & 1) == 0 && roomGrid >= 2;
            if (merged)
            {
                // Recreated only when the grid size changes; the width is twice the height, e.g.
                // grid 32 gives 64 by 32.
                if (roomUV == null || roomUV.height != roomGrid)
                {
                    if (roomUV != null)
                    {
                        roomUV.Release();
                    }
                    roomUV = new RenderTexture(2 * roomGrid, roomGrid, 0,
                        RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                    {
                        name = "SelriliaRoomUV",
                        filterMode = FilterMode.Point,
                        wrapMode = TextureWrapMode.Clamp
                    };
                    roomUV.Create();
                }
                // Eye positions for the march come from the inverse stereo view matrices; without
                // stereo both eyes use the camera position.
                keepCommands.SetGlobalVector(RoomEye0Id, cam.stereoEnabled
                    ? cam.GetStereoViewMatrix(Camera.StereoscopicEye.Left).inverse.GetColumn(3)
                    : (Vector4)cam.transform.position);
                keepCommands.SetGlobalVector(RoomEye1Id, cam.stereoEnabled
                    ? cam.GetStereoViewMatrix(Camera.StereoscopicEye.Right).inverse.GetColumn(3)
                    : (Vector4)cam.transform.position);
                keepCommands.SetRenderTarget(roomUV);
                keepCommands.DrawProcedural(Matrix4x4.identity, keepMaterial, 2,
                                            MeshTopology.Triangles, 3, 1);
                keepCommands.SetGlobalTexture(RoomUVId, roomUV);
            }
            keepCommands.SetGlobalFloat(MergedId, merged ? 1.0f : 0.0f);
            // Everything recorded runs now, before this camera renders, so the display shaders
            // read this frame's globals.
            context.ExecuteCommandBuffer(keepCommands);
        }

        /// <summary>
        /// Returns the same texture when the size already matches; otherwise it releases it and
        /// creates a 2-slice array. Format and filter are not compared, so each field must always
        /// be passed the same ones.
        /// </summary>
        static RenderTexture EnsureMap(RenderTexture rt, int w, int h,
                                       RenderTextureFormat format, FilterMode filter,
                                       string name)
        {
            if (rt != null && rt.width == w && rt.height == h)
            {
                return rt;
            }
            if (rt != null)
            {
                rt.Release();
            }
            rt = new RenderTexture(w, h, 0, format, RenderTextureReadWrite.Linear)
            {
                name = name,
                dimension = TextureDimension.Tex2DArray,
                volumeDepth = 2,
                useMipMap = false,
                filterMode = filter,
                wrapMode = TextureWrapMode.Clamp
            };
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Pushes the current Active and Shown state into passthrough, the occlude keyword, the
        /// camera clear, the merged latch and every occluder. Update calls it whenever either state
        /// changes, and LoadRoom calls it after each load.
        /// </summary>
        void Apply()
        {
            bool shown = SelriliaQuestScene.Shown;
            appliedActive = Active;
            appliedShown = shown;
            // Passthrough shows with occlusion on, or when there is no scene.
            bool passthroughShown = occlusionEnabled || !shown;
            if (passthrough != null)
            {
                passthrough.hidden = !passthroughShown;
            }
            Debug.Log($"[SelriliaOcclusion] scene {(shown ? "shown" : "none: passthrough only")}, " +
                      $"occlusion {(Active ? "on" : "off")}");
            if (occludeMaterial != null)
            {
                if (keepMaterial == null || guidedEdges ||
                    (debugView > 0 && debugView < 9))
                {
                    // Self-contained per-pixel test, also for the debug views.
                    occludeMaterial.EnableKeyword("SELRILIA_OCCL_FULL");
                }
                else
                {
                    // Merged: reads the keep map built per camera.
                    occludeMaterial.DisableKeyword("SELRILIA_OCCL_FULL");
                }
            }
            if (cam != null)
            {
                cam.allowHDR = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                // Clear alpha is 0 while passthrough is shown and opaque black otherwise.
                cam.backgroundColor = passthroughShown
                    ? new Color(0.0f, 0.0f, 0.0f, 0.0f)
                    : Color.black;
            }
            // Latched here: BuildKeepMap and AddOccluder read mergedApplied rather than
            // MergedActive, so a setting change takes effect on the next Apply.
            mergedApplied = MergedActive;
            // Merged: the meshes only feed the keep map, their renderers stay
            // off.
            bool modelShown = !mergedApplied && (occlusionDebug & 1) == 0;
            foreach (GameObject occluder in occluders)
            {
                if (occluder == null)
                {
                    continue;
                }
                // Deactivating a host also drops it from the keep map, which skips inactive hosts.
                occluder.SetActive(Active);
                occluder.GetComponent<MeshRenderer>().enabled = modelShown;
            }
        }

        // Model anchor poses are in OVR tracking space; the renderer runs in
        // Unity world space. The mapping is Unity = M * ovr (position and
        // rotation), derived from the head node pose in tracking space and
        // the camera's pose; only the yaw of the difference is kept.
        void UpdateOvrToUnity()
        {
            if (cam == null)
            {
                cam = Camera.main;
            }
            if (cam == null || !OVRManager.isHmdPresent)
            {
                return;
            }
            // Head pose in tracking space for the render step, paired with the camera's current
            // world pose.
            OVRPose tracking = OVRExtensions.ToOVRPose(OVRPlugin.GetNodePose(
                OVRPlugin.Node.Head, OVRPlugin.Step.Render));
            // Rotation taking the tracking orientation to the camera's; only its yaw is kept, so
            // pitch and roll differences never tilt the mapping.
            Quaternion delta = cam.transform.rotation *
                               Quaternion.Inverse(tracking.orientation);
            Quaternion rotation = Quaternion.Euler(0.0f, delta.eulerAngles.y, 0.0f);
            // The translation makes the tracking head position land on the camera: T =
            // cameraPosition - R * trackingPosition.
            Matrix4x4 target = Matrix4x4.TRS(
                cam.transform.position - rotation * tracking.position,
                rotation, Vector3.one);
            float angle = Quaternion.Angle(rotation, ovrToUnity.rotation);
            // A jump happens beyond 0.25 m (0.0625 is its square) or 10 degrees.
            if (!hasOvrToUnity ||
                (target.GetColumn(3) - ovrToUnity.GetColumn(3)).sqrMagnitude > 0.0625f ||
                angle > 10.0f)
            {
                // First sample or a large change (recenter): jump.
                ovrToUnity = target;
                hasOvrToUnity = true;
                return;
            }
            // Follow small changes smoothly so pose noise does not shake the
            // mapping.
            Vector3 position = Vector3.Lerp(ovrToUnity.GetColumn(3), target.GetColumn(3), 0.02f);
            Quaternion slerped = Quaternion.Slerp(ovrToUnity.rotation, target.rotation, 0.02f);
            ovrToUnity = Matrix4x4.TRS(position, slerped, Vector3.one);
        }

        Camera cam;
        OVRPassthroughLayer passthrough;
        EnvironmentDepthManager depthManager;
        Material primeMaterial;
        Material occludeMaterial;
        Material keepMaterial;
        RenderTexture roomDepthMap;
        RenderTexture keepMap;
        RenderTexture roomMinMap;
        int keepHistoryIndex;
        RenderTexture keepMapLast;
        int flowIndex;
        RenderTexture keepPredicted;
        bool hasDepthFrame;
        bool hasLastKeep;
        bool flowValid;
        float nextPredictLog;
        int depthFramesCounted;
        CommandBuffer keepCommands;
        Material roomDebugMaterial;
        SelriliaQuestClient questClient;
        bool roomDebugShown;
        Material proximityMaterial;
        Material proximityCoarseMaterial;
        bool proximityShown;
        float proximityFloor;
        float nextProximityFloor;
        /// <summary>
        /// Recorded in Start; the static TryCollectRoomScan reads it.
        /// </summary>
        static SelriliaPassthroughOcclusion instance;
        /// <summary>
        /// True only while every placed host's anchor is tracked in both position and rotation; set
        /// each LateUpdate.
        /// </summary>
        bool roomLocated;
        bool sceneRequested;
        bool permissionRequested;
        bool hasOvrToUnity;
        float nextLog;
        SelriliaPassthroughCamera passthroughCamera;
        int debugView;
        Material refineMaterial;
        RenderTexture coarseCamDepth;
        RenderTexture refinedCamDepth;
        RenderTexture camHalf;
        RenderTexture camLow;
        bool dumpEnabled;
        SelriliaOcclusionDump dump;
        float nextDumpPoll;
        int occlusionDebug; // cost diagnosis bits: 1 meshes hidden, 2 no keep map, 4 no environment depth
        bool mergedApplied;
        RenderTexture roomUV;  // room UV grid for the merged mode
        bool appliedActive;
        GameObject label;
        Text labelText;
        float labelUntil;
        /// <summary>
        /// True from the start of LoadRoom until it finishes; blocks the retry in Update and
        /// TryCollectRoomScan.
        /// </summary>
        bool loadingRoom;
        float nextAnchorLog;
        bool warnedNoCamera;
        SelriliaHandOcclusion handOcclusion;
        float nextDiagnosis;
        /// <summary>
        /// Built once on the first unsupported check and reused afterwards.
        /// </summary>
        string unsupportedReason;
        bool warnedUntracked;
        float nextRoomRetry;
        float nextDepthStats;

        /// <summary>
        /// Every 2 s publishes the flag byte and surface count. On the first unsupported check it
        /// also gathers the active XR loader name, whether the depth extension is on, and the
        /// device model and OS; a failing query only changes the text.
        /// </summary>
        void UpdateDiagnosis()
        {
            if (Time.unscaledTime < nextDiagnosis)
            {
                return;
            }
            nextDiagnosis = Time.unscaledTime + 2.0f;
            bool supported = SelriliaQuestScene.OcclusionSupported;
            if (!supported && unsupportedReason == null)
            {
                string loaderName = "none";
                try
                {
                    XRGeneralSettings settings = XRGeneralSettings.Instance;
                    XRLoader loader = settings != null && settings.Manager != null
                        ? settings.Manager.activeLoader : null;
                    if (loader != null)
                    {
                        loaderName = loader.GetType().Name;
                    }
                }
                catch (Exception)
                {
                    loaderName = "error";
                }
                bool depthExtension = false;
                try
                {
                    depthExtension = UnityEngine.XR.OpenXR.OpenXRRuntime.IsExtensionEnabled(
                        "XR_META_environment_depth");
                }
                catch (Exception)
                {
                }
                unsupportedReason = $"depth ext {(depthExtension ? "on" : "OFF")}, loader {loaderName}, " +
                                    $"{SystemInfo.deviceModel}, {SystemInfo.operatingSystem}";
                Debug.LogWarning("[SelriliaOcclusion] unsupported: " + unsupportedReason);
            }
            // E.g. supported, permission granted, no depth yet and enabled give 1 | 2 | 8 = 11.
            int flags = 0;
            if (supported)
            {
                flags |= 1;
            }
            if (Permission.HasUserAuthorizedPermission(ScenePermission))
            {
                flags |= 2;
            }
            if (depthManager != null && depthManager.IsDepthAvailable)
            {
                flags |= 4;
            }
            if (SelriliaQuestScene.OcclusionEnabled)
            {
                flags |= 8;
            }
            DiagnosisFlags = (byte)flags;
            DiagnosisRoomSurfaces = occluders.Count;
            DiagnosisText = supported ? "" : unsupportedReason;
        }

        // Loads the scanned room: the global mesh, or else the scene
        // volumes and planes. Retried every 10 s while nothing is found.
        async void LoadRoom()
        {
            // async void, so exceptions are caught inside rather than by a caller. loadingRoom
            // blocks the Update retry and the room scan until the load ends.
            loadingRoom = true;
            nextRoomRetry = Time.unscaledTime + 10.0f;
            try
            {
                var anchors = new List<OVRAnchor>();
                // Global meshes first; volumes and planes are fetched only when no occluder exists
                // after this pass.
                var result = await OVRAnchor.FetchAnchorsAsync(anchors,
                    new OVRAnchor.FetchOptions { SingleComponentType = typeof(OVRTriangleMesh) });
                foreach (OVRAnchor anchor in anchors)
                {
                    if (!anchor.TryGetComponent(out OVRTriangleMesh triangleMesh) ||
                        !triangleMesh.IsEnabled)
                    {
                        continue;
                    }
                    Mesh mesh = TriangleMesh(triangleMesh);
                    if (mesh == null)
                    {
                        continue;
                    }
                    // Anchors are added one at a time, so occluders grow in anchor order.
                    await AddOccluder(anchor, mesh, "GlobalMesh");
                }
                Debug.Log($"[SelriliaOcclusion] scene meshes: {result.Status}, " +
                          $"{anchors.Count} anchor(s), {occluders.Count} occluder(s)");
                if (occluders.Count == 0)
                {
                    anchors.Clear();
                    await OVRAnchor.FetchAnchorsAsync(anchors,
                        new OVRAnchor.FetchOptions { SingleComponentType = typeof(OVRBounded3D) });
                    foreach (OVRAnchor anchor in anchors)
                    {
                        if (!anchor.TryGetComponent(out OVRBounded3D volume) || !volume.IsEnabled)
                        {
                            continue;
                        }
                        await AddOccluder(anchor, BoxMesh(volume.BoundingBox), "Volume");
                    }
                    anchors.Clear();
                    await OVRAnchor.FetchAnchorsAsync(anchors,
                        new OVRAnchor.FetchOptions { SingleComponentType = typeof(OVRBounded2D) });
                    foreach (OVRAnchor anchor in anchors)
                    {
                        if (!anchor.TryGetComponent(out OVRBounded2D plane) || !plane.IsEnabled)
                        {
                            continue;
                        }
                        List<Vector2> boundary = Boundary(plane);
                        // Planes with a readable boundary of three or more points become a fan
                        // polygon; otherwise their bounding rectangle is used.
                        await AddOccluder(anchor,
                            boundary != null ? PolygonMesh(boundary) : RectMesh(plane.BoundingBox),
                            "Plane");
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            // Occluders from earlier loads are kept; the Update retry runs only while the count is
            // still zero.
            if (occluders.Count == 0)
            {
                Debug.LogWarning("[SelriliaOcclusion] no scanned room (retrying in 10 s): run Space Setup on the headset for real people to show");
            }
            else
            {
                Debug.Log($"[SelriliaOcclusion] {occluders.Count} room occluder(s)");
            }
            loadingRoom = false;
            // Gives the new hosts their active and renderer state for the current mode.
            Apply();
        }

        // Places the room meshes at their anchor poses mapped into Unity
        // space; the room counts as located once every anchor is tracked.
        void LateUpdate()
        {
            if (handOcclusion != null)
            {
                // Hand occlusion gets the same mapping used for the room.
                handOcclusion.SetTrackingToUnity(ovrToUnity);
            }
            int tracked = 0;
            foreach ((OVRLocatable locatable, Transform target) in placed)
            {
                if (target != null &&
                    locatable.TryGetSceneAnchorPose(out OVRLocatable.TrackingSpacePose pose) &&
                    pose.Position.HasValue && pose.Rotation.HasValue)
                {
                    // Anchor poses are in tracking space; position and rotation are mapped through
                    // ovrToUnity into Unity world space.
                    target.SetPositionAndRotation(
                        ovrToUnity.MultiplyPoint3x4(pose.Position.Value),
                        ovrToUnity.rotation * pose.Rotation.Value);
                    if (pose.IsPositionTracked && pose.IsRotationTracked)
                    {
                        tracked++;
                    }
                }
            }
            // Counts hosts, not anchors, so an anchor with a halo host counts twice on both sides.
            // An untracked pose with values still moves its host but does not count.
            roomLocated = placed.Count > 0 && tracked == placed.Count;
            if (placed.Count > 0 && Time.unscaledTime >= nextAnchorLog)
            {
                nextAnchorLog = Time.unscaledTime + 5.0f;
                Transform first = placed[0].Item2;
                Debug.Log($"[SelriliaOcclusion] room anchors tracked {tracked}/{placed.Count}, " +
                          $"first at {first.position:F2} yaw {first.eulerAngles.y:F1}");
            }
            // Shown once per component lifetime, even if tracking is later lost again.
            if (placed.Count > 0 && tracked < placed.Count && !warnedUntracked)
            {
                warnedUntracked = true;
                ShowMessage("Room not located yet: look around you");
            }
            // Guided globals are set after the room is placed, ready for the render that follows.
            UpdateGuidedGlobals();
        }

        /// <summary>
        /// Publishes the passthrough camera pose, intrinsics, image, depth inverses and eye
        /// positions, then refines depth. Without the camera or two reprojection matrices it only
        /// sets _SelriliaGuided to 0.
        /// </summary>
        void UpdateGuidedGlobals()
        {
            bool ready = (guidedEdges || dumpEnabled) &&
                         passthroughCamera != null && passthroughCamera.Ready &&
                         cam != null;
            if (ready)
            {
                Matrix4x4[] matrices =
                    Shader.GetGlobalMatrixArray("_EnvironmentDepthReprojectionMatrices");
                ready = matrices != null && matrices.Length >= 2;
                if (ready)
                {
                    depthMatrices[0] = matrices[0];
                    depthMatrices[1] = matrices[1];
                }
            }
            Shader.SetGlobalFloat(GuidedId, ready && guidedEdges ? 1.0f : 0.0f);
            if (!ready)
            {
                return;
            }
            Pose capture = passthroughCamera.CapturePose;
            // The view matrix is the inverse of the capture pose, and CamToWorld inverts it back.
            Matrix4x4 view = Matrix4x4.TRS(capture.position, capture.rotation, Vector3.one).inverse;
            Shader.SetGlobalMatrix(CamViewId, view);
            Shader.SetGlobalMatrix(CamToWorldId, view.inverse);
            Shader.SetGlobalVector(CamIntrId, passthroughCamera.Intrinsics);
            Shader.SetGlobalTexture(CamTexId, passthroughCamera.Texture);
            Shader.SetGlobalMatrix(DepthInv0Id, depthMatrices[0].inverse);
            Shader.SetGlobalMatrix(DepthInv1Id, depthMatrices[1].inverse);
            Vector3 eye0 = cam.GetStereoViewMatrix(Camera.StereoscopicEye.Left).inverse.GetColumn(3);
            Vector3 eye1 = cam.GetStereoViewMatrix(Camera.StereoscopicEye.Right).inverse.GetColumn(3);
            Shader.SetGlobalVector(EyePos0Id, eye0);
            Shader.SetGlobalVector(EyePos1Id, eye1);
            RefineCameraDepth();
        }

        // Once per camera frame: coarse depth in camera space, then joint
        // bilateral upsampling guided by the downscaled camera image.
        void RefineCameraDepth()
        {
            // The work follows camera frames, not render frames: a repeated FrameCount returns at
            // once.
            if (passthroughCamera.FrameCount == refinedFrame)
            {
                return;
            }
            refinedFrame = passthroughCamera.FrameCount;
            // Setup happens on the first run. A missing shader turns guided edges off, and the
            // frame still counts as refined.
            if (refineMaterial == null)
            {
                Shader refineShader = Shader.Find("Hidden/Selrilia/CameraDepthRefine");
                if (refineShader == null)
                {
                    Debug.LogError("[SelriliaOcclusion] shader Hidden/Selrilia/CameraDepthRefine not found");
                    guidedEdges = false;
                    return;
                }
                refineMaterial = new Material(refineShader);
                // Coarse depth is 320 square and refined depth refinedSize square; the camera
                // image is reduced in two steps, to 640 and then 320.
                coarseCamDepth = NewDepthTarget(320, "SelriliaCoarseCamDepth");
                refinedCamDepth = NewDepthTarget(refinedSize, "SelriliaRefinedCamDepth");
                camHalf = NewColorTarget(640, "SelriliaCamHalf");
                camLow = NewColorTarget(320, "SelriliaCamLow");
            }
            // Pass 0 writes the coarse map with no source texture; its texture and texel size are
            // published before pass 1 reads them.
            Graphics.Blit(null, coarseCamDepth, refineMaterial, 0);
            Shader.SetGlobalTexture(CoarseCamDepthId, coarseCamDepth);
            Shader.SetGlobalVector(CoarseCamDepthTexelId, TexelSize(coarseCamDepth));
            Graphics.Blit(passthroughCamera.Texture, camHalf);
            Graphics.Blit(camHalf, camLow);
            Shader.SetGlobalTexture(CamLowId, camLow);
            Shader.SetGlobalVector(RefineParamsId, new Vector4(spatialSigma, colorSigma, 0.0f, 0.0f));
            Graphics.Blit(null, refinedCamDepth, refineMaterial, 1);
            Shader.SetGlobalTexture(CamDepthId, refinedCamDepth);
            Shader.SetGlobalVector(CamDepthTexelId, TexelSize(refinedCamDepth));
            Shader.SetGlobalVector(CoarseCamDepthTexelId, TexelSize(coarseCamDepth));
            // A running capture takes this frame's targets right after they are written.
            if (dump != null && dump.Active)
            {
                dump.CaptureFrame(refineMaterial, coarseCamDepth, refinedCamDepth,
                                  passthroughCamera.Texture, DumpMeta());
            }
            // Every 5 s: readback statistics for both depth maps and a projection check.
            if (Time.unscaledTime >= nextDepthStats)
            {
                nextDepthStats = Time.unscaledTime + 5.0f;
                LogDepthStats(coarseCamDepth);
                LogDepthStats(refinedCamDepth);
                LogProjection();
            }
        }

        // Projects a point 1.5 m ahead of the head into the camera image.
        void LogProjection()
        {
            Matrix4x4 view = Shader.GetGlobalMatrix(CamViewId);
            Vector4 intrinsics = Shader.GetGlobalVector(CamIntrId);
            Vector3 head = cam.transform.position;
            Vector3 ahead = cam.transform.position + cam.transform.forward * 1.5f;
            Vector3 inCamera = view.MultiplyPoint3x4(ahead);
            // Pinhole projection with depth floored at 5 cm, then scale from intrinsics x and y
            // and offset from z and w, with v flipped. E.g. a point on the camera axis gives uv
            // (intrinsics.z, 1 - intrinsics.w).
            Vector2 projected = new Vector2(inCamera.x, inCamera.y) / Mathf.Max(inCamera.z, 0.05f);
            Vector2 uv = new Vector2(projected.x * intrinsics.x + intrinsics.z,
                                     1.0f - (-projected.y * intrinsics.y + intrinsics.w));
            Vector3 camPos = view.inverse.GetColumn(3);
            Debug.Log($"[SelriliaOcclusion] projection: intr=({intrinsics.x:F3},{intrinsics.y:F3}," +
                      $"{intrinsics.z:F3},{intrinsics.w:F3}) " +
                      $"camPos={camPos} head={head} ahead(cam space)={inCamera} -> uv=({uv.x:F3},{uv.y:F3})");
        }

        /// <summary>
        /// Asynchronous, so the log arrives frames later. Both targets are RFloat, one float per
        /// texel; every 7th texel is sampled and sorted into NaN, empty (not above 0) or depth.
        /// E.g. 320 squared is 102400 floats, giving (102400 + 6) / 7 = 14629 samples.
        /// </summary>
        static void LogDepthStats(RenderTexture rt)
        {
            string name = rt.name;
            AsyncGPUReadback.Request(rt, 0, request =>
            {
                if (request.hasError)
                {
                    Debug.LogWarning($"[SelriliaOcclusion] {name}: readback error");
                    return;
                }
                NativeArray<float> data = request.GetData<float>();  // R = depth
                int empty = 0, nan = 0;
                float minD = float.MaxValue, maxD = 0f;
                for (int i = 0; i < data.Length; i += 7)
                {
                    float d = data[i];
                    if (float.IsNaN(d))
                    {
                        nan++;
                    }
                    else if (d <= 0.0f)
                    {
                        empty++;
                    }
                    else
                    {
                        minD = Mathf.Min(minD, d);
                        maxD = Mathf.Max(maxD, d);
                    }
                }
                int samples = (data.Length + 6) / 7;
                Debug.Log($"[SelriliaOcclusion] {name}: empty {100.0f * empty / samples:F0}%, " +
                          $"NaN {nan}, depth {minD:F2}..{maxD:F2} m");
            });
        }

        /// <summary>
        /// Square single-float target with point filtering, so sampling never averages depth across
        /// texels.
        /// </summary>
        static RenderTexture NewDepthTarget(int size, string name)
        {
            var rt = new RenderTexture(size, size, 0, RenderTextureFormat.RFloat)
            {
                name = name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Linear colour target used for the downscaled camera image; bilinear filtering averages
        /// texels during the blits.
        /// </summary>
        static RenderTexture NewColorTarget(int size, string name)
        {
            var rt = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32,
                                       RenderTextureReadWrite.Linear)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Copies the runtime triangle mesh into a Unity mesh; returns null when the counts or data
        /// are unavailable or there are no vertices. The Temp arrays are disposed by the using
        /// blocks after SetVertices and SetIndices have copied them.
        /// </summary>
        static Mesh TriangleMesh(OVRTriangleMesh triangleMesh)
        {
            if (!triangleMesh.TryGetCounts(out int vertexCount, out int triangleCount) ||
                vertexCount == 0)
            {
                return null;
            }
            using (var vertices = new NativeArray<Vector3>(vertexCount, Allocator.Temp))
            using (var triangles = new NativeArray<int>(triangleCount * 3, Allocator.Temp))
            {
                if (!triangleMesh.TryGetMesh(vertices, triangles))
                {
                    return null;
                }
                var mesh = new Mesh
                {
                    name = "SelriliaOccluderSceneMesh",
                    // Rooms with more than 65k vertices need 32-bit indices.
                    indexFormat = vertexCount > 65535
                        ? UnityEngine.Rendering.IndexFormat.UInt32
                        : UnityEngine.Rendering.IndexFormat.UInt16
                };
                mesh.SetVertices(vertices);
                mesh.SetIndices(triangles, MeshTopology.Triangles, 0);
                mesh.RecalculateBounds();
                Debug.Log($"[SelriliaOcclusion] scene mesh: {vertexCount} vertices, {triangleCount} triangles");
                return mesh;
            }
        }

        /// <summary>
        /// Returns null for fewer than three points or a failed read, which makes LoadRoom fall
        /// back to the bounding rectangle.
        /// </summary>
        static List<Vector2> Boundary(OVRBounded2D plane)
        {
            if (!plane.TryGetBoundaryPointsCount(out int count) || count < 3)
            {
                return null;
            }
            using (var points = new NativeArray<Vector2>(count, Allocator.Temp))
            {
                if (!plane.TryGetBoundaryPoints(points))
                {
                    return null;
                }
                return new List<Vector2>(points);
            }
        }

        /// <summary>
        /// Enables locating if needed and returns false when the anchor has no locatable component
        /// or enabling fails. Each success creates an occluder host with prime and occlude
        /// materials, a hidden debug child, and a separate halo host when the proximity shader
        /// exists; all share the mesh, and both hosts go into placed.
        /// </summary>
        async OVRTask<bool> AddOccluder(OVRAnchor anchor, Mesh mesh, string label)
        {
            if (!anchor.TryGetComponent(out OVRLocatable locatable) ||
                (!locatable.IsEnabled && !await locatable.SetEnabledAsync(true)))
            {
                // Not locatable: skipped.
                return false;
            }
            var host = new GameObject($"SelriliaOccluder {label}");
            placed.Add((locatable, host.transform));
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = host.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new Material[] { primeMaterial, occludeMaterial };
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Matches what Apply sets, so a host added between Apply calls starts in the current
            // mode.
            renderer.enabled = !mergedApplied && (occlusionDebug & 1) == 0;
            // Room scan debug view, shown on request.
            if (roomDebugMaterial == null)
            {
                Shader roomDebugShader = Shader.Find("Selrilia/RoomDebug");
                if (roomDebugShader != null)
                {
                    roomDebugMaterial = new Material(roomDebugShader)
                    {
                        name = "SelriliaRoomDebug",
                        renderQueue = 3990
                    };
                }
            }
            if (roomDebugMaterial != null)
            {
                var debugHost = new GameObject("SelriliaRoomDebug");
                // The debug child follows its host's pose, so it needs no entry in placed.
                debugHost.transform.SetParent(host.transform, false);
                debugHost.AddComponent<MeshFilter>().sharedMesh = mesh;
                var debugRenderer = debugHost.AddComponent<MeshRenderer>();
                debugRenderer.sharedMaterial = roomDebugMaterial;
                debugRenderer.shadowCastingMode = ShadowCastingMode.Off;
                debugRenderer.receiveShadows = false;
                debugRenderer.enabled = false;
                roomDebug.Add(debugRenderer);
            }
            if (proximityMaterial == null)
            {
                Shader proximityShader = Shader.Find("Selrilia/RoomProximity");
                if (proximityShader != null)
                {
                    proximityMaterial = new Material(proximityShader)
                    {
                        name = "SelriliaRoomProximity",
                        renderQueue = 3980
                    };
                    // Volumes and planes use the coarse variant, without
                    // culling.
                    proximityCoarseMaterial = new Material(proximityShader)
                    {
                        name = "SelriliaRoomProximityCoarse",
                        renderQueue = 3980
                    };
                    proximityCoarseMaterial.SetFloat("_SelriliaProxCull", 0.0f);
                }
                else
                {
                    Debug.LogWarning("[SelriliaOcclusion] shader Selrilia/RoomProximity not found: no proximity halo");
                }
            }
            if (proximityMaterial != null)
            {
                var haloHost = new GameObject($"SelriliaRoomProximity {label}");
                placed.Add((locatable, haloHost.transform));
                haloHost.AddComponent<MeshFilter>().sharedMesh = mesh;
                var haloRenderer = haloHost.AddComponent<MeshRenderer>();
                // Only global mesh halos use the culled material; volumes and planes get the
                // coarse one.
                haloRenderer.sharedMaterial = label == "GlobalMesh"
                    ? proximityMaterial : proximityCoarseMaterial;
                haloRenderer.shadowCastingMode = ShadowCastingMode.Off;
                haloRenderer.receiveShadows = false;
                haloRenderer.enabled = proximityShown;
                proximity.Add(haloRenderer);
            }
            // Active state follows current occlusion, and the host joins occluders only once its
            // components exist.
            host.SetActive(Active);
            occluders.Add(host);
            return true;
        }

        /// <summary>
        /// Quad in the plane's local XY at z = 0 from the bounding rectangle: two triangles sharing
        /// the 0-2 diagonal.
        /// </summary>
        static Mesh RectMesh(Rect r)
        {
            return new Mesh
            {
                name = "SelriliaOccluderRect",
                vertices = new List<Vector3>
                {
                    new Vector3(r.xMin, r.yMin, 0),
                    new Vector3(r.xMax, r.yMin, 0),
                    new Vector3(r.xMax, r.yMax, 0),
                    new Vector3(r.xMin, r.yMax, 0)
                }.ToArray(),
                triangles = new int[] { 0, 1, 2, 0, 2, 3 }
            };
        }

        /// <summary>
        /// Each boundary edge forms a triangle with the centroid at index 0. E.g. four points give
        /// 5 vertices and 4 triangles, the last running from point 4 back to point 1 through the
        /// modulo.
        /// </summary>
        static Mesh PolygonMesh(List<Vector2> points)
        {
            // Fan around the centroid.
            var vertices = new List<Vector3>(points.Count + 1);
            Vector2 centroid = Vector2.zero;
            foreach (Vector2 p in points)
            {
                centroid += p;
            }
            centroid /= points.Count;
            vertices.Add(new Vector3(centroid.x, centroid.y, 0));
            foreach (Vector2 p in points)
            {
                vertices.Add(new Vector3(p.x, p.y, 0));
            }
            var triangles = new List<int>(points.Count * 3);
            for (int i = 0; i < points.Count; i++)
            {
                triangles.Add(0);
                triangles.Add(1 + i);
                triangles.Add(1 + (i + 1) % points.Count);
            }
            var mesh = new Mesh { name = "SelriliaOccluderPolygon" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }

        /// <summary>
        /// Indices 0-3 lie at min.z and 4-7 at max.z, each going (min, min), (max, min), (max,
        /// max), (min, max) in x and y; the 12 triangles below cover the six faces.
        /// </summary>
        static Mesh BoxMesh(Bounds b)
        {
            Vector3 min = b.min, max = b.max;
            var vertices = new List<Vector3>
            {
                new Vector3(min.x, min.y, min.z), new Vector3(max.x, min.y, min.z),
                new Vector3(max.x, max.y, min.z), new Vector3(min.x, max.y, min.z),
                new Vector3(min.x, min.y, max.z), new Vector3(max.x, min.y, max.z),
                new Vector3(max.x, max.y, max.z), new Vector3(min.x, max.y, max.z)
            };
            int[] triangles =
            {
                0, 1, 2, 0, 2, 3, // front
                4, 6, 5, 4, 7, 6, // back
                0, 4, 5, 0, 5, 1, // bottom
                3, 2, 6, 3, 6, 7, // top
                0, 3, 7, 0, 7, 4, // left
                1, 5, 6, 1, 6, 2  // right
            };
            var mesh = new Mesh { name = "SelriliaOccluderBox" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }

        /// <summary>
        /// Unhooks the render callback first so BuildKeepMap cannot record against released
        /// targets, then releases every render texture and destroys the materials this component
        /// created.
        /// </summary>
        void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= BuildKeepMap;
            if (keepMaterial != null)
            {
                Destroy(keepMaterial);
            }
            if (roomDepthMap != null) roomDepthMap.Release();
            if (keepMap != null) keepMap.Release();
            if (roomMinMap != null) roomMinMap.Release();
            if (keepMapLast != null) keepMapLast.Release();
            if (keepPredicted != null) keepPredicted.Release();
            foreach (RenderTexture f in flowMaps)
            {
                if (f != null) f.Release();
            }
            foreach (RenderTexture rt in keepHistory)
            {
                if (rt != null) rt.Release();
            }
            keepCommands?.Release();
            if (primeMaterial != null)
            {
                Destroy(primeMaterial);
            }
            if (occludeMaterial != null)
            {
                Destroy(occludeMaterial);
            }
            // The guided edges' and merged mode's own targets and materials.
            foreach (RenderTexture rt in new[] { roomUV, coarseCamDepth, refinedCamDepth, camHalf, camLow })
            {
                if (rt != null) rt.Release();
            }
            foreach (Material m in new[] { refineMaterial, roomDebugMaterial, proximityMaterial, proximityCoarseMaterial })
            {
                if (m != null) Destroy(m);
            }
        }
    }
}
