using UnityEngine;
using UnityEngine.UI;

namespace Selrilia.VR
{
    public class SelriliaQuestUI : MonoBehaviour
    {
        [Header("References")]
        public SelriliaQuestClient client;
        public SelriliaQuestVideoReceiver videoReceiver;
        public Transform hmdCamera;

        [Header("UI Controls")]
        public Text statusText;
        public Text latencyText;
        public Text fpsText;
        public InputField ipInputField;

        private Text titleText,
            hintText;

        /// <summary>
        /// Starting at the interval means the first Update with the HUD visible refreshes at once.
        /// </summary>
        private float hudRefreshTimer = HudRefreshInterval;
        private bool wasPrimaryPressed;
        private Canvas cachedCanvas;

        private const float HudRefreshInterval = 0.5f;
        private static Material onTopMaterial;

        void Start()
        {
            // Auto-wire any references left empty in the Inspector so the HUD/input
            // wiring still works.
            if (client == null)
                client = FindAnyObjectByType<SelriliaQuestClient>();
            if (videoReceiver == null)
                videoReceiver = FindAnyObjectByType<SelriliaQuestVideoReceiver>();
            // Camera.main is null when no enabled camera is tagged MainCamera. RecenterScreen then
            // does nothing until hmdCamera is assigned.
            if (hmdCamera == null && Camera.main != null)
                hmdCamera = Camera.main.transform;

            // Point the video stream at the same PC the client talks to.
            if (client != null && videoReceiver != null)
            {
                videoReceiver.SetServerIP(client.serverIp, false);
            }

            if (ipInputField != null && client != null)
            {
                ipInputField.text = client.serverIp;
                ipInputField.onEndEdit.AddListener(OnIpSubmitted);
            }

            // Grab the header text objects by name so their content can be refreshed live.
            foreach (Text t in GetComponentsInChildren<Text>(true))
            {
                // The match is on the exact GameObject name. A renamed object leaves the field
                // null, and SetText then skips it silently.
                switch (t.name)
                {
                    case "TitleText":
                        titleText = t;
                        break;
                    case "HintText":
                        hintText = t;
                        break;
                }
            }

            SetText(titleText, "SPLATARA");
            SetText(hintText, "A: info  |  Menu or Y: home  |  X: servers");

            // Re-render this panel's graphics with an always-on-top copy of the stock
            // "UI/Default" shader so it draws in front of the streamed frame.
            DrawOnTop(gameObject);

            // The HUD starts hidden - press the toggle key to bring it up, press again
            // to dismiss.
            cachedCanvas = GetComponent<Canvas>();
            // Only the Canvas is disabled, not the GameObject, so Update keeps running and can
            // still see the toggle key.
            if (cachedCanvas != null)
                cachedCanvas.enabled = false;

            // The server browser is attached to the client if none exists yet.
            if (FindAnyObjectByType<SelriliaQuestServers>() == null && client != null)
            {
                client.gameObject.AddComponent<SelriliaQuestServers>();
            }

            // Likewise for the library picker.
            if (FindAnyObjectByType<SelriliaQuestLibraryMenu>() == null && client != null)
            {
                client.gameObject.AddComponent<SelriliaQuestLibraryMenu>();
            }
        }

        void Update()
        {
            // The H key toggles the HUD overlay.
            bool primary = Input.GetKey(KeyCode.H);
            // This is edge detection, so a held key toggles once per press instead of every frame.
            if (primary && !wasPrimaryPressed)
            {
                ToggleHudVisibility();
            }
            wasPrimaryPressed = primary;

            // Refresh the HUD texts only at a low rate, and only while the HUD is
            // actually visible.
            if (cachedCanvas == null || !cachedCanvas.enabled)
                return;
            // Unscaled time keeps the refresh running when Time.timeScale is 0.
            hudRefreshTimer += Time.unscaledDeltaTime;
            if (hudRefreshTimer < HudRefreshInterval)
                return;
            // The timer resets to zero rather than subtracting the interval, so a long frame
            // delays the next refresh instead of causing one right after.
            hudRefreshTimer = 0f;
            RefreshHudTexts();
        }

