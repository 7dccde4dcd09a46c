/*
 * Packs a room mesh into a compact binary blob of header, centimetre-quantised vertices and 16- or
 * 32-bit triangle indices, splits it into numbered chunks with a small ack message, and on the
 * receiving side rebuilds it and converts it to a GLB. A sender calls Encode, tags the blob with
 * Id, then calls EncodeChunk for each index below ChunkCount. The receiver decodes each packet
 * with TryDecodeChunk, feeds it to an Assembly built with the chunk count, and reports progress
 * through EncodeAck with Assembly.FirstMissing. Once the Assembly is Complete, Blob() goes to
 * TryToGlb. Both sides choose the index width from the vertex count, so they must agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Selrilia.VR
{
    // Compact anchored-room-scan wire format: anchor id + anchor-local position vertices
    // in centimetres + triangles. Pure functions, no headset dependencies.
    public static class SelriliaRoomScan
    {
        const uint Magic = 0x3153524B; // 'KRS1' little-endian

        /// <summary>
        /// The layout starts with four 32-bit header fields (magic, anchor, vertex count, index
        /// count), then vertex data and index data; TryToGlb's length check assumes this 16-byte
        /// header.
        /// </summary>
        public static byte[] Encode(uint anchorId, List<Vector3> vertices, List<int> triangles)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                w.Write(anchorId);
                w.Write(vertices.Count);
                w.Write(triangles.Count);
                foreach (var v in vertices)
                {
                    // Each axis is stored as a signed 16-bit centimetre value, so each vertex
                    // takes 6 bytes.
                    w.Write(Centimetres(v.x));
                    w.Write(Centimetres(v.y));
                    w.Write(Centimetres(v.z));
                }
                // Indices are written as ushort when there are at most 65535 vertices; TryToGlb
                // applies the same rule to pick the width when reading.
                bool small = vertices.Count <= 65535;
                foreach (var i in triangles)
                    if (small) w.Write((ushort)i);
                    else w.Write(i);
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Rounds to the nearest centimetre and saturates: 1.234 m becomes 123, while 400 m (40000
        /// cm) clamps to 32767, so the usable range is about ±327 m per axis.
        /// </summary>
        static short Centimetres(float metres)
            => (short)Mathf.Clamp(Mathf.RoundToInt(metres * 100f), short.MinValue, short.MaxValue);

        public static uint Id(byte[] blob)
        {
            // FNV-1a over the blob; never returns 0
            uint h = 2166136261u;
            foreach (byte c in blob) h = (h ^ c) * 16777619u;
            // Zero is mapped to 1 because TryDecodeChunk rejects an id of 0.
            return h != 0 ? h : 1u;
        }
        const int ChunkBytes = 1000;
        public const int MaxChunks = 4000;
        public const int MaxChunkPayload = 10 + ChunkBytes;
        /// <summary>
        /// Ceiling division with a minimum of one: a 2500-byte blob gives (2500 + 999) / 1000 = 3
        /// chunks, and an empty blob still yields one empty chunk.
        /// </summary>
        public static int ChunkCount(byte[] blob) => Math.Max(1, (blob.Length + ChunkBytes - 1) / ChunkBytes);

        /// <summary>
        /// Writes into the caller's payload, which needs MaxChunkPayload bytes: a 4-byte id, then
        /// little-endian 16-bit index, total count and data length, then the data. It returns the
        /// bytes used; index 2 of a 2500-byte blob has offset 2000 and length 500, giving 510.
        /// </summary>
        public static int EncodeChunk(byte[] blob, uint id, int index, byte[] payload)
        {
            int n = ChunkCount(blob);
            int offset = index * ChunkBytes;
            // Past the end of the blob the length floors at zero, so an out-of-range index yields
            // a header-only chunk.
            int length = Math.Max(0, Math.Min(ChunkBytes, blob.Length - offset));
            Buffer.BlockCopy(BitConverter.GetBytes(id), 0, payload, 0, 4);
            payload[4] = (byte)index; payload[5] = (byte)(index >> 8);
            payload[6] = (byte)n; payload[7] = (byte)(n >> 8);
            payload[8] = (byte)length; payload[9] = (byte)(length >> 8);
            Buffer.BlockCopy(blob, offset, payload, 10, length);
            return 10 + length;
        }

        /// <summary>
        /// offset is always 10, where the chunk data starts, and n is that data's length. The
        /// checks reject a zero id, a count outside 1..MaxChunks, an index at or past count, and a
        /// length larger than a chunk or than the bytes received.
        /// </summary>
        public static bool TryDecodeChunk(byte[] data, int length, out uint id, out int index, out int count, out int offset, out int n)
        {
            id = 0; index = count = offset = n = 0;
            if (data == null || length < 10) return false;
            id = BitConverter.ToUInt32(data, 0);
            index = data[4] | (data[5] << 8);
            count = data[6] | (data[7] << 8);
            n = data[8] | (data[9] << 8); offset = 10;
            return id != 0 && count > 0 && count <= MaxChunks && index < count && n <= ChunkBytes && 10 + n <= length;
        }

        /// <summary>
        /// Six bytes: the id, then the lowest chunk index still missing, low byte first.
        /// </summary>
        public static byte[] EncodeAck(uint id, int firstMissing)
        {
            var b = new byte[6];
            Buffer.BlockCopy(BitConverter.GetBytes(id), 0, b, 0, 4);
            b[4] = (byte)firstMissing; b[5] = (byte)(firstMissing >> 8);
            return b;
        }

        public static bool TryDecodeAck(byte[] data, int length, out uint id, out int firstMissing)
        {
            id = 0; firstMissing = 0;
            // The only check is size; unlike a chunk, the id is not tested against zero.
            if (data == null || length < 6) return false;
            id = BitConverter.ToUInt32(data, 0);
            firstMissing = data[4] | (data[5] << 8); return true;
        }

        // Assembles a glTF-binary (GLB) from a decoded scan.
        public static bool TryToGlb(byte[] blob, out byte[] glb, out uint anchorId, out int vertexCount, out int triangleCount)
        {
            // The "R" format with invariant culture keeps full float precision and a '.' decimal
            // separator inside the JSON.
            string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }
            glb = null; anchorId = 0; vertexCount = triangleCount = 0;
            // Truncated or malformed input that throws while reading is caught below and reported
            // as false.
            try
            {
                using (var r = new BinaryReader(new MemoryStream(blob, false)))
                {
                    if (r.ReadUInt32() != Magic) return false;
                    anchorId = r.ReadUInt32();
                    int vertices = r.ReadInt32(), indices = r.ReadInt32();
                    // These caps bound the allocation below, and the index count must be a
                    // multiple of three because the mesh is a triangle list.
                    if (vertices <= 0 || vertices > 2000000 || indices <= 0 || indices % 3 != 0 || indices > 12000000) return false;
                    bool small = vertices <= 65535;
                    // Minimum blob size is the 16-byte header, 6 bytes per vertex, and 2 or 4
                    // bytes per index under Encode's width rule.
                    if (blob.Length < 16 + vertices * 6 + indices * (small ? 2 : 4)) return false;
                    // The output buffer holds positions as three 32-bit floats per vertex,
                    // followed by every index widened to 32 bits.
                    var bin = new byte[vertices * 12 + indices * 4];
                    var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                    var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                    for (int i = 0; i < vertices; i++)
                    {
                        // X is negated, which mirrors the mesh; min and max are tracked because
                        // the position accessor in the JSON carries these bounds.
                        var p = new Vector3(-r.ReadInt16() * 0.01f, r.ReadInt16() * 0.01f, r.ReadInt16() * 0.01f);
                        min = Vector3.Min(min, p); max = Vector3.Max(max, p);
                        Buffer.BlockCopy(BitConverter.GetBytes(p.x), 0, bin, i * 12, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(p.y), 0, bin, i * 12 + 4, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(p.z), 0, bin, i * 12 + 8, 4);
                    }
                    int indexOffset = vertices * 12;
                    for (int i = 0; i < indices; i += 3)
                    {
                        // Any index outside the vertex range rejects the whole scan. Indices are
                        // written as a, c, b: swapping two corners reverses the winding,
                        // offsetting the mirrored X axis so faces keep their facing.
                        uint a = small ? r.ReadUInt16() : r.ReadUInt32(), b = small ? r.ReadUInt16() : r.ReadUInt32(), c = small ? r.ReadUInt16() : r.ReadUInt32(); if (a >= vertices || b >= vertices || c >= vertices) return false; Buffer.BlockCopy(BitConverter.GetBytes(a), 0, bin, indexOffset, 4); Buffer.BlockCopy(BitConverter.GetBytes(c), 0, bin, indexOffset + 4, 4); Buffer.BlockCopy(BitConverter.GetBytes(b), 0, bin, indexOffset + 8, 4); indexOffset += 12;
                    }
                    // The JSON declares one triangle mesh (mode 4) over a single buffer split into
                    // a position view and an index view, with a float VEC3 accessor and an
                    // unsigned-int scalar accessor.
                    string json = "{\"asset\":{\"version\":\"2.0\",\"generator\":\"Splatara room scan\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0,\"name\":\"RoomScan\"}],\"meshes\":[{\"name\":\"RoomScan\",\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1,\"mode\":4}]}],"
                        + $"\"buffers\":[{{\"byteLength\":{bin.Length}}}],"
                        + $"\"bufferViews\":[{{\"buffer\":0,\"byteOffset\":0,\"byteLength\":{vertices * 12},\"target\":34962}},"
                        + $"{{\"buffer\":0,\"byteOffset\":{vertices * 12},\"byteLength\":{indices * 4},\"target\":34963}}],"
                        + $"\"accessors\":[{{\"bufferView\":0,\"componentType\":5126,\"count\":{vertices},\"type\":\"VEC3\","
                        + "\"min\":[" + F(min.x) + "," + F(min.y) + "," + F(min.z) + "],\"max\":[" + F(max.x) + "," + F(max.y) + "," + F(max.z) + "]},"
                        + $"{{\"bufferView\":1,\"componentType\":5125,\"count\":{indices},\"type\":\"SCALAR\"}}]}}";
                    byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
                    // GLB chunks must be 4-byte aligned, so lengths are rounded up; 13 becomes 16.
                    int paddedJson = (jsonBytes.Length + 3) & ~3, paddedBin = (bin.Length + 3) & ~3;
                    using (var ms = new MemoryStream())
                    using (var w = new BinaryWriter(ms))
                    {
                        // The GLB header holds magic, version 2 and the total length: a 12-byte
                        // header, an 8-byte JSON chunk header plus JSON, and an 8-byte BIN chunk
                        // header plus binary.
                        w.Write(0x46546C67u); w.Write(2u); w.Write((uint)(20 + paddedJson + 8 + paddedBin));
                        w.Write((uint)paddedJson); w.Write(0x4E4F534Au); w.Write(jsonBytes);
                        // JSON padding is spaces and binary padding is zeros, as GLB requires.
                        for (int i = jsonBytes.Length; i < paddedJson; i++) w.Write((byte)' ');
                        w.Write((uint)paddedBin); w.Write(0x004E4942u); w.Write(bin);
                        for (int i = bin.Length; i < paddedBin; i++) w.Write((byte)0);
                        w.Flush(); glb = ms.ToArray();
                    }
                    vertexCount = vertices; triangleCount = indices / 3; return true;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Collects the chunks of one blob by index; the slot count comes from the chunk header's
        /// total.
        /// </summary>
        public class Assembly
        {
            public readonly uint id; readonly byte[][] parts;
            /// <summary>
            /// This is the lowest index not yet received. It only moves forward past consecutive
            /// filled slots, so Complete holds only once every slot is filled.
            /// </summary>
            public int FirstMissing { get; private set; }
            public Assembly(uint id, int count) { this.id = id; parts = new byte[count][]; }
            public int Count => parts.Length;
            public bool Complete => FirstMissing >= parts.Length;
            public void Add(int index, byte[] data, int offset, int n)
            {
                // Duplicate and too-large indices are ignored, so a resent chunk never overwrites
                // stored data.
                if (index >= parts.Length || parts[index] != null) return;
                // The data is copied, so the caller can reuse its receive buffer.
                parts[index] = new byte[n]; Buffer.BlockCopy(data, offset, parts[index], 0, n);
                while (FirstMissing < parts.Length && parts[FirstMissing] != null) FirstMissing++;
            }
            public byte[] Blob()
            {
                // Concatenates the parts in index order and reads every slot, so call it only once
                // Complete.
                int total = 0; foreach (var p in parts) total += p.Length; var b = new byte[total]; int o = 0;
                foreach (var p in parts) { Buffer.BlockCopy(p, 0, b, o, p.Length); o += p.Length; }
                return b;
            }
        }

    }
}
