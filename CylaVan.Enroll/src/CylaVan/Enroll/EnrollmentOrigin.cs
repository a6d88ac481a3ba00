/*
 * Validates, serializes, DPAPI-encrypts and writes checkpoint records for one enrollment
 * operation. SaveWindows checks the caller against OwnerSid, and Encode checks every field plus
 * the phase-specific CSR and result before emitting UTF-8 JSON. SaveWindows then encrypts that
 * JSON for the current user and passes it to Publish. Publish and CreateWindowsDirectory both rely
 * on RequireDirectory to reject reparse points in the target path or its ancestors. Each phase
 * gets its own file, and an existing phase file is never replaced.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Enroll;
/// <summary>
/// Phase runs intent, csr, issued, completed; Encode requires CsrPem from csr onward and Result
/// from issued onward.
/// </summary>
internal sealed record EnrollmentOriginRecord(
    string Protocol,
    Guid OperationId,
    string Directory,
    string OwnerSid,
    Guid TenantId,
    Guid ProjectId,
    string Origin,
    string IssuerPem,
    string KeyName,
    DateTimeOffset CreatedUtc,
    string Phase,
    string? CsrPem = null,
    EnrollmentOriginResult? Result = null);
internal sealed record EnrollmentOriginResult(SourceScope Scope, string CertificatePem, string KeyId, SignedPolicy Policy);

internal static class EnrollmentOrigin
{
    /// <summary>
    /// Byte ceiling (256 KiB) for both the JSON from Encode and the blob accepted by Publish.
    /// </summary>
    internal const int Maximum = 262_144;
    internal static byte[] Encode(EnrollmentOriginRecord value)
    {
        if (value.Protocol != "ralbevia.enrollment-origin.v1" || value.OperationId == Guid.Empty ||
            value.TenantId == Guid.Empty || value.ProjectId == Guid.Empty ||
            !Path.IsPathFullyQualified(value.Directory) || Path.GetFullPath(value.Directory) != value.Directory ||
            value.OwnerSid is null || value.OwnerSid.Length is < 5 or > 184 ||
            !value.OwnerSid.StartsWith("S-1-", StringComparison.Ordinal) || value.CreatedUtc.Offset != TimeSpan.Zero ||
            value.CreatedUtc == default || value.KeyName != "RALBEVIA-" + value.OperationId.ToString("N") ||
            !Uri.TryCreate(value.Origin, UriKind.Absolute, out var origin) || origin.Scheme != "https" ||
            origin.UserInfo.Length != 0 || origin.Query.Length != 0 || origin.Fragment.Length != 0 || origin.AbsolutePath != "/" ||
            value.IssuerPem is null || value.IssuerPem.Length is <= 0 or > 16_384 || value.IssuerPem.Contains("PRIVATE KEY", StringComparison.Ordinal) ||
            value.Phase is not ("intent" or "csr" or "issued" or "completed"))
        {
            throw new InvalidDataException("enrollment_origin_binding");
        }
        // The issuer must be a 256-bit ECDSA key; in the issued and completed phases it is the key
        // given to PolicyVerifier.
        using var issuer = ECDsa.Create();
        issuer.ImportFromPem(value.IssuerPem.AsSpan());
        if (issuer.KeySize != 256)
        {
            throw new InvalidDataException("enrollment_origin_issuer");
        }
        if (value.Phase == "intent")
        {
            if (value.CsrPem is not null || value.Result is not null) { throw new InvalidDataException("enrollment_origin_phase"); }
        }
        else
        {
            // From csr onward the CSR must parse and hold a 256-bit ECDSA key, which is kept to
            // compare with the issued certificate.
            if (value.CsrPem is null || value.CsrPem.Length is <= 0 or > 16_384)
            {
                throw new InvalidDataException("enrollment_origin_csr");
            }
            using var requestKey = CertificateRequest.LoadSigningRequestPem(value.CsrPem, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default)
                .PublicKey.GetECDsaPublicKey();
            if (requestKey is null || requestKey.KeySize != 256) { throw new InvalidDataException("enrollment_origin_csr"); }
            if (value.Phase == "csr")
            {
                if (value.Result is not null) { throw new InvalidDataException("enrollment_origin_phase"); }
            }
            else
            {
                var result = value.Result ?? throw new InvalidDataException("enrollment_origin_result");
                result.Scope.Validate();
                if (result.Scope.TenantId != value.TenantId || result.Scope.ProjectId != value.ProjectId ||
                    string.IsNullOrWhiteSpace(result.KeyId) || result.KeyId.Length > 1024 ||
                    result.CertificatePem is null || result.CertificatePem.Length is <= 0 or > 65_536)
                {
                    throw new InvalidDataException("enrollment_origin_result");
                }
                PolicyVerifier.Verify(result.Policy, issuer, result.Scope, DateTimeOffset.UtcNow, "0.0.0");
                // Both public keys are exported as SubjectPublicKeyInfo and compared byte for
                // byte, so a certificate for any other key is rejected.
                using var certificate = X509Certificate2.CreateFromPem(result.CertificatePem.AsSpan());
                using var resultKey = certificate.GetECDsaPublicKey();
                if (resultKey is null || !resultKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(requestKey.ExportSubjectPublicKeyInfo()))
                {
                    throw new InvalidDataException("enrollment_origin_result_key");
                }
            }
        }
        var encoded = JsonSerializer.SerializeToUtf8Bytes(value, PolicyVerifier.JsonOptions);
        // Oversized output is zeroed before throwing so the plaintext record does not linger.
        if (encoded.Length > Maximum) { CryptographicOperations.ZeroMemory(encoded); throw new InvalidDataException("enrollment_origin_bound"); }
        return encoded;
    }
    /// <summary>
    /// The loop climbs to the root, where GetDirectoryName returns null; a missing component makes
    /// File.GetAttributes throw, and Directory.Exists then rules out a plain file.
    /// </summary>
    internal static void RequireDirectory(string directory)
    {
        if (!Path.IsPathFullyQualified(directory) || Path.GetFullPath(directory) != directory)
        {
            throw new InvalidDataException("enrollment_origin_directory");
        }
        for (var current = directory; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException("enrollment_origin_reparse"); }
        }
        if (!Directory.Exists(directory)) { throw new InvalidDataException("enrollment_origin_directory"); }
    }

    /// <summary>
    /// Only creates a new directory: an existing path is refused, the parent is checked first, and
    /// the result is checked again.
    /// </summary>
    internal static void CreateWindowsDirectory(string directory)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException(); }
        if (Path.Exists(directory)) { throw new InvalidDataException("enrollment_origin_existing_directory"); }
        RequireDirectory(Path.GetDirectoryName(directory) ?? throw new InvalidDataException("enrollment_origin_directory"));
        UserPrivateDirectory.CreateWindows(directory, true);
        RequireDirectory(directory);
    }

    internal static void Publish(string directory, string phase, byte[] protectedBytes)
    {
        if (phase is not ("intent" or "csr" or "issued" or "completed") || protectedBytes.Length is <= 0 or > Maximum)
        {
            throw new InvalidDataException("enrollment_origin_publication");
        }
        RequireDirectory(directory);
        // Phase csr gives enrollment-origin.csr.dpapi; the random temporary name with CreateNew
        // keeps writers from sharing a temp file.
        var final = Path.Combine(directory, "enrollment-origin." + phase + ".dpapi");
        var temporary = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // After a successful move the temporary name is gone, and File.Delete ignores a missing
        // file, so the finally only clears leftovers.
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }
            // The directory is checked again because it could change while writing. The move
            // refuses to overwrite, so publishing a phase twice throws, and the readback confirms
            // length and bytes.
            RequireDirectory(directory);
            File.Move(temporary, final, overwrite: false);
            using var read = new FileStream(final, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (read.Length != protectedBytes.Length) { throw new InvalidDataException("enrollment_origin_readback"); }
            var observed = new byte[protectedBytes.Length];
            read.ReadExactly(observed);
            if (!observed.AsSpan().SequenceEqual(protectedBytes)) { throw new InvalidDataException("enrollment_origin_readback"); }
        }
        finally { File.Delete(temporary); }
    }

    internal static void SaveWindows(EnrollmentOriginRecord value)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException(); }
        // CurrentUser DPAPI binds the blob to the calling account, so only the OwnerSid account
        // may save.
        if (System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value != value.OwnerSid)
        {
            throw new InvalidDataException("enrollment_origin_owner");
        }
        var plain = Encode(value);
        try
        {
            // The entropy hashes the protocol tag and Directory, so decrypting needs the same
            // directory string as well as the same account.
            var entropy = SHA256.HashData(Encoding.UTF8.GetBytes("ralbevia.enrollment-origin.v1\n" + value.Directory));
            var protectedBytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
            Publish(value.Directory, value.Phase, protectedBytes);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
