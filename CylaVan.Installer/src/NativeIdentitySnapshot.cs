using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace CylaVan.Installer;

/// <summary>
/// The current user's persisted keys in the Microsoft software key storage provider and the
/// certificates of the current user's personal store, as observed when opened. Keys and
/// Certificates keep that first observation; the Remaining sets drop what this snapshot removed,
/// and every check requires the live machine state to equal them exactly.
/// </summary>
internal sealed class NativeIdentitySnapshot : IDisposable
{
    private const uint Silent = 0x40;
    private const int NoMoreItems = unchecked((int)0x8009002A);
    private const uint KeyProviderInfo = 2;
    private const int NotFound = unchecked((int)0x80092004);
    private const int MaximumKeys = 4096, MaximumCertificates = 8192;

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyName
    {
        public nint Name;
        public nint Algorithm;
        public uint LegacySpec;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyProviderInformation
    {
        public nint Container;
        public nint Provider;
        public uint ProviderType;
        public uint Flags;
        public uint ParameterCount;
        public nint Parameters;
        public uint KeySpec;
    }

    [DllImport("ncrypt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int NCryptOpenStorageProvider(out SafeNCryptProviderHandle provider, string name, uint flags);

    [DllImport("ncrypt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int NCryptEnumKeys(SafeNCryptProviderHandle provider, string? scope, out nint keyName,
        ref nint state, uint flags);

    [DllImport("ncrypt.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int NCryptFreeBuffer(nint buffer);

    [DllImport("crypt32.dll", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CertGetCertificateContextProperty(nint context, uint property, byte[]? data, ref uint size);

    private readonly bool removable;
    private bool disposed;

    private NativeIdentitySnapshot(bool removable, NativeKeyIdentity[] keys, NativeCertificateIdentity[] certificates)
    {
        this.removable = removable;
        Keys = keys; Certificates = certificates;
        RemainingKeys = keys; RemainingCertificates = certificates;
    }

    internal NativeKeyIdentity[] Keys { get; }
    internal NativeCertificateIdentity[] Certificates { get; }
    internal NativeKeyIdentity[] RemainingKeys { get; private set; }
    internal NativeCertificateIdentity[] RemainingCertificates { get; private set; }

    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    /// <summary>
    /// With includeExternalEvents the snapshot also admits removals through RemoveMatchedWindows,
    /// which it then records as events outside its first observation; without it, it only observes.
    /// </summary>
    internal static NativeIdentitySnapshot OpenWindows(bool includeExternalEvents)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_snapshot_requires_native_windows");
        return new NativeIdentitySnapshot(includeExternalEvents, ObserveKeys(), ObserveCertificates());
    }

    /// <summary>The live keys and certificates are exactly the remaining ones.</summary>
    internal void RequireCurrentWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_snapshot_requires_native_windows");
        Require(!disposed, "identity_snapshot_released");
        Require(ObserveKeys().SequenceEqual(RemainingKeys) && ObserveCertificates().SequenceEqual(RemainingCertificates),
            "identity_snapshot_changed");
    }

    /// <summary>
    /// Removes the key or certificate of the owner's active step, after the owner has matched the
    /// step and the live item still equals its observed tuple; the live state must afterwards be
    /// exactly the remaining set without it.
    /// </summary>
    internal NativeIdentityRemovalConfirmation RemoveMatchedWindows(NativeUninstallCurrentInventory owner, IdentityOperationStep step)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_snapshot_requires_native_windows");
        Require(removable, "identity_snapshot_read_only");
        var intentsSha256 = owner.RequireMatchedIdentityRemovalWindows(this, step);
        RequireCurrentWindows();
        if (step.Kind == "CNG_KEY")
        {
            var key = RemainingKeys.Single(k => k.Descriptor.Name == step.Name);
            using (var cng = CngKey.Open(step.Name, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.Silent))
            {
                Require(ObserveKey(key.Descriptor, cng) == key, "identity_snapshot_changed");
                Require(owner.RequireMatchedIdentityRemovalWindows(this, step) == intentsSha256, "identity_snapshot_changed");
                cng.Delete();
            }
            RemainingKeys = RemainingKeys.Where(k => k != key).ToArray();
        }
        else
        {
            Require(step.Kind == "CERTIFICATE", "identity_snapshot_step_kind");
            var certificate = RemainingCertificates.Single(c => c.Sha256 == step.Name);
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            var all = store.Certificates;
            try
            {
                var matches = all.Where(c => Thumbprint(c) == step.Name).ToArray();
                Require(matches.Length == 1 && ObserveCertificate(matches[0]) == certificate, "identity_snapshot_changed");
                Require(owner.RequireMatchedIdentityRemovalWindows(this, step) == intentsSha256, "identity_snapshot_changed");
                store.Remove(matches[0]);
            }
            finally { foreach (var c in all) c.Dispose(); }
            RemainingCertificates = RemainingCertificates.Where(c => c != certificate).ToArray();
        }
        RequireCurrentWindows();
        return new NativeIdentityRemovalConfirmation(this, step, intentsSha256);
    }

    private static NativeKeyIdentity[] ObserveKeys()
    {
        int status = NCryptOpenStorageProvider(out var provider, CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider, 0);
        using (provider)
        {
            if (status != 0) throw new CryptographicException(status);
            var keys = new List<NativeKeyIdentity>();
            nint state = 0;
            try
            {
                while (true)
                {
                    status = NCryptEnumKeys(provider, null, out var buffer, ref state, Silent);
                    if (status == NoMoreItems) break;
                    if (status != 0) throw new CryptographicException(status);
                    KeyName entry;
                    try { entry = Marshal.PtrToStructure<KeyName>(buffer); }
                    finally { NCryptFreeBuffer(buffer); }
                    Require(keys.Count < MaximumKeys, "identity_snapshot_bound");
                    keys.Add(Observe(entry));
                }
            }
            finally { if (state != 0) NCryptFreeBuffer(state); }
            return keys.OrderBy(static k => k.Descriptor.Name, StringComparer.Ordinal).ToArray();
        }
    }

    private static NativeKeyIdentity Observe(KeyName entry)
    {
        var descriptor = new NativeKeyDescriptor(Marshal.PtrToStringUni(entry.Name) ?? "",
            Marshal.PtrToStringUni(entry.Algorithm) ?? "", entry.Flags, entry.LegacySpec);
        // Only P-256 signing keys are opened; every other key is listed by name and nothing more.
        if (descriptor.Algorithm != "ECDSA_P256")
            return new NativeKeyIdentity(descriptor, null, null, null, null, "OTHER_ALGORITHM_NOT_OPENED_NO_AUTHORITY", null);
        using var key = CngKey.Open(descriptor.Name, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.Silent);
        return ObserveKey(descriptor, key);
    }

    private static NativeKeyIdentity ObserveKey(NativeKeyDescriptor descriptor, CngKey key)
    {
        using var ecdsa = new ECDsaCng(key);
        return new NativeKeyIdentity(descriptor, key.UniqueName,
            Convert.ToHexStringLower(SHA256.HashData(ecdsa.ExportSubjectPublicKeyInfo())),
            (int)key.KeyUsage, (int)key.ExportPolicy, "PERSISTED_PUBLIC_KEY_OBSERVED_NO_OWNERSHIP_GRANT",
            NativeCngKeyOwnerAcl.ReadWindows(key));
    }

    private static NativeCertificateIdentity[] ObserveCertificates()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        var all = store.Certificates;
        try
        {
            Require(all.Count <= MaximumCertificates, "identity_snapshot_bound");
            return all.Select(ObserveCertificate).OrderBy(static c => c.Sha256, StringComparer.Ordinal).ToArray();
        }
        finally { foreach (var c in all) c.Dispose(); }
    }

    private static string Thumbprint(X509Certificate2 certificate)
        => Convert.ToHexStringLower(certificate.GetCertHash(HashAlgorithmName.SHA256));

    /// <summary>
    /// The key provider reference comes from the certificate's own property; a certificate without
    /// one names no provider or container.
    /// </summary>
    private static NativeCertificateIdentity ObserveCertificate(X509Certificate2 certificate)
    {
        using var ecdsa = certificate.GetECDsaPublicKey();
        string? spki = ecdsa is null ? null : Convert.ToHexStringLower(SHA256.HashData(ecdsa.ExportSubjectPublicKeyInfo()));
        string? provider = null, container = null;
        uint providerType = 0, flags = 0, keySpec = 0;
        uint size = 0;
        if (!CertGetCertificateContextProperty(certificate.Handle, KeyProviderInfo, null, ref size))
        {
            if (Marshal.GetLastPInvokeError() != NotFound) throw Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error())!;
        }
        else
        {
            var data = new byte[size];
            if (!CertGetCertificateContextProperty(certificate.Handle, KeyProviderInfo, data, ref size))
                throw Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error())!;
            var pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var info = Marshal.PtrToStructure<KeyProviderInformation>(pinned.AddrOfPinnedObject());
                container = Marshal.PtrToStringUni(info.Container);
                provider = Marshal.PtrToStringUni(info.Provider);
                providerType = info.ProviderType; flags = info.Flags; keySpec = info.KeySpec;
            }
            finally { pinned.Free(); }
        }
        return new NativeCertificateIdentity(Thumbprint(certificate), spki,
            certificate.GetNameInfo(X509NameType.SimpleName, false), provider, container, providerType, flags, keySpec);
    }

    public void Dispose() => disposed = true;
}
