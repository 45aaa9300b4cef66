using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Elteren.Tests;

/// <summary>Paths of the checkout and a way to run a program and read what it printed.</summary>
internal static class Repo
{
    public static string Root { get; } = FindRoot();

    // From this source file's path, so test binaries built outside the checkout (--artifacts-path) find it too.
    private static string FindRoot([CallerFilePath] string here = "")
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(here)!);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "tools", "release.mjs"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("checkout root not found");
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "elteren-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    public static (int code, string output) Run(string file, IEnumerable<string> args, IDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (env != null) foreach (var (k, v) in env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException(file); }
        return (p.ExitCode, stdout.Result + stderr.Result);
    }
}

/// <summary>Tests that point the process at a temporary library (ELTEREN_LIBRARY and other process-wide state) run one at a time.</summary>
[CollectionDefinition("Library")]
public class LibraryCollection { }
