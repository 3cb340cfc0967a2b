using System.Diagnostics;
using Xunit;

namespace NorveLin.Tests;

/// <summary>
/// The command line jobs, through the built NorveLin.exe started under mono as users start it
/// </summary>
public class ProgramTests
{
    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norvelin-" + Guid.NewGuid().ToString("N"))).FullName;

    private static Process Start(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorveLin.exe");
        return Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
    }

    private static (int ExitCode, string Output) Run(params string[] args)
    {
        using var process = Start(args);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void Help_PrintsUsageAndRunsNothingElse()
    {
        var (exitCode, output) = Run("-silent", "-app", "pos", "-url", $"http://127.0.0.1:{TestServer.FreePort()}", "--help");

        Assert.Equal(0, exitCode);
        Assert.Contains("Usage: NorveLin.exe [options]", output);
        Assert.DoesNotContain("Silent Mode", output);
    }

    [Fact]
    public void SilentUpdate_InstallsAppSharedFilesAndDependencies()
    {
        using var server = TestServer.WithRelease();
        var dir = NewDir();

        var (exitCode, output) = Run("-silent", "-pos", "-url", server.Url, "-path", dir);

        Assert.Equal(0, exitCode);
        Assert.Contains("[STATUS] Update completed successfully!", output);
        Assert.Contains("[4/4] [Printer] printer.exe", output);
        Assert.Equal("pos app", File.ReadAllText(Path.Combine(dir, "pos", "pos.exe")));
        Assert.Equal("[common]\nserver=local\n", File.ReadAllText(Path.Combine(dir, "pos", "common.ini")));
        Assert.Equal("printer tool", File.ReadAllText(Path.Combine(dir, "Printer", "printer.exe")));
        Assert.Equal(new string('n', 7000), File.ReadAllText(Path.Combine(dir, "pos", "data", "notes.txt")));
        Assert.Contains("\"pos\"", File.ReadAllText(Path.Combine(dir, ".miralin-state.json")));
    }

    [Fact]
    public void SilentUpdate_DefaultServerIsHttps()
    {
        using var process = Start("-silent", "-pos", "-path", NewDir());
        string? line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("URL:")) { }
        process.Kill();

        Assert.Equal("URL: https://app.updates.example/uploads/delta", line);
    }

    [Fact]
    public void IncrementalUpdate_SecondRunIsAlreadyUpToDate()
    {
        using var server = TestServer.WithRelease();
        var dir = NewDir();
        Assert.Equal(0, Run("-silent", "-app", "pos", "-url", server.Url, "-path", dir).ExitCode);
        server.Requests.Clear();

        var (exitCode, output) = Run("-silent", "-app", "pos", "-url", server.Url, "-path", dir);

        Assert.Equal(0, exitCode);
        Assert.Contains("[STATUS] Already up to date!", output);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public void SilentUpdate_FailsWithItsMessages()
    {
        using var server = TestServer.WithRelease();
        var dir = NewDir();

        var noApp = Run("-silent", "-url", server.Url, "-path", dir);
        Assert.Equal((1, "Error: -app parameter required for silent mode"), (noApp.ExitCode, noApp.Output.Trim()));

        var unknownApp = Run("-silent", "-app", "nope", "-url", server.Url, "-path", dir);
        Assert.Equal(1, unknownApp.ExitCode);
        Assert.Contains("[ERROR] Application 'nope' not found in manifest", unknownApp.Output);

        var unreachable = Run("-silent", "-app", "pos", "-url", $"http://127.0.0.1:{TestServer.FreePort()}", "-path", dir);
        Assert.Equal(1, unreachable.ExitCode);
        Assert.Contains("Failed to load manifest", unreachable.Output);
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }
}
