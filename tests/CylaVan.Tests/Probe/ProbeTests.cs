/*
 * Runs the built CylaVan.Probe.dll from a throwaway copy as a child dotnet process and checks its
 * exit code and output. xUnit creates a new instance for each test, so each test copies the build
 * in the constructor and removes it in Dispose.
 */
using System.Diagnostics;

namespace CylaVan.Tests.Probe;

/// <summary>
/// Runs the built Probe as a user does. The full suite re-runs itself as "nobody" when started by
/// root, so it runs from a copy in a folder that every user can read.
/// </summary>
public sealed class ProbeTests : IDisposable
{
    readonly string copy = Directory.CreateTempSubdirectory("cylavan-probe-").FullName;

    public ProbeTests()
    {
        var built = AppContext.BaseDirectory;
        // Files under runtimes are copied only for linux-x64; everything else in the build output
        // is copied.
        foreach (var file in Directory.EnumerateFiles(built, "*", SearchOption.AllDirectories)
            .Where(f => !Path.GetRelativePath(built, f).StartsWith("runtimes", StringComparison.Ordinal) || f.Contains("linux-x64")))
        {
            var target = Path.Combine(copy, Path.GetRelativePath(built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // Mode 0b111_101_101 gives the owner full access and everyone else read and execute, so
        // another user can enter every folder, the copy root included.
        if (!OperatingSystem.IsWindows())
            foreach (var directory in Directory.EnumerateDirectories(copy, "*", SearchOption.AllDirectories).Append(copy))
                File.SetUnixFileMode(directory, (UnixFileMode)0b111_101_101);
    }

    (int Code, string Out, string Error) Probe(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(copy, "CylaVan.Probe.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is read to the end, so a full stderr pipe
        // cannot stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    [Fact]
    public void FullComponentSuitePasses()
    {
        var (code, output, error) = Probe();
        Assert.True(code == 0, error);
        Assert.Contains("\"validation\":\"MAINTENANCE_BARRIER_COMPONENT_PASS\"", output);
    }

    [Fact]
    public void WindowsModesExit2OnAWrongCountAnd3OffWindows()
    {
        // These run on every platform and expect 2, so a wrong argument count is reported before
        // the Windows check that gives 3.
        Assert.Equal(2, Probe("--native-removal-holders-windows", "extra").Code);
        Assert.Equal(2, Probe("--native-recovery-control-late-prepare-windows", "a", "b").Code);
        if (OperatingSystem.IsWindows()) return;
        var (code, output, error) = Probe("--native-file-removal-windows");
        Assert.Equal((3, "", "Native removal fixture requires Windows; no files created"), (code, output, error.Trim()));
    }

    public void Dispose() => Directory.Delete(copy, true);
}
