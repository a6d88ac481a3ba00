using System.Text.Json;
using System.Text.Json.Serialization;
using Ralbevia.Updates;

namespace CylaVan.Installer;

/// <summary>
/// Reopens a trust capture directory from its two external pins alone, after the original files
/// may be gone: the manifest, every private copy and the request rebuilt from its copy. It verifies
/// no signature and grants nothing.
/// </summary>
internal sealed class NativeRecoveredTrustInputs : IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    };
    // The dependencies a request names directly; every other kind is checked by its own verifier.
    private static readonly string[] RequestKinds =
    [
        "UNINSTALL_REQUEST", "COMBINED_INVENTORY", "RELEASE_PUBLIC_KEY", "UNINSTALL_APPROVAL",
        "APPROVAL_SIGNATURE", "CLEANUP_MANIFEST", "REVOCATION_RECEIPT"
    ];

    private readonly string directory;
    private readonly string manifestPin;
    private readonly List<IDisposable> owned = [];
    private readonly List<NativeInventoryFile> files = [];
    private NativeDirectoryLease? lease;
    private bool disposed;

    private NativeRecoveredTrustInputs(string directory, string manifestPin, ControlTrustCapturePlan plan)
    {
        this.directory = directory; this.manifestPin = manifestPin; Plan = plan;
    }

    internal ControlTrustCapturePlan Plan { get; }
    internal InstallationUninstallRequest Request { get; private set; } = null!;

    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    private static bool Pin(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// The manifest must hash to its external pin, name the external request pin, and be exactly
    /// the plan its own copies produce, so no extra field, grant or other encoding passes.
    /// </summary>
    internal static ControlTrustCapturePlan DecodeCore(byte[] bytes, string manifestPin, string requestPin)
    {
        Require(Pin(manifestPin) && Pin(requestPin), "recovered_trust_inputs_pin");
        Require(bytes is { Length: > 0 and <= 1048576 } && UninstallPackagePhase.Hash(bytes) == manifestPin,
            "recovered_trust_inputs_manifest_pin");
        var decoded = JsonSerializer.Deserialize<ControlTrustCapturePlan>(bytes, Json)
            ?? throw new InvalidDataException("recovered_trust_inputs_manifest");
        Require(decoded.RequestSha256 == requestPin, "recovered_trust_inputs_request_pin");
        var plan = NativeControlTrustCapture.PlanCore(decoded.RequestSha256, decoded.ControlRecoveryPlanSha256, decoded.Copies);
        Require(JsonSerializer.SerializeToUtf8Bytes(plan).AsSpan().SequenceEqual(bytes), "recovered_trust_inputs_manifest_encoding");
        return plan;
    }

    /// <summary>
    /// Decodes the copied request under the plan's request pin, then requires the plan's direct
    /// request dependencies to be exactly the files the request names: one copy per path and
    /// kind, with the request's pins and one scope per member naming it, and nothing more.
    /// </summary>
    internal static InstallationUninstallRequest RequestCore(ControlTrustCapturePlan plan, byte[] requestBytes)
    {
        var request = InstallationUninstall.Decode(requestBytes, plan.RequestSha256);
        var direct = plan.Copies.Where(c => RequestKinds.Contains(c.Kind)).ToList();
        void Take(string kind, string? path, string? sha256, int scopes)
        {
            var match = direct.SingleOrDefault(c => c.Kind == kind &&
                (path is null || InstallationProfileCatalogStore.Paths.Equals(c.Original.Path, path)));
            Require(match is not null && (sha256 is null || match.Original.Sha256 == sha256) && match.Scopes.Length == scopes,
                "recovered_trust_inputs_request_dependency");
            direct.Remove(match!);
        }
        Take("UNINSTALL_REQUEST", null, plan.RequestSha256, 0);
        if (request.Inventory is { } inventory) Take("COMBINED_INVENTORY", inventory.Path, inventory.Sha256, 0);
        foreach (var key in request.Members.GroupBy(m => m.ReleasePublicKeyPath, InstallationProfileCatalogStore.Paths))
            Take("RELEASE_PUBLIC_KEY", key.Key, null, key.Count());
        foreach (var member in request.Members)
        {
            Take("UNINSTALL_APPROVAL", member.ApprovalPath, member.ApprovalSha256, 1);
            Take("APPROVAL_SIGNATURE", member.SignaturePath, null, 1);
            Take("CLEANUP_MANIFEST", member.CleanupManifestPath, member.CleanupManifestSha256, 1);
            Take("REVOCATION_RECEIPT", member.RevocationReceiptPath, member.RevocationReceiptSha256, 1);
        }
        Require(direct.Count == 0, "recovered_trust_inputs_unrequested_dependency");
        return request;
    }

    internal static NativeRecoveredTrustInputs OpenWindows(string directory, string requestPin, string manifestPin)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("recovered_trust_inputs_requires_native_windows");
        Require(Pin(requestPin) && Pin(manifestPin), "recovered_trust_inputs_pin");
        InstallationProfileCatalogStore.PathValue(directory);
        var lease = NativeDirectoryLease.AcquireWindows([directory]);
        NativeRecoveredTrustInputs? result = null;
        try
        {
            var manifest = NativeInventoryFile.OpenWindows(Path.Combine(directory, "trust-plan.json"), 1048576, false);
            ControlTrustCapturePlan plan;
            try
            {
                using var bytes = new MemoryStream();
                manifest.CopyToMemoryWindows(bytes);
                plan = DecodeCore(bytes.ToArray(), manifestPin, requestPin);
            }
            catch { manifest.Dispose(); throw; }
            result = new NativeRecoveredTrustInputs(directory, manifestPin, plan) { lease = lease };
            result.owned.Add(lease); result.owned.Add(manifest);
            NativeControlTrustCapture.NamespaceCore(directory, plan);
            foreach (var copy in plan.Copies)
            {
                var file = NativeInventoryFile.OpenWindows(Path.Combine(directory, copy.RelativePath), copy.Original.Bytes, false);
                result.owned.Add(file); result.files.Add(file);
                // A private copy has the original's bytes under another file identity, so neither
                // the original nor a link to it passes as the copy.
                Require(file.Sha256 == copy.Original.Sha256 && file.Observation.Bytes == copy.Original.Bytes &&
                        (file.Observation.Volume != copy.Original.Volume || file.Observation.FileId != copy.Original.FileId),
                    "recovered_trust_inputs_copy_identity");
            }
            // The manifest is checked last, as in the capture that wrote it.
            result.files.Add(manifest);
            result.Request = RequestCore(plan, result.ReadCopy(plan.Copies.Single(c => c.Kind == "UNINSTALL_REQUEST")));
            result.RequireCurrentWindows();
            return result;
        }
        catch
        {
            if (result is null) lease.Dispose(); else result.Dispose();
            throw;
        }
    }

    /// <summary>Bytes of the private copy of a planned original.</summary>
    internal byte[] ReadWindows(string originalPath)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("recovered_trust_inputs_requires_native_windows");
        RequireCurrentWindows();
        var bytes = ReadCopy(Plan.Copies.Single(c => InstallationProfileCatalogStore.Paths.Equals(c.Original.Path, originalPath)));
        RequireCurrentWindows();
        return bytes;
    }

    private byte[] ReadCopy(ControlTrustCopy copy)
    {
        var file = files.Single(f => InstallationProfileCatalogStore.Paths.Equals(f.Observation.Path,
            Path.Combine(directory, copy.RelativePath)));
        using var output = new MemoryStream();
        file.CopyToMemoryWindows(output);
        return output.ToArray();
    }

    internal void RequireCurrentWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("recovered_trust_inputs_requires_native_windows");
        Require(!disposed, "recovered_trust_inputs_released");
        lease!.RequireCurrentWindows();
        WindowsPrivateDirectory.Validate(directory, Request.OwnerSid);
        NativeControlTrustCapture.NamespaceCore(directory, Plan);
        foreach (var file in files) NativeRotationOriginInventory.CheckOwnerWindows(file, Request.OwnerSid);
        Require(files[^1].Sha256 == manifestPin, "recovered_trust_inputs_manifest_changed");
    }

    internal RecoveredTrustInputsObservation ObserveWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("recovered_trust_inputs_requires_native_windows");
        RequireCurrentWindows();
        return new("cylavan.recovered-trust-inputs-observation.v1", Plan.RequestSha256, manifestPin, Plan.Copies.Length,
            "PINNED_TRUST_INPUTS_REOPENED_NO_SIGNATURE_CLOSURE", "NOT_VERIFIED", "NOT_ADMITTED", "NOT_GRANTED",
            "NOT_CONFIRMED", "NOT_GRANTED");
    }

    /// <summary>Files close before the directory lease that covers them.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        for (var i = owned.Count - 1; i >= 0; i--) owned[i].Dispose();
    }
}
