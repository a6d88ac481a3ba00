/*
 * Validates and decodes a hash-pinned handoff request, checks that a set attempt reached the
 * activated, capture-paused state, and encodes, writes and re-reads the resulting handoff receipt.
 * Decode checks the SHA-256 pin, deserializes under strict options, runs Validate, then requires
 * the input to equal its own re-serialization. EncodeReceipt runs RequireActivated and ties each
 * receipt member to the binding member at the same index before serializing. WriteNew and
 * WriteOrRecover encode before touching disk, so a receipt that fails the rules is never written.
 * Inspect passes what it reads back through EncodeReceipt, so reading a receipt enforces the same
 * rules as writing one.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>Consumes an activated multi-profile attempt into CAPTURE_PAUSED configuration.</summary>
public static class InstallationSetupHandoff
{
    /// <summary>
    /// Receipt size bound of 8 MiB (8,388,608 bytes), used when encoding, inspecting and reading
    /// back; Decode applies its own, smaller 1 MiB bound to requests.
    /// </summary>
    internal const int MaximumReceipt = 8 * 1024 * 1024;

    /// <summary>
    /// The same options serialize and deserialize, so the round-trip comparisons in Decode and
    /// Inspect reject missing constructor members, nulls in non-nullable members, unknown
    /// properties, and any whitespace, ordering or escaping that differs from this serializer's
    /// output.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// DoesNotReturnIf(false) lets nullability analysis treat the checked condition as true after
    /// the call, which later member accesses depend on.
    /// </summary>
    static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code) =>
        InstallationProfileCatalogStore.Require(ok, code);

    internal static void Validate(InstallationSetupHandoffRequest request)
    {
        Require(request is { Protocol: "cylavan.setup-handoff-request.v1", Update: not null }, "setup_handoff_protocol");
        InstallationSetupCoordinator.Validate(request.Update);
        InstallationProfileCatalogStore.PathValue(request.ReceiptPath);
        // One to 64 handoffs are accepted, and none may be null.
        Require(request.Handoffs is { Length: > 0 and <= 64 } values && values.All(value => value is not null), "setup_handoff_members");
        var profiles = new HashSet<string>(InstallationProfileCatalogStore.Paths);
        // Gathers every path the update already uses, from each member and from the versions root,
        // so no new path may land on one of them; the set uses the catalog's path comparer.
        var consumed = request.Update.Members.SelectMany(member => new[] { member.ProfilePath, member.StatePath, member.ConfigurationPath, member.ReleasePublicKeyPath, member.ManifestPath, member.SignaturePath, member.AttemptJournal, member.StagePath })
            .Concat(new[] { request.Update.TargetPackagePath, request.Update.SetAttemptJournal, InstallationProfileCatalogStore.PathFor(request.Update.VersionsRoot), InstallationProfileCatalogStore.LockPath(request.Update.VersionsRoot), InstallationActiveAttemptStore.RegistryPath(request.Update.VersionsRoot), InstallationActiveAttemptStore.ActivePath(request.Update.VersionsRoot) })
            .ToHashSet(InstallationProfileCatalogStore.Paths);
        // The receipt path must differ from all of those paths.
        Require(consumed.Add(request.ReceiptPath), "setup_handoff_alias");
        foreach (var item in request.Handoffs)
        {
            InstallationProfileCatalogStore.PathValue(item.ProfilePath);
            InstallationProfileCatalogStore.PathValue(item.NextJournalPath);
            // Each handoff's next journal is added to the same set, so it may collide neither with
            // an update path nor with another handoff's journal; two handoffs naming one journal
            // fail on the second Add.
            Require(profiles.Add(item.ProfilePath) && consumed.Add(item.NextJournalPath), "setup_handoff_alias");
        }
        // Handoff profiles must match the update's member profiles as a set, so with three
        // distinct members exactly three handoffs naming those profiles pass.
        Require(profiles.SetEquals(request.Update.Members.Select(member => member.ProfilePath)), "setup_handoff_members");
    }

    internal static InstallationSetupHandoffRequest Decode(byte[] bytes, string pin)
    {
        // The pin must be the 64-character lowercase hex SHA-256 of the exact bytes; an uppercase
        // pin never matches.
        Require(bytes.Length is > 0 and <= 1024 * 1024 && pin is { Length: 64 } && Convert.ToHexStringLower(SHA256.HashData(bytes)) == pin, "setup_handoff_document_hash");
        var request = JsonSerializer.Deserialize<InstallationSetupHandoffRequest>(bytes, Json) ?? throw new InvalidDataException("setup_handoff_protocol");
        Validate(request);
        // Only the canonical encoding is accepted, so one pin identifies one document.
        Require(bytes.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(request, Json)), "setup_handoff_encoding");
        return request;
    }

    internal static void RequireActivated(InstallationSetAttemptReceipt attempt)
    {
        Require(attempt is not null, "setup_handoff_activation_required");
        InstallationSetAttemptJournal.Validate(attempt.Binding);
        // The embedded binding must hash to its recorded pin, and install authorization must still
        // be withheld.
        Require(attempt.Protocol == "cylavan.installation-set-receipt.v1" &&
            attempt.BindingSha256 == InstallationSetAttemptJournal.BindingPin(attempt.Binding) &&
            attempt.Status == "PROFILES_ACTIVATED_HANDOFF_PENDING" && attempt.InstallAuthorization == "NOT_GRANTED" &&
            attempt.Members is not null && attempt.Members.Length == attempt.Binding.Members.Length, "setup_handoff_activation_required");
        for (var index = 0; index < attempt.Members.Length; index++)
        {
            var member = attempt.Members[index];
            // Members must appear in ordinal order, so index 2 must carry ordinal 2.
            Require(member is not null && member.Ordinal == index && member.State == "ACTIVATED_CAPTURE_PAUSED" && member.Activation is not null &&
                member.Activation.Status == "ACTIVATED_CAPTURE_PAUSED", "setup_handoff_activation_required");
            // Each activation is checked against the binding member at the same index.
            InstallationSetAttemptJournal.ValidateActivation(attempt.Binding.Members[index], member.Activation, attempt.Binding.VersionsRoot);
        }
    }

    internal static byte[] EncodeReceipt(InstallationSetHandoffReceipt value)
    {
        Require(value is { Protocol: "cylavan.installation-set-handoff.v1", Status: "HANDOFF_RECORDED_CAPTURE_PAUSED", InstallAuthorization: "NOT_GRANTED" }, "setup_handoff_receipt");
        RequireActivated(value.Attempt);
        // The receipt must reference the same binding hash as its attempt and hold one member per
        // attempt member.
        Require(value.SetAttemptSha256 == value.Attempt.BindingSha256 && value.Members is not null && value.Members.Length == value.Attempt.Members.Length, "setup_handoff_receipt");
        var members = value.Members;
        var addresses = new HashSet<string>(InstallationProfileCatalogStore.Paths);
        for (var index = 0; index < members.Length; index++)
        {
            var member = members[index]; var source = value.Attempt.Binding.Members[index]; var request = source.Attempt; var activation = value.Attempt.Members[index].Activation;
            // Receipt members must follow the binding's profile order.
            Require(member is not null && member.ProfilePath == source.Profile.ProfilePath && member.Receipt is not null, "setup_handoff_member");
            InstallationProfileCatalogStore.PathValue(member.ConfigurationPath);
            // Paths must be distinct before we accept either one as a namespace.
            Require(addresses.Add(member.ConfigurationPath), "setup_handoff_alias");
            var configuration = member.Receipt; var previous = configuration.Previous; var current = configuration.Current;
            // Both configuration snapshots and their contexts must exist before any field is
            // compared.
            Require(previous is not null && current is not null && previous.Context is not null && current.Context is not null, "setup_handoff_configuration");
            // Previous and current must both equal the activation's recorded states and stay
            // capture-paused under the trusted release key.
            Require(configuration.Protocol == "cylavan.configuration-handoff.v1" &&
                configuration.Status == "CONFIGURATION_PROMOTED_CAPTURE_PAUSED" &&
                configuration.UpdateId == request.UpdateId && configuration.BindingSha256 == source.AttemptSha256 &&
                previous.Current == activation.Previous && current.Current == activation.Current &&
                previous.Status == "CONFIGURED_CAPTURE_PAUSED" && current.Status == previous.Status &&
                previous.ReleaseKeySha256 == request.TrustedPublicKeySha256 && current.ReleaseKeySha256 == previous.ReleaseKeySha256, "setup_handoff_configuration");
            // The only authorized semantic change is applying the exact claim,
            // clearing its audited rollback bit, and advancing the sequence.
            var scope = request.Scope;
            var context = previous.Context;
            // Previous context must match the request's scope and source version with no rollback
            // approval; current context must equal it after the target package, target version and
            // sequence are applied and rollback is cleared.
            Require(context.TenantId == scope.TenantId && context.ProjectId == scope.ProjectId && context.CampaignId == scope.CampaignId &&
                context.SourceId == scope.SourceId && context.PolicySha256 == request.PolicySha256 && context.Ring == request.Ring &&
                context.TrustedKeyId == request.TrustedKeyId && context.RollbackApprovalSha256 is null &&
                context.CurrentPackageSha256 == request.FromPackageSha256 && context.CurrentVersion.ToString() == request.FromVersion &&
                context.LastSequence == activation.Previous.Sequence &&
                current.Context == context with { CurrentPackageSha256 = request.TargetPackageSha256, CurrentVersion = Version.Parse(request.TargetVersion), LastSequence = request.Sequence, RollbackApprovalSha256 = null }, "setup_handoff_context");
            InstallationProfileCatalogStore.PathValue(previous.JournalPath); InstallationProfileCatalogStore.PathValue(current.JournalPath);
            // Each member needs a new journal distinct from its previous one.
            Require(previous.JournalPath != current.JournalPath, "setup_handoff_successor");
        }
        // The null-forgiving operators rely on the loop above having checked every receipt and
        // snapshot.
        var successors = members.SelectMany(member => new[] { member.Receipt!.Previous!.JournalPath, member.Receipt.Current!.JournalPath }).ToArray();
        // Journal paths must be unique across all members and must not equal any configuration
        // path.
        Require(successors.Distinct(InstallationProfileCatalogStore.Paths).Count() == successors.Length && !successors.Any(addresses.Contains), "setup_handoff_alias");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        Require(bytes.Length <= MaximumReceipt, "setup_handoff_bound");
        return bytes;
    }

    /// <summary>Publishes to a never-before-seen destination; it never replaces evidence.</summary>
    internal static void WriteNew(string path, InstallationSetHandoffReceipt value, Action checkFresh, Action<string>? checkpoint = null)
    {
        // Encoding comes first, so invalid receipts fail before any file exists.
        var bytes = EncodeReceipt(value);
        InstallationProfileCatalogStore.PathValue(path);
        // Called before creation and again after permissions are set, so a change observed in
        // between aborts before any bytes are written.
        checkFresh();
        // CreateNew throws if the path already exists, so existing evidence is never overwritten.
        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // A fresh create rejects a replacement.
        checkpoint?.Invoke("reserved");
        // Outside Windows the receipt is restricted to owner read and write before it holds
        // content.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        checkFresh();
        // Flush(true) asks for the data to reach the disk before the after_flush checkpoint.
        fs.Write(bytes); fs.Flush(true);
        checkpoint?.Invoke("after_flush");
    }

    /// <summary>Recovers into a reserved permanent address without creating a second one.</summary>
    internal static void WriteOrRecover(string path, InstallationSetHandoffReceipt value, Action checkFresh)
    {
        var bytes = EncodeReceipt(value);
        InstallationProfileCatalogStore.PathValue(path);
        checkFresh();
        // Writes only when no entry of that name exists; an existing file is left as it is and
        // must already hold these exact bytes.
        if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(path)!, Path.GetFileName(path)).Any())
        {
            WriteNew(path, value, checkFresh);
            checkFresh();
        }
        var expected = Convert.ToHexStringLower(SHA256.HashData(bytes));
        Inspect(path, expected);
        // The read handle with FileShare.Read stays open through both RequireHeld calls, so one
        // held file is checked on both sides of the freshness check.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        BoundedFileReadback.RequireHeld(fs, bytes, MaximumReceipt);
        checkFresh();
        BoundedFileReadback.RequireHeld(fs, bytes, MaximumReceipt);
        Inspect(path, expected);
    }

    public static InstallationSetHandoffReceipt Inspect(string path, string expectedSha256)
    {
        InstallationProfileCatalogStore.PathValue(path);
        // Every ancestor up to the root must exist and not be a reparse point.
        for (var directory = new DirectoryInfo(Path.GetDirectoryName(path)!); directory is not null; directory = directory.Parent)
            Require(directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) == 0, "setup_handoff_reparse");
        // The target itself must be a plain file, neither a directory nor a reparse point.
        Require((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "setup_handoff_reparse");
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // An empty file fails here, as does one over the receipt bound.
        Require(fs.Length is > 0 and <= MaximumReceipt, "setup_handoff_bound");
        var bytes = new byte[(int)fs.Length]; fs.ReadExactly(bytes);
        Require(Convert.ToHexStringLower(SHA256.HashData(bytes)) == expectedSha256, "setup_handoff_receipt_pin");
        var value = JsonSerializer.Deserialize<InstallationSetHandoffReceipt>(bytes, Json) ?? throw new InvalidDataException("setup_handoff_receipt");
        // Re-encoding reapplies every EncodeReceipt rule and requires byte-identical canonical
        // output.
        Require(bytes.AsSpan().SequenceEqual(EncodeReceipt(value)), "setup_handoff_encoding");
        return value;
    }
}

/// <summary>
/// Positional record with value equality, so two fences are equal only when every field, including
/// Status, matches.
/// </summary>
public sealed record InstallationUninstallFence(string Protocol, Guid InstallationId, string CatalogSha256, Guid UninstallId, string RequestSha256, int Profiles, string Status);

/// <summary>
/// Positional record with value equality; each authorization and quiescence field is a separate
/// string member.
/// </summary>
public sealed record UninstallFenceObservation(string Protocol, Guid InstallationId, Guid UninstallId, int Profiles, string Status, string Quiescence, string DataDeletionAuthorization, string IdentityRemovalAuthorization, string CaptureAuthorization);
