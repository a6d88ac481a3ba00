/*
 * Compacts, or with migrate set rewrites the storage format of, the encrypted queue for the
 * current Windows session of one profile. It checks the profile, the directory and its files with
 * RequirePlainPath. It takes the renew, policy-use, capture and uploader locks and loads the
 * existing user key. The queue operation then runs under a four-minute limit. Exit code 0 means
 * complete, 3 means partial, cancelled or waiting on a drain, and 1 covers other failures.
 */
using System.Security.Cryptography;
using Ralbevia.Foundation;
using CylaVan.Windows;

/// <summary>Thin CLI over the encrypted queue's proof-checked compaction algorithm.</summary>
internal static class QueueCompactionClient
{
    internal static int Run(string path, bool migrate = false)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            QueueRetentionSweep.RequirePlainPath(fullPath, false);
            using var ownerLock = new FileStream(fullPath + ".renew.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var profile = CollectorProfile.Load(fullPath);
            using var useLock = new FileStream(profile.PolicyPath + ".use.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            UninstallBarrier.RequireClear(profile);
            var sessionBase = UserStorage.SourceDirectoryFor(profile.Scope);
            var session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            // The directory is the source directory plus this process's session id in invariant
            // digits, for example session 2 gives <base>\2.
            var directory = Path.Combine(sessionBase, session.ToString(System.Globalization.CultureInfo.InvariantCulture));
            QueueRetentionSweep.RequirePlainPath(directory, true);
            QueueRetentionSweep.RequirePlainPath(Path.Combine(directory, "queue.db"), false);
            QueueRetentionSweep.RequirePlainPath(Path.Combine(directory, "queue-key.dpapi"), false);
            // Every file directly in the directory is checked before any lock inside it is opened.
            foreach (var child in Directory.EnumerateFiles(directory))
                QueueRetentionSweep.RequirePlainPath(child, false);
            using var captureLock = new FileStream(Path.Combine(directory, "capture.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            using var uploaderLock = new FileStream(Path.Combine(directory, "uploader.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Wiped in the finally, after the queue from the inner using has already been
            // disposed.
            var key = UserStorage.LoadExistingKey(directory, profile.Scope);
            try
            {
                using var queue = new EncryptedQueue(Path.Combine(directory, "queue.db"), key, profile.Scope,
                    2_147_483_648L, null, true);
                using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(4));
                var result = migrate ? queue.MigrateStorageFormat(cancellation.Token) : queue.Compact(cancellation.Token);
                Console.WriteLine($"Kompaktiranje: {result.Status}; preostalo praznih stranica {result.FreePages}; bajti prije/poslije {result.BeforeBytes}/{result.AfterBytes}.");
                if (result.Status == "legacy_format")
                    Console.WriteLine("Nakon potvrđenog drain izvršite migrate-storage za ovaj profil; baza nije prepisana.");
                Console.WriteLine("Capture nije pokrenut. Pauza, događaji i potvrde ostaju očuvani.");
                // An incomplete result returns 3 so a rerun can continue with the remaining pages.
                return result.Complete ? 0 : 3;
            }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Kompaktiranje prekinuto; ponovite za preostale prazne stranice.");
            return 3;
        }
        catch (ContractException ex) when (ex.Code == "queue_migration_pending")
        {
            Console.Error.WriteLine("Migracija zahtijeva potvrđen prazan red. Najprije izvršite drain; ne brišite nepotvrđene događaje ili praznine.");
            return 3;
        }
        catch
        {
            Console.Error.WriteLine("Kompaktiranje nije dovršeno. Zatvorite Collector/uploader i provjerite pristup postojećem redu te prostor.");
            return 1;
        }
    }
}
