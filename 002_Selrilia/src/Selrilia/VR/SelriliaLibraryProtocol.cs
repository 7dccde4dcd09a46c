/*
 * Reads and writes the byte layouts of library control messages with BinaryWriter and
 * BinaryReader: little-endian numbers, strings as length-prefixed UTF-8. The messages are a bare
 * revision request, chunked state snapshots, load and unload commands, and thumbnail requests
 * answered with chunked images. Each encoder truncates names and status to a UTF-8 byte limit.
 * Each decoder reads only the first length bytes and returns false instead of throwing on short or
 * malformed input. Chunked messages carry an index byte and a total-count byte, which caps them at
 * 255 datagrams.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Selrilia.VR
{
    /// <summary>Binary codec for the library control datagrams: state snapshots, commands and
    /// thumbnails.</summary>
    public static class SelriliaLibraryProtocol
    {
        /// <summary>
        /// Image bytes per thumbnail chunk: a 2000-byte JPEG makes ceil(2000/880) = 3 chunks of
        /// 880, 880 and 240 bytes.
        /// </summary>
        const int ThumbDataBytes = 880;
        /// <summary>
        /// Limits are UTF-8 byte counts, not characters. Both fit under 16384, so the length prefix
        /// never exceeds two bytes; status at 120 bytes always has a one-byte prefix.
        /// </summary>
        const int MaxNameBytes = 160;
        const int MaxStatusBytes = 120;

        public enum EntryState : byte { Unloaded, Loading, Loaded, Failed }
        /// <summary>
        /// Commands start at 1, so a zero byte fails TryDecodeCommand's range check.
        /// </summary>
        public enum Command : byte { Load = 1, Unload = 2, UnloadAll = 3 }

        /// <summary>
        /// Wire order, set by EncodeEntry, is state, sizeKB, thumb, then name.
        /// </summary>
        public struct Entry
        {
            public string name;
            public EntryState state;
            public uint sizeKB;
            public uint thumb;
        }

        /// <summary>One datagram's worth of a state snapshot.</summary>
        public class Chunk
        {
            /// <summary>
            /// count is the number of chunks in the snapshot; totalEntries counts entries across
            /// all chunks, capped at 65535; entries holds only this chunk's entries.
            /// </summary>
            public uint revision;
            public int index, count;
            public int totalEntries;
            public string status;
            public List<Entry> entries = new List<Entry>();
        }

        /// <summary>One datagram's worth of a thumbnail image.</summary>
        public class ThumbChunk
        {
            public uint version;
            public int index, count;
            public string entry;
            public byte[] data;
        }

        public static byte[] EncodeThumbRequest(string entry, uint version)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(version);
                w.Write(Truncate(entry ?? "", MaxNameBytes));
                w.Flush();
                return ms.ToArray();
            }
        }

        public static bool TryDecodeThumbRequest(byte[] data, int length, out string entry, out uint version)
        {
            entry = null; version = 0;
            try
            {
                // Bytes past length are never read; running out of bytes throws and lands in the
                // catch.
                using (var r = new BinaryReader(new MemoryStream(data, 0, length, false), Encoding.UTF8))
                {
                    version = r.ReadUInt32();
                    entry = r.ReadString();
                    return true;
                }
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>Splits the image into chunks of at most ThumbDataBytes; an image that needs more
        /// than 255 chunks yields none.</summary>
        public static List<byte[]> EncodeThumb(string entry, uint version, byte[] jpeg)
        {
            entry = Truncate(entry ?? "", MaxNameBytes);
            // At least one chunk, so an empty JPEG still sends one chunk of size 0. A null jpeg
            // throws here.
            int count = System.Math.Max(1, (jpeg.Length + ThumbDataBytes - 1) / ThumbDataBytes);
            var result = new List<byte[]>(count);
            // 255 chunks hold at most 224400 bytes; a larger image yields an empty list.
            if (count > 255) return result;
            for (int i = 0; i < count; i++)
            {
                int offset = i * ThumbDataBytes;
                int size = System.Math.Min(ThumbDataBytes, jpeg.Length - offset);
                using (var ms = new MemoryStream())
                using (var w = new BinaryWriter(ms, Encoding.UTF8))
                {
                    // Layout: uint32 version, byte index, byte count, entry string, uint16 size,
                    // then size image bytes.
                    w.Write(version);
                    w.Write((byte)i);
                    w.Write((byte)count);
                    w.Write(entry);
                    w.Write((ushort)size);
                    w.Write(jpeg, offset, size);
                    w.Flush();
                    result.Add(ms.ToArray());
                }
            }
            return result;
        }

        public static bool TryDecodeThumb(byte[] data, int length, out ThumbChunk chunk)
        {
            chunk = new ThumbChunk();
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data, 0, length, false), Encoding.UTF8))
                {
                    chunk.version = r.ReadUInt32();
                    chunk.index = r.ReadByte();
                    chunk.count = r.ReadByte();
                    chunk.entry = r.ReadString();
                    int size = r.ReadUInt16();
                    chunk.data = r.ReadBytes(size);
                    // ReadBytes returns fewer bytes at the end of the stream instead of throwing,
                    // so the length check catches a cut-off chunk.
                    return chunk.count > 0 && chunk.index < chunk.count && chunk.data.Length == size;
                }
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>
        /// BitConverter uses machine byte order, which matches BinaryWriter's little-endian order
        /// on little-endian hardware.
        /// </summary>
        public static byte[] EncodeRequest(uint knownRevision) => System.BitConverter.GetBytes(knownRevision);

        public static byte[] EncodeCommand(Command op, string entry)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write((byte)op);
                w.Write(Truncate(entry ?? "", MaxNameBytes));
                w.Flush();
                return ms.ToArray();
            }
        }

        public static bool TryDecodeCommand(byte[] data, int length, out Command op, out string entry)
        {
            op = 0; entry = null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data, 0, length, false), Encoding.UTF8))
                {
                    op = (Command)r.ReadByte();
                    entry = r.ReadString();
                    // Any byte outside 1 to 3 is rejected even though op is already assigned.
                    return op >= Command.Load && op <= Command.UnloadAll;
                }
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>Fills as many datagrams as the state needs, each chunk sized ≤ ~1100 B. Entries
        /// beyond 255 chunks are dropped.</summary>
        public static List<byte[]> EncodeState(uint revision, string status, IReadOnlyList<Entry> entries)
        {
            status = Truncate(status ?? "", MaxStatusBytes);
            var chunks = new List<List<byte[]>> { new List<byte[]>() };
            // Bytes of a chunk before its entries: revision, index, count, total, a one-byte
            // status prefix and the status text, plus the amounts the existing comment covers.
            int used = 4 + 1 + 1 + 2 + 1 + Encoding.UTF8.GetByteCount(status) + 2 + 1; // headers incl. entry count 0
            foreach (var e in entries)
            {
                var enc = EncodeEntry(e);
                // && binds tighter than ||: a new chunk starts when a non-empty chunk would pass
                // MaxControlBytes, or when it already holds 255 entries, the most its count byte
                // can say. An entry too large on its own still goes into an empty chunk.
                if (chunks[chunks.Count - 1].Count > 0 && used + enc.Length > VRTrackingPacket.MaxControlBytes || chunks[chunks.Count - 1].Count == 255)
                {
                    chunks.Add(new List<byte[]>());
                    used = 4 + 1 + 1 + 2 + 1 + Encoding.UTF8.GetByteCount(status) + 2 + 1;
                }
                chunks[chunks.Count - 1].Add(enc);
                used += enc.Length;
            }
            // 255 chunks is the protocol cap
            if (chunks.Count > 255) chunks.RemoveRange(255, chunks.Count - 255);
            var result = new List<byte[]>(chunks.Count);
            for (int i = 0; i < chunks.Count; i++)
            {
                using (var ms = new MemoryStream())
                using (var w = new BinaryWriter(ms, Encoding.UTF8))
                {
                    w.Write(revision);
                    w.Write((byte)i);
                    w.Write((byte)chunks.Count);
                    w.Write((ushort)System.Math.Min(entries.Count, 65535));
                    w.Write(status);
                    w.Write((byte)chunks[i].Count);
                    foreach (var enc in chunks[i]) w.Write(enc);
                    w.Flush();
                    result.Add(ms.ToArray());
                }
            }
            return result;
        }

        public static bool TryDecodeState(byte[] data, int length, out Chunk chunk)
        {
            chunk = new Chunk();
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data, 0, length, false), Encoding.UTF8))
                {
                    chunk.revision = r.ReadUInt32();
                    chunk.index = r.ReadByte();
                    chunk.count = r.ReadByte();
                    chunk.totalEntries = r.ReadUInt16();
                    chunk.status = r.ReadString();
                    int n = r.ReadByte();
                    for (int i = 0; i < n; i++)
                    {
                        // Object initializers assign in written order, so the reads follow
                        // EncodeEntry's wire order.
                        chunk.entries.Add(new Entry
                        {
                            state = (EntryState)r.ReadByte(),
                            sizeKB = r.ReadUInt32(),
                            thumb = r.ReadUInt32(),
                            name = r.ReadString(),
                        });
                    }
                    // Entry count is not checked against totalEntries; a buffer too short for its
                    // entries throws and returns false.
                    return chunk.count > 0 && chunk.index < chunk.count;
                }
            }
            catch (System.Exception) { return false; }
        }

        static byte[] EncodeEntry(Entry e)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write((byte)e.state);
                w.Write(e.sizeKB);
                w.Write(e.thumb);
                w.Write(Truncate(e.name ?? "", MaxNameBytes));
                w.Flush();
                return ms.ToArray();
            }
        }

        static string Truncate(string s, int maxBytes)
        {
            while (s.Length > 0 && Encoding.UTF8.GetByteCount(s) > maxBytes) s = s.Substring(0, s.Length - 1);
            return s;
        }
    }
}
