using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralbevia.Foundation;

namespace CylaVan.Windows;

/// <summary>
/// One enrolled collector profile. Enroll writes it with PolicyVerifier.JsonOptions and names the
/// policy and issuer files relative to the profile's folder; loading turns both into full paths.
/// </summary>
public sealed record CollectorProfile(
    string ProfileType,
    SourceScope Scope,
    string PolicyPath,
    string IssuerPublicKeyPath,
    string ClientCertificateSha256,
    string SourceKeyId,
    string IngestUrl)
{
    /// <summary>Unknown members, missing members and nulls fail decoding instead of defaulting.</summary>
    static readonly JsonSerializerOptions Strict = new(PolicyVerifier.JsonOptions)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        MaxDepth = 16,
    };

    /// <summary>Reads at most 32 KiB of strict profile JSON.</summary>
    public static CollectorProfile Load(string path)
    {
        var full = Path.GetFullPath(path);
        return Decode(Read(full, 32 * 1024, "profile_size"), full, Strict);
    }

    /// <summary>
    /// Decodes profile bytes as if they were read at originalPath: relative policy and issuer paths
    /// are resolved against that file's folder, absolute ones are kept.
    /// </summary>
    public static CollectorProfile Decode(byte[] raw, string originalPath, JsonSerializerOptions options)
    {
        var profile = JsonSerializer.Deserialize<CollectorProfile>(raw, options) ?? throw new ContractException("profile_invalid");
        profile.Scope.Validate();
        var directory = Path.GetDirectoryName(Path.GetFullPath(originalPath))!;
        return profile with
        {
            PolicyPath = Path.GetFullPath(profile.PolicyPath, directory),
            IssuerPublicKeyPath = Path.GetFullPath(profile.IssuerPublicKeyPath, directory),
        };
    }

    /// <summary>The signed policy document, at most 64 KiB; it is not verified here.</summary>
    public SignedPolicy ReadPolicy() =>
        JsonSerializer.Deserialize<SignedPolicy>(Read(PolicyPath, 64 * 1024, "policy_size"), PolicyVerifier.JsonOptions)
            ?? throw new ContractException("invalid_policy");

    /// <summary>The issuer's PEM public key, at most 16 KiB.</summary>
    public ECDsa OpenIssuer()
    {
        var pem = Encoding.UTF8.GetString(Read(IssuerPublicKeyPath, 16 * 1024, "issuer_size"));
        // Only a public issuer key belongs on the device, as Enroll requires at enrolment.
        if (pem.Contains("PRIVATE KEY", StringComparison.Ordinal)) throw new ContractException("issuer_private");
        var issuer = ECDsa.Create();
        try { issuer.ImportFromPem(pem); return issuer; }
        catch { issuer.Dispose(); throw; }
    }

    /// <summary>The current user's certificate whose SHA-256 thumbprint the profile pins, with its private key.</summary>
    public X509Certificate2 OpenClientCertificate()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("client_certificate_windows_only");
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        X509Certificate2? match = null;
        // The store's Find only matches SHA-1 thumbprints, so the SHA-256 pin is compared here;
        // every certificate that is not returned is disposed.
        foreach (var certificate in store.Certificates)
        {
            if (match is null && certificate.HasPrivateKey &&
                string.Equals(certificate.GetCertHashString(HashAlgorithmName.SHA256), ClientCertificateSha256, StringComparison.OrdinalIgnoreCase))
            {
                using var key = certificate.GetECDsaPublicKey();
                if (key is not null) { match = certificate; continue; }
            }
            certificate.Dispose();
        }
        return match ?? throw new ContractException("client_certificate");
    }

    /// <summary>The length is checked on the open handle before the buffer is allocated.</summary>
    static byte[] Read(string path, int maximum, string code)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length is <= 0 || file.Length > maximum) throw new ContractException(code);
        var bytes = new byte[file.Length];
        file.ReadExactly(bytes);
        return bytes;
    }
}
