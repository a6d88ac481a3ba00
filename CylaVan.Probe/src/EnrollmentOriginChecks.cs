/*
 * Runs a self-test of the enrollment-origin checkpoint code against real P-256 keys, a real CSR
 * and self-signed certificate, files in a fresh temporary directory, and a child process. It
 * builds one intent record and derives the csr, issued and completed stages from it with `with`.
 * It confirms that each valid stage encodes and that single-member corruptions of each stage are
 * refused. It then checks that `EnrollmentOrigin.Publish` writes one file per phase that cannot be
 * replaced, that a published intent survives the child's exit, and, off Windows, that symlinked
 * directories and the Windows-only entry points are refused.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CylaVan.Enroll;
using Ralbevia.Foundation;

static class EnrollmentOriginChecks
{
    /// <summary>
    /// Returns the summary object only when every check passes. The first failed check throws an
    /// Exception carrying that check's name, after the finally block has deleted the temporary
    /// root.
    /// </summary>
    internal static object Run()
    {
        var checks = new List<string>();
        // A new Guid per run keeps runs apart. The path is absolute, so it can serve as the
        // record's Directory, where a relative value must be refused.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-enrollment-origin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // A name is recorded only after the condition holds. Repeated names are kept, so the final
        // Checks value counts passes, not distinct names.
        void Check(bool ok, string name) { if (!ok) throw new Exception(name); checks.Add(name); }
        // Passes only when the action throws one of the five listed types. Returning normally
        // fails the check, and any other exception type escapes the filter and also fails the run.
        void Deny(Action action, string name)
        {
            try { action(); }
            catch (Exception exception) when (exception is InvalidDataException or IOException
                or CryptographicException or ContractException or ArgumentException) { checks.Add(name); return; }
            throw new Exception(name);
        }
        // The finally block removes the root together with the crash directory and symlink made
        // under it, whether the checks pass or throw.
        try
        {
        // `key` is the issuer: its public half goes into the record and it signs the policy.
        // `request` is the device key behind both the CSR and the certificate.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var request = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var operation = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Intent phase: CsrPem and Result are null. Every later stage is a copy of this record.
        var intent = new EnrollmentOriginRecord("ralbevia.enrollment-origin.v1", operation, root,
            "S-1-5-21-101-102-103-1001", scope.TenantId, scope.ProjectId, "https://ralbevia.example/",
            key.ExportSubjectPublicKeyInfoPem(), "RALBEVIA-" + operation.ToString("N"), now, "intent", null, null);
        var intentBytes = EnrollmentOrigin.Encode(intent);
        var intentText = Encoding.UTF8.GetString(intentBytes);
        // Uses record value equality, so every member must survive the JSON roundtrip unchanged.
        Check(JsonSerializer.Deserialize<EnrollmentOriginRecord>(intentBytes, PolicyVerifier.JsonOptions) == intent,
            "actual producer record roundtrip");
        Check(!intentText.Contains("token", StringComparison.OrdinalIgnoreCase)
            && !intentText.Contains("PRIVATE KEY", StringComparison.Ordinal),
            "intent contains neither token nor private key");
        // The key name derives from the operation id, for example "RALBEVIA-" followed by the 32 hex
        // digits of the Guid. That makes it known before the key itself is created.
        Check(intent.KeyName == "RALBEVIA-" + intent.OperationId.ToString("N"),
            "key name bound before key creation");
        // The CSR is signed by `request`, the same key the certificate below is built on.
        var csr = new CertificateRequest("CN=RALBEVIA enrollment request", request,
            HashAlgorithmName.SHA256).CreateSigningRequestPem();
        var requested = intent with { Phase = "csr", CsrPem = csr };
        // Only requires that encoding does not throw and that the output grew past the intent's
        // size. The content is not compared.
        Check(EnrollmentOrigin.Encode(requested).Length > intentBytes.Length,
            "actual signed P256 CSR accepted");
        // The policy's times run from one minute before now to one hour after, it lists every
        // DayOfWeek value, and it is signed with `key`, whose public half is the record's
        // IssuerPem.
        var policy = PolicyVerifier.Sign(new P1Policy(scope, "1.0.0", now.AddMinutes(-1), now.AddMinutes(-1),
            now.AddHours(1), now.AddHours(1), "UTC", 0, 24, Enum.GetValues<DayOfWeek>().ToImmutableArray(),
            "ralbevia.lab", ImmutableArray.Create("order.save"), Guid.NewGuid(), new string('a', 64), "P1"), key);
        // Self-signing with `request` makes the certificate's public key match the CSR. The
        // foreign certificate below breaks exactly that link.
        using var certificate = new CertificateRequest("CN=RALBEVIA enrollment request", request,
            HashAlgorithmName.SHA256).CreateSelfSigned(now.AddMinutes(-1), now.AddHours(1));
        var result = new EnrollmentOriginResult(scope, certificate.ExportCertificatePem(), "device.test", policy);
        var issued = requested with { Phase = "issued", Result = result };
        Check(EnrollmentOrigin.Encode(issued).Length > intentBytes.Length,
            "verified P1 and matching certificate checkpoint accepted");
        // The completed phase keeps the issued Result unchanged.
        Check(EnrollmentOrigin.Encode(issued with { Phase = "completed" }).Length > intentBytes.Length,
            "completion preserves verified public result");
        // Each variant changes one member or one phase pairing: an intent carrying a CSR or
        // Result, a csr phase without a CSR, a csr stage carrying a Result, and an issued stage
        // with no Result. All report under one shared name.
        foreach (var wrong in new[]
        {
            intent with { Protocol = "other" },
            intent with { OperationId = Guid.Empty },
            intent with { TenantId = Guid.Empty },
            intent with { ProjectId = Guid.Empty },
            intent with { Directory = "relative" },
            intent with { OwnerSid = "" },
            intent with { KeyName = "RALBEVIA-other" },
            intent with { CreatedUtc = default },
            intent with { CreatedUtc = now.ToOffset(TimeSpan.FromHours(1)) },
            intent with { Origin = "http://ralbevia.example/" },
            intent with { Origin = "https://user@ralbevia.example/" },
            intent with { Origin = "https://ralbevia.example/?token=x" },
            intent with { Origin = "https://ralbevia.example/#x" },
            intent with { Origin = "https://ralbevia.example/other" },
            intent with { IssuerPem = key.ExportECPrivateKeyPem() },
            intent with { Phase = "unknown" },
            intent with { CsrPem = csr },
            intent with { Result = result },
            intent with { Phase = "csr" },
            requested with { Result = result },
            issued with { Result = null }
        })
            Deny(() => EnrollmentOrigin.Encode(wrong), "malformed binding or phase denied");
        // One P-384 key drives both the issuer-curve check and the CSR-curve check.
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        Deny(() => EnrollmentOrigin.Encode(intent with { IssuerPem = p384.ExportSubjectPublicKeyInfoPem() }),
            "non-P256 issuer denied");
        Deny(() => EnrollmentOrigin.Encode(requested with { CsrPem = "invalid CSR" }), "invalid CSR denied");
        Deny(() => EnrollmentOrigin.Encode(requested with
        {
            CsrPem = new CertificateRequest("CN=x", p384, HashAlgorithmName.SHA384).CreateSigningRequestPem()
        }), "non-P256 CSR denied");
        // Only the result's tenant changes, so the record's TenantId and the response's tenant
        // disagree.
        Deny(() => EnrollmentOrigin.Encode(issued with
        {
            Result = result with { Scope = scope with { TenantId = Guid.NewGuid() } }
        }), "response tenant mismatch denied");
        Deny(() => EnrollmentOrigin.Encode(issued with { Result = result with { KeyId = "" } }),
            "empty remote key id denied");
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var foreignCert = new CertificateRequest("CN=x", foreign, HashAlgorithmName.SHA256)
            .CreateSelfSigned(now.AddMinutes(-1), now.AddHours(1));
        Deny(() => EnrollmentOrigin.Encode(issued with
        {
            Result = result with { CertificatePem = foreignCert.ExportCertificatePem() }
        }), "certificate with different actual public key denied");
        // The policy stays signed by `key` while IssuerPem names another key, so the signature
        // cannot verify against the stated issuer.
        Deny(() => EnrollmentOrigin.Encode(issued with { IssuerPem = foreign.ExportSubjectPublicKeyInfoPem() }),
            "policy signature from different issuer denied");
        // The checkpoint bytes are plain UTF-8 text, so these steps exercise only file
        // publication, not protection.
        var wrapped = "SYNTHETIC PROTECTED CHECKPOINT; NOT DPAPI"u8.ToArray();
        EnrollmentOrigin.Publish(root, "intent", wrapped);
        // The expected file name follows the pattern enrollment-origin.<phase>.dpapi inside the
        // given directory.
        var path = Path.Combine(root, "enrollment-origin.intent.dpapi");
        Check(File.ReadAllBytes(path).AsSpan().SequenceEqual(wrapped), "flushed publication readback matches synthetic protected bytes");
        // A second publish of the same phase must throw, and the next check confirms the first
        // bytes are untouched.
        Deny(() => EnrollmentOrigin.Publish(root, "intent", "different"u8.ToArray()), "existing checkpoint cannot be replaced");
        Check(File.ReadAllBytes(path).AsSpan().SequenceEqual(wrapped), "conflict preserves original checkpoint");
        // Runs after both the successful and the refused publish, so neither may leave a .tmp file
        // in root.
        Check(!Directory.EnumerateFiles(root, "*.tmp").Any(), "normal and rejected publication clear temporary files");
        Deny(() => EnrollmentOrigin.Publish(root, "../other", wrapped), "publication phase traversal denied");
        Deny(() => EnrollmentOrigin.Publish(root, "csr", []), "empty protected checkpoint denied");
        Deny(() => EnrollmentOrigin.Publish(root, "csr", new byte[262145]),
            "oversize protected checkpoint denied");
        // The child runs the same program with a flag and its own directory. When hosted by
        // dotnet, ProcessPath is the host, so the assembly path must come first.
        var crash = Path.Combine(root, "crash");
        Directory.CreateDirectory(crash);
        var child = new ProcessStartInfo(Environment.ProcessPath!)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet")
            child.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
        child.ArgumentList.Add("--enrollment-origin-crash");
        child.ArgumentList.Add(crash);
        using (var process = Process.Start(child) ?? throw new Exception("child"))
        {
            // Waits up to 30 seconds, then kills the whole process tree before failing.
            if (!process.WaitForExit(30000)) { process.Kill(true); throw new Exception("child timeout"); }
            // The run requires the child to end with exit code 79 after its intent is published.
            Check(process.ExitCode == 79, "actual child exits after durable intent publication");
        }
        Check(File.ReadAllBytes(Path.Combine(crash, "enrollment-origin.intent.dpapi")).AsSpan()
            .SequenceEqual(wrapped), "process exit preserves published intent");
        // Only the intent file may exist in the crash directory, with no csr checkpoint.
        Check(!File.Exists(Path.Combine(crash, "enrollment-origin.csr.dpapi")),
            "intent alone never asserts key or CSR exists");
        // Runs only off Windows, where symlink creation needs no privilege and the Windows-only
        // calls must refuse.
        if (!OperatingSystem.IsWindows())
        {
            var link = Path.Combine(root, "linked");
            // The link points at a real directory, yet Publish must refuse it. Directory.Delete
            // then removes just the link.
            Directory.CreateSymbolicLink(link, crash);
            Deny(() => EnrollmentOrigin.Publish(link, "csr", wrapped),
                "symlink directory denied before publication");
            Directory.Delete(link);
            // Passing null means a PlatformNotSupportedException counts only if it is thrown
            // before the argument is used. Any other exception fails the run.
            try { EnrollmentOrigin.SaveWindows(null!); throw new Exception("guard"); }
            catch (PlatformNotSupportedException) { checks.Add("native DPAPI guard before input access or I/O"); }
            try { EnrollmentOrigin.CreateWindowsDirectory(Path.Combine(root, "native")); throw new Exception("guard"); }
            catch (PlatformNotSupportedException) { checks.Add("private Windows directory guard before I/O"); }
            // Confirms the refused call created nothing on disk.
            Check(!Directory.Exists(Path.Combine(root, "native")), "Linux native denial creates no directory");
        }
        // Every value here is fixed text except Checks, the number of passes recorded.
        return new
        {
            Outcome = "ENROLLMENT_ORIGIN_PRODUCER_COMPONENT_PASS",
            Checks = checks.Count,
            WindowsDevice = "ACTUAL_P256_CSR_X509_SIGNED_P1",
            CrashAndPublication = "ACTUAL_FILES_AND_CHILD_EXIT_79_SYNTHETIC_PROTECTED_BYTES",
            ServerCertificate = "NOT_RUN",
            ServerOriginCallFlow = "NOT_RUN",
            ProtectedPeTransfer = "NOT_IMPLEMENTED",
            RuntimeIntegration = "NOT_GRANTED"
        };
        }
        finally { Directory.Delete(root, true); }
    }
}
