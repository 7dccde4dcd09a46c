using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Selrilia.VR;
using UnityEngine;
using Xunit;

/// <summary>The headset tracking server, driven as a headset drives it: packets of its own to UDP 7777
/// on loopback, signed with the key of the server's secure profile.</summary>
public class HeadsetServerTests : IDisposable
{
    readonly string dir = HostRun.TempDir();

    public void Dispose() => VRTrackingAuth.SetKeyHex(null);

    HostRun.Session Server()
    {
        var server = new HostRun.Session($"server --data {dir}/data --selrilia-library={dir}");
        server.WaitFor("[SelriliaSplatLibrary] folder");
        VRTrackingAuth.SetKeyHex(File.ReadAllText(Path.Combine(dir, "data", "secure", "tracking.key")));
        return server;
    }

    /// <summary>One headset: its packets and the answers that come back within the wait.</summary>
    sealed class Headset : IDisposable
    {
        readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly byte[] sent = new byte[1500];
        int sentLength;
        readonly uint id;
        uint sequence;

        public Headset(uint id) { this.id = id; udp.Client.ReceiveTimeout = 1000; }
        public void Dispose() => udp.Dispose();

        public List<VRTrackingPacket> Send(VRTrackingPacket p, int answers = 1)
        {
            p.clientId = id;
            p.sequenceNumber = ++sequence;
            p.controlLength = p.control?.Length ?? 0;
            sentLength = p.Serialize(sent);
            return Resend(answers);
        }

        public List<VRTrackingPacket> Resend(int answers = 1)
        {
            udp.Send(sent, sentLength, "127.0.0.1", 7777);
            var got = new List<VRTrackingPacket>();
            var from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (got.Count < answers)
                {
                    byte[] d = udp.Receive(ref from);
                    if (VRTrackingPacket.TryDeserialize(d, d.Length, out VRTrackingPacket answer)) got.Add(answer);
                }
            }
            catch (SocketException) { }
            return got;
        }

        public VRTrackingPacket Track(Vector3 head, float yaw = 0f, Vector2 left = default, Vector2 right = default, byte status = 0) => Send(new VRTrackingPacket
        {
            packetType = VRTrackingPacket.PacketTypeTracking,
            headPose = new VRHeadPose { position = head, rotation = Quaternion.Euler(0f, yaw, 0f) },
            leftController = new VRControllerPose { isTracked = true, rotation = Quaternion.identity, thumbstick = left },
            rightController = new VRControllerPose { isTracked = true, rotation = Quaternion.identity, position = head + new Vector3(0.3f, -0.4f, 0.3f), thumbstick = right },
            hasStatus = status != 0, statusFlags = status,
        }).Single();

