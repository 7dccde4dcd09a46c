// Stand-in for the engine's meshes and their renderers (UnityEngine): a Mesh holds its vertex data,
// submeshes, bones' weights and bind poses and recalculates normals and bounds; renderers hold their
// mesh and materials and give world bounds (a skinned one from its bones' pose), a line renderer its
// points; primitives are the engine's quad and cube. There is no GPU: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Lines = 3 }
    public enum PrimitiveType { Cube = 3, Quad = 5 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        Vector3[] positions = new Vector3[0];
        internal Vector3[] normals = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        internal Color[] colors = new Color[0];
        readonly List<(int[] indices, MeshTopology topology)> subMeshes = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };
        public IndexFormat indexFormat;
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;
        public bool isReadable => true;

        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = (Vector3[])value.Clone(); }
        public int vertexCount => positions.Length;
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public Color32[] colors32 { set => colors = value.Select(c => (Color)c).ToArray(); }
        /// <summary>All submeshes' triangles; set, the mesh becomes one submesh of them (its bounds recalculated).</summary>
        public int[] triangles
        {
            get => Enumerable.Range(0, subMeshCount).SelectMany(GetTriangles).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(positions); }
        public void SetVertices(List<Vector3> inVertices) => positions = inVertices.ToArray();
        public void SetVertices(NativeArray<Vector3> inVertices) => positions = inVertices.ToArray();
        /// <summary>Updated often: a hint for the GPU buffers, which there are none of.</summary>
        public void MarkDynamic() { }

        /// <summary>No vertex data and one empty submesh.</summary>
        public void Clear()
        {
            (positions, normals, uvs, colors) = (new Vector3[0], new Vector3[0], new Vector2[0], new Color[0]);
            subMeshes.Clear();
            subMeshes.Add((new int[0], MeshTopology.Triangles));
        }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) this.uvs = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add((new int[0], MeshTopology.Triangles));
            }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) =>
            SetIndices(triangles.ToList(), MeshTopology.Triangles, submesh, calculateBounds);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(NativeArray<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(indices.ToList(), topology, submesh, calculateBounds, baseVertex);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (indices.Any(i => i + baseVertex < 0 || i + baseVertex >= positions.Length))
                throw new ArgumentException("Mesh.SetIndices: some indices are out of the vertex range");
            subMeshes[submesh] = (indices.Select(i => i + baseVertex).ToArray(), topology);
            if (calculateBounds) RecalculateBounds();
        }
        public MeshTopology GetTopology(int submesh) => subMeshes[submesh].topology;
        public int[] GetTriangles(int submesh) => subMeshes[submesh].topology == MeshTopology.Triangles ? (int[])subMeshes[submesh].indices.Clone() : new int[0];

        /// <summary>Each vertex gets the sum of its triangles' area-weighted normals, normalised; with the
        /// engine's clockwise front faces a triangle's normal is (b - a) x (c - a).</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[positions.Length];
            for (int s = 0; s < subMeshCount; s++)
            {
                int[] t = GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(positions[t[i + 1]] - positions[t[i]], positions[t[i + 2]] - positions[t[i]]);
                    for (int k = 0; k < 3; k++) sum[t[i + k]] += n;
                }
            }
            normals = sum.Select(n => n.normalized).ToArray();
        }

        /// <summary>Tangents only feed normal mapping on the GPU: there is none to feed.</summary>
        public void RecalculateTangents() { }

        public void RecalculateBounds() =>
            bounds = positions.Length == 0 ? default : GeometryUtility.CalculateBounds(positions, Matrix4x4.identity);

        /// <summary>The engine's quad (facing -z, in the xy plane) and cube (six faces of four vertices), one
        /// unit across and centred on the origin.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            Vector3[] faces = type == PrimitiveType.Quad ? new[] { Vector3.forward * -1f }
                : new[] { Vector3.right, Vector3.up, Vector3.forward, Vector3.right * -1f, Vector3.up * -1f, Vector3.forward * -1f };
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            foreach (Vector3 normal in faces)
            {
                // u and w span the face so that (u + w) x u is the outward normal: clockwise from outside.
                Vector3 u = normal.y != 0f ? Vector3.right : Vector3.Cross(normal, Vector3.up), w = Vector3.Cross(u, normal);
                Vector3 centre = type == PrimitiveType.Quad ? Vector3.zero : normal * 0.5f;
                triangles.AddRange(new[] { 0, 3, 1, 3, 0, 2 }.Select(i => i + v.Count));
                for (int i = 0; i < 4; i++)
                {
                    v.Add(centre + u * ((i & 1) - 0.5f) + w * ((i >> 1) - 0.5f));
                    n.Add(normal);
                    uvs.Add(new Vector2(i & 1, i >> 1));
                }
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles.ToArray(), 0);
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    /// <summary>The collider that a primitive comes with; nothing here simulates physics.</summary>
    public class Collider : Component { }

    public static class Physics
    {
        /// <summary>The engine's default.</summary>
        public static Vector3 gravity => new Vector3(0f, -9.81f, 0f);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        /// <summary>The mesh's bounds in world space; without a mesh, a point at the renderer's position.</summary>
        public virtual Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 min = mesh.bounds.min, max = mesh.bounds.max;
                Vector3[] corners = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)).ToArray();
                return GeometryUtility.CalculateBounds(corners, transform.localToWorldMatrix);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>A line through its positions (local ones unless useWorldSpace), with its widths and colours.</summary>
    public class LineRenderer : Renderer
    {
        // The engine's new line: two points one unit apart along z.
        Vector3[] points = { Vector3.zero, Vector3.forward };
        public bool useWorldSpace = true, loop;
        public float widthMultiplier = 1f, startWidth = 1f, endWidth = 1f;
        public int numCapVertices;
        public Color startColor = Color.white, endColor = Color.white;

        /// <summary>A new count keeps the first points; added ones are at the origin.</summary>
        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        /// <summary>The first positionCount points of the array (fewer when it is shorter); the count stays.</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;

        /// <summary>Around the vertices skinned by the bones' current pose: each vertex through its bones'
        /// localToWorldMatrix * bindpose, blended by its weights.</summary>
        public override Bounds bounds
        {
            get
            {
                Mesh m = sharedMesh;
                if (m == null || m.bindposes.Length != bones.Length || m.boneWeights.Length != m.vertices.Length || m.vertices.Length == 0)
                    return new Bounds(transform.position, Vector3.zero);
                Matrix4x4[] skin = bones.Select((b, i) => b.localToWorldMatrix * m.bindposes[i]).ToArray();
                Vector3[] world = m.vertices.Select((v, i) =>
                {
                    BoneWeight w = m.boneWeights[i];
                    return skin[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0 + skin[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1
                        + skin[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2 + skin[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
                }).ToArray();
                return GeometryUtility.CalculateBounds(world, Matrix4x4.identity);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}
