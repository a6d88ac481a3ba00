/*
 * Checks RotationHistory.PublishFlushed under real thread contention. In each of 64 rounds, two
 * distinct flushed temporary files race to publish to one destination, and exactly one must win
 * with its bytes kept. A later retry by the loser must fail without changing the destination.
 * Deleting both temporaries must leave the winner intact. A missing source must raise IOException
 * and create nothing. Labels of passed checks go into a list returned in an anonymous result, any
 * failure throws with its label, and the temporary tree is removed whether the run passes or
 * fails.
 */
using CylaVan.Enroll;

internal static class PublicationRaceChecks
{
    internal static object Run()
    {
        // Filled by Require in pass order. A full pass holds 193 labels: three per attempt over 64
        // attempts (192), plus the missing-source check, with repeated labels kept.
        var checks = new List<string>();
        // The GUID suffix gives each run its own tree, so WriteFlushed's CreateNew never meets
        // files left by an earlier run.
        string parent = Path.Combine(
            Path.GetTempPath(),
            "ralbevia-publication-race-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(parent);
        try
        {
            byte[] first = "first complete flushed ciphertext"u8.ToArray();
            byte[] second = "second complete flushed ciphertext"u8.ToArray();
            // Each attempt uses its own numbered subdirectory, so the destination never exists
            // before the race starts.
            for (int attempt = 0; attempt < 64; attempt++)
            {
                string directory = Path.Combine(
                    parent, attempt.ToString());
                Directory.CreateDirectory(directory);
                string firstTemporary = Path.Combine(
                    directory, "a.tmp");
                string secondTemporary = Path.Combine(
                    directory, "b.tmp");
                string destination = Path.Combine(
                    directory, "history.completed");
                WriteFlushed(firstTemporary, first);
                WriteFlushed(secondTemporary, second);
                // ready reaches zero only once both tasks are running, and go holds them back
                // until then, so both PublishFlushed calls start as close together as possible.
                using var ready = new CountdownEvent(2);
                using var go = new ManualResetEventSlim();
                // LongRunning asks the default scheduler for a dedicated thread, so both tasks can
                // block on go at once rather than one waiting for a pool thread.
                Task<bool> one = Task.Factory.StartNew(() =>
                {
                    ready.Signal();
                    go.Wait();
                    return RotationHistory.PublishFlushed(
                        firstTemporary, destination);
                }, CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
                Task<bool> two = Task.Factory.StartNew(() =>
                {
                    ready.Signal();
                    go.Wait();
                    return RotationHistory.PublishFlushed(
                        secondTemporary, destination);
                }, CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
                // If either task has not signalled within 10 seconds, the round throws instead of
                // releasing go to a lone publisher.
                if (!ready.Wait(TimeSpan.FromSeconds(10)))
                    throw new Exception(
                        "publication readiness timeout");
                go.Set();
                var tasks = new[] { one, two };
                // WhenAll returns results in array order, so won[0] belongs to the first
                // publisher. WaitAsync throws TimeoutException if both tasks have not finished
                // within 10 seconds.
                bool[] won = Task.WhenAll(tasks)
                    .WaitAsync(TimeSpan.FromSeconds(10))
                    .GetAwaiter().GetResult();
                // Example: won = {false, true} gives a count of 1, so the destination must equal
                // second.
                Require(won.Count(flag => flag) == 1 &&
                    File.ReadAllBytes(destination).AsSpan().SequenceEqual(
                        (won[0] ? first : second).AsSpan()),
                    "simultaneous flushed publishers retain exactly " +
                        "one immutable winner", checks);
                // Snapshot of the winner's bytes, compared by the next two checks.
                byte[] retained = File.ReadAllBytes(destination);
                // Retries with the losing source, which still exists at this point. The call must
                // return false and leave the destination's bytes unchanged.
                Require(!RotationHistory.PublishFlushed(
                    won[0] ? secondTemporary : firstTemporary,
                    destination) &&
                    File.ReadAllBytes(destination).AsSpan().SequenceEqual(
                        retained),
                    "loser retry cannot replace already published " +
                        "ciphertext", checks);
                File.Delete(firstTemporary);
                File.Delete(secondTemporary);
                Require(File.ReadAllBytes(destination)
                    .AsSpan().SequenceEqual(retained),
                    "unlinking source temporary paths preserves " +
                        "published winner", checks);
            }

            string missing = Path.Combine(parent, "absent.tmp");
            bool missingRefused = false;
            try
            {
                // The return value is ignored. Only IOException counts as a refusal, and any other
                // exception propagates and fails the run.
                RotationHistory.PublishFlushed(
                    missing, Path.Combine(parent, "never.completed"));
            }
            catch (IOException)
            {
                missingRefused = true;
            }
            Require(missingRefused && !File.Exists(Path.Combine(
                parent, "never.completed")),
                "missing temporary input cannot fabricate archive",
                checks);
            return new
            {
                Result = "ATOMIC_HISTORY_PUBLICATION_COMPONENT_PASS",
                Checks = checks,
                ConcurrencyMode = "ACTUAL_THREADS",
                SimultaneousAttempts = 64,
                RealProcessNoDisplacedSelfReadRun =
                    OperatingSystem.IsWindows()
                        ? "COMPONENT_ONLY"
                        : "NOT_RUN",
                RealProcessDigestRevalidationRun = "NOT_RUN",
                HostileInPlaceReplacementRun = "NOT_RUN"
            };
        }
        finally
        {
            // Recursive delete runs on success or failure, clearing every attempt directory.
            Directory.Delete(parent, true);
        }
    }

    /// <summary>
    /// Throws with the label when the condition fails, so a label reaches the list only after its
    /// check passes.
    /// </summary>
    private static void Require(
        bool ok, string label, List<string> checks)
    {
        if (!ok) throw new Exception(label);
        checks.Add(label);
    }

    /// <summary>
    /// CreateNew throws if the path already exists. Flush(true) also flushes to disk before
    /// returning, so each source is fully written before the race.
    /// </summary>
    internal static void WriteFlushed(string path, byte[] bytes)
    {
        using var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write,
            FileShare.None);
        stream.Write(bytes);
        stream.Flush(true);
    }
}
