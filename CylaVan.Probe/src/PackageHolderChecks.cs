/*
 * Checks, off Windows, that both package holder inspection entry points throw
 * PlatformNotSupportedException when given only nulls. It also checks that the two native
 * inventory types expose no public constructors; the first unmet expectation throws.
 */
using CylaVan.Installer;
internal static class PackageHolderChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        if (!OperatingSystem.IsWindows()) foreach (bool renewed in new[] { false, true })
        {
            var rejected = false;
            try
            {
                if (renewed) UninstallPackageRemovalHolders.InspectRenewedWindows(null, null, null, null, null, null, null);
                else UninstallPackageRemovalHolders.InspectWindows(null, null, null, null, null, null, null, null, null);
            }
            catch (PlatformNotSupportedException) { rejected = true; }
            // A missing exception ends the run here, and an exception of any other type escapes;
            // only the expected guard exception adds a label.
            if (!rejected) throw new Exception("native package holder guard missing");
            checks.Add("actual package holder API rejects non Windows before null paths " + renewed);
        }
        // GetConstructors without binding flags returns only public instance constructors.
        if (typeof(NativeUninstallCurrentInventory).GetConstructors().Length != 0 || typeof(NativeUninstallPackageInventory).GetConstructors().Length != 0) throw new Exception("caller fabricated package native context");
        checks.Add("native whole graph and package factories retain no public DTO constructors");
        return new { result = "PACKAGE_HOLDER_GUARD_COMPONENT_PASS", checks, identityClaim = "NOT_RUN", fileHolders = "NOT_RUN", @namespace = "NOT_RUN" };
    }
}
