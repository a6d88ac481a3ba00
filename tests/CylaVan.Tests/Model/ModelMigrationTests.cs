/*
 * Tests the dry run of migrating stored Order instances from a package to its successor. The plain
 * migration copies each instance unchanged, the versioned one also increments a chosen integer
 * counter, and the lab workflow preview reads instances from a SQLite store seeded through the
 * adapter. Proposal binds source and target hashes, identity state and property maps, and one
 * expected instance with its version and observation hash; Snapshot supplies the matching current
 * instance. Refusal tests change one of these bindings at a time.
 */
using System.Text.Json.Nodes;
using Ralbevia.Foundation;
using static CylaVan.Tests.Model.ModelFixture;

namespace CylaVan.Tests.Model;

public sealed class ModelMigrationTests
{
    /// <summary>
    /// Identity maps, since Successor only relabels and keeps every state and property id.
    /// </summary>
    static readonly JsonObject States = new() { ["Order.DRAFT"] = "Order.DRAFT", ["Order.REVIEW_PENDING"] = "Order.REVIEW_PENDING", ["Order.APPROVED"] = "Order.APPROVED" };
    static readonly JsonObject Properties = new() { ["Order.status"] = "Order.status", ["Order.version"] = "Order.version" };

    /// <summary>
    /// The target hash is validated against the source as parent. The three closing strings fill
    /// the plan's text fields; a blank FreezePlan is refused below.
    /// </summary>
    internal static ModelInstanceMigration.Proposal Proposal(JsonObject source, JsonObject target, Guid id, JsonObject observation, long version = 1) =>
        new(Tenant, Project, Source, "proc.order", Hash(source), ModelPackage.Validate(target, source), (JsonObject)States.DeepClone(), (JsonObject)Properties.DeepClone(),
            [new(id, version, CanonicalJson.Hash(observation))], "Nema nespojivosti.", "Zamrzni unos narudžbi.", "Vrati izvorni model.");

    /// <summary>
    /// version defaults to 1, matching the proposal's expected version.
    /// </summary>
    static ActionObjectSnapshot Snapshot(Guid id, JsonObject observation, long version = 1) =>
        new(Tenant, Project, Source, id, version, DateTimeOffset.UtcNow, observation);

    [Fact]
    public void DryRunCopiesEveryInstanceAndTheVersionedRunAdvancesItsCounter()
    {
        var source = Package();
        var target = Successor(source);
        var id = Guid.NewGuid();
        var observation = Observation("Order.DRAFT", 1);
        var proposal = Proposal(source, target, id, observation);

        var plain = ModelInstanceMigration.DryRun(source, target, proposal, [Snapshot(id, observation)]);
        Assert.Equal(("DRY_RUN", 1, false), (plain["status"]!.GetValue<string>(), plain["instance_count"]!.GetValue<int>(), plain["execution_authorized"]!.GetValue<bool>()));
        // The plain run leaves the instance unchanged: after hashes like the original observation.
        Assert.Equal(CanonicalJson.Hash(observation), CanonicalJson.Hash(plain["instances"]![0]!["after"]));
        Assert.Equal(CanonicalJson.Hash(plain["plan"]), plain["plan_hash"]!.GetValue<string>());

        // "Order.version" is the counter: snapshot version 1 becomes after_version 2, and the
        // property value 1 becomes 2.
        var versioned = VersionedModelInstanceMigration.DryRun(source, target, proposal, [Snapshot(id, observation)], "Order.version");
        var after = versioned["instances"]![0]!;
        Assert.Equal((2L, 2L), (after["after_version"]!.GetValue<long>(), after["after"]!["properties"]!["Order.version"]!.GetValue<long>()));
        Assert.Equal(CanonicalJson.Hash(after["after"]), after["after_hash"]!.GetValue<string>());
        Assert.Equal(("ralbevia.instance-migration-plan.v2", CanonicalJson.Hash(versioned["plan"])), (versioned["plan"]!["protocol"]!.GetValue<string>(), versioned["plan_hash"]!.GetValue<string>()));
        // The versioned plan uses protocol v2 and changed instances, so its hash differs from the
        // plain plan's.
        Assert.NotEqual(plain["plan_hash"]!.GetValue<string>(), versioned["plan_hash"]!.GetValue<string>());
    }

