using CylaVan.Tests.Installer;

// The installer assembly is marked windows-only as a whole; the program refuses off Windows itself.
#pragma warning disable CA1416

namespace CylaVan.Tests.Launcher;

/// <summary>CylaVan.Launcher as a user starts it; off Windows the launch reaches the installer's own refusal.</summary>
[Collection("Console")]
public sealed class LauncherProgramTests
{
    [Fact]
    public void AWrongCountPrintsTheUsageAndTheInstallationFieldsAreRefusedOffWindowsWithoutTouchingThem()
    {
        using var fixture = new InstallerFixture();
        var fields = fixture.Context().Arguments();
        const string usage = "RALBEVIA Collector Launcher: profile state versions-root package owner-sid publisher-sha256 configuration [expected-handoff] [--inspect-resume | --recover-empty-audit]";
        foreach (var args in new[] { fields[..6], [.. fields, "handoff", "--inspect-resume", "extra"], [.. fields, "--resume"] })
            Assert.Equal((2, "", usage + Environment.NewLine), ProgramRunner.Run("CylaVan.Launcher", args));
        if (OperatingSystem.IsWindows()) return;
        var before = Directory.GetFileSystemEntries(fixture.Root, "*", SearchOption.AllDirectories);
        foreach (var args in new[] { fields, [.. fields, fixture.Under("handoff.json"), "--recover-empty-audit"] })
            Assert.Equal((3, "", "RALBEVIA Collector nije pokrenut: provjerite instalaciju, profil i konfiguraciju." + Environment.NewLine),
                ProgramRunner.Run("CylaVan.Launcher", args));
        Assert.Equal(before, Directory.GetFileSystemEntries(fixture.Root, "*", SearchOption.AllDirectories));
    }
}
