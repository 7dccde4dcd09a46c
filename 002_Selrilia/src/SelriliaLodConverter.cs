using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Turns library .ply / .spz files into "&lt;stem&gt;-lod.rad" streaming LoD files with the build-lod tool
/// of StreamingAssets/Tools, one file at a time from a queue. While the tool writes, "&lt;out&gt;.converting"
/// marks the output as unfinished, so the library scan and HasLod skip it.
/// </summary>
[DisallowMultipleComponent]
public class SelriliaLodConverter : MonoBehaviour
{
    public static SelriliaLodConverter Instance { get; private set; }

    /// <summary>Raised on the main thread with the source path once its .rad is complete.</summary>
    public static event Action<string> Converted;

    public static string LodPathFor(string path) =>
        Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "-lod.rad");

    public static bool HasLod(string path)
    {
        string lod = LodPathFor(path);
        return File.Exists(lod) && !File.Exists(lod + ".converting");
    }

    static string ToolPath => Path.Combine(Application.streamingAssetsPath, "Tools", "build-lod.exe");
    public bool ToolFound => File.Exists(ToolPath);

    /// <summary>Source being converted, null when idle.</summary>
    public string Current { get; private set; }
    public float CurrentSeconds => Current != null ? (float)timer.Elapsed.TotalSeconds : 0f;
    /// <summary>Estimate from the source's size, for the progress readout.</summary>
    public float ExpectedSeconds { get; private set; }
    /// <summary>The tool's last "phase:" line; written from its output thread.</summary>
    public string CurrentPhase => phase;

    readonly List<string> queue = new List<string>();
    readonly HashSet<string> failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly Stopwatch timer = new Stopwatch();
    Process process;
    volatile string phase;
    string errors = "";

    public bool IsConverting(string path) => string.Equals(Current, path, StringComparison.OrdinalIgnoreCase);
    public bool IsQueued(string path) => queue.Contains(path, StringComparer.OrdinalIgnoreCase);
    public bool HasFailed(string path) => failed.Contains(path);

    /// <summary>Queues a source; an urgent one goes before the others. A source already queued or
    /// converting is left where it is.</summary>
    public void Request(string path, bool urgent)
    {
        if (IsConverting(path) || IsQueued(path)) return;
        if (!ToolFound)
        {
            Debug.LogWarning($"[SelriliaLodConverter] {ToolPath} missing: {Path.GetFileName(path)} not converted");
            failed.Add(path);
            return;
        }
        failed.Remove(path);
        queue.Insert(urgent ? 0 : queue.Count, path);
        Debug.Log($"[SelriliaLodConverter] {Path.GetFileName(path)} queued ({queue.Count} waiting)");
    }

    void Awake() => Instance = this;

    void OnDestroy()
    {
        // A conversion cut short leaves no half-written .rad behind.
        if (process != null && !process.HasExited)
        {
            try { process.Kill(); process.WaitForExit(); } catch (Exception) { }
            Cleanup(LodPathFor(Current), removeOutput: true);
        }
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        if (process != null && process.HasExited) Finish();
        if (process == null && queue.Count > 0) StartNext();
    }

    void StartNext()
    {
        Current = queue[0];
        queue.RemoveAt(0);
        string output = LodPathFor(Current);
        try
        {
            File.WriteAllText(output + ".converting", "");
            // Roughly 25 MB of source a second, and never under 5 s.
            ExpectedSeconds = Mathf.Max(5f, new FileInfo(Current).Length / 25e6f);
            phase = "starting";
            errors = "";
            process = new Process
            {
                StartInfo = new ProcessStartInfo(ToolPath, $"\"{Current}\" \"{output}\"")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                },
            };
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("phase: ", StringComparison.Ordinal)) phase = e.Data.Substring(7);
            };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (timer) errors += e.Data + " "; };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            timer.Restart();
            Debug.Log($"[SelriliaLodConverter] converting {Path.GetFileName(Current)} to {Path.GetFileName(output)}");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[SelriliaLodConverter] {Path.GetFileName(Current)}: tool not started: {e.Message}");
            process = null;
            failed.Add(Current);
            Cleanup(output, removeOutput: true);
            Current = null;
        }
    }

    void Finish()
    {
        string source = Current, output = LodPathFor(source);
        // The exit event can come before the last output lines are read.
        process.WaitForExit();
        bool ok = process.ExitCode == 0 && File.Exists(output);
        process.Dispose();
        process = null;
        Current = null;
        timer.Stop();
        Cleanup(output, removeOutput: !ok);
        if (!ok)
        {
            failed.Add(source);
            Debug.LogWarning($"[SelriliaLodConverter] {Path.GetFileName(source)} not converted: {errors.Trim()}");
            return;
        }
        Debug.Log($"[SelriliaLodConverter] {Path.GetFileName(output)} written in {timer.Elapsed.TotalSeconds:F1} s");
        Converted?.Invoke(source);
    }

    static void Cleanup(string output, bool removeOutput)
    {
        try
        {
            File.Delete(output + ".converting");
            if (removeOutput) File.Delete(output);
        }
        catch (Exception) { }
    }
}