    [Fact]
    public void DryRunRefusals()
    {
        var source = Package();
        var target = Successor(source);
        var id = Guid.NewGuid();
        var observation = Observation("Order.DRAFT", 1);
        var proposal = Proposal(source, target, id, observation);
        // Each call breaks one binding: a wrong source model hash, then a lossy state map.
        Assert.Equal("migration_model_binding", Code(() => ModelInstanceMigration.DryRun(source, target, proposal with { SourceModelHash = new string('0', 64) }, [Snapshot(id, observation)])));
        var lossy = (JsonObject)States.DeepClone();
        // APPROVED and DRAFT now both map to Order.DRAFT, so two source states collapse into one.
        lossy["Order.APPROVED"] = "Order.DRAFT";
        Assert.Equal("migration_mapping_lossy", Code(() => ModelInstanceMigration.DryRun(source, target, proposal with { StateMap = lossy }, [Snapshot(id, observation)])));
        // Snapshot version 2 differs from the proposal's 1; then an instance the proposal does not
        // list; then a blank freeze plan.
        Assert.Equal("migration_snapshot_changed", Code(() => ModelInstanceMigration.DryRun(source, target, proposal, [Snapshot(id, observation, 2)])));
        Assert.Equal("migration_instance_set", Code(() => ModelInstanceMigration.DryRun(source, target, proposal, [Snapshot(Guid.NewGuid(), observation)])));
        Assert.Equal("migration_plan_invalid", Code(() => ModelInstanceMigration.DryRun(source, target, proposal with { FreezePlan = " " }, [Snapshot(id, observation)])));
        // Order.status is a string property, so it cannot serve as a counter.
        Assert.Equal("migration_version_counter", Code(() => VersionedModelInstanceMigration.DryRun(source, target, proposal, [Snapshot(id, observation)], "Order.status")));
        var drifted = Observation("Order.DRAFT", 3);
        // Proposal and snapshot agree on the observation, but its counter value 3 disagrees with
        // snapshot version 1.
        Assert.Equal("migration_version_snapshot", Code(() => VersionedModelInstanceMigration.DryRun(source, target, Proposal(source, target, id, drifted), [Snapshot(id, drifted)], "Order.version")));
    }

    [Fact]
    public void LabWorkflowPreviewReadsTheBoundStoreAndListsItsApprovals()
    {
        var directory = TempDirectory();
        try
        {
            var source = Package();
            var target = Successor(source);
            var path = Path.Combine(directory, "orders.sqlite");
            var route = new ActionAdapterRoute(Tenant, Project, Source, "lab.order", "order.request_approval", "0.1.0");
            var id = Guid.NewGuid();
            var observation = Observation("Order.DRAFT", 1);
            // Disposing the adapter before reading leaves the seeded instance in the store file.
            using (var adapter = new LabOrderWorkflowAdapter(path, route, source)) adapter.SeedSynthetic(id, observation);
            var proposal = Proposal(source, target, id, observation);

            var preview = LabWorkflowMigrationPreview.Read(path, route, source, target, proposal);
            // No local requests exist, so no approvals need migrating; the store binding must
            // equal ExpectedBinding for this route and source.
            Assert.Equal(("DRY_RUN", "NO_LOCAL_REQUESTS", LabOrderWorkflowAdapter.ExpectedBinding(route, source)),
                (preview["status"]!.GetValue<string>(), preview["business_approval_migration"]!.GetValue<string>(), preview["source_store_binding"]!.GetValue<string>()));
            var unhashed = (JsonObject)preview.DeepClone();
            unhashed.Remove("preview_hash");
            Assert.Equal(CanonicalJson.Hash(unhashed), preview["preview_hash"]!.GetValue<string>());

            // A different source id leaves the route's scope; reading with target as the source
            // model no longer matches the store's binding; a proposal for an unseeded instance
            // finds nothing.
            Assert.Equal("migration_scope", Code(() => LabWorkflowMigrationPreview.Read(path, route with { SourceId = Guid.NewGuid() }, source, target, proposal)));
            Assert.Equal("migration_store_binding", Code(() => LabWorkflowMigrationPreview.Read(path, route, target, target, proposal, source)));
            var other = Guid.NewGuid();
            Assert.Equal("migration_instance_missing", Code(() => LabWorkflowMigrationPreview.Read(path, route, source, target, Proposal(source, target, other, observation))));
        }
        finally { Directory.Delete(directory, true); }
    }
}
