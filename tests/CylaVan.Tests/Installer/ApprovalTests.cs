/*
 * Tests signed rollback and uninstall approvals. Each document is encoded, signed with a release
 * key and verified against the current update context or the profile configuration, then checked
 * with one field, key or time changed so each refusal code shows up on its own. The last test
 * shows that the configuration and version stores leave nothing behind when their pre-commit
 * callback throws.
 */
using System.Security.Cryptography;
using CylaVan.Installer;
using Ralbevia.Updates;

// The installer assembly is marked windows-only as a whole; these tests reach only its portable paths.
#pragma warning disable CA1416

namespace CylaVan.Tests.Installer;

public sealed class ApprovalTests
{
    [Fact]
    public void Rollback_approval_authorizes_exactly_the_current_context_under_the_release_key()
    {
        using var fixture = new InstallerFixture();
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = fixture.Now;
        var scope = InstallerFixture.Scope();
        // The context being left is at version 1.1.0 and sequence 11. The approval below targets
        // 1.0.0 at sequence 12 and is valid from one minute before now until five minutes after.
        var previous = new UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, InstallerFixture.B, InstallerFixture.C, new Version(1, 1, 0), 11, "lab", "release.key");
        var value = new RollbackApprovalDocument("cylavan.rollback-approval.v1", Guid.NewGuid(), Guid.NewGuid(), InstallerFixture.A, Guid.NewGuid(), Guid.NewGuid(), scope,
            InstallerFixture.B, InstallerFixture.C, "1.1.0", 11, InstallerFixture.D, "1.0.0", 12, "lab", "release.key", now.AddMinutes(-1), now.AddMinutes(5));
        var raw = SignedRollbackApproval.Encode(value);
        var signature = InstallerFixture.Sign(release, raw);

        // Verify checks the signature, the canonical encoding, the parent context and the time.
        var approval = SignedRollbackApproval.Verify(raw, signature, release, previous, now);
        approval.RequireContext(approval.AuthorizedContext, release, now);

        Assert.Equal(InstallerFixture.Hash(raw), approval.ApprovalSha256);
        // The authorized context is the current one with the approval's hash attached, not the
        // target. Every install authorization stays NOT_GRANTED.
        Assert.Equal(previous with { RollbackApprovalSha256 = approval.ApprovalSha256 }, approval.AuthorizedContext);
        Assert.Equal("NOT_GRANTED", approval.InstallAuthorization);

