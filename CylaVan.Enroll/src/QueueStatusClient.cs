/*
 * Sends one heartbeat describing the current Windows session's encrypted queue and returns the
 * exit code. Run locks the profile, opens the queue with its key to build the heartbeat, then
 * posts it using the profile's client certificate.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CylaVan.Windows;
using Ralbevia.Foundation;

internal static class QueueStatusClient
{
    internal static async Task<int> Run(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // The lock is held with FileShare.None for the whole run, so a concurrent run cannot
            // open it and ends in the catch with code 1.
            using var renewalLock = new FileStream(full + ".renew.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var profile = CollectorProfile.Load(full);
            using var profileLease = ProfileReadUseLease.AcquireExisting(profile);
            RotationBarrier.RequireClear(profile);
            var sourceDirectory = Path.Combine(UserStorage.SourceDirectoryFor(profile.Scope), System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString());
            QueueRetentionSweep.RequirePlainPath(sourceDirectory, true);
            QueueRetentionSweep.RequirePlainPath(Path.Combine(sourceDirectory, "queue.db"), false);
            QueueRetentionSweep.RequirePlainPath(Path.Combine(sourceDirectory, "queue-key.dpapi"), false);
            var key = UserStorage.LoadExistingKey(sourceDirectory, profile.Scope);
            CollectorHeartbeat heartbeat;
            // The key is zeroed once the heartbeat is built, even if opening the queue throws.
            try
            {
                using var queue = new EncryptedQueue(Path.Combine(sourceDirectory, "queue.db"), key, profile.Scope);
                heartbeat = queue.Heartbeat(DateTimeOffset.UtcNow, "1.0.0");
            }
            finally { CryptographicOperations.ZeroMemory(key); }
            using var certificate = profile.OpenClientCertificate();
            // With redirects disabled, the heartbeat goes only to the host in IngestUrl.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            handler.ClientCertificates.Add(certificate);
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            var result = await new HeartbeatClient(client, new Uri(profile.IngestUrl)).Send(heartbeat);
            Console.WriteLine(result.Status == "sent" ? "Tehničko stanje session reda je prijavljeno. Capture nije pokrenut." : "Tehničko stanje nije prijavljeno; provjerite certifikat, vezu i Retry-After. Capture nije pokrenut.");
            if (result.Status == "retry")
            {
                // The wait is rounded up and clamped at zero, e.g. 12.3 s prints 13 and a negative
                // value prints 0.
                Console.WriteLine($"Ponovite nakon najmanje {Math.Max(0, Math.Ceiling(result.RetryAfter.TotalSeconds))} sekundi.");
            }
            // Gives 0 when sent and 3 for retry or any other status; any exception gives 1.
            return result.Status == "sent" ? 0 : 3;
        }
        catch
        {
            Console.Error.WriteLine("Prijava tehničkog stanja nije dovršena. Provjerite postojeći session red, profil i certifikat.");
            return 1;
        }
    }

}
