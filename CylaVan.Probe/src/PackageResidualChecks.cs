/*
 * Exercises RequireRemainingNamespaceCore against a real temporary directory that holds three
 * original files in nested folders. The tree is changed step by step: files are deleted, foreign
 * files and folders are added and removed, and originals are recreated. After each change the
 * check asserts whether the current state matches the original inventory minus the declared absent
 * names. Later steps depend on the tree left by earlier ones, so the order matters. The temporary
 * root is deleted recursively whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CylaVan.Installer;

internal static class PackageResidualChecks
{
internal static object Run()
{
    var checks = new List<string>();
    // Any exception from the action propagates and ends the run before the label is recorded.
    void Check(Action action, string label) { action(); checks.Add(label); }
    void Rejects(Action action, string label)
    {
        try { action(); }
        catch (InvalidDataException) { checks.Add(label); return; }
        throw new Exception(label);
    }
    // A fresh GUID suffix gives each run its own root, so leftovers from other runs cannot affect
    // the checks.
    var root = Path.Combine(Path.GetTempPath(), "ralbevia-package-residual-" + Guid.NewGuid().ToString("N"));
    var original = new[] { "UI/first.exe", "UI/assets/second.dat", "Uploader/third.exe" };
    Directory.CreateDirectory(Path.Combine(root, "UI", "assets"));
    Directory.CreateDirectory(Path.Combine(root, "Uploader"));
    void WriteLocal(string name) => File.WriteAllText(Path.Combine(root,
        name.Replace('/', Path.DirectorySeparatorChar)), "synthetic package bytes");
    foreach (var name in original) WriteLocal(name);
    try
    {
        // The original inventory stays fixed; each call only varies which names are declared
        // absent.
        void RequireRemaining(params string[] absent) =>
            NativeUninstallPackageInventory.RequireRemainingNamespaceCore(
                root, original, absent);
        Check(() => RequireRemaining(), "ordinary original namespace remains exact");
        Rejects(() => RequireRemaining(original[0]), "declared removed file still present refused");
        // From here first.exe is gone, so it must be declared absent for the namespace to match.
        File.Delete(Path.Combine(root, "UI", "first.exe"));
        Rejects(() => RequireRemaining(), "unconfirmed missing original file refused");
        Check(() => RequireRemaining(original[0]), "one explicit residual name preserves all original directories");
        Rejects(() => RequireRemaining(original[0], original[0]), "duplicate residual name refused");
        Rejects(() => RequireRemaining(original[0], "foreign.exe"), "foreign residual name refused");
        Rejects(() => RequireRemaining(original[0], "../foreign.exe"), "traversing residual name refused");
        WriteLocal("UI/foreign.exe");
        Rejects(() => RequireRemaining(original[0]), "unapproved surviving file refused");
        File.Delete(Path.Combine(root, "UI", "foreign.exe"));
        Directory.CreateDirectory(Path.Combine(root, "UI", "foreign"));
        Rejects(() => RequireRemaining(original[0]), "unapproved surviving directory refused");
        Directory.Delete(Path.Combine(root, "UI", "foreign"));
        // Deleting the other two files leaves UI, UI/assets and Uploader as empty original
        // folders, which must still exist.
        foreach (var name in original.Skip(1))
            File.Delete(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
        Check(() => RequireRemaining(original), "all original files absent retains original empty directory tree");
        Directory.Delete(Path.Combine(root, "UI", "assets"));
        Rejects(() => RequireRemaining(original), "removed original empty directory refused");
        // The assets folder is restored so the next check is refused only because of the
        // reappearing file.
        Directory.CreateDirectory(Path.Combine(root, "UI", "assets"));
        WriteLocal(original[0]);
        Rejects(() => RequireRemaining(original), "replacement at confirmed absent path refused");
        File.Delete(Path.Combine(root, "UI", "first.exe"));
        Rejects(() => NativeUninstallPackageInventory.RequireRemainingNamespaceCore(
            root, Array.Empty<string>(), Array.Empty<string>()), "empty original inventory refused");
        // The duplicate inventory must be refused even when every listed name is also declared
        // absent.
        Rejects(() => NativeUninstallPackageInventory.RequireRemainingNamespaceCore(
            root, new[] { original[0], original[0] }, original), "duplicate original inventory refused");
        // Only non-Windows hosts build this case; the assets folder is swapped for a symbolic link
        // to an outside folder and restored afterwards for the cleanup that follows.
        if (!OperatingSystem.IsWindows())
        {
            var externalTarget = Path.Combine(Path.GetTempPath(),
                "ralbevia-residual-target-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(externalTarget);
            try
            {
                Directory.Delete(Path.Combine(root, "UI", "assets"));
                Directory.CreateSymbolicLink(Path.Combine(root, "UI", "assets"), externalTarget);
                Rejects(() => RequireRemaining(original), "reparse original child cannot substitute surviving directory");
                Directory.Delete(Path.Combine(root, "UI", "assets"));
                Directory.CreateDirectory(Path.Combine(root, "UI", "assets"));
            }
            finally
            {
                // The outside target is created empty, so a non-recursive delete is enough.
                Directory.Delete(externalTarget);
            }
        }
    }
    finally
    {
        Directory.Delete(root, true);
    }
    // Returned only after every step passed; any failure leaves through the exception instead.
    return new
    {
        ResidualComponent = "PACKAGE_RESIDUAL_NAMESPACE_COMPONENT_PASS",
        Checks = checks,
        UninstallPerformed = "NOT_RUN",
        NativeCaptureAttempted = "NOT_RUN",
        LocalEvidencePackaged = "NOT_RUN",
        PolicyGatePromoted = "NOT_RUN"
    };
}
}
