/*
 * Builds the whole client rig in code when the component wakes: an XR Origin with a camera offset,
 * the main camera (reused if one is tagged) and two controller transforms beneath it, the headset
 * client on the origin, a video screen parented to the camera, and a world-space HUD canvas. The
 * steps run in a fixed order because later parts copy values from earlier ones: the video receiver
 * takes its server address from the client only after the saved-or-default address has been
 * settled, and the UI gets references to both. The only state shared beyond these objects is the
 * saved server address in PlayerPrefs.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Selrilia.VR
{
    /// <summary>
    /// This keeps one builder per GameObject, but each builder's Awake creates a complete rig, so
    /// builders on separate objects would still produce more than one XR Origin.
    /// </summary>
    [DisallowMultipleComponent]
    public class SelriliaQuestSceneBuilder : MonoBehaviour
    {
        [Header("Client Configuration")]
        public string defaultServerIp = "192.168.1.97";
        /// <summary>
        /// The port, unlike the address, is always written over the client's value.
        /// </summary>
        public int defaultServerPort = 7777;
        public SelriliaQuestVideoReceiver.DisplayMode displayMode = SelriliaQuestVideoReceiver.DisplayMode.FullImmersionVR;

        void Awake()
        {
            // Each call creates new objects, so calling BuildQuestClientScene a second time would
            // add a second origin, client and HUD.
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

            // The URP camera data is added only when missing, so a reused camera keeps its
            // existing settings.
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
            // The client's Awake has read a saved or provisioned address, which wins over this default.
            if (!PlayerPrefs.HasKey("Selrilia_Server_IP")) client.serverIp = defaultServerIp;
            client.serverPort = defaultServerPort;
            client.headTransform = cameraGo.transform;
            client.leftHandTransform = leftController.transform;
            client.rightHandTransform = rightController.transform;

            // 5. Add Video Receiver Screen attached under the head transform so it never drifts
            GameObject videoScreenGo = new GameObject("VR Video Screen");
            videoScreenGo.transform.SetParent(cameraGo.transform, false);
            // The one-metre local offset matches screenDistance below, and because the screen is a
            // child of the camera it turns with the head.
            videoScreenGo.transform.localPosition = new Vector3(0f, 0f, 1.0f);

            SelriliaQuestVideoReceiver videoReceiver = videoScreenGo.AddComponent<SelriliaQuestVideoReceiver>();
            videoReceiver.hmdCamera = cameraGo.transform;
            // A string is copied by reference at this point, so a later reassignment of
            // client.serverIp does not reach the receiver.
            videoReceiver.serverIp = client.serverIp;
            videoReceiver.useNativeSelriliaClient = true;
            videoReceiver.controllerPort = 8080;
            videoReceiver.displayMode = displayMode;
            videoReceiver.screenDistance = 1.0f;
            videoReceiver.screenWidth = 3.5f;
            videoReceiver.screenHeight = 3.5f;

            // Unlit screen material and side-by-side stereo material
            Shader unlitShader = Shader.Find("Universal Render Pipeline/Unlit");
            // If neither shader is found, unlitScreenMaterial is simply left unset.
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
            // The canvas is parented to the origin rather than the camera, so it stays fixed in
            // the room instead of following the head.
            uiCanvasGo.transform.localPosition = new Vector3(0f, 0.4f, 2.2f);
            uiCanvasGo.transform.localRotation = Quaternion.Euler(15f, 0f, 0f);

            SelriliaQuestUI ui = uiCanvasGo.AddComponent<SelriliaQuestUI>();
            ui.client = client;
            ui.videoReceiver = videoReceiver;
            client.videoReceiver = videoReceiver;
            ui.hmdCamera = cameraGo.transform;
            BuildHud(uiCanvasGo, ui);

            Debug.Log("[SelriliaQuestSceneBuilder] Quest 3 OpenXR Client scene initialized successfully.");
        }

        // The HUD the UI drives: a world-space canvas (1 mm a unit) with the title and hint lines it
        // finds by name, the status, video and rate lines, the server address field and its buttons.
        static void BuildHud(GameObject canvasGo, SelriliaQuestUI ui)
        {
            canvasGo.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            canvasGo.transform.localScale = Vector3.one * 0.001f;
            // Each element is 60 units tall, which is 6 cm at this canvas scale, and uses the
            // default centre anchors, so x and y are offsets from the canvas middle.
            GameObject Place(string name, float x, float y, float width)
            {
                var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
                rect.SetParent(canvasGo.transform, false);
                rect.anchoredPosition = new Vector2(x, y);
                rect.sizeDelta = new Vector2(width, 60f);
                return rect.gameObject;
            }
            Text Line(string name, float x, float y, float width = 1200f, string text = "")
            {
                Text label = Place(name, x, y, width).AddComponent<Text>();
                label.fontSize = 36;
                label.alignment = TextAnchor.MiddleCenter;
                label.text = text;
                return label;
            }
            // Title and hint are not assigned to fields, so their GameObject names are the only
            // link the UI has to them.
            Line("TitleText", 0f, 300f);
            Line("HintText", 0f, 230f);
            ui.statusText = Line("StatusText", 0f, 120f);
            ui.latencyText = Line("LatencyText", 0f, 50f);
            ui.fpsText = Line("FpsText", 0f, -20f);
            // The field and the two buttons are each 280 units wide and sit at centres 300 apart,
            // which leaves 20-unit (2 cm) gaps between them.
            ui.ipInputField = Place("ServerIpField", -300f, -130f, 280f).AddComponent<InputField>();
            // The Button sits on the label itself, so the text is what gets clicked.
            Line("LocalhostButton", 0f, -130f, 280f, "Localhost").gameObject.AddComponent<Button>().onClick.AddListener(ui.SetLocalhost);
            Line("RecenterButton", 300f, -130f, 280f, "Recenter").gameObject.AddComponent<Button>().onClick.AddListener(ui.RecenterScreen);
        }
    }
}
