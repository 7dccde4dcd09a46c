using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Gsplat;

/// <summary>
/// Reader of the .rad LoD files that build-lod writes. A 32-byte header ("SRAD", version 1, node count,
/// leaf count, SH coefficients per node, flags with bit 0 = LoD tree, 8 reserved bytes) is followed by
/// one 4-byte-aligned record per node, root first and the children of each node side by side: position,
/// scale, rotation (x, y, z, w), colour (r, g, b, opacity), SH (r, g, b per coefficient), child count and
/// first child. Leaves are the source splats, with no children.
/// </summary>
public static class SelriliaRad
{
    public const uint Magic = 0x44415253;
    public const int HeaderBytes = 32;

    /// <summary>Only opens the handle; StartDecoding reads the file.</summary>
    public static File Open(string path, int shDegree, SourceCoordinates coordinates) => new File(path, shDegree, coordinates);

    public sealed class File : IDisposable
    {
        readonly string path;
        readonly int shDegree;
        readonly SourceCoordinates coordinates;
        // Guards the arrays: Dispose may run while the worker still writes a block.
        readonly object gate = new object();
        int count, decoded;
        volatile bool failed, disposed;

        /// <summary>Nodes in the file; 0 until the header is read.</summary>
        public int Count => Volatile.Read(ref count);
        /// <summary>Nodes already in the arrays, in file order. Read from other threads.</summary>
        public int Decoded => Volatile.Read(ref decoded);
        public bool Failed => failed;
        public string Error { get; private set; }
        public bool HasLod { get; private set; }
        /// <summary>SH floats per node kept: the file's coefficients cut to the requested degree, times 3.</summary>
        public int ShStride { get; private set; }
        // Unmanaged arrays owned by the file until Dispose: float3, float3, float4, float4, ShStride floats, uint, uint.
        public IntPtr Positions { get; private set; }
        public IntPtr Scales { get; private set; }
        public IntPtr Rotations { get; private set; }
        public IntPtr Colors { get; private set; }
        public IntPtr SHs { get; private set; }
        public IntPtr ChildCounts { get; private set; }
        public IntPtr ChildStarts { get; private set; }

        internal File(string path, int shDegree, SourceCoordinates coordinates)
        {
            this.path = path;
            this.shDegree = shDegree;
            this.coordinates = coordinates;
        }

        public Task StartDecoding() => Task.Run(Decode);

        void Decode()
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                {
                    var header = new byte[HeaderBytes];
                    fs.ReadExactly(header);
                    if (BitConverter.ToUInt32(header, 0) != Magic || BitConverter.ToUInt32(header, 4) != 1)
                        throw new InvalidDataException("not a version 1 .rad file");
                    int n = BitConverter.ToInt32(header, 8);
                    int fileCoeffs = BitConverter.ToInt32(header, 16);
                    if (n <= 0 || fileCoeffs < 0 || fileCoeffs > 15) throw new InvalidDataException("bad .rad header");
                    HasLod = (BitConverter.ToInt32(header, 20) & 1) != 0;
                    int coeffs = Math.Min(fileCoeffs, shDegree >= 3 ? 15 : shDegree == 2 ? 8 : shDegree == 1 ? 3 : 0);
                    ShStride = coeffs * 3;
                    lock (gate)
                    {
                        if (disposed) return;
                        Positions = Marshal.AllocHGlobal((IntPtr)(n * 12L));
                        Scales = Marshal.AllocHGlobal((IntPtr)(n * 12L));
                        Rotations = Marshal.AllocHGlobal((IntPtr)(n * 16L));
                        Colors = Marshal.AllocHGlobal((IntPtr)(n * 16L));
                        SHs = ShStride > 0 ? Marshal.AllocHGlobal((IntPtr)(n * ShStride * 4L)) : IntPtr.Zero;
                        ChildCounts = Marshal.AllocHGlobal((IntPtr)(n * 4L));
                        ChildStarts = Marshal.AllocHGlobal((IntPtr)(n * 4L));
                    }
                    Volatile.Write(ref count, n);

                    // Mirrors the axes that differ from the engine's right, up, forward.
                    float fx = coordinates == SourceCoordinates.Luf ? -1f : 1f;
                    float fy = coordinates == SourceCoordinates.Rdf ? -1f : 1f;
                    float fz = coordinates == SourceCoordinates.Rdf || coordinates == SourceCoordinates.Luf || coordinates == SourceCoordinates.Ruf ? 1f : -1f;
                    float det = fx * fy * fz;
                    int recordFloats = 14 + fileCoeffs * 3 + 2;
                    const int Block = 4096;
                    var bytes = new byte[Block * recordFloats * 4];
                    var f = new float[Block * recordFloats];
                    var pos = new float[Block * 3]; var scale = new float[Block * 3]; var rot = new float[Block * 4];
                    var color = new float[Block * 4]; var sh = new float[Math.Max(1, Block * ShStride)];
                    var childCount = new int[Block]; var childStart = new int[Block];
                    for (int start = 0; start < n && !disposed; start += Block)
                    {
                        int m = Math.Min(Block, n - start);
                        fs.ReadExactly(bytes, 0, m * recordFloats * 4);
                        Buffer.BlockCopy(bytes, 0, f, 0, m * recordFloats * 4);
                        for (int i = 0; i < m; i++)
                        {
                            int o = i * recordFloats;
                            pos[i * 3] = f[o] * fx; pos[i * 3 + 1] = f[o + 1] * fy; pos[i * 3 + 2] = f[o + 2] * fz;
                            Array.Copy(f, o + 3, scale, i * 3, 3);
                            // A mirrored axis keeps its rotation component and turns the other two around.
                            rot[i * 4] = f[o + 6] * fx * det; rot[i * 4 + 1] = f[o + 7] * fy * det;
                            rot[i * 4 + 2] = f[o + 8] * fz * det; rot[i * 4 + 3] = f[o + 9];
                            Array.Copy(f, o + 10, color, i * 4, 4);
                            Array.Copy(f, o + 14, sh, i * ShStride, ShStride);
                            childCount[i] = BitConverter.ToInt32(bytes, (o + recordFloats - 2) * 4);
                            childStart[i] = BitConverter.ToInt32(bytes, (o + recordFloats - 1) * 4);
                        }
                        lock (gate)
                        {
                            if (disposed) return;
                            Marshal.Copy(pos, 0, Positions + start * 12, m * 3);
                            Marshal.Copy(scale, 0, Scales + start * 12, m * 3);
                            Marshal.Copy(rot, 0, Rotations + start * 16, m * 4);
                            Marshal.Copy(color, 0, Colors + start * 16, m * 4);
                            if (ShStride > 0) Marshal.Copy(sh, 0, SHs + start * ShStride * 4, m * ShStride);
                            Marshal.Copy(childCount, 0, ChildCounts + start * 4, m);
                            Marshal.Copy(childStart, 0, ChildStarts + start * 4, m);
                        }
                        Volatile.Write(ref decoded, start + m);
                    }
                }
            }
            catch (Exception e)
            {
                Error = e.Message;
                failed = true;
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                foreach (IntPtr p in new[] { Positions, Scales, Rotations, Colors, SHs, ChildCounts, ChildStarts })
                    if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                Positions = Scales = Rotations = Colors = SHs = ChildCounts = ChildStarts = IntPtr.Zero;
            }
        }
    }
}
