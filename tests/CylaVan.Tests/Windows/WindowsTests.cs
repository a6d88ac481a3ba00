/*
 * Tests the collector's Windows-side guards: marker-file barriers for update, capture pause,
 * uninstall and rotation, loading an enrolled profile, the shared policy-use lease, and refusal of
 * a recording session. Each test uses a fresh WindowsFixture and asserts the contract code thrown,
 * and several compare the root's entries to show that a check wrote nothing.
 */
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Tests.Windows;

public sealed class WindowsTests
{
    [Fact]
    public void EachBarrierBlocksAnyMarkerEntryAndFailsClosedOnAnUnknownParentWithoutCreatingFiles()
    {
        using var fixture = new WindowsFixture();
        // Each row pairs a check with one marker it watches, the code expected while that marker
        // exists, and the code expected when the policy's folder can't be used. The pause check
        // appears twice because it watches two markers.
        var checks = new (Action<CollectorProfile> Check, Func<CollectorProfile, string> Marker, string Present, string Unavailable)[]
        {
            (UpdateBarrier.RequireClear, UpdateBarrier.PathFor, "update_pending", "update_barrier_unavailable"),
            (UpdateCapturePause.RequireClear, UpdateCapturePause.PathFor, "update_capture_paused", "update_capture_resume_unavailable"),
            (UpdateCapturePause.RequireClear, UpdateCapturePause.PendingResumePathFor, "update_capture_resume_pending", "update_capture_resume_unavailable"),
            (UninstallBarrier.RequireClear, UninstallBarrier.PathFor, "uninstall_pending", "uninstall_barrier_unavailable"),
            (RotationBarrier.RequireClear, RotationBarrier.PathFor, "rotation_pending", "update_barrier_unavailable"),
        };
        var profile = fixture.Profile;
        foreach (var (check, markerFor, present, unavailable) in checks)
        {
            var marker = markerFor(profile);
            // With no marker present, the check returns normally and the root stays empty.
            check(profile);
            Assert.Empty(fixture.Entries());
            // An empty file blocks, so presence rather than content is what counts.
            File.WriteAllText(marker, "");
            Assert.Equal(present, WindowsFixture.Code(() => check(profile)));
            File.Delete(marker);
            // A directory at the marker path blocks just the same.
            Directory.CreateDirectory(marker);
            Assert.Equal(present, WindowsFixture.Code(() => check(profile)));
            Directory.Delete(marker);
            // Links are tried only off Windows; a dangling link must still read as present, so the
            // check has to test the entry itself, not its target.
            if (!OperatingSystem.IsWindows())
            {
                File.CreateSymbolicLink(marker, Path.Combine(fixture.Root, "missing-target"));
                Assert.Equal(present, WindowsFixture.Code(() => check(profile)));
                File.Delete(marker);
            }
            // A missing parent folder or a relative policy path must fail closed with the
            // unavailable code instead of passing.
            Assert.Equal(unavailable, WindowsFixture.Code(() => check(profile with { PolicyPath = Path.Combine(fixture.Root, "missing", "policy.json") })));
            Assert.Equal(unavailable, WindowsFixture.Code(() => check(profile with { PolicyPath = "policy.json" })));
            // None of the refused cases may have created the marker or its folder.
            Assert.Empty(fixture.Entries());
        }
    }

    [Fact]
    public void UninstallTokenWinsOverAPendingUpdateWhichWinsOverARotationAndNoMarkerIsChanged()
    {
        using var fixture = new WindowsFixture();
        var profile = fixture.Profile;
        // With all three markers present, uninstall wins for both checks; once it is gone, the
        // rotation check reports the pending update ahead of its own marker.
        File.WriteAllText(UninstallBarrier.PathFor(profile), "");
        File.WriteAllText(UpdateBarrier.PathFor(profile), "SYNTHETIC INTENT");
        File.WriteAllText(RotationBarrier.PathFor(profile), "SYNTHETIC JOURNAL");
        Assert.Equal("uninstall_pending", WindowsFixture.Code(() => UpdateBarrier.RequireClear(profile)));
        Assert.Equal("uninstall_pending", WindowsFixture.Code(() => RotationBarrier.RequireClear(profile)));
        File.Delete(UninstallBarrier.PathFor(profile));
        Assert.Equal("update_pending", WindowsFixture.Code(() => RotationBarrier.RequireClear(profile)));
        // The checks only read: each marker keeps its content.
        Assert.Equal("SYNTHETIC INTENT", File.ReadAllText(UpdateBarrier.PathFor(profile)));
        Assert.Equal("SYNTHETIC JOURNAL", File.ReadAllText(RotationBarrier.PathFor(profile)));
    }

    [Fact]
    public void LoadResolvesAnEnrolledProfilesFilesBesideItAndTheyVerify()
    {
        using var fixture = new WindowsFixture();
        var loaded = CollectorProfile.Load(fixture.Enroll());
        // The loaded record equals the fixture's absolute-path profile, so the relative names in
        // profile.json were resolved against its folder.
        Assert.Equal(fixture.Profile, loaded);
        using var issuer = loaded.OpenIssuer();
        Assert.Equal(fixture.Scope, PolicyVerifier.VerifyDocument(loaded.ReadPolicy(), issuer, loaded.Scope).Policy.Scope);
    }

