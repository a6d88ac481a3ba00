/*
 * Tests that a model package and its blueprint plan compile into a hashed blueprint, and into
 * specification and development bundles whose file hashes and bundle hash agree. It also checks
 * that malformed plans raise specific refusal codes, and that export profiles resolve file lists
 * and yield a deterministic archive. Unhashed recomputes a self-hash by hashing a clone with the
 * hash field removed. The last test chains bundle, preview, request, approval and archive, where
 * the approval must carry the canonical hash of the request.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Ralbevia.Foundation;
using static CylaVan.Tests.Model.ModelFixture;

namespace CylaVan.Tests.Model;

public sealed class ModelExportTests
{
    /// <summary>
    /// Keeps bundle order, so comparisons with profile lists also check ordering.
    /// </summary>
    static string[] Paths(JsonObject bundle) => [.. bundle["files"]!.AsArray().Select(f => f!["path"]!.GetValue<string>())];

    /// <summary>
    /// A self-hash covers the object without its own field; cloning leaves the checked object
    /// intact.
    /// </summary>
    static string Unhashed(JsonObject node, string field)
    {
        var copy = (JsonObject)node.DeepClone();
        copy.Remove(field);
        return CanonicalJson.Hash(copy);
    }

    [Fact]
    public void BlueprintCompilesAndBundlesAndTheDevelopmentPackageFollows()
    {
        var package = Package();
        var blueprint = ModelBlueprint.Compile(package, Plan(package));
        // Fifteen entries match the fixture plan's fifteen entries, and the compiled blueprint
        // stays DRAFT_REQUIRES_REVIEW.
        Assert.Equal(("DRAFT_REQUIRES_REVIEW", 15, Hash(package)), (blueprint["status"]!.GetValue<string>(), blueprint["entries"]!.AsArray().Count, blueprint["model_hash"]!.GetValue<string>()));
        Assert.Equal(Unhashed(blueprint, "blueprint_hash"), blueprint["blueprint_hash"]!.GetValue<string>());
        // The assertion reaches the first entry through its requirement_id, req.order, the only
        // fixture element with assertion_refs.
        Assert.Equal(Assertion.ToString(), blueprint["entries"]![0]!["assertion_refs"]![0]!["assertion_id"]!.GetValue<string>());

        var specification = ModelBlueprint.Bundle(package, Plan(package));
        Assert.Equal(ExportPackageProfiles.SpecificationFiles, Paths(specification));
        // Each file's sha256 must be the lowercase hex SHA-256 of its UTF-8 content.
        foreach (var file in specification["files"]!.AsArray())
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(file!["content"]!.GetValue<string>()))), file["sha256"]!.GetValue<string>());
        // Index 1 is specification.html in the specification profile order; it must render the
        // migration entry's heading.
        Assert.Contains("<h2>Migracija podataka</h2>", specification["files"]![1]!["content"]!.GetValue<string>());
        Assert.Equal(Unhashed(specification, "bundle_hash"), specification["bundle_hash"]!.GetValue<string>());

        var development = ModelDevelopmentPackage.Bundle(package, Plan(package));
        // Development files come out sorted ordinally, whatever order the profile lists them in.
        Assert.Equal(ExportPackageProfiles.DevelopmentFiles.Order(StringComparer.Ordinal), Paths(development));
        var types = development["files"]!.AsArray().Single(f => f!["path"]!.GetValue<string>() == "generated/Types.g.cs")!["content"]!.GetValue<string>();
        // Generated types carry the input schema's required string "reason" and Order.version as a
        // required long, from its integer data type.
        Assert.Contains("[JsonPropertyName(\"reason\")] public required string", types);
        Assert.Contains("[JsonPropertyName(\"Order.version\")] public required long", types);
        Assert.Equal(blueprint["blueprint_hash"]!.GetValue<string>(), development["blueprint_hash"]!.GetValue<string>());
    }

    [Fact]
    public void BlueprintRefusals()
    {
        var package = Package();
        // Each case builds a fresh plan and applies a single change, so only that change can cause
        // the refusal.
        void Refused(string code, Action<JsonObject> change)
        {
            var plan = Plan(package);
            change(plan);
            Assert.Equal(code, Code(() => ModelBlueprint.Compile(package, plan)));
        }
        Refused("blueprint_invalid", p => p["extra"] = true);
        Refused("blueprint_model_hash", p => p["model_hash"] = new string('0', 64));
        // Index 14 is the only migration entry; index 3 is the Order.version fields entry, leaving
        // that property uncovered.
        Refused("blueprint_categories_incomplete", p => p["entries"]!.AsArray().RemoveAt(14));
        Refused("blueprint_component_coverage", p => p["entries"]!.AsArray().RemoveAt(3));
        // source_ids lists every element id in element order, so index 17 is req.order, the
        // entry's own requirement.
        Refused("blueprint_source", p => p["entries"]![0]!["source_ids"]!.AsArray().RemoveAt(17));
        Refused("blueprint_test_reference", p => p["entries"]![0]!["acceptance_criteria"]![0]!["test_ids"]![0] = "proc.order");
        // Entry 12 is the views entry; its role id is replaced by an object type id.
        Refused("blueprint_reference", p => p["entries"]![12]!["config"]!["role_ids"]![0] = "Order");
        // A schema-2 package is refused even with a plan built for it.
        Assert.Equal("blueprint_model_version", Code(() => ModelBlueprint.Compile(Package(2), Plan(Package(2)))));
    }

    [Fact]
    public void ExportProfilesResolveAndTheApprovedBundleBecomesADeterministicArchive()
    {
        var package = Package();
        Assert.Equal(["specification", "development-dotnet-v1"], ExportPackageProfiles.Describe().Select(p => p!["id"]!.GetValue<string>()));
        // Resolution ignores the order of the file list but rejects duplicated paths.
        Assert.True(ExportPackageProfiles.TryResolve(ExportPackageProfiles.DevelopmentFiles.Reverse().ToArray(), out var profile));
        Assert.Equal(ExportPackageProfiles.Development, profile);
        Assert.False(ExportPackageProfiles.TryResolve(["blueprint.json", "blueprint.json"], out _));
        // A single blueprint file matches no profile.
        Assert.Equal("export_invalid", Code(() => ExportPackageProfiles.Bundle(package, Plan(package), ["blueprint.json"])));
        var bundle = ExportPackageProfiles.Bundle(package, Plan(package), ExportPackageProfiles.SpecificationFiles.ToArray());
        // Bundling through the specification profile gives the same bundle hash as
        // ModelBlueprint.Bundle.
        Assert.Equal(ModelBlueprint.Bundle(package, Plan(package))["bundle_hash"]!.GetValue<string>(), bundle["bundle_hash"]!.GetValue<string>());

        var scope = new JsonObject { ["files"] = new JsonArray("blueprint.json", "specification.html") };
        // The preview copies bundle, blueprint and generator hashes and each file's path, size and
        // hash; its preview_hash is a fixed 64-character value that the approval repeats.
        var preview = new JsonObject
        {
            ["bundle_hash"] = bundle["bundle_hash"]!.DeepClone(), ["blueprint_hash"] = bundle["blueprint_hash"]!.DeepClone(), ["preview_hash"] = new string('p', 64),
            ["scope"] = scope.DeepClone(), ["requested_by"] = "ana", ["generator_version"] = bundle["generator_version"]!.DeepClone(),
            ["files"] = new JsonArray([.. bundle["files"]!.AsArray().Select(f => (JsonNode)new JsonObject { ["path"] = f!["path"]!.DeepClone(), ["bytes"] = f["bytes"]!.DeepClone(), ["sha256"] = f["sha256"]!.DeepClone() })])
        };
        var request = new JsonObject { ["export_id"] = "export-1", ["scope"] = scope, ["actor"] = "ana", ["preview"] = preview };
        // The approval binds to the request by the request's canonical hash and to the preview by
        // preview_hash.
        var approval = new JsonObject
        {
            ["decision"] = "approve", ["export_id"] = "export-1", ["request_receipt_hash"] = CanonicalJson.Hash(request), ["preview_hash"] = new string('p', 64),
            ["decision_id"] = Guid.NewGuid().ToString(), ["recorded_at"] = "2026-03-01T12:00:00Z"
        };
        var job = Guid.NewGuid();
        // The last argument acts as a byte limit: 33,554,432 bytes (32 MiB) passes here, while
        // 1024 is refused below.
        var archive = ExportArchive.Create(bundle, request, approval, job, 33_554_432);
        // Identical inputs and job id must produce byte-identical archives, checked through their
        // hashes.
        Assert.Equal(archive.Sha256, ExportArchive.Create(bundle, request, approval, job, 33_554_432).Sha256);
        using (var zip = new ZipArchive(new MemoryStream(archive.Bytes)))
        {
            // Entries are listed in ordinal order, with manifest.json added beside the bundle
            // files; ManifestHash is the SHA-256 of that entry's bytes.
            Assert.Equal(["blueprint.json", "manifest.json", "specification.html"], zip.Entries.Select(e => e.FullName));
            using var manifest = zip.GetEntry("manifest.json")!.Open();
            Assert.Equal(archive.ManifestHash, Convert.ToHexStringLower(SHA256.HashData(manifest)));
        }
        Assert.Equal("export_package_size", Code(() => ExportArchive.Create(bundle, request, approval, job, 1024)));
        // A changed receipt hash no longer matches the request, so the approval fails integrity.
        approval["request_receipt_hash"] = new string('0', 64);
        Assert.Equal("export_package_integrity", Code(() => ExportArchive.Create(bundle, request, approval, job, 33_554_432)));
    }
}
