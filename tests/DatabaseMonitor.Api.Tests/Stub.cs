/*
 * Starts python3 on the named script, found in the nearest stubs folder above the test output,
 * with port 0 plus any extra arguments, then blocks until the first line of output to learn the
 * port for Url; Dispose kills the process.
 */
using System.Diagnostics;

namespace DatabaseMonitor.Api.Tests;

/// <summary>Runs a stand-in from stubs/ on a free loopback port for the length of a test.</summary>
public sealed class Stub : IDisposable
{
    private readonly Process _process;

    public string Url { get; }

    public Stub(string script, params string[] arguments)
    {
        var folder = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder)!;
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(folder, "stubs", script), "--port", "0" }.Concat(arguments))
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        var ready = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException($"{script} did not start.");
        Url = $"http://127.0.0.1:{ready.Split(' ')[^1]}";
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
