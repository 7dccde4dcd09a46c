using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selrilia.VR
{
    /// <summary>
    /// The headset's video: the native streaming client connects to the controller of this headset's
    /// slot on the PC with the provisioned token and pinned certificate and starts the stream, shown
    /// on a screen quad (side by side for full immersion). The poses sent under each tracking
    /// sequence are kept by the tag the PC stamps into its frames.
    /// </summary>
    public class SelriliaQuestVideoReceiver : MonoBehaviour
    {
        public enum DisplayMode { CurvedScreen, FlatScreen, FullImmersionVR }

        public Transform hmdCamera;
        public string serverIp = "127.0.0.1";
        public bool useNativeSelriliaClient = true;
        public int controllerPort = 8080;
        public DisplayMode displayMode = DisplayMode.CurvedScreen;
        public float screenDistance = 2f;
        public float screenWidth = 3.2f;
        public float screenHeight = 1.8f;
        public Material unlitScreenMaterial;
        public Material stereoSBSMaterial;
        public bool enablePositionalTimewarp = true;

        public bool IsReceivingStream { get; private set; }
        public string StreamResolution { get; private set; } = "";
        public float ReceivedFps { get; private set; }
        public float DecodedFps { get; private set; }
        public long LostFramesPerWindow { get; private set; }
        /// <summary>Below 0 while unknown.</summary>
        public float PoseToPhotonMs { get; private set; } = -1f;
        public float AppFps { get; private set; }

        IntPtr client = IntPtr.Zero;
        SelriliaQuestClient questClient;
        int slot = -1;
        bool connected;
        float nextConnect, windowStart;
        int appFrames;
        long lostAtWindow;
        /// <summary>The pose sent under each of the last 64 sequence numbers, by the tag the PC
        /// stamps into its frames (sequence & 63).</summary>
        readonly (uint seq, float time, Quaternion rotation, Vector3 position)[] sentPoses = new (uint, float, Quaternion, Vector3)[64];
        readonly Queue<SelriliaNativeClient.EventType> events = new Queue<SelriliaNativeClient.EventType>();
        MeshRenderer screen;

        void OnEnable() => SelriliaNativeClient.OnClientEvent += OnClientEvent;
        void OnDisable()
        {
            SelriliaNativeClient.OnClientEvent -= OnClientEvent;
            if (client != IntPtr.Zero) SelriliaNativeClient.DestroyClient(ref client);
            connected = IsReceivingStream = false;
        }

        // Native events arrive on the client's thread; they are handled in Update.
        void OnClientEvent(SelriliaNativeClient.EventType type) { lock (events) events.Enqueue(type); }

        public void SetServerIP(string ip, bool reconnect)
        {
            if (string.IsNullOrEmpty(ip)) return;
            bool changed = ip.Trim() != serverIp;
            serverIp = ip.Trim();
            // A new address, or a reconnect asked for, drops the client; Update makes the next one.
            if ((changed || reconnect) && client != IntPtr.Zero) Drop("server changed");
        }

        public void RegisterSentPose(uint seq, Quaternion rotation, Vector3 position) =>
            sentPoses[seq & 63] = (seq, Time.realtimeSinceStartup, rotation, position);

        /// <summary>The screen in front of where the head looks now, level.</summary>
        public void RecenterView(Transform head)
        {
            if (head == null || displayMode == DisplayMode.FullImmersionVR) return;
            Vector3 forward = head.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 1e-4f) forward = Vector3.forward;
            transform.SetPositionAndRotation(head.position + forward.normalized * screenDistance, Quaternion.LookRotation(forward.normalized, Vector3.up));
        }

        /// <summary>A quad of the screen's size, in every display mode.</summary>
        public void SetupMesh()
        {
            var filter = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
            screen = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
            float w = screenWidth * 0.5f, h = screenHeight * 0.5f;
            var mesh = new Mesh { name = "Selrilia video screen" };
            mesh.SetVertices(new List<Vector3> { new Vector3(-w, -h, 0f), new Vector3(w, -h, 0f), new Vector3(w, h, 0f), new Vector3(-w, h, 0f) });
            mesh.SetUVs(0, new List<Vector2> { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
            mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            mesh.RecalculateBounds();
            filter.sharedMesh = mesh;
        }

        /// <summary>Side by side for full immersion, the plain unlit one on a screen.</summary>
        public void EnsureScreenMaterial()
        {
            if (screen == null) SetupMesh();
            screen.sharedMaterial = displayMode == DisplayMode.FullImmersionVR && stereoSBSMaterial != null ? stereoSBSMaterial : unlitScreenMaterial;
        }

        void Update()
        {
            appFrames++;
            lock (events)
                while (events.Count > 0) Handle(events.Dequeue());
            SelriliaNativeClient.DrainNativeLogs();

            // Slot N's controller serves TCP controllerPort + N: wait for the PC to give this headset
            // a slot, and follow a new one.
            if (questClient == null) questClient = FindAnyObjectByType<SelriliaQuestClient>();
            int assigned = questClient != null ? questClient.AssignedSlot : 0;
            if (assigned != slot)
            {
                if (client != IntPtr.Zero) Drop("slot changed");
                slot = assigned;
            }

            if (useNativeSelriliaClient && slot >= 0 && client == IntPtr.Zero && Time.unscaledTime >= nextConnect)
            {
                // A failed attempt waits 3 s before the next.
                nextConnect = Time.unscaledTime + 3f;
                SelriliaNativeClient.Initialize();
                client = SelriliaNativeClient.CreateClient(serverIp, controllerPort + slot, SelriliaQuestProvisioning.Token, SelriliaQuestProvisioning.TlsFingerprint);
                if (client != IntPtr.Zero && !SelriliaNativeClient.Connect(client)) Drop("connect failed");
            }

            if (Time.unscaledTime - windowStart >= 1f)
            {
                float span = Time.unscaledTime - windowStart;
                SelriliaNativeClient.selrilia_bridge_get_stats(out uint received, out uint decoded, out float fps);
                ReceivedFps = received / span;
                DecodedFps = decoded / span;
                AppFps = appFrames / span;
                LostFramesPerWindow = SelriliaNativeClient.LostFrames - lostAtWindow;
                lostAtWindow = SelriliaNativeClient.LostFrames;
                appFrames = 0;
                windowStart = Time.unscaledTime;
            }
        }

        void Handle(SelriliaNativeClient.EventType type)
        {
            switch (type)
            {
                case SelriliaNativeClient.EventType.ControlPlaneConnected:
                case SelriliaNativeClient.EventType.Reconnected:
                    connected = true;
                    if (!SelriliaNativeClient.StartStreaming(client)) Debug.LogWarning("[SelriliaVideo] streaming not started");
                    break;
                case SelriliaNativeClient.EventType.StreamingStarted:
                    IsReceivingStream = true;
                    Debug.Log($"[SelriliaVideo] streaming from {serverIp}:{controllerPort + slot}");
                    break;
                case SelriliaNativeClient.EventType.StreamingStopped:
                    IsReceivingStream = false;
                    break;
                case SelriliaNativeClient.EventType.ControlPlaneConnectFailed:
                case SelriliaNativeClient.EventType.DataPlaneClosed:
                case SelriliaNativeClient.EventType.ReconnectionFailed:
                case SelriliaNativeClient.EventType.Stopped:
                case SelriliaNativeClient.EventType.AuthenticationRequired:
                    Drop(type.ToString());
                    break;
            }
        }

        void Drop(string why)
        {
            if (connected || IsReceivingStream) Debug.Log($"[SelriliaVideo] disconnected: {why}");
            connected = IsReceivingStream = false;
            if (client != IntPtr.Zero) SelriliaNativeClient.DestroyClient(ref client);
        }
    }
}
