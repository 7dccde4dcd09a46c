/*
 * Loads glTF 2.0 data, either as JSON text or as a binary GLB container, into Unity objects. Build
 * runs Parse first, which fills the JSON tree and the buffer bytes. It then runs Instantiate,
 * which creates one GameObject per node, parents and places them under a new root, attaches merged
 * meshes with their materials and textures, and builds legacy animation clips. Meshes, materials,
 * textures and clips go into Created, so Destroy can release them along with the root. Problems
 * confined to one mesh, one texture or the animations go to Warnings and loading continues, while
 * malformed container or JSON data throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using JArr = System.Collections.Generic.List<object>;

// glTF 2.0 loader. Everything is built at run time out of plain Unity meshes,
// materials, textures, GameObjects and a Legacy Animation. Materials use
// URP/Lit, with Standard as the fallback where URP/Lit is missing, and read the
// metal-rough model only. Animation samplers are aimed at scene nodes directly.
//
// AnimationClip.EnsureQuaternionContinuity is called after the clips are
// filled. Rotation tracks are keyframed as four unrelated curves, and without
// that call the interpolation between two keys walks the long way round.
//
// Positions have x negated and rotations have y and z negated. This moves them
// from glTF's right-handed space into Unity's left-handed one.
public class SelriliaGltf
{
	/// <summary>
	/// Set by Instantiate. Every node of the chosen scene ends up below it, so destroying it
	/// removes the whole node tree.
	/// </summary>
	public GameObject Root { get; private set; }
	/// <summary>
	/// Non-fatal problems: unsupported features and per-mesh, per-texture or animation failures are
	/// added here while loading goes on.
	/// </summary>
	public readonly List<string> Warnings = new();
	// Every object this instance created, so Destroy() releases all of it
	// rather than only the root GameObject.
	public readonly List<UnityEngine.Object> Created = new();
	// All materials this instance built. They are kept apart from Created, so
	// the caller can tell whether something else still draws them.
	public readonly List<Material> Materials = new();

	/// <summary>
	/// Buffer bytes in the order of the JSON "buffers" array, so a bufferView's "buffer" number
	/// indexes straight into this list.
	/// </summary>
	private readonly List<byte[]> buffers = new();
	private readonly Dictionary<int, Texture2D> textures = new();      // (texture, linear?) -> Texture2D
	private readonly Dictionary<string, Texture2D> imageCache = new(); // image uri -> Texture2D
	/// <summary>
	/// Material index -&gt; built material, so primitives sharing a glTF material share one Unity
	/// material.
	/// </summary>
	private readonly Dictionary<int, Material> materialCache = new();
	/// <summary>
	/// Built on first use by a primitive without a material, then reused.
	/// </summary>
	private Material defaultMaterial;
	// Clip names in creation order.
	public readonly List<string> ClipNames = new();

	/// <summary>
	/// Root JSON object, set by Parse and read by every later step.
	/// </summary>
	private JObj json;
	/// <summary>
	/// When null, relative URIs resolve against the process's working directory and LoadUri skips
	/// its containment check.
	/// </summary>
	private string folder;
	/// <summary>
	/// Node index -&gt; Transform, filled by Instantiate; skins and animation channels refer to
	/// nodes by these indices.
	/// </summary>
	private Transform[] nodes;

	// ---------------------------------------------------------------- entry

	public static (byte[] bytes, string folder) ReadFile(string path) =>
		(File.ReadAllBytes(path), Path.GetDirectoryName(path));

	// Parses and instantiates under a new root. Unity-thread.
	public static SelriliaGltf Build(byte[] data, string folder, string name, int layer)
	{
		// Parse only fills json and buffers and creates no Unity object, so only Instantiate needs
		// the cleanup on failure.
		var g = new SelriliaGltf { folder = folder };
		g.Parse(data);
		// A failed instance destroys what it got to, so nothing of it stays in the scene.
		try { g.Instantiate(name, layer); }
		catch { g.Destroy(); throw; }
		return g;
	}

	// Releases the root and every mesh, material, texture and clip this
	// instance created. A partially built instance destroys what it got to.
	public void Destroy()
	{
		// Destroying the root takes the node GameObjects and their components with it; meshes,
		// materials, textures and clips are separate assets and are released from Created.
		if (Root != null) UnityEngine.Object.Destroy(Root);
		foreach (var o in Created)
			if (o != null) UnityEngine.Object.Destroy(o);
		// Cleared so a second call does not destroy the same objects again.
		Created.Clear();
	}

	// ---------------------------------------------------------------- load

	void Parse(byte[] data)
	{
		// GLB: a 12-byte header, recognised by its first four bytes only, followed by chunks that
		// each start with a 4-byte length and a 4-byte type.
		if (data.Length >= 12 && BitConverter.ToUInt32(data, 0) == 0x46546C67) // "glTF"
		{
			int at = 12;
			byte[] bin = null;
			// Example: a 100-byte chunk at offset 12 puts the next chunk header at 12 + 8 + 100 =
			// 120. Chunks of unknown type are stepped over the same way.
			while (at + 8 <= data.Length)
			{
				int len = (int)BitConverter.ToUInt32(data, at);
				uint type = BitConverter.ToUInt32(data, at + 4);
				// The length is checked against the bytes left, so a corrupt length throws instead
				// of reading past the array.
				if (len < 0 || len > data.Length - at - 8) throw new FormatException("GLB chunk runs past the end of the file");
				// One chunk type is parsed as the JSON document and the other is kept as the
				// binary buffer; if either appears twice, the later chunk wins.
				if (type == 0x4E4F534A) json = (JObj)SelriliaJson.Parse(Encoding.UTF8.GetString(data, at + 8, len));
				else if (type == 0x004E4942) { bin = new byte[len]; Buffer.BlockCopy(data, at + 8, bin, 0, len); }
				at += 8 + len;
			}
			if (json == null) throw new FormatException("GLB without a JSON chunk");
			int i = 0;
			// Only the first buffer may take the binary chunk, and only when it has no uri; bin
			// stays null when the file has no such chunk.
			foreach (var b in json.Objects("buffers")) { buffers.Add(i == 0 && !b.Has("uri") ? bin : LoadUri(b.Str("uri"))); i++; }
		}
		else
		{
			// Not GLB: the whole input is read as UTF-8 JSON, and a top level that is not an
			// object is refused.
			json = SelriliaJson.Parse(Encoding.UTF8.GetString(data)) as JObj ?? throw new FormatException("Not a glTF file");
			foreach (var b in json.Objects("buffers")) buffers.Add(LoadUri(b.Str("uri")));
		}
		// Required extensions are only reported; the load goes on with whatever it can read.
		if (json.Arr("extensionsRequired") is { Count: > 0 } req)
			Warnings.Add("Uses " + string.Join(", ", req.ConvertAll(SelriliaJson.ValueText)) + ", not read by this loader: parts may be missing.");
	}

	byte[] LoadUri(string uri)
	{
		// An empty or missing uri gives an empty buffer, which any accessor with elements in it
		// then fails the bounds check on.
		if (string.IsNullOrEmpty(uri)) return new byte[0];
		if (uri.StartsWith("data:", StringComparison.Ordinal))
		{
			// Everything after the first comma is decoded as base64; the media type before it is
			// not read.
			int c = uri.IndexOf(',');
			return Convert.FromBase64String(uri[(c + 1)..]);
		}
		// A glTF buffer or image URI is relative to the file that names it.
		// Anything that resolves outside the model's folder is refused.
		string path = Path.GetFullPath(Path.Combine(folder ?? "", Uri.UnescapeDataString(uri)));
		// The trailing separator matters: for folder "/m/car", "../carpet/x.bin" resolves to
		// "/m/carpet/x.bin", which would pass a plain "/m/car" prefix test but fails "/m/car/".
		if (folder != null)
		{
			string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new IOException(uri + ": outside the model's folder");
		}
		return File.ReadAllBytes(path);
	}

	/// <summary>
	/// Bytes per component code: the two byte codes give 1, the two 16-bit codes give 2, any other
	/// code gives 4.
	/// </summary>
	static int ComponentSize(int type) => type switch { 5120 or 5121 => 1, 5122 or 5123 => 2, _ => 4 };
	/// <summary>
	/// An unknown type counts as one component.
	/// </summary>
	static int Components(string type) => type switch {
		"SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, "MAT4" => 16, _ => 1 };

	/// <summary>
	/// Reads any accessor as a flat array of count * components floats, element after element. Mesh
	/// attributes, indices, inverse bind matrices and animation samplers all go through it.
	/// </summary>
	float[] ReadFloats(int index, out int components)
	{
		var a = json.Objects("accessors").ElementAt(index);
		components = Components(a.Str("type"));
		int count = (int)a.Num("count"), type = (int)a.Num("componentType", 5126);
		bool norm = a.Bool("normalized");
		if (count < 0) throw new FormatException($"Accessor {index}: negative count");
		var view = a.Has("bufferView") ? json.Objects("bufferViews").ElementAt((int)a.Num("bufferView")) : null;
		byte[] b = view != null ? buffers[(int)view.Num("buffer")] : null;
		// A byteStride of 0 or absent means tightly packed: a float VEC3 then has stride 4 * 3 =
		// 12.
		int size = ComponentSize(type), stride = view != null ? (int)view.Num("byteStride") : 0;
		if (stride == 0) stride = size * components;
		int at0 = view != null ? (int)view.Num("byteOffset") + (int)a.Num("byteOffset") : 0;
		// Computed in long so large counts cannot wrap. The last element starts at at0 + (count -
		// 1) * stride and needs size * components bytes: 10 float VEC3 elements from offset 0 need
		// 9 * 12 + 12 = 120 bytes.
		if (view != null && (at0 < 0 || stride < 0 ||
			count > 0 && at0 + (long)(count - 1) * stride + (long)size * components > b.Length))
			throw new FormatException($"Accessor {index}: reads past the end of its buffer");
		// checked makes an overflowing count * components throw instead of allocating a wrong
		// size.
		var result = new float[checked(count * components)];
		// Without a bufferView the array stays all zeros.
		if (view != null)
		{
			for (int i = 0; i < count; i++)
				for (int c = 0; c < components; c++)
					result[i * components + c] = ReadComponent(b, at0 + i * stride + c * size, type, norm);
		}
		// Sparse data is only reported; the result holds the base values, or zeros.
		if (a.Obj("sparse") != null) Warnings.Add("Sparse accessors are not read.");
		return result;
	}

	/// <summary>
	/// Normalized integers map to [0, 1] or [-1, 1]. Signed ones are clamped because the lowest
	/// value divides past -1: -128 / 127 ≈ -1.008 becomes -1. Unknown codes read as 0.
	/// </summary>
	static float ReadComponent(byte[] b, int at, int type, bool normalized) => type switch
	{
		5126 => BitConverter.ToSingle(b, at),
		5121 => normalized ? b[at] / 255f : b[at],
		5120 => normalized ? Mathf.Max((sbyte)b[at] / 127f, -1) : (sbyte)b[at],
		5123 => normalized ? BitConverter.ToUInt16(b, at) / 65535f : BitConverter.ToUInt16(b, at),
		5122 => normalized ? Mathf.Max(BitConverter.ToInt16(b, at) / 32767f, -1) : BitConverter.ToInt16(b, at),
		5125 => BitConverter.ToUInt32(b, at),
		_ => 0,
	};

	/// <summary>
	/// Indices and joint numbers travel through floats and are truncated back to int.
	/// </summary>
	int[] ReadInts(int index)
	{
		var f = ReadFloats(index, out _);
		var ints = new int[f.Length];
		for (int i = 0; i < f.Length; i++) ints[i] = (int)f[i];
		return ints;
	}

	// ---------------------------------------------------------------- build

	void Instantiate(string name, int layer)
	{
		// Every node gets a GameObject first, so the children loop below can parent by index in
		// any order.
		Root = new GameObject(name) { layer = layer };
		var nodeList = json.Objects("nodes").ToList();
		nodes = new Transform[nodeList.Count];
		for (int i = 0; i < nodeList.Count; i++)
		{
			var go = new GameObject(nodeList[i].Str("name").Length > 0 ? nodeList[i].Str("name") : "node" + i) { layer = layer };
			nodes[i] = go.transform;
		}
		// SetParent with worldPositionStays false keeps local values, so parenting does not alter
		// the transforms applied after it.
		for (int i = 0; i < nodeList.Count; i++)
			foreach (var c in nodeList[i].Arr("children") ?? new JArr())
				nodes[(int)SelriliaJson.ToNumber(c)].SetParent(nodes[i], false);
		for (int i = 0; i < nodeList.Count; i++) ApplyTrs(nodes[i], nodeList[i]);
		// Only the scene at index "scene" is attached; if there is no scene there, every
		// parentless node becomes a root.
		int scene = (int)json.Num("scene");
		var sc = json.Objects("scenes").ElementAtOrDefault(scene);
		var roots = sc != null
			? (sc.Arr("nodes") ?? new JArr()).Select(n => (int)SelriliaJson.ToNumber(n))
			: Enumerable.Range(0, nodeList.Count).Where(i => nodes[i].parent == null);
		foreach (int r in roots) nodes[r].SetParent(Root.transform, false);
		// Unity's Destroy is deferred to the end of the frame, so the Transforms in nodes stay
		// usable here; the IsChildOf checks later keep meshes and animation off these nodes.
		for (int i = 0; i < nodes.Length; i++)
			if (!nodes[i].IsChildOf(Root.transform)) UnityEngine.Object.Destroy(nodes[i].gameObject);

		// Each mesh is built in its own try, so one bad mesh becomes a warning while the rest
		// still load.
		for (int i = 0; i < nodeList.Count; i++)
		{
			if (!nodeList[i].Has("mesh") || !nodes[i].IsChildOf(Root.transform)) continue;
			try { BuildMesh(nodes[i].gameObject, (int)nodeList[i].Num("mesh"), nodeList[i].Has("skin") ? (int)nodeList[i].Num("skin") : -1, layer); }
			catch (Exception e) { Warnings.Add($"Mesh {nodeList[i].Num("mesh")}: {e.Message}"); }
		}
		// The model stays loaded if building animations throws; the error is kept as a warning.
		try { BuildAnimations(); } catch (Exception e) { Warnings.Add("Animations: " + e.Message); }
	}

	// Position and rotation into Unity's left-handed space: x negated.
	static Vector3 Pos(float x, float y, float z) => new(-x, y, z);
	/// <summary>
	/// Negating y and z mirrors the rotation across the x axis, matching Pos: a turn by angle a
	/// about y becomes a turn by -a.
	/// </summary>
	static Quaternion Rot(float x, float y, float z, float w) => new(x, -y, -z, w);

	/// <summary>
	/// A 16-element matrix takes priority. Otherwise translation, rotation and scale are each
	/// applied only when present with the right length, and a missing one keeps Unity's default.
	/// </summary>
	static void ApplyTrs(Transform t, JObj node)
	{
		var m = node.Arr("matrix");
		if (m is { Count: 16 })
		{
			var v = m.Select(value => (float)SelriliaJson.ToNumber(value)).ToArray();
			// The glTF matrix is stored column-major. The constructor takes its
			// four vectors as columns.
			var mat = new Matrix4x4(new Vector4(v[0], v[1], v[2], v[3]), new Vector4(v[4], v[5], v[6], v[7]),
				new Vector4(v[8], v[9], v[10], v[11]), new Vector4(v[12], v[13], v[14], v[15]));
			// Column 3 of the mirrored matrix gives the translation; rotation and lossyScale come
			// from its upper 3x3.
			mat = Mirror(mat);
			t.localPosition = mat.GetColumn(3);
			t.localRotation = mat.rotation;
			t.localScale = mat.lossyScale;
			return;
		}
		if (node.Arr("translation") is { Count: 3 } tr) t.localPosition = Pos(F(tr[0]), F(tr[1]), F(tr[2]));
		if (node.Arr("rotation") is { Count: 4 } r) t.localRotation = Rot(F(r[0]), F(r[1]), F(r[2]), F(r[3]));
		// Scale is not mirrored: Mirror leaves the diagonal unchanged.
		if (node.Arr("scale") is { Count: 3 } s) t.localScale = new Vector3(F(s[0]), F(s[1]), F(s[2]));
	}

	// Casts json values, which the parser hands back as boxed doubles.
	static float F(object v) => (float)SelriliaJson.ToNumber(v);

	/// <summary>
	/// Conjugating by an x reflection negates each element in the x row or x column except the
	/// shared corner. Translation x and the rotation terms pairing x with y or z flip, matching Pos
	/// and Rot, and the diagonal stays.
	/// </summary>
	static Matrix4x4 Mirror(Matrix4x4 m)
	{
		var s = Matrix4x4.Scale(new Vector3(-1, 1, 1));
		return s * m * s;
	}

	// ---------------------------------------------------------------- meshes

	void BuildMesh(GameObject host, int meshIndex, int skinIndex, int layer)
	{
		// All primitives are merged into one Unity mesh with one submesh and one material per
		// primitive.
		var mesh = json.Objects("meshes").ElementAt(meshIndex);
		var prims = mesh.Objects("primitives").ToList();
		var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>();
		var colors = new List<Color>(); var weights = new List<BoneWeight>();
		var triangles = new List<int[]>(); var mats = new List<Material>();
		// hadNormals drops to false if any primitive lacks normals, which makes the whole mesh
		// recompute them; the other flags turn on as soon as one primitive has the attribute.
		bool hadNormals = true, hadUV = false, hadColors = false, hadJoints = false;

		foreach (var prim in prims)
		{
			int mode = (int)prim.Num("mode", 4);                 // 4 triangles, 5 strip, 6 fan
			var attr = prim.Obj("attributes");
			// A skipped primitive adds no submesh and no material, so submesh and material indices
			// stay paired.
			if (attr == null || !attr.Has("POSITION")) continue;
			if (prim.Obj("extensions") != null && prim.Obj("extensions").Has("KHR_draco_mesh_compression")) { Warnings.Add("Draco-compressed meshes are not read."); continue; }
			if (mode != 4 && mode != 5 && mode != 6) { Warnings.Add("Points and lines are not drawn."); continue; }

			// Primitive indices are local; baseVert shifts them onto this primitive's vertices in
			// the merged lists.
			int baseVert = verts.Count;
			var pos = ReadFloats((int)attr.Num("POSITION"), out int _);
			int vc = pos.Length / 3;
			// Every attribute below is padded for primitives that lack it, so all lists stay as
			// long as verts.
			for (int i = 0; i < vc; i++) verts.Add(Pos(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]));
			if (attr.Has("NORMAL"))
			{
				var n = ReadFloats((int)attr.Num("NORMAL"), out _);
				for (int i = 0; i < vc; i++) norms.Add(Pos(n[i * 3], n[i * 3 + 1], n[i * 3 + 2]));
			}
			else { hadNormals = false; for (int i = 0; i < vc; i++) norms.Add(Vector3.zero); }
			if (attr.Has("TEXCOORD_0"))
			{
				hadUV = true;
				var t = ReadFloats((int)attr.Num("TEXCOORD_0"), out _);
				// v is flipped because glTF puts the texture origin at the top-left and Unity at
				// the bottom-left: 0.25 becomes 0.75.
				for (int i = 0; i < vc; i++) uvs.Add(new Vector2(t[i * 2], 1 - t[i * 2 + 1]));
			}
			else for (int i = 0; i < vc; i++) uvs.Add(Vector2.zero);
			if (attr.Has("COLOR_0"))
			{
				hadColors = true;
				var n = ReadFloats((int)attr.Num("COLOR_0"), out int comps);
				// RGB colours get alpha 1.
				for (int i = 0; i < vc; i++) colors.Add(new Color(n[i * comps], n[i * comps + 1], n[i * comps + 2], comps == 4 ? n[i * comps + 3] : 1));
			}
			else for (int i = 0; i < vc; i++) colors.Add(Color.white);
			// Both attributes are needed. Primitives without them put full weight on bone 0, which
			// matters when another primitive of the same mesh is skinned.
			if (attr.Has("JOINTS_0") && attr.Has("WEIGHTS_0"))
			{
				hadJoints = true;
				var j = ReadFloats((int)attr.Num("JOINTS_0"), out _);
				var w = ReadFloats((int)attr.Num("WEIGHTS_0"), out _);
				for (int i = 0; i < vc; i++)
				{
					// Weights are divided by their sum so they add to one: 0.5, 0.3, 0, 0 become
					// 0.625, 0.375, 0, 0. A zero sum is replaced by 1 to avoid dividing by zero.
					float sum = w[i * 4] + w[i * 4 + 1] + w[i * 4 + 2] + w[i * 4 + 3];
					if (sum <= 0) sum = 1;
					weights.Add(new BoneWeight { boneIndex0 = (int)j[i * 4], weight0 = w[i * 4] / sum, boneIndex1 = (int)j[i * 4 + 1], weight1 = w[i * 4 + 1] / sum,
						boneIndex2 = (int)j[i * 4 + 2], weight2 = w[i * 4 + 2] / sum, boneIndex3 = (int)j[i * 4 + 3], weight3 = w[i * 4 + 3] / sum });
				}
			}
			else for (int i = 0; i < vc; i++) weights.Add(new BoneWeight { weight0 = 1 });

			// Without indices the vertices are used in order 0, 1, 2, ...
			var idx = prim.Has("indices") ? ReadInts((int)prim.Num("indices")) : Enumerable.Range(0, vc).ToArray();
			// glTF is counter-clockwise and the mirror flips it, so every
			// triangle is written in reverse order.
			var tri = new List<int>();
			// Fans pair the first index with each following pair, reversed: indices 0, 1, 2, 3
			// give 0, 2, 1 and 0, 3, 2.
			if (mode == 4)
			{
				// Triangle 0, 1, 2 is written as 0, 2, 1; an incomplete last triangle is dropped.
				for (int i = 0; i + 2 < idx.Length; i += 3) { tri.Add(baseVert + idx[i]); tri.Add(baseVert + idx[i + 2]); tri.Add(baseVert + idx[i + 1]); }
			}
			else if (mode == 5)
			{
				// Every odd strip triangle swaps its first two indices to keep one winding, then
				// is reversed. Indices 0, 1, 2, 3 give 0, 2, 1, then 1, 2, 3 is swapped to 2, 1, 3
				// and written 2, 3, 1.
				for (int i = 0; i + 2 < idx.Length; i++)
				{
					int a = idx[i], b = idx[i + 1], c = idx[i + 2];
					if (i % 2 == 1) (a, b) = (b, a);
					tri.Add(baseVert + a); tri.Add(baseVert + c); tri.Add(baseVert + b);
				}
			}
			else for (int i = 1; i + 1 < idx.Length; i++) { tri.Add(baseVert + idx[0]); tri.Add(baseVert + idx[i + 1]); tri.Add(baseVert + idx[i]); }
			triangles.Add(tri.ToArray());
			// Materials are added in triangle-list order, so submesh s draws with mats[s].
			mats.Add(prim.Has("material") ? MaterialAt((int)prim.Num("material")) : DefaultMaterial());
		}
		// A mesh with no drawable primitive gets no Mesh and no renderer.
		if (triangles.Count == 0) return;

		// 16-bit indices reach vertex 65535; a larger merged mesh switches to 32-bit.
		var m = new Mesh { indexFormat = verts.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
		m.name = mesh.Str("name");
		Created.Add(m);
		m.SetVertices(verts);
		if (hadUV) m.SetUVs(0, uvs);
		if (hadColors) m.SetColors(colors);
		m.subMeshCount = triangles.Count;
		// Per-submesh bounds are skipped because RecalculateBounds runs once after all data is
		// set.
		for (int s = 0; s < triangles.Count; s++) m.SetTriangles(triangles[s], s, false);
		if (hadNormals) m.SetNormals(norms); else m.RecalculateNormals();
		// Tangents are computed from UVs and positions, so normal maps work.
		// A TANGENT attribute in the file is not read.
		if (hadUV) try { m.RecalculateTangents(); } catch (Exception) { }
		m.RecalculateBounds();

		// Skinning needs both a skin on the node and joints in at least one primitive; otherwise a
		// plain MeshFilter and MeshRenderer are used and the weights are dropped.
		var skin = skinIndex >= 0 ? json.Objects("skins").ElementAtOrDefault(skinIndex) : null;
		if (skin != null && hadJoints)
		{
			// Bones are the joint nodes in order, so a vertex's joint number indexes both this
			// array and binds.
			var bones = (skin.Arr("joints") ?? new JArr()).Select(v => nodes[(int)SelriliaJson.ToNumber(v)]).ToArray();
			var binds = new Matrix4x4[bones.Length];
			if (skin.Has("inverseBindMatrices"))
			{
				var ib = ReadFloats((int)skin.Num("inverseBindMatrices"), out _);
				for (int i = 0; i < bones.Length; i++)
				{
					var mx = new Matrix4x4();
					// The matrices are column-major: component k lands in row k % 4, column k / 4,
					// so k = 12 fills row 0, column 3, the translation x. Each is then mirrored
					// like node matrices.
					for (int k = 0; k < 16; k++) mx[k % 4, k / 4] = ib[i * 16 + k];
					binds[i] = Mirror(mx);
				}
			}
			else for (int i = 0; i < binds.Length; i++) binds[i] = Matrix4x4.identity;

			m.boneWeights = weights.ToArray();
			m.bindposes = binds;
			var smr = host.AddComponent<SkinnedMeshRenderer>();
			smr.sharedMesh = m; smr.bones = bones;
			// Rooted at the skin's skeleton, or at its first joint where the
			// skeleton is not set.
			smr.rootBone = skin.Has("skeleton") ? nodes[(int)skin.Num("skeleton")] : bones.FirstOrDefault();
			smr.sharedMaterials = mats.ToArray();
			// Skinned bounds are recomputed every frame, even off screen, instead of staying at
			// the rest pose.
			smr.updateWhenOffscreen = true;
		}
		else
		{
			host.AddComponent<MeshFilter>().sharedMesh = m;
			host.AddComponent<MeshRenderer>().sharedMaterials = mats.ToArray();
		}
	}

	// ---------------------------------------------------------------- shaders

	// URP/Lit, or Standard where URP/Lit cannot be found.
	static Shader LitShader => Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");

	Material DefaultMaterial()
	{
		// One shared material for every primitive without one.
		if (defaultMaterial != null) return defaultMaterial;
		defaultMaterial = new Material(LitShader) { name = "glTF default" };
		Created.Add(defaultMaterial);
		Materials.Add(defaultMaterial);
		return defaultMaterial;
	}

	Material MaterialAt(int index)
	{
		// Cached right after creation, before its properties are set, so each index builds one
		// material.
		if (materialCache.TryGetValue(index, out var cached)) return cached;
		// An index past the materials array gives an empty definition, so the defaults apply:
		// white, metallic 1, smoothness 0.
		var def = json.Objects("materials").ElementAtOrDefault(index) ?? new JObj();
		var mat = new Material(LitShader) { name = def.Str("name") };
		Created.Add(mat);
		Materials.Add(mat);
		materialCache[index] = mat;
		var pbr = def.Obj("pbrMetallicRoughness") ?? new JObj();
		var baseArr = pbr.Arr("baseColorFactor");
		var baseColor = baseArr is { Count: 4 } ? new Color(F(baseArr[0]), F(baseArr[1]), F(baseArr[2]), F(baseArr[3])) : Color.white;
		mat.SetColor("_BaseColor", baseColor);
		mat.SetFloat("_Metallic", (float)pbr.Num("metallicFactor", 1));
		// Smoothness is one minus roughness: 0.3 becomes 0.7.
		mat.SetFloat("_Smoothness", 1 - (float)pbr.Num("roughnessFactor", 1));
		if (pbr.Obj("baseColorTexture") is { } bct)
		{
			var t = TextureAt((int)bct.Num("index"), linear: false);
			// Set under both the URP/Lit and the Standard property names, whichever shader was
			// found.
			if (t != null) { mat.SetTexture("_BaseMap", t); mat.SetTexture("_MainTex", t); }
		}
		if (def.Obj("normalTexture") is { } nt)
		{
			// Normal maps hold vectors, not colours, so they load linear; base and emissive
			// textures load as sRGB.
			var t = TextureAt((int)nt.Num("index"), linear: true);
			if (t != null)
			{
				mat.SetTexture("_BumpMap", t);
				mat.SetFloat("_BumpScale", (float)nt.Num("scale", 1));
				mat.EnableKeyword("_NORMALMAP");
			}
		}
		var emArr = def.Arr("emissiveFactor");
		var emissive = emArr is { Count: 3 } ? new Color(F(emArr[0]), F(emArr[1]), F(emArr[2])) : Color.black;
		Texture2D emTexture = def.Obj("emissiveTexture") is { } et ? TextureAt((int)et.Num("index"), linear: false) : null;
		if (emissive.maxColorComponent > 0 || emTexture != null)
		{
			// With a texture but no positive factor, white is used so the texture itself sets the
			// emission.
			if (emTexture != null && emissive.maxColorComponent <= 0) emissive = Color.white;
			mat.SetColor("_EmissionColor", emissive);
			if (emTexture != null) mat.SetTexture("_EmissionMap", emTexture);
			mat.EnableKeyword("_EMISSION");
			mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
		}
		string alpha = def.Str("alphaMode");
		// A missing or other alphaMode keeps the shader's opaque defaults.
		if (alpha == "BLEND") SetTransparent(mat, true);
		else if (alpha == "MASK")
		{
			mat.SetFloat("_AlphaClip", 1);
			mat.SetFloat("_Cutoff", (float)def.Num("alphaCutoff", 0.5));
			mat.EnableKeyword("_ALPHATEST_ON");
			// Pixels below the cutoff, 0.5 by default, are discarded; drawn in the alpha-test
			// queue.
			mat.renderQueue = (int)RenderQueue.AlphaTest;
		}
		// _Cull 0 turns off back-face culling, so both sides draw.
		if (def.Bool("doubleSided")) mat.SetFloat("_Cull", 0);
		return mat;
	}

	// URP/Lit's transparent setup, which is not _Surface alone. _ZWrite has to
	// go with it, or an opaque surface behind paints over a transparent one
	// still in front of it.
	public static void SetTransparent(Material mat, bool on)
	{
		mat.SetFloat("_Surface", on ? 1 : 0);
		mat.SetFloat("_Blend", 0);
		mat.SetFloat("_SrcBlend", on ? (float)UnityEngine.Rendering.BlendMode.SrcAlpha : (float)UnityEngine.Rendering.BlendMode.One);
		mat.SetFloat("_DstBlend", on ? (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha : (float)UnityEngine.Rendering.BlendMode.Zero);
		mat.SetFloat("_SrcBlendAlpha", on ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.One);
		mat.SetFloat("_DstBlendAlpha", on ? (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha : (float)UnityEngine.Rendering.BlendMode.Zero);
		mat.SetFloat("_ZWrite", on ? 0 : 1);
		if (on) mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); else mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
		mat.SetOverrideTag("RenderType", on ? "Transparent" : "Opaque");
		// Turning transparency off restores the alpha-test queue for a masked material; otherwise
		// -1 hands the queue back to the shader.
		mat.renderQueue = on ? (int)RenderQueue.Transparent : mat.IsKeywordEnabled("_ALPHATEST_ON") ? (int)RenderQueue.AlphaTest : -1;
	}

	Texture2D TextureAt(int index, bool linear)
	{
		// sRGB and linear loads of one texture are separate Texture2Ds: texture 3 uses key 6 for
		// sRGB and 7 for linear.
		int key = index * 2 + (linear ? 1 : 0);
		if (textures.TryGetValue(key, out var cached)) return cached;
		// A null result is cached too, so a failing texture is tried and reported once per key.
		Texture2D result = null;
		try
		{
			var tex = json.Objects("textures").ElementAtOrDefault(index);
			if (tex != null && tex.Has("source"))
			{
				var img = json.Objects("images").ElementAt((int)tex.Num("source"));
				byte[] bytes;
				if (img.Has("bufferView"))
				{
					var bv = json.Objects("bufferViews").ElementAt((int)img.Num("bufferView"));
					byte[] src = buffers[(int)bv.Num("buffer")];
					int len = (int)bv.Num("byteLength"), off = (int)bv.Num("byteOffset");
					// Same bounds rule as accessors: the view must lie inside its buffer.
					if (len < 0 || off < 0 || len > src.Length - off)
						throw new FormatException("buffer view runs past the end of its buffer");
					bytes = new byte[len];
					Buffer.BlockCopy(src, off, bytes, 0, bytes.Length);
				}
				else
				{
					bytes = LoadUri(img.Str("uri"));
				}
				// The 2x2 size is a placeholder that LoadImage replaces with the image's size; the
				// texture is created with a mip chain.
				result = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = img.Str("name") };
				if (!ImageConversion.LoadImage(result, bytes))
				{
					// An image that fails to decode is destroyed at once and never enters Created.
					UnityEngine.Object.Destroy(result);
					result = null;
					Warnings.Add($"Image {tex.Num("source")}: format not readable (PNG and JPEG only).");
				}
				else
				{
					Created.Add(result);
					ApplySampler(result, tex);
				}
			}
			else if (tex != null) Warnings.Add("KTX2 / WebP textures are not read.");
		}
		catch (Exception e) { Warnings.Add($"Texture {index}: {e.Message}"); }
		textures[key] = result;
		return result;
	}

	/// <summary>
	/// Wrap codes map 33071 to Clamp and 33648 to Mirror; anything else, including the default
	/// 10497, repeats. magFilter 9728 gives Point, any other value Trilinear.
	/// </summary>
	void ApplySampler(Texture2D tex, JObj t)
	{
		static TextureWrapMode Wrap(double v) => v switch { 33071 => TextureWrapMode.Clamp, 33648 => TextureWrapMode.Mirror, _ => TextureWrapMode.Repeat };
		tex.anisoLevel = 4;
		var s = t.Has("sampler") ? json.Objects("samplers").ElementAtOrDefault((int)t.Num("sampler")) : null;
		// A texture without a sampler repeats and keeps its default filter mode.
		if (s == null) { tex.wrapMode = TextureWrapMode.Repeat; return; }
		tex.wrapModeU = Wrap(s.Num("wrapS", 10497)); tex.wrapModeV = Wrap(s.Num("wrapT", 10497));
		double mag = s.Num("magFilter", 9729);
		tex.filterMode = mag == 9728 ? FilterMode.Point : FilterMode.Trilinear;
	}

	// ---------------------------------------------------------------- animation

	string PathOf(Transform t)
	{
		var parts = new List<string>();
		// Names from below Root joined with '/': Root > Hips > Spine gives "Hips/Spine", the form
		// SetCurve takes relative to the Animation's GameObject.
		for (Transform c = t; c != null && c != Root.transform; c = c.parent) parts.Add(c.name);
		parts.Reverse();
		return string.Join("/", parts);
	}

	void BuildAnimations()
	{
		var anims = json.Objects("animations").ToList();
		if (anims.Count == 0) return;
		// One Animation on the root holds every clip; nothing plays until the caller starts one by
		// a name from ClipNames.
		var anim = Root.AddComponent<Animation>();
		anim.playAutomatically = false;
		// Animated even while off screen; with culling the model would freeze
		// at its first frame.
		anim.cullingType = AnimationCullingType.AlwaysAnimate;
		int n = 0;
		foreach (var anim0 in anims)
		{
			// An unnamed animation is called "animation" plus its position among all animations.
			var clip = new AnimationClip { legacy = true, name = anim0.Str("name").Length > 0 ? anim0.Str("name") : "animation" + n };
			Created.Add(clip);
			var samplers = anim0.Objects("samplers").ToList();
			foreach (var chan in anim0.Objects("channels"))
			{
				var target = chan.Obj("target");
				if (target == null || !target.Has("node")) continue;
				int node = (int)target.Num("node");
				// Channels aimed at an out-of-range node or one outside the chosen scene are
				// skipped.
				if (node >= nodes.Length || nodes[node] == null || !nodes[node].IsChildOf(Root.transform)) continue;
				string path = PathOf(nodes[node]);
				var sampler = samplers.ElementAtOrDefault((int)chan.Num("sampler"));
				if (sampler == null) continue;
				var times = ReadFloats((int)sampler.Num("input"), out _);
				var values = ReadFloats((int)sampler.Num("output"), out int comps);
				string interp = sampler.Str("interpolation");
				bool cubic = interp == "CUBICSPLINE", step = interp == "STEP";
				// With cubic splines glTF stores in-tangent, value, out-tangent;
				// only the values drive the curves.
				float V(int k, int c) => values[(cubic ? k * 3 + 1 : k) * comps + c];
				// The time accessor sets the key count.
				int count = times.Length;
				switch (target.Str("path"))
				{
					case "translation":
						SetCurves(clip, path, new[] { "localPosition.x", "localPosition.y", "localPosition.z" }, times, step,
							(k, c) => c == 0 ? -V(k, 0) : V(k, c));
						break;
					case "scale":
						SetCurves(clip, path, new[] { "localScale.x", "localScale.y", "localScale.z" }, times, step, V);
						break;
					case "rotation":
						var q = new Quaternion[count];
						for (int k = 0; k < count; k++)
						{
							q[k] = Rot(V(k, 0), V(k, 1), V(k, 2), V(k, 3));
							// Keep neighbours on the same side; the conversion can flip sign.
							if (k > 0 && Quaternion.Dot(q[k], q[k - 1]) < 0) q[k] = new Quaternion(-q[k].x, -q[k].y, -q[k].z, -q[k].w);
						}
						SetCurves(clip, path, new[] { "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w" }, times, step,
							(k, c) => q[k][c]);
						break;
					default:
						// Any other path, morph weights included, only adds a warning.
						Warnings.Add("Morph target animations are not played.");
						break;
				}
			}
			clip.EnsureQuaternionContinuity();
			anim.AddClip(clip, clip.name);
			ClipNames.Add(clip.name);
			n++;
		}
	}

	/// <summary>
	/// Writes one curve per property, key k at times[k] with value(k, c), onto the Transform at
	/// path.
	/// </summary>
	static void SetCurves(AnimationClip clip, string path, string[] properties, float[] times, bool step, Func<int, int, float> value)
	{
		int count = times.Length;
		for (int c = 0; c < properties.Length; c++)
		{
			var keys = new Keyframe[count];
			for (int k = 0; k < count; k++) keys[k] = new Keyframe(times[k], value(k, c));
			// Tangents from the neighbouring keys; STEP makes the curve jump at
			// each key, otherwise it is linear.
			for (int k = 0; k < count; k++)
			{
				// Each tangent is the slope of the adjacent segment, which keeps every segment
				// straight: keys (0, 0), (1, 2), (3, 2) give the middle key inTangent 2 and
				// outTangent 0. Max(1e-6) stops two keys at one time from dividing by zero; end
				// keys get 0.
				float inT = k > 0 ? (keys[k].value - keys[k - 1].value) / Mathf.Max(1e-6f, keys[k].time - keys[k - 1].time) : 0;
				float outT = k < count - 1 ? (keys[k + 1].value - keys[k].value) / Mathf.Max(1e-6f, keys[k + 1].time - keys[k].time) : 0;
				// Infinite tangents make the curve hold each key's value until the next key.
				keys[k].inTangent = step ? float.PositiveInfinity : inT;
				keys[k].outTangent = step ? float.PositiveInfinity : outT;
			}
			clip.SetCurve(path, typeof(Transform), properties[c], new AnimationCurve(keys));
		}
	}
}
