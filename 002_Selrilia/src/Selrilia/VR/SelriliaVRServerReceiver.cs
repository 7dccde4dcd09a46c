/*
 * Receives tracking datagrams from headset clients on a background thread and applies them to
 * scene transforms once per frame. The receive thread parses and checks each packet, registers
 * players under packetLock, and answers tracking and ping packets with a pong that carries the
 * sender's slot, motion feedback and portal state. It also streams library and thumbnail chunks,
 * reassembles room scans, and queues teleports, view jumps and portal commands under teleportLock.
 * On the Unity thread, LateUpdate takes a snapshot of the players, converts poses to the shared
 * anchor frame, and runs locomotion, the queued jumps and the portal logic. It then drives the
 * host's head, controllers and stereo rig. StartServer binds the socket and starts the worker, and
 * StopServer ends the worker by closing that socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Selrilia.VR
{
    /// <summary>
    /// Runs on the gaming PC. Listens for Quest 3 tracking UDP packets and applies
    /// their head and controller poses, serving several headsets at once.
    ///
    /// Each headset is a player: client id, slot and own locomotion. The host
    /// (slot 0) drives the target transforms and the stereo rig; every tracking
    /// packet is answered with the sender's slot, its motion feedback and the
    /// portal state. With colocation enabled (default), poses are re-expressed
    /// relative to the room's shared spatial anchor before locomotion.
    ///
    /// Client prediction and timewarp: the host pose is applied verbatim (no
    /// server-side prediction, no smoothing) and each PC frame is tagged with the
    /// pose sequence (SelriliaStereoCameraRig.currentPoseTag), so the Quest can
    /// reproject against the pose actually rendered that frame.
    /// </summary>
    public class SelriliaVRServerReceiver : MonoBehaviour
    {
        /// <summary>
        /// The socket binds to all interfaces in StartServer. A change to this port takes effect
        /// only after StopServer and a new StartServer, because StartServer returns at once while
        /// the server is running.
        /// </summary>
        [Header("Server Network Settings")]
        [Tooltip("UDP port to listen for Quest 3 tracking packets")]
        public int listenPort = 7777;

        /// <summary>
        /// Awake fills the head target when it is left empty. The controller targets may stay null
        /// and are then skipped. All three receive local positions and rotations, so they are
        /// expressed in their parent's frame.
        /// </summary>
        [Header("Target Tracking Transforms")]
        [Tooltip("Transform to drive with Quest 3 HMD pose (Camera or CameraRig)")]
        public Transform targetHeadTransform;
        [Tooltip("Transform to drive with Left Touch Controller")]
        public Transform targetLeftController;
        [Tooltip("Transform to drive with Right Touch Controller")]
        public Transform targetRightController;

        /// <summary>
        /// Both flags gate only the head transform. Controllers are always written while they are
        /// tracked.
        /// </summary>
        [Header("Smoothing & Offsets")]
        public bool applyPosition = true;
        public bool applyRotation = true;
        /// <summary>
        /// Added to the head position only, both for targetHeadTransform and for every player's
        /// HeadPosition. PlaceRoomPortalAt and ApplyViewJumps subtract it again when they turn a
        /// scene point into a pose-frame point or an offset.
        /// </summary>
        [Tooltip("Optional position offset in world/rig units")]
        public Vector3 positionOffset = Vector3.zero;

        /// <summary>
        /// When on, LateUpdate skips both extrapolation and smoothing for the host. It writes the
        /// low six bits of the host's sequence number to the stereo rig's pose tag.
        /// </summary>
        [Header("Predictive Tracking (Anti-Latency & Anti-Nausea)")]
        [Tooltip("Air Link style: the Quest predicts its own pose and reprojects (timewarp) " +
                 "each frame using the exact pose it was rendered with. The PC must then " +
                 "apply the received pose verbatim (no server prediction / smoothing) and " +
                 "tag each frame with the pose sequence.")]
        public bool clientPredictionAndTimewarp = true;
        /// <summary>
        /// Used only when clientPredictionAndTimewarp is off and the host already has a previous
        /// motion packet.
        /// </summary>
        [Tooltip("Legacy server-side extrapolation (ignored when clientPredictionAndTimewarp is enabled)")]
        public bool enablePrediction = true;
        [Tooltip("Anticipation lookahead in milliseconds (typical 25ms to 45ms on local WiFi)")]
        [Range(0f, 80f)] public float predictionMs = 35f;
        /// <summary>
        /// Applied as a lerp toward the new pose with weight 1 - smoothingFactor, so 0.1 moves 90 %
        /// of the way each frame. At or below 0.001, smoothing is skipped.
        /// </summary>
        [Tooltip("Low-pass smoothing factor to filter sensor noise (0 = instant prediction, 0.3 = gentle smoothing)")]
        [Range(0f, 0.8f)] public float smoothingFactor = 0.1f;

        /// <summary>
        /// These fields are serialized only for display. isListening follows isRunning.
        /// connectedPlayers and connectedClientEndPoint (the slot-0 player's address) are refreshed
        /// every LateUpdate, and packetsPerSecond about once a second.
        /// </summary>
        [Header("Runtime Status")]
        [SerializeField] private bool isListening;
        [SerializeField] private string connectedClientEndPoint;
        [SerializeField] private int connectedPlayers;
        [SerializeField] private float packetsPerSecond;

        /// <summary>
        /// Read by LateUpdate, by teleports and by portal placement. LoadTrackingKey re-reads the
        /// command line on each StartServer, and the flag can only turn this off.
        /// </summary>
        [Header("Colocation")]
        [Tooltip("Headsets sending a shared room anchor are placed relative to it (--selrilia-no-coloc disables)")]
        public bool colocation = true;

        /// <summary>
        /// Offsets and turns are kept per player, or once for the whole group while group movement
        /// is active. Stick speeds are scaled by Time.deltaTime, so the distance walked does not
        /// depend on frame rate.
        /// </summary>
        [Header("Joystick Locomotion")]
        [Tooltip("Left stick moves along the head direction, right stick snap-turns")]
        public bool enableLocomotion = true;
        [Tooltip("Walking speed at full stick (m/s)")]
        [Range(0.5f, 5f)] public float locomotionSpeed = 2f;
        [Tooltip("Snap turn step (degrees)")]
        [Range(15f, 90f)] public float snapTurnDegrees = 30f;

        /// <summary>
        /// Stick deflection up to 0.15 is ignored. Above it, the remaining range 0.15..1 is
        /// remapped to 0..1 by dividing by 0.85.
        /// </summary>
        private const float LocomotionDeadzone = 0.15f;
        /// <summary>
        /// Unscaled time of the next locomotion log line, so the primary player's stick state is
        /// logged at most every 2 s.
        /// </summary>
        private float nextLocomotionLog;

        /// <summary>Who gets to steer when several headsets are in the room.</summary>
        public enum GroupSteering
        {
            /// <summary>Only the host (lowest player slot in the room) steers; other headsets move along. Default.</summary>
            Host,
            /// <summary>Everyone's sticks add up.</summary>
            Everyone,
        }

        /// <summary>
        /// When on and at least one player is tracked, every tracked player's offset and yaw are
        /// overwritten each frame with groupOffset and groupYaw.
        /// </summary>
        [Tooltip("Colocated headsets move together (one shared offset and turn): the " +
                 "scene stays where it is for everyone in the room, and the people " +
                 "seen through passthrough stay where they are in it")]
        public bool groupMovement = true;
        [Tooltip("Group movement: only the host (lowest player slot in the room) steers, " +
                 "or every headset's sticks add up")]
        public GroupSteering groupSteering = GroupSteering.Host;
        /// <summary>
        /// Shared locomotion state, in the same frame as each player's own offset and yaw. Group
        /// yaw and offset also place the room portal through PlaceRoomPortalAt.
        /// </summary>
        private Vector3 groupOffset;
        private float groupYaw;
        /// <summary>
        /// Marks that the group state has been seeded. On the first frame of a group, the state is
        /// copied from the lowest tracked player's own offset and yaw, so turning the group on
        /// causes no jump.
        /// </summary>
        private bool groupActive;

        /// <summary>
        /// Guards the three pending lists that the receive thread fills. The Unity thread moves
        /// their contents into the matching ...Now buffers (or a fresh copy) under the lock and
        /// applies them after releasing it, so the network thread never waits on scene work.
        /// </summary>
        private readonly object teleportLock = new object();
        private readonly List<(SelriliaTrackedPlayer player, uint id, Vector3 scenePosition)> pendingTeleports =
            new List<(SelriliaTrackedPlayer, uint, Vector3)>();
        private readonly List<(SelriliaTrackedPlayer player, uint id, Vector3 scenePosition)> teleportsNow =
            new List<(SelriliaTrackedPlayer, uint, Vector3)>();
        private readonly List<(SelriliaTrackedPlayer player, string id)> pendingViewJumps =
            new List<(SelriliaTrackedPlayer, string)>();
        private readonly List<(SelriliaTrackedPlayer player, string id)> viewJumpsNow =
            new List<(SelriliaTrackedPlayer, string)>();

        /// <summary>
        /// walkInPortal is the commanded open state and portalPlaced records that a position
        /// exists. The portal counts as open only when both are set, and UpdateRoomPortal clears
        /// portalPlaced whenever walkInPortal is off.
        /// </summary>
        [Header("Walk-in portal")]
        public bool walkInPortal;
        /// <summary>
        /// In at-hand mode the portal is never placed automatically in front of the host. It waits
        /// for a fresh press of the host's right secondary button.
        /// </summary>
        public bool portalAtHand;
        public bool showRoomDebug;
        public float portalRadius = 1f;
        /// <summary>
        /// Network Distance commands are clamped to this range, so a requested 6 becomes 4 and a
        /// requested 0.2 becomes 0.5.
        /// </summary>
        public const float PortalDistanceMin = 0.5f;
        public const float PortalDistanceMax = 4f;
        public float portalDistance = 1f;
        /// <summary>
        /// When set, the portal closes once every tracked headset reports that it has crossed.
        /// </summary>
        [NonSerialized] public bool portalAutoClose = true;
        /// <summary>
        /// The host's secondary button state in the previous frame, used to detect a fresh press in
        /// UpdateRoomPortal.
        /// </summary>
        private bool hostBWas;
        private bool portalPlaced;
        /// <summary>
        /// True when portalCenter and portalHeading are in the shared anchor frame.
        /// UpdateRoomPortal then rotates and shifts them back into each anchored headset's own
        /// tracking frame before sending.
        /// </summary>
        private bool portalAnchored;
        private Vector3 portalCenter;
        private float portalHeading;
        /// <summary>
        /// Queued by the receive thread and applied by ApplyPortalCommands. Only entries from the
        /// current portal host take effect.
        /// </summary>
        private readonly List<(SelriliaTrackedPlayer player, byte kind, float value)> pendingPortalCommands =
            new List<(SelriliaTrackedPlayer, byte, float)>();

        /// <summary>Fires when the room portal's commanded state changes (app commands or network commands).</summary>
        public event Action PortalChanged;

        public bool RoomPortalOpen => walkInPortal && portalPlaced;

        /// <summary>
        /// Inverts the head mapping used in LateUpdate (scene = R(groupYaw) * pose + positionOffset
        /// + groupOffset) to turn a scene point into a pose-frame point. Example: with groupYaw 90,
        /// groupOffset (1,0,0), positionOffset zero and scene point (1,0,2), subtracting gives
        /// (0,0,2) and rotating by -90 gives (-2,0,0).
        /// </summary>
        public void PlaceRoomPortalAt(Vector3 scenePosition, float sceneYaw,
                                      float radius)
        {
            // Store the point in the server's own pose frame so the floor reveal
            // is identical on every headset. The locomotion offset and turn on
            // this machine do not move it.
            portalCenter = Quaternion.Euler(0f, -groupYaw, 0f)
                               * (scenePosition - positionOffset - groupOffset);
            portalHeading = sceneYaw - groupYaw;
            // A radius below 0.1 is raised to 0.1.
            portalRadius = Mathf.Max(0.1f, radius);
            var h = Host();
            // The stored point counts as anchored only while colocation is on and the lowest
            // tracked player currently sends an anchor. Host() returns null when nobody is
            // tracked, and the point is then unanchored.
            portalAnchored = colocation && h != null && h.LatestPacket.hasAnchor;
            // PortalChanged fires only when this call opens a closed portal or leaves at-hand
            // mode. Moving a portal that is already open in front placement raises no event.
            bool fired = !walkInPortal || portalAtHand;
            portalAtHand = false;
            walkInPortal = true;
            portalPlaced = true;
            if (fired)
                PortalChanged?.Invoke();
        }

        public void CloseRoomPortal()
        {
            // Closing a portal that is already closed does nothing and fires no event.
            if (!walkInPortal && !portalPlaced) return;
            walkInPortal = false;
            portalPlaced = false;
            PortalChanged?.Invoke();
        }

        /// <summary>
        /// Largest receive backlog in bytes seen since the last pose-age log. The receive thread
        /// raises it, and LateUpdate reads and resets it with Interlocked.Exchange every 2 s.
        /// </summary>
        private int maxQueuedBytes;

        /// <summary>
        /// Checked against the players dictionary only when an unknown id sends a non-control
        /// packet. A refused sender gets a pong carrying SlotServerFull.
        /// </summary>
        [Header("Players")]
        [Tooltip("Headsets served at once; extra ones are refused until a slot frees up")]
        [Range(1, 8)] public int maxPlayers = 4;
        /// <summary>
        /// Compared with Stopwatch seconds since the player's last accepted packet of any type, so
        /// pings alone keep a player connected.
        /// </summary>
        [Tooltip("A player whose tracking stops for this long leaves (its slot and view are freed)")]
        public float playerTimeoutSeconds = 5f;

        /// <summary>Connected headsets, ordered by slot. Read on the Unity thread.</summary>
        public IReadOnlyList<SelriliaTrackedPlayer> Players => playerList;

        /// <summary>The host player (slot 0), or null while it is not connected.</summary>
        public SelriliaTrackedPlayer PrimaryPlayer =>
            playerList.Count > 0 && playerList[0].Slot == 0
                ? playerList[0]
                : null;

        /// <summary>The player connected from that slot, or null.</summary>
        public SelriliaTrackedPlayer PlayerInSlot(int slot)
        {
            // Linear search of the snapshot that SyncPlayers builds, so a slot taken by the
            // receive thread shows here only after the next LateUpdate.
            foreach (var p in playerList)
                if (p.Slot == slot) return p;
            return null;
        }

        /// <summary>Latest tracking packet from the host client (slot 0).</summary>
        public VRTrackingPacket LatestPacket =>
            PrimaryPlayer != null ? PrimaryPlayer.LatestPacket : default;

        /// <summary>The stereo rig driven by the host's pose.</summary>
        public SelriliaStereoCameraRig MainRig
        {
            // Assigning a rig here replaces the lazy FindAnyObjectByType lookups in LateUpdate,
            // which run only while stereoRig is null.
            get => stereoRig;
            set => stereoRig = value;
        }

        /// <summary>
        /// Keyed by client id and touched only under packetLock. The receive thread adds players,
        /// and SyncPlayers removes the ones that time out.
        /// </summary>
        private readonly Dictionary<uint, SelriliaTrackedPlayer> players = new Dictionary<uint, SelriliaTrackedPlayer>();
        /// <summary>
        /// Players registered by the receive thread that SyncPlayers has not yet announced through
        /// PlayerJoined.
        /// </summary>
        private readonly List<SelriliaTrackedPlayer> joinedQueue = new List<SelriliaTrackedPlayer>();
        /// <summary>
        /// The Unity-thread snapshot, sorted by slot and rebuilt every LateUpdate. All per-frame
        /// logic reads this list, never the dictionary.
        /// </summary>
        private readonly List<SelriliaTrackedPlayer> playerList = new List<SelriliaTrackedPlayer>();
        /// <summary>
        /// Guards players, joinedQueue, packetCounter and each player's raw fields (latest,
        /// previous, packetsReceived, lastReceiveSeconds).
        /// </summary>
        private readonly object packetLock = new object();

        private SelriliaStereoCameraRig stereoRig;
        private UdpClient udpServer;
        private Thread receiveThread;
        /// <summary>
        /// Volatile because the worker polls it. StopServer clears it before closing the socket, so
        /// the worker can tell a shutdown from a transient socket error.
        /// </summary>
        private volatile bool isRunning;
        /// <summary>
        /// Motion packets counted since the last throughput sample. It is incremented and reset
        /// under packetLock.
        /// </summary>
        private uint packetCounter;
        private float lastFpsCheckTime;
        /// <summary>
        /// Found lazily. Its isVRControlled flag is held true while the slot-0 player is tracked
        /// and cleared when that player is not.
        /// </summary>
        private NebulaCameraFly nebulaFly;

        /// <summary>
        /// State of the legacy low-pass filter. The first tracked frame seeds it with the raw pose
        /// even in client-prediction mode, and hasInitializedFilter is never cleared afterwards.
        /// </summary>
        private Vector3 smoothedPredictedPos;
        private Quaternion smoothedPredictedRot = Quaternion.identity;
        private bool hasInitializedFilter;

        /// <summary>Largest clock offset accepted for a signed tracking packet: a
        /// captured packet replayed minutes later is automatically rejected.</summary>
        private const long TrackingMaxSkewMs = 10 * 60 * 1000;
        /// <summary>
        /// Rejections since the last warning. RejectPacket logs at most one warning every 5 s and
        /// then resets this count.
        /// </summary>
        private int rejectedPackets;
        private double nextRejectLog;
        /// <summary>
        /// Unscaled time of the next backlog and throughput log line, written every 2 s.
        /// </summary>
        private float nextPoseAgeLog;

        /// <summary>Fires on the Unity thread when a headset joins.</summary>
        public event Action<SelriliaTrackedPlayer> PlayerJoined;

        /// <summary>Fires on the Unity thread when a headset leaves or times out.</summary>
        public event Action<SelriliaTrackedPlayer> PlayerLeft;

        /// <summary>
        /// Reused buffers for one SyncPlayers call. They are filled under packetLock and drained
        /// after it, so PlayerJoined and PlayerLeft handlers never run while the lock is held.
        /// </summary>
        private readonly List<SelriliaTrackedPlayer> joinedNow = new List<SelriliaTrackedPlayer>();
        private readonly List<SelriliaTrackedPlayer> leftNow = new List<SelriliaTrackedPlayer>();

        /// <summary>
        /// Runs once after the first scene loads. Scenes whose names contain Client or Quest (in
        /// any case) are skipped, as is a scene that already has a receiver. Otherwise the
        /// component is added to the main camera, and OnEnable starts the server when that object
        /// is active.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoAttachServer()
        {
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            if (scene.IndexOf("Client", StringComparison.OrdinalIgnoreCase) >= 0 ||
                scene.IndexOf("Quest", StringComparison.OrdinalIgnoreCase) >= 0)
                return;
            if (FindAnyObjectByType<SelriliaVRServerReceiver>() != null)
                return;

            var cam = Camera.main;
            if (cam != null && cam.GetComponent<SelriliaVRServerReceiver>() == null)
            {
                var receiver = cam.gameObject.AddComponent<SelriliaVRServerReceiver>();
                receiver.targetHeadTransform = cam.transform;
                Debug.Log($"[SelriliaVRServerReceiver] Auto-attached to MainCamera in scene '{scene}' (UDP Port: {receiver.listenPort})");
            }
        }

        /// <summary>
        /// Fills only an empty head target. It tries a camera under this object first, then the
        /// main camera, and finally this object's own transform, so LateUpdate always has a head
        /// transform.
        /// </summary>
        private void Awake()
        {
            if (targetHeadTransform == null)
            {
                var cam = GetComponentInChildren<Camera>() ?? Camera.main;
                targetHeadTransform = cam != null ? cam.transform : transform;
            }
        }

        /// <summary>
        /// Enabling and disabling the component start and stop the listener, so disabling it frees
        /// the port.
        /// </summary>
        private void OnEnable() => StartServer();
        private void OnDisable() => StopServer();

        /// <summary>
        /// Loads the key before binding, so the first packet is already checked with the right
        /// settings. On any failure the socket is closed and isRunning stays false, so a later call
        /// can try again.
        /// </summary>
        public void StartServer()
        {
            if (isRunning) return;
            LoadTrackingKey();
            try
            {
                udpServer = new UdpClient();
                // The native host sets SO_REUSEADDR
                // before binding and ignores the Windows ICMP port-unreachable
                // reset; without them the Unity host failed at startup whenever a
                // previous instance still held the port (TIME_WAIT), and one stray
                // ICMP error killed the whole receive loop.
                udpServer.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udpServer.Client.Bind(new IPEndPoint(IPAddress.Any, listenPort));
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // This Windows-only control call is best effort: an exception is swallowed and
                    // the bind still counts as a success.
                    try { udpServer.Client.IOControl(unchecked((int)0x9800000C), new byte[4], null); }
                    catch (Exception) { /* not supported on this stack */ }
                }
                // Set before the thread starts, because the worker loop exits as soon as it reads
                // false.
                isRunning = true;
                isListening = true;

                // A background thread, so it never keeps the process alive at exit.
                receiveThread = new Thread(ReceiveWorker)
                {
                    Name = "SelriliaVRServerUdpReceiver",
                    IsBackground = true
                };
                receiveThread.Start();
                Debug.Log($"[SelriliaVRServerReceiver] Listening for Quest 3 tracking on UDP port {listenPort}");
            }
            catch (Exception e)
            {
                Debug.LogError($"[SelriliaVRServerReceiver] Failed to bind port {listenPort}: {e.Message}");
                isListening = false;
                udpServer?.Close();
                udpServer = null;
            }
        }

        /// <summary>
        /// Clears isRunning first and then closes the socket, so the blocked Receive throws and the
        /// worker leaves its loop. It waits at most 500 ms for the thread. A second call finds
        /// nothing left to close.
        /// </summary>
        public void StopServer()
        {
            isRunning = false;
            isListening = false;

            if (udpServer != null)
            {
                try { udpServer.Close(); }
                catch { /* already closed */ }
                udpServer = null;
            }
            if (receiveThread != null && receiveThread.IsAlive)
            {
                receiveThread.Join(500);
                receiveThread = null;
            }
        }

        /// <summary>The reassembly of one headset's in-flight scan upload.</summary>
        private readonly Dictionary<uint, SelriliaRoomScan.Assembly> roomScans =
            new Dictionary<uint, SelriliaRoomScan.Assembly>();
        /// <summary>Scans already finished: their re-sent chunks are
        /// acknowledged but never saved twice.</summary>
        private readonly HashSet<uint> roomScansDone = new HashSet<uint>();
        /// <summary>The newest signed packet taken from each client id: kept past its player,
        /// which a client that never registered or timed out has not.</summary>
        private readonly Dictionary<uint, (long unixMs, uint sequence)> acceptedStamps =
            new Dictionary<uint, (long unixMs, uint sequence)>();

        /// <summary>
        /// Handles one datagram per pass in a fixed order: parse and verify, filter by type,
        /// require a client id, and check clock skew. Then, under packetLock, it finds or registers
        /// the player, refuses a full server, enforces increasing stamps and records the packet.
        /// Outside the lock it serves library, thumbnail, room-scan, portal, library-command and
        /// teleport packets, each of which ends the pass. Only tracking and ping packets reach the
        /// pong at the end.
        /// </summary>
        private void ReceiveWorker()
        {
            // Reused across passes. Receive overwrites it with each datagram's sender.
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            // Pongs are serialized into the first buffer and chunked replies into the second. Both
            // are used only by this thread.
            byte[] responseBuffer = new byte[128];
            byte[] replyBuffer = new byte[1228];
            while (isRunning)
            {
                try
                {
                    if (udpServer == null) break;
                    // Blocks until a datagram arrives. Closing the socket in StopServer ends the
                    // wait with an exception.
                    byte[] data = udpServer.Receive(ref remote);
                    if (data == null || data.Length == 0) continue;

                    // Instantaneous size of the receive queue: the host shows this
                    // on its pose-age line.
                    int backlog = udpServer.Available;
                    // Keeps only the peak backlog, and LateUpdate logs and resets it.
                    if (backlog > maxQueuedBytes) maxQueuedBytes = backlog;

                    VRTrackingPacket packet;
                    long sentAt;
                    // A datagram that fails to parse or verify is counted and dropped without a
                    // reply.
                    if (!VRTrackingPacket.TryDeserialize(data, data.Length, out packet, out sentAt))
                    {
                        RejectPacket(remote, "bad signature or format");
                        continue;
                    }

                    bool motion = packet.packetType == VRTrackingPacket.PacketTypeTracking;
                    bool keepAlive = packet.packetType == VRTrackingPacket.PacketTypePing;
                    bool splatList = packet.packetType == VRTrackingPacket.PacketTypeLibraryRequest;
                    bool libraryCommand = packet.packetType == VRTrackingPacket.PacketTypeLibraryCommand;
                    bool teleport = packet.packetType == VRTrackingPacket.PacketTypeTeleport;
                    bool thumbRequest = packet.packetType == VRTrackingPacket.PacketTypeThumbRequest;
                    bool portalCommand = packet.packetType == VRTrackingPacket.PacketTypePortalCommand;
                    bool roomScan = packet.packetType == VRTrackingPacket.PacketTypeRoomScanChunk;
                    // Any other type, including pongs and other reply types, is dropped silently
                    // and does not count as a rejection.
                    if (!motion && !keepAlive && !splatList && !libraryCommand && !teleport
                        && !thumbRequest && !portalCommand && !roomScan)
                        continue;

                    // Id 0 never reaches the players or acceptedStamps dictionaries.
                    if (packet.clientId == 0)
                    {
                        // A current client always carries its boot id.
                        RejectPacket(remote, "missing client id");
                        continue;
                    }

                    // Freshness of signed packets; unsigned ones skip the check.
                    long skewMs = VRTrackingAuth.Enabled
                        ? VRTrackingAuth.NowUnixMs - sentAt
                        : 0L;
                    // With authentication off the skew is forced to 0, so unsigned packets always
                    // pass. With it on, the window is ±600000 ms: a packet stamped 11 minutes
                    // behind the server clock gives 660000 and is rejected whatever its sequence
                    // number.
                    if (Math.Abs(skewMs) > TrackingMaxSkewMs)
                    {
                        RejectPacket(remote, "stale timestamp (clock skew or replay)", skewMs);
                        continue;
                    }

                    SelriliaTrackedPlayer player;
                    ulong playerPackets;
                    // Registration, the capacity check, the stamp check and the player update
                    // share one lock, so SyncPlayers always sees a consistent player.
                    lock (packetLock)
                    {
                        if (!players.TryGetValue(packet.clientId, out player))
                        {
                            // Unknown id: control packets never register a player;
                            // capacity refuses new clients.
                            if (VRTrackingPacket.IsControl(packet.packetType))
                                player = null;
                            else if (players.Count >= maxPlayers)
                                player = null;
                            else
                            {
                                // New players take the lowest free slot, so after slot 1 leaves,
                                // the next newcomer gets 1 even while slot 3 is held. The join is
                                // queued, and SyncPlayers fires PlayerJoined on the Unity thread.
                                player = new SelriliaTrackedPlayer(packet.clientId, LowestFreeSlot(), remote);
                                players.Add(packet.clientId, player);
                                joinedQueue.Add(player);
                            }
                        }
                        // The refusal is a pong that echoes the request's sequence, timestamp and
                        // id with SlotServerFull as the slot. Control packets from unknown ids are
                        // not refused and continue with a null player.
                        if (player == null && !VRTrackingPacket.IsControl(packet.packetType))
                        {
                            RejectPacket(remote, $"server full ({maxPlayers} players)");
                            VRTrackingPacket resp = new VRTrackingPacket
                            {
                                packetType = VRTrackingPacket.PacketTypePong,
                                sequenceNumber = packet.sequenceNumber,
                                clientTimestamp = packet.clientTimestamp,
                                clientId = packet.clientId,
                                assignedSlot = VRTrackingPacket.SlotServerFull,
                            };
                            udpServer.Send(responseBuffer, resp.Serialize(responseBuffer), remote);
                            continue;
                        }
                        // After the full-server refusal and before any tracked
                        // state changes.
                        if (VRTrackingAuth.Enabled)
                        {
                            // The MAC proves authenticity; the timestamp and sequence
                            // number prove freshness. Equal timestamps fall back to
                            // the sequence number; a timestamp must never move
                            // backwards. Kept by client id, so that the control
                            // packets of a client without a player are checked too.
                            acceptedStamps.TryGetValue(packet.clientId, out var last);
                            // Example: after accepting (sentAt 1000, seq 5), a packet (1000, 5) or
                            // (999, 9) is rejected, while (1000, 6) or (1001, 0) is accepted. An
                            // id seen for the first time compares against (0, 0). The stamp is
                            // stored before any handling, so a packet that later does nothing
                            // still uses up its stamp.
                            if (sentAt < last.unixMs ||
                                (sentAt == last.unixMs
                                    && packet.sequenceNumber <= last.sequence))
                            {
                                RejectPacket(remote, "replayed or out-of-order", skewMs);
                                continue;
                            }
                            acceptedStamps[packet.clientId] = (sentAt, packet.sequenceNumber);
                        }
                        // Control packets from unregistered ids change no player state.
                        if (player == null)
                        {
                            playerPackets = 0;
                        }
                        else
                        {
                        // Every packet type updates the endpoint and the receive time, so a
                        // headset that changes address or only pings keeps its slot.
                        player.EndPoint = remote;
                        player.lastReceiveSeconds = NowSeconds();
                        if (motion)
                        {
                            // Only motion packets replace latest. The old latest becomes previous,
                            // which the legacy extrapolation uses as its second sample.
                            if (player.hasLatest)
                            {
                                player.previous = player.latest;
                                player.hasPrevious = true;
                            }
                            player.latest = packet;
                            player.hasLatest = true;
                            player.packetsReceived++;
                            packetCounter++;
                        }
                        playerPackets = player.packetsReceived;
                        }
                    }

                    // Logs whenever the player's motion count is exactly 1, and on each motion
                    // packet that brings the count to a multiple of 1200.
                    if (playerPackets == 1 || (playerPackets > 0 && playerPackets % 1200 == 0 && motion))
                        Debug.Log($"[SelriliaVRServerReceiver] Tracking from {player}: {playerPackets} packets (head {packet.headPose.rotation.eulerAngles})");

                    // Served to any sender, registered or not, as one LibraryState packet per
                    // encoded chunk. Each packet echoes the request's sequence, timestamp and
                    // client id.
                    if (splatList)
                    {
                        // Stream the current library inventory.
                        foreach (var chunk in SelriliaSplatLibrary.EncodedChunks)
                        {
                            var reply = new VRTrackingPacket
                            {
                                packetType = VRTrackingPacket.PacketTypeLibraryState,
                                sequenceNumber = packet.sequenceNumber,
                                clientTimestamp = packet.clientTimestamp,
                                clientId = packet.clientId,
                                control = chunk,
                                controlLength = chunk.Length,
                            };
                            int n = reply.Serialize(replyBuffer);
                            udpServer.Send(replyBuffer, n, remote);
                        }
                        continue;
                    }

                    // An undecodable request gets no reply at all. A valid one is answered with
                    // one ThumbChunk packet per chunk.
                    if (thumbRequest)
                    {
                        // Send the item's thumbnail as a stream of chunks.
                        if (SelriliaLibraryProtocol.TryDecodeThumbRequest(
                                packet.control, packet.controlLength,
                                out string thumbId, out uint rev))
                        {
                            foreach (var chunk in SelriliaSplatLibrary.ThumbChunks(thumbId))
                            {
                                var reply = new VRTrackingPacket
                                {
                                    packetType = VRTrackingPacket.PacketTypeThumbChunk,
                                    sequenceNumber = packet.sequenceNumber,
                                    clientTimestamp = packet.clientTimestamp,
                                    clientId = packet.clientId,
                                    control = chunk,
                                    controlLength = chunk.Length,
                                };
                                int n = reply.Serialize(replyBuffer);
                                udpServer.Send(replyBuffer, n, remote);
                            }
                        }
                        continue;
                    }

                    // Needs a registered player. Chunks from an unknown id, or with a header that
                    // does not decode, get no acknowledgement.
                    if (roomScan)
                    {
                        if (player != null && SelriliaRoomScan.TryDecodeChunk(packet.control, packet.controlLength,
                                out uint scanId, out int idx, out int count, out int offset, out int size))
                        {
                            // Reassemble; every datagram is acknowledged with the
                            // first missing chunk so the sender fills the list
                            // through whatever is lost. An already finished scan's
                            // re-sent chunks are acknowledged as complete and
                            // never written twice.
                            int next = count;
                            if (!roomScansDone.Contains(scanId))
                            {
                                // Keeps one assembly per client id. A chunk that names a different
                                // scan id or chunk count replaces it and discards the partial
                                // upload. roomScansDone is keyed by scan id alone and is never
                                // emptied here.
                                if (!roomScans.TryGetValue(packet.clientId, out var assembly)
                                    || assembly.id != scanId || assembly.Count != count)
                                    roomScans[packet.clientId] = assembly = new SelriliaRoomScan.Assembly(scanId, count);
                                assembly.Add(idx, packet.control, offset, size);
                                next = assembly.FirstMissing;
                                if (assembly.Complete)
                                {
                                    roomScans.Remove(packet.clientId);
                                    roomScansDone.Add(scanId);
                                    // The blob and the player's name are taken before the work
                                    // item is queued, so the pool thread uses no player or
                                    // assembly state.
                                    byte[] finished = assembly.Blob();
                                    string who = player.ToString();
                                    // Conversion writes a file; never on the
                                    // network worker thread.
                                    ThreadPool.QueueUserWorkItem(_ => SaveRoomScan(finished, who));
                                }
                            }
                            byte[] ack = SelriliaRoomScan.EncodeAck(scanId, next);
                            var reply = new VRTrackingPacket
                            {
                                packetType = VRTrackingPacket.PacketTypeRoomScanAck,
                                sequenceNumber = packet.sequenceNumber,
                                clientTimestamp = packet.clientTimestamp,
                                clientId = packet.clientId,
                                control = ack,
                                controlLength = ack.Length,
                            };
                            udpServer.Send(replyBuffer, reply.Serialize(replyBuffer), remote);
                        }
                        continue;
                    }

                    if (portalCommand)
                    {
                        // Applied on the Unity thread: placement reads the
                        // tracking data.
                        if (player != null
                            && SelriliaPortalCommand.TryDecode(packet.control, packet.controlLength,
                                    out byte kind, out float cmdValue))
                        {
                            lock (teleportLock)
                                pendingPortalCommands.Add((player, kind, cmdValue));
                        }
                        continue;
                    }

                    // Commands are forwarded even from unregistered ids, but only a registered
                    // player's Load queues a view jump.
                    if (libraryCommand)
                    {
                        // Clients manage the library; loading an item also moves
                        // the sender to that item's view.
                        if (SelriliaLibraryProtocol.TryDecodeCommand(
                                packet.control, packet.controlLength,
                                out var cmd, out string cmdId))
                        {
                            SelriliaSplatLibrary.EnqueueRemoteCommand(cmd, cmdId);
                            if (cmd == SelriliaLibraryProtocol.Command.Load && player != null)
                            {
                                lock (teleportLock)
                                    pendingViewJumps.Add((player, cmdId));
                            }
                        }
                        continue;
                    }

                    if (teleport)
                    {
                        // Teleport: applied on the Unity thread next frame.
                        if (player != null && SelriliaTeleport.TryDecode(
                                packet.control, packet.controlLength, out uint teleportId, out var at))
                        {
                            lock (teleportLock)
                                pendingTeleports.Add((player, teleportId, at));
                        }
                        continue;
                    }

                    // Only tracking and ping packets reach this point. The slot comes from the
                    // player, and the motion and portal fields are those the most recent
                    // LateUpdate computed for it. portalDistance is shared by all players.
                    VRTrackingPacket response = new VRTrackingPacket
                    {
                        packetType = VRTrackingPacket.PacketTypePong,
                        sequenceNumber = packet.sequenceNumber,
                        clientTimestamp = packet.clientTimestamp,
                        clientId = packet.clientId,
                        assignedSlot = player.Slot,
                        hasMotion = true,
                        motionLevel = player.motionLevel,
                        motionFlags = player.motionFlags,
                        hasPortal = true,
                        portalState = player.portalState,
                        portalPosition = player.portalPosition,
                        portalYaw = player.portalYaw,
                        portalRadius = player.portalRadius,
                        portalFlags = player.portalFlags,
                        portalDistance = portalDistance,
                    };
                    int length = response.Serialize(responseBuffer);
                    udpServer.Send(responseBuffer, length, remote);
                }
                catch (SocketException e)
                {
                    // Windows reports an ICMP port-unreachable (a sender that went
                    // away) as a receive error on a UDP socket; the socket keeps
                    // listening, so that is not a reason to stop the server.
                    if (!isRunning || udpServer == null) break;
                    Debug.LogWarning($"[SelriliaVRServerReceiver] Receive error ({e.SocketErrorCode}), still listening");
                }
                catch (Exception e)
                {
                    // Any other error is logged and the loop goes on. After shutdown such errors
                    // are dropped silently.
                    if (isRunning)
                        Debug.LogWarning($"[SelriliaVRServerReceiver] Receive error: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Monotonic seconds from Stopwatch. The receive thread stamps lastReceiveSeconds with it
        /// and SyncPlayers compares against it, so both threads use the same clock.
        /// </summary>
        private static double NowSeconds() =>
            (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;

        /// <summary>
        /// Called under packetLock. It scans slots upward and returns the first one no player
        /// holds, so with slots 0 and 2 taken it returns 1. The loop always ends, because at most
        /// players.Count slots can be taken.
        /// </summary>
        private int LowestFreeSlot()
        {
            for (int slot = 0; ; slot++)
            {
                bool taken = false;
                foreach (var p in players.Values)
                    if (p.Slot == slot) { taken = true; break; }
                if (!taken) return slot;
            }
        }

        /// <summary>
        /// Counts every rejection but warns at most once per 5 s. The warning gives the count since
        /// the last warning, the latest sender and reason, the clock offset when it is nonzero, and
        /// a note when no key is loaded.
        /// </summary>
        private void RejectPacket(IPEndPoint from, string reason, long skewMs = 0)
        {
            rejectedPackets++;
            double now = NowSeconds();
            if (now < nextRejectLog) return;
            nextRejectLog = now + 5.0;
            Debug.LogWarning($"[SelriliaVRServerReceiver] Rejected {rejectedPackets} tracking packet(s), " +
                             $"last from {from}: {reason}"
                             + (skewMs != 0 ? $" (clock offset {skewMs} ms)" : "")
                             + (VRTrackingAuth.Enabled ? "" : " — this server has no tracking key, signed clients are refused"));
            rejectedPackets = 0;
        }

        /// <summary>Resolves "--selrilia-no-coloc" and the tracking key file and
        /// arms VRTrackingAuth.</summary>
        private void LoadTrackingKey()
        {
            // Each StartServer re-reads the command line. The flag can only switch colocation off.
            foreach (var arg in Environment.GetCommandLineArgs())
                if (arg == "--selrilia-no-coloc") colocation = false;
            string keyFile = SelriliaControllerHost.TrackingKeyFile;
            if (keyFile != null)
            {
                try
                {
                    // The whole file text is handed to SetKeyHex. A false result is logged as an
                    // invalid key, and an unreadable file as a read error.
                    if (VRTrackingAuth.SetKeyHex(File.ReadAllText(keyFile)))
                        Debug.Log("[SelriliaVRServerReceiver] Tracking authentication ON (HMAC-SHA256, 10 min clock window, strictly increasing)");
                    else
                        Debug.LogError($"[SelriliaVRServerReceiver] Invalid tracking key in {keyFile} (expected 64 hex characters)");
                }
                catch (Exception e)
                {
                    Debug.LogError($"[SelriliaVRServerReceiver] Cannot read tracking key file {keyFile}: {e.Message}");
                }
            }
            else
            {
                Debug.LogWarning("[SelriliaVRServerReceiver] Tracking authentication OFF: anyone reaching UDP port 7777 can drive the camera. Use --selrilia-tracking-key-file outside a trusted LAN.");
            }
        }

        /// <summary>
        /// Runs after every script's Update, so the poses written here are the newest the frame
        /// renders. The order matters: snapshot, anchor conversion, stick locomotion, teleports and
        /// view jumps, portal, per-player head poses and feedback, then the host's transforms.
        /// </summary>
        private void LateUpdate()
        {
            // Throughput counter.
            if (Time.unscaledTime - lastFpsCheckTime >= 1.0f)
            {
                // Under the lock that the receive thread counts under, so no count is lost.
                lock (packetLock)
                {
                    // Example: 95 motion packets counted over 1.05 s give about 90.5 packets/s.
                    packetsPerSecond = packetCounter / (Time.unscaledTime - lastFpsCheckTime);
                    packetCounter = 0;
                }
                lastFpsCheckTime = Time.unscaledTime;
            }

            // Pick up joins and time out silent clients.
            SyncPlayers(out var primaryPrevious, out bool primaryHasPrevious);

            connectedPlayers = playerList.Count;

            if (Time.unscaledTime >= nextPoseAgeLog)
            {
                // Reading maxQueuedBytes with Interlocked.Exchange resets the peak for the next 2
                // s window.
                nextPoseAgeLog = Time.unscaledTime + 2.0f;
                // UDP receive backlog in bytes.
                Debug.Log($"[SelriliaPoseAge] UDP backlog max {Interlocked.Exchange(ref maxQueuedBytes, 0)} bytes " +
                          $"(~{packetsPerSecond:F0} packets/s)");
            }

            // Anchor frame transform for colocated headsets (re-express poses
            // relative to the shared room anchor before anything else).
            foreach (var player in playerList)
            {
                // Players without a motion packet yet are skipped in every per-player step below.
                if (!player.HasPose) continue;
                var packet = player.LatestPacket;
                // An anchorless packet counts as id 0, so a line is logged only when a player
                // gains, loses or changes its anchor.
                uint loggedId = packet.hasAnchor ? packet.anchorId : 0;
                if (loggedId != player.loggedAnchorId)
                {
                    player.loggedAnchorId = loggedId;
                    Debug.Log($"[SelriliaColoc] {player} " +
                              (packet.hasAnchor
                                  ? $"colocated: anchor {loggedId:X8} at {packet.anchorPosition} yaw {packet.anchorYaw:F1}"
                                  : "not colocated (own tracking space)"));
                }
                if (colocation && packet.hasAnchor)
                {
                    // The converted pose is written only to the snapshot, not to the raw latest
                    // packet, so each frame converts a fresh copy exactly once. The host's
                    // previous packet is converted too, so the legacy extrapolation compares two
                    // poses in the same frame.
                    ToAnchorFrame(ref packet);
                    player.LatestPacket = packet;
                    if (player.Slot == 0 && primaryHasPrevious && primaryPrevious.hasAnchor)
                        ToAnchorFrame(ref primaryPrevious);
                }
            }

            // Locomotion (rig offset + snap turn). Group movement: colocated
            // headsets move together around one shared offset and turn. The
            // host (lowest slot) steers; with GroupSteering.Everyone every
            // headset's sticks add up.
            bool needGroup = enableLocomotion && groupMovement;
            // playerList is sorted by slot, so this finds the lowest-slot tracked player. It stays
            // null when locomotion or group movement is off, and every later step treats null as
            // "each player moves alone".
            SelriliaTrackedPlayer groupAnchor = null;
            if (needGroup)
                foreach (var p in playerList)
                    if (p.HasPose) { groupAnchor = p; break; }
            if (groupAnchor != null)
            {
                // Seeds the group from its anchor's own state, so switching group movement on does
                // not move anyone.
                if (!groupActive)
                {
                    groupActive = true;
                    groupOffset = groupAnchor.locomotionOffset;
                    groupYaw = groupAnchor.locomotionYaw;
                }
                foreach (var p in playerList)
                {
                    // With Host steering, only groupAnchor's sticks move the group. With Everyone,
                    // each tracked player's input is applied in turn to the same offset and yaw,
                    // so two players pushing forward at full stick move the group at twice
                    // locomotionSpeed.
                    if (p.HasPose && (p == groupAnchor || groupSteering != GroupSteering.Host))
                    {
                        var packet = p.LatestPacket;
                        UpdateLocomotion(p, packet, packet.headPose.position,
                                         packet.headPose.rotation, ref groupOffset,
                                         ref groupYaw, ref p.snapTurnArmed);
                    }
                }
            }
            else
            {
                // Players keep the last group offset and yaw they were given, so ending the group
                // causes no jump. The next group seeds itself again.
                groupActive = false;
            }

            // Teleports and view jumps run after stick movement and before the per-player copy
            // below, so their effect shows in this same frame.
            ApplyTeleports(groupAnchor);
            UpdateRoomPortal(groupAnchor);

            foreach (var player in playerList)
            {
                if (!player.HasPose) continue;
                var packet = player.LatestPacket;
                if (groupAnchor != null)
                {
                    player.locomotionOffset = groupOffset;
                    player.locomotionYaw = groupYaw;
                }
                else
                {
                    UpdateLocomotion(player, packet, packet.headPose.position,
                                     packet.headPose.rotation, ref player.locomotionOffset,
                                     ref player.locomotionYaw, ref player.snapTurnArmed);
                }
                // Head pose in scene space: rotate by the locomotion yaw, then add positionOffset
                // and the locomotion offset. Example: yaw 90, pose (0,1.7,1) and zero offsets give
                // (1,1.7,0).
                var yaw = Quaternion.Euler(0, player.locomotionYaw, 0);
                player.HeadPosition = yaw * packet.headPose.position + positionOffset + player.locomotionOffset;
                player.HeadRotation = yaw * packet.headPose.rotation;
                // Runs after this frame's offset is final, so the motion level compares final
                // offsets from frame to frame.
                UpdateMotionFeedback(player, groupAnchor);
            }

            var primaryPlayer = PrimaryPlayer;
            connectedClientEndPoint = primaryPlayer?.EndPoint?.ToString();

            // Only the slot-0 player drives the scene transforms. While slot 0 is free, other
            // headsets still update their own player records, but nothing below runs.
            if (primaryPlayer == null || !primaryPlayer.HasPose)
            {
                // With no headset tracked, the nebula camera drifts again.
                if (nebulaFly != null) nebulaFly.isVRControlled = false;
                return;
            }

            VRTrackingPacket activeData = primaryPlayer.LatestPacket;

            // Per-client stereo render branch from the Quest's ClientWantsDepth
            // button bit.
            if (stereoRig == null)
                stereoRig = FindAnyObjectByType<SelriliaStereoCameraRig>();
            // The stereo rig's depth setting follows a button bit in the host's left controller
            // state, re-read every frame.
            if (stereoRig != null)
                stereoRig.SetClientWantsDepth(activeData.leftController.HasButton(VRButtonFlags.ClientWantsDepth));

            // Disable autonomous Nebula camera fly motion while direct VR tracking is active
            if (nebulaFly == null)
                nebulaFly = FindAnyObjectByType<NebulaCameraFly>();
            if (nebulaFly != null)
                nebulaFly.isVRControlled = true;

            // Starts from the snapshot pose: in the anchor frame when colocated, and before
            // locomotion yaw and offset.
            Vector3 predictedLocalPos = activeData.headPose.position;
            Quaternion predictedLocalRot = activeData.headPose.rotation;

            if (clientPredictionAndTimewarp)
            {
                // Client-predicted mode: the PC draws EXACTLY the pose the Quest
                // estimated for this display frame. No server-side extrapolation
                // (that would extrapolate twice and over-predict) and no
                // smoothing (both would fight the client's own prediction).
                if (stereoRig == null && targetHeadTransform != null)
                {
                    stereoRig = targetHeadTransform.GetComponentInChildren<SelriliaStereoCameraRig>();
                    if (stereoRig == null)
                        stereoRig = FindAnyObjectByType<SelriliaStereoCameraRig>();
                }
                if (stereoRig != null)
                    stereoRig.currentPoseTag = (int)(activeData.sequenceNumber & 63);
            }
            else if (enablePrediction && primaryHasPrevious && predictionMs > 0.01f)
            {
                // Legacy server-side constant-velocity extrapolation from the
                // last two host packets.
                VRTrackingPacket previous = primaryPrevious;
                // The clientTimestamp difference is used as seconds. Only gaps between 2 ms and
                // 100 ms are extrapolated, and other gaps draw the pose as received.
                double dt = activeData.clientTimestamp - previous.clientTimestamp;
                if (dt > 0.002 && dt < 0.1)
                {
                    float lookahead = predictionMs / 1000f;
                    Quaternion deltaRot = predictedLocalRot * Quaternion.Inverse(previous.headPose.rotation);
                    deltaRot.ToAngleAxis(out float angle, out Vector3 axis);
                    // ToAngleAxis returns 0..360, and angles above 180 are read as the shorter
                    // turn the other way: 350 becomes -10.
                    if (angle > 180f) angle -= 360f;
                    if (Mathf.Abs(angle) > 0.0005f && axis.sqrMagnitude > 0.001f)
                    {
                        axis.Normalize();
                        // The angular rate is clamped to ±360 deg/s and applied over the
                        // lookahead. For example, 1 deg in 11 ms is about 91 deg/s, which at 35 ms
                        // adds about 3.2 deg.
                        predictedLocalRot = Quaternion.AngleAxis(
                            Mathf.Clamp(angle / (float)dt, -360f, 360f) * lookahead, axis) * predictedLocalRot;
                    }
                    Vector3 velocity = (predictedLocalPos - previous.headPose.position) / (float)dt;
                    // Velocity is capped at 3.5 m/s before extrapolating, so one noisy sample
                    // moves the head by at most 0.1225 m at 35 ms.
                    velocity = Vector3.ClampMagnitude(velocity, 3.5f);
                    predictedLocalPos += velocity * lookahead;
                }
            }

            // The first tracked frame seeds the filter with the unfiltered pose, so smoothing
            // never starts from the origin.
            if (!hasInitializedFilter)
            {
                smoothedPredictedPos = predictedLocalPos;
                smoothedPredictedRot = predictedLocalRot;
                hasInitializedFilter = true;
            }
            else if (!clientPredictionAndTimewarp && smoothingFactor > 0.001f)
            {
                // Example: smoothingFactor 0.1 gives t = 0.9, so a 10 cm jump moves the drawn pose
                // 9 cm this frame.
                float t = Mathf.Clamp01(1.0f - smoothingFactor);
                smoothedPredictedPos = Vector3.Lerp(smoothedPredictedPos, predictedLocalPos, t);
                smoothedPredictedRot = Quaternion.Slerp(smoothedPredictedRot, predictedLocalRot, t);

                predictedLocalPos = smoothedPredictedPos;
                predictedLocalRot = smoothedPredictedRot;
            }

            // Host locomotion: turn and offset
            Quaternion playerYaw = Quaternion.Euler(0f, primaryPlayer.locomotionYaw, 0f);
            // The host's yaw and offset may be group values copied earlier in this frame.
            Vector3 playerOffset = primaryPlayer.locomotionOffset;

            // Apply to target head transform
            if (targetHeadTransform != null)
            {
                if (applyPosition)
                {
                    // Uses the same mapping as player.HeadPosition, but from the pose after any
                    // extrapolation and smoothing.
                    targetHeadTransform.localPosition = playerYaw * predictedLocalPos + positionOffset + playerOffset;
                }
                if (applyRotation)
                {
                    targetHeadTransform.localRotation = playerYaw * predictedLocalRot;
                }
            }

            // Apply to left controller
            if (targetLeftController != null && activeData.leftController.isTracked)
            {
                // Controllers use the snapshot pose with no extrapolation or smoothing. An
                // untracked controller keeps its last transform.
                targetLeftController.localPosition = playerYaw * activeData.leftController.position + playerOffset;
                targetLeftController.localRotation = playerYaw * activeData.leftController.rotation;
            }

            // Apply to right controller
            if (targetRightController != null && activeData.rightController.isTracked)
            {
                targetRightController.localPosition = playerYaw * activeData.rightController.position + playerOffset;
                targetRightController.localRotation = playerYaw * activeData.rightController.rotation;
            }
        }

        /// <summary>
        /// Picks up new players and removes players whose tracking has been
        /// silent long enough: their slot is freed, joiners and leavers fire on
        /// the Unity thread, and the primary player's previous packet is
        /// returned for server-side prediction.
        /// </summary>
        private void SyncPlayers(out VRTrackingPacket primaryPrevious, out bool primaryHasPrevious)
        {
            // The clocks are read before the lock, and the buffers are reused from the previous
            // frame.
            joinedNow.Clear();
            leftNow.Clear();
            double nowSeconds = NowSeconds();

            lock (packetLock)
            {
                joinedNow.AddRange(joinedQueue);
                joinedQueue.Clear();

                // A player times out when the Stopwatch time since its last accepted packet
                // exceeds playerTimeoutSeconds. Its slot becomes free for LowestFreeSlot at once.
                foreach (var player in players.Values)
                    if (nowSeconds - player.lastReceiveSeconds > playerTimeoutSeconds)
                        leftNow.Add(player);
                foreach (var player in leftNow)
                    players.Remove(player.ClientId);

                playerList.Clear();
                foreach (var player in players.Values)
                {
                    // Copies the raw fields that the receive thread writes into the fields the
                    // Unity thread reads, so each frame works on one consistent packet per player.
                    player.LatestPacket = player.latest;
                    player.HasPose = player.hasLatest;
                    player.PacketsReceived = player.packetsReceived;
                    playerList.Add(player);
                }
                playerList.Sort((a, b) => a.Slot.CompareTo(b.Slot));

                // The previous packet comes from the lowest-slot player. It is only used when that
                // player is also slot 0, because LateUpdate returns earlier otherwise.
                var primary = playerList.Count > 0 ? playerList[0] : null;
                primaryPrevious = primary != null ? primary.previous : default;
                primaryHasPrevious = primary != null && primary.hasPrevious;
            }

            // A player that joined and left within one frame fires neither event.
            foreach (var player in leftNow)
            {
                // PlayerLeft fires before PlayerJoined within one frame.
                if (joinedNow.Remove(player)) continue;
                Debug.Log($"[SelriliaVRServerReceiver] {player} left (no tracking for {playerTimeoutSeconds:F0} s)");
                PlayerLeft?.Invoke(player);
            }
            foreach (var player in joinedNow)
            {
                Debug.Log($"[SelriliaVRServerReceiver] {player} joined ({playerList.Count}/{maxPlayers} players)");
                PlayerJoined?.Invoke(player);
            }
        }

        /// <summary>Fires when a room scan is saved; the argument is the
        /// library handle of the saved scene ("rooms/room-scan-....glb").</summary>
        public static event Action<string> RoomScanSaved;

        /// <summary>The most recent room scan's library handle.</summary>
        public static string LastRoomScan { get; private set; }

        // Writes the assembled scan into the library folder's rooms/ subfolder
        // as a .glb named after the scan's anchor id, then rescans the library.
        private static void SaveRoomScan(byte[] blob, string who)
        {
            // Runs on a thread-pool thread, so LastRoomScan is set and RoomScanSaved is raised off
            // the Unity thread.
            try
            {
                if (!SelriliaRoomScan.TryToGlb(blob, out byte[] glb, out uint anchorId,
                                            out int vertexCount, out int triangleCount))
                {
                    Debug.LogWarning($"[SelriliaRoomScan] scan from {who} not understood ({blob.Length} bytes)");
                    return;
                }
                string folder = SelriliaSplatLibrary.Instance != null ? SelriliaSplatLibrary.Instance.Folder : null;
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    Debug.LogWarning("[SelriliaRoomScan] no library folder: the room scan was not saved");
                    return;
                }
                // Named after the anchor id, so a new scan of the same anchored room replaces the
                // earlier file.
                string handle = $"rooms/room-scan-{anchorId:X8}.glb";
                string path = Path.Combine(folder, "rooms", $"room-scan-{anchorId:X8}.glb");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Written to a .part file and then moved into place, so the library never finds a
                // half-written .glb. An existing file is deleted just before the move.
                string temp = path + ".part";
                File.WriteAllBytes(temp, glb);
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                LastRoomScan = handle;
                Debug.Log($"[SelriliaRoomScan] room scan from {who}: {vertexCount} vertices, {triangleCount} triangles, anchor {anchorId:X8} -> {path}");
                // Pull it into the roster now rather than on the next change
                // notification.
                SelriliaSplatLibrary.Instance?.Rescan();
                RoomScanSaved?.Invoke(handle);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SelriliaRoomScan] saving the room scan failed: " + e.Message);
            }
        }

        /// <summary>Re-expresses a packet's poses relative to its room anchor so every colocated
        /// headset produces poses in the same, shared reference frame (rotated
        /// by the anchor's yaw, translated horizontally by its X/Z).</summary>
        private static void ToAnchorFrame(ref VRTrackingPacket packet)
        {
            // Only the anchor's X and Z are subtracted, so heights stay relative to each headset's
            // own floor. Example: an anchor at (2,0.5,3) with yaw 90 and a head at (3,1.7,3) give
            // (1,1.7,0) after subtracting, then (0,1.7,1) after rotating by -90. Untracked
            // controllers are left unchanged.
            Quaternion inv = Quaternion.Euler(0f, -packet.anchorYaw, 0f);
            Vector3 anchorXz = new Vector3(packet.anchorPosition.x, 0f, packet.anchorPosition.z);
            packet.headPose.position = inv * (packet.headPose.position - anchorXz);
            packet.headPose.rotation = inv * packet.headPose.rotation;
            if (packet.leftController.isTracked)
            {
                packet.leftController.position = inv * (packet.leftController.position - anchorXz);
                packet.leftController.rotation = inv * packet.leftController.rotation;
            }
            if (packet.rightController.isTracked)
            {
                packet.rightController.position = inv * (packet.rightController.position - anchorXz);
                packet.rightController.rotation = inv * packet.rightController.rotation;
            }
        }

        /// <summary>
        /// Without a group (host null), every player moves itself. In a group, only the host moves
        /// it unless steering is Everyone. Locomotion off blocks every move, teleports and view
        /// jumps included.
        /// </summary>
        private bool CanMove(SelriliaTrackedPlayer p, SelriliaTrackedPlayer host)
        {
            if (!enableLocomotion) return false;
            if (host == null) return true;
            return p == host || groupSteering == GroupSteering.Everyone;
        }

        /// <summary>Moves teleported headsets to the received scene point: the rig
        /// offset absorbs the tracked-pose difference (group-wide while a group
        /// is active). A teleport id is applied only once.</summary>
        private void ApplyTeleports(SelriliaTrackedPlayer host)
        {
            // Drains the queue under teleportLock and applies it outside the lock.
            teleportsNow.Clear();
            lock (teleportLock)
            {
                teleportsNow.AddRange(pendingTeleports);
                pendingTeleports.Clear();
            }
            foreach (var (player, id, scenePosition) in teleportsNow)
            {
                // A resent teleport with the same id is applied only once. Players without a pose
                // yet drop their request.
                if (!player.HasPose || id == player.lastTeleportId) continue;
                // A player that left after its packet was queued is skipped.
                if (!playerList.Contains(player)) continue;
                // The id is used up before the permission check, so a refused teleport is not
                // retried later.
                player.lastTeleportId = id;
                if (!CanMove(player, host)) continue;

                // Only the copy's head position matters. The target replaces it and goes through
                // ToAnchorFrame like a received pose, so it ends up in the same frame as the
                // already-converted current pose. Marking the controllers untracked stops
                // ToAnchorFrame from converting them a second time.
                VRTrackingPacket before = player.LatestPacket;
                VRTrackingPacket packet = before;
                packet.headPose.position = scenePosition;
                packet.leftController.isTracked = false;
                packet.rightController.isTracked = false;
                bool shared = host != null;
                if (colocation && before.hasAnchor) ToAnchorFrame(ref packet);
                float yaw = shared ? groupYaw : player.locomotionYaw;
                // The delta is rotated by the relevant yaw into scene space, and its height is
                // dropped, so teleports stay horizontal. Example: yaw 0, head at (0,1.7,0) and
                // target (3,0,4) add (3,0,4) to the offset and log 5.0 m.
                Vector3 offsetDelta = Quaternion.Euler(0, yaw, 0)
                                      * (packet.headPose.position - before.headPose.position);
                offsetDelta.y = 0;
                if (shared) groupOffset += offsetDelta;
                else player.locomotionOffset += offsetDelta;
                Debug.Log($"[SelriliaLoco] {player} teleported {offsetDelta.magnitude:F1} m" + (shared ? " (group)" : ""));
            }

            // View jumps run after teleports, so a jump queued in the same frame wins.
            ApplyViewJumps(host);
        }

        /// <summary>
        /// Anchors the walk-in portal portalDistance ahead of the host's view,
        /// at floor level.
        /// </summary>
        public void PlaceRoomPortal()
        {
            // Uses the lowest-slot tracked player, as Host() does, and does nothing without one.
            // It works in that player's pose frame (the anchor frame when colocated), which is the
            // frame UpdateRoomPortal expects for portalCenter. It neither opens the portal nor
            // fires PortalChanged.
            SelriliaTrackedPlayer host = null;
            foreach (var p in playerList)
                if (p.HasPose && (host == null || p.Slot < host.Slot)) host = p;
            if (host == null) return;

            var packet = host.LatestPacket;
            Vector3 view = packet.headPose.rotation * Vector3.forward;
            // The gaze is flattened onto the floor. A straight up or down gaze leaves no
            // direction, so world forward is used.
            view.y = 0;
            if (view.sqrMagnitude < 0.0001f) view = Vector3.forward;
            view.Normalize();
            portalCenter = packet.headPose.position + view * portalDistance;
            // The centre sits portalRadius above a floor taken as 1.6 m below the head.
            portalCenter.y = packet.headPose.position.y - 1.6f + portalRadius;   // floor level
            // The heading is measured from +Z toward +X: a view along (1,0,0) gives 90, and a view
            // along (0,0,1) gives 0.
            portalHeading = Mathf.Atan2(view.x, view.z) * Mathf.Rad2Deg;
            portalAnchored = colocation && packet.hasAnchor;
            portalPlaced = true;
            Debug.Log($"[SelriliaPortal] placed {portalDistance:F1} m in front of {host}"
                + (portalAnchored ? " (room anchor)" : ""));
        }

        /// <summary>
        /// Places the portal at the host's right hand, at floor level, heading
        /// along the head-to-hand direction (or the gaze when the hand is close
        /// to the head). Returns false without the host's hand tracked.
        /// </summary>
        public bool PlaceRoomPortalAtHand()
        {
            // Does not set walkInPortal or fire PortalChanged; callers do.
            SelriliaTrackedPlayer host = Host();
            if (host == null) return false;
            var packet = host.LatestPacket;
            if (!packet.rightController.isTracked) return false;

            Vector3 hand = packet.rightController.position;
            Vector3 axis = hand - packet.headPose.position;
            axis.y = 0;
            // A hand within 0.2 m of the head horizontally (0.04 squared) gives no usable
            // direction, so the gaze is used. A vertical gaze falls back to world forward.
            if (axis.sqrMagnitude < 0.04f) axis = packet.headPose.rotation * Vector3.forward;
            axis.y = 0;
            if (axis.sqrMagnitude < 0.0001f) axis = Vector3.forward;
            axis.Normalize();

            // The centre takes the hand's X and Z and the same floor height rule as
            // PlaceRoomPortal.
            portalCenter = new Vector3(hand.x,
                                       packet.headPose.position.y - 1.6f + portalRadius,   // floor level
                                       hand.z);
            portalHeading = Mathf.Atan2(axis.x, axis.z) * Mathf.Rad2Deg;
            portalAnchored = colocation && packet.hasAnchor;
            portalPlaced = true;
            Debug.Log($"[SelriliaPortal] placed at the right hand of {host}"
                + (portalAnchored ? " (room anchor)" : ""));
            return true;
        }

        /// <summary>The tracked player with the lowest slot, or null.</summary>
        private SelriliaTrackedPlayer Host()
        {
            // Unlike PrimaryPlayer, which requires slot 0, this picks the lowest slot that has a
            // pose.
            SelriliaTrackedPlayer host = null;
            foreach (var p in playerList)
                if (p.HasPose && (host == null || p.Slot < host.Slot)) host = p;
            return host;
        }

        /// <summary>
        /// Applies portal commands from network players, on the Unity thread.
        /// Only the host (lowest slot) commands the room portal; changes fire
        /// PortalChanged.
        /// </summary>
        private void ApplyPortalCommands(SelriliaTrackedPlayer portalHost)
        {
            // Returns early without allocating when the queue is empty. Otherwise it copies the
            // queue into a fresh list under teleportLock.
            List<(SelriliaTrackedPlayer player, byte kind, float value)> commands;
            lock (teleportLock)
            {
                if (pendingPortalCommands.Count == 0) return;
                commands = new List<(SelriliaTrackedPlayer, byte, float)>(pendingPortalCommands);
                pendingPortalCommands.Clear();
            }
            bool changed = false;
            foreach (var (player, kind, value) in commands)
            {
                // Commands from anyone but the lowest-slot tracked player are dropped, which means
                // all commands while no player is tracked.
                if (player != portalHost) continue;   // host-only
                // 1: toggle off/on; 2: at-hand placement; 3: distance;
                // 4: open now (place, or replace the hand placement).
                switch (kind)
                {
                    case SelriliaPortalCommand.Enable:
                        // Turning the portal off also drops its placement. Turning it on leaves
                        // placement to UpdateRoomPortal.
                        walkInPortal = value > 0.5f;
                        if (!walkInPortal) portalPlaced = false;
                        break;
                    case SelriliaPortalCommand.AtHand:
                        portalAtHand = value > 0.5f;
                        break;
                    case SelriliaPortalCommand.Distance:
                        // Example: a value of 6 becomes 4. In at-hand mode only the distance is
                        // stored, and the next front placement uses it.
                        portalDistance = Mathf.Clamp(value, PortalDistanceMin, PortalDistanceMax);
                        // Moves the commanded placement without reopening a
                        // closed portal.
                        if (walkInPortal && !portalAtHand) PlaceRoomPortal();
                        break;
                    case SelriliaPortalCommand.Place:
                        walkInPortal = true;
                        // Opens the portal and places it at once. With the hand untracked, at-hand
                        // placement fails, and UpdateRoomPortal later clears the open state only
                        // if the portal is still unplaced and closed.
                        if (portalAtHand) PlaceRoomPortalAtHand();
                        else PlaceRoomPortal();
                        break;
                }
                // Every accepted host command counts as a change, so PortalChanged fires once per
                // batch even if no value actually changed.
                changed = true;
                Debug.Log($"[SelriliaPortal] {player}: command {kind} {value:F2}");
            }
            if (changed) PortalChanged?.Invoke();
        }

        // Publishes the portal state in every headset's answer; the hand
        // placement comes from the host's right controller secondary button.
        private void UpdateRoomPortal(SelriliaTrackedPlayer host)
        {
            // Queued commands are applied first, so this frame's flags already reflect them.
            var portalHost = Host();
            ApplyPortalCommands(portalHost);
            bool b = portalHost != null && portalHost.LatestPacket.rightController.isTracked
                && portalHost.LatestPacket.rightController.HasButton(VRButtonFlags.SecondaryButton);
            // The order of the conditions matters. PlaceRoomPortalAtHand runs only on a fresh
            // press in at-hand mode, and the event fires only when that placement opened a closed
            // portal. A press while the portal is open only moves it.
            if (portalAtHand && b && !hostBWas && PlaceRoomPortalAtHand() && !walkInPortal)
            {
                walkInPortal = true;
                PortalChanged?.Invoke();
            }
            hostBWas = b;

            // Front placement happens once per opening. After that, portalPlaced stops it from
            // following the host's gaze.
            if (walkInPortal && !portalPlaced && !portalAtHand) PlaceRoomPortal();

            bool open = walkInPortal && portalPlaced;
            if (open)
            {
                // Once every tracked headset reports it went through the
                // portal, close it for everyone.
                int total = 0, through = 0;
                foreach (var p in playerList)
                {
                    if (!p.HasPose) continue;
                    total++;
                    // Counts only tracked headsets, and a headset counts as through only when its
                    // status carries the crossed flag.
                    if (p.LatestPacket.hasStatus && (p.LatestPacket.statusFlags & VRTrackingPacket.StatusPortalCrossed) != 0)
                        through++;
                }
                // Needs at least one tracked headset, and every tracked headset must report the
                // crossing.
                if (total > 0 && through == total && portalAutoClose)
                {
                    walkInPortal = false;
                    portalPlaced = false;
                    open = false;
                    Debug.Log($"[SelriliaPortal] all {total} headset(s) through: closed");
                    PortalChanged?.Invoke();
                }
            }
            // Keeps the rule that a closed portal has no placement, whichever path closed it.
            if (!walkInPortal) portalPlaced = false;

            // The flags are shared by all headsets; only the host bit below differs per player.
            byte flags = (byte)((walkInPortal ? VRTrackingPacket.PortalFlagEnabled : 0) | (portalAtHand ? VRTrackingPacket.PortalFlagAtHand : 0) | (showRoomDebug ? VRTrackingPacket.PortalFlagShowRoom : 0));

            // Per headset: the portal expressed in each client's own frame.
            foreach (var p in playerList)
            {
                // Players without a pose still get the flags and state, but keep their last
                // position, yaw and radius.
                p.portalFlags = (byte)(flags | (p == portalHost ? VRTrackingPacket.PortalFlagHost : 0));
                p.portalState = open ? VRTrackingPacket.PortalOpen : VRTrackingPacket.PortalOff;
                if (open && p.HasPose)
                {
                    var packet = p.LatestPacket;
                    // Reverses ToAnchorFrame for each headset: rotate by its anchor yaw, then add
                    // its anchor X and Z. Example: anchor yaw 90 at (2,0,3) and centre (0,0,1)
                    // give (3,0,3). Headsets without an anchor, or an unanchored portal, get
                    // portalCenter as stored.
                    if (portalAnchored && packet.hasAnchor)
                    {
                        Vector3 anchorXz = new Vector3(packet.anchorPosition.x, 0f, packet.anchorPosition.z);
                        p.portalPosition = Quaternion.Euler(0f, packet.anchorYaw, 0f) * portalCenter + anchorXz;
                        p.portalYaw = portalHeading + packet.anchorYaw;
                    }
                    else
                    {
                        p.portalPosition = portalCenter;
                        p.portalYaw = portalHeading;
                    }
                    p.portalRadius = portalRadius;
                }
            }
        }

        /// <summary>
        /// A loaded library item moves the player (or the whole group) to the
        /// item's stored view: the headset lands at the view's focus, facing
        /// the view's direction.
        /// </summary>
        private void ApplyViewJumps(SelriliaTrackedPlayer host)
        {
            viewJumpsNow.Clear();
            lock (teleportLock)
            {
                viewJumpsNow.AddRange(pendingViewJumps);
                pendingViewJumps.Clear();
            }
            // Read once per frame. Without a library instance, every queued jump is dropped.
            var library = SelriliaSplatLibrary.Instance;
            foreach (var (player, id) in viewJumpsNow)
            {
                if (!player.HasPose || !playerList.Contains(player)) continue;
                if (!CanMove(player, host)) continue;
                if (library == null) continue;
                // Same item within 2 s: a held button must not refocus every frame.
                if (player.lastViewJump == id && Time.unscaledTime - player.lastViewJumpAt < 2.0f) continue;
                player.lastViewJump = id;
                player.lastViewJumpAt = Time.unscaledTime;
                var item = library.FindItem(id);
                // The 2 s repeat window starts even when the item or its view turns out to be
                // missing.
                if (item == null) continue;
                if (!library.TryGetView(item, out Vector3 focus, out Vector3 forward,
                                        out float clearRadius))
                    continue;
                if (targetHeadTransform != null && targetHeadTransform.parent != null)
                {
                    // The view is in world space; bring it into the rig frame.
                    focus = targetHeadTransform.parent.InverseTransformPoint(focus);
                    forward = targetHeadTransform.parent.InverseTransformDirection(forward);
                }
                var packet = player.LatestPacket;
                Vector3 headForward = packet.headPose.rotation * Vector3.forward;
                // Yaw turning the head's forward onto the view's.
                float yawDelta = (Mathf.Atan2(forward.x, forward.z)
                                  - Mathf.Atan2(headForward.x, headForward.z)) * Mathf.Rad2Deg;
                // Example: a view facing +X (90) and a head facing +Z (0) give yawDelta 90. The
                // result replaces the previous yaw rather than adding to it, because headForward
                // is the raw pose, not turned by any locomotion yaw.
                var playerYaw = Quaternion.Euler(0, yawDelta, 0);
                // Solves HeadPosition = R(yaw) * pose + positionOffset + offset for the offset
                // that puts the head exactly at focus, height included, unlike teleports.
                Vector3 newOffset = focus - positionOffset - playerYaw * packet.headPose.position;
                // In a group, the whole group jumps, including when a non-host player triggers it
                // under Everyone steering.
                if (host != null)
                {
                    groupYaw = yawDelta;
                    groupOffset = newOffset;
                }
                else
                {
                    player.locomotionYaw = yawDelta;
                    player.locomotionOffset = newOffset;
                }
                Debug.Log($"[SelriliaLoco] {player} to the thumbnail view of {id}"
                          + (host != null ? " (group)" : ""));
            }
        }

        /// <summary>
        /// Derives a 0..1 movement level from how far the locomotion offset moved this frame.
        /// Example at locomotionSpeed 2 and 60 fps: moving 1/60 m is 1 m/s and gives level 0.5. A
        /// move beyond 2 * (1/60) * 3 + 0.05 = 0.15 m, or a yaw change above 0.1 deg, counts as a
        /// jump or turn and flashes for 0.25 s with level 0.
        /// </summary>
        private void UpdateMotionFeedback(SelriliaTrackedPlayer p, SelriliaTrackedPlayer host)
        {
            // The floor on dt avoids dividing by zero in a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float level = 0f;
            // The first call only records the current offset and yaw, and the level stays 0.
            if (p.hasPreviousMotion)
            {
                Vector3 delta = p.locomotionOffset - p.previousOffset;
                bool turned = Mathf.Abs(Mathf.DeltaAngle(p.previousYaw, p.locomotionYaw)) > 0.1f;
                // Jumps (teleport, view jumps) are instantaneous, never a
                // sustained level.
                bool jumped = delta.magnitude > locomotionSpeed * dt * 3f + 0.05f;
                if (turned || jumped)
                {
                    // Turns and jumps flash briefly instead of setting a level.
                    p.flashUntil = Time.unscaledTime + 0.25f;
                }
                else
                {
                    level = Mathf.Clamp01(delta.magnitude / dt / Mathf.Max(0.1f, locomotionSpeed));
                }
            }
            p.previousOffset = p.locomotionOffset;
            p.previousYaw = p.locomotionYaw;
            p.hasPreviousMotion = true;

            p.motionLevel = level;
            // The flash bit stays set until flashUntil passes. The can-move bit follows CanMove
            // for the current group state.
            p.motionFlags = (byte)((Time.unscaledTime < p.flashUntil ? VRTrackingPacket.MotionFlash : 0)
                                 | (CanMove(p, host) ? VRTrackingPacket.MotionCanMove : 0));
        }

        /// <summary>
        /// Writes through its ref parameters, so the same code moves either one player's own offset
        /// and yaw or the shared group values. The snap-turn arming stays per player even in a
        /// group.
        /// </summary>
        private void UpdateLocomotion(SelriliaTrackedPlayer player, VRTrackingPacket packet, Vector3 headPos, Quaternion headRot, ref Vector3 offset, ref float yawDegrees, ref bool snapArmed)
        {
            if (!enableLocomotion) return;
            var snapTurn = Quaternion.Euler(0f, yawDegrees, 0f);
            // Only the slot-0 player's input is logged, at most every 2 s.
            if (player == PrimaryPlayer && Time.unscaledTime >= nextLocomotionLog)
            {
                nextLocomotionLog = Time.unscaledTime + 2f;
                Debug.Log($"[SelriliaLoco] {playerList.Count} player(s); primary left stick={packet.leftController.thumbstick} " +
                          $"right stick={packet.rightController.thumbstick} offset={offset} yaw={yawDegrees:F0}" +
                          (groupActive ? " (group)" : ""));
            }

            // Left stick: walk horizontally with deadzone handling.
            Vector2 moveStick = packet.leftController.isTracked ? packet.leftController.thumbstick : Vector2.zero;
            // An untracked left controller counts as a centred stick.
            float moveMag = moveStick.magnitude;
            if (moveMag > LocomotionDeadzone)
            {
                // Keeps the stick's direction and rescales its length. Example: a magnitude of
                // 0.575 becomes (0.575 - 0.15) / 0.85 = 0.5, and full deflection stays 1.
                moveStick *= Mathf.Clamp01((moveMag - LocomotionDeadzone) / 0.85f) / moveMag;
                // Forward includes the current snap yaw, so the stick walks where the user sees
                // themselves facing in the scene.
                Vector3 forward = snapTurn * (headRot * Vector3.forward);
                // Locomotion stays horizontal even while the user looks up or
                // down; the forward vector is the head's yaw, not its pitch.
                forward.y = 0;
                if (forward.sqrMagnitude < 0.0001f) forward = snapTurn * Vector3.forward;
                forward.Normalize();
                // Unity is left-handed, so up crossed with forward gives the right-hand direction:
                // forward (0,0,1) gives right (1,0,0).
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                offset += (forward * moveStick.y + right * moveStick.x) * (locomotionSpeed * Time.deltaTime);
            }

            // Right stick Y: move vertically (slower than horizontal walk).
            Vector2 vertStick = packet.rightController.isTracked ? packet.rightController.thumbstick : Vector2.zero;
            float vy = vertStick.y;
            // Height changes only when the vertical deflection beats the horizontal one, and at
            // half the walking speed.
            if (Mathf.Abs(vy) > LocomotionDeadzone && Mathf.Abs(vy) > Mathf.Abs(vertStick.x))
            {
                float intensity = Mathf.Sign(vy) * Mathf.Clamp01((Mathf.Abs(vy) - LocomotionDeadzone) / 0.85f);
                offset.y += intensity * locomotionSpeed * 0.5f * Time.deltaTime;
            }

            // Right stick X: snap-turn around the head, so turning in the scene
            // never moves the headset.
            Vector2 turnStick = packet.rightController.isTracked ? packet.rightController.thumbstick : Vector2.zero;
            float sx = turnStick.x;
            // Fires once when |x| passes 0.7 and re-arms only after the stick returns below 0.3,
            // so holding the stick turns only once.
            if (snapArmed && Mathf.Abs(sx) > 0.7f)
            {
                Vector3 before = snapTurn * headPos + offset;
                // Mathf.Repeat keeps the yaw in 0..360: 350 + 30 gives 20, and 10 - 30 gives 340.
                yawDegrees = Mathf.Repeat(yawDegrees + Mathf.Sign(sx) * snapTurnDegrees, 360f);
                Vector3 landed = Quaternion.Euler(0, yawDegrees, 0) * headPos + offset;
                // Corrects the offset so the head stays in place in the scene. Example: head pose
                // (1,0,0) turning from 0 to 90 moves from (1,0,0) to (0,0,-1) before correction,
                // so the offset gains (1,0,1).
                offset += before - landed;
                snapArmed = false;
            }
            else if (Mathf.Abs(sx) < 0.3f)
            {
                snapArmed = true;
            }
        }
    }
}
