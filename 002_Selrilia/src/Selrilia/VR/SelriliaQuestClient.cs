using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Management;

namespace Selrilia.VR
{
    /// <summary>
    /// Unity MonoBehaviour for Meta Quest 3 that streams head and controller
    /// tracking to the PC over UDP.
    /// </summary>
    public class SelriliaQuestClient : MonoBehaviour
    {
        [Header("Connection Settings")]
        [Tooltip("IP address of the Windows PC streaming server (use 127.0.0.1 for local Editor testing)")]
        public string serverIp = "127.0.0.1";
        [Tooltip("UDP port on the Windows PC receiving VR tracking")]
        public int serverPort = 7777;

        [Tooltip("Frequency (Hz) of tracking packet transmission (default 120Hz for Quest 3)")]
        public float sendRateHz = 120f;

        [Header("Motion Prediction (Air Link style)")]
        [Tooltip("Predicts head pose in the future so the PC renders exactly what the eyes will see when the frame arrives on display")]
        public bool enablePosePrediction = true;
        [Tooltip("Motion-to-photon prediction lookahead in milliseconds (typical 30ms to 45ms)")]
        [Range(0, 80f)]
        public float predictionMs = 28f;
        private Quaternion prevSampleRot = Quaternion.identity;
        private Vector3 prevSamplePos = Vector3.zero;
        private double prevSampleTime = 0.0;
        private bool hasPrevSample = false;

        [Header("Editor Desktop Simulation")]
        [Tooltip("Enables mouse-look (Right-Click + Drag) and WASD in Unity Editor when no headset is active")]
        public bool enableEditorSimulation = true;

        [Header("XR Rig Tracking Transforms (Optional overrides)")]
        public Transform headTransform;
        public Transform leftHandTransform;
        public Transform rightHandTransform;

        [Header("Status & Metrics")]
        [SerializeField] private bool isConnected = false;
        [SerializeField] private float roundTripLatencyMs = 0f;
        [SerializeField] private uint sentPacketsCount = 0;
        [SerializeField] private string lastError = null;

        // Receiver
        public SelriliaQuestVideoReceiver videoReceiver;

        public bool IsConnected => isConnected;
        public float RoundTripLatencyMs => roundTripLatencyMs;
        public uint SentPacketsCount => sentPacketsCount;
        public bool SuppressSticks { get; set; } = false;

        // Process clock for packet timestamps
        private static readonly System.Diagnostics.Stopwatch netClock = System.Diagnostics.Stopwatch.StartNew();
        private static double NetNow => netClock.Elapsed.TotalSeconds;

        // Unsolicited state the PC pushes (the game library, ids 6 = data,
        // 9 = changed).
        public event System.Action<VRTrackingPacket> LibraryStateReceived;
        private readonly byte[] sendBuffer = new byte[1024];
        private readonly byte[] controlBuffer = new byte[1228];

        private UdpClient udpClient;
        private IPEndPoint serverEndPoint;
        private uint sequenceNumber = 0;
        private double lastPongTime = -1;
        private float nextSendTime = 0f;

        // Editor simulation states
        private float simPitch = 0f;
        private float simYaw = 0f;

        // XR Device references
        private InputDevice headDevice;
        private InputDevice leftControllerDevice;
        private InputDevice rightControllerDevice;
        private static readonly List<InputDevice> allDevices = new List<InputDevice>();

        private void Awake()
        {
            SelriliaQuestProvisioning.Apply();
            // Set in Awake so the id is ready before Start sends the first ping.
            clientId = LoadOrCreateClientId();
            // A saved address overrides the inspector value.
            if (PlayerPrefs.HasKey(PrefsServerIpKey))
                serverIp = PlayerPrefs.GetString(PrefsServerIpKey, serverIp);
        }

        private void Start()
        {
            // The socket opens before XR devices are looked up, so the handshake ping leaves as
            // early as possible.
            InitializeNetwork();
            InitializeXRDevices();

            // The comfort vignette, the teleporter and the room portal ride
            // on this object, so every scene that has the client has them.
            if (GetComponent<SelriliaQuestComfortVignette>() == null)
                gameObject.AddComponent<SelriliaQuestComfortVignette>();
            if (GetComponent<SelriliaQuestTeleport>() == null)
                gameObject.AddComponent<SelriliaQuestTeleport>();
            roomPortal = GetComponent<SelriliaQuestRoomPortal>() ?? gameObject.AddComponent<SelriliaQuestRoomPortal>();
            if (SelriliaQuestProvisioning.ColocationEnabled)
                colocation = GetComponent<SelriliaColocation>() ?? gameObject.AddComponent<SelriliaColocation>();
        }

        // The slot this headset holds on the streaming server.
        public int AssignedSlot => assignedSlot;
        public uint ClientId => clientId;
        /// <summary>
        /// -1 means no slot assigned yet; -2 is read as the server being full.
        /// </summary>
        public bool ServerFull => assignedSlot == VRTrackingPacket.SlotServerFull;

        /// <summary>
        /// Volatile because the receive callback writes it off the main thread.
        /// </summary>
        private volatile int assignedSlot = -1;