        // Assigns text only when it actually changed: UGUI marks the canvas element
        // dirty on every assignment even when the value is identical.
        static void SetText(Text text, string value)
        {
            if (text != null && text.text != value)
                text.text = value;
        }

        private void RefreshHudTexts()
        {
            if (client != null)
            {
                SetText(
                    statusText,
                    client.IsConnected
                        ? $"<color=#00FF88>CONNECTED</color> to {client.serverIp}  ·  player {client.AssignedSlot + 1}  ·  round trip {client.RoundTripLatencyMs:F0} ms"
                        : $"<color=#FFCC00>WAITING FOR THE PC...</color> ({client.serverIp}:{client.serverPort})"
                );
            }

            if (videoReceiver != null)
            {
                string video = videoReceiver.IsReceivingStream
                    ? $"Video {videoReceiver.StreamResolution}: received {videoReceiver.ReceivedFps:F0} /s, decoded {videoReceiver.DecodedFps:F0} /s"
                        + (
                            videoReceiver.LostFramesPerWindow > 0
                                ? $", <color=#FF6666>{videoReceiver.LostFramesPerWindow} lost</color>"
                                : ""
                        )
                    : "Video: waiting...";
                SetText(latencyText, video);

                // Glass-to-glass: when live, show it next to the headset's rendering rate;
                // unavailable (no video yet) is just the rate on its own.
                string motionToPhoton =
                    videoReceiver.PoseToPhotonMs >= 0f
                        ? $"  ·  motion-to-photon latency {videoReceiver.PoseToPhotonMs:F0} ms"
                        : "";
                SetText(
                    fpsText,
                    $"Headset {videoReceiver.AppFps:F0} fps{motionToPhoton}"
                );
            }
        }

        // Redraws every graphic under a panel with the shared on-top material.
        public static void DrawOnTop(GameObject root)
        {
            Material onTop = OnTopMaterial();
            // If the shader is missing, every graphic keeps its current material.
            if (onTop == null)
                return;
            foreach (Graphic g in root.GetComponentsInChildren<Graphic>(true))
            {
                g.material = onTop;
            }
        }

        // One shared "UI/Default" material that always passes the depth test
        // (ZTest Always) and renders in the overlay queue.
        public static Material OnTopMaterial()
        {
            // The material is static and shared by every panel that calls DrawOnTop. After a
            // failed Shader.Find it stays null and is looked up again on the next call.
            if (onTopMaterial == null)
            {
                Shader ui = Shader.Find("UI/Default");
                if (ui == null)
                    return null;
                // 4000 is Unity's Overlay render queue.
                onTopMaterial = new Material(ui) { renderQueue = 4000 };
                // 8 is CompareFunction.Always.
                onTopMaterial.SetFloat("unity_GUIZTestMode", 8f);
            }
            return onTopMaterial;
        }

        // --- UI Button Callbacks ---
        public void ToggleHudVisibility()
        {
            // This may be called from a button before Start has cached the Canvas.
            if (cachedCanvas == null)
                cachedCanvas = GetComponent<Canvas>();
            if (cachedCanvas == null)
                return;
            cachedCanvas.enabled = !cachedCanvas.enabled;

            // Force an immediate refresh on the next Update so the HUD shows live
            // data the moment it appears, instead of waiting for the timer.
            hudRefreshTimer = HudRefreshInterval;
        }

        public void OnIpSubmitted(string newIp)
        {
            // An empty submission, such as a cleared field or only spaces, keeps the current address.
            if (string.IsNullOrWhiteSpace(newIp))
                return;
            newIp = newIp.Trim();

            if (ipInputField != null)
                ipInputField.text = newIp;

            if (client != null)
            {
                client.SetServerIP(newIp, false);
            }
            if (videoReceiver != null)
            {
                videoReceiver.SetServerIP(newIp, false);
            }
        }

        public void SetLocalhost()
        {
            OnIpSubmitted("127.0.0.1");
        }

        public void RecenterScreen()
        {
            if (videoReceiver != null && hmdCamera != null)
            {
                videoReceiver.RecenterView(hmdCamera);
            }
        }
    }
}
