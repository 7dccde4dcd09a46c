/*
 * Loads selrilia_unity.dll at runtime through kernel32 LoadLibrary and GetProcAddress, binds its
 * exports to cdecl delegates, and exposes a static wrapper for each. Load must run before any
 * wrapper does real work. Until then, and for any export it could not bind, the wrappers return a
 * fixed fallback value or do nothing instead of throwing. Some exports are required and others
 * optional, and the HasD3D12 and HasSessions flags report whether the optional render paths were
 * found. Native log messages come in through a callback onto a thread-safe queue, and FlushLogs
 * later writes them to the Unity console.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Bindings for selrilia_unity.dll.
/// </summary>
public static class SelriliaNative
{
    public enum SelriliaInputSource
    {
        RemoteClient = 1,
        LocalUnity = 2,
    }

    /// <summary>
    /// Backed by uint because the struct stores the event type as a uint; callers cast the enum
    /// value into eventType.
    /// </summary>
    public enum SelriliaInputEventType : uint
    {
        Keyboard = 1,
        Unicode = 2,
        MousePosition = 3,
        MouseMove = 4,
        MouseButton = 5,
        MouseWheel = 6,
    }

    /// <summary>
    /// Sequential layout keeps the fields in declared order when an array of these is copied to and
    /// from native code, so their order and types must match the native struct field for field.
    /// Each event type fills only some fields, and the rest keep their zero defaults.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SelriliaInputEvent
    {
        public uint eventType;
        public uint key;
        public uint scancode;
        public uint button;
        public uint pressed;
        public uint displayId;
        public float x;
        public float y;
        public float dx;
        public float dy;
        public float wheelDeltaX;
        public float wheelDeltaY;
        public uint unicodeCodepoint;
    }

#region delegate plumbing

    /// <summary>
    /// Each delegate mirrors one native export with the cdecl convention; string parameters are
    /// sent as UTF-8 pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_set_encoder([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_set_display_resolution(uint width, uint height);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_init([MarshalAs(UnmanagedType.LPUTF8Str)] string addr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void d_selrilia_destroy();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_submit_video(IntPtr data, uint len, uint width, uint height);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long d_selrilia_video_frame_begin();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void d_selrilia_video_frame_readback(long pts);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_submit_video_with_pts(IntPtr data, uint len, uint width, uint height, long pts);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_submit_audio(IntPtr data, uint frames, uint channels, uint sampleRate);
    /// <summary>
    /// The [Out] array is filled by native code and copied back to the managed array after the
    /// call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_poll_input_events([Out] SelriliaInputEvent[] events, uint maxEvents);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_get_state();
    /// <summary>
    /// Native code writes the error text into the caller's byte buffer of bufSize bytes.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_get_error(byte[] buf, uint bufSize);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void d_selrilia_set_log_callback(LogCallback cb);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_init_d3d11(IntPtr texture);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void d_selrilia_queue_d3d11_frame(IntPtr texture, uint width, uint height, long pts);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr d_selrilia_get_render_event_func();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_init_d3d12(IntPtr texture, IntPtr unityInterfaces);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void d_selrilia_queue_d3d12_frame(IntPtr texture, uint width, uint height, long pts);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_get_d3d12_render_event_id();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_session_init_d3d12(uint session, IntPtr texture, IntPtr unityInterfaces);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_session_set_display_resolution(uint session, uint width, uint height);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_session_init(uint session, [MarshalAs(UnmanagedType.LPUTF8Str)] string addr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void d_selrilia_session_destroy(uint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long d_selrilia_session_video_frame_begin(uint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void d_selrilia_session_queue_d3d12_frame(uint session, IntPtr texture, uint width, uint height, long pts);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_session_get_state(uint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int d_selrilia_session_set_bitrate(uint session, uint bitrate);

    /// <summary>
    /// These kernel32 imports tie loading to Windows.
    /// </summary>
    [DllImport("kernel32")]
    private static extern IntPtr LoadLibrary(string path);
    [DllImport("kernel32")]
    private static extern bool FreeLibrary(IntPtr handle);
    [DllImport("kernel32")]
    private static extern IntPtr GetProcAddress(IntPtr handle, string name);
    /// <summary>
    /// Changes the folder Windows searches for DLLs, so libraries that selrilia_unity.dll itself
    /// depends on can be found in the plugin folder.
    /// </summary>
    [DllImport("kernel32")]
    private static extern bool SetDllDirectory(string path);

#endregion

    private static d_selrilia_set_encoder _selrilia_set_encoder;
    private static d_selrilia_set_display_resolution _selrilia_set_display_resolution;
    private static d_selrilia_init _selrilia_init;
    private static d_selrilia_destroy _selrilia_destroy;
    private static d_selrilia_submit_video _selrilia_submit_video;
    private static d_selrilia_video_frame_begin _selrilia_video_frame_begin;
    private static d_selrilia_video_frame_readback _selrilia_video_frame_readback;
    private static d_selrilia_submit_video_with_pts _selrilia_submit_video_with_pts;
    private static d_selrilia_submit_audio _selrilia_submit_audio;
    private static d_selrilia_poll_input_events _selrilia_poll_input_events;
    private static d_selrilia_get_state _selrilia_get_state;
    private static d_selrilia_get_error _selrilia_get_error;
    private static d_selrilia_set_log_callback _selrilia_set_log_callback;
    private static d_selrilia_init_d3d11 _selrilia_init_d3d11;
    private static d_selrilia_queue_d3d11_frame _selrilia_queue_d3d11_frame;
    private static d_selrilia_init_d3d12 _selrilia_init_d3d12;
    private static d_selrilia_queue_d3d12_frame _selrilia_queue_d3d12_frame;
    private static d_selrilia_session_init_d3d12 _selrilia_session_init_d3d12;
    private static d_selrilia_session_set_display_resolution _selrilia_session_set_display_resolution;
    private static d_selrilia_session_init _selrilia_session_init;
    private static d_selrilia_session_destroy _selrilia_session_destroy;
    private static d_selrilia_session_video_frame_begin _selrilia_session_video_frame_begin;
    private static d_selrilia_session_queue_d3d12_frame _selrilia_session_queue_d3d12_frame;
    private static d_selrilia_session_get_state _selrilia_session_get_state;
    private static d_selrilia_session_set_bitrate _selrilia_session_set_bitrate;

    /// <summary>
    /// Stays IntPtr.Zero when the export that supplies it is absent; Load sets it once.
    /// </summary>
    public static IntPtr d3d11RenderEventFunc { get; private set; } = IntPtr.Zero;

    /// <summary>
    /// Keeps 1 unless the library exports a function that supplies the ID.
    /// </summary>
    public static int d3d12RenderEventId { get; private set; } = 1;

    /// <summary>
    /// Both the init and queue exports must be present; either one alone is not enough.
    /// </summary>
    public static bool HasD3D12 => _selrilia_init_d3d12 != null && _selrilia_queue_d3d12_frame != null;
    /// <summary>
    /// Only these three exports are required; the other session wrappers fall back on their own
    /// when their export is absent.
    /// </summary>
    public static bool HasSessions => _selrilia_session_init != null
        && _selrilia_session_init_d3d12 != null && _selrilia_session_queue_d3d12_frame != null;

    /// <summary>
    /// Resolved on first call, so a missing library or entry point shows up only then, as an
    /// exception.
    /// </summary>
    [DllImport("selrilia_unity_gfx", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr selrilia_gfx_get_unity_interfaces();

    /// <summary>Unity interfaces pointer from selrilia_unity_gfx; IntPtr.Zero when the wrapper is unavailable.</summary>
    public static IntPtr GetUnityInterfaces()
    {
        try { return selrilia_gfx_get_unity_interfaces(); }
        catch (DllNotFoundException) { return IntPtr.Zero; }
        catch (EntryPointNotFoundException) { return IntPtr.Zero; }
    }

    /// <summary>
    /// Both checks are needed: the handle can be set while the poll delegate is still null if a
    /// required export failed to bind before poll was reached.
    /// </summary>
    public static bool IsLoaded => _dll != IntPtr.Zero && _selrilia_poll_input_events != null;

    /// <summary>
    /// Nonzero once LoadLibrary has succeeded; Load uses it to return early on any later call.
    /// </summary>
    private static IntPtr _dll = IntPtr.Zero;

    /// <summary>
    /// For required exports. If this throws, the exception leaves Load with _dll already set, so a
    /// later Load returns at its first check and does not retry binding.
    /// </summary>
    private static T GetProc<T>(string name) where T : Delegate
    {
        IntPtr sym = GetProcAddress(_dll, name);
        if (sym == IntPtr.Zero)
            throw new Exception("GetProcAddress failed for " + name);
        return Marshal.GetDelegateForFunctionPointer<T>(sym);
    }

    /// <summary>
    /// For optional exports: a missing symbol yields a null delegate, and the wrapper then returns
    /// its fallback.
    /// </summary>
    private static T GetProcOptional<T>(string name) where T : Delegate
    {
        IntPtr sym = GetProcAddress(_dll, name);
        if (sym == IntPtr.Zero)
            return default(T);
        return Marshal.GetDelegateForFunctionPointer<T>(sym);
    }

    public static void Load()
    {
        if (_dll != IntPtr.Zero) return;

        // The DLL is looked for only under StreamingAssets/Plugins/x86_64, not in Unity's usual
        // plugin folders.
        string pluginDir = Path.Combine(UnityEngine.Application.streamingAssetsPath, "Plugins", "x86_64");
        SetDllDirectory(pluginDir);

        string dllPath = Path.Combine(pluginDir, "selrilia_unity.dll");
        // A missing DLL returns silently with no warning; IsLoaded stays false and the default
        // search order is back.
        if (!File.Exists(dllPath)) { SetDllDirectory(null); return; }

        _dll = LoadLibrary(dllPath);
        // Reset right after LoadLibrary whether or not it succeeded, so the plugin folder affects
        // only this one load.
        SetDllDirectory(null);
        if (_dll == IntPtr.Zero)
        {
            UnityEngine.Debug.LogWarning("[selrilia] LoadLibrary failed for " + dllPath);
            return;
        }

        // Bound with GetProc, and so required: set_encoder, init, destroy, submit_video,
        // video_frame_begin, video_frame_readback, submit_video_with_pts, submit_audio,
        // poll_input_events, get_state, get_error and set_log_callback. The rest are optional.
        _selrilia_set_encoder = GetProc<d_selrilia_set_encoder>("selrilia_set_encoder");
        _selrilia_set_display_resolution = GetProcOptional<d_selrilia_set_display_resolution>("selrilia_set_display_resolution");
        _selrilia_init = GetProc<d_selrilia_init>("selrilia_init");
        _selrilia_destroy = GetProc<d_selrilia_destroy>("selrilia_destroy");
        _selrilia_submit_video = GetProc<d_selrilia_submit_video>("selrilia_submit_video");
        _selrilia_video_frame_begin = GetProc<d_selrilia_video_frame_begin>("selrilia_video_frame_begin");
        _selrilia_video_frame_readback = GetProc<d_selrilia_video_frame_readback>("selrilia_video_frame_readback");
        _selrilia_submit_video_with_pts = GetProc<d_selrilia_submit_video_with_pts>("selrilia_submit_video_with_pts");
        _selrilia_submit_audio = GetProc<d_selrilia_submit_audio>("selrilia_submit_audio");
        _selrilia_poll_input_events = GetProc<d_selrilia_poll_input_events>("selrilia_poll_input_events");
        _selrilia_get_state = GetProc<d_selrilia_get_state>("selrilia_get_state");
        _selrilia_get_error = GetProc<d_selrilia_get_error>("selrilia_get_error");
        _selrilia_set_log_callback = GetProc<d_selrilia_set_log_callback>("selrilia_set_log_callback");
        _selrilia_init_d3d11 = GetProcOptional<d_selrilia_init_d3d11>("selrilia_init_d3d11");
        _selrilia_queue_d3d11_frame = GetProcOptional<d_selrilia_queue_d3d11_frame>("selrilia_queue_d3d11_frame");
        var d_selrilia_get_render_event_func = GetProcOptional<d_selrilia_get_render_event_func>(
            "selrilia_get_render_event_func");
        // The render event function pointer is read once here and cached; it is not queried again.
        if (d_selrilia_get_render_event_func != null)
            d3d11RenderEventFunc = d_selrilia_get_render_event_func();

        _selrilia_init_d3d12 = GetProcOptional<d_selrilia_init_d3d12>("selrilia_init_d3d12");
        _selrilia_queue_d3d12_frame = GetProcOptional<d_selrilia_queue_d3d12_frame>("selrilia_queue_d3d12_frame");
        var d_selrilia_get_d3d12_render_event_id = GetProcOptional<d_selrilia_get_d3d12_render_event_id>(
            "selrilia_get_d3d12_render_event_id");
        // Read once at load, like the D3D11 pointer above.
        if (d_selrilia_get_d3d12_render_event_id != null)
            d3d12RenderEventId = d_selrilia_get_d3d12_render_event_id();

        _selrilia_session_init_d3d12 = GetProcOptional<d_selrilia_session_init_d3d12>("selrilia_session_init_d3d12");
        _selrilia_session_set_display_resolution = GetProcOptional<d_selrilia_session_set_display_resolution>(
            "selrilia_session_set_display_resolution");
        _selrilia_session_init = GetProcOptional<d_selrilia_session_init>("selrilia_session_init");
        _selrilia_session_destroy = GetProcOptional<d_selrilia_session_destroy>("selrilia_session_destroy");
        _selrilia_session_video_frame_begin = GetProcOptional<d_selrilia_session_video_frame_begin>("selrilia_session_video_frame_begin");
        _selrilia_session_queue_d3d12_frame = GetProcOptional<d_selrilia_session_queue_d3d12_frame>("selrilia_session_queue_d3d12_frame");
        _selrilia_session_get_state = GetProcOptional<d_selrilia_session_get_state>("selrilia_session_get_state");
        _selrilia_session_set_bitrate = GetProcOptional<d_selrilia_session_set_bitrate>("selrilia_session_set_bitrate");
    }

    public static void Unload()
    {
        // Deliberately never unload: the plugin stays resident for the process lifetime.
    }

    /// <summary>
    /// Same pattern in every wrapper below: an int or long result falls back to -1 when the library
    /// or export is unavailable. Poll, get_state and get_error fall back to 0, and void wrappers do
    /// nothing.
    /// </summary>
    public static int selrilia_set_encoder(string name)
    {
        if (!IsLoaded || _selrilia_set_encoder == null)
            return -1;
        return _selrilia_set_encoder(name);
    }

    public static int selrilia_set_display_resolution(uint width, uint height)
    {
        if (!IsLoaded || _selrilia_set_display_resolution == null)
            return -1;
        return _selrilia_set_display_resolution(width, height);
    }

    public static int selrilia_init(string addr)
    {
        if (!IsLoaded || _selrilia_init == null)
            return -1;
        return _selrilia_init(addr);
    }

    public static void selrilia_destroy()
    {
        if (IsLoaded && _selrilia_destroy != null)
            _selrilia_destroy();
    }

    public static int selrilia_submit_video(IntPtr data, uint len, uint w, uint h)
    {
        if (!IsLoaded || _selrilia_submit_video == null)
            return -1;
        return _selrilia_submit_video(data, len, w, h);
    }

    public static long selrilia_video_frame_begin()
    {
        if (!IsLoaded || _selrilia_video_frame_begin == null)
            return -1;
        return _selrilia_video_frame_begin();
    }

    public static void selrilia_video_frame_readback(long pts)
    {
        if (IsLoaded && _selrilia_video_frame_readback != null)
            _selrilia_video_frame_readback(pts);
    }

    public static int selrilia_submit_video_with_pts(IntPtr data, uint len, uint w, uint h, long pts)
    {
        if (!IsLoaded || _selrilia_submit_video_with_pts == null)
            return -1;
        return _selrilia_submit_video_with_pts(data, len, w, h, pts);
    }

    public static int selrilia_submit_audio(IntPtr data, uint frames, uint channels, uint sampleRate)
    {
        if (!IsLoaded || _selrilia_submit_audio == null)
            return -1;
        return _selrilia_submit_audio(data, frames, channels, sampleRate);
    }

    /// <summary>
    /// Native code receives only the array pointer, so maxEvents should not exceed events.Length. A
    /// return of 0 when unloaded looks to the caller like a frame with no events.
    /// </summary>
    public static int selrilia_poll_input_events(SelriliaInputEvent[] events, uint maxEvents)
    {
        if (!IsLoaded || _selrilia_poll_input_events == null)
            return 0;
        return _selrilia_poll_input_events(events, maxEvents);
    }

    /// <summary>
    /// The 0 fallback cannot be told apart from a native state value of 0.
    /// </summary>
    public static int selrilia_get_state()
    {
        if (!IsLoaded || _selrilia_get_state == null)
            return 0;
        return _selrilia_get_state();
    }

    /// <summary>
    /// Returns 0 when unavailable, which GetError treats as "no error text".
    /// </summary>
    public static int selrilia_get_error(byte[] buf, uint bufSize)
    {
        if (!IsLoaded || _selrilia_get_error == null)
            return 0;
        return _selrilia_get_error(buf, bufSize);
    }

    public static int selrilia_init_d3d11(IntPtr texture)
    {
        if (!IsLoaded || _selrilia_init_d3d11 == null)
            return -1;
        return _selrilia_init_d3d11(texture);
    }

    public static void selrilia_queue_d3d11_frame(IntPtr texture, uint width, uint height, long pts)
    {
        if (IsLoaded && _selrilia_queue_d3d11_frame != null)
            _selrilia_queue_d3d11_frame(texture, width, height, pts);
    }

    public static int selrilia_init_d3d12(IntPtr texture, IntPtr unityInterfaces)
    {
        if (!IsLoaded || _selrilia_init_d3d12 == null)
            return -1;
        return _selrilia_init_d3d12(texture, unityInterfaces);
    }

    public static void selrilia_queue_d3d12_frame(IntPtr texture, uint width, uint height, long pts)
    {
        if (IsLoaded && _selrilia_queue_d3d12_frame != null)
            _selrilia_queue_d3d12_frame(texture, width, height, pts);
    }

    public static int selrilia_session_init_d3d12(uint session, IntPtr texture, IntPtr unityInterfaces)
    {
        if (!IsLoaded || _selrilia_session_init_d3d12 == null)
            return -1;
        return _selrilia_session_init_d3d12(session, texture, unityInterfaces);
    }

    public static int selrilia_session_set_display_resolution(uint session, uint width, uint height)
    {
        if (!IsLoaded || _selrilia_session_set_display_resolution == null)
            return -1;
        return _selrilia_session_set_display_resolution(session, width, height);
    }

    public static int selrilia_session_init(uint session, string addr)
    {
        if (!IsLoaded || _selrilia_session_init == null)
            return -1;
        return _selrilia_session_init(session, addr);
    }

    public static void selrilia_session_destroy(uint session)
    {
        if (IsLoaded && _selrilia_session_destroy != null)
            _selrilia_session_destroy(session);
    }

    public static long selrilia_session_video_frame_begin(uint session)
    {
        if (!IsLoaded || _selrilia_session_video_frame_begin == null)
            return -1;
        return _selrilia_session_video_frame_begin(session);
    }

    public static void selrilia_session_queue_d3d12_frame(uint session, IntPtr texture, uint width, uint height, long pts)
    {
        if (IsLoaded && _selrilia_session_queue_d3d12_frame != null)
            _selrilia_session_queue_d3d12_frame(session, texture, width, height, pts);
    }

    public static int selrilia_session_get_state(uint session)
    {
        if (!IsLoaded || _selrilia_session_get_state == null)
            return 0;
        return _selrilia_session_get_state(session);
    }

    public static int selrilia_session_set_bitrate(uint session, uint bitrate)
    {
        if (!IsLoaded || _selrilia_session_set_bitrate == null)
            return -1;
        return _selrilia_session_set_bitrate(session, bitrate);
    }

    /// <summary>
    /// The return value is taken as the number of UTF-8 bytes written; for example, 12 decodes the
    /// first 12 bytes of the 1024-byte buffer. A result of 0 or less gives null, as does an
    /// unloaded library.
    /// </summary>
    public static string GetError()
    {
        if (!IsLoaded)
            return null;
        byte[] buffer = new byte[1024];
        int n = selrilia_get_error(buffer, (uint)buffer.Length);
        if (n <= 0)
            return null;
        return Encoding.UTF8.GetString(buffer, 0, n);
    }

    // --- Unity log forwarding ---

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(int level, IntPtr msg, uint len);

    /// <summary>
    /// This static field keeps the delegate alive after it is handed to native code as a function
    /// pointer, which stops the garbage collector from reclaiming it while native code can still
    /// call it.
    /// </summary>
    private static LogCallback _logCallback;
    /// <summary>
    /// A concurrent queue, because the callback may run on native threads while FlushLogs drains it
    /// on Unity's thread.
    /// </summary>
    private static readonly ConcurrentQueue<(int level, string msg)> _logQueue = new ConcurrentQueue<(int, string)>();

    /// <summary>
    /// Calling this again replaces the stored delegate and registers the new one.
    /// </summary>
    public static void EnableUnityLogging()
    {
        if (!IsLoaded || _selrilia_set_log_callback == null)
            return;
        // Keep a hard reference so the delegate stays alive; the message is
        // marshalled to a managed string inside the call.
        _logCallback = (level, msg, len) =>
        {
            try
            {
                if (msg != IntPtr.Zero && len > 0)
                {
                    // Reads exactly len bytes, so the native message does not need a terminating
                    // zero; empty or null messages are dropped by the check above.
                    string s = Marshal.PtrToStringUTF8(msg, (int)len);
                    _logQueue.Enqueue((level, s));
                }
            }
            catch
            {
                // never let an exception cross back into native code
            }
        };
        _selrilia_set_log_callback(_logCallback);
    }

    /// <summary>
    /// Drains every entry queued so far, in arrival order. Levels 4 and above log as errors, 3 as a
    /// warning, and anything else, including negatives, as plain Debug.Log; for example, level 2
    /// prints through Debug.Log.
    /// </summary>
    public static void FlushLogs()
    {
        while (_logQueue.TryDequeue(out var entry))
        {
            if (entry.level >= 4) UnityEngine.Debug.LogError("[selrilia] " + entry.msg);
            else if (entry.level == 3) UnityEngine.Debug.LogWarning("[selrilia] " + entry.msg);
            else UnityEngine.Debug.Log("[selrilia] " + entry.msg);
        }
    }
}