        // The room portal settings pushed by the server.
        private readonly object portalLock = new object();
        public bool TryGetPortalSettings(out bool host, out bool enabled, out bool atHand, out float distance)
        {
            (byte flags, float distance) ps;
            double t;
            lock (portalLock) { ps = serverPortalSettings; t = serverPortal.time; }
            // Flag bits: 1 enabled, 2 at hand, 4 host; bit 8 is read by ShowRoomDebug.
            host = (ps.flags & VRTrackingPacket.PortalFlagHost) != 0;
            enabled = (ps.flags & VRTrackingPacket.PortalFlagEnabled) != 0;
            atHand = (ps.flags & VRTrackingPacket.PortalFlagAtHand) != 0;
            distance = ps.distance;
            // Settings count only if pushed within the last 1.5 s and with a positive distance. A
            // time of 0 means nothing has been received yet.
            return t > 0 && NetNow - t < 1.5 && ps.distance > 0f;
        }

        public bool ShowRoomDebug
        {
            get { lock (portalLock) return serverPortal.time > 0 && NetNow - serverPortal.time < 1.5 && (serverPortalSettings.flags & VRTrackingPacket.PortalFlagShowRoom) != 0; }
        }

        // Sends a room portal command to the server.
        public void SendPortalCommand(byte op, float value)
        {
            byte[] body = SelriliaPortalCommand.Encode(op, value);
            SendControl(VRTrackingPacket.PacketTypePortalCommand, body, body.Length);
        }

        // The room portal state the server is pushing (for the portal quad),
        // plus a liveness flag so the headset can blank the quad once it stops.
        public bool TryGetRoomPortal(out byte state, out Vector3 position, out float yaw, out float radius)
        {
            (byte state, Vector3 position, float yaw, float radius, double time) p;
            lock (portalLock) { p = serverPortal; }
            state = p.state; position = p.position; yaw = p.yaw; radius = p.radius;
            return p.time > 0 && NetNow - p.time < 1.5;
        }

        private (byte state, Vector3 position, float yaw, float radius, double time) serverPortal;
        private (byte flags, float distance) serverPortalSettings;
        private SelriliaQuestRoomPortal roomPortal;

        // Motion settings pushed by the server.
        private volatile bool hasServerMotion;
        private volatile float serverMotionLevel;
        private volatile byte serverMotionFlags;

        public bool HasServerMotion => hasServerMotion && IsConnected;
        public float ServerMotionLevel => serverMotionLevel;
        public bool ServerMotionFlash => (serverMotionFlags & VRTrackingPacket.MotionFlash) != 0;
        /// <summary>
        /// Until the server sends motion settings, movement is allowed; after that, flag bit 2
        /// decides.
        /// </summary>
        public bool CanMove => !hasServerMotion || (serverMotionFlags & VRTrackingPacket.MotionCanMove) != 0;

        private void OnApplicationPause(bool paused)
        {
            // Rebind the UDP socket on resume.
            if (!paused && udpClient != null) InitializeNetwork();
        }

        private const string PrefsServerIpKey = "Selrilia_Server_IP";
        private float lastPingTime = 0f;

        private SelriliaColocation colocation;
        private const string PrefsClientIdKey = "Selrilia_Client_Id";
        private uint clientId = 0;

        /// <summary>This headset's persistent random id, created once and
        /// kept in PlayerPrefs.</summary>
        private static uint LoadOrCreateClientId()
        {
            // 0 is never issued, so a stored 0 or an unparsable value makes a new id.
            if (uint.TryParse(PlayerPrefs.GetString(PrefsClientIdKey, ""), out uint stored) && stored != 0u)
                return stored;
            byte[] b = new byte[4];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                // Redraw until the id is nonzero.
                do
                {
                    rng.GetBytes(b);
                    stored = BitConverter.ToUInt32(b, 0);
                }
                while (stored == 0u);
            }
            // Stored as a decimal string to match the uint.TryParse above.
            PlayerPrefs.SetString(PrefsClientIdKey, stored.ToString());
            PlayerPrefs.Save();
            return stored;
        }

        /// <summary>
        /// Retargets the stream to a different server address (IP only; the
        /// port is fixed). Remembered across restarts; the video receiver is
        /// retargeted too.
        /// </summary>
        public void SetServerIP(string newIp, bool reconnectVideo = false)
        {
            // Empty input is ignored; the stored address is trimmed.
            if (string.IsNullOrEmpty(newIp)) return;
            serverIp = newIp.Trim();
            PlayerPrefs.SetString(PrefsServerIpKey, serverIp);
            PlayerPrefs.Save();

            // A receiver on this object is preferred over one found elsewhere in the scene.
            SelriliaQuestVideoReceiver recv = GetComponent<SelriliaQuestVideoReceiver>()
                                           ?? FindAnyObjectByType<SelriliaQuestVideoReceiver>();
            if (recv != null) recv.SetServerIP(serverIp, reconnectVideo);

            // Rebinding resets liveness, so the link shows disconnected until the new server
            // answers. The old server's slot goes too: the video waits for the new one's.
            assignedSlot = -1;
            InitializeNetwork();
        }
        private float lastSocketOpen = 0f;
        private readonly byte[] roomScanPayload = new byte[SelriliaRoomScan.MaxChunkPayload];
        private float roomScanReadyAt = -1f;

