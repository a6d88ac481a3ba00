/*
 * Exercises publisher verification that borrows an already open removal-inventory handle. Portable
 * runs only off Windows: it finds the non-public static VerifyBorrowedWindows on
 * AuthenticodeFileLease by reflection and requires it to refuse the platform even when given null
 * arguments. Run runs only on Windows and processes every packaged executable. For each one it
 * holds the directory lease and opens the inventory file, verifies the publisher against the pin,
 * disposes the verification lease and then confirms the original handle, observation and bytes are
 * unchanged. It then shows that a pin altered in one character is refused without disturbing the
 * holder.
 */
using CylaVan.Installer;
using Ralbevia.Updates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

internal static class BorrowedPublisherWindowsChecks
{
    /// <summary>
    /// The failure code becomes the exception message, so the caller sees which condition failed.
    /// </summary>
    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    internal static object Portable()
    {
        Require(!OperatingSystem.IsWindows(), "borrowed_publisher_portable_requires_non_windows");
        // If no non-public static method with this name exists, the probe fails with its own code
        // instead of a null dereference.
        var verifier = typeof(AuthenticodeFileLease).GetMethod(
            "VerifyBorrowedWindows",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            ?? throw new InvalidDataException("actual_borrowed_verifier_missing");
        var denied = false;
        // new object?[4] passes four nulls. Reflection wraps whatever the method throws in
        // TargetInvocationException, so only the inner exception type is tested.
        try { verifier.Invoke(null, new object?[4]); }
        catch (System.Reflection.TargetInvocationException exception) when (exception.InnerException is PlatformNotSupportedException)
        {
            denied = true;
        }
        Require(denied, "borrowed_verifier_platform_guard_before_stream_paths_or_native_loading");
        return new
        {
            PrototypeDigest = "BORROWED_PUBLISHER_PLATFORM_DENIAL_PASS",
            Checks = new[]
            {
                "actual internal borrowed verifier denies Linux before null stream and paths"
            },
            WindowsIntegration = "NOT_RUN",
            ProductionIntegration = "NOT_RUN",
            RemovalAuthorization = "NOT_RUN",
            ProductAcceptance = "NOT_RUN"
        };
    }

    internal static object Run(string packageDirectory, string owner, string publisherPin)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("borrowed_publisher_fixture_requires_windows");
        var checks = new List<string>();
        foreach (var executable in UninstallPackageInventory.Executables)
        {
            // Inventory entries use '/' separators and are converted to the local separator.
            var path = Path.Combine(packageDirectory, executable.Replace('/', Path.DirectorySeparatorChar));
            using var directories = NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(path)!]);
            // The size argument evaluates to 1,073,741,824.
            using var file = NativeRemovalInventoryFile.OpenWindows(path, 1024L * 1024 * 1024, owner, false);
            var original = file.Inventory.Observation;
            var publisher = file.VerifyPublisherWindows(publisherPin, owner);
            try
            {
                Require(publisher.FilePath == path && publisher.FileSha256 == original.Sha256
                    && publisher.SignerCertificateSha256 == publisherPin
                    && publisher.InstallAuthorization == "NOT_GRANTED" && !publisher.IsDisposed,
                    "borrowed_signature_actual_tuple_publisher_no_grant");
                // Disposed here so the checks below observe the state after disposal; the finally
                // disposes again on every exit path.
                publisher.Dispose();
                Require(publisher.IsDisposed, "borrowed_signature_disposal_observed");
                file.RequireCurrentWindows(owner);
                directories.RequireCurrentWindows();
                Require(file.Inventory.Observation == original && !file.HandleWindows.IsClosed
                    && !file.RemovalConfirmed, "borrowed_signature_disposal_retains_original_read_delete_holder");
                using (var retained = new MemoryStream())
                {
                    // Re-reads the content through the original handle and hashes it to compare
                    // with the SHA-256 recorded when the file was opened.
                    file.Inventory.CopyToMemoryWindows(retained);
                    Require(Convert.ToHexStringLower(SHA256.HashData(retained.ToArray()))
                        == original.Sha256, "borrowed_signature_retains_original_exact_bytes");
                    checks.Add(executable + ": actual publisher verified on original READ|DELETE holder; borrowed lease disposed, original holder/bytes retained; no deletion");
                    // Flips only the first character between '0' and '1', so the result always
                    // differs from the real pin, for example "ab…" becomes "0b…".
                    var wrongPin = (publisherPin[0] == '0' ? "1" : "0") + publisherPin[1..];
                    var foreignDenied = false;
                    // Only InvalidDataException with exactly this message counts as denial. Other
                    // exceptions propagate, and an unexpected success is disposed before the
                    // Require below fails.
                    try { using var foreign = file.VerifyPublisherWindows(wrongPin, owner); }
                    catch (InvalidDataException exception) when (exception.Message == "authenticode_signer_pin")
                    {
                        foreignDenied = true;
                    }
                    Require(foreignDenied, "borrowed_signature_foreign_publisher_must_deny");
                    file.RequireCurrentWindows(owner);
                    directories.RequireCurrentWindows();
                    Require(file.Inventory.Observation == original && !file.HandleWindows.IsClosed
                        && !file.RemovalConfirmed, "failed_borrowed_verification_retains_original_holder");
                    checks.Add(executable + ": actual foreign publisher pin denied; original READ|DELETE holder retained after failure");
                }
            }
            finally { publisher.Dispose(); }
        }
        return new
        {
            Result = "ORIGINAL_READ_DELETE_BORROWED_PUBLISHER_VERIFICATION_COMPLETE_NO_REMOVAL",
            Checks = checks,
            FinalOpenProof = "NOT_PERFORMED",
            RemovalAuthorization = "NOT_GRANTED",
            ProductAcceptance = "NOT_RUN"
        };
    }
}
