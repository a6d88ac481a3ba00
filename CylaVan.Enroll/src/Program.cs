/*
 * Entry point of the enrollment tool. Two-argument calls are dispatched by verb to the queue,
 * policy, certificate and rotation clients, and a three-argument call enrolls a new profile.
 * Enrollment validates the origin, issuer key and token. It saves a Windows enrollment-origin
 * journal through the phases intent, csr, issued and completed. It creates a named, non-exportable
 * CNG signing key and posts its CSR with the token. It then checks the returned scope, policy and
 * certificate, installs the certificate for the current user, and writes policy, issuer and
 * profile files into a new directory.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Ralbevia.Foundation;
using CylaVan.Enroll;
using CylaVan.Windows;

internal class Program
{
    /// <summary>
    /// Verbs match exactly. An unknown verb with two arguments falls through to the usage message
    /// and exit code 2.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "compact")
            return QueueCompactionClient.Run(args[1]);
        if (args.Length == 2 && args[0] == "migrate-storage")
            return QueueCompactionClient.Run(args[1], true);
        if (args.Length == 2 && args[0] == "report-status")
            return await QueueStatusClient.Run(args[1]);
        if (args.Length == 2 && args[0] == "retain")
            return QueueRetentionClient.Run(args[1]);
        if (args.Length == 2 && args[0] == "drain")
            return await QueueDrainClient.Run(args[1]);
        if (args.Length == 2 && args[0] == "policy")
            return await PolicyUpdateClient.Run(args[1]);
        if (args.Length == 2 && args[0] == "renew")
            return await CertificateRenewalClient.Run(args[1]);
        if (args.Length == 2 && args[0] == "rotate-cancel")
            return await KeyRotationClient.Run(args[1], true);
        if (args.Length == 2 && args[0] == "rotate")
            return await KeyRotationClient.Run(args[1], false);
        if (args.Length != 3)
        {
            Console.Error.WriteLine("Usage: CylaVan.Enroll https://host:port issuer-public.pem new-profile-directory");
            return 2;
        }
        // Disposed in finally. Disposing the handle does not delete the persisted named key, which
        // is why the failure message says the key remains.
        CngKey? persistedKey = null;
        var originSaved = false;
        try
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            if (!Uri.TryCreate(args[0], UriKind.Absolute, out var origin)
                || origin.Scheme != "https" || origin.UserInfo.Length != 0
                || origin.Query.Length != 0 || origin.Fragment.Length != 0
                || origin.AbsolutePath != "/")
                throw new InvalidOperationException();
            var destination = Path.GetFullPath(args[2]);
            // An existing file or directory at the destination stops enrollment before the token
            // is read.
            if (Directory.Exists(destination) || File.Exists(destination)) throw new InvalidOperationException();
            var issuerPath = Path.GetFullPath(args[1]);
            if (new FileInfo(issuerPath).Length > 16_384)
                throw new InvalidOperationException();
            var issuerPem = File.ReadAllText(issuerPath);
            // Only public key material is accepted; ImportFromPem then throws if the PEM holds no
            // importable key.
            if (issuerPem.Contains("PRIVATE KEY", StringComparison.Ordinal)) throw new InvalidOperationException();
            using var issuer = ECDsa.Create();
            issuer.ImportFromPem(issuerPem);
            Console.Error.Write("Jednokratni upisni token: ");
            var secret = new StringBuilder();
            // Stops after 201 characters, so the length check below rejects an overlong token.
            // Redirected input is read up to newline or end of stream, with carriage returns
            // dropped. Console keys are not echoed, and Backspace removes the last character.
            while (secret.Length <= 200)
            {
                if (Console.IsInputRedirected)
                {
                    var read = Console.Read();
                    if (read == -1 || read == '\n') break;
                    if (read != '\r') secret.Append((char)read);
                    continue;
                }
                var key = Console.ReadKey(intercept: true);
                if (key.Key == ConsoleKey.Enter) break;
                if (key.Key == ConsoleKey.Backspace)
                {
                    if (secret.Length > 0) secret.Length--;
                    continue;
                }
                secret.Append(key.KeyChar);
            }
            Console.Error.WriteLine();
            var token = secret.ToString();
            secret.Clear();
            // The token needs exactly four dot-separated parts. The first two must be 32-digit hex
            // GUIDs, giving the tenant and project checked against the server's scope.
            var parts = token.Split('.');
            if (token.Length > 200 || parts.Length != 4
                || !Guid.TryParseExact(parts[0], "N", out var tenant)
                || !Guid.TryParseExact(parts[1], "N", out var project))
                throw new InvalidOperationException();
            var nonce = Guid.NewGuid();
            var journal = new EnrollmentOriginRecord("ralbevia.enrollment-origin.v1", nonce, destination,
                WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException(),
                tenant, project, origin.AbsoluteUri, issuerPem, "RALBEVIA-" + nonce.ToString("N"),
                DateTimeOffset.UtcNow, "intent", null, null);
            // Encoding once up front makes an unencodable record fail before the directory exists;
            // the buffer is wiped immediately.
            CryptographicOperations.ZeroMemory(EnrollmentOrigin.Encode(journal));
            EnrollmentOrigin.CreateWindowsDirectory(destination);
            using var initializationMutex = new FileStream(Path.Combine(destination, "enrollment-origin.lock"),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            // From here on the journal exists, so the catch switches to the operator-recovery
            // message.
            EnrollmentOrigin.SaveWindows(journal);
            originSaved = true;
            persistedKey = CngKey.Create(CngAlgorithm.ECDsaP256, journal.KeyName,
                new CngKeyCreationParameters
                {
                    Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                    KeyUsage = CngKeyUsages.Signing,
                    ExportPolicy = CngExportPolicies.None
                });
            using var device = new ECDsaCng(persistedKey);
            var csr = new CertificateRequest("CN=RALBEVIA enrollment request", device, HashAlgorithmName.SHA256)
                .CreateSigningRequestPem();
            // The CSR is journaled before the token is sent, so a failed request still leaves it
            // on record.
            journal = journal with { Phase = "csr", CsrPem = csr };
            EnrollmentOrigin.SaveWindows(journal);
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 131_072 };
            using var response = await client.PostAsJsonAsync(new Uri(origin, "/v1/enrollments/complete"),
                new { token, csrPem = csr, agentVersion = "1.0.0" });
            response.EnsureSuccessStatusCode();
            var result = JsonSerializer.Deserialize<EnrollmentOriginResult>(await response.Content.ReadAsByteArrayAsync(), PolicyVerifier.JsonOptions)
                         ?? throw new InvalidOperationException();
            if (result.Scope.TenantId != tenant || result.Scope.ProjectId != project) throw new InvalidOperationException();
            PolicyVerifier.Verify(result.Policy, issuer, result.Scope, DateTimeOffset.UtcNow);
            using var certificate = X509Certificate2.CreateFromPem(result.CertificatePem);
            using var certificateKey = certificate.GetECDsaPublicKey();
            // Comparing SubjectPublicKeyInfo bytes rejects a certificate issued for any key other
            // than the device key.
            if (certificateKey == null || !certificateKey.ExportSubjectPublicKeyInfo().SequenceEqual(device.ExportSubjectPublicKeyInfo()))
                throw new InvalidOperationException();
            // The server result is journaled before anything is installed or written.
            journal = journal with { Phase = "issued", Result = result };
            EnrollmentOrigin.SaveWindows(journal);
            using var installed = certificate.CopyWithPrivateKey(device);
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(installed);
            }
            WriteFile(Path.Combine(destination, "policy.json"), JsonSerializer.Serialize(result.Policy, PolicyVerifier.JsonOptions));
            WriteFile(Path.Combine(destination, "issuer-public.pem"), issuerPem);
            var profile = new CollectorProfile(
                "ralbevia.synthetic-lab.v1",
                result.Scope,
                "policy.json",
                "issuer-public.pem",
                installed.GetCertHashString(HashAlgorithmName.SHA256),
                result.KeyId,
                new Uri(origin, "/v1/ingest/batches").AbsoluteUri);
            WriteFile(Path.Combine(destination, "profile.json"), JsonSerializer.Serialize(profile, PolicyVerifier.JsonOptions));
            EnrollmentOrigin.SaveWindows(journal with { Phase = "completed" });
            Console.WriteLine("Uređaj je upisan. U RALBEVIA Collectoru odaberite novi profile.json; prikupljanje ostaje pauzirano.");
            return 0;
        }
        catch (Exception)
        {
            Console.Error.WriteLine(originSaved
                ? "Upis nije dovršen. Zaštićeni zapisi upisa su sačuvani; eventualno stvoreni ključ nije obrisan. Potreban je operatorski oporavak. Token nemojte ponavljati."
                : "Upis nije dovršen. Provjerite konfiguraciju; potrošeni token ne može se ponoviti.");
            return 1;
        }
        finally { persistedKey?.Dispose(); }
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark to a file that must not exist yet, flushing to disk
    /// before returning.
    /// </summary>
    internal static void WriteFile(string path, string value)
    {
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var bytes = Encoding.UTF8.GetBytes(value);
        file.Write(bytes);
        file.Flush(flushToDisk: true);
    }
}
