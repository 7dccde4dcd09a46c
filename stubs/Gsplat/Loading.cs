// Stand-in for the splat package's file readers (Gsplat): binary little-endian 3DGS .ply and .spz,
// converted from the file's frame to the engine's (right, up, forward).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace Gsplat
{
    /// <summary>The vertex element of a .ply header; the stream is left at the first vertex.</summary>
    public class PlyHeaderInfo
    {
        public uint VertexCount { get; }
        public int PropertyCount => Properties.Count;
        /// <summary>Property indices (each property a 4-byte float); -1 when absent.</summary>
        public int OpacityOffset => Properties.IndexOf("opacity");
        public int ScaleOffset => Properties.IndexOf("scale_0");
        internal readonly List<string> Properties = new List<string>();

        public PlyHeaderInfo(Stream s)
        {
            string line = ReadLine(s);
            if (line != "ply") throw new InvalidDataException("not a .ply file");
            bool inVertex = false;
            while ((line = ReadLine(s)) != "end_header")
            {
                string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0] == "comment") continue;
                if (w[0] == "format" && w[1] != "binary_little_endian") throw new InvalidDataException("only binary little-endian .ply is read, not " + w[1]);
                if (w[0] == "element")
                {
                    inVertex = w[1] == "vertex";
                    if (inVertex) VertexCount = uint.Parse(w[2]);
                    else if (VertexCount > 0) throw new InvalidDataException("elements after the vertices are not read");
                }
                else if (w[0] == "property" && inVertex)
                {
                    if (w[1] != "float") throw new InvalidDataException($"property {w[2]} is {w[1]}, not float");
                    Properties.Add(w[2]);
                }
            }
        }

        static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            for (int b; (b = s.ReadByte()) != '\n';)
            {
                if (b < 0 || sb.Length > 4096) throw new InvalidDataException("truncated .ply header");
                if (b != '\r') sb.Append((char)b);
            }
            return sb.ToString();
        }
    }

    static class Splats
    {
        const float ShC0 = 0.2820948f;
        public static float Sigmoid(float x) => 1f / (1f + (float)Math.Exp(-x));
        static int Coefficients(int bands) => bands switch { 1 => 3, 2 => 8, 3 => 15, _ => 0 };

        public static void ReadPly(GsplatAsset asset, string path, Action<float> progress, SourceCoordinates frame, float opacityPrune)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            var header = new PlyHeaderInfo(fs);
            var p = header.Properties;
            int Need(string name) => p.IndexOf(name) is int i && i >= 0 ? i : throw new InvalidDataException("no property " + name);
            int x = Need("x"), dc = Need("f_dc_0"), opacity = Need("opacity"), scale = Need("scale_0"), rot = Need("rot_0");
            int rest = p.IndexOf("f_rest_0"), restCount = rest < 0 ? 0 : p.FindAll(n => n.StartsWith("f_rest_")).Count;
            int bands = restCount >= 45 ? 3 : restCount >= 24 ? 2 : restCount >= 9 ? 1 : 0, coeffs = Coefficients(bands);
            int perChannel = restCount / 3;
            float logitPrune = opacityPrune > 0f ? (float)Math.Log(opacityPrune / (1f - opacityPrune)) : float.NegativeInfinity;

            int stride = p.Count * 4;
            var row = new byte[stride];
            var f = new float[p.Count];
            var pos = new List<Vector3>(); var scl = new List<Vector3>(); var rots = new List<Vector4>(); var cols = new List<Vector4>();
            var sh = new List<float>();
            for (uint i = 0; i < header.VertexCount; i++)
            {
                fs.ReadExactly(row, 0, stride);
                Buffer.BlockCopy(row, 0, f, 0, stride);
                if (f[opacity] < logitPrune) continue;
                if (asset.MinImportance > 0f && GsplatAsset.SplatImportance(f[opacity], f[scale], f[scale + 1], f[scale + 2]) < asset.MinImportance) continue;
                pos.Add(new Vector3(f[x], f[x + 1], f[x + 2]));
                scl.Add(new Vector3((float)Math.Exp(f[scale]), (float)Math.Exp(f[scale + 1]), (float)Math.Exp(f[scale + 2])));
                // rot_0 is w.
                rots.Add(new Vector4(f[rot + 1], f[rot + 2], f[rot + 3], f[rot]));
                cols.Add(new Vector4(0.5f + ShC0 * f[dc], 0.5f + ShC0 * f[dc + 1], 0.5f + ShC0 * f[dc + 2], Sigmoid(f[opacity])));
                // f_rest is stored channel by channel; the asset keeps r, g, b per coefficient.
                for (int k = 0; k < coeffs; k++)
                    for (int c = 0; c < 3; c++) sh.Add(f[rest + c * perChannel + k]);
                if ((i & 0xFFFF) == 0) progress?.Invoke(i / (float)header.VertexCount);
            }
            Fill(asset, pos.ToArray(), scl.ToArray(), rots.ToArray(), cols.ToArray(), sh.ToArray(), bands, frame);
            progress?.Invoke(1f);
        }

        /// <summary>Gzip around a 16-byte header (magic "NGSP", version 2 or 3, count, SH degree,
        /// fraction bits, flags), then positions, alphas, colours, scales, rotations and SH, each for
        /// all splats in turn.</summary>
        public static void ReadSpz(GsplatAsset asset, string path, SourceCoordinates frame)
        {
            byte[] d;
            using (var gz = new GZipStream(File.OpenRead(path), System.IO.Compression.CompressionMode.Decompress))
            using (var ms = new MemoryStream()) { gz.CopyTo(ms); d = ms.ToArray(); }
            if (d.Length < 16 || BitConverter.ToUInt32(d, 0) != 0x5053474e) throw new InvalidDataException("not a .spz file");
            uint version = BitConverter.ToUInt32(d, 4);
            int n = checked((int)BitConverter.ToUInt32(d, 8)), bands = d[12], fraction = d[13];
            if (version < 2 || version > 3 || bands > 3) throw new InvalidDataException($"unsupported .spz (version {version}, SH degree {bands})");
            int coeffs = Coefficients(bands), rotBytes = version == 3 ? 4 : 3;
            int o = 16, alphas = o + n * 9, colours = alphas + n, scales = colours + n * 3, rotations = scales + n * 3, shs = rotations + n * rotBytes;
            if (d.Length < shs + n * coeffs * 3) throw new InvalidDataException("truncated .spz file");

            var pos = new Vector3[n]; var scl = new Vector3[n]; var rots = new Vector4[n]; var cols = new Vector4[n];
            var sh = new float[n * coeffs * 3];
            float unit = 1f / (1 << fraction);
            for (int i = 0; i < n; i++)
            {
                int Fixed(int at) => (d[at] | d[at + 1] << 8 | (sbyte)d[at + 2] << 16);
                int b = o + i * 9;
                pos[i] = new Vector3(Fixed(b) * unit, Fixed(b + 3) * unit, Fixed(b + 6) * unit);
                float Colour(int k) => 0.5f + ShC0 * ((d[colours + i * 3 + k] / 255f - 0.5f) / 0.15f);
                cols[i] = new Vector4(Colour(0), Colour(1), Colour(2), d[alphas + i] / 255f);
                float Scale(int k) => (float)Math.Exp(d[scales + i * 3 + k] / 16f - 10f);
                scl[i] = new Vector3(Scale(0), Scale(1), Scale(2));
                rots[i] = version == 3 ? SmallestThree(BitConverter.ToUInt32(d, rotations + i * 4)) : FirstThree(d, rotations + i * 3);
                for (int k = 0; k < coeffs * 3; k++) sh[i * coeffs * 3 + k] = (d[shs + i * coeffs * 3 + k] - 128) / 128f;
            }
            Fill(asset, pos, scl, rots, cols, sh, bands, frame);
        }

        /// <summary>Version 2: x, y, z as bytes over [-1, 1], w positive.</summary>
        static Vector4 FirstThree(byte[] d, int at)
        {
            float x = d[at] / 127.5f - 1f, y = d[at + 1] / 127.5f - 1f, z = d[at + 2] / 127.5f - 1f;
            return new Vector4(x, y, z, (float)Math.Sqrt(Math.Max(0f, 1f - x * x - y * y - z * z)));
        }

        /// <summary>Version 3: the largest component's index in the top two bits, the other three as
        /// 9-bit magnitudes over [0, 1/sqrt 2] with a sign bit each, the last component lowest.</summary>
        static Vector4 SmallestThree(uint bits)
        {
            var q = new float[4];
            int largest = (int)(bits >> 30);
            float sum = 0f;
            for (int i = 3; i >= 0; i--)
            {
                if (i == largest) continue;
                float v = (bits & 511u) / 511f * 0.70710678f;
                q[i] = (bits >> 9 & 1u) != 0 ? -v : v;
                bits >>= 10;
                sum += q[i] * q[i];
            }
            q[largest] = (float)Math.Sqrt(Math.Max(0f, 1f - sum));
            return new Vector4(q[0], q[1], q[2], q[3]);
        }

        /// <summary>Mirrors the axes that differ from the engine's frame, normalises the rotations and
        /// sets the counts and bounds.</summary>
        static void Fill(GsplatAsset asset, Vector3[] pos, Vector3[] scl, Vector4[] rot, Vector4[] col, float[] sh, int bands, SourceCoordinates frame)
        {
            Vector3 flip = Flip(frame);
            Vector3 min = pos.Length > 0 ? Vector3.Scale(pos[0], flip) : Vector3.zero, max = min;
            for (int i = 0; i < pos.Length; i++)
            {
                pos[i] = Vector3.Scale(pos[i], flip);
                min = Vector3.Min(min, pos[i]);
                max = Vector3.Max(max, pos[i]);
                rot[i] = MirrorRotation(rot[i], flip);
            }
            asset.Positions = pos; asset.Scales = scl; asset.Rotations = rot; asset.Colors = col;
            asset.SHs = sh.Length > 0 ? sh : null;
            asset.SHBands = bands;
            asset.Bounds = Bounds.FromMinMax(min, max);
        }

        /// <summary>Sign of each axis from the file's frame to right, up, forward.</summary>
        public static Vector3 Flip(SourceCoordinates frame) => frame switch
        {
            SourceCoordinates.Rdf => new Vector3(1f, -1f, 1f),
            SourceCoordinates.Luf => new Vector3(-1f, 1f, 1f),
            SourceCoordinates.Ruf => Vector3.one,
            _ => new Vector3(1f, 1f, -1f),
        };

        /// <summary>Under a mirror of one axis, a rotation keeps its component on that axis and turns
        /// the other two around; the result is normalised.</summary>
        public static Vector4 MirrorRotation(Vector4 q, Vector3 flip)
        {
            float det = flip.x * flip.y * flip.z;
            q = new Vector4(q.x * flip.x * det, q.y * flip.y * det, q.z * flip.z * det, q.w);
            float m = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m > 0f ? new Vector4(q.x / m, q.y / m, q.z / m, q.w / m) : new Vector4(0f, 0f, 0f, 1f);
        }
    }
}
