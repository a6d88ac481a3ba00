/*
 * Copies a fixed set of trust-relevant control files into a private sibling directory, records
 * them in a JSON plan, and then re-verifies that directory and its contents whenever they are
 * read. PlanCore checks and orders the copy list. OpenWindows optionally writes the copies and the
 * plan under repeated freshness checks, then reopens everything and keeps the handles in an owned
 * list. ReadWindows, ObserveWindows and RequireCurrentWindows all recheck the same lease, owner,
 * namespace and manifest hash before answering. Dispose releases the handles in reverse order of
 * acquisition.
 */
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// Holds open handles on the copied files and the plan file, so it must be disposed to release
/// them.
/// </summary>
internal sealed class NativeControlTrustCapture : IDisposable
{
    private readonly NativeUninstallInventoryContext context;
    /// <summary>
    /// Caller-supplied freshness callback, invoked at every checkpoint alongside the context's own
    /// check.
    /// </summary>
    private readonly Action current;
    private readonly string directory;
    private readonly ControlTrustCapturePlan plan;
    /// <summary>
    /// Exact serialized plan bytes; RequireCurrentWindows compares the on-disk manifest's hash
    /// against the hash of these bytes.
    /// </summary>
    private readonly byte[] expected;
    private NativeDirectoryLease? lease;
    private bool disposed;
    /// <summary>
    /// Every disposable acquired on construction, in acquisition order (the lease first), so
    /// Dispose can unwind it in reverse.
    /// </summary>
    private readonly List<IDisposable> owned = [];
    /// <summary>
    /// The copied files in plan order followed by the manifest; RequireCurrentWindows relies on the
    /// manifest being the last entry.
    /// </summary>
    private readonly List<NativeInventoryFile> files = [];

    private NativeControlTrustCapture(NativeUninstallInventoryContext context, Action current, string directory,
        ControlTrustCapturePlan plan, byte[] expected)
    {
        this.context = context;
        this.current = current;
        this.directory = directory;
        this.plan = plan;
        this.expected = expected;
    }

    private static void Require(bool ok, string code)
    {
        if (!ok)
        {
            throw new InvalidDataException(code);
        }
    }

    internal static string DirectoryFor(string controls) => controls + ".trust";

