// Stand-in for the engine's services (UnityEngine): Time from a real clock, Application paths set by
// the host, Debug to the console, Input from the host's commands, Screen, and PlayerPrefs kept in a
// file of persistentDataPath; and Unity.Collections' NativeArray over a managed array.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static int frameCount { get; private set; }
        public static double realtimeSinceStartupAsDouble => Engine.Clock.Elapsed.TotalSeconds;

        internal static void Advance(float now)
        {
            unscaledDeltaTime = frameCount == 0 ? 0.02f : now - unscaledTime;
            // A long frame steps game time by at most Time.maximumDeltaTime (1/3 s by default).
            deltaTime = Math.Min(unscaledDeltaTime, 1f / 3f);
            time = frameCount == 0 ? now : time + deltaTime;
            unscaledTime = now;
            frameCount++;
        }
    }

    /// <summary>There is no GPU, so no frame ever has GPU timings to give.</summary>
    public struct FrameTiming
    {
        public double gpuFrameTime, cpuFrameTime, cpuMainThreadFrameTime, cpuRenderThreadFrameTime, cpuMainThreadPresentWaitTime;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11 }

    public static class Application
    {
        public static string persistentDataPath { get; set; }
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        /// <summary>The player's version (the build settings' bundle version); Unity's default until the host sets one.</summary>
        public static string version { get; set; } = "1.0";
        /// <summary>Paces the frame loop; 60 frames a second when unset.</summary>
        public static int targetFrameRate { get; set; } = -1;
        public static event Action quitting;
        /// <summary>There is no desktop to open it on: the URL is logged.</summary>
        public static void OpenURL(string url) => Debug.Log("[host] open " + url);
        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    /// <summary>One line a message on the console, from any thread.</summary>
    public static class Debug
    {
        static readonly object gate = new object();
        static void Write(string text) { lock (gate) Console.Out.WriteLine(text); }
        public static void Log(object message) => Write(message?.ToString());
        public static void LogWarning(object message) => Write("Warning: " + message);
        public static void LogError(object message) => Write("Error: " + message);
        public static void LogException(Exception exception) => Write("Exception: " + exception);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        /// <summary>A plain desktop monitor's.</summary>
        public static float dpi => 96f;
    }

    public enum BatteryStatus { Unknown, Charging, Discharging, Full = 4 }

    /// <summary>The graphics device is set by the host per program, as the player reports it; the device
    /// follows the platform: a Quest headset in use (off its cable) on Android, a desktop PC without a
    /// battery otherwise.</summary>
    public static class SystemInfo
    {
        static bool Headset => Application.platform == RuntimePlatform.Android;
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = UnityEngine.Rendering.GraphicsDeviceType.Direct3D12;
        public static string deviceModel => Headset ? "Oculus Quest" : "PC";
        public static string operatingSystem => Headset ? "Android OS 14 / API-34" : "Windows 11  (10.0.22631) 64bit";
        /// <summary>0 to 1; -1 where there is no battery.</summary>
        public static float batteryLevel => Headset ? 0.8f : -1f;
        public static BatteryStatus batteryStatus => Headset ? BatteryStatus.Discharging : BatteryStatus.Unknown;
        public static UnityEngine.Rendering.CopyTextureSupport copyTextureSupport => UnityEngine.Rendering.CopyTextureSupport.Basic;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public enum KeyCode
    {
        Escape = 27, Space = 32, A = 97, D = 100, E = 101, F = 102, H = 104, R = 114, S = 115, T = 116, W = 119, Y = 121, Z = 122,
        Delete = 127, F1 = 282, F5 = 286, F6 = 287, F7 = 288, F8 = 289, LeftShift = 304, RightControl = 305, LeftControl = 306,
    }

    /// <summary>Keys and mouse as the host's commands set them: a press is down for one frame and up the next.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly bool[] buttonHeld = new bool[3], buttonDown = new bool[3], buttonUp = new bool[3], buttonPressed = new bool[3];
        static Vector2 pendingScroll;
        static Vector3 lastMouse, mouseDelta;

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => buttonHeld[button];
        public static bool GetMouseButtonDown(int button) => buttonDown[button];
        public static bool GetMouseButtonUp(int button) => buttonUp[button];

        /// <summary>The engine's default axes: the mouse's move this frame (0.1 a pixel), and the keys a/d and
        /// s/w (-1, 0 or 1; the engine eases GetAxis toward them, here they apply at once).</summary>
        static float Axis(string axisName) => axisName switch
        {
            "Mouse X" => mouseDelta.x * 0.1f,
            "Mouse Y" => mouseDelta.y * 0.1f,
            "Horizontal" => (GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.A) ? 1f : 0f),
            "Vertical" => (GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.S) ? 1f : 0f),
            _ => throw new ArgumentException($"Input Axis {axisName} is not setup."),
        };
        public static float GetAxis(string axisName) => Axis(axisName);
        public static float GetAxisRaw(string axisName) => Axis(axisName);

        /// <summary>The host's hand on the keyboard and mouse.</summary>
        public static void Press(KeyCode key) { lock (pressed) pressed.Add(key); }
        public static void MoveMouse(float x, float y) => mousePosition = new Vector3(x, y, 0f);
        public static void Click(int button) { lock (pressed) buttonPressed[button] = true; }
        public static void Scroll(float dy) { lock (pressed) pendingScroll += new Vector2(0f, dy); }

        internal static void BeginFrame()
        {
            lock (pressed)
            {
                down.Clear(); up.Clear();
                up.UnionWith(held);
                held.Clear();
                down.UnionWith(pressed);
                held.UnionWith(pressed);
                pressed.Clear();
                for (int i = 0; i < 3; i++)
                {
                    buttonUp[i] = buttonHeld[i];
                    buttonDown[i] = buttonHeld[i] = buttonPressed[i];
                    buttonPressed[i] = false;
                }
                mouseScrollDelta = pendingScroll;
                pendingScroll = Vector2.zero;
                mouseDelta = mousePosition - lastMouse;
                lastMouse = mousePosition;
            }
        }
    }

    /// <summary>Kept in persistentDataPath/playerprefs.json, written on Save and at quit.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (values == null)
                    values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, JsonElement>();
                return values;
            }
        }

        static void Set<T>(string key, T value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static void SetInt(string key, int value) => Set(key, value);
        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            if (values == null) return;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }

    /// <summary>The engine's native buffer, here a managed array: disposing of it leaves it to the collector.</summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        readonly T[] items;
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        internal NativeArray(T[] items) { this.items = items; }

        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Dispose() { }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