    [Fact]
    public void LoadRefusesAnOversizedUnknownMemberOrOutOfScopeProfile()
    {
        using var fixture = new WindowsFixture();
        var path = fixture.Enroll();
        var valid = File.ReadAllText(path);
        // 32 KiB of trailing spaces keeps the JSON valid, so only the size limit can refuse it.
        File.WriteAllText(path, valid + new string(' ', 32 * 1024));
        Assert.Equal("profile_size", WindowsFixture.Code(() => CollectorProfile.Load(path)));
        File.WriteAllText(path, valid.Insert(1, "\"extra\":1,"));
        // An unknown member surfaces as a JsonException, not a contract code.
        Assert.ThrowsAny<JsonException>(() => CollectorProfile.Load(path));
        File.Delete(path);
        // Enroll rewrites the same profile.json, now with an empty SourceId.
        fixture.Enroll(fixture.Scope with { SourceId = Guid.Empty });
        Assert.Equal("scope_invalid", WindowsFixture.Code(() => CollectorProfile.Load(path)));
    }

    [Fact]
    public void SharedPolicyUseLeasesCoexistWhileAnExclusiveHolderRefusesThem()
    {
        using var fixture = new WindowsFixture();
        var usePath = fixture.Profile.PolicyPath + ".use.lock";
        // The lease opens only an existing lock file, so the file is made first.
        File.WriteAllBytes(usePath, []);
        using (var first = ProfileReadUseLease.AcquireExisting(fixture.Profile))
        using (var second = ProfileReadUseLease.AcquireExisting(fixture.Profile))
        {
            first.RequireHeld(); second.RequireHeld();
            // While two shared leases are held, an exclusive open of the lock fails.
            Assert.Throws<IOException>(() => new FileStream(usePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose());
            second.Dispose();
            // A disposed lease reports that it was released instead of passing.
            Assert.Equal("profile_read_use_released", WindowsFixture.Code(second.RequireHeld));
        }
        // An exclusive holder, in turn, makes acquiring a lease throw IOException.
        using (new FileStream(usePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Throws<IOException>(() => ProfileReadUseLease.AcquireExisting(fixture.Profile).Dispose());
    }

    [Fact]
    public void PolicyUseLeaseRefusesAMissingLinkedOversizedOrRelativeLockWithoutCreatingIt()
    {
        using var fixture = new WindowsFixture();
        var profile = fixture.Profile;
        var usePath = profile.PolicyPath + ".use.lock";
        // A missing lock throws, and the lease does not create it.
        Assert.ThrowsAny<IOException>(() => ProfileReadUseLease.AcquireExisting(profile));
        Assert.False(Path.Exists(usePath));
        Directory.CreateDirectory(usePath);
        Assert.Equal("profile_read_use_nonregular", WindowsFixture.Code(() => ProfileReadUseLease.AcquireExisting(profile)));
        Directory.Delete(usePath);
        if (!OperatingSystem.IsWindows())
        {
            File.WriteAllText(profile.PolicyPath, "");
            File.CreateSymbolicLink(usePath, profile.PolicyPath);
            Assert.Equal("profile_read_use_nonregular", WindowsFixture.Code(() => ProfileReadUseLease.AcquireExisting(profile)));
            File.Delete(usePath);
        }
        // 4097 bytes exceeds the lease's size bound, while the empty lock in the test above was
        // accepted.
        File.WriteAllBytes(usePath, new byte[4097]);
        Assert.Equal("profile_read_use_bound", WindowsFixture.Code(() => ProfileReadUseLease.AcquireExisting(profile)));
        // A relative policy path gets its own path code.
        Assert.Equal("profile_read_use_path", WindowsFixture.Code(() => ProfileReadUseLease.AcquireExisting(profile with { PolicyPath = "policy.json" })));
    }

    [Fact]
    public void RecordingSessionIsRefusedByAPendingUpdateOrPauseBeforeAnyStorageExists()
    {
        using var fixture = new WindowsFixture();
        var profile = fixture.Profile;
        // Both the update intent and the capture pause are present, and the update is reported
        // first.
        File.WriteAllText(UpdateBarrier.PathFor(profile), "SYNTHETIC INTENT");
        File.WriteAllText(UpdateCapturePause.PathFor(profile), "SYNTHETIC PAUSE");
        var before = fixture.Entries();
        Assert.Equal("update_pending", WindowsFixture.Code(() => new RecordingSession(profile).Dispose()));
        File.Delete(UpdateBarrier.PathFor(profile));
        Assert.Equal("update_capture_paused", WindowsFixture.Code(() => new RecordingSession(profile).Dispose()));
        // Neither refused session created the source storage folder.
        Assert.False(Directory.Exists(UserStorage.SourceDirectoryFor(profile.Scope)));
        // Apart from the deleted update marker, the root is exactly as it was before the sessions
        // were tried.
        Assert.Equal(before.Where(e => e != UpdateBarrier.PathFor(profile)), fixture.Entries());
    }
}