    /// <summary>
    /// Produces the plan only if every copy passes the checks below; any failure throws
    /// InvalidDataException with the listed code.
    /// </summary>
    internal static ControlTrustCapturePlan PlanCore(string requestPin, string controlPin, ControlTrustCopy[] copies)
    {
        // A pin is exactly 64 lowercase hex characters; uppercase digits are rejected.
        static bool Pin(string? value) => value is { Length: 64 } &&
                                           value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
        Require(Pin(requestPin) && Pin(controlPin) && copies.Length is > 0 and <= 1024, "trust_capture_header");
        var kinds = new[]
        {
            "UNINSTALL_REQUEST", "COMBINED_INVENTORY", "RELEASE_PUBLIC_KEY", "UNINSTALL_APPROVAL",
            "APPROVAL_SIGNATURE", "CLEANUP_MANIFEST", "REVOCATION_RECEIPT", "ORIGINAL_SIGNED_ROSTER",
            "RECOVERY_RENEWAL_INPUTS", "RENEWAL_DOCUMENT", "RENEWAL_SIGNATURE", "RENEWED_APPROVAL",
            "RENEWED_APPROVAL_SIGNATURE", "RENEWED_REVOCATION", "RENEWED_ROSTER", "CONTROL_INTENTS",
            "PACKAGE_PHASE",
            "RECOVERY_ATTEMPT", "RECOVERY_DATA_INTENTS", "RECOVERY_IDENTITY_INTENTS", "RECOVERY_DATA_PHASE",
            "TERMINAL_DATA_BATCH", "TERMINAL_DATA_PHASE", "TERMINAL_IDENTITY_PHASE"
        };
        long total = 0;
        foreach (var copy in copies)
        {
            InstallationProfileCatalogStore.PathValue(copy.Original.Path);
            Require(kinds.Contains(copy.Kind) && copy.RemovalAuthorization == "NOT_GRANTED" &&
                    copy.Scopes.Length <= 64 && copy.Scopes.Distinct().Count() == copy.Scopes.Length,
                "trust_capture_dependency_kind");
            foreach (var scope in copy.Scopes)
            {
                scope.Validate();
            }

            // Per-file cap is 4194304 bytes for RECOVERY_DATA_INTENTS and 1048576 for every other
            // kind; empty files are rejected.
            Require(copy.Original.Bytes > 0 &&
                    copy.Original.Bytes <= (copy.Kind == "RECOVERY_DATA_INTENTS" ? 4194304 : 1048576) &&
                    Pin(copy.Original.Sha256) && !string.IsNullOrWhiteSpace(copy.Original.Volume) &&
                    !string.IsNullOrWhiteSpace(copy.Original.FileId),
                "trust_capture_original_tuple");
            // Running total is capped at 268435456 bytes, so 256 copies of 1048576 bytes pass and
            // a 257th fails here; checked arithmetic throws on overflow rather than wrapping.
            total = checked(total + copy.Original.Bytes);
            Require(total <= 268435456, "trust_capture_total_bound");
            // The file name must be derived from kind and original path, so the same source under
            // two kinds maps to two distinct names.
            Require(copy.RelativePath == $"{UninstallPackagePhase.Hash(Encoding.UTF8.GetBytes(
                        $"{copy.Kind}\n{copy.Original.Path}"))}.bin", "trust_capture_mapping");
            // The kinds listed here must carry no scopes; every other kind must carry at least
            // one.
            Require(copy.Kind is "UNINSTALL_REQUEST" or "COMBINED_INVENTORY" or "RECOVERY_RENEWAL_INPUTS"
                    or "TERMINAL_IDENTITY_PHASE" or "CONTROL_INTENTS" or "PACKAGE_PHASE" or "RECOVERY_ATTEMPT"
                    or "RECOVERY_DATA_INTENTS" or "RECOVERY_IDENTITY_INTENTS" or "RECOVERY_DATA_PHASE" or
                    "TERMINAL_DATA_BATCH" or "TERMINAL_DATA_PHASE"
                    ? copy.Scopes.Length == 0
                    : copy.Scopes.Length > 0, "trust_capture_scope");
        }

        // Rejects two copies of the same original path under the store's path comparer, and any
        // relative-name collision.
        Require(copies.Select(static c => c.Original.Path).Distinct(InstallationProfileCatalogStore.Paths)
                           .Count() == copies.Length &&
                copies.Select(static c => c.RelativePath).Distinct(StringComparer.Ordinal).Count() == copies.Length,
            "trust_capture_alias");
        // Exactly one UNINSTALL_REQUEST must exist, and its content hash must equal the request
        // pin.
        Require(copies.Count(c => c is { Kind: "UNINSTALL_REQUEST" } && c.Original.Sha256 == requestPin) == 1,
            "trust_capture_actual_request_required");
        // Copies are sorted by relative path, so the serialized plan is the same regardless of the
        // input order.
        var plan = new ControlTrustCapturePlan("cylavan.control-trust-capture.v1", requestPin, controlPin,
            copies.OrderBy(static c => c.RelativePath, StringComparer.Ordinal).ToArray(),
            "TRUST_DEPENDENCIES_REQUIRE_INDEPENDENT_BOOTSTRAP_NO_NATIVE_CAPABILITY", "NOT_GRANTED", "NOT_CONFIRMED",
            "NOT_GRANTED");
        Require(JsonSerializer.SerializeToUtf8Bytes(plan).Length <= 1048576, "trust_capture_plan_bound");
        return plan;
    }

    /// <summary>
    /// Checks that the directory and each ancestor are not reparse points, and that the directory
    /// holds exactly the plan's files plus trust-plan.json and nothing else.
    /// </summary>
    internal static void NamespaceCore(string directory, ControlTrustCapturePlan plan)
    {
        for (DirectoryInfo? walk = new(directory); walk is not null; walk = walk.Parent)
        {
            Require((walk.Attributes & FileAttributes.ReparsePoint) == 0, "trust_capture_reparse");
        }

        var expected = plan.Copies.Select(static c => c.RelativePath).Append("trust-plan.json").ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Taking one more than expected lets an extra entry reach the check and fail without
        // enumerating an unbounded directory; with 3 copies, 4 names are expected and a 5th entry
        // is still inspected.
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory).Take(expected.Count + 1))
        {
            Require((File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0,
                "trust_capture_reparse");
            Require(expected.Contains(Path.GetFileName(entry)) && seen.Add(Path.GetFileName(entry)),
                "trust_capture_namespace");
        }

        // Catches files that are missing, which the loop alone cannot detect.
        Require(seen.SetEquals(expected), "trust_capture_namespace");
    }

    /// <summary>
    /// When create is set and the directory is absent, writes the copies and plan first; in either
    /// case it then reopens and verifies the whole directory before returning.
    /// </summary>
    internal static NativeControlTrustCapture OpenWindows(NativeUninstallInventoryContext context, string directory,
        string controlPin, NativeTrustSource[] sources, Action current, bool create)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("trust_capture_requires_native_windows");
        }

        context.RequireCurrent();
        Require(context.IsFenced, "trust_capture_actual_fences_required");
        current();
        var copies = sources.Select(s => new ControlTrustCopy(
                $"{UninstallPackagePhase.Hash(Encoding.UTF8.GetBytes($"{s.Kind}\n{s.File.Observation.Path}"))}.bin",
                s.File.Observation, s.Kind, s.Scopes, "NOT_GRANTED"))
            .ToArray();
        // Single throws if there is no request source or more than one.
        var request = sources.Single(static s => s.Kind == "UNINSTALL_REQUEST");
        var plan = PlanCore(request.File.Sha256, controlPin, copies);
        var planBytes = JsonSerializer.SerializeToUtf8Bytes(plan);
        var owner = context.Request.OwnerSid;
        context.RequireIdentityInputPaths(plan.Copies.Select(c => Path.Combine(directory, c.RelativePath))
            .Append(Path.Combine(directory, "trust-plan.json")).ToArray());
        // Leases the parent before validation so it cannot be swapped while the capture directory
        // is created or checked.
        using var parent = NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(directory)!]);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(directory)!, owner);
        // Rechecks the callback, the context, the parent lease, and every source file's currency
        // and owner; it runs before and after each write.
        void StillCurrent()
        {
            current();
            context.RequireCurrent();
            parent.RequireCurrentWindows();
            foreach (var fenced in sources)
            {
                fenced.File.RequireCurrentWindows();
                NativeRotationOriginInventory.CheckOwnerWindows(fenced.File, owner);
            }
        }

        if (create && !Directory.Exists(directory))
        {
            StillCurrent();
            UserPrivateDirectory.CreateWindows(directory, true);
            using (var ownedDirectory = NativeDirectoryLease.AcquireWindows([directory]))
            {
                foreach (var copy in plan.Copies)
                {
                    StillCurrent();
                    ownedDirectory.RequireCurrentWindows();
                    WindowsPrivateDirectory.Validate(directory, owner);
                    var source = sources.Single(s => s.File.Observation == copy.Original);
                    // CreateNew fails if a file of that name already exists, so nothing is
                    // overwritten.
                    using (var destination = new FileStream(Path.Combine(directory, copy.RelativePath),
                               FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        source.File.CopyToMemoryWindows(destination);
                        // Flushes to disk before the next freshness check so the copy is durable.
                        destination.Flush(true);
                    }

                    StillCurrent();
                    ownedDirectory.RequireCurrentWindows();
                }

                // The plan is written only after every copy, so a present manifest implies the
                // copies were all written.
                UninstallSingleDataRemoval.Save(Path.Combine(directory, "trust-plan.json"), planBytes);
                StillCurrent();
            }
        }

        NativeControlTrustCapture result = new(context, current, directory, plan, planBytes);
        try
        {
            NamespaceCore(directory, plan);
            result.lease = NativeDirectoryLease.AcquireWindows([directory]);
            result.owned.Add(result.lease);
            WindowsPrivateDirectory.Validate(directory, owner);
            foreach (var copy in plan.Copies)
            {
                // Opened with the original size as its bound, so a larger file cannot be read.
                var file =
                    NativeInventoryFile.OpenWindows(Path.Combine(directory, copy.RelativePath), copy.Original.Bytes,
                        false);
                result.owned.Add(file);
                result.files.Add(file);
                NativeRotationOriginInventory.CheckOwnerWindows(file, owner);
                // The content must match the original while the volume or file id differs, which
                // rejects a path that resolves to the original file itself.
                Require(
                    file.Sha256 == copy.Original.Sha256 && file.Observation.Bytes == copy.Original.Bytes &&
                    (file.Observation.Volume != copy.Original.Volume ||
                     file.Observation.FileId != copy.Original.FileId),
                    "trust_capture_actual_copy_identity");
            }

            // The manifest is added to files last, after every copy.
            var manifest = NativeInventoryFile.OpenWindows(Path.Combine(directory, "trust-plan.json"), 1048576, false);
            result.owned.Add(manifest);
            result.files.Add(manifest);
            NativeRotationOriginInventory.CheckOwnerWindows(manifest, owner);
            using var actual = new MemoryStream();
            manifest.CopyToMemoryWindows(actual);
            // A byte-for-byte match is required, not just a matching hash.
            Require(actual.ToArray().AsSpan().SequenceEqual(planBytes), "trust_capture_exact_manifest");
            StillCurrent();
            result.RequireCurrentWindows();
            return result;
        }
        catch
        {
            // Releases whatever handles were acquired before the failure; the lease may still be
            // null if the namespace check failed first.
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the captured bytes for an original path; Single throws if the path is not in the
    /// plan.
    /// </summary>
    internal byte[] ReadWindows(string originalPath)
    {
        RequireCurrentWindows();
        var copy = plan.Copies.Single(c => InstallationProfileCatalogStore.Paths.Equals(c.Original.Path, originalPath));
        var file = files.Single(f => InstallationProfileCatalogStore.Paths.Equals(f.Observation.Path,
            Path.Combine(directory, copy.RelativePath)));
        using var output = new MemoryStream();
        file.CopyToMemoryWindows(output);
        // Rechecks after reading so returned bytes never outlive a change detected during the
        // copy.
        RequireCurrentWindows();
        return output.ToArray();
    }

    /// <summary>
    /// Throws after disposal, or if the lease, owner, namespace or any file has changed since it
    /// was opened.
    /// </summary>
    internal void RequireCurrentWindows()
    {
        Require(!disposed, "trust_capture_released");
        context.RequireCurrent();
        current();
        lease!.RequireCurrentWindows();
        WindowsPrivateDirectory.Validate(directory, context.Request.OwnerSid);
        NamespaceCore(directory, plan);
        foreach (var file in files)
        {
            file.RequireCurrentWindows();
            NativeRotationOriginInventory.CheckOwnerWindows(file, context.Request.OwnerSid);
        }

        // files[^1] is the manifest because OpenWindows adds it last.
        Require(files[^1].Sha256 == UninstallPackagePhase.Hash(expected), "trust_capture_manifest_changed");
        current();
    }

    internal ControlTrustCaptureObservation ObserveWindows()
    {
        RequireCurrentWindows();
        // The renewal count includes every kind starting with RENEW plus RECOVERY_RENEWAL_INPUTS.
        return new(
            "cylavan.control-trust-capture-observation.v1",
            UninstallPackagePhase.Hash(expected),
            plan.RequestSha256,
            plan.Copies.Length,
            plan.Copies.Count(static c => c.Kind.StartsWith("RENEW", StringComparison.Ordinal) ||
                                          c.Kind == "RECOVERY_RENEWAL_INPUTS"),
            plan.Status,
            "NOT_GRANTED",
            "NOT_CONFIRMED",
            "NOT_GRANTED");
    }

    /// <summary>
    /// Idempotent; releases the files first and the directory lease last, the reverse of
    /// acquisition.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        for (var index = owned.Count - 1; index >= 0; index--)
        {
            owned[index].Dispose();
        }
    }
}
