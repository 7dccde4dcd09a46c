using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts a program as the README does (the host from its own output) with its commands on
/// standard input, and returns what it printed.</summary>
static class HostRun
{
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Selrilia.csproj"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>The host's output folder, built in the same configuration as the tests.</summary>
    public static string Output => Path.Combine(Root, "examples", "Host", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0");

    public static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "selrilia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Run(string args, string input = "")
    {
        using var session = new Session(args);
        session.Send(input);
        return session.Finish();
    }

    /// <summary>A running program: commands go in while it runs, and its output can be waited for.</summary>
    public sealed class Session : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        /// <param name="tempDir">The program's temporary folder (TMPDIR), where given.</param>
        public Session(string args, string tempDir = null)
        {
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(HostRun.Output, "Host.dll")}\" {args}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                // The default library folder (Documents/Splatara) falls back to the working folder here.
                UseShellExecute = false, WorkingDirectory = TempDir(),
            };
            if (tempDir != null) info.Environment["TMPDIR"] = tempDir;
            process = new Process { StartInfo = info };
            DataReceivedEventHandler add = (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Send(string commands)
        {
            process.StandardInput.Write(commands);
            process.StandardInput.Flush();
        }

        /// <summary>Waits until the output holds the text the given number of times.</summary>
        public void WaitFor(string text, int times = 1, int timeoutMs = 30000)
        {
            var clock = Stopwatch.StartNew();
            while (Count(Output, text) < times)
            {
                if (clock.ElapsedMilliseconds > timeoutMs || process.HasExited) throw new TimeoutException($"no {times} x '{text}' in:\n{Output}");
                Thread.Sleep(50);
            }
        }

        static int Count(string s, string text)
        {
            int n = 0;
            for (int i = s.IndexOf(text, StringComparison.Ordinal); i >= 0; i = s.IndexOf(text, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }

        public string Finish()
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(60000)) throw new TimeoutException(Output);
            process.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            // Waited for, so the next program finds its ports free.
            if (!process.HasExited) { process.Kill(true); process.WaitForExit(); }
            process.Dispose();
        }
    }
}
