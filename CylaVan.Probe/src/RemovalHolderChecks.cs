/*
 * Checks that the Windows-only removal admission entry points refuse on other platforms. Opening
 * an existing file for shared or exclusive delete admission must throw
 * PlatformNotSupportedException and leave its bytes intact. Inspecting removal holders must throw
 * without creating anything in the temporary directory. On Windows no check runs, and the result
 * carries an empty list.
 */
using CylaVan.Installer;

internal static class RemovalHolderChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        if (!OperatingSystem.IsWindows())
        {
            var root = Path.Combine(Path.GetTempPath(), "ralbevia-removal-admission-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                var path = Path.Combine(root, "existing.bin");
                var original = "RALBEVIA SYNTHETIC ADMISSION"u8.ToArray();
                File.WriteAllBytes(path, original);
                // Both modes run against the same file. An exception of any other type escapes the
                // loop and fails the run.
                foreach (var exclusive in new[] { false, true })
                {
                    var rejected = false;
                    try
                    {
                        using var file = NativeRemovalInventoryFile.OpenWindows(
                            path, 1024, "S-1-5-21-101-102-103-1001", exclusive);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        rejected = true;
                    }
                    // The run fails if the call returned normally or if the file content changed
                    // after the attempt.
                    if (!rejected || !File.ReadAllBytes(path).AsSpan().SequenceEqual(original))
                        throw new Exception("Linux admission changed file");
                    checks.Add("native shared/exclusive DELETE admission refuses Linux and preserves original bytes");
                }
                var fenceRejected = false;
                try
                {
                    // Do not create or load the optional request. The
                    // platform boundary must refuse before filesystem access.
                    InstallationUninstallCurrentInventory.InspectRemovalHoldersWindows(
                        Path.Combine(root, "absent.json"), new string('a', 64));
                }
                catch (PlatformNotSupportedException)
                {
                    fenceRejected = true;
                }
                // The root must still contain only existing.bin, which shows that no request or
                // side file was created.
                if (!fenceRejected || Directory.GetFiles(root).Length != 1)
                    throw new Exception("Linux graph admission accessed request");
                checks.Add("fenced approved native admission refuses Linux before request access or new files");
            }
            finally { Directory.Delete(root, true); }
        }
        return new { Result = "REMOVAL_HOLDER_PLATFORM_GUARDS_PASS", Checks = checks,
            DestructiveRemoval = "NOT_RUN", ManualHeldSqlitePath = "NOT_IMPLEMENTED",
            CoordinatorIntegration = "NOT_RUN" };
    }
}
