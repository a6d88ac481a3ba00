/*
 * Renews the client certificate by sending a signing request built from the existing private key
 * over mutual TLS, then installs the returned certificate bound to that same key. Run first opens
 * exclusive handles on the profile, the policy and the per-scope capture and uploader lock files,
 * so if another holder has any of them open the open throws and the method returns 1. The reply is
 * accepted only when its scope, key id, public key and both certificate chains match the profile.
 * The certificate is then added to the user store, and the profile is rewritten through a
 * temporary file with the new SHA-256 thumbprint.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;

internal static class CertificateRenewalClient
{
    internal static async Task<int> Run(string path)
    {
        // Set once the store holds the new certificate, so the catch block can report that only
        // the profile update failed.
        var installed = false;
        try
        {
            var profilePath = Path.GetFullPath(path);
            // Opened before the profile is loaded and held until Run returns, so no other renewal
            // can rewrite the profile between load and replace.
            using var workflowLock = new FileStream(profilePath + ".renew.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var profile = CollectorProfile.Load(profilePath);

            // This cooperative workflow lock fails closed if another workflow is
            // already running.
            using var policyLock = new FileStream(profile.PolicyPath + ".use.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            RotationBarrier.RequireClear(profile);
            var stateDir = UserStorage.DirectoryFor(profile.Scope);
            // If either file is already open elsewhere, this throws and renewal stops before the
            // certificate changes.
            using var captureLock = new FileStream(Path.Combine(stateDir, "capture.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            using var uploaderLock = new FileStream(Path.Combine(stateDir, "uploader.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            using var oldCertificate = profile.OpenClientCertificate();
            using var oldKey = oldCertificate.GetECDsaPrivateKey() ?? throw new InvalidOperationException();
            // Only a CNG key with no export policy is accepted; any other key type, or an
            // exportable key, aborts.
            if (oldKey is not ECDsaCng cng || cng.Key.ExportPolicy != CngExportPolicies.None) throw new InvalidOperationException();

            // Signed with the old key, so the request carries the same public key and proves
            // possession of it.
            var requestPem = new CertificateRequest("CN=RALBEVIA certificate renewal", oldKey, HashAlgorithmName.SHA256).CreateSigningRequestPem();
            // With redirects off, a 3xx reply fails EnsureSuccessStatusCode instead of resending
            // the client certificate elsewhere.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            handler.ClientCertificates.Add(oldCertificate);
            // Exceeding the 30 s timeout or the 128 KiB buffer throws into the catch.
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 128 * 1024 };

            // The leading slash makes the relative URI replace any path in IngestUrl, keeping only
            // its scheme, host and port.
            using var response = await client.PostAsJsonAsync(new Uri(new Uri(profile.IngestUrl), "/v1/devices/certificate/renew-ca"), new { CertificateSigningRequestPem = requestPem });
            response.EnsureSuccessStatusCode();
            var result = JsonSerializer.Deserialize<RenewalResult>(await response.Content.ReadAsByteArrayAsync(), PolicyVerifier.JsonOptions) ?? throw new InvalidOperationException();
            if (result.Scope != profile.Scope || result.KeyId != profile.SourceKeyId) throw new InvalidOperationException();
            using var authority = X509Certificate2.CreateFromPem(result.AuthorityPem);
            using var parent = X509Certificate2.CreateFromPem(result.ParentAuthorityPem);
            using var newPublic = X509Certificate2.CreateFromPem(result.CertificatePem);
            using var newPublicKey = newPublic.GetECDsaPublicKey();
            // The new certificate must carry byte-identical public key info, the old certificate
            // must chain to the parent authority, and the new one to the returned authority, both
            // within the profile scope.
            if (newPublicKey is null || !newPublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(oldKey.ExportSubjectPublicKeyInfo()) ||
                EnrollmentCertificates.TrustedScope(oldCertificate, parent) != profile.Scope || EnrollmentCertificates.TrustedScope(newPublic, authority) != profile.Scope)
                throw new InvalidOperationException();

            // Keep the same non-exportable key object.
            using var newCertificate = newPublic.CopyWithPrivateKey(oldKey);
            // The old certificate is left in the store.
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            { store.Open(OpenFlags.ReadWrite); store.Add(newCertificate); }
            installed = true;
            // Only the thumbprint changes; every other profile field is copied.
            var updated = profile with { ClientCertificateSha256 = newCertificate.GetCertHashString(HashAlgorithmName.SHA256) };
            // A random name in the profile's own directory keeps File.Replace on one volume, and
            // CreateNew throws rather than reuse an existing file.
            var temporary = profilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // After a successful replace the temporary file is gone, so the finally only deletes
            // it when writing or replacing failed.
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(updated, PolicyVerifier.JsonOptions));
                    // Flushed to disk first so the replaced profile is never partially written.
                    stream.Write(bytes); stream.Flush(flushToDisk: true);
                }
                File.Replace(temporary, profilePath, null!);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            Console.WriteLine("Certifikat je obnovljen, a profil ažuriran. Ponovno otvorite RALBEVIA Collector; prikupljanje ostaje pauzirano. Politika i lokalni red nisu promijenjeni.");
            return 0;
        }
        catch
        {
            // The message depends on whether the new certificate was already installed.
            Console.Error.WriteLine(installed
                ? "Novi certifikat je instaliran, ali profil nije ažuriran. Ponovite obnovu prije isteka starog certifikata ili provedite operatorski oporavak."
                : "Obnova nije dovršena. Zatvorite Collector i uploader te provjerite mrežu, valjanost certifikata, opoziv i dnevni limit. Ponovni pokušaj istim starim certifikatom vraća isti rezultat.");
            return 1;
        }
    }

    private sealed record RenewalResult(SourceScope Scope, string CertificatePem, string KeyId, string AuthorityPem, string ParentAuthorityPem);
}
