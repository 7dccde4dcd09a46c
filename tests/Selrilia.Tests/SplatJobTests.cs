/*
 * Runs the server on generated .ply and .spz files, and on .rad files made by the bundled
 * build-lod tool, then reads its log and scene dumps. Server gives each run its own data folder
 * and makes the temporary folder the library. Pose pulls a named object's position text out of a
 * dump. The tests cover command-line splats with their budget and placement, the watched folder
 * and its function keys, the library listing and its published revision, conversion to LoD files,
 * the choice between the CUDA and gsplat rasterizers, the eye camera flags, and the nebula camera
 * dolly. Many log lines are French and are matched exactly.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The splat stack's jobs, each run from the server's start on files made here.</summary>
public class SplatJobTests
{
    /// <summary>
    /// This folder sits inside the built program's output and is shared between runs, so the watch
    /// test deletes its file in a finally block.
    /// </summary>
    static readonly string WatchFolder = Path.Combine(HostRun.Output, "StreamingAssets", "Splats");

    /// <summary>
    /// The data folder is placed inside dir, which is also the library folder.
    /// </summary>
    static string Server(string dir) => $"server --data {dir}/data --selrilia-library={dir}";

    /// <summary>The tool of StreamingAssets/Tools, as the converter runs it.</summary>
    public static string BuildLod(string input, string output)
    {
        // Standard output is read to its end before WaitForExit, so the tool cannot stall on a
        // full pipe.
        using var p = Process.Start(new ProcessStartInfo(Path.Combine(HostRun.Output, "StreamingAssets", "Tools", "build-lod.exe"), $"\"{input}\" \"{output}\"")
            { RedirectStandardOutput = true, RedirectStandardError = true });
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // The output path is returned whether or not the tool wrote it, so callers check the file
        // or the log themselves.
        return output;
    }

    /// <summary>
    /// Matches a line that begins, after indentation, with the name followed by pos, and captures
    /// the text between pos and scale. The index picks which dump's line to use when the name
    /// appears more than once. For example, "Splat - garden pos (0.00, 1.00, 2.00) rot (0.00, 0.00,
    /// 0.00) scale …" yields "(0.00, 1.00, 2.00) rot (0.00, 0.00, 0.00)".
    /// </summary>
    static string Pose(string output, string name, int index = 0) =>
        Regex.Matches(output, "^ *" + Regex.Escape(name) + " pos (.*) scale", RegexOptions.Multiline)[index].Groups[1].Value;

    [Fact]
    public void CommandLineSplatsLoadWithTheirPlacementAndBudget()
    {
        string dir = HostRun.TempDir();
        string ply = SplatFiles.Ply(Path.Combine(dir, "room.ply"), 200);
        string spz = SplatFiles.Spz(Path.Combine(dir, "garden.spz"), 50, 2);
        string rad = BuildLod(ply, Path.Combine(dir, "hall-lod.rad"));
        // The missing file and the unknown coordinate word each produce a message without stopping
        // the other loads.
        string output = HostRun.Run($"{Server(dir)} --selrilia-splat={ply} --selrilia-splat={spz} --selrilia-splat={rad} --selrilia-splat={dir}/missing.ply"
            + " --selrilia-splat-pos=0,1,2 --selrilia-splat-coords=sideways --selrilia-max-splats=100", "wait 1.5\nshow\n");
        // 40 of the 200 are under the opacity floor; the budget keeps the 100 most visible.
        Assert.Contains("room : budget de 100 splats, 100 gardés sur 200", output);
        Assert.Contains("Splat chargé : garden (50 splats, SH 1)", output);
        // The LoD file built from the 200-splat room reports a node count in the 200s.
        Assert.Matches(@"Splat LoD ouvert : hall-lod \(2\d\d noeuds, arbre LoD oui\)", output);
        Assert.Contains($"Splat introuvable : {dir}/missing.ply", output);
        Assert.Contains("--selrilia-splat-coords inconnu : sideways", output);
        // The position comes from --selrilia-splat-pos=0,1,2, and the rotation stays zero because
        // "sideways" was not accepted.
        Assert.Equal("(0.00, 1.00, 2.00) rot (0.00, 0.00, 0.00)", Pose(output, "Splat - garden"));
    }

    [Fact]
    public void WatchFolderLoadsDroppedFilesUnloadsRemovedOnesAndAnswersTheKeys()
    {
        Directory.CreateDirectory(WatchFolder);
        string file = SplatFiles.Spz(Path.Combine(WatchFolder, "watch-test.spz"), 20, 3);
        try
        {
            using var server = new HostRun.Session(Server(HostRun.TempDir()));
            // The file is in the watched folder before the server starts, so it loads at startup.
            server.WaitFor("Splat chargé : watch-test");
            // F7 is pressed twice with a dump after each press, and F8 then prints each splat's
            // active state.
            server.Send("key f7\nshow\nkey f7\nshow\nkey f8\n");
            server.WaitFor("'watch-test' active=True");
            string[] shows = server.Output.Split("[show]");
            // shows[1] follows the first F7 and no longer has the object, while shows[2] follows
            // the second F7 and has it back, so F7 toggles it.
            Assert.DoesNotContain("Splat - watch-test", shows[1]);
            Assert.Contains("Splat - watch-test", shows[2]);

            server.Send("key f6\n");
            server.WaitFor("Splat déchargé : watch-test.spz");
            server.Send("key f5\n");
            // The count argument waits for the second "chargé" line, since the first one came at
            // startup.
            server.WaitFor("Splat chargé : watch-test", 2);
            // Deleting the file while the server runs makes it unload without any key press.
            File.Delete(file);
            server.WaitFor("Splat déchargé : watch-test.spz", 2);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void LibraryListsItemsWithPlacementsThumbnailsAndPublishesOnChange()
    {
        string dir = HostRun.TempDir();
        string ply = SplatFiles.Ply(Path.Combine(dir, "a.ply"), 30);
        // a.ply gets a placement file, and the .jpg named after its stem appears as its thumbnail
        // in the listing.
        File.WriteAllText(ply + ".selrilia.json", "{\"position\":{\"x\":1,\"y\":0,\"z\":2},\"yaw\":90,\"scale\":2}");
        File.WriteAllBytes(Path.Combine(dir, "a.selrilia.jpg"), new byte[2000]);
        BuildLod(ply, Path.Combine(dir, "a-lod.rad"));
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        SplatFiles.Spz(Path.Combine(dir, "sub", "b.spz"), 10, 2);

        // Opens the scenes tab, loads and places sub/b.spz, types new placement values, loads
        // a.ply, and then dumps twice, half a second apart.
        string output = HostRun.Run(Server(dir), "wait 0.5\nshow\nclick tab-scenes\nclick sub/b.spz scene-load\nwait 0.5\nclick sub/b.spz scene-place\nwait 0.2\n"
            + "set placement-y 1\nset placement-z -3\nset placement-yaw 45\nset placement-scale 0.5\nclick a.ply scene-load\nwait 1\nshow\nwait 0.5\nshow\n");
        string[] shows = output.Split("[show]");
        // shows[1] is the first dump, taken before any clicks.
        Assert.Contains("a.ply Unloaded 3 KB pos (1.00, 0.00, 2.00) yaw 90 scale 2 thumb", shows[1]);
        Assert.Contains("(3 chunks) lod " + Path.Combine(dir, "a-lod.rad"), shows[1]);
        // The conversion output without a placement of its own takes its source's, and its thumbnail.
        Assert.Matches(@"a-lod.rad Unloaded \d KB pos \(1.00, 0.00, 2.00\) yaw 90 scale 2 thumb \d+ \(3 chunks\)", shows[1]);
        Assert.Contains("sub/b.spz Unloaded 0 KB pos (0.00, 0.00, 0.00)", shows[1]);

        // The typed placement is saved beside the file as b.spz.selrilia.json.
        Assert.Contains("\"yaw\": 45", File.ReadAllText(Path.Combine(dir, "sub", "b.spz.selrilia.json")));
        Assert.Contains("sub/b.spz Loaded 0 KB pos (0.00, 1.00, -3.00) yaw 45 scale 0.5", shows[2]);
        Assert.Contains("a.ply Loaded", shows[2]);
        // A yaw of 90 becomes a 90-degree rotation about y on the scene object.
        Assert.Equal("(1.00, 0.00, 2.00) rot (0.00, 90.00, 0.00)", Pose(shows[2], "Splat - a"));

        // The published revision moves when the listing changes, and only then.
        var revisions = Regex.Matches(output, @"published revision (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        Assert.True(revisions[1] > revisions[0]);
        Assert.Equal(revisions[1], revisions[2]);
    }

    [Fact]
    public void ConversionWritesTheLodFileThatThenLoadsAndAFailureLeavesNone()
    {
        string dir = HostRun.TempDir();
        SplatFiles.Ply(Path.Combine(dir, "a.ply"), 300);
        // This header-only ASCII file is one that build-lod refuses.
        File.WriteAllText(Path.Combine(dir, "broken.ply"), "ply\nformat ascii 1.0\nend_header\n");
        using var server = new HostRun.Session(Server(dir));
        // broken.ply is converted first, and its failure must not stop the conversion of a.ply
        // that follows.
        server.Send("wait 0.5\nclick tab-scenes\nclick broken.ply scene-convert\nclick a.ply scene-convert\n");
        server.WaitFor("a-lod.rad written in");
        server.Send("wait 0.3\nshow\nclick a-lod.rad scene-load\n");
        server.WaitFor("LoD nodes streamed to CUDA");
        string output = server.Finish();
        Assert.Contains("broken.ply not converted: build-lod: only binary little-endian .ply is read, not ascii", output);
        Assert.False(File.Exists(Path.Combine(dir, "broken-lod.rad")));
        // a.ply, at 27 KB for 300 splats, has no placement, no thumbnail and zero chunks, and
        // a-lod.rad is listed as its LoD.
        Assert.Contains("a.ply Unloaded 27 KB pos (0.00, 0.00, 0.00) yaw 0 scale 1 thumb 0 (0 chunks) lod " + Path.Combine(dir, "a-lod.rad"), output);
        // The node count lands in the 300s for a 300-splat source.
        Assert.Matches(@"Splat LoD ouvert : a-lod \(3\d\d noeuds, arbre LoD oui\)", output);
    }

    [Fact]
    public void UploadedScenesReachTheRasterizerUnlessCudaIsOff()
    {
        string dir = HostRun.TempDir();
        string ply = SplatFiles.Ply(Path.Combine(dir, "room.ply"), 50);
        string rad = BuildLod(ply, Path.Combine(dir, "room-lod.rad"));
        string cuda = HostRun.Run($"{Server(dir)} --selrilia-splat={ply}", "wait 2.5\nshow\n");
        // 40 of the 50 splats are uploaded. This is the same one-fifth cut seen in the budget
        // test, where 40 of 200 fell under the opacity floor.
        Assert.Contains("room: 40 splats uploaded to CUDA (SH stride 9)", cuda);
        Assert.Matches(@"\[SelriliaCudaPerf\] views=2 ", cuda);
        // With CUDA on, GsplatRenderer is still attached to the object but switched off.
        Assert.Contains("Splat - room pos (0.00, 0.00, 0.00) rot (0.00, 0.00, 0.00) scale (1.00, 1.00, 1.00) [GsplatRenderer(off)]", cuda);

        // With --selrilia-cuda=0 the .rad file is refused with a message, while the .ply is drawn
        // by GsplatRenderer.
        string gsplat = HostRun.Run($"{Server(dir)} --selrilia-cuda=0 --selrilia-splat={ply} --selrilia-splat={rad}", "wait 2.5\nshow\n");
        Assert.DoesNotContain("uploaded to CUDA", gsplat);
        Assert.DoesNotContain("SelriliaCudaPerf", gsplat);
        Assert.Contains("[GsplatRenderer]", gsplat);
        Assert.Contains("room-lod.rad : les fichiers .rad (LoD) demandent le rastériseur CUDA", gsplat);
    }

    [Fact]
    public void EyeCamerasAndTheStereoTargetTakeThePresetAndTheFlags()
    {
        string dir = HostRun.TempDir();
        string standard = HostRun.Run(Server(dir), "wait 0.1\nshow\n");
        // With no flags, the left eye camera sits 0.03 m to the left at depth -1 and renders into
        // a 1152-pixel square target.
        Assert.Contains("LeftEyeCamera pos (-0.03, 0.00, 0.00) rot (0.00, 0.00, 0.00) scale (1.00, 1.00, 1.00) [Camera(depth -1, 1152x1152 LeftEyeRT)", standard);

        // The nebula scene's panel leaves the stereo target on the screen (the server window draws its own preview).
        string flagged = HostRun.Run($"{Server(dir)} --selrilia-scene nebula --selrilia-eye-res=1024 --selrilia-eye-res=100 --selrilia-foveation=0 --selrilia-no-depth --selrilia-depth", "wait 0.3\nshow\n");
        Assert.Contains("screen: texture StereoSBSTargetRT 3840x2048", flagged);
        Assert.Contains("[Camera(depth 0, 1024x1024 RightEyeRT)", flagged);
        // The screen camera is present but off, at depth -3.
        Assert.Contains("[Camera(depth -3, 1920x1080 screen)(off)", flagged);
        Assert.Contains("--selrilia-no-depth: depth export disabled", flagged);
        Assert.DoesNotContain("eyes rendered at 100px", flagged);
    }

    [Fact]
    public void NebulaDollyStopsWhileASplatIsLoaded()
    {
        string dir = HostRun.TempDir();
        string output = HostRun.Run($"{Server(dir)} --selrilia-scene nebula --selrilia-splat={SplatFiles.Ply(Path.Combine(dir, "a.ply"), 10)}",
            "wait 0.5\nshow\nwait 0.5\nshow\n");
        // Two dumps half a second apart: CameraRig keeps the same pose while a splat is loaded,
        // while Halo Ring moves, so the scene itself keeps animating.
        Assert.Equal(Pose(output, "CameraRig", 0), Pose(output, "CameraRig", 1));
        Assert.NotEqual(Pose(output, "Halo Ring", 0), Pose(output, "Halo Ring", 1));
    }
}
