/*
 * Drives action intents through the model runtime. ActionIntent.Create binds a context, the model
 * package and a request into a hashed document. ActionRuntimePreflight.Evaluate checks that intent
 * against an access grant and an object snapshot read from an adapter. The adapter applies it, and
 * ActionResultVerification.Verify checks the result against what the adapter stored. The lab
 * adapters keep their data in a .sqlite file inside a temporary directory that each test deletes
 * in finally, which is why each adapter is disposed by its using scope first. The last test takes
 * a legacy store through preview, journal prepare, upgrade and journal complete, then through a
 * gated migration with rollback and release.
 */
using System.Text.Json.Nodes;
using Ralbevia.Foundation;
using static CylaVan.Tests.Model.ModelFixture;

namespace CylaVan.Tests.Model;

public sealed class ActionRuntimeTests
{
    /// <summary>
    /// The same value goes into every intent context and every access grant, so the authorization
    /// bound at intent time matches the grant checked at preflight.
    /// </summary>
    static readonly string AuthorizationHash = new('a', 64);

    /// <summary>
    /// The intent expires ten minutes after `now`. For example, Context(now - 20 min) expires at
    /// now - 10 min, which is before the creation time now, so Create refuses it as expired.
    /// </summary>
    static ActionIntentContext Context(DateTimeOffset now) =>
        new(Tenant, Project, Guid.NewGuid(), new string('b', 64), AuthorizationHash, "ana", "HUMAN", null, now.AddMinutes(10));

    /// <summary>
    /// expected_object_version has to equal the snapshot's version at preflight: an expected 1
    /// against a snapshot at version 2 gives action_object_version_conflict. The idempotency key
    /// comes from the action name, so requests for the same action share it.
    /// </summary>
    static JsonObject Request(string action, Guid id, long expected, JsonObject? input = null) => new()
    {
        ["process_id"] = "proc.order", ["action_id"] = action, ["action_version"] = "0.1.0", ["object_id"] = id.ToString(),
        ["expected_object_version"] = expected, ["input"] = input ?? new JsonObject(), ["ontology_version"] = "1.0.0", ["idempotency_key"] = "k-" + action
    };

    /// <summary>
    /// A grant for actor "ana" in role "clerk" to execute the given action on lab.order from
    /// Source, carrying the shared authorization hash.
    /// </summary>
    static ActionAccess Access(string action) =>
        new(Tenant, Project, Source, "lab.order", action, "ana", "HUMAN", null!, ["clerk"], AuthorizationHash, "execute");

    static ActionAdapterRoute Route(string action) => new(Tenant, Project, Source, "lab.order", action, "0.1.0");

    /// <summary>
    /// order.request_approval needs this reason input; a request without it fails with
    /// action_intent_input.
    /// </summary>
    static JsonObject Reason => new() { ["reason"] = "Provjera cijene" };

