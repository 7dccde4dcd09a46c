using System;
using System.Diagnostics;
using System.IO;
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

	public static string Run(string args, string input = "", int timeoutMs = 60000)
	{
		var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Output, "Host.dll")}\" {args}")
		{
			RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
			UseShellExecute = false,
		};
		using var p = Process.Start(info);
		var err = p.StandardError.ReadToEndAsync();
		var output = p.StandardOutput.ReadToEndAsync();
		p.StandardInput.Write(input);
		p.StandardInput.Close();
		if (!p.WaitForExit(timeoutMs)) { p.Kill(true); throw new TimeoutException(args + "\n" + output.Result); }
		return output.Result + err.Result;
	}
}
