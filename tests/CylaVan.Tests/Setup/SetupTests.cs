using CylaVan.Tests.Windows;

namespace CylaVan.Tests.Setup;

/// <summary>
/// CylaVan.Setup as an installer starts it. Off Windows every job reaches the installer's own refusal and
/// ends in exit 3 without touching the paths it was given; on Windows the real jobs would run, so the
/// refusal tests return there.
/// </summary>
[Collection("Console")]
public sealed class SetupTests
{
    [Fact]
    public void NoArgumentsOrAKnownVerbWithTheWrongCountPrintsTheUsageAndExits2()
    {
        // The renewed and original package verbs differ by two arguments; each count belongs to one verb only.
        foreach (var (verb, count) in new[] { ("", 0), ("--apply", 2), ("--inspect", 4), ("--prepare-uninstall-cleanup-attempt", 3),
            ("--seal-uninstall-package-phase", 10), ("--seal-uninstall-package-phase-renewed", 12), ("--prepare-uninstall-control-recovery", 13) })
        {
            var (code, output, error) = SetupProgram.Run(count == 0 ? [] : SetupProgram.Args(verb, count, "x"));
            Assert.Equal(2, code);
            Assert.StartsWith(SetupProgram.UsageStart, error);
            Assert.EndsWith(SetupProgram.UsageEnd + Environment.NewLine, error);
            Assert.Empty(output);
        }
        // Control recovery checks its own count: the late verbs take the late input and its pin as well.
        var late = SetupProgram.Run(SetupProgram.Args("--resume-uninstall-controls-late", 9, "x"));
        Assert.Equal((2, "", SetupProgram.ControlUsage + " late-input-path late-input-sha256" + Environment.NewLine), late);
    }

    [Fact]
    public void ControlRecoveryOffWindowsIsRefusedBeforeAnyArgumentIsRead()
    {
        if (OperatingSystem.IsWindows()) return;
        using var fixture = new WindowsFixture();
        // The public key is not Base64: decoding it first would end in the generic control denial instead.
        var args = SetupProgram.Args("--resume-uninstall-controls", 9, fixture.Root);
        args[7] = "not base64";
        Assert.Equal((3, "", SetupProgram.ControlRefusal + Environment.NewLine), SetupProgram.Run(args));
        Assert.Empty(fixture.Entries());
    }

    [Fact]
    public void EveryOtherJobOffWindowsEndsInTheSetupRefusalAndCreatesNothing()
    {
        if (OperatingSystem.IsWindows()) return;
        var jobs = new (string Verb, int Count)[]
        {
            ("--apply", 3),                                    // install/upgrade
            ("--recover-activation", 3),                       // recover an interrupted install
            ("--inspect", 3),                                  // inspect install state
            ("--apply-rollback", 3),                           // rollback
            ("--prepare-uninstall-cleanup-draft", 3),          // uninstall inventory and draft
            ("--prepare-uninstall-cleanup-attempt", 4),        // cleanup attempt
            ("--prepare-uninstall-removal-intents", 5),        // removal intents
            ("--apply-uninstall-data-files", 6),               // data phase
            ("--prepare-uninstall-identity-intents", 7),       // identity phase
            ("--prepare-uninstall-package-intents", 10),       // package phase
            ("--prepare-uninstall-control-recovery", 14),      // control phase
        };
        foreach (var (verb, count) in jobs)
        {
            using var fixture = new WindowsFixture();
            var (code, output, error) = SetupProgram.Run(SetupProgram.Args(verb, count, fixture.Root));
            Assert.True(code == 3, verb);
            Assert.Equal(SetupProgram.Refusal + Environment.NewLine, error);
            Assert.Empty(output);
            Assert.Empty(fixture.Entries());
        }
    }
}
