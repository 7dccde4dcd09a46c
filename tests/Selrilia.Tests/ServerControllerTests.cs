/*
 * Drives the server program through HostRun.Session by sending text commands (wait, show, click,
 * set, key) and reading the UI dump it prints. The nebula scene's control panel is the surface
 * under test. PairingHeadset plays the headset over UDP to port 7778, sending Discover, Hello,
 * NonceQ and Poll in that order. It checks the commitment before deriving the short code, then
 * opens the sealed credentials with keys derived from an X25519 shared secret. The other tests
 * check that settings migrate once from a former data folder, are saved after a delay and at quit,
 * and give way to command-line flags, and that panel edits reach the stream and the placement
 * files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Selrilia.VR;
using Xunit;
using P = Selrilia.VR.SelriliaPairingProtocol;

/// <summary>The server controller, its settings and pairing, operated through the nebula scene's
/// control panel as the program builds it.</summary>
public class ServerControllerTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own data folder and its own
    /// paired-headset list.
    /// </summary>
    readonly string dir = HostRun.TempDir();

    /// <summary>
    /// The helper blocks until the first dump shows the Library label, so callers can click panel
    /// items straight away.
    /// </summary>
    HostRun.Session Nebula(string flags = "")
    {
        var server = new HostRun.Session($"server --data \"{dir}/data\" --selrilia-scene nebula {flags}");
        server.Send("wait 0.5\nshow\n");
        server.WaitFor("label Library");
        return server;
    }

    /// <summary>The headset's side of pairing: one datagram out, one answer back.</summary>
    internal sealed class PairingHeadset : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free loopback port. The answers come back on this same
        /// socket.
        /// </summary>
        readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// The pairId ties one headset's messages together. A fresh random value per instance keeps
        /// a test's two headsets apart on the server.
        /// </summary>
        public readonly byte[] pairId = P.Random(16), privateKey = X25519.NewPrivateKey(), nonce = P.Random(16);
        public byte[] pcKey, pcNonce;

        /// <summary>
        /// With the three-second timeout, a missing answer makes Receive throw instead of hanging
        /// the test.
        /// </summary>
        public PairingHeadset() => udp.Client.ReceiveTimeout = 3000;
        public void Dispose() => udp.Dispose();

        /// <summary>
        /// Every message gets exactly one reply, and the test fails at once if that reply does not
        /// decode.
        /// </summary>
        public P.Message Ask(P.Message m)
        {
            byte[] b = P.Encode(m);
            udp.Send(b, b.Length, "127.0.0.1", 7778);
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] answer = udp.Receive(ref from);
            Assert.True(P.TryDecode(answer, answer.Length, out P.Message got));
            return got;
        }

        /// <summary>Hello, then the nonces: the code both ends show.</summary>
        public int Start(uint questId, string name)
        {
            // Hello carries the headset's public key. The reply gives the PC's public key and a
            // commitment before the PC's nonce is known.
            P.Message commit = Ask(new P.Message { type = P.Type.Hello, pairId = pairId, questId = questId, name = name, publicKey = X25519.PublicKey(privateKey) });
            pcKey = commit.publicKey;
            // The PC reveals its nonce only after receiving the headset's nonce. The commitment
            // from Hello must then equal P.Commitment over the PC key, the headset key and that
            // nonce.
            pcNonce = Ask(new P.Message { type = P.Type.NonceQ, pairId = pairId, nonce = nonce }).nonce;
            Assert.True(P.SameBytes(commit.commitment, P.Commitment(pcKey, X25519.PublicKey(privateKey), pcNonce)));
            // Both public keys and both nonces, headset first, go into the code that the panel
            // must also print.
            return P.Code(X25519.PublicKey(privateKey), pcKey, nonce, pcNonce);
        }

        public P.Message Poll() => Ask(new P.Message { type = P.Type.Poll, pairId = pairId });
    }

    [Fact]
    public void AHeadsetPairsWhenThePanelAcceptsIsKeptAndIsForgottenWhenRemoved()
    {
        using (var server = Nebula())
        using (var headset = new PairingHeadset())
        using (var refused = new PairingHeadset())
        {
            // Before any Accept, Discover reports the headset as not paired.
            Assert.False(headset.Ask(new P.Message { type = P.Type.Discover, questId = 0x51 }).paired);
            int code = headset.Start(0x51, "Quest 3 · 0051");
            // Until someone answers on the panel, Poll returns status None.
            Assert.Equal(P.Status.None, headset.Poll().status);
            server.Send("wait 0.2\nshow\n");
            server.WaitFor($"Quest 3 · 0051 wants to pair. Code: {P.FormatCode(code)}");
            server.Send("click Accept\n");
            P.Message result = headset.Poll();
            // After the first poll, the loop polls up to 25 more times with 200 ms between them,
            // about five seconds in all, before the status is asserted.
            for (int i = 0; i < 25 && result.status == P.Status.None; i++, Thread.Sleep(200)) result = headset.Poll();
            Assert.Equal(P.Status.Accepted, result.status);
            // The credentials open only with session keys made from the shared secret and both
            // nonces, bound to this pairId.
            byte[] clear = P.Open(P.SessionKeys(X25519.SharedSecret(headset.privateKey, headset.pcKey), headset.nonce, headset.pcNonce), headset.pairId, result.sealedCredentials);
            var credentials = P.DecodeCredentials(clear);
            // The tracking key handed over must equal the PC's own tracking.key, with surrounding
            // whitespace trimmed.
            Assert.Equal(File.ReadAllText(Path.Combine(dir, "data", "secure", "tracking.key")).Trim(), credentials["selrilia_tracking_key"]);
            // The token has three dot-separated parts, the shape that StorePairing accepts on the
            // headset side.
            Assert.Equal(3, credentials["selrilia_token"].Split('.').Length);
            Assert.True(headset.Ask(new P.Message { type = P.Type.Discover, questId = 0x51 }).paired);

            // Its name's markup is shown as text, so it cannot hide or fake the code.
            refused.Start(0x52, "Quest 3 · <b>0052</b>");
            server.Send("wait 0.2\nshow\n");
            // A zero-width space after each < breaks the tags, so the label shows the name
            // literally.
            server.WaitFor("label Quest 3 · <\u200Bb>0052<\u200B/b> wants to pair.");
            server.Send("click Refuse\n");
            P.Message refusal = refused.Poll();
            for (int i = 0; i < 25 && refusal.status == P.Status.None; i++, Thread.Sleep(200)) refusal = refused.Poll();
            Assert.Equal(P.Status.Refused, refusal.status);
            // A refused headset leaves no entry in the paired list.
            Assert.DoesNotContain("0052", File.ReadAllText(Path.Combine(dir, "data", "selrilia-paired-headsets.json")));
        }
        // A second server on the same data folder shows that the accepted pairing survived the
        // restart.
        using (var server = Nebula())
        using (var headset = new PairingHeadset())
        {
            Assert.Contains("label Quest 3 · 0051  since ", server.Output);
            server.Send("click Quest 3 · 0051 Remove\n");
            // No output line signals the removal, so a fixed pause gives the click time to take
            // effect before Discover.
            Thread.Sleep(500);
            Assert.False(headset.Ask(new P.Message { type = P.Type.Discover, questId = 0x51 }).paired);
            Assert.DoesNotContain("0051", File.ReadAllText(Path.Combine(dir, "data", "selrilia-paired-headsets.json")));
        }
    }

    [Fact]
    public void TheFormerDataFolderIsCopiedOnceAndSettingsAreSavedASecondAfterAChangeAndAtQuit()
    {
        // The two folders are siblings under one parent. The server is pointed at data, and the
        // copy message below shows that it found the former folder beside it.
        string old = Path.Combine(dir, "Selrilia", "Selrilia Quest Client"), data = Path.Combine(dir, "Selrilia", "Kessel Link");
        string settings = Path.Combine(data, "selrilia-pc-settings.json");
        Directory.CreateDirectory(old);
        // Each value in this file is looked for in the output below, which proves that the copied
        // file was read.
        File.WriteAllText(Path.Combine(old, "selrilia-pc-settings.json"), "{\"captureFps\": 45, \"players\": 1, \"locomotionSpeed\": 3, \"lodBudgetMillions\": 3.5}");
        using (var server = new HostRun.Session($"server --data \"{data}\" --selrilia-scene nebula"))
        {
            server.Send("wait 0.5\nshow\n");
            server.WaitFor("slider Speed: 3.0 m/s");
            Assert.Contains("selrilia-pc-settings.json copied from " + old, server.Output);
            Assert.Contains("[SelriliaStreamPlugin] encoder hevc, 1 slot(s), capture 45 fps", server.Output);
            Assert.Contains("LoD budget: 3.5 M splats", server.Output);
            // The stopwatch starts before the change is sent, so its elapsed time bounds how long
            // after the change the file was read.
            var sent = System.Diagnostics.Stopwatch.StartNew();
            server.Send("set Speed 4\nwait 0.1\nshow\n");
            server.WaitFor("label Speed: 4.0 m/s");
            string early = File.ReadAllText(settings);
            // Only a read well within the second says the save waited: a busy machine may take longer to get here.
            if (sent.Elapsed.TotalSeconds < 0.8) Assert.DoesNotContain("\"locomotionSpeed\": 4", early);
            // A 1.5 s sleep covers the one-second save delay with some margin.
            Thread.Sleep(1500);
            Assert.Contains("\"locomotionSpeed\": 4", File.ReadAllText(settings));
            // Speed 5 is set and the server quits immediately, so only the save at quit can write
            // it.
            server.Send("set Speed 5\n");
            server.Finish();
        }
        Assert.Contains("\"locomotionSpeed\": 5", File.ReadAllText(settings));
        // Giving the former folder a different file means a second copy would show up as a changed
        // speed.
        File.Delete(Path.Combine(old, "selrilia-pc-settings.json"));
        File.WriteAllText(Path.Combine(old, "selrilia-pc-settings.json"), "{\"locomotionSpeed\": 1}");
        // A short run with --frames 5 prints no copy message and keeps speed 5, so the copy
        // happens only once.
        Assert.DoesNotContain("copied from", HostRun.Run($"server --data \"{data}\" --frames 5"));
        Assert.Contains("\"locomotionSpeed\": 5", File.ReadAllText(settings));
    }

    [Fact]
    public void TheCommandLineOverridesTheSavedSettings()
    {
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        // The saved file sets each value that a flag below overrides, so every row shows which of
        // the two won.
        File.WriteAllText(Path.Combine(dir, "data", "selrilia-pc-settings.json"), "{\"shDegree\": 3, \"sortEveryNFrames\": 2, \"captureFps\": 72, \"renderFps\": 72}");
        using var server = Nebula("--selrilia-sh=1 --selrilia-sort-every=4 --selrilia-foveation=0 --selrilia-cuda=0 --selrilia-capture-fps=40 --selrilia-render-fps=50");
        // The text after the last [show] marker is the most recent dump.
        string show = server.Output.Split("[show]")[^1];
        // These two reach the splats, and the saved setting stays.
        Assert.Contains("SelriliaSplatManager(sh 1, sort every 4)", show);
        Assert.Contains("slider Color detail (SH): 3: 3", show);
        // Flags of 0 show as toggles set to off, and the fps flags appear in both the slider label
        // and its value.
        Assert.Contains("toggle Sharp center (foveation): off", show);
        Assert.Contains("toggle CUDA tile rasterizer: off", show);
        Assert.Contains("slider Frames sent: 40 /s: 40", show);
        Assert.Contains("slider PC render cap: 50 fps: 50", show);
    }

    [Fact]
    public void PanelControlsDriveTheStreamAndMovementAndPlacementEditsKeepTheThumbnailView()
    {
        string lib = Path.Combine(dir, "lib");
        Directory.CreateDirectory(lib);
        SplatFiles.Ply(Path.Combine(lib, "b.ply"), 20);
        // The placement file carries a y of 1.004 and a saved view. Once the panel nudges the
        // placement and writes the file, all of these must still be there.
        File.WriteAllText(Path.Combine(lib, "b.ply.selrilia.json"), "{\"position\":{\"y\":1.004},\"hasView\":true,\"viewPosition\":{\"x\":1,\"y\":1.5,\"z\":4},\"viewTanHalf\":0.5}");
        using var server = Nebula($"--selrilia-library={lib}");
        // One batch of commands: choose a bitrate, click the steering toggle, load and place
        // b.ply, step Left / right up and type a lone minus into Forward / back, then dump. After
        // that, click Source frame and dump again.
        server.Send("click Bitrate chosen\nset Bitrate: 80\nclick Only the host steers\nclick b.ply Load\nwait 0.5\nclick b.ply Place\n"
            + "click Left / right (m) +\nset Forward / back (m) -\nwait 0.1\nshow\nclick Source frame\nwait 0.5\nshow\n");
        // Bitrate 80 must reach stream slot 1 before the dumps are read.
        server.WaitFor("stream slot 1: state 2, bitrate 80 Mbit/s");
        // A number being typed keeps its start in the field.
        server.WaitFor("[show]", 3);
        // Split index 1 is Nebula's startup dump, so index 2 is the dump taken while the minus is
        // still being typed, and the field holds just "-".
        Assert.Matches(@"field Forward / back \(m\): -\r?\n", server.Output.Split("[show]")[2]);
        // After the click on Only the host steers, the last dump's label says every headset's
        // sticks move the group.
        Assert.Contains("label Every headset's sticks move the whole group.", server.Output.Split("[show]")[^1]);
        // One + step takes x from 0 to 0.10, and y shows 1.00 because 1.004 is printed with two
        // decimals.
        Assert.Contains("b.ply Loaded 2 KB pos (0.10, 1.00, 0.00)", server.Output);
        string placement = File.ReadAllText(Path.Combine(lib, "b.ply.selrilia.json"));
        // The rewritten placement gains a coordinates field of RDF while keeping the view and the
        // unrounded y of 1.004.
        Assert.Contains("\"coordinates\": \"RDF\"", placement);
        Assert.Contains("\"hasView\": true", placement);
        Assert.Contains("\"viewTanHalf\": 0.5", placement);
        Assert.Contains("\"y\": 1.004", placement);
    }
}
