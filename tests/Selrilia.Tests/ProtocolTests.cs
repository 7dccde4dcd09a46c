/*
 * Round-trips the headset link's binary formats through their encoders and decoders. Once
 * VRTrackingAuth holds a key, tracking packets gain a trailer that carries the sender time and a
 * tag. That key is static state, which every test clears on Dispose. Pongs and control packets
 * carry optional blocks, and library state and thumbnails split into chunks of bounded size. A
 * room scan blob is chunked, put back together by an Assembly and turned into a GLB file. Each
 * test also checks that a cut, altered or out-of-range datagram is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selrilia.VR;
using UnityEngine;
using Xunit;

/// <summary>The wire rules that the headset link rests on: tracking packets, library datagrams and
/// the room scan upload.</summary>
public class ProtocolTests : IDisposable
{
    /// <summary>
    /// A tracking key of 64 hex digits, which SetKeyHex accepts.
    /// </summary>
    const string Key = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";

    /// <summary>
    /// The key lives in static VRTrackingAuth state, so clearing it here keeps one test's signing
    /// from carrying into the next.
    /// </summary>
    public void Dispose() => VRTrackingAuth.SetKeyHex(null);

    /// <summary>
    /// The coloc text is 200 characters long; after a round trip only 96 remain, so the encoding
    /// cuts it.
    /// </summary>
    static VRTrackingPacket Tracking() => new VRTrackingPacket
    {
        packetType = VRTrackingPacket.PacketTypeTracking, sequenceNumber = 7, clientId = 0xABCD,
        headPose = new VRHeadPose { position = new Vector3(1f, 1.6f, 2f), rotation = Quaternion.identity },
        leftController = new VRControllerPose { isTracked = true, rotation = Quaternion.identity, trigger = 0.5f },
        hasColoc = true, colocState = VRTrackingPacket.ColocHosting, colocText = new string('x', 200),
    };

    [Fact]
    public void SignedPacketsNeedTheKeyAndCoverTheSenderTime()
    {
        var buffer = new byte[1500];
        // Serialized before any key is set, this is the unsigned form; its length is the reference
        // for the trailer size.
        int unsignedLength = Tracking().Serialize(buffer);
        byte[] unsigned = buffer.Take(unsignedLength).ToArray();

        Assert.True(VRTrackingAuth.SetKeyHex(Key));
        int length = Tracking().Serialize(buffer);
        // With a key set, Serialize appends exactly TrailerSize bytes.
        Assert.Equal(unsignedLength + VRTrackingAuth.TrailerSize, length);
        long before = VRTrackingAuth.NowUnixMs;
        Assert.True(VRTrackingPacket.TryDeserialize(buffer, length, out VRTrackingPacket p, out long sentAt));
        // sentAt is the sender time from the trailer: no later than now and at most 5 s earlier,
        // so it is stamped at serialization.
        Assert.InRange(sentAt, before - 5000, before);
        Assert.Equal(new Vector3(1f, 1.6f, 2f), p.headPose.position);
        Assert.Equal(96, p.colocText.Length);

        // An unsigned packet is refused while a key is set, and so is a replayed one whose sender
        // time was moved forward.
        Assert.False(VRTrackingPacket.TryDeserialize(unsigned, unsigned.Length, out _));
        var moved = (byte[])buffer.Clone();
        // The 8 bytes right before the tag hold the sender time. Flipping one bit there changes
        // the time but not the tag, so verification fails.
        moved[length - VRTrackingAuth.TagSize - 8] ^= 1;
        Assert.False(VRTrackingPacket.TryDeserialize(moved, length, out _));

        // A signed packet is refused by a receiver without the key, or with another one.
        Assert.False(VRTrackingAuth.SetKeyHex("zz" + Key.Substring(2)));
        // Replacing every '0' with '1' gives a valid key of the same length but another value.
        Assert.True(VRTrackingAuth.SetKeyHex(Key.Replace('0', '1')));
        Assert.False(VRTrackingPacket.TryDeserialize(buffer, length, out _));
        VRTrackingAuth.SetKeyHex(null);
        // With no key the signed packet is refused as well, while the unsigned one still reads.
        Assert.False(VRTrackingPacket.TryDeserialize(buffer, length, out _));
        Assert.True(VRTrackingPacket.TryDeserialize(unsigned, unsigned.Length, out p));
        Assert.Equal(7u, p.sequenceNumber);
    }

    [Fact]
    public void PongsAndControlPacketsKeepTheirBlocksAndRefuseBadLengths()
    {
        var buffer = new byte[1500];
        var pong = new VRTrackingPacket
        {
            packetType = VRTrackingPacket.PacketTypePong, assignedSlot = 1, hasMotion = true, motionLevel = 0.4f,
            hasPortal = true, portalState = VRTrackingPacket.PortalOpen, portalRadius = 0.9f, portalFlags = VRTrackingPacket.PortalFlagHost, portalDistance = 1.5f,
        };
        int n = pong.Serialize(buffer);
        Assert.True(VRTrackingPacket.TryDeserialize(buffer, n, out VRTrackingPacket p));
        // After the round trip, the slot and portal values read back as they were sent.
        Assert.Equal((1, 0.9f, VRTrackingPacket.PortalFlagHost, 1.5f), (p.assignedSlot, p.portalRadius, p.portalFlags, p.portalDistance));
        // A pong cut after the motion block still reads, without the portal.
        Assert.True(VRTrackingPacket.TryDeserialize(buffer, 21 + 4 + 5, out p));
        Assert.True(p.hasMotion);
        Assert.False(p.hasPortal);

        // A teleport control packet carries a target id and point encoded by SelriliaTeleport,
        // with controlLength set to its size.
        var control = new VRTrackingPacket { packetType = VRTrackingPacket.PacketTypeTeleport, control = SelriliaTeleport.Encode(3, new Vector3(1f, 0f, 2f)), controlLength = SelriliaTeleport.Size };
        n = control.Serialize(buffer);
        Assert.True(VRTrackingPacket.TryDeserialize(buffer, n, out p));
        Assert.True(SelriliaTeleport.TryDecode(p.control, p.controlLength, out uint id, out Vector3 target));
        Assert.Equal((3u, new Vector3(1f, 0f, 2f)), (id, target));
        // A control packet one byte short is refused rather than read with a partial payload.
        Assert.False(VRTrackingPacket.TryDeserialize(buffer, n - 1, out _));
        // A teleport target with a NaN coordinate is refused on decoding.
        Assert.False(SelriliaTeleport.TryDecode(SelriliaTeleport.Encode(3, new Vector3(float.NaN, 0f, 0f)), 16, out _, out _));
        Assert.False(SelriliaPortalCommand.TryDecode(SelriliaPortalCommand.Encode(9, 1f), 5, out _, out _));
    }

    [Fact]
    public void LibraryStateSplitsIntoChunksThatReassembleEveryEntry()
    {
        // Forty entries with names over 60 characters, too many for one datagram; the state runs
        // through the values 0 to 3.
        var entries = Enumerable.Range(0, 40).Select(i => new SelriliaLibraryProtocol.Entry
        {
            name = $"scene-{i}-" + new string('n', 60), state = (SelriliaLibraryProtocol.EntryState)(i % 4), sizeKB = (uint)i * 10, thumb = (uint)i,
        }).ToList();
        List<byte[]> chunks = SelriliaLibraryProtocol.EncodeState(5, "ready", entries);
        // The state must split into several chunks, none longer than 1100 bytes.
        Assert.True(chunks.Count > 1);
        Assert.All(chunks, c => Assert.True(c.Length <= 1100));
        var back = new List<SelriliaLibraryProtocol.Entry>();
        for (int i = 0; i < chunks.Count; i++)
        {
            Assert.True(SelriliaLibraryProtocol.TryDecodeState(chunks[i], chunks[i].Length, out SelriliaLibraryProtocol.Chunk c));
            // Every chunk repeats the revision, status, chunk count and total entry count beside
            // its own index.
            Assert.Equal((5u, i, chunks.Count, 40, "ready"), (c.revision, c.index, c.count, c.totalEntries, c.status));
            back.AddRange(c.entries);
        }
        // Joining the chunks' entries in index order gives back the original list.
        Assert.Equal(entries, back);
        // A chunk cut by three bytes is refused.
        Assert.False(SelriliaLibraryProtocol.TryDecodeState(chunks[0], chunks[0].Length - 3, out _));
        // An empty library with a null status still yields exactly one chunk, so the revision goes
        // out even with no entries.
        Assert.Single(SelriliaLibraryProtocol.EncodeState(1, null, new List<SelriliaLibraryProtocol.Entry>()));

        Assert.True(SelriliaLibraryProtocol.TryDecodeCommand(SelriliaLibraryProtocol.EncodeCommand(SelriliaLibraryProtocol.Command.Unload, "a.ply"), 7, out var op, out string entry));
        Assert.Equal((SelriliaLibraryProtocol.Command.Unload, "a.ply"), (op, entry));
        Assert.False(SelriliaLibraryProtocol.TryDecodeCommand(new byte[] { 9, 0 }, 2, out _, out _));
    }

    [Fact]
    public void ThumbnailsTravelInChunksAndTooLargeOnesAreNotSent()
    {
        byte[] jpeg = Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray();
        // 2000 bytes split into three chunks, so one chunk holds between 667 and 999 bytes of the
        // image.
        List<byte[]> chunks = SelriliaLibraryProtocol.EncodeThumb("room.ply", 4, jpeg);
        Assert.Equal(3, chunks.Count);
        var image = new List<byte>();
        foreach (byte[] c in chunks)
        {
            Assert.True(SelriliaLibraryProtocol.TryDecodeThumb(c, c.Length, out SelriliaLibraryProtocol.ThumbChunk t));
            // Each chunk repeats the entry name, the version and the chunk count.
            Assert.Equal(("room.ply", 4u, 3), (t.entry, t.version, t.count));
            image.AddRange(t.data);
        }
        Assert.Equal(jpeg, image);
        // A chunk one byte short is refused.
        Assert.False(SelriliaLibraryProtocol.TryDecodeThumb(chunks[0], chunks[0].Length - 1, out _));
        // An image of 256 × 880 = 225,280 bytes yields no chunks at all, so nothing is sent for
        // it.
        Assert.Empty(SelriliaLibraryProtocol.EncodeThumb("big", 1, new byte[256 * 880]));
    }

    [Fact]
    public void RoomScanChunksReassembleIntoAGlb()
    {
        var vertices = new List<Vector3> { new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 2.5f, 4f) };
        byte[] blob = SelriliaRoomScan.Encode(42, vertices, new List<int> { 0, 1, 2 });
        // Padded past one chunk: the decoder reads only what the header counts.
        blob = blob.Concat(new byte[1500]).ToArray();
        uint id = SelriliaRoomScan.Id(blob);
        // ChunkCount counts the whole padded array: the blob plus 1500 zero bytes spans two
        // chunks.
        int count = SelriliaRoomScan.ChunkCount(blob);
        Assert.Equal(2, count);
        // The assembly expects this blob id and this chunk count.
        var assembly = new SelriliaRoomScan.Assembly(id, count);
        var payload = new byte[SelriliaRoomScan.MaxChunkPayload];
        // Chunk 1 arrives twice before chunk 0, and the duplicate changes nothing. FirstMissing
        // stays 0 until chunk 0 lands, then becomes 2, the chunk count, which means nothing is
        // missing.
        foreach (int i in new[] { 1, 1, 0 })
        {
            int n = SelriliaRoomScan.EncodeChunk(blob, id, i, payload);
            Assert.True(SelriliaRoomScan.TryDecodeChunk(payload, n, out uint cid, out int index, out int total, out int offset, out int size));
            Assert.Equal((id, i, count), (cid, index, total));
            assembly.Add(index, payload, offset, size);
            Assert.Equal(i == 1 ? 0 : 2, assembly.FirstMissing);
        }
        Assert.True(assembly.Complete);
        // An acknowledgement carries the blob id and the first missing index, here 2 for a
        // complete blob.
        Assert.True(SelriliaRoomScan.TryDecodeAck(SelriliaRoomScan.EncodeAck(id, 2), 6, out uint ackId, out int missing));
        Assert.Equal((id, 2), (ackId, missing));

        // The anchor id, vertex count and triangle count come from the blob's header; the 1500
        // padding bytes play no part.
        Assert.True(SelriliaRoomScan.TryToGlb(assembly.Blob(), out byte[] glb, out uint anchor, out int v, out int t));
        Assert.Equal((42u, 3, 1), (anchor, v, t));
        // The GLB header has a magic word at byte 0 and the total file length at byte 8. The JSON
        // chunk's length sits at byte 12, and its text starts at byte 20.
        Assert.Equal(0x46546C67u, BitConverter.ToUInt32(glb, 0));
        Assert.Equal((uint)glb.Length, BitConverter.ToUInt32(glb, 8));
        int jsonLength = BitConverter.ToInt32(glb, 12);
        string json = Encoding.UTF8.GetString(glb, 20, jsonLength);
        // Mirroring X turns the vertex x values 0, 1, 0 into 0, -1, 0, so the bounds are min (-1,
        // 0, 0) and max (0, 2.5, 4).
        Assert.Contains("\"min\":[-1,0,0],\"max\":[0,2.5,4]", json);
        // X is mirrored, so the winding is reversed: a, c, b.
        int bin = 20 + jsonLength + 8;
        // The positions come first, three vertices of 12 bytes each, so the indices start at bin +
        // 36.
        Assert.Equal(new uint[] { 0, 2, 1 }, Enumerable.Range(0, 3).Select(i => BitConverter.ToUInt32(glb, bin + 36 + i * 4)));
        // Vertex 1's x, at bin + 12, was 1 and is stored as -1.
        Assert.Equal(-1f, BitConverter.ToSingle(glb, bin + 12));

        // Index 3 names a vertex that does not exist among three, so no GLB is made.
        byte[] bad = SelriliaRoomScan.Encode(42, vertices, new List<int> { 0, 1, 3 });
        Assert.False(SelriliaRoomScan.TryToGlb(bad, out _, out _, out _, out _));
        // A chunk read with only 9 bytes is refused.
        Assert.False(SelriliaRoomScan.TryDecodeChunk(payload, 9, out _, out _, out _, out _, out _));
    }
}
