/*
 * Tests scenario playback end to end: the engine is booted once in this process with a scene
 * holding the splat manager, and each test points the splat library at its own temporary folder
 * and gets the player from SelriliaScenarioPlayer.Ensure(). Tests write splat, model and WAV files
 * into that folder and build scenarios from JSON text with Scenario. Play sets the scenario,
 * starts it and advances engine time with Engine.RunFor. The checks read back variables,
 * fired-rule counts, element states, the log and the splat manager's loaded paths. SetScenario
 * must always come before Play or preview updates.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;
using JObj = SelriliaJson.SelriliaJsonObject;

/// <summary>Scenario playback through the player as the editor gets it (SelriliaScenarioPlayer.Ensure()),
/// in the engine run in this process with the server's splat manager, on files made here.</summary>
public class ScenarioPlayerTests
{
    /// <summary>
    /// Boot runs once, when the type is initialised, so the engine and scene are shared by every
    /// test in this class.
    /// </summary>
    static readonly bool booted = Boot();
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder and never sees
    /// another test's files.
    /// </summary>
    readonly string lib = HostRun.TempDir();
    readonly SelriliaScenarioPlayer player;

    static bool Boot()
    {
        // Set before booting, so data the booted code keeps under the persistent path goes to a
        // temporary folder.
        Application.persistentDataPath = HostRun.TempDir();
        // The scene factory makes one "Selrilia Server" object with the splat manager, which
        // SelriliaSplatManagerLoaded and SplatShown later find with FindAnyObjectByType.
        Engine.RegisterScene("SelriliaScenarioTest", () => new GameObject("Selrilia Server").AddComponent<SelriliaSplatManager>());
        Engine.Boot(typeof(SelriliaScenarioPlayer).Assembly, "SelriliaScenarioTest");
        // Until the library has started and taken its default folder.
        Engine.RunFor(0.2);
        return true;
    }

    public ScenarioPlayerTests()
    {
        // Reading booted makes sure Boot has finished before the library and player are touched.
        Assert.True(booted);
        // Scenario elements name their files relative to the library folder, as in "b.ply", so the
        // folder must be this test's own.
        SelriliaSplatLibrary.Instance.SetFolder(lib, false);
        player = SelriliaScenarioPlayer.Ensure();
        // Speed is set to 1 so the delays and "at" times in the scenarios line up with the seconds
        // passed to Engine.RunFor.
        player.Speed = 1f;
    }

    /// <summary>
    /// Elements and rules are comma-joined JSON fragments spliced into arrays, and variables
    /// defaults to an empty array. Scenario("", "") therefore gives a version 1 document with no
    /// elements and no rules.
    /// </summary>
    static JObj Scenario(string elements, string rules, string variables = "[]") => SelriliaScenarioSchema.Parse(
        "{\"format\": \"splatara-scenario\", \"version\": 1, \"variables\": " + variables + ", \"elements\": [" + elements + "], \"rules\": [" + rules + "]}");

    /// <summary>
    /// Used as the message of failing asserts and for Contains checks on what the player reported.
    /// </summary>
    string Log => string.Join("\n", player.Log.Select(l => l.text));

    /// <summary>A mono 16-bit WAV of silence.</summary>
    string Wav(string name, double seconds)
    {
        // At 8000 samples a second, 0.4 s gives n = 3200 samples, which is 6400 data bytes.
        int rate = 8000, n = (int)(rate * seconds);
        using var w = new BinaryWriter(File.Create(Path.Combine(lib, name)));
        // The RIFF size is 36 plus the data bytes: 4 for "WAVE", 24 for the fmt chunk and 8 for
        // the data header. For 0.4 s that is 6436.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 2 * n); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // The fmt chunk is 16 bytes long, PCM (1), one channel and the sample rate. The byte rate
        // is 2 * rate and the block align is 2, since each mono 16-bit sample takes 2 bytes.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(2 * rate); w.Write((short)2); w.Write((short)16);
        // The data bytes are all zero, which is silence. The name is returned bare so it can go
        // straight into an element's "file".
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(2 * n); w.Write(new byte[2 * n]);
        return name;
    }

    /// <summary>
    /// With seconds 0 the caller usually follows with a conditional Engine.RunFor of its own,
    /// waiting for loads to finish.
    /// </summary>
    void Play(JObj scenario, double seconds)
    {
        player.SetScenario(scenario);
        player.Play();
        Engine.RunFor(seconds);
    }

    [Fact]
    public void TriggersConditionsAndActionsRunWithSplatsModelsSoundsAndPortals()
    {
        SplatFiles.Ply(Path.Combine(lib, "b.ply"), 20);
        File.Copy(new GltfTests().Write(".glb"), Path.Combine(lib, "m.glb"));
        Wav("bell.wav", 0.4);
        // r1 has no trigger and runs at start: it plays the bell, raises score from 1 to 3 and
        // sends "go" after 0.2 s. r2 needs both conditions, while r3 needs any one of them. r4
        // ends the scenario when the bell finishes.
        Play(Scenario(
            "{\"id\": \"b\", \"type\": \"splat\", \"file\": \"b.ply\"}, {\"id\": \"m\", \"type\": \"model\", \"file\": \"m.glb\"},"
            + " {\"id\": \"bell\", \"type\": \"sound\", \"file\": \"bell.wav\"}, {\"id\": \"door\", \"type\": \"portal\"}",
            "{\"id\": \"r1\", \"actions\": [{\"type\": \"playSound\", \"target\": \"bell\"}, {\"type\": \"setVariable\", \"name\": \"score\", \"op\": \"add\", \"value\": 2},"
            + " {\"type\": \"signal\", \"name\": \"go\", \"delay\": 0.2}]},"
            + " {\"id\": \"r2\", \"trigger\": {\"type\": \"signal\", \"name\": \"go\"}, \"conditions\": {\"items\": [{\"type\": \"variable\", \"name\": \"score\", \"value\": 3},"
            + " {\"type\": \"soundPlaying\", \"sound\": \"bell\", \"state\": false}]}, \"actions\": [{\"type\": \"hide\", \"target\": \"b\"}]},"
            + " {\"id\": \"r3\", \"trigger\": {\"type\": \"signal\", \"name\": \"go\"}, \"conditions\": {\"match\": \"any\", \"items\": [{\"type\": \"variable\", \"name\": \"score\", \"value\": 3},"
            + " {\"type\": \"soundPlaying\", \"sound\": \"bell\", \"state\": false}]}, \"actions\": [{\"type\": \"show\", \"target\": \"b\", \"fade\": 0}, {\"type\": \"show\", \"target\": \"m\", \"fade\": 0},"
            + " {\"type\": \"playAnimation\", \"target\": \"m\"}, {\"type\": \"openPortal\", \"target\": \"door\"}]},"
            + " {\"id\": \"r4\", \"trigger\": {\"type\": \"soundEnded\", \"sound\": \"bell\"}, \"actions\": [{\"type\": \"end\"}]}",
            "[{\"name\": \"score\", \"value\": 1}]"), 0);
        // Until the bell, loaded off the main thread, has played to its end and the model has loaded.
        Engine.RunFor(10, () => player.Ended && player.ModelClips("m").Any());

        // 1 from the variables list plus 2 from r1's add.
        Assert.Equal(3d, player.Variables["score"]);
        // When "go" arrives the bell has not ended, so r2's all-match fails even though score is
        // 3. r3 matches any and fires once.
        Assert.False(player.Fired.ContainsKey("r2"));
        Assert.Equal(1, player.Fired["r3"]);
        Assert.True(player.State("b").visible && player.State("m").visible && player.State("door").open);
        // The message carries the log, the splat problem and the loaded paths, so a load failure
        // shows its cause.
        Assert.True(SelriliaSplatManagerLoaded().Any(p => p.EndsWith("b.ply")), Log + " / " + player.SplatProblem("b.ply") + " / " + string.Join(",", SelriliaSplatManagerLoaded()));
        // The glb written by GltfTests carries a single clip, "Wave".
        Assert.Equal(new[] { "Wave" }, player.ModelClips("m"));
        // 3200 samples at 8000 a second comes to 0.4 s, checked to 2 decimal places.
        Assert.Equal(0.4f, player.LoadedSoundLength("bell"), 2);
        Assert.True(player.Ended);
        Assert.Contains("\"bell\" ended", Log);

        // A sound played again while it fades out goes on after the fade's time.
        Wav("hum.wav", 5);
        Play(Scenario("{\"id\": \"hum\", \"type\": \"sound\", \"file\": \"hum.wav\"}",
            "{\"id\": \"play\", \"trigger\": {\"type\": \"operator\", \"label\": \"Play\"}, \"actions\": [{\"type\": \"playSound\", \"target\": \"hum\"}]},"
            + " {\"id\": \"again\", \"trigger\": {\"type\": \"operator\", \"label\": \"Again\"}, \"actions\": [{\"type\": \"stopSound\", \"target\": \"hum\", \"fade\": 1.5},"
            + " {\"type\": \"playSound\", \"target\": \"hum\", \"delay\": 0.2}]}"), 0);
        // The player won't be pressed until hum has loaded, so the timing below starts from a
        // ready sound.
        Engine.RunFor(10, () => player.LoadedSoundLength("hum") > 0);
        // Operator presses go by rule id ("play"), not by the label "Play".
        player.PressOperator("play");
        Engine.RunFor(0.2);
        // This stops hum with a 1.5 s fade and replays it 0.2 s later, inside the fade.
        player.PressOperator("again");
        // Two seconds is past the 1.5 s fade's end, so a replay cut off by the fade would have
        // stopped by now.
        Engine.RunFor(2);
        Assert.True(GameObject.Find("Scenario sound hum").GetComponent<AudioSource>().isPlaying, Log);
    }

    [Fact]
    public void TimersZonesOperatorButtonsAndVariablesFireTheirRules()
    {
        // z sits at x 5. "sig" fires only if no player is in z when "entered" arrives. "op" may
        // fire more than once, and "two" ends the scenario 0.2 s after presses reaches 2.
        // "already" is true from the start, since presses begins at 0.
        Play(Scenario("{\"id\": \"z\", \"type\": \"zone\", \"transform\": {\"position\": {\"x\": 5}}}",
            "{\"id\": \"t\", \"trigger\": {\"type\": \"time\", \"at\": 0.3}, \"actions\": [{\"type\": \"setVariable\", \"name\": \"timer\", \"value\": \"rang\"}]},"
            + " {\"id\": \"in\", \"trigger\": {\"type\": \"zoneEnter\", \"zone\": \"z\"}, \"actions\": [{\"type\": \"signal\", \"name\": \"entered\"}]},"
            + " {\"id\": \"all\", \"trigger\": {\"type\": \"zoneEnter\", \"zone\": \"z\", \"who\": \"all\"}, \"actions\": [{\"type\": \"setVariable\", \"name\": \"everyone\", \"value\": true}]},"
            + " {\"id\": \"sig\", \"trigger\": {\"type\": \"signal\", \"name\": \"entered\"}, \"conditions\": {\"items\": [{\"type\": \"playersInZone\", \"zone\": \"z\", \"who\": \"none\"}]},"
            + " \"actions\": [{\"type\": \"setVariable\", \"name\": \"odd\", \"value\": 1}]},"
            + " {\"id\": \"op\", \"once\": false, \"trigger\": {\"type\": \"operator\", \"label\": \"Next\"}, \"actions\": [{\"type\": \"setVariable\", \"name\": \"presses\", \"op\": \"add\", \"value\": 1}]},"
            + " {\"id\": \"two\", \"trigger\": {\"type\": \"variable\", \"name\": \"presses\", \"op\": \">=\", \"value\": 2}, \"actions\": [{\"type\": \"end\", \"delay\": 0.2}]},"
            + " {\"id\": \"already\", \"trigger\": {\"type\": \"variable\", \"name\": \"presses\", \"op\": \">=\", \"value\": 0}, \"actions\": []}",
            "[{\"name\": \"presses\", \"value\": 0}]"), 0.5);
        // The 0.3 s timer has passed within the 0.5 s run.
        Assert.Equal("rang", player.Variables["timer"]);

        // Simulated player -1 moves to x 5, inside z.
        player.MoveSimulated(-1, 5f, 0.5f);
        Engine.RunFor(0.1);
        Assert.Equal(1, player.Fired["in"]);
        // One player inside is not "all", and when "entered" arrives player -1 is in z, so "none"
        // fails and odd is never set.
        Assert.False(player.Fired.ContainsKey("all") || player.Variables.ContainsKey("odd"));
        // Player -2 is forced into z too, which completes "all".
        player.ForceZone("z", -2, true);
        Engine.RunFor(0.1);
        Assert.Equal(true, player.Variables["everyone"]);

        // Only "op" has an operator trigger, so there is exactly one button, as (rule id, label).
        Assert.Equal(("op", "Next"), player.OperatorButtons().Single());
        player.PressOperator("op");
        Engine.RunFor(0.1);
        // After the first press presses is 1, below the 2 that "two" waits for.
        Assert.False(player.Ended);
        player.PressOperator("op");
        Engine.RunFor(0.4);
        // The second press makes presses 2. Because "op" has once false, it counts 2 firings, and
        // the 0.4 s run outlasts the 0.2 s end delay.
        Assert.Equal((2d, 2, true), (player.Variables["presses"], player.Fired["op"], player.Ended));
        // True from the start, so no change made it true.
        Assert.False(player.Fired.ContainsKey("already"));
    }

    [Fact]
    public void APortalThatLeadsSomewhereSwapsTheSidesOnceEveryoneIsThrough()
    {
        // "door" sits at z 2 with scale 2, is open from the start and leads to "there". "c" fires
        // on any player's crossing while the door is open.
        Play(Scenario("{\"id\": \"here\", \"type\": \"splat\", \"visibleAtStart\": true}, {\"id\": \"there\", \"type\": \"model\"},"
            + " {\"id\": \"door\", \"type\": \"portal\", \"leadsTo\": [\"there\"], \"openAtStart\": true, \"transform\": {\"position\": {\"z\": 2}, \"scale\": 2}}",
            "{\"id\": \"c\", \"trigger\": {\"type\": \"portalCrossed\", \"portal\": \"door\", \"who\": \"any\"}, \"conditions\": {\"items\": "
            + "[{\"type\": \"portalOpen\", \"portal\": \"door\"}]}, \"actions\": [{\"type\": \"setVariable\", \"name\": \"first\", \"value\": true}]}"), 0.2);
        Assert.True(player.State("door").open);
        // Player 1 walks through the ring 1.5 m from its centre: inside it at scale 2.
        player.MoveSimulated(-1, 1.5f, 1f);
        Engine.RunFor(0.1);
        // Going from z 1 to z 3 crosses the door's plane at z 2.
        player.MoveSimulated(-1, 1.5f, 3f);
        Engine.RunFor(0.1);
        Assert.Equal(true, player.Variables["first"]);
        // One player through is enough for "c", but the sides only swap once every player is
        // through.
        Assert.True(player.State("here").visible && !player.State("there").visible);
        player.ForceCross("door", -2);
        Engine.RunFor(0.1);
        // Player -2's crossing brings everyone through: the door closes, "here" hides and "there"
        // shows.
        Assert.False(player.State("door").open);
        Assert.True(!player.State("here").visible && player.State("there").visible);
        Assert.Contains("Behind \"door\": this side hides, the other side stays", Log);
    }

    [Fact]
    public void APortalShowsOnlyWhatItRevealsUntilAPlayerIsThrough()
    {
        SplatFiles.Ply(Path.Combine(lib, "b.ply"), 20);
        File.Copy(new GltfTests().Write(".glb"), Path.Combine(lib, "m.glb"));
        // "door" reveals only b, so m stays out of the scene until a player crosses, even though
        // it is visible at start. The empty rules text gives an empty rules array.
        Play(Scenario("{\"id\": \"b\", \"type\": \"splat\", \"file\": \"b.ply\"}, {\"id\": \"m\", \"type\": \"model\", \"file\": \"m.glb\", \"visibleAtStart\": true},"
            + " {\"id\": \"door\", \"type\": \"portal\", \"openAtStart\": true, \"reveals\": [\"b\"]}", ""), 0);
        // Waits up to 10 s for the model's clips and the splat's load, then one more tick so
        // visibility is applied.
        Engine.RunFor(10, () => player.ModelClips("m").Any() && SelriliaSplatManagerLoaded().Any(p => p.EndsWith("b.ply")));
        Engine.RunFor(0.1);
        // Single holds because this scenario loads exactly one splat.
        bool SplatShown() => UnityEngine.Object.FindAnyObjectByType<SelriliaSplatManager>().Loaded.Single().GameObject.activeSelf;
        Assert.True(SplatShown() && GameObject.Find("Scenario model m") == null);
        // A single crossing here flips what shows: the revealed splat hides and the model comes
        // into the scene.
        player.ForceCross("door", -1);
        Engine.RunFor(0.1);
        Assert.True(!SplatShown() && GameObject.Find("Scenario model m") != null);
    }

    [Fact]
    public void ThePreviewBuildsItsRoomAndSaysWhatThePortalMaskShows()
    {
        var cam = new GameObject("Editor camera").AddComponent<Camera>();
        var target = new RenderTexture(320, 180, 24, RenderTextureFormat.Default);
        var preview = new SelriliaScenarioPreview(cam.transform);
        string Show(JObj scenario)
        {
            player.SetScenario(scenario);
            // The increment runs a zero-length engine step after each Update, giving 40 frames for
            // the room and its loads to settle before MaskState is read.
            for (int i = 0; i < 40; i++, Engine.RunFor(0))
                preview.Update(cam, target, scenario, player, Matrix4x4.identity, null, lib, player.ModelLayer());
            return preview.MaskState;
        }
        Assert.Equal("no portal: the scene shows everywhere", Show(Scenario("", "")));
        // With no previewRoom setting the preview builds a default room object.
        Assert.NotNull(GameObject.Find("Scenario preview room (default)"));
        Assert.Equal("before \"Door\": the scene shows only through its ring",
            Show(Scenario("{\"id\": \"door\", \"name\": \"Door\", \"type\": \"portal\"}", "")));

        File.Copy(new GltfTests().Write(".glb"), Path.Combine(lib, "room.glb"));
        JObj withRoom = Scenario("", "");
        withRoom.Obj("settings")["previewRoom"] = SelriliaJson.Parse("{\"model\": \"room.glb\"}");
        Assert.Equal("no portal: the scene shows everywhere (the room model's edges over it)", Show(withRoom));
        // The setting is changed in place and shown again, so the preview must notice a missing
        // file on a scenario it has already built.
        withRoom.Obj("settings").Obj("previewRoom")["model"] = "gone.glb";
        Show(withRoom);
        Assert.Equal("room model not found", preview.RoomProblem);
        // The preview owns the objects it made, so it is disposed at the end.
        preview.Dispose();
    }

    /// <summary>
    /// Each loaded handle's Path comes from the one splat manager in the booted scene.
    /// </summary>
    static string[] SelriliaSplatManagerLoaded() => UnityEngine.Object.FindAnyObjectByType<SelriliaSplatManager>().Loaded.Select(h => h.Path).ToArray();
}