        public List<VRTrackingPacket> Control(byte type, byte[] control, int answers = 0) =>
            Send(new VRTrackingPacket { packetType = type, control = control }, answers);
    }

    static readonly Vector3 Standing = new Vector3(0f, 1.6f, 0f);

    /// <summary>The offset and yaw of a player in the last `show`.</summary>
    static (Vector3 offset, float yaw) Locomotion(HostRun.Session server, uint client)
    {
        int shows = server.Output.Split("  library: ").Length;
        server.Send("show\n");
        server.WaitFor("  library: ", shows);
        Match m = Regex.Match(server.Output.Split("[show]")[^1], $@"client {client:X8}.*offset \(([-\d.]+), ([-\d.]+), ([-\d.]+)\) yaw (-?\d+)");
        float F(int g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        return (new Vector3(F(1), F(2), F(3)), F(4));
    }

    [Fact]
    public void TrackingIsAnsweredWithTheSlotMovesTheCameraAndPlayersTimeOut()
    {
        using var server = Server();
        using var a = new Headset(0xA1);
        using var b = new Headset(0xB2);
        string key = File.ReadAllText(Path.Combine(dir, "data", "secure", "tracking.key"));
        VRTrackingAuth.SetKeyHex(null);
        Assert.Empty(a.Send(new VRTrackingPacket { packetType = VRTrackingPacket.PacketTypeTracking }));
        VRTrackingAuth.SetKeyHex(key);

        Assert.Equal(0, a.Track(new Vector3(0.5f, 1.7f, 0.2f), 90f).assignedSlot);
        Assert.Equal(0, a.Send(new VRTrackingPacket { packetType = VRTrackingPacket.PacketTypePing }).Single().assignedSlot);
        // A replayed packet is refused: its time and sequence do not move forward.
        Assert.Empty(a.Resend());
        Assert.Equal(1, b.Track(Standing).assignedSlot);
        // The saved two players fill the server: a third is told it is full.
        using var c = new Headset(0xC3);
        Assert.Equal(VRTrackingPacket.SlotServerFull, c.Track(Standing).assignedSlot);
        // Its library command is taken, with no player behind it, and a replay of it is refused.
        c.Control(VRTrackingPacket.PacketTypeLibraryCommand, SelriliaLibraryProtocol.EncodeCommand(SelriliaLibraryProtocol.Command.UnloadAll, ""));
        c.Resend(0);
        server.Send("wait 0.2\nshow\n");
        server.WaitFor("[show]");
        Assert.Contains("Main Camera #MainCamera pos (0.50, 1.70, 0.20) rot (0.00, 90.00, 0.00)", server.Output);
        Assert.Single(Regex.Matches(server.Output, "headset: UnloadAll"));

        // b keeps tracking while a is silent: a leaves after 5 s, and a newcomer takes the free slot 0.
        for (int i = 0; i < 14; i++) { b.Track(Standing); Thread.Sleep(400); }
        server.WaitFor(") left (no tracking for 5 s)");
        Assert.Matches(@"player 0 \(client 000000A1, [\d.:]+\) left", server.Output);
        Assert.DoesNotMatch(@"client 000000B2, [\d.:]+\) left", server.Output);
        Assert.Equal(0, c.Track(Standing).assignedSlot);
    }

    [Fact]
    public void SticksSnapTurnsAndTeleportsMoveTheGroup()
    {
        using var server = Server();
        using var host = new Headset(0xA1);
        using var guest = new Headset(0xB2);
        host.Track(Standing);
        guest.Track(Standing);
        for (int i = 0; i < 10; i++) { host.Track(Standing, 0f, new Vector2(0f, 1f)); guest.Track(Standing); Thread.Sleep(50); }
        host.Track(Standing);
        var walked = Locomotion(server, 0xA1);
        Assert.True(walked.offset.z > 0.3f && Math.Abs(walked.offset.x) < 0.01f, walked.ToString());
        // The guest's sticks do nothing while the host steers, and it moves along with the host.
        guest.Track(Standing, 0f, new Vector2(1f, 0f));
        Assert.Equal(walked, Locomotion(server, 0xB2));

        // A held stick turns once, in the frame that sees it.
        host.Track(Standing, 0f, default, new Vector2(1f, 0f));
        Thread.Sleep(100);
        host.Track(Standing, 0f, default, new Vector2(1f, 0f));
        Thread.Sleep(100);
        host.Track(Standing);
        Assert.Equal(30f, Locomotion(server, 0xA1).yaw);

        host.Control(VRTrackingPacket.PacketTypeTeleport, SelriliaTeleport.Encode(1, new Vector3(2f, 1.6f, 0f)));
        host.Track(Standing);
        server.WaitFor("teleported 2.0 m (group)");
        var teleported = Locomotion(server, 0xA1);
        Assert.Equal(2f * Mathf.Cos(30f * Mathf.Deg2Rad), teleported.offset.x - walked.offset.x, 2);
        Assert.Equal(teleported, Locomotion(server, 0xB2));

        // When everyone steers, a held stick still turns the group once while the guest's rests.
        server.Send("click tab-movement\nset host-steers false\n");
        Locomotion(server, 0xA1);
        host.Track(Standing, 0f, default, new Vector2(1f, 0f));
        guest.Track(Standing);
        Thread.Sleep(100);
        host.Track(Standing);
        Assert.Equal(60f, Locomotion(server, 0xB2).yaw);
    }

    [Fact]
    public void PortalOpsFromTheHostPlaceItAndItClosesOnceEveryoneCrossed()
    {
        using var server = Server();
        using var host = new Headset(0xA1);
        using var guest = new Headset(0xB2);
        host.Track(Standing);
        guest.Track(Standing);
        // Only the host's ops count.
        guest.Control(VRTrackingPacket.PacketTypePortalCommand, SelriliaPortalCommand.Encode(SelriliaPortalCommand.Place, 1f));
        Thread.Sleep(200);
        Assert.Equal(0, host.Track(Standing).portalState);
        host.Control(VRTrackingPacket.PacketTypePortalCommand, SelriliaPortalCommand.Encode(SelriliaPortalCommand.Distance, 2f));
        host.Control(VRTrackingPacket.PacketTypePortalCommand, SelriliaPortalCommand.Encode(SelriliaPortalCommand.Place, 1f));
        Thread.Sleep(200);
        VRTrackingPacket pong = guest.Track(Standing);
        Assert.Equal(VRTrackingPacket.PortalOpen, pong.portalState);
        Assert.Equal(new Vector3(0f, 1f, 2f), pong.portalPosition);
        Assert.Equal(2f, pong.portalDistance);

        host.Track(Standing, 0f, default, default, VRTrackingPacket.StatusPortalCrossed);
        Thread.Sleep(200);
        Assert.Equal(VRTrackingPacket.PortalOpen, guest.Track(Standing).portalState);
        guest.Track(Standing, 0f, default, default, VRTrackingPacket.StatusPortalCrossed);
        server.WaitFor("[SelriliaPortal] all 2 headset(s) through: closed");
        Assert.Equal(VRTrackingPacket.PortalOff, host.Track(Standing).portalState);
    }

    [Fact]
    public void HeadsetsListLoadAndUnloadTheLibraryAndFetchThumbnails()
    {
        SplatFiles.Ply(Path.Combine(dir, "b.ply"), 20);
        File.WriteAllBytes(Path.Combine(dir, "b.selrilia.jpg"), new byte[2000]);
        File.WriteAllText(Path.Combine(dir, "b.ply.selrilia.json"),
            "{\"hasView\":true,\"viewPosition\":{\"x\":0,\"y\":1,\"z\":5},\"viewDirection\":{\"x\":-1,\"y\":0,\"z\":0}}");
        using var server = Server();
        server.Send("wait 0.5\nshow\n");
        server.WaitFor("b.ply Unloaded");
        using var a = new Headset(0xA1);
        a.Track(Standing);

        var listing = a.Control(VRTrackingPacket.PacketTypeLibraryRequest, SelriliaLibraryProtocol.EncodeRequest(0), 1).Single();
        Assert.Equal(VRTrackingPacket.PacketTypeLibraryState, listing.packetType);
        Assert.True(SelriliaLibraryProtocol.TryDecodeState(listing.control, listing.controlLength, out var state));
        Assert.Equal("b.ply", state.entries.Single().name);
        var thumb = a.Control(VRTrackingPacket.PacketTypeThumbRequest, SelriliaLibraryProtocol.EncodeThumbRequest("b.ply", 0), 3);
        Assert.Equal(3, thumb.Count(p => p.packetType == VRTrackingPacket.PacketTypeThumbChunk));

        // Loading moves the headset to the item's view: its head lands on the view, facing along it.
        a.Control(VRTrackingPacket.PacketTypeLibraryCommand, SelriliaLibraryProtocol.EncodeCommand(SelriliaLibraryProtocol.Command.Load, "b.ply"));
        a.Track(Standing);
        server.WaitFor("to the thumbnail view of b.ply");
        server.Send("wait 0.3\nshow\n");
        server.WaitFor("b.ply Loaded");
        Assert.Equal((new Vector3(0f, -0.6f, 5f), -90f), Locomotion(server, 0xA1));
        a.Control(VRTrackingPacket.PacketTypeLibraryCommand, SelriliaLibraryProtocol.EncodeCommand(SelriliaLibraryProtocol.Command.Unload, "b.ply"));
        server.Send("wait 0.3\nshow\n");
        server.WaitFor("b.ply Unloaded", 2);
    }

    [Fact]
    public void StreamingStartsAControllerPerSlotWhoseHeadsetTurnsItsSessionToStreaming()
    {
        using var server = new HostRun.Session($"server --data {dir}/data --selrilia-capture-fps=30");
        server.WaitFor("[SelriliaStreamPlugin] encoder hevc, 2 slot(s), capture 30 fps");
        string config = File.ReadAllText(Path.Combine(dir, "data", "run", "controller-1.toml"));
        Assert.Contains(@"[kycontroller]
external_worker_pipe = ""\\\\.\\pipe\\selrilia-unity-1""
port = 8081
tray = false
", config);
        Assert.Single(Regex.Matches(config, "(?m)^port ="));

        // A headset on slot 0's port: its input reaches the dispatcher, and the frames come at the capture rate.
        using var headset = new TcpClient("127.0.0.1", 8080);
        using var stream = new StreamReader(headset.GetStream());
        headset.GetStream().Write(System.Text.Encoding.ASCII.GetBytes("input key 19 1\n"));
        server.WaitFor("[host] input RemoteClient Keyboard key=19 button=0 pressed=True");
        Assert.StartsWith("frame ", stream.ReadLine());
        server.WaitFor("[selrilia] session 0 (Streaming): ");
        Assert.InRange(int.Parse(Regex.Match(server.Output, @"session 0 \(Streaming\): (\d+) frames of 3840x2048 in 5.0 s").Groups[1].Value), 100, 200);
        server.Send("show\n");
        server.WaitFor("stream slot 1: state 2, bitrate auto");
        Assert.Contains("stream slot 0: state 3, bitrate auto", server.Output);
        Assert.Contains("controller: client 127.0.0.1", File.ReadAllText(Path.Combine(dir, "data", "Logs", "controller-0.log")));
    }

    [Fact]
    public void RoomScanChunksAreAckedAndSavedAsAGlbInTheLibrary()
    {
        using var server = Server();
        using var a = new Headset(0xA1);
        a.Track(Standing);
        var vertices = Enumerable.Range(0, 300).Select(i => new Vector3(i % 20 * 0.1f, 0f, i / 20 * 0.1f)).ToList();
        byte[] blob = SelriliaRoomScan.Encode(0xC0FFEE, vertices, Enumerable.Range(0, 297).SelectMany(i => new[] { i, i + 1, i + 2 }).ToList());
        uint scan = SelriliaRoomScan.Id(blob);
        int count = SelriliaRoomScan.ChunkCount(blob);
        Assert.True(count > 1);
        var payload = new byte[SelriliaRoomScan.MaxChunkPayload];
        // The last chunk first: the ack names the first one still missing.
        int n = SelriliaRoomScan.EncodeChunk(blob, scan, count - 1, payload);
        var ack = a.Control(VRTrackingPacket.PacketTypeRoomScanChunk, payload.Take(n).ToArray(), 1).Single();
        Assert.True(SelriliaRoomScan.TryDecodeAck(ack.control, ack.controlLength, out uint acked, out int next));
        Assert.Equal((scan, 0), (acked, next));
        for (int i = 0; i < count - 1; i++)
        {
            n = SelriliaRoomScan.EncodeChunk(blob, scan, i, payload);
            ack = a.Control(VRTrackingPacket.PacketTypeRoomScanChunk, payload.Take(n).ToArray(), 1).Single();
        }
        SelriliaRoomScan.TryDecodeAck(ack.control, ack.controlLength, out _, out next);
        Assert.Equal(count, next);
        server.WaitFor("-> " + Path.Combine(dir, "rooms", "room-scan-00C0FFEE.glb"));
        Assert.Contains("[SelriliaRoomScan] room scan from player 0 (client 000000A1", server.Output);
        Assert.Equal("glTF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(dir, "rooms", "room-scan-00C0FFEE.glb")), 0, 4));
    }
}
