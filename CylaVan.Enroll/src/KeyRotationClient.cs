/*
 * Rotates a collector's client signing key with the ingest service and keeps a journal so a
 * crashed or interrupted run can pick up where it stopped. Run takes exclusive file locks and
 * checks any existing journal against the profile on disk. It then either finishes a cancellation,
 * or runs the rotation: drain the upload queue with the old key, create a non-exportable CNG key
 * and CSR, prepare with the old certificate, activate with the new one, and rewrite the profile.
 * After each step the journal is saved, encrypted with DPAPI, before the next step begins, so
 * running again resumes from the last saved state. When the run completes or cancels, the final
 * journal is archived through RotationHistory and the live journal is deleted.
 */
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Enroll;
using CylaVan.Windows;
using Ralbevia.Foundation;

internal static class KeyRotationClient
{
    /// <summary>
    /// cancel selects rotate-cancel: it requires an existing journal and either throws or ends in
    /// the cancelled return, never in activation.
    /// </summary>
    internal static async Task<int> Run(string path, bool cancel = false)
    {
        // Any exception from here on ends in the catch below with exit code 1 and leaves the
        // journal on disk for a later run; this includes a lock already held by another process.
        try
        {
            string profilePath = Path.GetFullPath(path);
            // FileShare.None makes each lock file exclusive: a second process opening the same
            // path gets an IOException. The locks are taken in a fixed order (profile, policy,
            // capture, uploader) and held until Run returns; the files themselves stay on disk.
            using var profileLock = new FileStream(profilePath + ".renew.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var original = CollectorProfile.Load(profilePath);
            using var useLock = new FileStream(original.PolicyPath + ".use.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            UninstallBarrier.RequireClear(original);
            string directory = UserStorage.DirectoryFor(original.Scope);
            // Rotation is refused when any sibling directory under the same parent, other than
            // this scope's, holds a queue.db, because only this scope's queue is drained below.
            if (Directory.EnumerateDirectories(Path.GetDirectoryName(directory)!).Any(x => x != directory && File.Exists(Path.Combine(x, "queue.db")))) throw new ContractException("rotation_other_session_queue");
            using var captureLock = new FileStream(Path.Combine(directory, "capture.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            using var uploaderLock = new FileStream(Path.Combine(directory, "uploader.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            string journalPath = RotationBarrier.PathFor(original);
            // The entropy is the SHA-256 of the full profile path, so the journal decrypts only
            // for the same user and the same resolved path; after a move, Unprotect throws and the
            // run exits with 1.
            byte[] entropy = SHA256.HashData(Encoding.UTF8.GetBytes(profilePath));
            Journal? journal = null;
            if (Path.Exists(journalPath))
            {
                // The length is checked before reading, so an oversized file is rejected without
                // being loaded.
                if (new FileInfo(journalPath).Length > RotationHistory.Maximum) throw new ContractException("rotation_journal_size");
                byte[] protectedBytes = File.ReadAllBytes(journalPath);
                byte[] plain = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
                try { journal = JsonSerializer.Deserialize<Journal>(plain, PolicyVerifier.JsonOptions) ?? throw new ContractException("rotation_journal"); }
                finally { CryptographicOperations.ZeroMemory(plain); }
                // A journal is accepted only if it names the same full path and scope and has a
                // non-empty operation id.
                if (journal.ProfilePath != profilePath || journal.Original.Scope != original.Scope || journal.OperationId == Guid.Empty) throw new ContractException("rotation_journal_binding");
                // A crash between the profile rewrite and the journal delete leaves the profile
                // already equal to Replacement(journal); that profile or the original is accepted,
                // and anything else is rejected.
                CollectorProfile expectedProfile = journal.Prepared is null ? journal.Original : Replacement(journal);
                if (original != journal.Original && original != expectedProfile) throw new ContractException("rotation_profile_changed");
            }
            if (cancel && journal is null) throw new ContractException("rotation_journal_missing");
            // A cancellation left pending by an earlier run may have lost a race with activation.
            // If the server reports an activation for the new key, the receipt is recorded and the
            // flag cleared, so this run goes on to finish the rotation instead of cancelling.
            if (journal is not null && journal.CancellationRequested && journal.Receipt is null && !cancel && journal.Prepared is not null)
            {
                var activation = await TryReadActivation(journal);
                if (activation is not null)
                {
                    journal = journal with { Receipt = activation, CancellationRequested = false };
                    Save(journalPath, journal, entropy);
                }
            }
            if (journal is not null && (cancel || journal.CancellationRequested))
            {
                // Cancelling is refused once the profile has been swapped or an activation receipt
                // exists. A receipt that still has the flag set is a cancellation receipt from an
                // earlier attempt.
                if (original != journal.Original || (journal.Receipt is not null && !journal.CancellationRequested)) throw new ContractException("rotation_already_activated");
                // The flag is saved before any network call, so a crash from here on resumes as a
                // cancellation.
                journal = journal with { CancellationRequested = true };
                Save(journalPath, journal, entropy);
                // With both a CSR and a receipt, the server has already confirmed the cancel, so
                // only the stored receipt is checked. Without a CSR, no prepare request was ever
                // sent, so no request is made.
                if (journal.CsrPem is not null && journal.Receipt is not null) DeviceRotationProof.ValidateCancellation(journal.Receipt, original.Scope, journal.OperationId, journal.Original.SourceKeyId, journal.CsrPem, journal.ExecuteBefore);
                else if (journal.CsrPem is not null)
                {
                    using var cancelCertificate = journal.Original.OpenClientCertificate();
                    using var cancelClient = Client(cancelCertificate);
                    // The cancel request is authenticated with the old certificate and repeats the
                    // source key, CSR and deadline stored in the journal.
                    using var response = await cancelClient.PostAsJsonAsync(new Uri(new Uri(original.IngestUrl), $"/v1/devices/key-rotations/{journal.OperationId}/cancel"), new
                    {
                        source_key_id = journal.Original.SourceKeyId, csr_pem = journal.CsrPem,
                        execute_before = journal.ExecuteBefore
                    });
                    // Forbidden is treated as a possible activation only on a resumed cancellation
                    // that is not rotate-cancel and has a prepared certificate. In every other
                    // case Read throws on a non-success status.
                    if (response.StatusCode != HttpStatusCode.Forbidden || cancel || journal.Prepared is null)
                    {
                        var cancelled = await Read(response);
                        DeviceRotationProof.ValidateCancellation(cancelled, original.Scope, journal.OperationId, journal.Original.SourceKeyId, journal.CsrPem, journal.ExecuteBefore);
                        journal = journal with { Receipt = cancelled };
                        Save(journalPath, journal, entropy);
                    }
                    else
                    {
                        // The activation is fetched over TLS with the new key and certificate. On
                        // success the cancellation flag is cleared and the run falls through to
                        // finishing the rotation.
                        using var cngKey = CngKey.Open("RALBEVIA-rotation-" + journal.OperationId.ToString("N"), CngProvider.MicrosoftSoftwareKeyStorageProvider);
                        using var ecdsa = new ECDsaCng(cngKey);
                        using var publicCertificate = X509Certificate2.CreateFromPem(journal.Prepared.CertificatePem);
                        using var certificate = publicCertificate.CopyWithPrivateKey(ecdsa);
                        using var tlsClient = Client(certificate);
                        using var completed = await tlsClient.GetAsync(new Uri(new Uri(original.IngestUrl),
                            $"/v1/devices/key-rotations/{journal.OperationId}/activation"));
                        var receipt = await Read(completed);
                        DeviceRotationProof.ValidateReceipt(receipt, journal.Prepared);
                        journal = journal with { Receipt = receipt, CancellationRequested = false };
                        Save(journalPath, journal, entropy);
                    }
                }
            }
            if (journal is not null && journal.CancellationRequested)
            {
                // The cancelled journal is archived before the live one is deleted, so a failure
                // while archiving leaves the journal for a retry.
                PreserveFinalJournal(journalPath, journal, entropy, "cancelled");
                File.Delete(journalPath);
                Console.WriteLine("Priprema rotacije je otkazana. Profil i red nisu promijenjeni; Collector ostaje pauziran.");
                return 0;
            }
            // The queue key is zeroed as soon as the queue is opened, and also when the
            // constructor throws.
            byte[] key = UserStorage.LoadOrCreateKey(directory, original.Scope);
            EncryptedQueue queue;
            try { queue = new(Path.Combine(directory, "queue.db"), key, original.Scope); }
            finally { CryptographicOperations.ZeroMemory(key); }
            using (queue)
            {
                // No journal means a fresh rotation: the queue is drained with the old key before
                // any journal or new key exists.
                if (journal is null)
                {
                    RotationBarrier.RequireClear(original);
                    using var currentCertificate = original.OpenClientCertificate();
                    using var currentKey = currentCertificate.GetECDsaPrivateKey() ?? throw new ContractException("source_key");
                    using var currentClient = Client(currentCertificate);
                    var uploader = new QueueUploader(currentClient, new Uri(original.IngestUrl));
                    bool drained = false;
                    // At most 100 SendOnce calls are made. 'empty' ends the loop as drained,
                    // 'retry' exits with code 3, 'sent' continues, and any other status throws.
                    // One hundred 'sent' results in a row end in rotation_drain_limit.
                    for (int i = 0; i < 100; i++)
                    {
                        var result = await uploader.SendOnce(queue, original.SourceKeyId, currentKey, DateTimeOffset.UtcNow);
                        if (result.Status == "empty") { drained = true; break; }
                        if (result.Status == "retry")
                        {
                            // The wait is rounded up to whole seconds; for example, a RetryAfter
                            // of 12.3 s prints 13.
                            await Console.Error.WriteLineAsync($"Pražnjenje nije dovršeno; ponovite rotate nakon najmanje {Math.Ceiling(result.RetryAfter.TotalSeconds)} sekundi.");
                            return 3;
                        }
                        if (result.Status != "sent") throw new ContractException("rotation_drain_blocked");
                    }
                    if (!drained) throw new ContractException("rotation_drain_limit");
                    queue.RequireDrainedForRotation();
                    // ExecuteBefore is now plus 30 minutes, capped at 5 seconds before the old
                    // certificate expires. Example: with 10 minutes of validity left, the cap
                    // gives about now + 9:55; with 50 seconds left, the result is under now + 1
                    // minute and the rotation is refused.
                    var requested = DateTimeOffset.UtcNow.AddMinutes(30);
                    var parentLimit = new DateTimeOffset(currentCertificate.NotAfter.ToUniversalTime()).AddSeconds(-5);
                    if (requested > parentLimit) requested = parentLimit;
                    // A tick is 100 ns, so removing Ticks % 10 truncates the time to whole
                    // microseconds, and the offset is fixed to UTC.
                    requested = new DateTimeOffset(requested.Ticks - (requested.Ticks % 10), TimeSpan.Zero);
                    if (requested <= DateTimeOffset.UtcNow.AddMinutes(1)) throw new ContractException("rotation_parent_expiring");
                    // The journal is saved before the key is created, so the operation id that
                    // names the key survives a crash.
                    journal = new Journal(profilePath, original, Guid.NewGuid(), requested);
                    Save(journalPath, journal, entropy);
                }
                // Checked again on every run, including resumed runs that skipped the drain.
                queue.RequireDrainedForRotation();
                // The CNG key is persisted under a name built from the operation id ('N' gives 32
                // hex digits without hyphens). Later runs and TryReadActivation reopen it by that
                // name.
                string keyName = "RALBEVIA-rotation-" + journal.OperationId.ToString("N");
                bool keyExists = CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
                // Once a CSR is recorded, its private key must be the persisted one. A lost key
                // cannot be recreated to match, so the run stops.
                if (!keyExists && journal.CsrPem is not null) throw new ContractException("rotation_key_missing");
                using var cng = keyExists
                    ? CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider)
                    : CngKey.Create(CngAlgorithm.ECDsaP256, keyName, new CngKeyCreationParameters
                    {
                        Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                        KeyUsage = CngKeyUsages.Signing,
                        ExportPolicy = CngExportPolicies.None
                    });
                // This check also covers a key that was opened rather than created, so an existing
                // key of that name that allows export is rejected.
                if (cng.ExportPolicy != CngExportPolicies.None) throw new ContractException("rotation_key_exportable");
                using var ecdsa = new ECDsaCng(cng);
                // The CSR is generated once and saved; later runs reuse the stored PEM.
                if (journal.CsrPem is null)
                {
                    string csr = new CertificateRequest("CN=RALBEVIA key rotation", ecdsa,
                        HashAlgorithmName.SHA256).CreateSigningRequestPem();
                    journal = journal with { CsrPem = csr };
                    Save(journalPath, journal, entropy);
                }
                // The stored CSR must carry the same public key as the CNG key; the
                // SubjectPublicKeyInfo bytes are compared.
                var csrParsed = CertificateRequest.LoadSigningRequestPem(journal.CsrPem, HashAlgorithmName.SHA256);
                if (!csrParsed.PublicKey.ExportSubjectPublicKeyInfo().SequenceEqual(ecdsa.ExportSubjectPublicKeyInfo()))
                    throw new ContractException("rotation_csr_key");
                // Prepare is sent with the old certificate. The response is checked against the
                // scope, operation, source key, deadline and new key before it is saved.
                if (journal.Prepared is null)
                {
                    using var parentCertificate = journal.Original.OpenClientCertificate();
                    using var parentClient = Client(parentCertificate);
                    var prepareRequest = new { operation_id = journal.OperationId, source_key_id = journal.Original.SourceKeyId, csr_pem = journal.CsrPem, execute_before = journal.ExecuteBefore, prepare = true };
                    using var prepared = await parentClient.PostAsJsonAsync(new Uri(new Uri(original.IngestUrl), "/v1/devices/key-rotations"), prepareRequest);
                    var preparedNode = await Read(prepared);
                    var preparedMessage = JsonSerializer.Deserialize<DeviceRotationPrepared>(preparedNode, PolicyVerifier.JsonOptions) ?? throw new ContractException("rotation_response");
                    DeviceRotationProof.ValidatePrepared(preparedMessage, original.Scope, journal.OperationId, journal.Original.SourceKeyId, journal.ExecuteBefore, ecdsa);
                    journal = journal with { Prepared = preparedMessage }; Save(journalPath, journal, entropy);
                }
                // Checked again on every run, so a prepared message loaded from the journal gets
                // the same checks as a fresh one.
                DeviceRotationProof.ValidatePrepared(journal.Prepared, original.Scope, journal.OperationId, journal.Original.SourceKeyId, journal.ExecuteBefore, ecdsa);
                using var publicCertificate = X509Certificate2.CreateFromPem(journal.Prepared.CertificatePem);
                using var certificate = publicCertificate.CopyWithPrivateKey(ecdsa);
                if (journal.Receipt is null)
                {
                    // The new certificate and its key are added to the current user's personal
                    // store before activation, and the activation request is authenticated with
                    // that new certificate.
                    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                    using var tlsClient = Client(certificate);
                    using var activated = await tlsClient.PostAsJsonAsync(new Uri(new Uri(original.IngestUrl), $"/v1/devices/key-rotations/{journal.OperationId}/activate"), new { });
                    var receipt = await Read(activated);
                    DeviceRotationProof.ValidateReceipt(receipt, journal.Prepared);
                    journal = journal with { Receipt = receipt }; Save(journalPath, journal, entropy);
                }
                // Replacement must equal the expectedProfile that a later resume compares the
                // loaded profile against, or that run rejects the profile.
                var updated = Replacement(journal);
                // The profile is written atomically and read back. Record equality with the
                // expected replacement confirms the write before the journal is archived and
                // deleted.
                WriteAtomic(profilePath, JsonSerializer.SerializeToUtf8Bytes(updated, PolicyVerifier.JsonOptions));
                if (CollectorProfile.Load(profilePath) != updated) throw new ContractException("rotation_profile_verify");
                PreserveFinalJournal(journalPath, journal, entropy, "completed");
                // The active-key marker beside the policy is written only after the completed
                // journal is archived, and the live journal is deleted last.
                WriteAtomic(original.PolicyPath + ".active-key", Encoding.UTF8.GetBytes(updated.SourceKeyId));
                File.Delete(journalPath);
            }
            Console.WriteLine("Ključ je rotiran i profil ažuriran. Ponovno otvorite RALBEVIA Collector; prikupljanje ostaje pauzirano.");
            return 0;
        }
        catch
        {
            // Every failure ends here with exit code 1. The journal is not removed, so the next
            // rotate or rotate-cancel resumes from its last saved step.
            await Console.Error.WriteLineAsync("Rotacija nije dovršena. Zatvorite Collector i ponovite rotate s istim profilom. Trajni zapis blokira snimanje do oporavka; ne brišite zapis ili CNG ključeve. Za neaktiviranu pripremu koristite rotate-cancel; opoziv ili nedostupan stari identitet zahtijevaju operatorski oporavak.");
            return 1;
        }
    }

    /// <summary>
    /// Checks for a finished activation using the new key. A non-success status or any of the
    /// listed exception types returns null; other exceptions propagate to Run's catch.
    /// </summary>
    private static async Task<JsonObject?> TryReadActivation(Journal journal)
    {
        try
        {
            using var cng = CngKey.Open("RALBEVIA-rotation-" + journal.OperationId.ToString("N"), CngProvider.MicrosoftSoftwareKeyStorageProvider);
            using var key = new ECDsaCng(cng);
            using var publicCertificate = X509Certificate2.CreateFromPem(journal.Prepared!.CertificatePem);
            using var certificate = publicCertificate.CopyWithPrivateKey(key);
            using var client = Client(certificate);
            using var response = await client.GetAsync(new Uri(new Uri(journal.Original.IngestUrl),
                $"/v1/devices/key-rotations/{journal.OperationId}/activation"));
            if (!response.IsSuccessStatusCode) return null;
            var receipt = await Read(response);
            DeviceRotationProof.ValidateReceipt(receipt, journal.Prepared);
            return receipt;
        }
        catch (Exception ex) when (ex is CryptographicException or HttpRequestException or TaskCanceledException or ContractException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the post-rotation profile from the original by swapping in the prepared key id and
    /// the SHA-256 hex thumbprint of the new certificate. It depends only on the journal, so the
    /// resume check and the final profile write compute the same value.
    /// </summary>
    private static CollectorProfile Replacement(Journal journal)
    {
        using var certificate = X509Certificate2.CreateFromPem(journal.Prepared!.CertificatePem);
        return journal.Original with { SourceKeyId = journal.Prepared.KeyId,
            ClientCertificateSha256 = certificate.GetCertHashString(HashAlgorithmName.SHA256) };
    }

    /// <summary>
    /// Each request in this class uses a client from here. Redirects are not followed, the given
    /// certificate is offered for mutual TLS, and the handler is disposed with the client. Requests
    /// time out after 30 seconds, and a buffered response body over 128 KiB fails the read.
    /// </summary>
    private static HttpClient Client(X509Certificate2 certificate)
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        handler.ClientCertificates.Add(certificate);
        return new HttpClient(handler, true)
        {
            Timeout = TimeSpan.FromSeconds(30),
            MaxResponseContentBufferSize = 128 * 1024
        };
    }

    private static async Task<JsonObject> Read(HttpResponseMessage response)
    {
        // Any non-2xx status throws HttpRequestException here, before the body is read.
        response.EnsureSuccessStatusCode();
        string text = await response.Content.ReadAsStringAsync();
        // The encoded result is discarded; the call only serves as a gate on the raw text before
        // parsing.
        CanonicalJson.Encode(text);
        // A top-level JSON array, primitive or null is rejected as rotation_response.
        return JsonNode.Parse(text) as JsonObject ?? throw new ContractException("rotation_response");
    }

    /// <summary>
    /// Archives the final journal in two passes. In the first, each earlier ciphertext that
    /// RotationHistory hands to the callback is decrypted and checked for its binding and for a
    /// state that fits the outcome, and all of them must reduce to identical canonical bytes. In
    /// the second, the live journal file is preserved, any ciphertext seen must match the in-memory
    /// journal's canonical form, and the result is written next to the journal.
    /// </summary>
    private static void PreserveFinalJournal(string path, Journal journal, byte[] entropy, string outcome)
    {
        // Shared by all callback calls: the first canonical form is stored here, and later ones
        // must match it byte for byte.
        byte[]? previousCanonical = null;
        try
        {
            RotationHistory.PreserveLatest(path, outcome, ciphertext =>
            {
                byte[] plain = ProtectedData.Unprotect(ciphertext, entropy, DataProtectionScope.CurrentUser);
                try
                {
                    var parsed = JsonSerializer.Deserialize<Journal>(plain, PolicyVerifier.JsonOptions)
                        ?? throw new ContractException("rotation_history_journal");
                    if (parsed.ProfilePath != journal.ProfilePath || parsed.Original.Scope != journal.Original.Scope || parsed.OperationId == Guid.Empty)
                        throw new ContractException("rotation_history_binding");
                    // A completed journal needs a prepared message and a valid activation receipt,
                    // and no cancellation flag.
                    if (outcome == "completed")
                    {
                        if (parsed.CancellationRequested || parsed.Prepared is null || parsed.Receipt is null)
                            throw new ContractException("rotation_history_outcome");
                        DeviceRotationProof.ValidateReceipt(parsed.Receipt, parsed.Prepared);
                    }
                    else
                    {
                        // A cancelled journal needs the flag. With a CSR it also needs a valid
                        // cancellation receipt; without one it must have neither a prepared
                        // message nor a receipt.
                        if (!parsed.CancellationRequested)
                            throw new ContractException("rotation_history_outcome");
                        if (parsed.CsrPem is not null)
                        {
                            if (parsed.Receipt is null)
                                throw new ContractException("rotation_history_outcome");
                            DeviceRotationProof.ValidateCancellation(parsed.Receipt, parsed.Original.Scope, parsed.OperationId,
                                parsed.Original.SourceKeyId, parsed.CsrPem, parsed.ExecuteBefore);
                        }
                        else if (parsed.Prepared is not null || parsed.Receipt is not null)
                            throw new ContractException("rotation_history_outcome");
                    }
                    byte[] canonical = CanonicalJson.Encode(JsonSerializer.Serialize(parsed, PolicyVerifier.JsonOptions));
                    try
                    {
                        // ToArray makes a copy, so zeroing canonical below does not wipe the
                        // stored first value.
                        if (previousCanonical is null) previousCanonical = canonical.ToArray();
                        else if (!canonical.AsSpan().SequenceEqual(previousCanonical))
                            throw new ContractException("rotation_history_conflict");
                    }
                    finally { CryptographicOperations.ZeroMemory(canonical); }
                    return parsed.OperationId;
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
            });
        }
        finally
        {
            if (previousCanonical is not null) CryptographicOperations.ZeroMemory(previousCanonical);
        }
        byte[] expected = CanonicalJson.Encode(JsonSerializer.Serialize(journal, PolicyVerifier.JsonOptions));
        try
        {
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // An empty file or one larger than RotationHistory.Maximum is refused. The checked
            // cast throws instead of wrapping if the length exceeds int.
            if (source.Length is <= 0 or > RotationHistory.Maximum) throw new ContractException("rotation_journal_size");
            var current = new byte[checked((int)source.Length)];
            source.ReadExactly(current);
            byte[] final = RotationHistory.Preserve(path, journal.OperationId, outcome, current, ciphertext =>
            {
                byte[] plain = ProtectedData.Unprotect(ciphertext, entropy, DataProtectionScope.CurrentUser);
                try
                {
                    var parsed = JsonSerializer.Deserialize<Journal>(plain, PolicyVerifier.JsonOptions) ?? throw new ContractException("rotation_history_journal");
                    byte[] canonical = CanonicalJson.Encode(JsonSerializer.Serialize(parsed, PolicyVerifier.JsonOptions));
                    try { if (!canonical.AsSpan().SequenceEqual(expected)) throw new ContractException("rotation_history_conflict"); }
                    finally { CryptographicOperations.ZeroMemory(canonical); }
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
            });
            // The preserved bytes go to a sibling file named after the outcome, such as the
            // journal path plus '.completed'.
            WriteAtomic(path + "." + outcome, final);
        }
        finally { CryptographicOperations.ZeroMemory(expected); }
    }

    /// <summary>
    /// Each step's result is added with a with-expression and saved, in the order CsrPem, Prepared,
    /// Receipt. Receipt holds an activation receipt or a cancellation receipt depending on
    /// CancellationRequested.
    /// </summary>
    private sealed record Journal(string ProfilePath, CollectorProfile Original, Guid OperationId, DateTimeOffset ExecuteBefore,
        string? CsrPem = null, DeviceRotationPrepared? Prepared = null, JsonObject? Receipt = null, bool CancellationRequested = false);

    /// <summary>
    /// Stores the journal as DPAPI ciphertext for the current user with the path-derived entropy.
    /// The plaintext JSON is zeroed even if the write fails.
    /// </summary>
    private static void Save(string path, Journal journal, byte[] entropy)
    {
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(journal, PolicyVerifier.JsonOptions);
        try { WriteAtomic(path, ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target, flushes it through to disk, and then
    /// puts it in place with File.Replace, or File.Move when no target exists yet. The temp file is
    /// deleted if anything fails before the swap.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(bytes); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
