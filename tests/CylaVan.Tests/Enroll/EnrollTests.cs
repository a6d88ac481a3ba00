/*
 * Runs the enrolment program through its argument handling and checks the exit code, the exact
 * standard output and error text, and the files left on disk. Each enrolment or queue test builds
 * a WindowsFixture, enrols a profile where it needs one, runs one command, and compares the
 * directory listing before and after. Lock files are the only allowed leftovers. Tests that need
 * per-session queues wrap the run in LocalDataScope. The class joins the Console collection, so
 * its tests run one after another with the other members of that collection.
 */
using System.Security.Cryptography;
using CylaVan.Tests.Windows;
using CylaVan.Windows;

namespace CylaVan.Tests.Enroll;

/// <summary>
/// CylaVan.Enroll as a user starts it. Off Windows every enrolment and queue job ends in the code's own
/// refusal of DPAPI, CNG or the private per-session storage; these tests hold it to that and to touching
/// nothing else. On Windows the real jobs would run, so the refusal tests return there.
/// </summary>
[Collection("Console")]
public sealed class EnrollTests
{
    [Fact]
    public void NoArgumentsAWrongCountOrAnUnknownVerbPrintsTheUsageAndExits2()
    {
        // The cases are no arguments, a single verb, a two-argument call with an unknown verb, and
        // four arguments, and each must exit with 2 and print only the usage line to standard
        // error.
        foreach (var args in new string[][] { [], ["compact"], ["status", "profile.json"], ["a", "b", "c", "d"] })
        {
            var (code, output, error) = EnrollProgram.Run(args);
            Assert.Equal(2, code);
            Assert.Equal(EnrollProgram.Usage + Environment.NewLine, error);
            Assert.Empty(output);
        }
    }

    [Fact]
    public void EnrolmentOffWindowsIsRefusedBeforeTheTokenIsReadAndCreatesNoProfileFolder()
    {
        if (OperatingSystem.IsWindows()) return;
        using var fixture = new WindowsFixture();
        // A newly generated P-256 key is written as the issuer key, so the run gets past reading
        // the key file.
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var issuerPath = Path.Combine(fixture.Root, "issuer-public.pem");
        File.WriteAllText(issuerPath, issuer.ExportSubjectPublicKeyInfoPem());
        var destination = Path.Combine(fixture.Root, "profile");
        // The token ends with a newline, and afterwards the reader must still hold all of it,
        // which proves the refusal comes before standard input is read.
        var token = Guid.NewGuid().ToString("N") + "." + Guid.NewGuid().ToString("N") + ".secret.proof\n";
        var input = new StringReader(token);
        var (code, output, error) = EnrollProgram.Run(["https://127.0.0.1:8443/", issuerPath, destination], input);
        Assert.Equal(1, code);
        Assert.Equal("Upis nije dovršen. Provjerite konfiguraciju; potrošeni token ne može se ponoviti." + Environment.NewLine, error);
        Assert.Empty(output);
        Assert.Equal(token, input.ReadToEnd());
        // No profile folder may appear, and the issuer key must be the only entry in the fixture
        // root.
        Assert.False(Path.Exists(destination));
        Assert.Equal([issuerPath], fixture.Entries());
    }

    [Fact]
    public void EachQueueCommandOnAnEnrolledProfileEndsInItsOwnRefusalAndLeavesOnlyItsLocks()
    {
        if (OperatingSystem.IsWindows()) return;
        // retain and report-status share the collector's existing use lock and never create it; the
        // others hold it exclusively and create it when absent. Each ends in its own catch message.
        var commands = new (string Verb, string Message, bool UseLock)[]
        {
            ("compact", "Kompaktiranje nije dovršeno.", true),
            ("migrate-storage", "Kompaktiranje nije dovršeno.", true),
            ("retain", "Retencija nije dovršena.", false),
            ("report-status", "Prijava tehničkog stanja nije dovršena.", false),
            ("drain", "Pražnjenje nije dovršeno.", true),
            ("policy", "Politika nije primijenjena.", true),
            ("renew", "Obnova nije dovršena.", true),
            ("rotate", "Rotacija nije dovršena.", true),
            ("rotate-cancel", "Rotacija nije dovršena.", true),
        };
        // Each verb gets its own fixture and freshly enrolled profile, so locks left by one
        // command cannot affect the next.
        foreach (var (verb, message, useLock) in commands)
        {
            using var fixture = new WindowsFixture();
            var path = fixture.Enroll();
            var before = fixture.Entries();
            var profile = File.ReadAllBytes(path);
            var policy = File.ReadAllBytes(fixture.Profile.PolicyPath);
            var (code, output, error) = EnrollProgram.Run([verb, path]);
            Assert.Equal(1, code);
            Assert.StartsWith(message, error);
            Assert.Empty(output);
            // Every command leaves the profile's renew lock. Verbs marked UseLock also leave the
            // policy use lock they created, while retain and report-status create nothing else.
            string[] locks = useLock ? [path + ".renew.lock", fixture.Profile.PolicyPath + ".use.lock"] : [path + ".renew.lock"];
            Assert.Equal(before.Concat(locks).Order(StringComparer.Ordinal), fixture.Entries());
            // The profile and policy bytes must be unchanged, and no per-session storage directory
            // may have been created.
            Assert.Equal(profile, File.ReadAllBytes(path));
            Assert.Equal(policy, File.ReadAllBytes(fixture.Profile.PolicyPath));
            Assert.False(Path.Exists(UserStorage.SourceDirectoryFor(fixture.Scope)));
        }
    }