        string Refused(Action action) => Assert.Throws<InvalidDataException>(action).Message;
        // Only the signature's first byte is flipped, and the payload is left as it was.
        var corrupt = signature.ToArray(); corrupt[0] ^= 1;
        // A trailing space still parses as the same document, but it is no longer the canonical
        // encoding, even when correctly signed.
        byte[] spaced = [.. raw, 0x20];
        Assert.Equal("rollback_approval_signature", Refused(() => SignedRollbackApproval.Verify(raw, corrupt, release, previous, now)));
        Assert.Equal("rollback_approval_signature", Refused(() => SignedRollbackApproval.Verify(raw, signature, other, previous, now)));
        Assert.Equal("rollback_approval_encoding", Refused(() => SignedRollbackApproval.Verify(spaced, InstallerFixture.Sign(release, spaced), release, previous, now)));
        // Verify rejects a context already at sequence 12, or one that already carries an approval
        // hash, as the wrong parent.
        Assert.Equal("rollback_approval_parent", Refused(() => SignedRollbackApproval.Verify(raw, signature, release, previous with { LastSequence = 12 }, now)));
        Assert.Equal("rollback_approval_parent", Refused(() => SignedRollbackApproval.Verify(raw, signature, release, previous with { RollbackApprovalSha256 = InstallerFixture.E }, now)));
        // At exactly five minutes after now the approval has expired, so the end of its window is
        // exclusive.
        Assert.Equal("rollback_approval_expiry", Refused(() => SignedRollbackApproval.Verify(raw, signature, release, previous, now.AddMinutes(5))));
        // Encode refuses a target of 1.2.0, which is above the 1.1.0 being left. It also refuses
        // sequence 11, which does not move past the current sequence.
        Assert.Equal("rollback_approval_version", Refused(() => SignedRollbackApproval.Encode(value with { TargetVersion = "1.2.0" })));
        Assert.Equal("rollback_approval_rollout", Refused(() => SignedRollbackApproval.Encode(value with { Sequence = 11 })));
        // RequireContext needs the same release key and the context that already carries this
        // approval's hash. The bare previous context is refused.
        Assert.Equal("rollback_approval_context", Refused(() => approval.RequireContext(approval.AuthorizedContext, other, now)));
        Assert.Equal("rollback_approval_context", Refused(() => approval.RequireContext(previous, release, now)));
    }

    [Fact]
    public void Uninstall_approval_binds_the_current_profile_configuration_installation_and_operation()
    {
        using var fixture = new InstallerFixture();
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = fixture.Now;
        // The fixture returns profiles, configurations, signed approvals, a catalog and an
        // uninstall request. Index 0 of each belongs together.
        var world = fixture.Uninstall(release);
        var (profile, config) = (world.Profiles[0], world.Configs[0]);
        var (value, raw, signature) = world.Approvals[0];

        // Verify and the three Require calls each bind the approval to a different part: current
        // profile and configuration, installation, operation, and then current state again.
        var approval = SignedUninstallApproval.Verify(raw, signature, release, profile, config, now);
        approval.RequireInstallation(world.Catalog);
        approval.RequireOperation(world.Request.UninstallId, InstallerFixture.D, InstallerFixture.E);
        approval.RequireCurrent(profile, config, release, now);

        Assert.Equal(InstallerFixture.Hash(raw), approval.ApprovalSha256);
        // The approval grants none of data deletion, identity removal or capture.
        Assert.Equal(("NOT_GRANTED", "NOT_GRANTED", "NOT_GRANTED"), (approval.DataDeletionAuthorization, approval.IdentityRemovalAuthorization, approval.CaptureAuthorization));

        string Refused(Action action) => Assert.Throws<InvalidDataException>(action).Message;
        // The policy hash is changed and correctly re-signed, so the refusal at 393 comes from
        // comparison with the current state, not from the signature.
        var changed = SignedUninstallApproval.Encode(value with { PolicySha256 = InstallerFixture.C });
        Assert.Equal("uninstall_approval_signature", Refused(() => SignedUninstallApproval.Verify(raw, signature, other, profile, config, now)));
        Assert.Equal("uninstall_approval_current", Refused(() => SignedUninstallApproval.Verify(raw, signature, release, world.Profiles[1], config, now)));
        Assert.Equal("uninstall_approval_current", Refused(() => SignedUninstallApproval.Verify(raw, signature, release, profile with { SourceKeyId = "rotated.key" }, config, now)));
        Assert.Equal("uninstall_approval_current", Refused(() => SignedUninstallApproval.Verify(changed, InstallerFixture.Sign(release, changed), release, profile, config, now)));
        // Verify checks the configuration itself: a context that carries a rollback approval hash
        // is refused as configuration_state.
        Assert.Equal("configuration_state", Refused(() => SignedUninstallApproval.Verify(raw, signature, release, profile, config with { Context = config.Context with { RollbackApprovalSha256 = InstallerFixture.A } }, now)));
        Assert.Equal("uninstall_approval_expiry", Refused(() => SignedUninstallApproval.Verify(raw, signature, release, profile, config, now.AddMinutes(5))));
        // Encode refuses a version string of "1.0" and a disposition of KEEP_DATA.
        Assert.Equal("uninstall_approval_version", Refused(() => SignedUninstallApproval.Encode(value with { Version = "1.0" })));
        Assert.Equal("uninstall_approval_disposition", Refused(() => SignedUninstallApproval.Encode(value with { DataDisposition = "KEEP_DATA" })));
        Assert.Equal("uninstall_approval_installation", Refused(() => approval.RequireInstallation(world.Catalog with { InstallationId = Guid.NewGuid() })));
        // Only the second operation argument differs from the accepted call at 382.
        Assert.Equal("uninstall_approval_operation", Refused(() => approval.RequireOperation(world.Request.UninstallId, InstallerFixture.C, InstallerFixture.E)));
        Assert.Equal("uninstall_approval_current", Refused(() => approval.RequireCurrent(profile, world.Configs[1], release, now)));
    }

    [Fact]
    public void Configuration_and_version_stores_refused_before_their_first_commit_can_be_initialized_again()
    {
        using var fixture = new InstallerFixture();
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var config = fixture.Uninstall(release).Configs[0];
        var (configuration, state) = (fixture.Under("configuration.sqlite"), fixture.Under("state.sqlite"));
        // Each callback throws before the first commit. Initializing the same paths again at 412
        // succeeds, so the failed attempts left nothing that blocks a new store.
        Assert.Throws<TimeoutException>(() => ProfileConfigurationStore.InitializeNew(configuration, config, () => throw new TimeoutException()));
        Assert.Throws<TimeoutException>(() => ProfileVersionStore.InitializeNew(state, config.Current, () => throw new TimeoutException()));
        ProfileConfigurationStore.InitializeNew(configuration, config, () => { });
        // The version store is initialized without a callback here.
        ProfileVersionStore.InitializeNew(state, config.Current);
        Assert.Equal(config, ProfileConfigurationStore.Read(configuration, config.Current.Scope, config.Current.PolicyPath));
        Assert.Equal(config.Current, ProfileVersionStore.Read(state, config.Current.Scope, config.Current.PolicyPath));
    }
}
