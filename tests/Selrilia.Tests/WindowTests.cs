/*
 * Drives the server window through a long-lived HostRun.Session. Each test sends scripted clicks,
 * keys and values, waits for expected lines in the output, and checks what the window wrote to
 * disk. Every test gets a temp folder that serves as the splat library, with settings and pairing
 * files under its data subfolder. The tests cover bound controls and the panel toggle, pairing
 * with a simulated headset, and scene rows. They also cover the scenario editor's self test, its
 * edits and playback of a scenario file written beforehand.
 */
using System.IO;
using System.Threading;
using Xunit;
using P = Selrilia.VR.SelriliaPairingProtocol;

/// <summary>The server window of the SelriliaServer scene and the scenario editor it attaches, driven
/// by the host's clicks and values as the program builds them.</summary>
public class WindowTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder; Window and
    /// WriteScenario both build their paths from it.
    /// </summary>
    readonly string dir = HostRun.TempDir();

    /// <summary>
    /// Starts the server on dir and returns only after a dump that lists the Editor entry. If
    /// waiting throws, the session is disposed so it is not left running behind the failed test.
    /// </summary>
    HostRun.Session Window(string flags = "")
    {
        var window = new HostRun.Session($"server --data \"{dir}/data\" --selrilia-library={dir} {flags}");
        try
        {
            window.Send("wait 0.5\nshow\n");
            window.WaitFor("\"Editor\"");
            return window;
        }
        catch { window.Dispose(); throw; }
    }

    /// <summary>
    /// Returns the text after the last [show] marker, which is the most recent dump. With no
    /// marker, Split yields the whole output.
    /// </summary>
    static string LastShow(HostRun.Session s) => s.Output.Split("[show]")[^1];

    [Fact]
    public void TabsAndBoundControlsWriteTheControllerAndShowItsValues()
    {
        using (var window = Window())
        {
            // 'set speed abc' must be rejected with a warning and leave 3.5 in place. The settings
            // file checked after the using block confirms the last valid values were kept.
            window.Send("click advanced\nclick tab-movement\nset speed 3.5\nset speed abc\nclick host-steers\nwait 0.1\nshow\n"
                + "click tab-video\nclick bitrate-auto\nset bitrate 80\nwait 0.8\nshow\n");
            // Waiting for the stream line first gives the bitrate change time to reach slot 1
            // before the dump is read.
            window.WaitFor("stream slot 1: state 2, bitrate 80 Mbit/s");
            string show = LastShow(window);
            Assert.Contains("label #speed-value \"3.5 m/s\"", window.Output);
            Assert.Contains("slider #bitrate: 80", show);
            Assert.Contains("Warning: [host] 'abc' is not a value for that control", window.Output);
            // F1 collapses the root box and relabels the show-panel button; the collapse is saved
            // as panelVisible false.
            window.Send("key f1\nwait 0.1\nshow\n");
            window.WaitFor("box #root [k-root--collapsed]");
            Assert.Contains("button #show-panel \"Show panel (F1)\"", LastShow(window));
            window.Finish();
        }
        // The settings file is read only after Finish and disposal, so the window's final values
        // are on disk.
        string settings = File.ReadAllText(Path.Combine(dir, "data", "selrilia-pc-settings.json"));
        Assert.Contains("\"locomotionSpeed\": 3.5", settings);
        Assert.Contains("\"groupHostSteers\": false", settings);
        Assert.Contains("\"bitrateMbps\": 80", settings);
        Assert.Contains("\"panelVisible\": false", settings);
    }

    [Fact]
    public void ThePairingModalAcceptsAndThePairedListRemoves()
    {
        using var window = Window();
        using var headset = new ServerControllerTests.PairingHeadset();
        int code = headset.Start(0x61, "Quest 3 · 0061");
        window.Send("wait 0.3\nshow\n");
        // The modal must show the code the headset generated, formatted with the pairing
        // protocol's FormatCode.
        window.WaitFor($"label #pairing-code \"{P.FormatCode(code)}\"");
        window.Send("click pairing-accept\n");
        P.Message result = headset.Poll();
        // Polls up to 25 more times, 200 ms apart, giving about five seconds for the headset to
        // receive a status.
        for (int i = 0; i < 25 && result.status == P.Status.None; i++, Thread.Sleep(200)) result = headset.Poll();
        Assert.Equal(P.Status.Accepted, result.status);
        window.Send("click tab-headsets\nwait 0.3\nshow\n");
        window.WaitFor("label #paired-name \"Quest 3 · 0061\"");
        window.Send("click paired-remove\nwait 0.3\nshow\n");
        window.WaitFor("label #paired-empty \"No paired headset yet.\"");
        // Gives the removal time to reach the paired-headsets file before it is read.
        Thread.Sleep(500);
        Assert.DoesNotContain("0061", File.ReadAllText(Path.Combine(dir, "data", "selrilia-paired-headsets.json")));
    }

    [Fact]
    public void SceneRowsLoadConvertAndPlaceKeepingTheThumbnailView()
    {
        SplatFiles.Ply(Path.Combine(dir, "b.ply"), 20);
        // Writes a sidecar with a saved view. Placing and converting must keep hasView and
        // viewTanHalf in the rewritten file.
        File.WriteAllText(Path.Combine(dir, "b.ply.selrilia.json"), "{\"hasView\":true,\"viewPosition\":{\"x\":1,\"y\":1.5,\"z\":4},\"viewTanHalf\":0.5}");
        using var window = Window();
        // placement-x-plus moves x to 0.10 and set placement-z gives z 2. The invalid y value
        // leaves 0.00, which matches the pos in the expected row.
        window.Send("click tab-scenes\nclick b.ply scene-load\nwait 0.5\nclick b.ply scene-place\nwait 0.2\nclick placement-x-plus\n"
            + "set placement-z 2\nset placement-y abc\nclick b.ply scene-convert\nwait 2\nshow\n");
        window.WaitFor("b.ply Loaded 2 KB pos (0.10, 0.00, 2.00)");
        window.WaitFor("b-lod.rad");
        string placement = File.ReadAllText(Path.Combine(dir, "b.ply.selrilia.json"));
        Assert.Contains("\"hasView\": true", placement);
        Assert.Contains("\"viewTanHalf\": 0.5", placement);
        // A second load click on a row that is already loaded unloads it.
        window.Send("click b.ply scene-load\nwait 0.3\nshow\n");
        window.WaitFor("b.ply Unloaded");
    }

    /// <summary>A scenario with a group, a portal, a .glb model, a sound and two rules.</summary>
    void WriteScenario()
    {
        // The scenarios folder sits under the library folder, where the editor finds the file by
        // the name tour.
        Directory.CreateDirectory(Path.Combine(dir, "scenarios"));
        // The editor opens a scenario once the library has listed its splats.
        SplatFiles.Ply(Path.Combine(dir, "b.ply"), 20);
        File.Copy(new GltfTests().Write(".glb"), Path.Combine(dir, "m.glb"));
        File.Copy(Path.Combine(HostRun.Root, "tests", "Selrilia.Tests", "data", "half.ogg"), Path.Combine(dir, "half.ogg"));
        // r1 has no trigger: it plays the sound, then animates m one second later. r2 fires when
        // the sound ends and opens the Door portal, which the play test waits for.
        File.WriteAllText(Path.Combine(dir, "scenarios", "tour.scenario.json"), "{\"format\": \"splatara-scenario\", \"version\": 1, \"name\": \"tour\","
            + " \"elements\": [{\"id\": \"g\", \"type\": \"group\", \"transform\": {\"position\": {\"x\": 2}, \"yaw\": 90}},"
            + " {\"id\": \"door\", \"name\": \"Door\", \"type\": \"portal\"}, {\"id\": \"m\", \"type\": \"model\", \"file\": \"m.glb\", \"visibleAtStart\": true},"
            + " {\"id\": \"s\", \"type\": \"sound\", \"file\": \"half.ogg\"}],"
            + " \"rules\": [{\"id\": \"r1\", \"actions\": [{\"type\": \"playSound\", \"target\": \"s\"}, {\"type\": \"playAnimation\", \"target\": \"m\", \"delay\": 1}]},"
            + " {\"id\": \"r2\", \"trigger\": {\"type\": \"soundEnded\", \"sound\": \"s\"}, \"actions\": [{\"type\": \"openPortal\", \"target\": \"door\"}]}]}");
    }

    [Fact]
    public void TheEditorOpensEditsChecksAndPassesItsSelfTest()
    {
        WriteScenario();
        // The flags select the door element and set the editor camera from 30,20,8. The rot check
        // below reads 20 and 30 back in swapped order.
        using var window = Window("--selrilia-editor --selrilia-scenario=tour --selrilia-editor-selftest --selrilia-editor-select=door --selrilia-editor-view=30,20,8");
        window.WaitFor("[SelriliaScenarioEditor] self test:");
        Assert.Equal("self test: 6 forms built, add ok, undo ok, redo ok, save and reopen identical, scenario unchanged, "
            + "drop into a group ok, back out ok, undo ok", System.Text.RegularExpressions.Regex.Match(window.Output, "self test: .*").Value.Trim());
        // Once the editor has taken its first scan of the library, which the checks read.
        window.Send("wait 1\nclick + Rule\nclick + Zone\nwait 0.3\nshow\n");
        // The rule just added with no action is the only problem, so the count is one.
        window.WaitFor("label \"CHECKS (1)\"");
        Assert.Contains("Rule \"rule-3\": no action", LastShow(window));
        Assert.Contains("label \"Zone 1\"", LastShow(window));
        Assert.Matches(@"Scenario editor camera pos \S+ \S+ \S+ rot \(20\.00, 30\.00, 0\.00\)", LastShow(window));
        // A settings field is an edit of its own that rebuilds the fields it shows or hides.
        window.Send("click circle ▾\nclick rectangle\nwait 0.3\nshow\n");
        window.WaitFor("label \"Width X (m)\"");
        // Three undos back out the shape change, the zone and the rule, leaving nothing to report.
        window.Send("key z ctrl\nkey z ctrl\nkey z ctrl\nwait 0.3\nshow\n");
        window.WaitFor("CHECKS: nothing to report");
        // The selected portal duplicated (the copy selected), then the copy deleted.
        window.Send("click Door\nkey d ctrl\nwait 0.2\nshow\n");
        window.WaitFor("label \"Door copy\"");
        window.Send("key delete\nwait 0.2\nshow\n");
        // Waits for the sixth dump of this session, so LastShow reads the state after the delete.
        window.WaitFor("[show]", 6);
        Assert.DoesNotContain("label \"Door copy\"", LastShow(window));
        // Saving and then reopening by name checks that the edited scenario still loads.
        window.Send("click Save\nwait 0.2\nclick Open\nwait 0.2\nclick tour\nwait 0.2\nshow\n");
        window.WaitFor("\"tour\" opened.");
    }

    [Fact]
    public void AScenarioPlaysFromTheCommandLineWithItsModelSoundAndPortal()
    {
        WriteScenario();
        // --selrilia-scenario-play starts the scenario at once, so r1's sound and r2's portal show
        // up within the following waits.
        using var window = Window("--selrilia-editor --selrilia-scenario=tour --selrilia-scenario-play");
        window.WaitFor("[SelriliaScenario]");
        window.Send("wait 2.5\nshow\n");
        window.WaitFor("→ open \"Door\"");
        window.Send("wait 0.5\nshow\n");
        // The headset view line is read only after the portal has opened.
        window.WaitFor("Headset view: before \"Door\": the scene shows only through its ring");
        Assert.Contains("→ animate \"m\"", window.Output);
        // The model must carry an animation, or playAnimation would report that there was none to
        // play.
        Assert.DoesNotContain("no animation to play", window.Output);
    }
}
