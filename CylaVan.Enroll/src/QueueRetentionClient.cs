/*
 * Runs the shared retention sweep over the profile's source directory, with no upload or capture
 * start. It holds the renew lock and a ProfileReadUseLease, and passes UserStorage.LoadExistingKey
 * as the key loader. The sweep stops after four minutes. Exit code 0 means complete, 3 means
 * incomplete or cancelled, and 1 means failed.
 */
using CylaVan.Windows;
using Ralbevia.Foundation;

/// <summary>Thin CLI over the shared no-attempt retention cleanup for one capture profile.</summary>
internal static class QueueRetentionClient
{
    internal static int Run(string path)
    {
        try
        {
            var profilePath = Path.GetFullPath(path);
            QueueRetentionSweep.RequirePlainPath(profilePath, false);
            using var ownerUpdateLock = new FileStream(profilePath + ".renew.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var profile = CollectorProfile.Load(profilePath);
            using var profileLease = ProfileReadUseLease.AcquireExisting(profile);
            var sources = UserStorage.SourceDirectoryFor(profile.Scope);
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(4));
            var result = QueueRetentionSweep.Run(sources, profile.Scope, UserStorage.LoadExistingKey,
                DateTimeOffset.UtcNow, cancellation.Token);
            Console.WriteLine($"Retencija: dovršeno redova {result.Completed}; nedovršeno {result.Failed}; uklonjeno isteklih događaja {result.Expired}. Collector ostaje pauziran ako je bio pauziran.");
            // Any queue left unfinished makes Complete false and the exit code 3, after the counts
            // are printed.
            return result.Complete ? 0 : 3;
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Retencija je prekinuta; sljedeći poziv nastavlja preostale retke. Nije potvrđeno potpuno čišćenje.");
            return 3;
        }
        catch
        {
            Console.Error.WriteLine("Retencija nije dovršena. Provjerite pristup postojećem redu, korisničkom ključu i prostor. Nema prijenosa niti pokretanja capturea.");
            return 1;
        }
    }
}