    [Fact]
    public void AMissingProfileIsRefusedAndOnlyCommandsThatLockBeforeLoadingLeaveTheirLock()
    {
        using var fixture = new WindowsFixture();
        // This path is never created, so every verb fails when it tries to load the profile.
        var path = Path.Combine(fixture.Root, "profile.json");
        // compact and retain check the profile path before any lock; the others lock, then load.
        foreach (var (verb, locked) in new[] { ("compact", false), ("retain", false), ("drain", true) })
        {
            Assert.Equal(1, EnrollProgram.Run([verb, path]).Code);
            // A verb that locks before loading leaves its renew lock behind. The lock is deleted
            // after each pass so that the next verb starts from an empty root.
            Assert.Equal(locked ? [path + ".renew.lock"] : [], fixture.Entries());
            File.Delete(path + ".renew.lock");
        }
    }

    [Fact]
    public void RetainSweepsNoQueuesCleanlyCountsABrokenSessionAsPartialAndStopsAtTheWindowsKey()
    {
        if (OperatingSystem.IsWindows()) return;
        using var fixture = new WindowsFixture();
        using var data = new LocalDataScope(Path.Combine(fixture.Root, "data"));
        var path = fixture.Enroll();
        // The collector's recording session leaves the use lock that retain only shares.
        File.WriteAllBytes(fixture.Profile.PolicyPath + ".use.lock", []);
        // The use lock written above must already exist, because retain only shares it. With no
        // session directory there are no queues, so the run succeeds and reports zero done and
        // zero incomplete.
        var (code, output, _) = EnrollProgram.Run(["retain", path]);
        Assert.Equal(0, code);
        Assert.StartsWith("Retencija: dovršeno redova 0; nedovršeno 0;", output);

        // The session now holds placeholder queue and key files. The run stops at the key and must
        // leave exactly those two files.
        var session = LocalDataScope.Session(fixture.Scope);
        (code, output, var error) = EnrollProgram.Run(["retain", path]);
        Assert.Equal(1, code);
        Assert.Empty(output);
        Assert.StartsWith("Retencija nije dovršena.", error);
        Assert.Equal(2, Directory.GetFiles(session).Length);

        // With only the key file left, the session counts as incomplete, so the run exits with 3
        // and prints a partial report instead of an error.
        File.Delete(Path.Combine(session, "queue.db"));
        (code, output, _) = EnrollProgram.Run(["retain", path]);
        // Exit code 3 separates a partial sweep from both success (0) and failure (1).
        Assert.Equal(3, code);
        Assert.StartsWith("Retencija: dovršeno redova 0; nedovršeno 1;", output);
    }

    [Fact]
    public void CompactionStopsAtAnUninstallTokenBeforeTakingTheSessionQueueLocks()
    {
        if (OperatingSystem.IsWindows()) return;
        using var fixture = new WindowsFixture();
        using var data = new LocalDataScope(Path.Combine(fixture.Root, "data"));
        var path = fixture.Enroll();
        var session = LocalDataScope.Session(fixture.Scope);
        string[] Files() => Directory.GetFiles(session).Order(StringComparer.Ordinal).ToArray();
        var queue = Files();
        // With the uninstall token present, compaction fails before touching the session, so the
        // file listing stays identical.
        File.WriteAllBytes(UninstallBarrier.PathFor(fixture.Profile), []);
        Assert.Equal(1, EnrollProgram.Run(["compact", path]).Code);
        Assert.Equal(queue, Files());
        // Without the token the run reaches the queue, takes its locks and stops at the DPAPI key.
        File.Delete(UninstallBarrier.PathFor(fixture.Profile));
        var (code, _, error) = EnrollProgram.Run(["compact", path]);
        Assert.Equal(1, code);
        Assert.StartsWith("Kompaktiranje nije dovršeno.", error);
        // The run adds capture.lock and uploader.lock inside the session directory before it fails
        // at the key, and adds nothing else.
        Assert.Equal(queue.Concat([Path.Combine(session, "capture.lock"), Path.Combine(session, "uploader.lock")]).Order(StringComparer.Ordinal), Files());
    }
}
