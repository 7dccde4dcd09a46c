/*
 * Wraps the kyclient native library for Unity: it builds native configuration objects through
 * P/Invoke, creates and connects a client, starts and stops a streaming session, and feeds native
 * log lines and events back into managed code. Initialize registers the log callback once.
 * CreateClient calls it, then chains credentials into a connect config, creates a client and
 * installs the event callback. Connect, StartStreaming, StopStreaming, Disconnect and
 * DestroyClient all take the handle it returns. Log lines are filtered and queued by a callback
 * and reach the Unity console only when the host calls DrainNativeLogs, while missing-packet lines
 * feed LostFrames instead.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using AOT; // For [MonoPInvokeCallback]
using System.Threading;
using System.Collections.Concurrent;

namespace Selrilia
{
    public static class SelriliaNativeClient
    {
        // ---------------------------------------------------------------
        // Modern SELRILIA Native Client DLL — clean Rust FFI via kyclient
        // ---------------------------------------------------------------
        private const string LibName = "kyclient"; // .dll / .so / .dylib

        /// <summary>
        /// Set before any native call in Initialize, so an initialization that throws is not
        /// retried on later calls.
        /// </summary>
        static bool isInitialized = false;
        /// <summary>
        /// Held in a static field so the garbage collector keeps the delegate alive for as long as
        /// native code may call through it.
        /// </summary>
        static SelriliaNativeClient.LogCallback logCallbackDelegate;
        /// <summary>
        /// Kept alive for the same reason; each CreateClient replaces it, and every client reports
        /// through the same OnNativeEvent.
        /// </summary>
        static NativeEventCallback eventCallbackDelegate;
        
        // ---- kyclient Rust P/Invoke signatures ----

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern void kyclient_init_crypto();

        // Auth credentials
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr kyclient_auth_credentials_new_basic(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string username,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string password);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr kyclient_auth_credentials_new_jwt(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string token);

        // Connect config (host + control port (default) + credentials)
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern int kyclient_connect_config_default(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string host,
            IntPtr credentials,
            out IntPtr out_config);

        // Server certificate fingerprint
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern int kyclient_connect_config_set_tls_fingerprint(
            IntPtr config, [MarshalAs(UnmanagedType.LPUTF8Str)] string fingerprint);

        /// <summary>
        /// CreateClient passes its port argument here, so that argument sets the streamer port
        /// while the control port stays at the config's default.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern void kyclient_connect_config_set_streamer_port(IntPtr config, ushort port);

        // Client creation — metrics true enables metrics collection
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr kyclient_client_new(IntPtr connect_config, [MarshalAs(UnmanagedType.I1)] bool metrics);

        // 0 = success
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern int kyclient_client_connect(IntPtr client);

        // 0 = success
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern int kyclient_client_disconnect(IntPtr client);

        /// <summary>
        /// DestroyClient calls this only after a disconnect, then zeroes the caller's handle so it
        /// cannot be passed here a second time.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern void kyclient_client_unref(IntPtr client);

        /// <summary>
        /// Passed by value to kyclient_client_set_event_handler, so the field order must match the
        /// native struct: the callback pointer first, then the userdata handed back on every event.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeEventHandler
        {
            public IntPtr on_event;
            public IntPtr userdata;
        }

        /// <summary>
        /// Cdecl matches the calling convention used by every import above, since native code calls
        /// OnNativeEvent through this signature.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void NativeEventCallback(IntPtr ev, IntPtr userdata);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern int kyclient_client_set_event_handler(IntPtr client, NativeEventHandler handler);

        /// <summary>
        /// The numbers must match the integers kyclient_event_get_type returns; after the two
        /// explicit values the rest count up, so AuthenticationRequired is 2 and BitrateChanged is
        /// 18, and inserting a member shifts every later one.
        /// </summary>
        public enum EventType
        {
            ControlPlaneConnected = 0,
            ControlPlaneConnectFailed = 1,
            AuthenticationRequired,
            DataPlaneConnectFailed,
            DataPlaneClosed,
            Reconnecting,
            Reconnected,
            ReconnectionFailed,
            Stopped,
            DisplayListUpdated,
            InputServiceConnected,
            InputServiceDisconnected,
            StreamingStarted,
            StreamingStartFailed,
            StreamingStopped,
            StreamerPipelineEvent,
            AudioVolumeChanged,
            AudioMuteChanged,
            BitrateChanged,
        }

        /// <summary>
        /// OnNativeEvent casts this result straight to EventType, so a number with no member still
        /// converts and is logged as the bare number.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern int kyclient_event_get_type(IntPtr ev);

        // StreamingProtocol: kymux with separate video and audio transport modes.
        public enum KymuxVideoProtocol { Reliable = 0, GopStream = 1, Unreliable = 2, UnreliableFec = 3 }
        /// <summary>
        /// Both enums are sent to kyclient_streaming_protocol_kymux as plain ints, so their
        /// numbering must stay in step with the native side.
        /// </summary>
        public enum KymuxAudioProtocol { Reliable = 0, Unreliable = 1, UnreliableFec = 2 }
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr kyclient_streaming_protocol_kymux(int video_protocol, int audio_protocol);

        // StreamingSessionConfig (video+audio in one call). Returns 0 = Ok.
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern int kyclient_streaming_session_config_default(IntPtr protocol, out IntPtr out_config);

        /// <summary>
        /// Bitrate is in bit/s; StartStreaming calls this only when RequestedBitrate is above zero
        /// and otherwise leaves the session default in place.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern void kyclient_streaming_session_config_set_bitrate(IntPtr config, uint bitrate);

        // VideoPlayerConfig (with OS window handle for windowed rendering/fallback).
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr kyclient_windowshandle_from_hwnd(ulong hwnd);

        /// <summary>
        /// StartStreaming may pass IntPtr.Zero here when creating the window handle threw.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern int kyclient_video_player_config_default(IntPtr window_handle, out IntPtr out_config);

        // VideoSessionConfig (video component) display_id 0 = primary display
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern int kyclient_video_session_config_default(uint display_id, IntPtr player, out IntPtr out_config);

        /// <summary>
        /// StartStreaming attaches exactly one video component, for the display it was given,
        /// before starting the session.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern void kyclient_streaming_session_config_add_video(IntPtr config, IntPtr video);

        // Start/stop streaming
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern int kyclient_client_start_streaming(IntPtr client, IntPtr session_config);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern int kyclient_client_stop_streaming(IntPtr client);

        // -------- Logging (native engine log → Unity console) --------
        // Native lines are queued and drained later by DrainNativeLogs.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LogCallback(int level, IntPtr target, IntPtr line, IntPtr userdata);

        /// <summary>
        /// Lower numbers are more severe; OnLogReceived and DrainNativeLogs compare the native
        /// level as an int against these values.
        /// </summary>
        public enum LogLevel { Error = 0, Warn = 1, Info = 2, Debug = 3, Trace = 4 }

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)] private static extern void kyclient_set_log_cb(LogCallback cb, IntPtr userdata);

        /// <summary>
        /// Filled by OnLogReceived and emptied by DrainNativeLogs, so the producer and consumer may
        /// run on different threads without locking.
        /// </summary>
        private static readonly ConcurrentQueue<(int level, string line)> pendingLogs
            = new ConcurrentQueue<(int, string)>();

        // ---- "Lost frames" counter: sum of video sequence gaps reported by the engine
        private static long lostFrames;
        /// <summary>
        /// Interlocked.Read gives an atomic 64-bit read that cannot tear against the
        /// Interlocked.Add in OnLogReceived; the shown code only ever adds to it.
        /// </summary>
        public static long LostFrames => Interlocked.Read(ref lostFrames);

        // "Missing packet ... <start> to <end>" inclusive range: count = end - start + 1
        private static long ParseMissingCount(string line)
        {
            // Ordinal search, so culture settings cannot change where " to " is found; a line
            // without it counts as one lost packet.
            int to = line.IndexOf(" to ", StringComparison.Ordinal);
            if (to < 0) return 1;
            // The start number is the word just before " to ": for "Missing packet 10 to 14" the
            // last space before index to sits ahead of "10".
            int numStart = line.LastIndexOf(' ', to - 1);
            // Tracing "Missing packet 10 to 14": start parses as 10, the text after " to " trimmed
            // parses as 14, and the result is 14 - 10 + 1 = 5.
            if (long.TryParse(line.Substring(numStart + 1, to - numStart - 1), out long start)
                && long.TryParse(line.Substring(to + 4).Trim(), out long end) && end >= start)
                return end - start + 1;
            // Unparseable numbers or an end below the start fall back to one, so every
            // missing-packet line adds at least one to the counter.
            return 1;
        }

        /// <summary>
        /// Required so the AOT/IL2CPP build can hand this static method to native code as a
        /// callback.
        /// </summary>
        [MonoPInvokeCallback(typeof(LogCallback))]
        private static void OnLogReceived(int level, IntPtr targetPtr, IntPtr linePtr, IntPtr userdata)
        {
            // Filtering comes first, so only missing-packet lines logged at Error or Warn level
            // ever reach the LostFrames counter.
            if (level > (int)LogLevel.Warn) return; // Info/Debug/Trace ignored
            try
            {
                // Marshals the native UTF-8 text into a managed string before the callback
                // returns.
                string line = Marshal.PtrToStringUTF8(linePtr);
                if (line == null) return;
                if (line.StartsWith("Missing packet", StringComparison.Ordinal))
                {
                    // Atomic add, because this callback and readers of LostFrames may run on
                    // different threads.
                    Interlocked.Add(ref lostFrames, ParseMissingCount(line));
                    return; // counted; not worth logging each one
                }
                // Once about 256 lines wait undrained, further lines are dropped, so a host that
                // never calls DrainNativeLogs cannot grow the queue without bound.
                if (pendingLogs.Count < 256) pendingLogs.Enqueue((level, line));
            }
            catch { /* never throw across FFI */ }
        }

        // Turn native lines into Unity console messages with the right severity.
        public static void DrainNativeLogs()
        {
            // Empties everything queued so far, including lines added while draining, so one call
            // per frame keeps the queue short.
            while (pendingLogs.TryDequeue(out var e))
            {
                string msg = "[SelriliaClient] " + e.line;
                // Levels at or below Error, negative ones included, become errors; only Error and
                // Warn lines are ever queued, so nothing else reaches this check.
                if (e.level <= (int)LogLevel.Error) Debug.LogError(msg);
                else if (e.level == (int)LogLevel.Warn) Debug.LogWarning(msg);
            }
        }

        [MonoPInvokeCallback(typeof(NativeEventCallback))]
        private static void OnNativeEvent(IntPtr ev, IntPtr userdata)
        {
            try
            {
                // The event pointer is only read here during the callback; just the converted type
                // is handed on.
                EventType type = (EventType)kyclient_event_get_type(ev);
                Debug.Log($"[SelriliaClient] Event: {type}");
                // Subscribers receive only the event type, with no way to tell which client raised
                // it.
                OnClientEvent?.Invoke(type);
            }
            catch (Exception e)
            {
                // Catching here keeps a subscriber's exception from unwinding into the native
                // caller.
                Debug.LogError($"[SelriliaClient] Event handling exception: {e}");
            }
        }

        // ---- Video bridge entry points (inactive in this build: return defaults) ----
        public static int selrilia_bridge_create_surface_texture()
        {
            return 0;
        }

        public static void selrilia_bridge_update_tex_image()
        {
        }

        public static IntPtr selrilia_bridge_get_native_window()
        {
            return IntPtr.Zero;
        }

        public static void selrilia_bridge_set_native_window(IntPtr window)
        {
        }

        // out_recv = video frames received, out_dec = frames decoded, out_fps = frame rate.
        public static void selrilia_bridge_get_stats(out uint out_recv, out uint out_dec, out float out_fps)
        {
            // All three outputs are always zero, so callers polling stats see an idle bridge.
            out_recv = 0u;
            out_dec = 0u;
            out_fps = 0f;
        }

        /// <summary>
        /// Always false, so callers that poll this see the bridge as not running.
        /// </summary>
        public static bool selrilia_bridge_is_running()
        {
            return false;
        }

        public static void selrilia_bridge_release()
        {
        }

        public static IntPtr selrilia_bridge_get_render_event_func()
        {
            return IntPtr.Zero;
        }

        public static int selrilia_bridge_get_oes_texture_id()
        {
            return 0;
        }

        public static int selrilia_bridge_get_2d_texture_id()
        {
            return 0;
        }

        public static void selrilia_bridge_set_blit_enabled(int enabled)
        {
        }

        /// <summary>
        /// Initialize cryptography and logging
        /// </summary>
        public static void Initialize()
        {
            // Makes repeated calls cheap, which lets CreateClient call this unconditionally.
            if (isInitialized) return; // already initialized
            isInitialized = true;

            try
            {
                kyclient_init_crypto();
                // Stored in the static field before registering so the delegate outlives this
                // method.
                logCallbackDelegate = OnLogReceived;
                kyclient_set_log_cb(logCallbackDelegate, IntPtr.Zero);
                Debug.Log("[SelriliaClient] Native crypto and logging initialized.");
            }
            catch (Exception e)
            {
                Debug.LogError($"[SelriliaClient] Failed to initialize native crypto: {e}");
            }
        }

        /// <summary>
        /// Create a client connection
        /// </summary>
        public static IntPtr CreateClient(string host, int port = 8080, string jwtToken = null, string tlsFingerprint = null)
        {
            // Crypto and the log callback are set up before any other native call.
            Initialize();

            try
            {
                // 1. Build auth credentials
                IntPtr credentials = IntPtr.Zero;
                // A non-empty token selects JWT credentials; null or empty falls back to the Basic
                // login below.
                if (!string.IsNullOrEmpty(jwtToken))
                {
                    credentials = kyclient_auth_credentials_new_jwt(jwtToken);
                }
                else
                {
                    Debug.LogWarning("[SelriliaClient] No JWT provisioned: using the development Basic login (LAN only)");
                    credentials = kyclient_auth_credentials_new_basic("Default user", "<DEV_PASSWORD>");
                }

                // 2. Build connect config (host + control port)
                int cfgCode = kyclient_connect_config_default(host, credentials, out IntPtr config);
                // Both a non-zero code and a null config count as failure, and the caller gets
                // IntPtr.Zero.
                if (cfgCode != 0 || config == IntPtr.Zero)
                {
                    Debug.LogError($"[SelriliaClient] kyclient_connect_config_default failed (code {cfgCode})");
                    return IntPtr.Zero;
                }

                // Server certificate: verify against the provisioned fingerprint.
                // Without it the server cannot be told from an impostor, so no connection.
                if (!string.IsNullOrEmpty(tlsFingerprint))
                {
                    // A non-zero result means the native side rejected the fingerprint string, and
                    // the client is not created.
                    int cfRes = kyclient_connect_config_set_tls_fingerprint(config, tlsFingerprint);
                    if (cfRes != 0)
                    {
                        Debug.LogError("[SelriliaClient] Invalid TLS fingerprint (expected sha256:xx:xx:...); not connecting");
                        return IntPtr.Zero;
                    }
                }
                else
                {
                    // A missing fingerprint also aborts, so every client this method returns has a
                    // fingerprint set.
                    Debug.LogError("[SelriliaClient] No TLS fingerprint provisioned: server certificate cannot be verified; not connecting");
                    return IntPtr.Zero;
                }

                // Streamer port override
                kyclient_connect_config_set_streamer_port(config, (ushort)port);

                // 3. Create the client (no metrics for now)
                IntPtr client = kyclient_client_new(config, false);
                // A null client ends creation with IntPtr.Zero, which every public method below
                // treats as no client.
                if (client == IntPtr.Zero)
                {
                    Debug.LogError("[SelriliaClient] kyclient_client_new returned null");
                    return IntPtr.Zero;
                }

                // 4. Event handler
                eventCallbackDelegate = OnNativeEvent;
                // The struct carries a raw function pointer to the delegate kept in
                // eventCallbackDelegate; userdata is zero because OnNativeEvent ignores it.
                var eventHandler = new NativeEventHandler
                {
                    on_event = Marshal.GetFunctionPointerForDelegate(eventCallbackDelegate),
                    userdata = IntPtr.Zero
                };
                kyclient_client_set_event_handler(client, eventHandler);

                Debug.Log($"[SelriliaClient] Created client for {host}:{port}");
                // The port is cast to ushort on the way in, so a value above 65535 wraps: 70000
                // becomes 4464.
                return client;
            }
            catch (Exception e)
            {
                Debug.LogError($"[SelriliaClient] CreateClient exception: {e}");
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Connect the client to the server
        /// </summary>
        public static bool Connect(IntPtr client)
        {
            // A zero handle is rejected before any native call; otherwise success means the native
            // connect returned 0.
            if (client == IntPtr.Zero) return false;
            int code = kyclient_client_connect(client);
            Debug.Log($"[SelriliaClient] kyclient_client_connect result: {code}");
            return code == 0;
        }

        /// <summary>
        /// Start streaming (video + audio)
        /// </summary>
        /// <param name="displayId">Display index (default 0 = primary display)</param>
        public static bool StartStreaming(IntPtr client, uint displayId = 0)
        {
            // Each step below must succeed before the next, and any null result or non-zero code
            // ends with false.
            if (client == IntPtr.Zero) return false;

            try
            {
                // 1. Protocol (kymux: UnreliableFec for video, Unreliable for audio)
                IntPtr protocol = kyclient_streaming_protocol_kymux((int)KymuxVideoProtocol.UnreliableFec, (int)KymuxAudioProtocol.Unreliable);
                // The protocol handle feeds the session config on the next call, so a null one
                // stops here.
                if (protocol == IntPtr.Zero)
                {
                    Debug.LogError("[SelriliaClient] kyclient_streaming_protocol_kymux returned null");
                    return false;
                }

                // 2. StreamingSessionConfig
                int code = kyclient_streaming_session_config_default(protocol, out IntPtr sessConfig);
                if (code != 0 || sessConfig == IntPtr.Zero)
                {
                    Debug.LogError($"[SelriliaClient] streaming_session_config_default failed ({code})");
                    return false;
                }
                // A RequestedBitrate of zero skips the override and leaves the native default
                // bitrate.
                if (RequestedBitrate > 0)
                {
                    kyclient_streaming_session_config_set_bitrate(sessConfig, RequestedBitrate);
                    // Integer division truncates the logged figure: 100000000 shows as 100 and
                    // 1500000 as 1.
                    Debug.Log($"[SelriliaClient] Requesting video bitrate {RequestedBitrate / 1000000} Mbit/s");
                }

                // 2b. VideoPlayerConfig with an OS window handle.
                IntPtr hwnd = IntPtr.Zero;
                // A failure is only logged; hwnd stays IntPtr.Zero and the player config is still
                // requested with it.
                try { hwnd = kyclient_windowshandle_from_hwnd(1UL); }
                catch (Exception e) { Debug.LogWarning($"[SelriliaClient] Window handle creation note: {e.Message}"); }

                code = kyclient_video_player_config_default(hwnd, out IntPtr player);
                if (code != 0 || player == IntPtr.Zero)
                {
                    Debug.LogError($"[SelriliaClient] video_player_config_default failed ({code})");
                    return false;
                }

                // 3. VideoSessionConfig (display id: 0 = primary display)
                code = kyclient_video_session_config_default(displayId, player, out IntPtr videoConfig);
                if (code != 0 || videoConfig == IntPtr.Zero)
                {
                    Debug.LogError($"[SelriliaClient] video_session_config_default failed ({code})");
                    return false;
                }

                // The video config joins the session config only after both were created
                // successfully.
                kyclient_streaming_session_config_add_video(sessConfig, videoConfig);

                // 4. Start streaming
                code = kyclient_client_start_streaming(client, sessConfig);
                Debug.Log($"[SelriliaClient] kyclient_client_start_streaming result: {code}");
                // Success means the native start call returned 0; the result is also logged for
                // diagnosis.
                return code == 0;
            }
            catch (Exception e)
            {
                Debug.LogError($"[SelriliaClient] StartStreaming exception: {e}");
                return false;
            }
        }

        public static void StopStreaming(IntPtr client)
        {
            if (client == IntPtr.Zero) return;
            // The native result code is ignored, so callers get no indication whether streaming
            // stopped.
            kyclient_client_stop_streaming(client);
        }

        /// <summary>
        /// Requested video bitrate in bit/s (passed to StreamingSessionConfig)
        /// </summary>
        public static uint RequestedBitrate = 100000000u; // 100 Mbit/s

        /// <summary>
        /// Disconnect the streaming connection. The native client handle stays valid.
        /// </summary>
        public static void Disconnect(IntPtr client)
        {
            if (client == IntPtr.Zero) return;
            // The handle stays allocated after this; DestroyClient is still needed to release it.
            kyclient_client_disconnect(client);
        }

        /// <summary>
        /// Disconnect and release the native client handle.
        /// </summary>
        public static void DestroyClient(ref IntPtr client)
        {
            if (client == IntPtr.Zero) return;
            try
            {
                // Disconnects before releasing, so an active connection is closed before the
                // handle goes away.
                kyclient_client_disconnect(client);
                kyclient_client_unref(client);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SelriliaClient] DestroyClient error: {e.Message}");
            }
            finally
            {
                // Runs even if a native call threw, so the caller's variable is always cleared and
                // a repeat call returns at the zero check.
                client = IntPtr.Zero;
            }
        }
        
        // Event callback (exposed to host)
        public static event Action<EventType> OnClientEvent;
    }
}
