/*
 * Runs the program through HostRun with command lines and scripted host input, then asserts on its
 * text output. The tests cover secure-profile creation and its reuse when two starts share one
 * data folder, scene loading by flag and transforms moving over time. They also cover host keys
 * and mouse reaching the input dispatcher, and telemetry events. Each run that takes --data gets
 * its own fresh temp folder, so no state carries between tests.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The server's and the library example's jobs, each run from the program's start.</summary>
public class StartTests
{
    /// <summary>
    /// The order matters: index 4 is the fingerprint file, whose text the first test matches
    /// against the sha256 pattern.
    /// </summary>
    static readonly string[] SecureFiles = { "jwt-hs256.key", "tracking.key", "server_cert.pem", "server_key.pem", "tls-fingerprint.txt", "selrilia_secure.toml" };

    [Fact]
    public void ServerCreatesTheSecureProfileAndKeepsItOnTheNextStart()
    {
        string data = HostRun.TempDir();
        string first = HostRun.Run($"server --data {data} --frames 3");
        Assert.Contains("[SelriliaSecureProfile] new TLS certificate", first);
        string secure = Path.Combine(data, "secure");
        var before = SecureFiles.Select(f => File.ReadAllText(Path.Combine(secure, f))).ToArray();
        // The fingerprint is 32 lowercase hex pairs joined by colons, that is, 31 groups of two
        // hex digits and a colon, then one final pair.
        Assert.Matches("^sha256:([0-9a-f]{2}:){31}[0-9a-f]{2}$", before[4]);

        // A second start on the same data folder must print no new certificate line and leave
        // every secure file's text unchanged.
        string second = HostRun.Run($"server --data {data} --frames 3");
        Assert.DoesNotContain("new TLS certificate", second);
        Assert.Equal(before, SecureFiles.Select(f => File.ReadAllText(Path.Combine(secure, f))));
    }

    [Fact]
    public void SceneFlagLoadsTheNamedSceneOnceAndAnUnknownNameOnlyOnce()
    {
        string data = HostRun.TempDir();
        string nebula = HostRun.Run($"server --data {data} --selrilia-scene nebula", "wait 0.3\nshow\n");
        // Assert.Single fails if the scene reports ready twice, so a double load is caught.
        Assert.Single(Regex.Matches(nebula, @"\[selrilia\] scene ready: NebulaScene"));
        Assert.Contains("[show] scene NebulaScene", nebula);

        // Uses the = form of the flag with a scene path. Exactly one load error is expected, no
        // ready line, and the default SelriliaServer scene is still shown.
        string unknown = HostRun.Run($"server --data {data} --selrilia-scene=Assets/Scenes/Nowhere.unity", "wait 0.3\nshow\n");
        Assert.Single(Regex.Matches(unknown, "Scene 'Nowhere' couldn't be loaded"));
        Assert.DoesNotContain("scene ready", unknown);
        Assert.Contains("[show] scene SelriliaServer", unknown);
    }

    [Fact]
    public void NebulaFlythroughAndAnimatorsMoveTheirTransforms()
    {
        string output = HostRun.Run($"server --data {HostRun.TempDir()} --selrilia-scene nebula", "wait 0.2\nshow\nwait 0.5\nshow\n");
        foreach (string name in new[] { "CameraRig", "Main Camera", "Nebula Core", "Halo Ring", "Courier Ship", "Engine Glow" })
        {
            // Takes each named object's pos text from the two dumps. The leading-space anchor and
            // \b keep one name from matching inside a longer one.
            var poses = Regex.Matches(output, "^ *" + name + @"\b.*pos (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, poses.Length);
            // Different text between the dumps at about 0.2 s and 0.7 s shows the transform moved.
            Assert.NotEqual(poses[0], poses[1]);
        }
    }

    [Fact]
    public void KeysAndMouseFromTheHostReachTheInputDispatcher()
    {
        // Mouse coordinates are host pixels: 960,270 is expected as (0.50, 0.25) and 480,810 as
        // (0.25, 0.75), which equals dividing by 1920 and 1080.
        string output = HostRun.Run($"server --data {HostRun.TempDir()}", "mouse 960 270 1\nkey space\nkey f5\nscroll 1\nshow\nmouse 480 810 0\nshow\n");
        Assert.Contains("[host] input LocalUnity MouseButton key=0 button=1 pressed=True", output);
        Assert.Contains("[host] input LocalUnity MouseButton key=0 button=1 pressed=False", output);
        // Space arrives at the dispatcher as key code 57.
        Assert.Contains("[host] input LocalUnity Keyboard key=57 button=0 pressed=True", output);
        Assert.Contains("[host] input LocalUnity MouseWheel", output);
        // Only Space and R are forwarded: F5 reaches no listener.
        Assert.Equal(2, Regex.Matches(output, "Keyboard").Count);
        Assert.Contains("input: mouse (0.50, 0.25)", output);
        // In the frame of a move, the position is where the mouse is, the move not added twice.
        Assert.Contains("input: mouse (0.25, 0.75)", output.Split("[show]")[2]);
    }

    [Fact]
    public void TelemetrySendsOneAnnotatedEventAndDropsItWhenTheConfiguratorThrows()
    {
        Assert.Contains("[Telemetry] agent_bridge_prompt_sent product=VoiceSdk essential=False session_id=s1 image_count=2",
            HostRun.Run("telemetry session_id=s1 image_count=2"));
        // The malformed argument makes the configurator throw, and no event may be sent at all.
        Assert.DoesNotContain("[Telemetry]", HostRun.Run("telemetry session_id=s1 malformed"));
    }
}
