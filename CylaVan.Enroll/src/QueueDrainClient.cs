/*
 * Uploads one enrolled profile's queue until the server reports it empty, then requires the queue
 * to be drained for rotation. Locks follow the same order as the policy update: renew lock,
 * policy-use lock, rotation barrier, then the capture and uploader locks in the queue directory.
 * Exit code 0 means empty and confirmed, 3 means a server retry or the attempt limit, and 1 any
 * other failure, with the queue left on disk.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CylaVan.Windows;
using Ralbevia.Foundation;

/// <summary>Drains the session queue of one already enrolled profile and confirms it is empty for rotation.</summary>
internal static class QueueDrainClient
{
    internal static async Task<int> Run(string path)
    {
        try
        {
            using var ownerLock = new FileStream(Path.GetFullPath(path) + ".renew.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var profilePath = Path.GetFullPath(path);
            var profile = CollectorProfile.Load(profilePath);
            using var useLock = new FileStream(profile.PolicyPath + ".use.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            RotationBarrier.RequireClear(profile);
            var directory = UserStorage.DirectoryFor(profile.Scope);
            using var captureLock = new FileStream(Path.Combine(directory, "capture.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            using var uploaderLock = new FileStream(Path.Combine(directory, "uploader.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // This path may create the user key. The raw bytes are wiped whether the queue
            // constructor returns or throws.
            var userKey = UserStorage.LoadOrCreateKey(directory, profile.Scope);
            EncryptedQueue queue;
            try { queue = new EncryptedQueue(Path.Combine(directory, "queue.db"), userKey, profile.Scope); }
            finally { CryptographicOperations.ZeroMemory(userKey); }
            using (queue)
            {
                using var certificate = profile.OpenClientCertificate();
                using var key = certificate.GetECDsaPrivateKey() ?? throw new ContractException("source_key");
                using var handler = new HttpClientHandler();
                handler.AllowAutoRedirect = false;
                handler.ClientCertificates.Add(certificate);
                // Redirects are off, and responses larger than 128 KiB fail instead of being
                // buffered.
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 131_072 };
                var uploader = new QueueUploader(client, new Uri(profile.IngestUrl));
                // At most 100 sends. "empty" confirms, and "retry" exits with 3, printing the
                // server's wait rounded up to whole seconds. Any status other than "sent" throws.
                // Exhausting the attempts also returns 3, so a rerun continues.
                for (var attempt = 0; attempt < 100; attempt++)
                {
                    var result = await uploader.SendOnce(queue, profile.SourceKeyId, key, DateTimeOffset.UtcNow);
                    if (result.Status == "empty")
                    {
                        // Runs only after the server reports empty; if it throws, the catch turns
                        // that into exit code 1.
                        queue.RequireDrainedForRotation();
                        Console.WriteLine($"Session red je potvrđen i prazan. Evidentirana zaustavljanja zbog kvote: {queue.QuotaStopCount}. Collector ostaje pauziran; novi start je izričit.");
                        return 0;
                    }
                    if (result.Status == "retry")
                    {
                        Console.Error.WriteLine($"Red ostaje spremljen. Ponovite drain nakon najmanje {Math.Ceiling(result.RetryAfter.TotalSeconds)} sekundi.");
                        return 3;
                    }
                    if (result.Status != "sent") throw new ContractException("queue_drain_blocked");
                }
                Console.Error.WriteLine("Dosegnut je limit pokušaja; ponovite drain za preostali red.");
                return 3;
            }
        }
        catch
        {
            Console.Error.WriteLine("Pražnjenje nije dovršeno. Zatvorite Collector/uploader; provjerite identitet, opoziv, mrežu i prostor. Nepotvrđeni red ostaje spremljen uz postojeći rok čuvanja.");
            return 1;
        }
    }
}
