/*
 * Keeps a private directory that must hold exactly checkpoint.json and signature.bin, a signed
 * checkpoint binding a control operation to its owner and directory identity. CreateWindows writes
 * both files under a parent lease. OpenWindows adopts an existing directory for the current user.
 * Both then call HoldWindows, which opens the files, reads their bytes and decodes the binding.
 * Every accessor first runs RequireCurrentWindows, which checks that the lease, namespace,
 * ownership, file bytes and decoded binding all still match what was held. Dispose releases the
 * held handles in reverse order.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using CylaVan.Windows;
using Ralbevia.Updates;

namespace CylaVan.Installer;

internal sealed class NativeControlPinStore : IDisposable
{
    private readonly string directory;
    private readonly string requestPin;
    private readonly string manifestPin;
    private readonly string journalDirectory;
    private readonly string owner;
    private readonly string signerPin;
    /// <summary>
    /// A copy of the caller's key, taken in the constructor, so later changes to the caller's array
    /// do not affect verification.
    /// </summary>
    private readonly byte[] publicKey;
    private NativeDirectoryLease lease;
    private NativeInventoryFile checkpoint;
    private NativeInventoryFile signature;
    /// <summary>
    /// bytes and signed are the exact file contents read by HoldWindows, and binding is their
    /// decoded result; RequireCurrentWindows re-decodes and compares against it.
    /// </summary>
    private byte[] bytes;
    private byte[] signed;
    private byte[] binding;
    private bool disposed;
    /// <summary>
    /// Disposables in acquisition order: the directory lease first, then checkpoint and signature,
    /// so Dispose releases the files before the lease.
    /// </summary>
    private readonly List<IDisposable> owned = new();

    private NativeControlPinStore(
        string directory,
        string requestPin,
        string manifestPin,
        string journalDirectory,
        string owner,
        byte[] publicKey,
        string signerPin)
    {
        this.directory = directory;
        this.requestPin = requestPin;
        this.manifestPin = manifestPin;
        this.journalDirectory = journalDirectory;
        this.owner = owner;
        this.publicKey = publicKey.ToArray();
        this.signerPin = signerPin;
    }

    private static void Require(bool ok, string code)
    {
        if (!ok)
            throw new InvalidDataException(code);
    }

    /// <summary>
    /// At most three entries are enumerated, which is enough to reject extras: {checkpoint.json,
    /// signature.bin, x} gives three names and fails SetEquals. An empty directory fails the same
    /// way, and directories or reparse points fail the entry-kind check. Matching is ordinal, so
    /// "Checkpoint.json" is rejected.
    /// </summary>
    internal static void NamespaceCore(string directory)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory).Take(3))
        {
            Require((File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0 &&
                    names.Add(Path.GetFileName(entry)),
                "control_pin_store_entry_kind");
        }
        Require(names.SetEquals(new[] { "checkpoint.json", "signature.bin" }),
            "control_pin_store_closed_namespace");
    }

    private static byte[] Read(NativeInventoryFile file)
    {
        using var stream = new MemoryStream();
        file.CopyToMemoryWindows(stream);
        return stream.ToArray();
    }

    internal static NativeControlPinStore CreateWindows(
        NativeControlOperationIO operation,
        string directory,
        ECDsa signer,
        string trustedSignerPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("control_pin_store_requires_native_windows");
        // The signer's public key is derived and checked against the pin before any filesystem
        // work.
        var publicKey = SignedControlPinCheckpoints.KeyCore(signer, trustedSignerPin);
        operation.RequirePinStoreDirectoryWindows(directory);
        var binding = operation.PinStoreMaterialWindows();
        NativeControlPinStore store = null;
        try
        {
            // The parent lease lives only until this method returns, while store.lease is kept for
            // the store's lifetime.
            using var creation = NativeDirectoryLease.AcquireWindows(
                new[] { Path.GetDirectoryName(directory) });
            WindowsPrivateDirectory.Validate(Path.GetDirectoryName(directory), binding.OwnerSid);
            UserPrivateDirectory.CreateWindows(directory, true);
            store = new NativeControlPinStore(
                directory, binding.RequestSha256, binding.TrustManifestSha256,
                binding.Directory.Path, binding.OwnerSid, publicKey, trustedSignerPin);
            store.lease = NativeDirectoryLease.AcquireWindows(new[] { directory });
            store.owned.Add(store.lease);
            WindowsPrivateDirectory.Validate(directory, binding.OwnerSid);
            // Directory identity and parent owner are encoded into the checkpoint; DecodeWindows
            // later passes freshly observed values of both to DecodeCore.
            var identity = store.lease.ObserveControlWindows(directory);
            var parentOwner = NativeUninstallPackageInventory.DirectoryOwnerWindows(directory, binding.OwnerSid);
            var checkpoint = SignedControlPinCheckpoints.EncodeCore(
                operation.PinStoreBindingWindows(), trustedSignerPin, identity, binding.OwnerSid, parentOwner);
            var checkpointSignature = SignedControlPinCheckpoints.SignCore(checkpoint, signer, trustedSignerPin);
            // The operation directory, the parent lease and the store lease are all reconfirmed
            // before the files are written.
            operation.RequirePinStoreDirectoryWindows(directory);
            creation.RequireCurrentWindows();
            store.lease.RequireCurrentWindows();
            UninstallSingleDataRemoval.Save(Path.Combine(directory, "checkpoint.json"), checkpoint);
            UninstallSingleDataRemoval.Save(Path.Combine(directory, "signature.bin"), checkpointSignature);
            // The freshly written files are held and decoded through the same path OpenWindows
            // uses.
            store.HoldWindows();
            store.RequireCurrentWindows();
            operation.RequirePinStoreDirectoryWindows(directory);
            return store;
        }
        catch
        {
            // A partly built store releases every handle it acquired before the exception is
            // rethrown.
            store?.Dispose();
            throw;
        }
    }

    internal static NativeControlPinStore OpenWindows(
        string directory,
        string requestPin,
        string manifestPin,
        string journalDirectory,
        byte[] publicKey,
        string trustedSignerPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("control_pin_store_requires_native_windows");
        ControlOperationRootBindings.PinCore(trustedSignerPin);
        InstallationProfileCatalogStore.PathValue(directory);
        InstallationProfileCatalogStore.PathValue(journalDirectory);
        // The owner is the current Windows user's SID, so every later owner check compares against
        // the running account.
        using var identity = WindowsIdentity.GetCurrent();
        var userValue = identity.User?.Value;
        Require(userValue != null, "control_pin_store_current_owner");
        var store = new NativeControlPinStore(directory, requestPin, manifestPin,
            journalDirectory, userValue, publicKey, trustedSignerPin);
        try
        {
            store.lease = NativeDirectoryLease.AcquireWindows(new[] { directory });
            store.owned.Add(store.lease);
            store.HoldWindows();
            store.RequireCurrentWindows();
            return store;
        }
        catch
        {
            store.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Each handle is added to owned as soon as it opens, so a failure part-way through is still
    /// released by Dispose. The files are size-capped when opened, and their owners are checked on
    /// the open handles before their contents are read.
    /// </summary>
    private void HoldWindows()
    {
        NamespaceCore(directory);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(directory), owner);
        WindowsPrivateDirectory.Validate(directory, owner);
        checkpoint = NativeInventoryFile.OpenWindows(
            Path.Combine(directory, "checkpoint.json"),
            SignedControlPinCheckpoints.MaximumBytes, false);
        owned.Add(checkpoint);
        signature = NativeInventoryFile.OpenWindows(
            Path.Combine(directory, "signature.bin"),
            64L, false);
        owned.Add(signature);
        NativeRotationOriginInventory.CheckOwnerWindows(checkpoint, owner);
        NativeRotationOriginInventory.CheckOwnerWindows(signature, owner);
        bytes = Read(checkpoint);
        signed = Read(signature);
        binding = DecodeWindows();
    }

    private byte[] DecodeWindows()
        => SignedControlPinCheckpoints.DecodeCore(
            bytes, signed, publicKey, signerPin, requestPin, manifestPin, journalDirectory,
            lease.ObserveControlWindows(directory), owner,
            NativeUninstallPackageInventory.DirectoryOwnerWindows(directory, owner));

    /// <summary>
    /// The lease is confirmed both first and last, so every other check falls between two lease
    /// confirmations. The hash comparison proves the held handles still carry the bytes captured by
    /// HoldWindows, and the re-decode must reproduce the binding byte for byte. After Dispose this
    /// throws control_pin_store_released.
    /// </summary>
    internal void RequireCurrentWindows()
    {
        Require(!disposed, "control_pin_store_released");
        lease.RequireCurrentWindows();
        NamespaceCore(directory);
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(directory), owner);
        WindowsPrivateDirectory.Validate(directory, owner);
        foreach (var item in new[] { checkpoint, signature })
        {
            item.RequireCurrentWindows();
            NativeRotationOriginInventory.CheckOwnerWindows(item, owner);
        }
        Require(checkpoint.Sha256 == UninstallPackagePhase.Hash(bytes)
            && signature.Sha256 == UninstallPackagePhase.Hash(signed),
            "control_pin_store_held_exact_bytes");
        Require(DecodeWindows().AsSpan().SequenceEqual(binding),
            "control_pin_store_current_signed_binding");
        lease.RequireCurrentWindows();
    }

    internal string JournalPinWindows()
    {
        RequireCurrentWindows();
        // Returns the hash of the decoded binding, not of the checkpoint file.
        return UninstallPackagePhase.Hash(binding);
    }

    internal byte[] JournalBindingWindows()
    {
        RequireCurrentWindows();
        // Returns a copy, so callers cannot alter the held binding.
        return binding.ToArray();
    }

    internal void MatchOperationWindows(byte[] actualBinding, string actualOwner)
    {
        RequireCurrentWindows();
        // The owner comparison is ordinal string equality, and the binding comparison is byte for
        // byte.
        Require(actualOwner == owner && actualBinding.AsSpan().SequenceEqual(binding),
            "control_pin_store_actual_operation_binding");
    }

    internal ControlPinStoreObservation ObserveWindows()
    {
        RequireCurrentWindows();
        // JournalPinWindows runs RequireCurrentWindows again, so the full check happens twice
        // here. The status strings are constants that report no removal, completion or capture
        // grant.
        return new ControlPinStoreObservation(
            "cylavan.control-pin-store-observation.v1",
            directory, signerPin,
            UninstallPackagePhase.Hash(bytes),
            JournalPinWindows(),
            "DURABLE_SIGNED_PIN_INPUT_NO_NATIVE_REMOVAL_OR_COMPLETION_GRANT",
            "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }

    public void Dispose()
    {
        if (disposed)
            return;
        // Setting disposed before releasing anything makes RequireCurrentWindows fail from here
        // on, even if one of the Dispose calls throws.
        disposed = true;
        for (var index = owned.Count - 1; index >= 0; index--)
            owned[index].Dispose();
    }
}
