using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>Writes the splat files that the tests load: 3DGS .ply and .spz.</summary>
static class SplatFiles
{
    /// <summary>Splat i sits at (i, 2i, -i) / 10 with opacity logit (i % 10) - 5, log scales -3,
    /// -2, -1 + i / n, no rotation and SH rest value k / 100 for property f_rest_k.</summary>
    public static string Ply(string path, int n, int restCount = 9)
    {
        string[] props = new[] { "x", "y", "z", "f_dc_0", "f_dc_1", "f_dc_2" }
            .Concat(Enumerable.Range(0, restCount).Select(k => "f_rest_" + k))
            .Concat(new[] { "opacity", "scale_0", "scale_1", "scale_2", "rot_0", "rot_1", "rot_2", "rot_3" }).ToArray();
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes($"ply\nformat binary_little_endian 1.0\nelement vertex {n}\n"
            + string.Concat(props.Select(p => $"property float {p}\n")) + "end_header\n"));
        for (int i = 0; i < n; i++)
        {
            w.Write(i / 10f); w.Write(2 * i / 10f); w.Write(-i / 10f);
            w.Write(1f); w.Write(0f); w.Write(-1f);
            for (int k = 0; k < restCount; k++) w.Write(k / 100f);
            w.Write(i % 10 - 5f); w.Write(-3f); w.Write(-2f); w.Write(-1f + i / (float)n);
            w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f);
        }
        return path;
    }

    /// <summary>SH degree 1, 8 fraction bits; splat i at (i, 0, -i) / 4 with alpha byte i, a quarter
    /// turn about x as its rotation.</summary>
    public static string Spz(string path, int n, int version)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0x5053474eu); w.Write((uint)version); w.Write((uint)n); w.Write((byte)1); w.Write((byte)8); w.Write((short)0);
        for (int i = 0; i < n; i++) { Fixed(w, i * 64); Fixed(w, 0); Fixed(w, -i * 64); }
        for (int i = 0; i < n; i++) w.Write((byte)i);
        for (int i = 0; i < n * 3; i++) w.Write((byte)128);
        for (int i = 0; i < n * 3; i++) w.Write((byte)144);
        for (int i = 0; i < n; i++)
            if (version == 3) w.Write(3u << 30 | 511u << 20);
            else { w.Write((byte)218); w.Write((byte)128); w.Write((byte)128); }
        for (int i = 0; i < n * 9; i++) w.Write((byte)192);
        w.Flush();
        using (var gz = new GZipStream(File.Create(path), CompressionLevel.Fastest)) gz.Write(ms.ToArray());
        return path;
    }

    static void Fixed(BinaryWriter w, int v) { w.Write((byte)v); w.Write((byte)(v >> 8)); w.Write((byte)(v >> 16)); }
}
