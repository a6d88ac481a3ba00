/*
 * Validates an OCEL export scope, turns a matching snapshot into a hashed preview, and packs
 * approved content into a ZIP archive. Preview checks the scope, its expiry and the snapshot
 * against each other. It projects the snapshot and describes two JSON files by size and SHA-256,
 * and can hand their content to a callback as a bundle. OcelExportArchive.Create then takes that
 * bundle with a request and an approval that embed the preview. It checks every hash and
 * cross-reference, and only then writes a ZIP with fixed entry metadata and an embedded manifest.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
namespace Ralbevia.Foundation;
public sealed record OcelExportScope(Guid[] SourceIds, DateTimeOffset From, DateTimeOffset To, long MappingRevision, string Perspective, string Purpose, string Classification, DateTimeOffset ExpiresAt);
public sealed record OcelExportAccess(string Subject, Guid[] SourceIds, bool CanRequest = false, bool CanApprove = false, bool CanDownload = false);
public static partial class OcelExport
{
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat ok as true after the call, so null checks
    /// folded into ok still count for flow analysis.
    /// </summary>
    static void Require([DoesNotReturnIf(false)] bool ok, string code = "ocel_export_invalid") { if (!ok) throw new ContractException(code); }
    public static OcelExportScope ValidateScope(OcelExportScope s)
    {
        // Rules: 1 to 500 distinct non-empty ids, all times at UTC offset zero, From strictly
        // before To, a non-negative revision and one of two perspective values.
        bool valid = s is not null && s.SourceIds is { Length: > 0 and <= 500 } &&
            s.SourceIds.All(x => x != Guid.Empty) && s.SourceIds.Distinct().Count() == s.SourceIds.Length &&
            s.From.Offset == TimeSpan.Zero && s.To.Offset == TimeSpan.Zero && s.From < s.To && s.MappingRevision >= 0 &&
            s.Perspective is "source_objects" or "resolved_objects";
        Require(valid && !string.IsNullOrWhiteSpace(s.Purpose) && s.Purpose.Length <= 2000 &&
            s.Classification == "RESTRICTED" && s.ExpiresAt.Offset == TimeSpan.Zero);
        // Ids are sorted ordinally by their 32-digit "N" form, so two scopes listing the same ids
        // in a different order come out equal.
        return s with { SourceIds = s.SourceIds.OrderBy(x => x.ToString("N"), StringComparer.Ordinal).ToArray() };
    }
    /// <summary>
    /// Valid only if expiry is after now and at most one hour ahead: with now at 12:00 UTC, 13:00
    /// passes, while 12:00 and 13:00:01 both fail.
    /// </summary>
    public static void Expiry(OcelExportScope s, DateTimeOffset now) => Require(s.ExpiresAt > now && s.ExpiresAt <= now.AddHours(1), "export_expiry");
    public static JsonObject Preview(OcelSnapshot snapshot, OcelExportScope scope, OcelExportAccess access, DateTimeOffset now, Action<JsonObject>? captureBundle = null)
    {
        // Expiry is checked on the scope that Validate returns, not on the caller's value.
        scope = Validate(scope, access); Expiry(scope, now);
        // The scope ids are already sorted, so the snapshot ids get the same ordinal "N" sort
        // before the sequence comparison.
        Require(snapshot.SourceIds.OrderBy(x => x.ToString("N"), StringComparer.Ordinal).SequenceEqual(scope.SourceIds) &&
            snapshot.From == scope.From && snapshot.To == scope.To && snapshot.MappingRevision == scope.MappingRevision &&
            snapshot.Perspective == scope.Perspective, "ocel_export_snapshot_mismatch");
        var bundle = BusinessOcel.Project(snapshot); var manifest = bundle["manifest"]!;
        var files = new JsonArray(); var captured = new JsonArray();
        // The projection manifest itself is written as provenance.json, so both files come from
        // the same projection.
        foreach ((string path, JsonNode payload) in new (string, JsonNode)[] { ("ocel.json", bundle["ocel"]!), ("provenance.json", manifest) })
        {
            var bytes = CanonicalJson.Encode(payload);
            // The "bytes" value is the length of the canonical encoding, and Create compares it
            // against the UTF-8 length of the captured content.
            var descriptor = new JsonObject { ["path"] = path, ["media_type"] = "application/json", ["bytes"] = bytes.Length, ["sha256"] = CanonicalJson.Hash(payload) };
            files.Add(descriptor);
            if (captureBundle is not null)
            {
                // Content is stored as decoded text, and Create re-encodes it to UTF-8 before
                // checking its length and hash against this descriptor.
                var captured_file = descriptor.DeepClone().AsObject(); captured_file["content"] = Encoding.UTF8.GetString(bytes);
                captured.Add(captured_file);
            }
            // Only the encoded byte buffer is cleared; the captured string copy stays alive for
            // the callback.
            CryptographicOperations.ZeroMemory(bytes);
        }
        // The preview never carries file content, which reaches a caller only through this
        // callback.
        if (captureBundle is not null) captureBundle(new JsonObject { ["protocol"] = "ralbevia.ocel.export.bundle.v1", ["projection_manifest_hash"] = bundle["manifest_hash"]!.DeepClone(), ["files"] = captured });
        var preview = new JsonObject {
            ["protocol"] = "ralbevia.ocel.export.preview.v1",
            ["tenant_id"] = snapshot.TenantId.ToString(),
            ["project_id"] = snapshot.ProjectId.ToString(),
            ["requested_by"] = access.Subject,
            ["scope"] = JsonSerializer.SerializeToNode(scope, PolicyVerifier.JsonOptions)!,
            ["projection_version"] = bundle["manifest"]!["projection_version"]!.DeepClone(),
            ["projection_manifest_hash"] = bundle["manifest_hash"]!.DeepClone(),
            ["files"] = files,
            ["event_count"] = manifest["event_count"]!.DeepClone(),
            ["object_count"] = manifest["object_count"]!.DeepClone(),
            ["event_object_count"] = manifest["event_object_count"]!.DeepClone(),
            ["business_event_metadata_included"] = true,
            ["raw_business_keys_included"] = false,
            ["screenshots_included"] = false,
            ["authorization_status"] = "NOT_REQUESTED",
            ["download_status"] = "NOT_AVAILABLE"
        };
        // The hash covers the preview before preview_hash is added, so verifiers must remove that
        // field before rehashing, as Create does.
        preview["preview_hash"] = CanonicalJson.Hash(preview);
        return preview;
    }
}
public static class OcelExportArchive
{
    public const string Version = "ralbevia.ocel.export.archive.v1";
    /// <summary>
    /// Every integrity failure here raises the same code, so the message does not say which check
    /// failed.
    /// </summary>
    static void Require(bool value)
    {
        if (!value) throw new ContractException("export_package_integrity");
    }

    /// <summary>
    /// A missing key or a non-string value throws instead of producing null.
    /// </summary>
    static string S(JsonNode node, string key) => node[key]!.GetValue<string>();
    public static ExportArchiveData Create(JsonObject bundle, JsonObject request, JsonObject approval, Guid jobId, long maximumBytes)
    {
        // The size ceiling runs from 1024 bytes up to 33554432 bytes, which is 32 MiB.
        Require(jobId != Guid.Empty && maximumBytes >= 1024 && maximumBytes <= 33554432);
        JsonObject preview = request["preview"]!.AsObject();
        // A clone is rehashed so that removing preview_hash does not change the request object,
        // which is itself hashed later.
        JsonObject rehash = preview.DeepClone().AsObject();
        string expectedPreview = S(rehash, "preview_hash");
        rehash.Remove("preview_hash");
        Require(CanonicalJson.Hash(rehash) == expectedPreview && S(bundle, "protocol") == "ralbevia.ocel.export.bundle.v1" &&
            S(bundle, "projection_manifest_hash") == S(preview, "projection_manifest_hash"));
        // Requester and approver must be different actors.
        Require(S(request, "protocol") == "ralbevia.ocel.export.request.v1" && S(approval, "protocol") == "ralbevia.ocel.export.decision.v1" &&
            S(request, "actor") != S(approval, "actor"));
        Require(S(approval, "decision") == "approve");
        // The approval is tied to this exact request by the hash of the whole request object, and
        // to the preview by its hash.
        Require(S(approval, "export_id") == S(request, "export_id") &&
            S(approval, "request_receipt_hash") == CanonicalJson.Hash(request) && S(approval, "preview_hash") == S(preview, "preview_hash"));
        JsonNode scope = preview["scope"]!;
        Require(CanonicalJson.Hash(request["scope"]) == CanonicalJson.Hash(scope));
        Require(S(request, "actor") == S(preview, "requested_by"));
        var approvedFiles = bundle["files"]!.AsArray();
        // Exactly the two paths Preview produces are accepted, in any order.
        Require(approvedFiles.Count == 2 && approvedFiles.Select(f => S(f, "path")).ToHashSet(StringComparer.Ordinal)
            .SetEquals(new[] { "ocel.json", "provenance.json" }));
        byte[] manifest = CanonicalJson.Encode(new JsonObject {
            ["protocol"] = "ralbevia.ocel.export.manifest.v1", ["archive_version"] = Version, ["job_id"] = jobId.ToString(),
            ["export_id"] = request["export_id"]!.DeepClone(), ["request_receipt_hash"] = CanonicalJson.Hash(request),
            ["approval_decision_id"] = approval["decision_id"]!.DeepClone(), ["approval_receipt_hash"] = CanonicalJson.Hash(approval),
            ["approved_at"] = approval["recorded_at"]!.DeepClone(), ["approved_preview"] = preview.DeepClone(),
            ["authorization"] = "APPROVED_SNAPSHOT_REQUIRES_LIVE_DOWNLOAD_CHECK", ["business_execution"] = "NOT_ASSERTED"
        });
        var manifestHash = Convert.ToHexString(SHA256.HashData(manifest)).ToLowerInvariant();
        // An ordinal sorted map fixes the entry order as manifest.json, ocel.json,
        // provenance.json.
        var payload = new SortedDictionary<string, byte[]>(StringComparer.Ordinal) { ["manifest.json"] = manifest };
        using var buffer = new MemoryStream();
        try
        {
            // Uncompressed sizes are summed as files are added, so an oversize package fails
            // before any ZIP is written.
            long rawBytes = manifest.Length;
            foreach (JsonNode file in approvedFiles)
            {
                string path = S(file, "path"); byte[] content = System.Text.Encoding.UTF8.GetBytes(S(file, "content"));
                payload.Add(path, content); rawBytes += content.Length;
                // Single throws unless the preview lists this path exactly once.
                JsonNode previewFile = preview["files"]!.AsArray().Single(f => S(f, "path") == path);
                // The content length and SHA-256 must agree with both the bundle descriptor and
                // the approved preview descriptor.
                Require(content.Length == file["bytes"]!.GetValue<int>() && content.Length == previewFile["bytes"]!.GetValue<int>() &&
                    Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant() == S(file, "sha256") && S(file, "sha256") == S(previewFile, "sha256"));
                if (rawBytes > maximumBytes) throw new ContractException("export_package_size");
            }
            // leaveOpen is true so the buffer can still be read after disposal, which writes the
            // central directory before the final size check.
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true, Encoding.UTF8))
                foreach (var (Path, Content) in payload)
                {
                    // Stored entries, a fixed earliest-DOS-date timestamp and zero attributes mean
                    // identical inputs produce byte-identical archives.
                    var entry = archive.CreateEntry(Path, CompressionLevel.NoCompression); entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero); entry.ExternalAttributes = 0;
                    using var stream = entry.Open(); stream.Write(Content);
                }
            // This second check includes ZIP headers and the central directory, which the raw
            // count omits.
            if (buffer.Length > maximumBytes) throw new ContractException("export_package_size");
            byte[] bytes = buffer.ToArray(); return new ExportArchiveData(bytes, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), manifestHash);
        }
        finally
        {
            // The finally block also runs on failure, so the archive buffer and every payload
            // array are cleared on every path out.
            CryptographicOperations.ZeroMemory(buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
            foreach (var content in payload.Values) CryptographicOperations.ZeroMemory(content);
        }
    }
}