        private void InitializeNetwork()
        {
            lastSocketOpen = Time.unscaledTime;
            
            try
            {
                if (udpClient != null)
                {
                    udpClient.Close();
                    udpClient = null;
                }

                isConnected = false;
                // isConnected stays false until the first pong on the new socket, even if an old
                // one was live.
                lastPongTime = -1.0; // reset liveness; a rebind starts links fresh
                if (IPAddress.TryParse(serverIp, out IPAddress addr))
                {
                    serverEndPoint = new IPEndPoint(addr, serverPort);
                    udpClient = new UdpClient();
                    // Connecting fixes the destination, so Send needs no endpoint and only
                    // datagrams from the server are received.
                    udpClient.Connect(serverEndPoint);
                    // Non-blocking: a full send buffer throws WouldBlock, which the tracking send
                    // counts as a dropped pose.
                    udpClient.Client.Blocking = false;

                    // Begin async receive (Ping/Pong and assigned-slot packets)
                    udpClient.BeginReceive(OnUdpReceive, null);

                    lastError = null;
                    Debug.Log($"[SelriliaQuestClient] UDP client bound to {serverIp}:{serverPort}. Waiting for server response...");

                    // Send initial handshake ping
                    SendPing();
                }
                else
                {
                    lastError = $"Invalid IP address: '{serverIp}'";
                    Debug.LogError($"[SelriliaQuestClient] {lastError}");
                    isConnected = false;
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
                Debug.LogError($"[SelriliaQuestClient] Network init failed: {e.Message}");
                isConnected = false;
            }
        }

        /// <summary>
        /// Client -> PC control message with an arbitrary payload.
        /// Best effort.
        /// </summary>
        public void SendControl(byte packetType, byte[] payload, int length)
        {
            if (udpClient == null) return;
            try
            {
                var packet = new VRTrackingPacket
                {
                    packetType = packetType,
                    sequenceNumber = ++sequenceNumber,
                    clientTimestamp = NetNow,
                    clientId = clientId,
                    control = payload,
                    controlLength = length
                };
                int size = packet.Serialize(controlBuffer);
                udpClient.Send(controlBuffer, size);
            }
            catch (Exception e)
            {
                lastError = e.Message;
            }
        }

        private void OnDestroy()
        {
            // The XR event is static and would otherwise keep calling a destroyed client.
            InputDevices.deviceConnected -= OnDeviceConnected;
            if (udpClient != null)
            {
                try { udpClient.Close(); } catch { }
                udpClient = null;
            }
        }

        /// <summary>
        /// Sends an empty handshake ping packet to register slot and measure latency.
        /// </summary>
        public void SendPing()
        {
            if (udpClient == null) return;
            try
            {
                var pkt = new VRTrackingPacket
                {
                    packetType = (byte)VRTelemetryType.Ping,
                    sequenceNumber = ++sequenceNumber,
                    clientTimestamp = NetNow,
                    clientId = clientId
                };
                int length = pkt.Serialize(sendBuffer);
                udpClient.Send(sendBuffer, length);
            }
            catch (Exception e)
            {
                lastError = e.Message;
            }
        }

        private void InitializeXRDevices()
        {
            InputDevices.deviceConnected += OnDeviceConnected;
            RefreshXRDevices();
        }

        private void OnDeviceConnected(InputDevice device)
        {
            RefreshXRDevices();
        }

        private void RefreshXRDevices()
        {
            // Head: start from the centerEye node, then prefer a head-mounted
            // OpenXR device if one is present.
            headDevice = InputDevices.GetDeviceAtXRNode(XRNode.CenterEye);
            // A static list is reused so each refresh does not allocate.
            InputDevices.GetDevices(allDevices);
            foreach (var d in allDevices)
            {
                Debug.Log($"[SelriliaQuestClient] XR device '{d.name}' ({d.characteristics})");
                // The last head-mounted OpenXR device in the list wins over the center-eye node.
                if ((d.characteristics & InputDeviceCharacteristics.HeadMounted) != 0 &&
                    d.name.IndexOf("OpenXR", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    headDevice = d;
                }
            }
            if (headDevice.isValid)
            {
                Debug.Log($"[SelriliaQuestClient] head pose from '{headDevice.name}'");
            }

            leftControllerDevice = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
            rightControllerDevice = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
        }

        private void Update()
        {
            long t0 = SelriliaAllocProbe.Begin();
            SelriliaAllocProbe.TimeBegin(3);
            UpdateBody();
            SelriliaAllocProbe.TimeEnd(3);
            SelriliaAllocProbe.End(3, t0);
        }

        private void UpdateBody()
        {
            // Send periodic pings to measure RTT and keep connection awake
            if (Time.unscaledTime - lastPingTime >= 1.0f)
            {
                lastPingTime = Time.unscaledTime;
                SendPing();
            }

            // Check connection timeout (2.5s without response)
            if (lastPongTime > 0.0 && (NetNow - lastPongTime) <= 2.5)
            {
                if (!isConnected)
                {
                    isConnected = true;
                    Debug.Log($"[SelriliaQuestClient] Connected to server at {serverIp}:{serverPort} (RTT: {roundTripLatencyMs:F1} ms)");
                }
            }
            else
            {
                if (isConnected)
                {
                    isConnected = false;
                    Debug.LogWarning($"[SelriliaQuestClient] Lost connection to server at {serverIp}:{serverPort} (timeout)");
                }

                // No answer for 5 s: reopen the socket, and keep trying every
                // 5 s while there is no answer.
                if (Time.unscaledTime - lastSocketOpen >= 5f)
                {
                    Debug.Log($"[SelriliaQuestClient] no answer from {serverIp}:{serverPort} for 5 s: reopening the UDP socket"
                              + (lastError != null ? $" (last error: {lastError})" : ""));
                    InitializeNetwork();
                }
            }

            // Don't transmit if socket failed to initialize
            if (udpClient == null) return;

            SampleAndSendTracking();
        }

        private void HandleEditorSimulation()
        {
            if (headTransform == null && Camera.main != null)
                headTransform = Camera.main.transform;

            if (headTransform == null) return;

            // Use Right-Mouse Button + Drag to look around smoothly
            if (Input.GetMouseButton(1))
            {
                simYaw += Input.GetAxis("Mouse X") * 2.5f;
                simPitch -= Input.GetAxis("Mouse Y") * 2.5f;
                simPitch = Mathf.Clamp(simPitch, -85f, 85f);

                headTransform.localRotation = Quaternion.Euler(simPitch, simYaw, 0f);
            }

            // Use WASD to walk around
            float moveX = Input.GetAxisRaw("Horizontal");
            float moveZ = Input.GetAxisRaw("Vertical");

            if (moveX != 0 || moveZ != 0)
            {
                Vector3 forward = headTransform.forward;
                forward.y = 0;
                forward.Normalize();

                Vector3 right = headTransform.right;
                right.y = 0;
                right.Normalize();

                Vector3 translate = (forward * moveZ + right * moveX).normalized;
                float walkSpeed = 2.5f; // meters per second
                headTransform.localPosition += translate * (walkSpeed * Time.deltaTime);
            }
        }

        // Battery facts for the activity monitor, sampled every 2 s and cached.
        private sbyte statusBattery = -1;
        private byte statusFlags;
        private short statusRssi;
        private short statusLinkMbps;
        private short statusFrequencyMHz;
        private float nextStatusSample;
        private bool wifiQueryFailed;

        private void SampleHeadsetStatus()
        {
            // Battery is sampled at most every 2 s. batteryLevel 0.734 gives 73; a negative level,
            // meaning unknown, gives -1.
            if (Time.unscaledTime < nextStatusSample) return;
            nextStatusSample = Time.unscaledTime + 2f;

            float b = SystemInfo.batteryLevel;
            statusBattery = b < 0f ? (sbyte)-1
                                   : (sbyte)Mathf.Clamp(Mathf.RoundToInt(b * 100f), 0, 100);
            var bs = SystemInfo.batteryStatus;
            // Bit 1 means charging or full; bit 2 is added per pose for a portal crossing.
            statusFlags = (byte)(bs == BatteryStatus.Charging || bs == BatteryStatus.Full ? VRTrackingPacket.StatusCharging : 0);
        }

        private void SampleAndSendTracking()
        {
            var headPose = SampleHeadPose();

            // The sequence counter is shared by pings, control messages and tracking, so tracking
            // numbers rise but are not consecutive.
            uint seq = ++sequenceNumber;
            if (videoReceiver != null)
            {
                // The receiver gets the sequence number together with the predicted pose sent
                // under it.
                videoReceiver.RegisterSentPose(seq, headPose.rotation, headPose.position);
            }

            var packet = new VRTrackingPacket
            {
                packetType = (byte)VRTelemetryType.TrackingState,
                sequenceNumber = seq,
                clientTimestamp = NetNow,
                clientId = clientId,
                headPose = headPose,
                leftController = SampleControllerPose(leftControllerDevice, leftHandTransform, XRNode.LeftHand),
                rightController = SampleControllerPose(rightControllerDevice, rightHandTransform, XRNode.RightHand)
            };

            // Hand tracking fills the controller slots: a pinch acts as the
            // trigger, and the hand's turn/lift axes drive the right stick,
            // one axis at a time.
            if (SelriliaHandInput.Active)
            {
                // ApplyHand replaces the whole controller pose, so a tracked hand discards that
                // controller's buttons, trigger and stick. It must run before the flag bits below
                // are set, or it would wipe them.
                ApplyHand(ref packet.leftController, true);
                ApplyHand(ref packet.rightController, false);
                float htx = SelriliaHandInput.TurnAxis;
                // Turn wins over lift: turn 0.4 with lift 0.7 sends (0.4, 0), so the stick never
                // carries both adjust axes at once.
                float hty = htx != 0f ? 0f : SelriliaHandInput.LiftAxis;   // one adjust axis at a time
                if (htx != 0f || hty != 0f)
                {
                    packet.rightController.isTracked = true;
                    packet.rightController.thumbstick = new Vector2(htx, hty);
                }
            }

            // Positional timewarp is flagged on the left controller's buttons.
            if (videoReceiver != null && videoReceiver.enablePositionalTimewarp)
            {
                // The top bit of the left controller's flags is borrowed as a mode flag;
                // controller buttons only use the low bits (1, 2, 16, 32, 64, 256), so it never
                // collides.
                packet.leftController.buttonFlags |= 0x80000000u;
            }

            // The same flag is set while shared passthrough depth is active.
            if (SelriliaPassthroughOcclusion.SharedDepthActive)
            {
                packet.leftController.buttonFlags |= 0x80000000u;
            }

            // Co-location: every pose carries where the shared space's fixed
            // point sits in this headset's tracking frame.
            if (colocation != null && colocation.TryGetAnchorPose(out Vector3 anchorPos, out float anchorYaw))
            {
                packet.hasAnchor = true;
                packet.anchorId = colocation.AnchorId;
                packet.anchorPosition = anchorPos;
                packet.anchorYaw = anchorYaw;
            }
            // Colocation state rides every pose whenever the component exists.
            if (colocation != null)
            {
                packet.hasColoc = true;
                packet.colocState = colocation.State;
                packet.colocText = colocation.Status;
            }

            // The occlusion's diagnosis, for the PC window; started once it has run one.
            packet.hasOccl = true;
            packet.occlFlags = (byte)(SelriliaPassthroughOcclusion.DiagnosisFlags
                | (SelriliaPassthroughOcclusion.DiagnosisText != null ? VRTrackingPacket.OcclStarted : 0));
            packet.occlRoomSurfaces = (byte)Mathf.Min(SelriliaPassthroughOcclusion.DiagnosisRoomSurfaces, 255);
            packet.occlText = SelriliaPassthroughOcclusion.DiagnosisText ?? "not started";

            // This client's game build, every pose, so the launcher's client
            // lines can spot an outdated build.
            packet.hasBuild = true;
            // Clamped to fit 16 bits: 70000 is sent as 65535.
            packet.buildNumber = (ushort)Mathf.Clamp(SelriliaBuildInfo.Number, 0, 65535);

            // Activity monitor facts: battery (cached, every couple of
            // seconds) and the portal crossing.
            SampleHeadsetStatus();
            packet.hasStatus = true;
            packet.batteryPercent = statusBattery;
            packet.statusFlags = (byte)(statusFlags
                | (roomPortal != null && roomPortal.Crossed ? VRTrackingPacket.StatusPortalCrossed : 0));
            packet.wifiRssi = statusRssi;
            packet.wifiLinkMbps = statusLinkMbps;
            packet.wifiFrequencyMHz = statusFrequencyMHz;

            // Operator toggle: keep the thumbstick axes out of every outgoing pose.
            if (SuppressSticks)
            {
                packet.leftController.thumbstick = Vector2.zero;
                packet.rightController.thumbstick = Vector2.zero;
            }

            int length = packet.Serialize(sendBuffer);

            // Time the send call.
            long sendT0 = System.Diagnostics.Stopwatch.GetTimestamp();

            try
            {
                udpClient.Send(sendBuffer, length);
                sentPacketsCount++;
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock)
            {
                // A full send buffer drops the pose instead of logging an error.
                droppedPoseSends++;
            }
            catch (Exception e)
            {
                lastError = e.Message;
            }

            // Stopwatch ticks to milliseconds: at 10,000,000 ticks per second, 5,000 ticks give
            // 0.5 ms.
            float sendMs = (System.Diagnostics.Stopwatch.GetTimestamp() - sendT0) * 1000f
                           / System.Diagnostics.Stopwatch.Frequency;
            if (sendMs > maxSendMs) maxSendMs = sendMs;

            // Room scan upload, in the shared space's coordinates.
            if (colocation != null && packet.hasAnchor)
            {
                // This runs after the anchor fields are filled, so the scan uses this frame's
                // anchor, and after the pose has gone out, so its chunks take later sequence
                // numbers than the pose.
                UpdateRoomScanUpload(packet.anchorPosition, packet.anchorYaw, packet.anchorId);
            }
        }

        private float maxSendMs;
        private int droppedPoseSends;

        /// <summary>
        /// Returns the worst send time and the drop count since the previous call, then starts a
        /// new window.
        /// </summary>
        public (float sendMs, int dropped) TakeSendStats()
        {
            (float, int) s = (maxSendMs, droppedPoseSends);
            maxSendMs = 0f;
            droppedPoseSends = 0;
            return s;
        }

        private VRHeadPose SampleHeadPose()
        {
            var pose = new VRHeadPose { position = Vector3.zero, rotation = Quaternion.identity };
            bool haveTrackedPose = false;

            // Priority 1: XR InputDevice API
            if (!headDevice.isValid)
            {
                headDevice = InputDevices.GetDeviceAtXRNode(XRNode.CenterEye);
            }

            if (headDevice.isValid)
            {
                if (headDevice.TryGetFeatureValue(CommonUsages.devicePosition, out Vector3 pos))
                {
                    pose.position = pos;
                    haveTrackedPose = true;
                }
                // Prefer the device rotation; fall back to the center eye
                // rotation.
                if (headDevice.TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion rot))
                {
                    pose.rotation = rot;
                    haveTrackedPose = true;
                }
                else if (headDevice.TryGetFeatureValue(CommonUsages.centerEyeRotation, out Quaternion erot))
                {
                    pose.rotation = erot;
                    haveTrackedPose = true;
                }
            }

            // Priority 2: InputTracking low-level API
            if (!haveTrackedPose)
            {
                Vector3 lPos = InputTracking.GetLocalPosition(XRNode.CenterEye);
                Quaternion lRot = InputTracking.GetLocalRotation(XRNode.CenterEye);

                // An identity rotation at the origin is treated as no tracking data.
                if (lRot != Quaternion.identity || lPos != Vector3.zero)
                {
                    pose.position = lPos;
                    pose.rotation = lRot;
                    haveTrackedPose = true;
                }
            }

            // Priority 3: Rig transform fallback
            if (!haveTrackedPose)
            {
                Transform cam = headTransform != null ? headTransform :
                                (Camera.main != null ? Camera.main.transform : null);
                if (cam != null)
                {
                    // Local values are preferred unless they are still at their defaults, then the
                    // world values are used.
                    pose.position = cam.localPosition != Vector3.zero ? cam.localPosition : cam.position;
                    pose.rotation = cam.localRotation != Quaternion.identity ? cam.localRotation : cam.rotation;
                }
            }

            // Move scene eye anchor to match tracking
            if (headTransform != null && haveTrackedPose)
            {
                headTransform.localPosition = pose.position;
                headTransform.localRotation = pose.rotation;
            }

            // Pose prediction: extrapolate the pose a little beyond "now".
            // Prefer the device's reported velocities; if the angular one is
            // missing, differentiate consecutive samples.
            Quaternion predRot = pose.rotation;
            Vector3 predPos = pose.position;
            if (enablePosePrediction && predictionMs > 0.01f)
            {
                // Milliseconds to seconds: the default 28 ms gives dt = 0.028.
                float dt = predictionMs * 0.001f;
                bool predicted = false;

                // Hardware path: angular velocity in radians/second,
                // linear velocity in metres/second.
                if (headDevice.isValid &&
                    headDevice.TryGetFeatureValue(CommonUsages.deviceAngularVelocity, out Vector3 angVel))
                {
                    float speed = angVel.magnitude;
                    if (speed > 0.001f)
                    {
                        // Radians become degrees for AngleAxis: 2 rad/s over 28 ms turns about 3.2
                        // degrees.
                        predRot = Quaternion.AngleAxis(speed * (180f / Mathf.PI) * dt, angVel / speed) * pose.rotation;
                        predicted = true;
                    }
                }
                if (headDevice.isValid &&
                    headDevice.TryGetFeatureValue(CommonUsages.deviceVelocity, out Vector3 linVel))
                {
                    predPos = pose.position + linVel * dt;
                }
                // Differencing fallback when the angular velocity is missing
                if (!predicted && hasPrevSample)
                {
                    double elapsed = Time.realtimeSinceStartupAsDouble - prevSampleTime;
                    // Only difference samples taken close together.
                    if (elapsed > 0.002 && elapsed < 0.1)
                    {
                        Quaternion dRot = pose.rotation * Quaternion.Inverse(prevSampleRot);
                        dRot.ToAngleAxis(out float angle, out Vector3 axis);
                        // ToAngleAxis returns 0 to 360 degrees; 350 becomes -10 so the shorter
                        // rotation is used.
                        if (angle > 180f) angle -= 360f;
                        if (Mathf.Abs(angle) > 0.5f / 1000f && axis.sqrMagnitude > 0.001f)
                        {
                            axis.Normalize();
                            float angSpeed = angle / (float)elapsed;   // deg/s
                            const float maxAngSpeed = 360f;
                            // Clamped to 360 deg/s: with the default 28 ms lookahead the predicted
                            // turn is at most about 10 degrees.
                            if (angSpeed > maxAngSpeed) angSpeed = maxAngSpeed;
                            if (angSpeed < -maxAngSpeed) angSpeed = -maxAngSpeed;
                            predRot = Quaternion.AngleAxis(angSpeed * dt, axis) * pose.rotation;
                        }
                        Vector3 rawVel = (pose.position - prevSamplePos) / (float)elapsed;
                        // Speed clamp against position jumps
                        Vector3 estVel = Vector3.ClampMagnitude(rawVel, 3.5f);
                        predPos = pose.position + estVel * dt;
                    }
                }
            }

            // The raw sample is stored, not the predicted one, so the next frame's differencing
            // measures real head motion and never compounds earlier extrapolation.
            prevSamplePos = pose.position;
            prevSampleRot = pose.rotation;
            prevSampleTime = Time.realtimeSinceStartupAsDouble;
            hasPrevSample = true;

            pose.position = predPos;
            pose.rotation = predRot;
            return pose;
        }

        // One room scan per colocation anchor: re-arm when the anchor changes.
        private uint roomScanAnchor = 0;
        private volatile uint roomScanId = 0;
        private volatile int roomScanFirstMissing = 0;
        private byte[] roomScanBlob = null;         // the encoded scan awaiting delivery
        private int roomScanCursor = 0;             // next chunk of the current send round
        private int roomScanCount = 0;
        private float roomScanRoundAt = 0f;
        private float roomScanGiveUpAt = 0f;
        private bool roomScanDone = false;

        /// <summary>
        /// Hands the colocated room scan to the PC over the tracking link,
        /// chunked to fit one datagram. The server acknowledges the chunks,
        /// and the scan goes back around until every chunk is acknowledged
        /// or the upload gives up.
        /// </summary>
        private void UpdateRoomScanUpload(Vector3 anchorPosition, float anchorYaw, uint anchorId)
        {
            // A new shared-space anchor starts a new upload.
            if (anchorId != roomScanAnchor)
            {
                roomScanAnchor = anchorId;
                roomScanDone = false;
                roomScanBlob = null;
                roomScanReadyAt = -1f;
            }

            // Only the headset in slot 0 uploads, and only while the link is live. An upload that
            // finished or gave up stays done until the anchor id changes.
            if (roomScanDone || !IsConnected || AssignedSlot != 0) return;

            float now = Time.unscaledTime;

            if (roomScanBlob == null)
            {
                // Wait a few seconds before collecting the scan.
                if (roomScanReadyAt < 0f) roomScanReadyAt = now + 5f;
                if (now < roomScanReadyAt) return;

                var verts = new System.Collections.Generic.List<Vector3>();
                var indices = new System.Collections.Generic.List<int>();
                if (!SelriliaPassthroughOcclusion.TryCollectRoomScan(anchorPosition, anchorYaw, verts, indices))
                {
                    roomScanReadyAt = now + 3f;   // not ready yet: retry shortly
                    return;
                }

                roomScanBlob = SelriliaRoomScan.Encode(anchorId, verts, indices);
                roomScanCount = SelriliaRoomScan.ChunkCount(roomScanBlob);
                // Scans needing more than 4000 chunks are dropped for this anchor and not retried.
                if (roomScanCount > SelriliaRoomScan.MaxChunks)
                {
                    Debug.LogWarning($"[SelriliaRoomScan] scan too large to send ({roomScanBlob.Length / 1024} KB)");
                    roomScanDone = true;
                    return;
                }
                roomScanFirstMissing = 0;
                roomScanId = SelriliaRoomScan.Id(roomScanBlob);
                roomScanCursor = 0;
                // The 60 s limit counts from when the scan is encoded, not from the last
                // acknowledgement.
                roomScanGiveUpAt = now + 60f;   // bounded even against a server that sends no acks
                Debug.Log($"[SelriliaRoomScan] sending the room scan: {verts.Count} vertices, {indices.Count / 3} triangles, " +
                          $"{roomScanBlob.Length / 1024} KB in {roomScanCount} chunks (anchor {anchorId:X8})");
            }

            int firstMissing = roomScanFirstMissing;
            if (firstMissing >= roomScanCount)
            {
                roomScanDone = true;
                roomScanBlob = null;   // give the memory back
                Debug.Log("[SelriliaRoomScan] the PC has the room scan");
                return;
            }
            if (now > roomScanGiveUpAt)
            {
                roomScanDone = true;
                roomScanBlob = null;
                Debug.LogWarning($"[SelriliaRoomScan] gave up: the PC acknowledged {firstMissing}/{roomScanCount} chunks (an older server?)");
                return;
            }

            // Send the present round, then wait a beat for the acks before
            // resending from the acknowledged position.
            if (roomScanCursor >= roomScanCount)
            {
                // After a full round, wait 0.3 s for acknowledgements before going around again.
                if (roomScanRoundAt <= 0f) roomScanRoundAt = now + 0.3f;
                if (now < roomScanRoundAt) return;
                roomScanRoundAt = 0f;
                // The acknowledgement value is used as the number of chunks acknowledged from the
                // start, so each new round resends from the first unacknowledged chunk. With 100
                // chunks and 60 acknowledged, the round restarts at chunk 60.
                roomScanCursor = roomScanFirstMissing;
            }

            int sent = 0;
            // At most 6 chunks go out per frame, so 100 chunks take 17 frames per round and the
            // tracking link is not flooded.
            while (sent < 6 && roomScanCursor < roomScanCount)
            {
                int payloadLen = SelriliaRoomScan.EncodeChunk(roomScanBlob, roomScanId, roomScanCursor, roomScanPayload);
                SendControl(VRTrackingPacket.PacketTypeRoomScanChunk, roomScanPayload, payloadLen);
                sent++;
                roomScanCursor++;
            }
        }

        private static void ApplyHand(ref VRControllerPose pose, bool left)
        {
            if (!SelriliaHandInput.Tracked(left)) return;
            // Rotation starts at identity so a hand without a pointer pose still sends a valid
            // quaternion.
            pose = new VRControllerPose { isTracked = true, rotation = Quaternion.identity };
            if (SelriliaHandInput.TryPointer(left, out Vector3 pos, out Quaternion rot))
            {
                pose.position = pos;
                pose.rotation = rot;
            }
            if (SelriliaHandInput.Pinching(left))
            {
                pose.trigger = 1f;
                pose.buttonFlags |= 16u;
            }
        }

        private VRControllerPose SampleControllerPose(InputDevice device, Transform manualTransform, XRNode node)
        {
            var pose = new VRControllerPose { };

            if (!device.isValid)
            {
                device = InputDevices.GetDeviceAtXRNode(node);
            }

            bool sampled = false;
            if (device.isValid)
            {
                // A valid device is reported as tracked even when it exposes no pose features.
                pose.isTracked = true;
                if (device.TryGetFeatureValue(CommonUsages.devicePosition, out Vector3 pos))
                {
                    pose.position = pos;
                    sampled = true;
                }
                if (device.TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion rot))
                {
                    pose.rotation = rot;
                    sampled = true;
                }
                
                if (device.TryGetFeatureValue(CommonUsages.trigger, out float tr))
                {
                    pose.trigger = tr;
                }
                if (device.TryGetFeatureValue(CommonUsages.grip, out float gr))
                {
                    pose.grip = gr;
                }
                if (device.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 stick))
                {
                    pose.thumbstick = stick;
                }

                uint flags = 0;
                if (device.TryGetFeatureValue(CommonUsages.primaryButton, out bool pBtn) && pBtn) flags |= 1u;
                if (device.TryGetFeatureValue(CommonUsages.secondaryButton, out bool sBtn) && sBtn) flags |= 2u;
                if (device.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out bool stickBtn) && stickBtn) flags |= 64u;
                if (device.TryGetFeatureValue(CommonUsages.menuButton, out bool mBtn) && mBtn) flags |= 256u;