    [Fact]
    public async Task BoundIntentPassesRuntimePreflightAndItsAppliedResultVerifies()
    {
        var directory = TempDirectory();
        try
        {
            var model = Package();
            var id = Guid.NewGuid();
            using var adapter = new LabOrderWorkflowAdapter(Path.Combine(directory, "orders.sqlite"), Route("order.request_approval"), model);
            // Seeds the object at version 1 in Order.DRAFT, which matches the request's expected
            // version of 1.
            adapter.SeedSynthetic(id, Observation("Order.DRAFT", 1));
            var intent = ActionIntent.Create(Context(DateTimeOffset.UtcNow), model, Request("order.request_approval", id, 1, Reason), DateTimeOffset.UtcNow);
            // The intent document records the model hash and the actor, and intent.Hash is the
            // canonical hash of that document.
            Assert.Equal((Hash(model), "ana", CanonicalJson.Hash(intent.Document)), (intent.Document["model_hash"]!.GetValue<string>(), intent.Document["actor_id"]!.GetValue<string>(), intent.Hash));

            var snapshot = await adapter.ReadAsync(id, default);
            // The snapshot may be at most one minute old. The outcome is READY with the target
            // state, and atomic_apply stays NOT_RUN because preflight applies nothing.
            var preflight = ActionRuntimePreflight.Evaluate(intent, Access("order.request_approval"), snapshot, model, DateTimeOffset.UtcNow, TimeSpan.FromMinutes(1));
            Assert.Equal(("READY", "Order.REVIEW_PENDING", intent.Hash, "NOT_RUN"),
                (preflight["outcome"]!.GetValue<string>(), preflight["to_state"]!.GetValue<string>(), preflight["intent_hash"]!.GetValue<string>(), preflight["atomic_apply"]!.GetValue<string>()));

            var attempt = Guid.NewGuid();
            var result = await adapter.ApplyAsync(attempt, intent, default);
            Assert.Equal(("APPLIED", 2L, "Order.REVIEW_PENDING"), (result.Status, result.After!.Version, result.After.Observation["state"]!.GetValue<string>()));
            // Applying again with the same attempt id returns the same document, and the approval
            // request count stays at 1, so a replay doesn't apply twice.
            Assert.Equal(CanonicalJson.Hash(result.Document), CanonicalJson.Hash((await adapter.ApplyAsync(attempt, intent, default)).Document));
            Assert.Equal(1, adapter.ApprovalRequestCount(id));
            // Verification takes the preflight and the adapter along with the result, and on
            // success uses the result document's hash as its evidence hash.
            var verified = await ActionResultVerification.Verify(attempt, intent, Access("order.request_approval"), model, null, preflight, result, adapter, default);
            Assert.Equal(("SUCCEEDED", CanonicalJson.Hash(result.Document)), (verified["status"]!.GetValue<string>(), verified["evidence_hash"]!.GetValue<string>()));

            // A result the adapter never stored, or one reported for another attempt, stays UNKNOWN.
            var unknown = await ActionResultVerification.Verify(attempt, intent, Access("order.request_approval"), model, null, preflight, ActionAdapterResult.NotApplied("lab-workflow:x"), adapter, default);
            // A NotApplied result that the adapter never stored can't be proven, so it stays
            // UNKNOWN instead of failing.
            Assert.Equal(("UNKNOWN", "adapter_proof_unverified"), (unknown["status"]!.GetValue<string>(), unknown["reason"]!.GetValue<string>()));
            // Looking up an attempt id that was never used gives UNKNOWN.
            Assert.Equal("UNKNOWN", (await adapter.LookupAsync(Guid.NewGuid(), new string('0', 64), default)).Status);
            // The intent is already tied to its first attempt, so applying it under a new attempt
            // id throws a conflict instead of applying again.
            Assert.Equal("action_adapter_attempt_conflict", (await Assert.ThrowsAsync<ContractException>(() => adapter.ApplyAsync(Guid.NewGuid(), intent, default))).Code);
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void IntentAndRuntimePreflightRefusals()
    {
        var model = Package();
        var now = DateTimeOffset.UtcNow;
        var id = Guid.NewGuid();
        // A context built twenty minutes back is already expired at creation time, as traced at
        // Context.
        Assert.Equal("action_intent_expired", Code(() => ActionIntent.Create(Context(now.AddMinutes(-20)), model, Request("order.request_approval", id, 1, Reason), now)));
        // Setting an agent id makes the actor unacceptable for this intent.
        Assert.Equal("action_intent_actor", Code(() => ActionIntent.Create(Context(now) with { AgentId = "bot" }, model, Request("order.request_approval", id, 1, Reason), now)));
        Assert.Equal("action_intent_input", Code(() => ActionIntent.Create(Context(now), model, Request("order.request_approval", id, 1), now)));
        var request = Request("order.request_approval", id, 1, Reason);
        request["ontology_version"] = "2.0.0";
        // An ontology version the model package doesn't match is refused before the intent exists.
        Assert.Equal("action_intent_model_version", Code(() => ActionIntent.Create(Context(now), model, request, now)));
        // A tenant that differs from the model's scope is refused as a scope error.
        Assert.Equal("action_intent_scope", Code(() => ActionIntent.Create(Context(now) with { TenantId = Guid.NewGuid() }, model, Request("order.request_approval", id, 1, Reason), now)));

        var intent = ActionIntent.Create(Context(now), model, Request("order.request_approval", id, 1, Reason), now);
        // Builds a DRAFT snapshot at a chosen version and observation time, so each refusal
        // changes exactly one input.
        ActionObjectSnapshot Snapshot(long version, DateTimeOffset observed) => new(Tenant, Project, Source, id, version, observed, Observation("Order.DRAFT", version));
        var access = Access("order.request_approval");
        // Expected version 1 against snapshot version 2 is a version conflict.
        Assert.Equal("action_object_version_conflict", Code(() => ActionRuntimePreflight.Evaluate(intent, access, Snapshot(2, now), model, now, TimeSpan.FromMinutes(1))));
        // The snapshot was observed 2 minutes ago and the allowed age is 1 minute, so it is stale.
        Assert.Equal("action_snapshot_stale", Code(() => ActionRuntimePreflight.Evaluate(intent, access, Snapshot(1, now.AddMinutes(-2)), model, now, TimeSpan.FromMinutes(1))));
        // A fresh snapshot is still refused when the caller asks for a six-minute age tolerance.
        Assert.Equal("action_snapshot_age_policy", Code(() => ActionRuntimePreflight.Evaluate(intent, access, Snapshot(1, now), model, now, TimeSpan.FromMinutes(6))));
        // A grant for a different actor than the intent's is an authority change, and a grant for
        // another action is scope_denied.
        Assert.Equal("action_authority_changed", Code(() => ActionRuntimePreflight.Evaluate(intent, access with { ActorId = "ivo" }, Snapshot(1, now), model, now, TimeSpan.FromMinutes(1))));
        Assert.Equal("scope_denied", Code(() => ActionRuntimePreflight.Evaluate(intent, access with { ActionId = "order.approve" }, Snapshot(1, now), model, now, TimeSpan.FromMinutes(1))));
        // At now + 11 min, the intent (expiring at now + 10 min) is past its deadline even with a
        // fresh snapshot.
        Assert.Equal("action_intent_expired", Code(() => ActionRuntimePreflight.Evaluate(intent, access, Snapshot(1, now.AddMinutes(11)), model, now.AddMinutes(11), TimeSpan.FromMinutes(1))));
    }

    [Fact]
    public async Task LabOrderAdapterApprovesAReviewedDraftOnce()
    {
        var directory = TempDirectory();
        try
        {
            var model = Package();
            var path = Path.Combine(directory, "simple.sqlite");
            var (reviewed, draft) = (Guid.NewGuid(), Guid.NewGuid());
            // The simple adapter is constructed for the order.approve route only; SeedSynthetic's
            // flag marks whether the order has been reviewed.
            using (var adapter = new LabOrderActionAdapter(path, Route("order.approve")))
            {
                adapter.SeedSynthetic(reviewed, 1, true);
                adapter.SeedSynthetic(draft, 1, false);
                var intent = ActionIntent.Create(Context(DateTimeOffset.UtcNow), model, Request("order.approve", reviewed, 1), DateTimeOffset.UtcNow);
                var attempt = Guid.NewGuid();
                // The reviewed order moves from version 1 straight to version 2 in Order.APPROVED.
                var result = await adapter.ApplyAsync(attempt, intent, default);
                Assert.Equal(("APPLIED", 2L, "Order.APPROVED"), (result.Status, result.After!.Version, result.After.Observation["state"]!.GetValue<string>()));
                // VerifyResultAsync returns the canonical hash of a result it recognises for this
                // attempt and intent. A refused attempt gets null even when it is handed the
                // earlier applied result.
                Assert.Equal(CanonicalJson.Hash(result.Document), await adapter.VerifyResultAsync(attempt, intent, result, default));
                Assert.Equal(CanonicalJson.Hash(result.Document), CanonicalJson.Hash((await adapter.LookupAsync(attempt, intent.Hash, default)).Document));
                Assert.Equal(2L, (await adapter.ReadAsync(reviewed, default)).Version);

                var unreviewed = ActionIntent.Create(Context(DateTimeOffset.UtcNow), model, Request("order.approve", draft, 1), DateTimeOffset.UtcNow);
                var refused = Guid.NewGuid();
                // An unreviewed draft isn't an error: the apply reports NOT_APPLIED.
                Assert.Equal("NOT_APPLIED", (await adapter.ApplyAsync(refused, unreviewed, default)).Status);
                Assert.Null(await adapter.VerifyResultAsync(refused, unreviewed, result, default));
            }
            // The constructor refuses a route with another source id or another action. Dispose
            // sits inside the lambda so that if a construction unexpectedly succeeds, it still
            // releases the file.
            Assert.Equal("lab_adapter_route", Code(() => new LabOrderActionAdapter(path, Route("order.approve") with { SourceId = Guid.NewGuid() }).Dispose()));
            Assert.Equal("lab_adapter_route", Code(() => new LabOrderActionAdapter(path, Route("order.reject")).Dispose()));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public async Task LegacyStoreUpgradesThroughTheJournalAndThenMigratesUnderAGate()
    {
        var directory = TempDirectory();
        try
        {
            var source = Package();
            var target = Successor(source);
            var path = Path.Combine(directory, "orders.sqlite");
            var route = Route("order.request_approval");
            var id = Guid.NewGuid();
            // The legacy adapter seeds the order and is disposed before the preview reads the
            // file.
            using (var legacy = new LabOrderWorkflowAdapter(path, route, source)) legacy.SeedSynthetic(id, Observation("Order.DRAFT", 1));

            var journalDirectory = Path.Combine(directory, "journal");
            // Off Windows, the journal directory is created with owner-only read, write and
            // execute mode.
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(journalDirectory);
            else Directory.CreateDirectory(journalDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var audit = new JsonObject { ["actor"] = "ana", ["authorization_hash"] = AuthorizationHash, ["grant_hash"] = new string('c', 64), ["gateway_drain_hash"] = new string('d', 64) };
            var operation = Guid.NewGuid();
            // The preview counts one preserved object. Its plan_hash is carried into the journal
            // prepare, the upgrade and the later read.
            var plan = LabVersionedOrderWorkflowAdapter.PreviewLegacyUpgrade(path, route, source);
            Assert.Equal((1, "PRESERVE_ALL_VERSIONS"), (plan["preserved_counts"]!["objects"]!.GetValue<int>(), plan["version_policy"]!.GetValue<string>()));
            JsonObject prepared;
            using (var journal = new LabSourceUpgradeJournal(journalDirectory, create: true))
            {
                prepared = journal.Prepare(operation, path, route, source, plan["plan_hash"]!.GetValue<string>(), audit);
                Assert.Equal("PREPARED", prepared["status"]!.GetValue<string>());
                // Within the same journal, a second Prepare for another operation and plan hash is
                // refused.
                Assert.Equal("source_upgrade_journal_changed", Code(() => journal.Prepare(Guid.NewGuid(), path, route, source, new string('0', 64), audit)));
            }
            var upgrade = LabVersionedOrderWorkflowAdapter.UpgradeLegacySource(path, route, source, plan["plan_hash"]!.GetValue<string>(), () => { });
            Assert.Equal("UPGRADED_SOURCE_V3", upgrade["status"]!.GetValue<string>());
            // The journal is reopened without create, so it has to find the one prepared above.
            using (var journal = new LabSourceUpgradeJournal(journalDirectory))
            {
                // Complete needs the prepared_hash and the upgrade result, and Read afterwards
                // returns the same document.
                var completed = journal.Complete(operation, prepared["prepared_hash"]!.GetValue<string>(), upgrade, audit);
                Assert.Equal("COMPLETED", completed["status"]!.GetValue<string>());
                Assert.Equal(CanonicalJson.Hash(completed), CanonicalJson.Hash(journal.Read(operation)));
                var backup = Path.Combine(directory, "backup.sqlite");
                journal.ExportBackup(operation, backup);
                // Previewing the exported backup gives the original plan hash, showing the backup
                // holds the store as it was before the upgrade.
                Assert.Equal(plan["plan_hash"]!.GetValue<string>(), LabVersionedOrderWorkflowAdapter.PreviewLegacyUpgrade(backup, route, source)["plan_hash"]!.GetValue<string>());
            }
            // ReadLegacyUpgrade reports the recorded upgrade under the same plan hash.
            Assert.Equal(upgrade["plan"]!["plan_hash"]!.GetValue<string>(), LabVersionedOrderWorkflowAdapter.ReadLegacyUpgrade(path, route, source, plan["plan_hash"]!.GetValue<string>())["plan"]!["plan_hash"]!.GetValue<string>());

            // Registering the successor lets the upgraded store move the order to it behind a gate.
            new LabVersionedOrderWorkflowAdapter(path, route, target, source).Dispose();
            // requireExisting opens the upgraded store under the source model.
            using var adapter = new LabVersionedOrderWorkflowAdapter(path, route, source, requireExisting: true);
            var observation = (await adapter.ReadAsync(id, default)).Observation;
            var proposal = ModelMigrationTests.Proposal(source, target, id, observation);
            // The dry run's plan_hash is the reviewed value that ApplyMigration must be given. The
            // binding string is passed unchanged to apply, cancel, rollback and release.
            var reviewed = VersionedModelInstanceMigration.DryRun(source, target, proposal, [await adapter.ReadAsync(id, default)], adapter.MigrationVersionProperty)["plan_hash"]!.GetValue<string>();
            var migration = Guid.NewGuid();
            var binding = new string('f', 64);
            // Applying gates the source and bumps the order from version 1 to 2. Repeating the
            // same migration id returns the identical document.
            var applied = adapter.ApplyMigration(migration, target, proposal, reviewed, binding, () => { });
            Assert.Equal(("SOURCE_APPLIED_GATED", 2L), (applied["status"]!.GetValue<string>(), applied["instances"]![0]!["after_version"]!.GetValue<long>()));
            Assert.Equal(CanonicalJson.Hash(applied), CanonicalJson.Hash(adapter.ApplyMigration(migration, target, proposal, reviewed, binding, () => { })));
            // Once applied, the migration can't be cancelled, and reads are refused while the gate
            // is closed.
            Assert.Equal("migration_source_already_applied", Code(() => adapter.CancelUnappliedMigration(migration, binding, reviewed, () => { })));
            Assert.Equal("scope_denied", (await Assert.ThrowsAsync<ContractException>(() => adapter.ReadAsync(id, default))).Code);

            // Rollback needs the hash of the applied document. It writes a new version 3 instead
            // of returning to version 1.
            var rollback = adapter.RollbackMigration(migration, CanonicalJson.Hash(applied), binding, () => { });
            Assert.Equal(("SOURCE_ROLLED_BACK_GATED", 3L), (rollback["status"]!.GetValue<string>(), rollback["instances"]![0]!["after_version"]!.GetValue<long>()));
            // After a rollback, releasing with the false flag and the applied hash is a phase
            // error. Release succeeds with the true flag and the rollback's hash.
            Assert.Equal("migration_source_phase", Code(() => adapter.ReleaseMigration(migration, false, CanonicalJson.Hash(applied), binding, () => { })));
            var released = adapter.ReleaseMigration(migration, true, CanonicalJson.Hash(rollback), binding, () => { });
            Assert.Equal("SOURCE_GATE_RELEASED", released["status"]!.GetValue<string>());
            // The release is stored under RELEASE_ROLLBACK and reads back identically.
            Assert.Equal(CanonicalJson.Hash(released), CanonicalJson.Hash(adapter.LookupMigration(migration, "RELEASE_ROLLBACK")));
            // With the gate released, reads work again and see version 3.
            Assert.Equal(3L, (await adapter.ReadAsync(id, default)).Version);
        }
        finally { Directory.Delete(directory, true); }
    }
}
