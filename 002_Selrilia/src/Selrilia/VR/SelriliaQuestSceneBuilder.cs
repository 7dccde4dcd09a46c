using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Selrilia.VR
{
    [DisallowMultipleComponent]
    public class SelriliaQuestSceneBuilder : MonoBehaviour
    {
        [Header("Client Configuration")]
        public string defaultServerIp = "192.168.1.97";
        public int defaultServerPort = 7777;
        public SelriliaQuestVideoReceiver.DisplayMode displayMode = SelriliaQuestVideoReceiver.DisplayMode.CurvedScreen;

        void Awake()
        {
            // Each instance builds a new XR Origin and client. DisallowMultipleComponent limits
            // only one builder per GameObject.
            BuildQuestClientScene();
        }

        public void BuildQuestClientScene()
        {
            // 1. Create XR Origin
            GameObject xrOrigin = new GameObject("XR Origin");
            xrOrigin.transform.position = Vector3.zero;
            xrOrigin.transform.rotation = Quaternion.identity;

            GameObject cameraOffset = new GameObject("Camera Offset");
            cameraOffset.transform.SetParent(xrOrigin.transform, false);

            // 2. Main Camera
            GameObject cameraGo = GameObject.FindWithTag("MainCamera");
            if (cameraGo == null)
            {
                cameraGo = new GameObject("Main Camera");
                cameraGo.tag = "MainCamera";
            }
            // worldPositionStays false: the camera's previous local pose is kept as its offset
            // under Camera Offset.
            cameraGo.transform.SetParent(cameraOffset.transform, false);

            Camera cam = cameraGo.GetComponent<Camera>();
            if (cam == null)
            {
                cam = cameraGo.AddComponent<Camera>();
            }
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.black;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 100f;

            if (cameraGo.GetComponent<UniversalAdditionalCameraData>() == null)
            {
                cameraGo.AddComponent<UniversalAdditionalCameraData>();
            }

            // 3. Controllers
            GameObject leftController = new GameObject("Left Controller");
            leftController.transform.SetParent(cameraOffset.transform, false);

            GameObject rightController = new GameObject("Right Controller");
            rightController.transform.SetParent(cameraOffset.transform, false);

            // 4. Add Client Controller to Origin
            SelriliaQuestClient client = xrOrigin.AddComponent<SelriliaQuestClient>();
            client.serverIp = defaultServerIp;
            client.serverPort = defaultServerPort;
            client.headTransform = cameraGo.transform;
            client.leftHandTransform = leftController.transform;
            client.rightHandTransform = rightController.transform;

            // 5. Add Video Receiver Screen attached under the head transform so it never drifts
            GameObject videoScreenGo = new GameObject("VR Video Screen");
            // Parented to the head so the screen moves with it. The 1.0 m local z matches
            // screenDistance below.
            videoScreenGo.transform.SetParent(cameraGo.transform, false);
            videoScreenGo.transform.localPosition = new Vector3(0f, 0f, 1.0f);

            SelriliaQuestVideoReceiver videoReceiver = videoScreenGo.AddComponent<SelriliaQuestVideoReceiver>();
            videoReceiver.hmdCamera = cameraGo.transform;
            // Copied once at build time; later changes to client.serverIp do not reach the
            // receiver.
            videoReceiver.serverIp = client.serverIp;
            videoReceiver.useNativeSelriliaClient = true;
            videoReceiver.controllerPort = 8080;
            videoReceiver.displayMode = SelriliaQuestVideoReceiver.DisplayMode.FullImmersionVR;
            videoReceiver.screenDistance = 1.0f;
            videoReceiver.screenWidth = 3.5f;
            videoReceiver.screenHeight = 3.5f;

            // Unlit screen material and side-by-side stereo material
            Shader unlitShader = Shader.Find("Universal Render Pipeline/Unlit");
            // If neither shader is found, unlitScreenMaterial is left unset.
            if (unlitShader == null) unlitShader = Shader.Find("Unlit/Texture");
            if (unlitShader != null) videoReceiver.unlitScreenMaterial = new Material(unlitShader);

            Shader sbsShader = Shader.Find("Selrilia/StereoSideBySide");
            if (sbsShader != null)
            {
                videoReceiver.stereoSBSMaterial = new Material(sbsShader);
            }

            // Pre-build mesh and bind initial render stream material immediately
            videoReceiver.SetupMesh();
            videoReceiver.EnsureScreenMaterial();

            // 6. Create VR UI Canvas
            GameObject uiCanvasGo = new GameObject("VR UI Canvas");
            uiCanvasGo.transform.SetParent(xrOrigin.transform, false);
            // Parented to the origin, not the head, so the canvas stays put in play space: 2.2 m
            // ahead, 0.4 m up, tilted 15°.
            uiCanvasGo.transform.localPosition = new Vector3(0f, 0.4f, 2.2f);
            uiCanvasGo.transform.localRotation = Quaternion.Euler(15f, 0f, 0f);

            SelriliaQuestUI ui = uiCanvasGo.AddComponent<SelriliaQuestUI>();
            ui.client = client;
            ui.videoReceiver = videoReceiver;
            ui.hmdCamera = cameraGo.transform;

            Debug.Log("[SelriliaQuestSceneBuilder] Quest 3 OpenXR Client scene initialized successfully.");
        }
    }
}
