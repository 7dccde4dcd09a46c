// Stand-in for the engine's rendering (UnityEngine, UnityEngine.Rendering, URP): cameras, lights,
// textures, materials, shaders (found by name or as resources) and the pipeline's camera callbacks.
// There is no GPU: what a camera or a shader would draw is a blank placeholder; sizes, settings and
// material properties are real, and a command buffer's plugin events call the native function as the
// render thread would.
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
	public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RGBAHalf = 17, RFloat = 18 }
	public enum RenderTextureFormat { ARGB32 = 0, BGRA32 = 20, Default = 7, ARGBHalf = 2, RFloat = 14, RHalf = 15, RGB111110Float = 22 }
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
		Color32[] pixels;

		public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
		{
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
		}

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
		public void Apply(bool updateMipmaps = true) { }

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
			try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
			catch (Exception) { return false; }
			(width, height, pixels) = (image.Width, image.Height, new Color32[image.Width * image.Height]);
			for (int i = 0; i < pixels.Length; i++)
			{
				int src = ((height - 1 - i / width) * width + i % width) * 4;
				pixels[i] = new Color32(image.Data[src], image.Data[src + 1], image.Data[src + 2], image.Data[src + 3]);
			}
			return true;
		}

		public byte[] EncodeToJPG(int quality)
		{
			var rgba = new byte[pixels.Length * 4];
			for (int i = 0; i < pixels.Length; i++)
			{
				Color32 c = pixels[(height - 1 - i / width) * width + i % width];
				(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]) = (c.r, c.g, c.b, c.a);
			}
			using var stream = new System.IO.MemoryStream();
			new StbImageWriteSharp.ImageWriter().WriteJpg(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
			return stream.ToArray();
		}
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

	public class Shader : Object
	{
		/// <summary>The stand-in renderer holds every shader, so any name is found.</summary>
		public static Shader Find(string name) => new Shader { name = name };
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
		public static int PropertyToID(string name) { lock (ids) return ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1; }
	}

	public static class Resources
	{
		/// <summary>UI Toolkit assets (UXML, USS, TSS) from <output>/Resources, null when absent; shaders by any
		/// name, as the stand-in renderer holds every shader.</summary>
		public static T Load<T>(string path) where T : Object =>
			UIElements.UIAssets.Handles(typeof(T)) ? UIElements.UIAssets.Load(typeof(T), path) as T : Shader.Find(path) as T;
	}

	public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

	/// <summary>Properties, keywords, tags and the queue are stored and read back; a property never set
	/// reads as zero, as one that the shader lacks.</summary>
	public class Material : Object
	{
		readonly Dictionary<string, object> properties = new Dictionary<string, object>();
		readonly HashSet<string> keywords = new HashSet<string>();
		readonly Dictionary<string, string> tags = new Dictionary<string, string>();
		/// <summary>-1: the shader's own queue.</summary>
		public int renderQueue = -1;
		public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
		public Material(Shader shader) { name = shader.name; }
		public void SetTexture(string property, Texture value) => properties[property] = value;
		public void SetFloat(string property, float value) => properties[property] = value;
		public void SetColor(string property, Color value) => properties[property] = value;
		public void SetVector(string property, Vector4 value) => properties[property] = value;
		public void SetVector(int nameID, Vector4 value) => properties["#" + nameID] = value;
		public void SetMatrix(string property, Matrix4x4 value) => properties[property] = value;
		public bool HasProperty(string property) => properties.ContainsKey(property);
		public float GetFloat(string property) => properties.TryGetValue(property, out object v) && v is float f ? f : 0f;
		public Color GetColor(string property) => properties.TryGetValue(property, out object v) && v is Color c ? c : default;
		public void EnableKeyword(string keyword) => keywords.Add(keyword);
		public void DisableKeyword(string keyword) => keywords.Remove(keyword);
		public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
		public void SetOverrideTag(string tag, string val) => tags[tag] = val;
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
		public bool allowHDR = true;
		public RenderTexture targetTexture;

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
		public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
		public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
			Texture dst, int dstElement, int dstMip, int dstX, int dstY) { }
	}
}

namespace UnityEngine.Rendering
{
	public enum GraphicsDeviceType { Direct3D12 = 18 }
	public enum RenderQueue { AlphaTest = 2450, Transparent = 3000 }
	public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
	public enum CullMode { Back = 2 }
	[Flags] public enum CopyTextureSupport { Basic = 1 }

	public struct ScriptableRenderContext
	{
		public void ExecuteCommandBuffer(CommandBuffer cmd) => cmd.Execute();
	}

	public class CommandBuffer
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void PluginEventAndData(int eventId, IntPtr data);
		readonly List<Action> commands = new List<Action>();
		public string name { get; set; }

		public void IssuePluginEventAndData(IntPtr callback, int eventId, IntPtr data) =>
			commands.Add(() => Marshal.GetDelegateForFunctionPointer<PluginEventAndData>(callback)(eventId, data));
		internal void Execute() { foreach (Action a in commands) a(); }
		public void Release() => commands.Clear();
	}

	public static class RenderPipelineManager
	{
		public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
		public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

		/// <summary>Every enabled camera by depth; the draw itself is the blank placeholder.</summary>
		internal static void RenderCameras()
		{
			foreach (Camera cam in Camera.allCameras.OrderBy(c => c.depth))
			{
				Engine.Call(() => beginCameraRendering?.Invoke(default, cam));
				Engine.Call(() => endCameraRendering?.Invoke(default, cam));
			}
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