                // Analog trigger and grip count as pressed above half travel; a pinch sets the
                // same trigger bit.
                if (pose.trigger > 0.5f) flags |= 16u;
                if (pose.grip > 0.5f) flags |= 32u;

                pose.buttonFlags = flags;
            }

            // Fallback simulation mapping (in Editor) if device not found or device has no pose features
            if (!sampled && manualTransform != null)
            {
                pose.isTracked = true;
                pose.position = manualTransform.position;
                pose.rotation = manualTransform.rotation;
            }
            
            // Write back to the local manual anchors so they are visible and consistent in the Quest app
            if (sampled && manualTransform != null)
            {
                manualTransform.localPosition = pose.position;
                manualTransform.localRotation = pose.rotation;
            }

            return pose;
        }

        private void OnUdpReceive(IAsyncResult ar)
        {
            if (udpClient == null) return;
            try
            {
                IPEndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = udpClient.EndReceive(ar, ref remoteEp);

                if (VRTrackingPacket.TryDeserialize(data, data.Length, out VRTrackingPacket resp))
                {
                    if (resp.packetType == (byte)VRTelemetryType.Pong)
                    {
                        assignedSlot = resp.assignedSlot;

                        // Live settings pushed by the server.
                        if (resp.hasMotion)
                        {
                            serverMotionLevel = resp.motionLevel;
                            serverMotionFlags = resp.motionFlags;
                            hasServerMotion = true;
                            if (resp.hasPortal)
                            {
                                lock (portalLock)
                                {
                                    // The tuples are written and read under portalLock because the
                                    // receive callback runs off the main thread, and a multi-field
                                    // tuple could otherwise be read half updated.
                                    serverPortal = (resp.portalState, resp.portalPosition, resp.portalYaw, resp.portalRadius, NetNow);
                                    serverPortalSettings = (resp.portalFlags, resp.portalDistance);
                                }
                            }
                        }

                        double now = NetNow;
                        // The server echoes the client timestamp, so both ends of the difference
                        // come from the same clock. A pong sent 12 ms ago gives 12.0.
                        roundTripLatencyMs = (float)((now - resp.clientTimestamp) * 1000.0);
                        lastPongTime = now;
                    }
                    else if (resp.packetType == VRTrackingPacket.PacketTypeRoomScanAck)
                    {
                        if (SelriliaRoomScan.TryDecodeAck(resp.control, resp.controlLength, out uint scanId, out int firstMissing)
                            && scanId == roomScanId)
                        {
                            // Acks are matched by scan id, so acks for an earlier scan cannot
                            // advance the current one.
                            roomScanFirstMissing = firstMissing;
                        }
                    }
                    else if (resp.packetType == (byte)VRTelemetryType.LibraryState ||
                             resp.packetType == (byte)VRTelemetryType.LibraryChanged)
                    {
                        LibraryStateReceived?.Invoke(resp);
                    }
                }

                // Re-arm receiving
                udpClient.BeginReceive(OnUdpReceive, null);
            }
            catch (ObjectDisposedException) { }
            catch (Exception e)
            {
                // A "port unreachable" while the server was briefly gone, or a handler that
                // failed: keep receiving.
                if (!(e is SocketException)) Debug.LogException(e);
                try { udpClient?.BeginReceive(OnUdpReceive, null); } catch { }
            }
        }
    }
}
