/*
 * Runs the headset program and the PC server as separate HostRun sessions over loopback and drives
 * them with text commands. The xr and hand lines set the head, controllers and hands,
 * click/set/key work the HUD, and Press aims the right controller's laser at menu coordinates.
 * Tests read the logs and the object tree that `show` prints. Some replace the PC with FakePc, a
 * UDP socket on port 7777 that reads and answers tracking packets. The headsets of a test share
 * one folder for provisioning files, player prefs, anchors and sessions, and VRTrackingAuth's
 * static key is cleared after every test.
 */
using System;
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

/// <summary>The headset program (quest) as the README runs it, beside a server on loopback, driven as a
/// player drives it: the head and controllers through `xr`, the HUD through click/set, the menu by laser.</summary>
public class QuestTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder for server data,
    /// library and headsets.
    /// </summary>
    readonly string dir = HostRun.TempDir();

    public void Dispose() => VRTrackingAuth.SetKeyHex(null);

    HostRun.Session Server()
    {
        // The library folder must exist before the server starts, and the run waits until the
        // library logs its folder.
        Directory.CreateDirectory(Path.Combine(dir, "lib"));
        var server = new HostRun.Session($"server --data {dir}/pc --selrilia-library={dir}/lib");
        server.WaitFor("[SelriliaSplatLibrary] folder");
        return server;
    }

    /// <summary>The headset, after a provisioning file of these lines (none: no file); the headsets of a test
    /// share their anchors and sessions in its folder.</summary>
    HostRun.Session Quest(params string[] provision) => QuestIn("hs", provision);

    HostRun.Session QuestIn(string data, params string[] provision)
    {
        Directory.CreateDirectory(Path.Combine(dir, data));
        // The provisioning file is written before the headset starts, so the program finds it at
        // startup; with no lines, no file is written.
        if (provision.Length > 0) File.WriteAllLines(Path.Combine(dir, data, "selrilia-provision.txt"), provision);
        // The test folder is passed as the session's second argument, where the headsets of one
        // test share their anchors and sessions.
        var quest = new HostRun.Session($"quest --data {dir}/{data}", dir);
        quest.WaitFor("scene initialized");
        return quest;
    }

    /// <summary>A tracking key for a headset that talks to no server or to this test.</summary>
    static readonly string FixedKey = string.Concat(Enumerable.Repeat("00112233445566778899aabbccddeeff", 2));

    /// <summary>A token marks the headset as paired, so the menu does not open on the servers view by itself.</summary>
    const string Token = "selrilia_token=a.b.c";

    /// <summary>The TLS pin that the video's connection needs.</summary>
    static readonly string Fingerprint = "selrilia_tls_fp=sha256:" + string.Join(":", Enumerable.Repeat("ab", 32));

    /// <summary>The provisioning line with the server's tracking key.</summary>
    string Key => "selrilia_tracking_key=" + File.ReadAllText(Path.Combine(dir, "pc", "secure", "tracking.key"));

    /// <summary>The right controller at its rest pose points at a point of the menu panel (in canvas units,
    /// the head at rest) and pulls its trigger.</summary>
    static string Press(float x, float y) =>
        $"xr right deviceRotation {Aim(x, y)}\nwait 0.05\nxr right trigger 1\nwait 0.05\nxr right trigger 0\nwait 0.1\n";

    /// <summary>The euler angles that point from the right controller's rest position at a panel point.</summary>
    static string Aim(float x, float y)
    {
        // from is the right controller's rest position. to is the panel point: canvas units
        // divided by 1000 give metres, y counts from 0.08 m below the head at rest, and the panel
        // stands 1.4 m ahead.
        Vector3 from = new Vector3(0.2f, -0.5f, 0.3f), to = new Vector3(x / 1000f, -0.08f + y / 1000f, 1.4f);
        Vector3 d = (to - from).normalized;
        // Pitch is -asin(d.y) and yaw is atan2(d.x, d.z), both in degrees, with an invariant
        // decimal point. Aim(0, 0) gives d ≈ (-0.17, 0.35, 0.92), so a pitch of about -20.6 and a
        // yaw of about -10.3.
        return string.Format(CultureInfo.InvariantCulture, "{0} {1} 0", -Mathf.Asin(d.y) * Mathf.Rad2Deg, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
    }

    /// <summary>
    /// Presses and releases the left menu button, then gives the menu 0.5 s to open.
    /// </summary>
    const string OpenMenu = "xr left menuButton true\nwait 0.1\nxr left menuButton false\nwait 0.5\n";

    /// <summary>What one `show` printed now.</summary>
    static string Screen(HostRun.Session s)
    {
        // Counts the [show] markers already printed, so the two new ones can be told apart from
        // earlier output.
        int shown = Regex.Matches(s.Output, @"\[show\]").Count;
        s.Send("show\nshow\n");
        // Two shows are sent so the first one's output is complete once the second marker appears;
        // the text between the two markers is the screen returned.
        s.WaitFor("[show]", shown + 2);
        return s.Output.Split("[show]")[shown + 1];
    }

    /// <summary>The screen once it shows the text (within 10 s).</summary>
    static string ScreenWith(HostRun.Session s, string text)
    {
        string screen = Screen(s);
        // Up to 50 more screens 200 ms apart, about 10 s in all; on failure the assertion message
        // is the last screen.
        for (int i = 0; i < 50 && !screen.Contains(text); i++, Thread.Sleep(200)) screen = Screen(s);
        Assert.True(screen.Contains(text), screen);
        return screen;
    }

    [Fact]
    public void TheBuilderMakesTheRig()
    {
        using var quest = Quest();
        // Once the objects have started.
        quest.Send("wait 0.3\n");
        string screen = Screen(quest);
        // Each level of the printed tree is indented four more spaces, and each object's
        // components follow in brackets, with (off) for a disabled one.
        Assert.Contains("XR Origin pos (0.00, 0.00, 0.00) rot (0.00, 0.00, 0.00) scale (1.00, 1.00, 1.00) [SelriliaQuestClient,", screen);
        Assert.Contains("    Camera Offset", screen);
        Assert.Matches(@"      Main Camera #MainCamera .*\[Camera", screen);
        Assert.Contains("        VR Video Screen pos (0.00, 0.00, 1.00) rot (0.00, 0.00, 0.00) scale (1.00, 1.00, 1.00) [SelriliaQuestVideoReceiver, MeshFilter, MeshRenderer]", screen);
        Assert.Contains("      Left Controller", screen);
        Assert.Contains("      Right Controller", screen);
        Assert.Contains("    VR UI Canvas pos (0.00, 0.40, 2.20) rot (15.00, 0.00, 0.00) scale (0.00, 0.00, 0.00) [SelriliaQuestUI, Canvas(off)]", screen);
    }

    [Fact]
    public void AProvisioningFileIsAppliedAndDeleted()
    {
        string key = string.Concat(Enumerable.Repeat("0123456789abcdef", 4));
        // The lines include an empty value, a line with no '=', an empty name and a key with a
        // leading space. Only the well-formed values reach player prefs, and the key is stored
        // without the space.
        using var quest = Quest("selrilia_token=", "a line without its sign", "=orphan", "selrilia_tracking_key= " + key, "selrilia_tls_fp=sha256:00:11",
            "selrilia_server=127.0.0.7", "selrilia_remote=127.0.0.7");
        quest.WaitFor("tracking signed");
        quest.WaitFor("UDP client bound to 127.0.0.7:7777");
        Assert.Contains("[SelriliaProvisioning] Provisioning file consumed", quest.Output);
        Assert.Contains("remote servers: 127.0.0.7", quest.Output);
        // The empty token leaves no JWT.
        Assert.Contains("JWT absent", quest.Output);
        // The provisioning file is deleted once it has been applied.
        Assert.False(File.Exists(Path.Combine(dir, "hs", "selrilia-provision.txt")));
        string prefs = File.ReadAllText(Path.Combine(dir, "hs", "playerprefs.json"));
        Assert.Contains($"\"Selrilia_Tracking_Key\":\"{key}\"", prefs);
        Assert.Contains("\"Selrilia_Tls_Fingerprint\":\"sha256:00:11\"", prefs);
        Assert.Contains("\"Selrilia_Server_IP\":\"127.0.0.7\"", prefs);
    }

    [Fact]
    public void TheTrackingLinkConnectsAndReconnectsAfterTheServerRestarts()
    {
        var server = Server();
        using var quest = Quest(Key, Token);
        quest.WaitFor("[SelriliaQuestClient] Connected to server at 127.0.0.1:7777");
        // The server logs this headset as player 0.
        server.WaitFor("[SelriliaVRServerReceiver] player 0 (client ");
        // Without a TLS pin the server cannot be verified: the video does not connect.
        quest.WaitFor("No TLS fingerprint provisioned: server certificate cannot be verified; not connecting");
        Assert.DoesNotContain("Created client for", quest.Output);
        // With the server stopped the headset gets no answers, and after 5 s it reopens its UDP
        // socket.
        server.Dispose();
        quest.WaitFor("no answer from 127.0.0.1:7777 for 5 s: reopening the UDP socket");
        using var again = Server();
        // The count 2 waits for a second connection message, the one after the restart.
        quest.WaitFor("[SelriliaQuestClient] Connected to server at 127.0.0.1:7777", 2);
        again.WaitFor("[SelriliaVRServerReceiver] player 0 (client ");
    }

    [Fact]
    public void PairingRunsWithTheCodeOnBothSidesRefusedThenAccepted()
    {
        using var server = Server();
        // Only a remote address and no token, so the headset is unpaired.
        using var quest = Quest("selrilia_remote=127.0.0.1");
        // Unpaired, the menu opens on the servers view by itself.
        quest.Send("wait 4\n");
        ScreenWith(quest, "#Address \"127.0.0.1  ·  remote\"");
        // A press at (0, 230) on the servers view asks that PC to pair.
        quest.Send(Press(0, 230));
        server.WaitFor("asks to pair: code ");
        // The code is taken from the server's log, and the headset must show the same one.
        string code = Regex.Match(server.Output, @"asks to pair: code (\d{3} \d{3})").Groups[1].Value;
        ScreenWith(quest, $"#Code \"{code}\"");
        server.Send("click pairing-refuse\n");
        quest.WaitFor("pairing failed: refused on the PC");
        // After the refusal, (0, -140) and then (0, 230) ask again, and the server logs a second
        // request.
        quest.Send(Press(0, -140) + Press(0, 230));
        server.WaitFor("asks to pair: code ", 2);
        server.Send("wait 0.3\nclick pairing-accept\n");
        quest.WaitFor("[SelriliaProvisioning] Paired with '");
        // Once paired, the headset has stored the JWT and TLS fingerprint it received in its
        // player prefs.
        string prefs = File.ReadAllText(Path.Combine(dir, "hs", "playerprefs.json"));
        Assert.Contains("\"Selrilia_Jwt\":\"ey", prefs);
        Assert.Contains("\"Selrilia_Tls_Fingerprint\":\"sha256:", prefs);
        // With the new credentials the client links to the PC it paired with.
        quest.WaitFor("[SelriliaQuestClient] Connected to server at 127.0.0.1:7777");
    }

    [Fact]
    public void TheLibraryMenuPagesLoadsUnloadsAndShowsThumbnails()
    {
        Directory.CreateDirectory(Path.Combine(dir, "lib"));
        // Thirteen small scenes, one more than the menu's first page holds, as s12 shows while s13
        // does not.
        for (int i = 1; i <= 13; i++) SplatFiles.Ply(Path.Combine(dir, "lib", $"s{i:00}.ply"), 8);
        using var server = Server();
        using var quest = Quest(Key, Token);
        quest.WaitFor("Connected to server");
        quest.Send(OpenMenu);
        ScreenWith(quest, "#Label \"s12\"");
        Assert.DoesNotContain("#Label \"s13\"", Screen(quest));
        // Pushing the right stick right and then centring it turns to the next page.
        quest.Send("xr right primary2DAxis 1 0\nwait 0.2\nxr right primary2DAxis 0 0\nwait 0.5\n");
        Assert.Contains("#Label \"s13\"", Screen(quest));
        // The stick pushed left returns to the first page, where (-450, 300) is the first tile,
        // s01.
        quest.Send("xr right primary2DAxis -1 0\nwait 0.2\nxr right primary2DAxis 0 0\nwait 0.2\n" + Press(-450, 300));
        server.WaitFor("[SelriliaSplatLibrary] headset: Load 's01.ply'");
        // Loading s01 makes the server save a thumbnail for it, which then reaches the headset.
        server.WaitFor("[SelriliaSplatLibrary] thumbnail of s01.ply saved");
        // The thumbnail replaces the tile's initials.
        const string initialsOfS01 = "#Initials \"S0\"\\s+screen: text #Label \"s01\"";
        quest.Send("wait 2\n" + OpenMenu);
        string screen = Screen(quest);
        // Polls up to 50 times, 100 ms apart, until s01's tile is listed and no longer shows
        // initials.
        for (int i = 0; i < 50 && (!screen.Contains("#Label \"s01\"") || Regex.IsMatch(screen, initialsOfS01)); i++, Thread.Sleep(100)) screen = Screen(quest);
        Assert.DoesNotMatch(initialsOfS01, screen);
        // s02 has no thumbnail yet, so its tile keeps its initials.
        Assert.True(Regex.IsMatch(screen, "#Initials \"S0\"\\s+screen: text #Label \"s02\""), screen);
        // The press at (-20, -450) makes the headset ask the server to unload every scene.
        quest.Send(Press(-20, -450));
        server.WaitFor("[SelriliaSplatLibrary] headset: UnloadAll ''");
    }

    [Fact]
    public void TheServersViewAddsAPcByAddressAndForgetsIt()
    {
        // Cleared credentials take the former server's identity with them, so the new ones are not kept as its pairing.
        Directory.CreateDirectory(Path.Combine(dir, "hs"));
        // The prefs name an earlier paired server before the headset starts.
        File.WriteAllText(Path.Combine(dir, "hs", "playerprefs.json"), "{\"Selrilia_Server_Id\": \"pc-old\", \"Selrilia_Server_Name\": \"Old PC\"}");
        using var quest = Quest("selrilia_clear_credentials=1", "selrilia_tracking_key=" + FixedKey, Token);
        // From the menu, (-350, -450) and then (0, -320) lead to the view that takes an address.
        quest.Send(OpenMenu + Press(-350, -450) + Press(0, -320));
        ScreenWith(quest, "#Title \"Add a PC by its address\"");
        // Keys 1, '.', 2 and '.' again; the address is refused.
        foreach (var (x, y) in new[] { (-186, 170), (-186, -118), (0, 170), (-186, -118) }) quest.Send(Press(x, y));
        // (129, -300) submits the address, and "1.2." is refused with the message checked below.
        quest.Send(Press(129, -300));
        ScreenWith(quest, "Four numbers from 0 to 255 separated by dots");
        // (186, -118), pressed once for each of the four characters typed, empties the field.
        quest.Send(Press(186, -118) + Press(186, -118) + Press(186, -118) + Press(186, -118));
        foreach (char c in "127.0.0.1")
            quest.Send(c == '.' ? Press(-186, -118) : c == '0' ? Press(0, -118) : Press(-186 + (c - '1') % 3 * 186, 170 - (c - '1') / 3 * 96));
        quest.Send(Press(129, -300));
        quest.WaitFor("[SelriliaProvisioning] remote server added: 127.0.0.1");
        ScreenWith(quest, "#Label \"Forget\"");
        // The badge on the first row: once to confirm, once to forget.
        quest.Send(Press(415, 230));
        ScreenWith(quest, "#Label \"Sure?\"");
        quest.Send(Press(415, 230));
        quest.WaitFor("remote server removed: 127.0.0.1");
        Assert.DoesNotContain("pairing with", quest.Output);
    }

    [Fact]
    public void TheHudShowsTheLinkAndTakesAnAddress()
    {
        using var server = Server();
        using var quest = Quest(Key, Token);
        quest.WaitFor("Connected to server");
        // The h key shows the HUD, and the same key at the end hides it, taking its status text
        // out of the tree.
        quest.Send("key h\nwait 0.6\n");
        // The HUD counts players from 1, so the server's player 0 shows as player 1.
        ScreenWith(quest, "screen: text #StatusText \"CONNECTED to 127.0.0.1  ·  player 1  ·  round trip");
        Assert.Contains("screen: text #TitleText \"SPLATARA\"", quest.Output);
        Assert.Contains("screen: field #ServerIpField: 127.0.0.1", quest.Output);
        quest.Send("set ServerIpField 127.0.0.9\nwait 0.6\n");
        ScreenWith(quest, "#StatusText \"WAITING FOR THE PC... (127.0.0.9:7777)\"");
        quest.Send("click LocalhostButton\nwait 1\n");
        quest.WaitFor("[SelriliaQuestClient] Connected to server", 2);
        quest.Send("key h\nwait 0.3\n");
        Assert.DoesNotContain("#StatusText", Screen(quest));
    }

    [Fact]
    public void TheVideoStreamsFromThePcsControllerAndRecenters()
    {
        using var server = Server();
        // With the fingerprint provisioned, the video client connects to port 8080.
        using var quest = Quest(Key, Token, Fingerprint);
        quest.WaitFor("[SelriliaVideo] streaming from 127.0.0.1:8080");
        server.WaitFor("[selrilia] session 0: client 127.0.0.1:");
        Assert.Contains("[SelriliaClient] Created client for 127.0.0.1:8080", quest.Output);
        Assert.DoesNotContain("No JWT provisioned", quest.Output);
        Assert.DoesNotContain("No TLS fingerprint provisioned", quest.Output);
        server.WaitFor("session 0 (Streaming)");
        // The head is at (0, 1.6, 0), turned 90° about Y. Recentering puts the screen 1 m along
        // the new forward, at (1, 1.6, 0), turned the same way.
        quest.Send("xr head devicePosition 0 1.6 0\nxr head deviceRotation 0 90 0\nkey h\nwait 0.1\nclick RecenterButton\nwait 0.1\n");
        Assert.Contains("VR Video Screen pos (1.00, 1.60, 0.00) rot (0.00, 90.00, 0.00)", Screen(quest));
    }

    [Fact]
    public void TheTeleportArcLandsWhereThePcMovesThePlayer()
    {
        using var server = Server();
        using var quest = Quest(Key, Token);
        quest.WaitFor("Connected to server");
        // Aimed 20° down from 1.1 m above the floor (the head at rest counts as 1.6 m up) at 8 m/s.
        quest.Send("xr right deviceRotation 20 0 0\nxr right trigger 1\nwait 0.3\n");
        // While the trigger is held, a LineRenderer draws the arc.
        Assert.Matches(@"SelriliaTeleportArc .*\[LineRenderer\]", Screen(quest));
        quest.Send("xr right trigger 0\nwait 0.5\n");
        // Releasing the trigger sends the teleport, and the server's show then prints the player's
        // offset.
        server.WaitFor(" teleported ");
        server.Send("show\n");
        server.WaitFor("), offset (");
        Match offset = Regex.Match(server.Output, @"offset \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
        // The parabola meets the floor 0.30 + 7.52 t ahead, where 1.1 = 2.74 t + 4.905 t² (t = 0.271 s).
        Assert.Equal(0.2, double.Parse(offset.Groups[1].Value, CultureInfo.InvariantCulture), 2);
        // The expected forward offset is 0.30 + 7.52 × 0.271 ≈ 2.34 m, inside this range.
        Assert.InRange(double.Parse(offset.Groups[3].Value, CultureInfo.InvariantCulture), 2.3, 2.45);
    }

    [Fact]
    public void TheVignetteFollowsTheServersMotion()
    {
        using var server = Server();
        using var quest = Quest(Key, Token);
        quest.WaitFor("Connected to server");
        quest.Send("wait 0.3\n");
        // The vignette sits 1 m ahead, scaled 3.6, with its renderer off at rest.
        Assert.Contains("SelriliaComfortVignette pos (0.00, 0.00, 1.00) rot (0.00, 0.00, 0.00) scale (3.60, 3.60, 1.00) [MeshFilter, MeshRenderer(off)]", Screen(quest));
        // The left stick forward moves the player on the PC, and the motion the server reports
        // turns the vignette on. It turns off again once the stick is released.
        quest.Send("xr left primary2DAxis 0 1\nwait 0.5\n");
        Assert.Contains("[MeshFilter, MeshRenderer]", Screen(quest));
        quest.Send("xr left primary2DAxis 0 0\nwait 1\n");
        Assert.Contains("[MeshFilter, MeshRenderer(off)]", Screen(quest));
        server.WaitFor("[SelriliaLoco] 1 player(s)");
    }

    [Fact]
    public void WithoutThePcTheVignetteFollowsTheSticksPastTheirDeadzone()
    {
        using var quest = Quest();
        // 0.1 on the left stick lies within the deadzone, so the vignette stays off, while full
        // right stick turns it on even without a PC.
        quest.Send("xr left primary2DAxis 0 0.1\nwait 0.5\n");
        Assert.Contains("[MeshFilter, MeshRenderer(off)]", Screen(quest));
        quest.Send("xr right primary2DAxis 0 1\nwait 0.5\n");
        Assert.Contains("SelriliaComfortVignette pos (0.00, 0.00, 1.00) rot (0.00, 0.00, 0.00) scale (3.60, 3.60, 1.00) [MeshFilter, MeshRenderer]", Screen(quest));
    }

    [Fact]
    public void APortalOpenedFromTheMenuShowsAndItsCrossingIsReported()
    {
        using var server = Server();
        using var quest = Quest(Key, Token);
        quest.WaitFor("Connected to server");
        // The menu presses (-200, -450) and (0, 200) ask the server to place a portal, which it
        // puts 1 m in front of player 0.
        quest.Send(OpenMenu + Press(-200, -450) + Press(0, 200));
        server.WaitFor("[SelriliaPortal] placed 1.0 m in front of player 0");
        quest.WaitFor("[SelriliaRoomPortal] open");
        // The head moves from 0.5 m to 1.5 m ahead, past the portal at 1 m; once every headset has
        // crossed, the server closes it.
        quest.Send(OpenMenu + "xr head devicePosition 0 0 0.5\nwait 0.3\nxr head devicePosition 0 0 1.5\nwait 0.5\n");
        server.WaitFor("[SelriliaPortal] all 1 headset(s) through: closed");
        quest.WaitFor("[SelriliaRoomPortal] closed");
    }

    [Fact]
    public void TheClientUpdateIsProbed()
    {
        using var quest = Quest();
        // Reads the milliseconds of the client-update probe from one screen.
        double Ms(string screen) => double.Parse(Regex.Match(screen, @"alloc probe cliupd: \d+ bytes, ([\d.]+) ms").Groups[1].Value, CultureInfo.InvariantCulture);
        quest.Send("wait 0.3\n");
        double first = Ms(Screen(quest));
        quest.Send("wait 0.5\n");
        // The figure grows between screens, so it adds up over frames.
        Assert.True(Ms(Screen(quest)) > first);
    }

    /// <summary>This test plays the PC on UDP 7777: the headset's packets as it reads them, and pongs of its own.</summary>
    sealed class FakePc : IDisposable
    {
        /// <summary>
        /// Binds the PC's tracking port on loopback, so no server session can share a test with it.
        /// </summary>
        readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 7777));
        /// <summary>
        /// A single receive blocks for at most 3 s.
        /// </summary>
        public FakePc() { udp.Client.ReceiveTimeout = 3000; }
        public void Dispose() => udp.Dispose();

        public VRTrackingPacket Next(byte type, Func<VRTrackingPacket, bool> until, out IPEndPoint from)
        {
            from = new IPEndPoint(IPAddress.Any, 0);
            // Skips packets that do not decode, have another type or fail `until`, and throws
            // TimeoutException after 10 s of such traffic. A silence longer than 3 s ends in a
            // SocketException from Receive instead.
            for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000;)
            {
                byte[] d = udp.Receive(ref from);
                // TryDeserialize checks signatures with the key set in this process's
                // VRTrackingAuth, so packets signed with another key never match.
                if (VRTrackingPacket.TryDeserialize(d, d.Length, out VRTrackingPacket p) && p.packetType == type && until(p)) return p;
            }
            throw new TimeoutException($"no packet of type {type}");
        }

        public void Send(VRTrackingPacket p, IPEndPoint to)
        {
            var b = new byte[1500];
            // The pong is serialized in this process, and signed if VRTrackingAuth holds a key.
            udp.Send(b, p.Serialize(b), to);
        }
    }

    [Fact]
    public void TrackingPacketsCarryThePoseAndButtonsSignedWithTheProvisionedKey()
    {
        using var pc = new FakePc();
        using var quest = Quest("selrilia_tracking_key=" + FixedKey);
        quest.Send("xr head devicePosition 0.1 1.7 0.2\nxr right primaryButton true\nxr right trigger 0.5\nwait 0.3\n");
        // This process takes the headset's key, so FakePc can verify its packets.
        VRTrackingAuth.SetKeyHex(FixedKey);
        // Waits for the first packet with the head above 1.6 m, the new pose arriving.
        VRTrackingPacket p = pc.Next(VRTrackingPacket.PacketTypeTracking, t => t.headPose.position.y > 1.6f, out _);
        // Past the frames that predict the jump to the new pose.
        for (int i = 0; i < 10; i++) p = pc.Next(VRTrackingPacket.PacketTypeTracking, _ => true, out _);
        Assert.Equal((0.1f, 1.7f, 0.2f), (p.headPose.position.x, p.headPose.position.y, p.headPose.position.z));
        Assert.True(p.rightController.HasButton(VRButtonFlags.PrimaryButton));
        Assert.Equal(0.5f, p.rightController.trigger);
        // Checked with another key, the headset's packets do not verify.
        VRTrackingAuth.SetKeyHex(string.Concat(Enumerable.Repeat("ff", 32)));
        // The headset keeps sending, but nothing verifies under the other key, so Next runs its
        // full 10 s and throws.
        Assert.Throws<TimeoutException>(() => pc.Next(VRTrackingPacket.PacketTypeTracking, _ => true, out _));
    }

    [Fact]
    public void PongsGiveTheSlotTheMotionAndThePortal()
    {
        using var pc = new FakePc();
        using var quest = Quest("selrilia_tracking_key=" + FixedKey, Token);
        VRTrackingAuth.SetKeyHex(FixedKey);
        VRTrackingPacket ping = pc.Next(VRTrackingPacket.PacketTypePing, _ => true, out IPEndPoint headset);
        var pong = new VRTrackingPacket
        {
            packetType = VRTrackingPacket.PacketTypePong, clientId = ping.clientId, clientTimestamp = ping.clientTimestamp, assignedSlot = 2,
            hasMotion = true, motionLevel = 1f, motionFlags = VRTrackingPacket.MotionCanMove,
            hasPortal = true, portalState = VRTrackingPacket.PortalOpen, portalPosition = new Vector3(0f, 0f, 2f), portalRadius = 0.6f,
            portalFlags = VRTrackingPacket.PortalFlagEnabled, portalDistance = 2f,
        };
        // Ten pongs 100 ms apart bring the connection, the slot and the portal.
        for (int i = 0; i < 10; i++, Thread.Sleep(100)) pc.Send(pong, headset);
        quest.WaitFor("[SelriliaQuestClient] Connected to server at 127.0.0.1:7777");
        quest.WaitFor("[SelriliaRoomPortal] open");
        quest.Send("key h\nwait 0.6\n");
        string screen = Screen(quest);
        // Slot 2 shows as player 3, and motion level 1 turns the vignette on.
        Assert.Contains("player 3", screen);
        Assert.Contains("[MeshFilter, MeshRenderer]", screen);
        // A full server: slot -2.
        pong.assignedSlot = VRTrackingPacket.SlotServerFull;
        pong.hasPortal = false;
        const string full = "#Status \"This PC is full: every headset slot is in use";
        quest.Send(OpenMenu);
        // Each try sends one more full-server pong and reads the screen again, up to 50 times.
        for (int i = 0; i < 50 && !screen.Contains(full); i++) { pc.Send(pong, headset); screen = Screen(quest); }
        Assert.True(screen.Contains(full), screen);
    }

    // The device features: colocation and the room scan, hands, passthrough occlusion.

    [Fact]
    public void TwoHeadsetsColocateAndTheHostUploadsTheRoomScan()
    {
        using var server = Server();
        using var host = QuestIn("h1", Key, Token);
        // The first headset, given slot 0, becomes host and advertises a group.
        host.WaitFor("[SelriliaColoc] role Pending -> Host (slot 0)");
        host.WaitFor("[SelriliaColoc] hosting group ");
        using var guest = QuestIn("h2", Key, Token, Fingerprint);
        guest.WaitFor("[SelriliaColoc] role Pending -> Guest (slot 1)");
        guest.WaitFor("[SelriliaColoc] joined group ");
        string group = Regex.Match(host.Output, @"hosting group ([0-9a-f-]+)").Groups[1].Value;
        // The guest joined the very group the host advertised.
        Assert.Contains("joined group " + group, guest.Output);
        // Both headsets report the same anchor in their packets.
        server.WaitFor(") colocated: anchor ", 2);
        // Both headsets' anchors print as the same eight hex digits.
        Assert.Single(Regex.Matches(server.Output, @"colocated: anchor ([0-9A-F]{8})").Select(m => m.Groups[1].Value).Distinct());
        server.WaitFor("[SelriliaRoomScan] room scan from player 0");
        Match scan = Regex.Match(server.Output, @"(\d+ vertices, \d+ triangles), anchor ([0-9A-F]{8}) -> (.+\.glb)");
        Assert.Contains("sending the room scan: " + scan.Groups[1].Value, host.Output);
        // The server stores the scan in the library's rooms folder, named after the anchor.
        Assert.Equal(Path.Combine(dir, "lib", "rooms", $"room-scan-{scan.Groups[2].Value}.glb"), scan.Groups[3].Value);
        var (bytes, folder) = SelriliaGltf.ReadFile(scan.Groups[3].Value);
        SelriliaGltf room = SelriliaGltf.Build(bytes, folder, "room", 0);
        // Built back into objects, the stored GLB holds 8 vertices across its meshes.
        Assert.Equal(8, room.Root.GetComponentsInChildren<MeshFilter>().Sum(f => f.sharedMesh.vertexCount));
        UnityEngine.Object.DestroyImmediate(room.Root);
        // The host's pose of the frame that sent the scan kept its rising number; the guest streams from slot 1's controller.
        Assert.DoesNotContain("replayed or out-of-order", server.Output);
        // Slot 1's controller streams on port 8081, one above slot 0's 8080.
        guest.WaitFor("[SelriliaVideo] streaming from 127.0.0.1:8081");
    }

    [Fact]
    public void TheHostsPacketsCarryTheAnchorBlockAndWithColocationOffNone()
    {
        using (var pc = new FakePc())
        using (var quest = Quest("selrilia_tracking_key=" + FixedKey, Token))
        {
            VRTrackingAuth.SetKeyHex(FixedKey);
            VRTrackingPacket ping = pc.Next(VRTrackingPacket.PacketTypePing, _ => true, out IPEndPoint headset);
            // A pong that assigns slot 0 and carries no blocks.
            var pong = new VRTrackingPacket { packetType = VRTrackingPacket.PacketTypePong, clientId = ping.clientId, assignedSlot = 0 };
            for (int i = 0; i < 5; i++, Thread.Sleep(100)) pc.Send(pong, headset);
            quest.WaitFor("[SelriliaColoc] role Pending -> Host (slot 0)");
            // Skips the packets sent while the host is still preparing, up to one that carries the
            // anchor block.
            VRTrackingPacket p = pc.Next(VRTrackingPacket.PacketTypeTracking, t => t.hasAnchor && t.colocState != VRTrackingPacket.ColocHostPreparing, out _);
            // The host's anchor sits at the origin with yaw 0, and its id is not zero.
            Assert.Equal((true, VRTrackingPacket.ColocHosting, Vector3.zero, 0f), (p.hasColoc, p.colocState, p.anchorPosition, p.anchorYaw));
            Assert.NotEqual(0u, p.anchorId);
            // A slot the PC hands over later turns the host into a guest.
            pong.assignedSlot = 1;
            for (int i = 0; i < 5; i++, Thread.Sleep(100)) pc.Send(pong, headset);
            quest.WaitFor("[SelriliaColoc] role Host -> Guest (slot 1)");
        }
        // Turns colocation off in the prefs before the second headset starts.
        File.WriteAllText(Path.Combine(dir, "hs", "playerprefs.json"), "{\"Selrilia_Coloc\": 0}");
        using (var pc = new FakePc())
        using (var quest = Quest("selrilia_tracking_key=" + FixedKey, Token))
        {
            // The key set in the first block is still in VRTrackingAuth, so this ping still
            // verifies.
            VRTrackingPacket ping = pc.Next(VRTrackingPacket.PacketTypePing, _ => true, out IPEndPoint headset);
            pc.Send(new VRTrackingPacket { packetType = VRTrackingPacket.PacketTypePong, clientId = ping.clientId, assignedSlot = 0 }, headset);
            quest.WaitFor("colocation off");
            VRTrackingPacket p = pc.Next(VRTrackingPacket.PacketTypeTracking, _ => true, out _);
            // With colocation off, packets carry neither the coloc block nor the anchor.
            Assert.False(p.hasColoc || p.hasAnchor);
            Assert.DoesNotContain("[SelriliaColoc]", quest.Output);
        }
    }

    [Fact]
    public void AGuestRetriesUntilTheHostHasSharedItsAnchor()
    {
        using var pc = new FakePc();
        using var quest = Quest("selrilia_tracking_key=" + FixedKey, Token);
        VRTrackingAuth.SetKeyHex(FixedKey);
        VRTrackingPacket ping = pc.Next(VRTrackingPacket.PacketTypePing, _ => true, out IPEndPoint headset);
        var pong = new VRTrackingPacket { packetType = VRTrackingPacket.PacketTypePong, clientId = ping.clientId, assignedSlot = 1 };
        // One pong with slot 1 makes the headset a guest that looks for a host.
        pc.Send(pong, headset);
        quest.WaitFor("[SelriliaColoc] looking for the host");
        // A host's advertisement (this live process) whose group holds no anchor yet.
        string shared = Path.Combine(dir, "selrilia-headset");
        Guid group = Guid.NewGuid();
        Directory.CreateDirectory(Path.Combine(shared, "sessions"));
        // The session file is named after the group, and its first line is this process's id.
        File.WriteAllLines(Path.Combine(shared, "sessions", group.ToString()), new[] { Environment.ProcessId.ToString(), "" });
        quest.WaitFor("[SelriliaColoc] found session " + group);
        // The group folder does not exist yet, so the guest keeps retrying without joining.
        quest.WaitFor("Guest: no shared anchor yet");
        Assert.DoesNotContain("joined group", quest.Output);
        Directory.CreateDirectory(Path.Combine(shared, "groups", group.ToString()));
        // An anchor file in the group, seven numbers on one line, lets the guest join on its next
        // try.
        File.WriteAllText(Path.Combine(shared, "groups", group.ToString(), Guid.NewGuid().ToString()), "0.5 -1.6 1 0 0 0 1");
        quest.WaitFor("[SelriliaColoc] joined group " + group);
    }

    [Fact]
    public void TrackedHandsOpenTheMenuSwipePagesPinchAStepAndATeleport()
    {
        Directory.CreateDirectory(Path.Combine(dir, "lib"));
        for (int i = 1; i <= 13; i++) SplatFiles.Ply(Path.Combine(dir, "lib", $"s{i:00}.ply"), 8);
        using var server = Server();
        using var quest = Quest(Key, Token);
        quest.WaitFor("Connected to server");
        // A hand line gives the hand's position, its rotation and then a pinch value; the left
        // hand's menu gesture opens the library.
        quest.Send("hand left -0.2 -0.5 0.3 0 0 0 0\nhand left menu true\nwait 0.1\nhand left menu false\nwait 0.3\n");
        quest.WaitFor("[SelriliaLibraryMenu] open (Library)");
        ScreenWith(quest, "#Label \"s12\"");
        // A right-hand swipe right turns to the page that holds s13.
        quest.Send("hand right 0.2 -0.5 0.3 0 0 0 0\nhand right swipe right\nwait 0.3\n");
        ScreenWith(quest, "#Label \"s13\"");
        string at = $"hand right 0.2 -0.5 0.3 {Aim(-450, 300)}";
        // The right hand, aimed at (-450, 300), pinches and opens; on the second page that first
        // tile is s13.
        quest.Send($"{at} 0\nwait 0.1\n{at} 1\nwait 0.1\n{at} 0\nwait 0.3\n");
        server.WaitFor("[SelriliaSplatLibrary] headset: Load 's13.ply'");
        // A forward swipe steps the player 1.0 m.
        quest.Send("hand left off\nwait 2\nhand right swipe forward\nwait 0.5\n");
        server.WaitFor(" teleported 1.0 m");
        // A pinch held 0.6 s with the hand pitched 20° down teleports along the arc, 2.4 m.
        quest.Send("hand right 0.2 -0.5 0.3 20 0 0 1\nwait 0.6\nhand right 0.2 -0.5 0.3 20 0 0 0\nwait 0.3\n");
        server.WaitFor(" teleported 2.4 m");
    }

    [Fact]
    public void OnlyAPinchHeldPastItsTimeTeleportsAndLosingTheHandCancels()
    {
        using var server = Server();
        using var quest = Quest(Key, Token);
        quest.WaitFor("Connected to server");
        const string down = "hand right 0.2 -0.5 0.3 20 0 0 ";
        // First a 0.2 s pinch, too short, then one held 0.6 s that ends when the hand is lost;
        // neither teleports.
        quest.Send($"{down}0\nwait 0.1\n{down}1\nwait 0.2\n{down}0\nwait 0.3\n{down}1\nwait 0.6\nhand right off\nwait 0.5\n");
        // Only this pinch, held 0.6 s and then opened, teleports, so the server logs a single
        // teleport.
        quest.Send($"{down}0\nwait 0.1\n{down}1\nwait 0.6\n{down}0\nwait 0.3\n");
        server.WaitFor(" teleported ");
        Assert.Single(Regex.Matches(server.Output, " teleported "));
    }

    [Fact]
    public void OcclusionBuildsTheRoomRefinesWithTheCameraAndDumpsOnRequest()
    {
        SplatFiles.Ply(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "lib")).FullName, "s01.ply"), 8);
        Directory.CreateDirectory(Path.Combine(dir, "hs"));
        // The Guided and Dump prefs give camera edges and lab captures, as the first log line
        // shows.
        File.WriteAllText(Path.Combine(dir, "hs", "playerprefs.json"), "{\"Selrilia_Guided\": 1, \"Selrilia_Dump\": 1}");
        using var server = Server();
        using var quest = Quest(Key, Token);
        quest.WaitFor("[SelriliaOcclusion] edges: camera, shared depth True, lab captures True");
        quest.WaitFor("[SelriliaOcclusion] scene mesh: 8 vertices, 12 triangles");
        quest.WaitFor("[SelriliaOcclusion] 1 room occluder(s)");
        // Loading s01 from the menu shows the scene with occlusion on.
        quest.Send(OpenMenu + Press(-450, 300));
        quest.WaitFor("[SelriliaOcclusion] scene shown, occlusion on");
        quest.WaitFor("[SelriliaPassthroughCamera] first frame 1280x960");
        quest.WaitFor("[SelriliaOcclusion] prediction: ");
        // Per pixel with the camera, the occluder draws itself.
        Assert.Matches(@"SelriliaOccluder GlobalMesh .*\[MeshFilter, MeshRenderer\]", Screen(quest));
        // Writing the request file asks for a capture, and the headset deletes it once the capture
        // is written.
        File.WriteAllText(Path.Combine(dir, "hs", "selrilia_dump_request"), "");
        quest.WaitFor("[SelriliaOcclusionDump] capture written to ");
        string capture = Regex.Match(quest.Output, @"capture written to (\S+)").Groups[1].Value;
        Assert.False(File.Exists(Path.Combine(dir, "hs", "selrilia_dump_request")));
        // The depth maps are raw 4-byte floats: 320 × 320 coarse and 1280 × 1280 refined.
        Assert.Equal(320 * 320 * 4, new FileInfo(Path.Combine(capture, "coarse.f32")).Length);
        Assert.Equal(1280 * 1280 * 4, new FileInfo(Path.Combine(capture, "refined.f32")).Length);
        var cam = new Texture2D(2, 2);
        Assert.True(cam.LoadImage(File.ReadAllBytes(Path.Combine(capture, "cam.png"))) && cam.width == 1280 && cam.height == 960);
        var meta = JsonUtility.FromJson<SelriliaOcclusionDumpMeta>(File.ReadAllText(Path.Combine(capture, "meta.json")));
        Assert.Equal((1280, 960, 320, 320, 1280), (meta.camWidth, meta.camHeight, meta.envWidth, meta.envHeight, meta.refinedSize));
        Assert.Equal(8, File.ReadAllLines(Path.Combine(capture, "occluder0.obj")).Count(l => l.StartsWith("v ")));
        // There is only one occluder, so only occluder0.obj is written.
        Assert.False(File.Exists(Path.Combine(capture, "occluder1.obj")));
        Assert.Contains("\"name\": \"SelriliaOccluder GlobalMesh\"", File.ReadAllText(Path.Combine(capture, "occluders.json")));
        // The PC's window reads the diagnosis from the packets.
        server.Send("click tab-headsets\nwait 0.5\nshow\n");
        server.WaitFor("occlusion on (1 room surfaces)");
    }

    [Fact]
    public void OnDepthAloneTheKeepMapStandsInForTheOccluderAndTheMenuTurnsItOff()
    {
        SplatFiles.Ply(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "lib")).FullName, "s01.ply"), 8);
        using var server = Server();
        using var quest = Quest(Key, Token);
        // Without those prefs, only depth drives the edges, and captures are off.
        quest.WaitFor("[SelriliaOcclusion] edges: depth only, shared depth True, lab captures False");
        quest.WaitFor("[SelriliaOcclusion] 1 room occluder(s)");
        quest.Send(OpenMenu + Press(-450, 300));
        quest.WaitFor("[SelriliaOcclusion] scene shown, occlusion on");
        // Merged: the room feeds the keep map; its renderer stays off.
        Assert.Matches(@"SelriliaOccluder GlobalMesh .*\[MeshFilter, MeshRenderer\(off\)\]", Screen(quest));
        Assert.DoesNotContain("SelriliaPassthroughCamera", quest.Output);
        // Without lab captures a request is left where it is.
        File.WriteAllText(Path.Combine(dir, "hs", "selrilia_dump_request"), "");
        // (170, -450) on the menu turns occlusion off, which takes the occluder out of the tree.
        quest.Send("wait 2\n" + OpenMenu + Press(170, -450));
        quest.WaitFor("[SelriliaOcclusion] scene shown, occlusion off");
        Assert.DoesNotContain("SelriliaOccluder GlobalMesh", Screen(quest));
        Assert.True(File.Exists(Path.Combine(dir, "hs", "selrilia_dump_request")));
    }
}
