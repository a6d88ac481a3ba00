/*
 * Replaces a profile's active policy with a newer signed one from the ingest server, but only once
 * the local event queue has been uploaded to empty. It takes the same renew, policy-use, capture
 * and uploader locks as the drain command. It verifies the current and the downloaded document
 * against the profile's issuer and scope, drains the queue through QueueUploader, records the new
 * document in the queue, and only then swaps the policy file. Exit codes are 0 for applied, 3 when
 * the server asks for a later retry, and 1 otherwise.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;

/// <summary>Downloads a newer same-scope policy, drains old-epoch events, and replaces it behind the policy lock.</summary>
internal static class PolicyUpdateClient
{
    internal static async Task<int> Run(string path)
    {
        // Set once the queue has recorded the new document; after that a failure can leave the
        // queue and the policy file disagreeing, so the catch prints the rerun message.
        var floorRecorded = false;
        try
        {
            // All locks here are FileShare.None streams, so if another process holds one, the
            // constructor throws and the command exits with 1.
            using var ownerLock = new FileStream(Path.GetFullPath(path) + ".renew.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var profilePath = Path.GetFullPath(path);
            var profile = CollectorProfile.Load(profilePath);
            var activePolicyPath = profile.PolicyPath;
            using var useLock = new FileStream(activePolicyPath + ".use.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            RotationBarrier.RequireClear(profile);
            var directory = UserStorage.DirectoryFor(profile.Scope);
            var queueDirectory = Path.GetDirectoryName(directory)!;
            // Refuses when any sibling directory under the same parent holds a queue.db, because
            // only this directory's queue is drained below.
            if (Directory.EnumerateDirectories(queueDirectory)
                .Any(other => !string.Equals(other, directory, StringComparison.OrdinalIgnoreCase)
                              && File.Exists(Path.Combine(other, "queue.db"))))
            {
                throw new ContractException("policy_other_session_queue");
            }
            using var captureLock = new FileStream(Path.Combine(directory, "capture.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            using var uploaderLock = new FileStream(Path.Combine(directory, "uploader.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            using var issuer = profile.OpenIssuer();
            var current = PolicyVerifier.VerifyDocument(profile.ReadPolicy(), issuer, profile.Scope);
            using var certificate = profile.OpenClientCertificate();
            using var key = certificate.GetECDsaPrivateKey() ?? throw new ContractException("source_key");
            using var handler = new HttpClientHandler();
            handler.AllowAutoRedirect = false;
            handler.ClientCertificates.Add(certificate);
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 65536 };
            using var response = await client.GetAsync(new Uri(new Uri(profile.IngestUrl), "/v1/collector/policy"));
            response.EnsureSuccessStatusCode();
            var downloadedBytes = await response.Content.ReadAsByteArrayAsync();
            // The return value is discarded, so this line matters only when the encoder throws on
            // the downloaded text.
            CanonicalJson.Encode(Encoding.UTF8.GetString(downloadedBytes));
            var downloaded = JsonSerializer.Deserialize<SignedPolicy>(downloadedBytes, PolicyVerifier.JsonOptions) ?? throw new ContractException("invalid_policy");
            var candidate = PolicyVerifier.VerifyDocument(downloaded, issuer, profile.Scope, current.Policy.Version);
            // The same version with the same hash passes, but a different document under the
            // current version number is rejected.
            if (candidate.Policy.Version == current.Policy.Version && candidate.PolicySha256 != current.PolicySha256)
                throw new ContractException("policy_conflict");
            var queueFile = Path.Combine(directory, "queue.db");
            var userKey = UserStorage.LoadOrCreateKey(directory, profile.Scope);
            EncryptedQueue queue;
            try { queue = new EncryptedQueue(queueFile, userKey, profile.Scope); }
            finally { CryptographicOperations.ZeroMemory(userKey); }
            using (queue)
            {
                var uploader = new QueueUploader(client, new Uri(profile.IngestUrl));
                var drained = false;
                // At most 100 sends. "empty" ends the drain, and "retry" exits with 3 and leaves
                // the old policy in place. Any status other than "sent" throws. Running out of
                // attempts leaves drained false, which becomes policy_queue_gap.
                for (var attempt = 0; attempt < 100; attempt++)
                {
                    var result = await uploader.SendOnce(queue, profile.SourceKeyId, key, DateTimeOffset.UtcNow);
                    if (result.Status == "empty") { drained = true; break; }
                    if (result.Status == "retry")
                    {
                        Console.Error.WriteLine($"Red još nije potvrđen. Pričekajte najmanje {Math.Ceiling(result.RetryAfter.TotalSeconds)} sekundi prije ponovnog pokušaja; politika nije primijenjena.");
                        return 3;
                    }
                    if (result.Status != "sent") throw new ContractException("policy_queue_pending");
                }
                if (!drained || queue.UnreportedExpiredCount != 0) throw new ContractException("policy_queue_gap");
                var now = DateTimeOffset.UtcNow;
                // The candidate must be live after the drain: IssuedAt <= now < min(ValidUntil,
                // LeaseUntil).
                if (now < candidate.Policy.IssuedAt || now >= candidate.Policy.ValidUntil || now >= candidate.Policy.LeaseUntil)
                    throw new ContractException("policy_expired");
                var temporary = activePolicyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // WriteThrough plus Flush(true) puts the re-serialized document on disk before
                    // the queue records it and the file is swapped.
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    { output.Write(JsonSerializer.SerializeToUtf8Bytes(downloaded, PolicyVerifier.JsonOptions)); output.Flush(true); }
                    // The queue record comes before File.Replace; if the swap then fails,
                    // floorRecorded selects the message asking for the same command again.
                    queue.RecordPolicyDocument(downloaded, issuer);
                    floorRecorded = true;
                    File.Replace(temporary, activePolicyPath, null);
                    File.Delete(activePolicyPath + ".poll-blocked");
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            Console.WriteLine("Politika je ažurirana nakon trajnih odluka za red. Otvorite RALBEVIA Collector i pregledajte status; prikupljanje ostaje pauzirano.");
            return 0;
        }
        catch
        {
            Console.Error.WriteLine(floorRecorded
                ? "Nova verzija je zabilježena, ali zamjena datoteke nije potvrđena. Ponovite istu naredbu; ne vraćajte staru politiku ili brišite red."
                : "Politika nije primijenjena. Zatvorite Collector i uploader; provjerite odobrenje, certifikat, mrežu i nepotvrđeni red. Retencijska praznina ili red druge Windows sesije zahtijevaju operatorski pregled. Ponovite nakon otklanjanja uzroka.");
            return 1;
        }
    }
}
