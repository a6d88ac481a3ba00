/*
 * Checks how the launcher builds its processes and how InstalledCollectorContext turns into
 * arguments and back. The first test compares the plain start info, which takes a profile path,
 * with the installed one, which takes a full context. The second refuses relative or unnormalised
 * paths, an argument list that is too short or too long, and invalid values. The third checks that
 * the native run methods stop off Windows before any work happens.
 */
using CylaVan.Installer;

// The installer assembly is marked windows-only as a whole; these tests reach only its portable paths.
#pragma warning disable CA1416

namespace CylaVan.Tests.Installer;

public sealed class LauncherTests
{
    [Fact]
    public void Installed_launch_starts_the_version_UI_with_the_seven_context_arguments_it_parses_back()
    {
        using var fixture = new InstallerFixture();
        var version = fixture.Under("versions", "1.0.0");
        var context = fixture.Context();

        // The plain build takes only a profile path, while the installed build takes the whole
        // context.
        var plain = NativeCollectorLauncher.BuildProcess(version, context.ProfilePath);
        var installed = NativeCollectorLauncher.BuildInstalledProcess(version, context);

        // The executable and working directory are both under the version's UI folder.
        Assert.Equal(Path.Combine(version, "UI", "CylaVan.UI.exe"), installed.FileName);
        Assert.Equal(Path.Combine(version, "UI"), installed.WorkingDirectory);
        Assert.False(installed.UseShellExecute);
        Assert.Equal(new[] { "--profile", context.ProfilePath }, plain.ArgumentList);
        // The installed argument list is "--installation" followed by the context's arguments.
        // Skip(1) drops that flag, and Parse must rebuild a record equal to the original,
        // including the profile path with spaces and "$(".
        Assert.Equal(context.Arguments().Prepend("--installation"), installed.ArgumentList);
        Assert.Equal(context, InstalledCollectorContext.Parse(installed.ArgumentList.Skip(1).ToArray()));
    }

    [Fact]
    public void Relative_or_unnormalised_paths_and_malformed_contexts_are_refused()
    {
        using var fixture = new InstallerFixture();
        var version = fixture.Under("versions", "1.0.0");
        var context = fixture.Context();
        var arguments = context.Arguments();

        // The three cases are a relative directory, a relative profile path, and a directory that
        // contains "..". The third is refused even though it resolves to the same folder.
        foreach (var (directory, profile) in new[] { ("relative", context.ProfilePath), (version, "profile.json"),
                     (fixture.Under("versions", "..", "versions", "1.0.0"), context.ProfilePath) })
            Assert.Equal("collector_launch_path", Assert.Throws<InvalidDataException>(() => NativeCollectorLauncher.BuildProcess(directory, profile)).Message);
        // The installed build also checks the context's own paths, so a relative StatePath is
        // refused.
        Assert.Throws<InvalidDataException>(() => NativeCollectorLauncher.BuildInstalledProcess(version, context with { StatePath = "state.sqlite" }));

        // Both a list cut to its first six elements and a list with one extra element are refused,
        // so Parse needs an exact argument count.
        Assert.Equal("installed_context_arguments", Assert.Throws<InvalidDataException>(() => InstalledCollectorContext.Parse(arguments[..6])).Message);
        Assert.Equal("installed_context_arguments", Assert.Throws<InvalidDataException>(() => InstalledCollectorContext.Parse([.. arguments, "extra"])).Message);
        // These lists have the right length but bad values: a relative configuration path, an
        // owner that is just "sid", and an uppercase publisher hash. Parse therefore checks
        // content as well as count.
        foreach (var bad in new[] { context with { ConfigurationPath = "relative" }, context with { OwnerSid = "sid" }, context with { PublisherSha256 = InstallerFixture.A.ToUpperInvariant() } })
            Assert.Throws<InvalidDataException>(() => InstalledCollectorContext.Parse(bad.Arguments()));
    }

    [Fact]
    public void Native_launcher_refuses_before_any_io_off_Windows()
    {
        // On Windows the test returns at once and checks nothing.
        if (OperatingSystem.IsWindows()) return;
        using var fixture = new InstallerFixture();
        var context = fixture.Context();
        var ran = false;

        // Paths that do not exist still produce PlatformNotSupportedException and no file error,
        // so the platform check runs first.
        Assert.Throws<PlatformNotSupportedException>(() => NativeCollectorLauncher.RunWindows("missing", "missing", "missing", "missing", "sid", "pin"));
        Assert.Throws<PlatformNotSupportedException>(() => NativeCollectorLauncher.RunComponentWindows(context, "UI", () => { ran = true; return 0; }));
        // The component callback never runs, and the fixture root stays empty.
        Assert.False(ran);
        Assert.Empty(Directory.EnumerateFileSystemEntries(fixture.Root));
    }
}
