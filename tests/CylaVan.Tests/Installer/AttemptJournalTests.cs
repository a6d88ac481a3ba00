/*
 * Tests the installation attempt journals, which are SQLite files pinned by a binding hash.
 * Reading back, called recovery, succeeds only when the caller presents the same pin and scope.
 * The set journal must record publication before member activations, and a refused call must leave
 * the file byte-for-byte unchanged.
 */
using CylaVan.Installer;

// The installer assembly is marked windows-only as a whole; these tests reach only its portable paths.
#pragma warning disable CA1416

namespace CylaVan.Tests.Installer;

public sealed class AttemptJournalTests
{
    [Fact]
    public void Installation_attempt_begins_from_a_held_lease_and_recovers_only_under_its_pin()
    {
        using var fixture = new InstallerFixture();
        var path = fixture.Under("attempt.sqlite");
        InstallationAttemptReceipt started;
        Ralbevia.Foundation.SourceScope scope;
        // The lease is disposed as soon as the attempt has begun, so recovery needs only the path,
        // pin and scope.
        using (var lease = fixture.PendingLease(out scope)) started = InstallationAttemptJournal.BeginNew(path, lease);

        var recovered = InstallationAttemptJournal.InspectRecovery(path, started.BindingSha256, scope);

        Assert.Equal(("STARTED_NOT_INSTALLED", "NOT_GRANTED"), (started.Status, started.InstallAuthorization));
        Assert.Equal(InstallationAttemptJournal.BindingPin(started.Binding), started.BindingSha256);
        // Once read back through recovery, a started attempt is reported as needing recovery. It
        // is never treated as installed.
        Assert.Equal((started.Binding, "RECOVERY_REQUIRED_NOT_INSTALLED"), (recovered.Binding, recovered.Status));
        // A wrong pin fails as install_attempt_state. The right pin with a different source scope
        // fails as install_attempt_binding.
        Assert.Equal("install_attempt_state", Assert.Throws<InvalidDataException>(() => InstallationAttemptJournal.InspectRecovery(path, InstallerFixture.E, scope)).Message);
        Assert.Equal("install_attempt_binding", Assert.Throws<InvalidDataException>(() => InstallationAttemptJournal.InspectRecovery(path, started.BindingSha256, scope with { SourceId = Guid.NewGuid() })).Message);
    }

    [Fact]
    public void Set_attempt_records_the_publication_then_each_member_activation()
    {
        using var fixture = new InstallerFixture();
        var binding = fixture.SetBinding();
        var pin = InstallationSetAttemptJournal.BindingPin(binding);
        var path = fixture.Under("set.sqlite");
        // The callback passed to BeginCore and to each RecordCore raises the count once, so the
        // five calls give 5.
        var fresh = 0;

        var prepared = InstallationSetAttemptJournal.BeginCore(path, binding, () => fresh++);
        // Passing no member and no activation records the package publication.
        var published = InstallationSetAttemptJournal.RecordCore(path, pin, binding, null, null, () => fresh++);
        var partial = InstallationSetAttemptJournal.RecordCore(path, pin, binding, 0, InstallerFixture.Activation(binding, 0), () => fresh++);
        var retried = InstallationSetAttemptJournal.RecordCore(path, pin, binding, 0, InstallerFixture.Activation(binding, 0) with { Status = "VERSION_VERIFIED_CAPTURE_PAUSED" }, () => fresh++);
        // Once member 1 is activated as well, every member is activated and the status moves to
        // handoff pending.
        var complete = InstallationSetAttemptJournal.RecordCore(path, pin, binding, 1, InstallerFixture.Activation(binding, 1), () => fresh++);

        Assert.Equal(new[] { "PREPARED_NOT_INSTALLED", "PACKAGE_VERIFIED_PROFILES_PENDING", "PARTIAL_ACTIVATION_RECOVERY_REQUIRED", "PARTIAL_ACTIVATION_RECOVERY_REQUIRED", "PROFILES_ACTIVATED_HANDOFF_PENDING" },
            new[] { prepared, published, partial, retried, complete }.Select(r => r.Status));
        Assert.Equal(5, fresh);
        Assert.Null(partial.Members[1].Activation);
        Assert.All(complete.Members, m => Assert.Equal("ACTIVATED_CAPTURE_PAUSED", m.Activation!.Status));
        Assert.Equal((pin, complete.Status), (InstallationSetAttemptJournal.InspectRecovery(path, pin).BindingSha256, InstallationSetAttemptJournal.InspectRecovery(path, pin).Status));
        Assert.Equal("NOT_GRANTED", complete.InstallAuthorization);
    }

    [Fact]
    public void Set_attempt_refuses_a_changed_pin_an_early_or_foreign_activation_and_a_second_begin()
    {
        using var fixture = new InstallerFixture();
        var binding = fixture.SetBinding();
        var pin = InstallationSetAttemptJournal.BindingPin(binding);
        var path = fixture.Under("set.sqlite");
        InstallationSetAttemptJournal.BeginCore(path, binding, () => { });
        // This snapshot is taken to show at 485 that none of the refusals below wrote to the file.
        var before = File.ReadAllBytes(path);

        Assert.Throws<IOException>(() => InstallationSetAttemptJournal.BeginCore(path, binding, () => { }));
        Assert.Throws<InvalidDataException>(() => InstallationSetAttemptJournal.InspectRecovery(path, InstallerFixture.E));
        // The same pin with a different attempt ID is refused as a different generation.
        Assert.Equal("installation_set_attempt_generation", Assert.Throws<InvalidDataException>(() => InstallationSetAttemptJournal.RecordCore(path, pin, binding with { AttemptId = Guid.NewGuid() }, null, null, () => { })).Message);
        // A member activation before the publication is refused.
        Assert.Equal("installation_set_publication_required", Assert.Throws<InvalidDataException>(() => InstallationSetAttemptJournal.RecordCore(path, pin, binding, 0, InstallerFixture.Activation(binding, 0), () => { })).Message);
        // When the callback throws, the record is abandoned.
        Assert.Throws<InvalidDataException>(() => InstallationSetAttemptJournal.RecordCore(path, pin, binding, null, null, () => throw new InvalidDataException("expired")));
        Assert.Equal(before, File.ReadAllBytes(path));

        InstallationSetAttemptJournal.RecordCore(path, pin, binding, null, null, () => { });
        // Activation data for member 1 cannot be recorded under index 0. The state stays at
        // publication.
        Assert.Equal("installation_set_activation_member", Assert.Throws<InvalidDataException>(() => InstallationSetAttemptJournal.RecordCore(path, pin, binding, 0, InstallerFixture.Activation(binding, 1), () => { })).Message);
        Assert.Equal("PACKAGE_VERIFIED_PROFILES_PENDING", InstallationSetAttemptJournal.InspectRecovery(path, pin).Status);

        // BindingPin refuses a binding with a member dropped, with the member order reversed, or
        // with the catalog hash replaced.
        Assert.Throws<InvalidDataException>(() => InstallationSetAttemptJournal.BindingPin(binding with { Members = [binding.Members[0]] }));
        Assert.Throws<InvalidDataException>(() => InstallationSetAttemptJournal.BindingPin(binding with { Members = binding.Members.Reverse().ToArray() }));
        Assert.Throws<InvalidDataException>(() => InstallationSetAttemptJournal.BindingPin(binding with { CatalogSha256 = InstallerFixture.E }));
    }
}
