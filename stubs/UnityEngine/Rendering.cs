// Stand-in for the engine's rendering (UnityEngine, UnityEngine.Rendering, URP): cameras (with their
// stereo eyes on the headset), lights, textures, materials, shaders (found by name or as resources)
// with their global properties, GPU readbacks and the pipeline's camera callbacks. There is no GPU:
// what a camera or a shader would draw is a blank placeholder; sizes, settings, material properties
// and shader globals are real, and a command buffer's plugin events call the native function and its
// global sets apply, as the render thread would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RGBAHalf = 17, RFloat = 18, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, BGRA32 = 20, Default = 7, ARGBHalf = 2, RFloat = 14, RHalf = 15, R8 = 16, RGB111110Float = 22 }
    public enum CubemapFace { Unknown = -1 }
    public enum StereoTargetEyeMask { None, Both = 3 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    [Flags] public enum HideFlags { DontSave = 52, HideAndDontSave = 61 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU, wrapModeV;
        public int anisoLevel = 1;
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
        /// <summary>A handle that names this texture to native plugins; there is no device memory behind it.</summary>
        public IntPtr GetNativeTexturePtr() => new IntPtr(GetInstanceID());
    }

    /// <summary>Real pixels, bottom row first (the engine's origin is bottom left); files through the image packages.</summary>
    public class Texture2D : Texture
    {
        static Texture2D black;
        Color32[] pixels;
        readonly TextureFormat format;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            pixels = new Color32[width * height];
        }

        /// <summary>The engine's 4x4 transparent black texture.</summary>
        public static Texture2D blackTexture => black ??= new Texture2D(4, 4) { name = "UnityBlack" };

        /// <summary>Wraps a texture that a native plugin made; its pixels stay on the plugin's side.</summary>
        public static Texture2D CreateExternalTexture(int width, int height, TextureFormat format, bool mipChain, bool linear, IntPtr nativeTex) =>
            new Texture2D(width, height);

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++) block[row * blockWidth + col] = pixels[(y + row) * width + x + col];
            return block;
        }
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);
        /// <summary>There is no GPU copy to upload to; the pixels stay readable.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>The texture's bytes in its format, bottom row first: R8 (red), RGB24 or RGBA32.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            int size = format switch { TextureFormat.R8 => 1, TextureFormat.RGB24 => 3, TextureFormat.RGBA32 => 4, _ => throw new NotSupportedException($"raw data of {format}") };
            if (data.Length < pixels.Length * size) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = size == 1 ? new Color32(data[i], 0, 0, 255)
                    : new Color32(data[i * size], data[i * size + 1], data[i * size + 2], size == 4 ? data[i * size + 3] : (byte)255);
        }

        /// <summary>From RenderTexture.active, whose pixels are blank: there is no GPU to draw them.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int row = 0; row < (int)source.height; row++)
                for (int col = 0; col < (int)source.width; col++) pixels[(destY + row) * width + destX + col] = new Color32(0, 0, 0, 255);
        }

        /// <summary>PNG or JPEG (what the image package reads); false, and the texture as it was, otherwise.</summary>
        public bool LoadImage(byte[] data)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromStream(new EndBoundStream(data), StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            (width, height, pixels) = (image.Width, image.Height, new Color32[image.Width * image.Height]);
            for (int i = 0; i < pixels.Length; i++)
            {
                int src = ((height - 1 - i / width) * width + i % width) * 4;
                pixels[i] = new Color32(image.Data[src], image.Data[src + 1], image.Data[src + 2], image.Data[src + 3]);
            }
            return true;
        }

        public byte[] EncodeToJPG(int quality) => Encode((writer, rgba, stream) =>
            writer.WriteJpg(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality));
        public byte[] EncodeToPNG() => Encode((writer, rgba, stream) =>
            writer.WritePng(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream));

        /// <summary>Files hold the top row first.</summary>
        byte[] Encode(Action<StbImageWriteSharp.ImageWriter, byte[], System.IO.Stream> write)
        {
            var rgba = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[(height - 1 - i / width) * width + i % width];
                (rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]) = (c.r, c.g, c.b, c.a);
            }
            using var stream = new System.IO.MemoryStream();
            write(new StbImageWriteSharp.ImageWriter(), rgba, stream);
            return stream.ToArray();
        }
    }

    /// <summary>The image package skips a segment by seeking, and never sees the end once it has sought
    /// past it (a JPEG segment longer than the file): this stream's skips stop at the end.</summary>
    sealed class EndBoundStream : System.IO.MemoryStream
    {
        public EndBoundStream(byte[] data) : base(data) { }
        public override long Seek(long offset, System.IO.SeekOrigin origin) =>
            base.Seek(origin == System.IO.SeekOrigin.Current ? Math.Min(offset, Length - Position) : offset, origin);
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data);
    }

    public class RenderTexture : Texture
    {
        bool created;
        public static RenderTexture active { get; set; }
        public int antiAliasing = 1;
        public bool useMipMap;
        public TextureDimension dimension = TextureDimension.Tex2D;
        /// <summary>The slices of an array texture.</summary>
        public int volumeDepth = 1;
        public bool sRGB { get; }
        public RenderTextureFormat format { get; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            sRGB = readWrite == RenderTextureReadWrite.sRGB;
            name = "";
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite);
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) => temp.Release();

        public bool Create() => created = true;
        public void Release() => created = false;
        public bool IsCreated() => created;
    }

    /// <summary>Shaders, and the global properties every shader sees: stored and read back (an unset float
    /// or vector reads zero, an unset matrix identity, an unset texture or array none).</summary>
    public class Shader : Object
    {
        /// <summary>The stand-in renderer holds every shader, so any name is found.</summary>
        public static Shader Find(string name) => new Shader { name = name };
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        public static int PropertyToID(string name) { lock (ids) return ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1; }

        static void Set(int id, object value) { lock (globals) globals[id] = value; }
        static T Get<T>(int id, T unset) { lock (globals) return globals.TryGetValue(id, out object v) && v is T t ? t : unset; }
        public static void SetGlobalFloat(string name, float value) => Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => Set(nameID, value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Set(nameID, value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => Set(nameID, value);
        public static void SetGlobalTexture(int nameID, Texture value) => Set(nameID, value);
        /// <summary>A copy of the array, as the engine keeps it.</summary>
        public static void SetGlobalMatrixArray(int nameID, Matrix4x4[] values) => Set(nameID, (Matrix4x4[])values.Clone());
        public static float GetGlobalFloat(int nameID) => Get(nameID, 0f);
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => Get(nameID, Vector4.zero);
        public static Matrix4x4 GetGlobalMatrix(int nameID) => Get(nameID, Matrix4x4.identity);
        public static Texture GetGlobalTexture(string name) => Get<Texture>(PropertyToID(name), null);
        /// <summary>A copy of the array; null when none was set.</summary>
        public static Matrix4x4[] GetGlobalMatrixArray(string name) => (Matrix4x4[])Get<Matrix4x4[]>(PropertyToID(name), null)?.Clone();
        /// <summary>The list holds the array's matrices (none when no array was set).</summary>
        public static void GetGlobalMatrixArray(int nameID, List<Matrix4x4> values)
        {
            values.Clear();
            if (Get<Matrix4x4[]>(nameID, null) is Matrix4x4[] set) values.AddRange(set);
        }
    }

    public static class Resources
    {
        /// <summary>UI Toolkit assets (UXML, USS, TSS) from <output>/Resources, null when absent; shaders by any
        /// name, as the stand-in renderer holds every shader.</summary>
        public static T Load<T>(string path) where T : Object =>
            UIElements.UIAssets.Handles(typeof(T)) ? UIElements.UIAssets.Load(typeof(T), path) as T : Shader.Find(path) as T;

        static Font legacyRuntime;
        /// <summary>The player's built-in resources: its one font, "LegacyRuntime.ttf".</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf") return (T)(Object)(legacyRuntime ??= new Font { name = "LegacyRuntime" });
            throw new ArgumentException($"The resource {path} could not be loaded from the resource file!");
        }
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    /// <summary>Properties (by name or id alike), keywords, tags, disabled passes and the queue are stored
    /// and read back; a property never set reads as zero, as one that the shader lacks.</summary>
    public class Material : Object
    {
        readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> passesOff = new HashSet<string>();
        /// <summary>-1: the shader's own queue.</summary>
        public int renderQueue = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Shader shader { get; }
        public Material(Shader shader) { name = shader.name; this.shader = shader; }

        /// <summary>A copy of the other's shader, properties, keywords, tags, passes and queue.</summary>
        public Material(Material source)
        {
            (name, shader) = (source.name, source.shader);
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
            foreach (var t in source.tags) tags[t.Key] = t.Value;
            passesOff.UnionWith(source.passesOff);
            (renderQueue, globalIlluminationFlags) = (source.renderQueue, source.globalIlluminationFlags);
        }

        static int Id(string property) => Shader.PropertyToID(property);
        public void SetTexture(string property, Texture value) => properties[Id(property)] = value;
        public void SetTexture(int nameID, Texture value) => properties[nameID] = value;
        public void SetFloat(string property, float value) => properties[Id(property)] = value;
        public void SetFloat(int nameID, float value) => properties[nameID] = value;
        public void SetColor(string property, Color value) => properties[Id(property)] = value;
        public void SetVector(string property, Vector4 value) => properties[Id(property)] = value;
        public void SetVector(int nameID, Vector4 value) => properties[nameID] = value;
        public void SetMatrix(string property, Matrix4x4 value) => properties[Id(property)] = value;
        public bool HasProperty(string property) => properties.ContainsKey(Id(property));
        public float GetFloat(string property) => GetFloat(Id(property));
        public float GetFloat(int nameID) => properties.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public Color GetColor(string property) => properties.TryGetValue(Id(property), out object v) && v is Color c ? c : default;
        /// <summary>The "_MainTex" property.</summary>
        public Texture mainTexture
        {
            get => properties.TryGetValue(Id("_MainTex"), out object v) ? v as Texture : null;
            set => SetTexture("_MainTex", value);
        }
        /// <summary>The "_Color" property.</summary>
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
        /// <summary>Passes are on until turned off, by their light mode tag.</summary>
        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled) passesOff.Remove(passName); else passesOff.Add(passName);
        }
    }

    /// <summary>Per-draw values over a material's, stored.</summary>
    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetFloat(int nameID, float value) => values[nameID] = value;
    }

    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public Color color = Color.white;
        public int cullingMask = -1;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        public float depth, fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public int cullingMask = -1;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR = true, allowMSAA = true;
        public RenderTexture targetTexture;
        public bool orthographic;
        public float orthographicSize = 5f;
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;

        public enum StereoscopicEye { Left, Right }

        /// <summary>On the headset (Android, where XR runs) a camera that renders to the eyes rather than into a texture.</summary>
        public bool stereoEnabled => Application.platform == RuntimePlatform.Android && stereoTargetEye != StereoTargetEyeMask.None && targetTexture == null;

        /// <summary>Each eye 32 mm to its side of the camera (a 64 mm IPD); the camera's own view without stereo.</summary>
        public Matrix4x4 GetStereoViewMatrix(StereoscopicEye eye) => !stereoEnabled ? worldToCameraMatrix
            : Matrix4x4.TRS(new Vector3(eye == StereoscopicEye.Left ? 0.032f : -0.032f, 0f, 0f), Quaternion.identity, Vector3.one) * worldToCameraMatrix;
        /// <summary>Both eyes see through the camera's projection.</summary>
        public Matrix4x4 GetStereoProjectionMatrix(StereoscopicEye eye) => projectionMatrix;

        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");
        public static Camera[] allCameras => Engine.Live<Camera>().Where(c => c.enabled).ToArray();

        public int pixelWidth => (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width);
        public int pixelHeight => (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height);
        float? aspectSet;
        /// <summary>The target's width over height, until one is set.</summary>
        public float aspect { get => aspectSet ?? pixelWidth / (float)pixelHeight; set => aspectSet = value; }
        /// <summary>From the camera through a viewport point (0..1, origin bottom left).</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((2f * pos.x - 1f) * tan * aspect, (2f * pos.y - 1f) * tan, 1f);
            return new Ray(transform.position, (transform.rotation * local).normalized);
        }
        /// <summary>The inverse of ViewportPointToRay: x and y in 0..1 from the bottom left, z the depth in
        /// front of the camera (negative behind it).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + 0.5f * local.x / (local.z * tan * aspect), 0.5f + 0.5f * local.y / (local.z * tan), local.z);
        }
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        /// <summary>Camera space looks down -z, as in OpenGL.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;

        /// <summary>Settings, pose and layer of the other camera.</summary>
        public void CopyFrom(Camera other)
        {
            (depth, fieldOfView, nearClipPlane, farClipPlane) = (other.depth, other.fieldOfView, other.nearClipPlane, other.farClipPlane);
            (clearFlags, backgroundColor, cullingMask, rect, allowHDR, targetTexture) =
                (other.clearFlags, other.backgroundColor, other.cullingMask, other.rect, other.allowHDR, other.targetTexture);
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void PluginEvent(int eventId);
        /// <summary>Calls the native function with the event id, as the render thread would.</summary>
        public static void IssuePluginEvent(IntPtr callback, int eventId)
        {
            if (callback != IntPtr.Zero) Marshal.GetDelegateForFunctionPointer<PluginEvent>(callback)(eventId);
        }

        /// <summary>Direct3D conventions: reversed depth in [0, 1], and y flipped when drawing into a texture.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            Matrix4x4 m = proj;
            for (int c = 0; c < 4; c++)
            {
                m[2, c] = 0.5f * proj[3, c] - 0.5f * proj[2, c];
                if (renderIntoTexture) m[1, c] = -proj[1, c];
            }
            return m;
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D12 = 18, Vulkan = 21 }
    public enum RenderQueue { AlphaTest = 2450, Transparent = 3000 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Back = 2 }
    [Flags] public enum CopyTextureSupport { Basic = 1 }

    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer cmd) => cmd.Execute();
    }

    public enum TextureDimension { Tex2D = 2, Tex2DArray = 5 }

    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] data;
        internal AsyncGPUReadbackRequest(byte[] data) { this.data = data; }
        public bool hasError => false;
        /// <summary>The texels in the texture's format.</summary>
        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct =>
            new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(data).ToArray());
    }

    /// <summary>A render texture's readback completes in the next frame, after its cameras, with what the
    /// texture holds: blank texels (zero bytes) of its size and format, as nothing draws into it.</summary>
    public static class AsyncGPUReadback
    {
        static readonly List<(AsyncGPUReadbackRequest request, Action<AsyncGPUReadbackRequest> callback, int frame)> pending =
            new List<(AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>, int)>();

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback)
        {
            var rt = (RenderTexture)src;
            int texel = rt.format switch
            {
                RenderTextureFormat.R8 => 1, RenderTextureFormat.RHalf => 2, RenderTextureFormat.ARGBHalf => 8, _ => 4,
            };
            var request = new AsyncGPUReadbackRequest(new byte[Math.Max(1, rt.width >> mipIndex) * Math.Max(1, rt.height >> mipIndex) * texel]);
            lock (pending) pending.Add((request, callback, Time.frameCount));
            return request;
        }

        /// <summary>The requests of earlier frames call back.</summary>
        internal static void Complete()
        {
            (AsyncGPUReadbackRequest request, Action<AsyncGPUReadbackRequest> callback, int frame)[] done;
            lock (pending)
            {
                done = pending.Where(p => p.frame < Time.frameCount).ToArray();
                pending.RemoveAll(p => p.frame < Time.frameCount);
            }
            foreach (var (request, callback, _) in done) Engine.Call(() => callback(request));
        }
    }

    /// <summary>Commands recorded for the render thread: plugin events call the native function, global
    /// sets apply the values recorded; targets, clears and draws have no GPU to run on.</summary>
    public class CommandBuffer
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void PluginEventAndData(int eventId, IntPtr data);
        readonly List<Action> commands = new List<Action>();
        public string name { get; set; }

        public void IssuePluginEventAndData(IntPtr callback, int eventId, IntPtr data) =>
            commands.Add(() => Marshal.GetDelegateForFunctionPointer<PluginEventAndData>(callback)(eventId, data));
        public void SetGlobalFloat(int nameID, float value) => commands.Add(() => Shader.SetGlobalFloat(nameID, value));
        public void SetGlobalVector(int nameID, Vector4 value) => commands.Add(() => Shader.SetGlobalVector(nameID, value));
        public void SetGlobalTexture(int nameID, Texture value) => commands.Add(() => Shader.SetGlobalTexture(nameID, value));
        public void SetGlobalMatrixArray(int nameID, Matrix4x4[] values)
        {
            var recorded = (Matrix4x4[])values.Clone();
            commands.Add(() => Shader.SetGlobalMatrixArray(nameID, recorded));
        }
        public void SetRenderTarget(RenderTexture rt) { }
        public void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace cubemapFace, int depthSlice) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount,
            MaterialPropertyBlock properties = null) { }
        internal void Execute() { foreach (Action a in commands) a(); }
        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>Every enabled camera by depth; the draw itself is the blank placeholder. Then the earlier
        /// frames' readbacks are done.</summary>
        internal static void RenderCameras()
        {
            foreach (Camera cam in Camera.allCameras.OrderBy(c => c.depth))
            {
                Engine.Call(() => beginCameraRendering?.Invoke(default, cam));
                Engine.Call(() => endCameraRendering?.Invoke(default, cam));
            }
            AsyncGPUReadback.Complete();
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base }
    public enum AntialiasingMode { None }
    public enum CameraOverrideOption { On, UsePipelineSettings }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType;
        public bool renderPostProcessing;
        public AntialiasingMode antialiasing;
        public bool allowXRRendering = true;
        public CameraOverrideOption requiresDepthOption = CameraOverrideOption.UsePipelineSettings;
        public bool requiresDepthTexture;
        public bool renderShadows = true;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added the first time it is asked for.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}

namespace UnityEngine
{
    public class ComputeShader : Object { }

    /// <summary>A GPU buffer's contents, kept in memory.</summary>
    public class GraphicsBuffer
    {
        readonly Array data = Array.Empty<float>();
        public int count => data.Length;
        public void GetData(Array destination) => Array.Copy(data, destination, Math.Min(data.Length, destination.Length));
        public void GetData(Array destination, int managedStart, int bufferStart, int count) => Array.Copy(data, bufferStart, destination, managedStart, count);
    }
}
