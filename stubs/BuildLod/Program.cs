// Stand-in for the build-lod tool: turns a .ply or .spz into the .rad LoD file that SelriliaRad reads
// (layout in SelriliaRad.cs). The leaves are the source splats as stored, the reader converts their
// frame; each parent merges up to eight children, split by position, into one splat that covers them.
// Prints "phase: ..." lines as it goes; exits 1 with the reason on standard error.
using System;
using System.IO;
using System.Linq;
using Gsplat;
using UnityEngine;

static class Program
{
    class Node
    {
        public int Leaf = -1;
        public Node[] Children;
        public Vector3 Position, Scale;
        public Vector4 Color;
        public float[] Sh;
    }

    static GsplatAsset asset;
    static int coeffs;

    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: build-lod <input.ply|input.spz> <output.rad>");
            return 2;
        }
        try
        {
            Console.WriteLine("phase: reading");
            string ext = Path.GetExtension(args[0]).ToLowerInvariant();
            if (ext == ".spz") { var spz = ScriptableObject.CreateInstance<GsplatAssetSpzUncompressed>(); spz.LoadFromSpz(args[0], SourceCoordinates.Ruf); asset = spz; }
            else if (ext == ".ply") { asset = ScriptableObject.CreateInstance<GsplatAssetUncompressed>(); asset.LoadFromPly(args[0], null, SourceCoordinates.Ruf, 0f); }
            else throw new InvalidDataException("not a .ply or .spz file: " + args[0]);
            int n = (int)asset.SplatCount;
            if (n == 0) throw new InvalidDataException("no splats in " + args[0]);
            coeffs = asset.SHs != null ? asset.SHs.Length / n / 3 : 0;

            Console.WriteLine("phase: building tree");
            int[] order = Enumerable.Range(0, n).ToArray();
            Node root = Build(order, 0, n);

            Console.WriteLine("phase: writing");
            // Breadth first: the root, then every node's children side by side.
            var nodes = new System.Collections.Generic.List<Node> { root };
            for (int i = 0; i < nodes.Count; i++) if (nodes[i].Children != null) nodes.AddRange(nodes[i].Children);
            using (var w = new BinaryWriter(File.Create(args[1])))
            {
                w.Write(0x44415253u); w.Write(1u); w.Write(nodes.Count); w.Write(n); w.Write(coeffs);
                w.Write(nodes.Count > n ? 1 : 0); w.Write(0L);
                int next = 1;
                foreach (Node node in nodes)
                {
                    Write(w, node);
                    int children = node.Children?.Length ?? 0;
                    w.Write(children); w.Write(children > 0 ? next : 0);
                    next += children;
                }
            }
            Console.WriteLine($"done: {nodes.Count} nodes over {n} splats");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("build-lod: " + e.Message);
            return 1;
        }
    }

    /// <summary>A leaf for one splat; otherwise up to eight groups from three median splits on the
    /// longest axis, each built in turn, merged into their parent.</summary>
    static Node Build(int[] order, int lo, int hi)
    {
        if (hi - lo == 1) return Leaf(order[lo]);
        var groups = new System.Collections.Generic.List<(int, int)>();
        Split(order, lo, hi, 3, groups);
        var node = new Node { Children = groups.Select(g => Build(order, g.Item1, g.Item2)).ToArray() };
        Merge(node);
        return node;
    }

    static void Split(int[] order, int lo, int hi, int depth, System.Collections.Generic.List<(int, int)> groups)
    {
        if (depth == 0 || hi - lo <= 1) { groups.Add((lo, hi)); return; }
        Vector3 min = asset.Positions[order[lo]], max = min;
        for (int i = lo; i < hi; i++) { min = Vector3.Min(min, asset.Positions[order[i]]); max = Vector3.Max(max, asset.Positions[order[i]]); }
        Vector3 size = max - min;
        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        int[] part = order[lo..hi];
        float[] keys = part.Select(i => asset.Positions[i][axis]).ToArray();
        Array.Sort(keys, part);
        part.CopyTo(order, lo);
        int mid = (lo + hi) / 2;
        Split(order, lo, mid, depth - 1, groups);
        Split(order, mid, hi, depth - 1, groups);
    }

    static Node Leaf(int i) => new Node { Leaf = i, Position = asset.Positions[i], Scale = asset.Scales[i], Color = asset.Colors[i] };

    /// <summary>Weights are opacity times mean face area; the parent sits at the weighted mean, spreads
    /// over its children's positions and sizes, and is as opaque as they are together.</summary>
    static void Merge(Node node)
    {
        float total = 0f, clear = 1f;
        Vector3 position = Vector3.zero;
        var color = new Vector3();
        var sh = new float[coeffs * 3];
        var weights = new float[node.Children.Length];
        for (int c = 0; c < node.Children.Length; c++)
        {
            Node k = node.Children[c];
            Vector3 s = k.Scale;
            float w = k.Color.w * (s.x * s.y + s.y * s.z + s.x * s.z) / 3f + 1e-12f;
            weights[c] = w;
            total += w;
            position += k.Position * w;
            color += new Vector3(k.Color.x, k.Color.y, k.Color.z) * w;
            clear *= 1f - k.Color.w;
            for (int j = 0; j < sh.Length; j++) sh[j] += Sh(k, j) * w;
        }
        node.Position = position / total;
        var spread = new Vector3();
        for (int c = 0; c < node.Children.Length; c++)
        {
            Vector3 d = node.Children[c].Position - node.Position, s = node.Children[c].Scale;
            spread += new Vector3(d.x * d.x + s.x * s.x, d.y * d.y + s.y * s.y, d.z * d.z + s.z * s.z) * weights[c];
        }
        node.Scale = new Vector3((float)Math.Sqrt(spread.x / total), (float)Math.Sqrt(spread.y / total), (float)Math.Sqrt(spread.z / total));
        color /= total;
        node.Color = new Vector4(color.x, color.y, color.z, 1f - clear);
        for (int j = 0; j < sh.Length; j++) sh[j] /= total;
        node.Sh = sh;
    }

    static float Sh(Node node, int j) => node.Leaf >= 0 ? asset.SHs[node.Leaf * coeffs * 3 + j] : node.Sh[j];

    static void Write(BinaryWriter w, Node node)
    {
        Vector4 r = node.Leaf >= 0 ? asset.Rotations[node.Leaf] : new Vector4(0f, 0f, 0f, 1f);
        foreach (float f in new[] { node.Position.x, node.Position.y, node.Position.z, node.Scale.x, node.Scale.y, node.Scale.z,
            r.x, r.y, r.z, r.w, node.Color.x, node.Color.y, node.Color.z, node.Color.w })
            w.Write(f);
        for (int j = 0; j < coeffs * 3; j++) w.Write(Sh(node, j));
    }
}
