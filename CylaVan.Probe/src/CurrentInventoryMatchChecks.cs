/*
 * Runs a self-check of snapshot binding: the approved canonical inventory bytes are deserialized
 * and must match themselves, then dozens of single-field JSON mutations must each be refused
 * through the deny callback. Each mutation starts from a fresh parse of the approved bytes, so
 * every case differs from the original in one field only. Size limits, private-only constructors
 * on the native inventory types, and the non-Windows platform guards are then probed the same way.
 */
using System.Linq;

internal static class CurrentInventoryMatchChecks
{
    internal static void Run(
        CylaVan.Installer.UninstallFullCleanupDraftObservation full,
        System.Action<bool,string> check,System.Action<System.Action,string> deny)
    {
        // The round-tripped object is both the positive case and the baseline whose contents
        // decide which optional mutations below can run.
        var current=System.Text.Json.JsonSerializer.Deserialize<
            CylaVan.Installer.UninstallCombinedInventory>(full.InventoryCanonicalBytes)!;
        CylaVan.Installer.InstallationUninstallCurrentInventory.RequireSnapshotMatch(
            full.InventoryCanonicalBytes,current);
        // This is reached only if the call above returned without throwing, so the passing label
        // depends on it.
        check(true,"exact complete snapshot matches approved bytes without removal capability");
        // Re-parses the approved bytes on every call so one mutation never leaks into the next
        // case, and compares the altered object against the untouched approved bytes.
        void DenyMutated(System.Action<System.Text.Json.Nodes.JsonObject> mutate,string label)
        {
            var node=System.Text.Json.Nodes.JsonNode.Parse(full.InventoryCanonicalBytes)!
                .AsObject();
            mutate(node);
            var altered=System.Text.Json.JsonSerializer.Deserialize<
                CylaVan.Installer.UninstallCombinedInventory>(node.ToJsonString())!;
            deny(()=>CylaVan.Installer.InstallationUninstallCurrentInventory.
                RequireSnapshotMatch(full.InventoryCanonicalBytes,altered),label);
        }
        DenyMutated(n=>n["Protocol"]="other","current protocol drift denied");
        DenyMutated(n=>n["OwnerSid"]="S-1-5-21-999","current owner drift denied");
        DenyMutated(n=>n["Identity"]!["InstallationId"]=System.Guid.NewGuid(),"current installation drift denied");
        DenyMutated(n=>n["Identity"]!["UninstallId"]=System.Guid.NewGuid(),"current operation drift denied");
        DenyMutated(n=>n["Identity"]!["CatalogSha256"]=new string('e',64),"current catalog drift denied");
        DenyMutated(n=>n["Identity"]!["DataDeletionAuthorization"]="GRANTED",
            "current grant flag cannot replace approved no-grant snapshot");
        // Replacing an already empty key array would leave the snapshot unchanged, so this case
        // runs only when keys exist.
        if(current.Identity.Inventory.Keys.Length!=0)
            DenyMutated(n=>n["Identity"]!["Inventory"]!["Keys"]=new System.Text.Json.Nodes.JsonArray(),
                "current key namespace changes denied when populated");
        // Exact control snapshot is bound.
        DenyMutated(n=>n["Identity"]!["Controls"]!["Status"]="changed","current control status drift denied");
        DenyMutated(n=>n["Identity"]!["Controls"]!["DeferredOptionalRoots"]
            =new System.Text.Json.Nodes.JsonArray("extra-root"),
            "current deferred namespace changes denied");
        // These paths assume at least one current package with at least one profile; the
        // null-forgiving operators turn their absence into an exception rather than a skipped
        // case.
        DenyMutated(n=>n["Identity"]!["Packages"]!["CurrentPackages"]![0]!["PackageSha256"]=new string('e',64),
            "current package content pin drift denied");
        DenyMutated(n=>n["Identity"]!["Packages"]!["CurrentPackages"]![0]!["Profiles"]![0]!["Sequence"]=999,
            "current package member sequence drift denied");
        DenyMutated(n=>n["Identity"]!["Packages"]!["OtherVersionDirectories"]
            =new System.Text.Json.Nodes.JsonArray("new-version"),
            "new unreviewed package tree denied");
        DenyMutated(n=>n["Data"]!["Profiles"]![0]!["SourcePath"]="other-source",
            "current source storage path drift denied");
        DenyMutated(n=>n["Data"]!["Profiles"]![0]!["Status"]="changed","current source status drift denied");
        DenyMutated(n=>n["Data"]!["Profiles"]=new System.Text.Json.Nodes.JsonArray(),
            "current omitted source scope denied");
        // The session cases index session 0, file 0 and its queue, so they are skipped when the
        // first profile has no sessions.
        if(current.Data.Profiles[0].Sessions.Length!=0)
        {
            DenyMutated(n=>n["Data"]!["Profiles"]![0]!["Sessions"]![0]!["Files"]![0]!
                ["Sha256"]=new string('e',64),
                "current file content change denied");
            DenyMutated(n=>n["Data"]!["Profiles"]![0]!["Sessions"]![0]!["Files"]![0]!
                ["FileId"]=new string('f',32),
                "current native file identity change denied");
            DenyMutated(n=>n["Data"]!["Profiles"]![0]!["Sessions"]![0]!["Queue"]!
                ["QueueId"]=System.Guid.NewGuid(),
                "current queue identity change denied");
            DenyMutated(n=>n["Data"]!["Profiles"]![0]!["Sessions"]![0]!["Queue"]!["Events"]=999999,
                "current authenticated queue rows change denied");
        }
        // Identity-plan cases apply only to inventories that carry a plan.
        if(current.IdentityPlan is not null)
        {
            DenyMutated(n=>n["IdentityPlan"]!["Keys"]![0]!["Disposition"]="REMOVE_NOW",
                "current identity disposition drift denied");
            DenyMutated(n=>n["IdentityPlan"]!["Inputs"]!["Rosters"]![0]!["Sha256"]=new string('e',64),
                "current signed issuer input change denied");
            // Negating the observed flag guarantees the new value differs whatever it was.
            DenyMutated(n=>n["IdentityPlan"]!["Statements"]![0]!["SourceRevoked"]=
                    !current.IdentityPlan.Statements[0].SourceRevoked,
                "current issuer statement change denied");
        }
        // Oversize bounds before parse/compare, exact empty and over cap negative.
        deny(()=>CylaVan.Installer.InstallationUninstallCurrentInventory.RequireSnapshotMatch(
            System.Array.Empty<byte>(),current),"empty approved snapshot cannot match");
        // 1024*1024+1 is 1,048,577 bytes, one past a 1 MiB bound, so the label relies on the size
        // check rejecting it.
        deny(()=>CylaVan.Installer.InstallationUninstallCurrentInventory.RequireSnapshotMatch(
            new byte[1024*1024+1],current),"approved snapshot size bound enforced");
        // The record copy keeps every other field and carries an owner SID of 1,048,576
        // characters, so its serialized form alone exceeds 1 MiB while the approved bytes stay
        // valid.
        var oversized=current with{OwnerSid=new string('x',1024*1024)};
        deny(()=>CylaVan.Installer.InstallationUninstallCurrentInventory.RequireSnapshotMatch(
            full.InventoryCanonicalBytes,oversized),"observed snapshot size bound enforced");
        // Constructor cannot be replayed with native callbacks/flags from supplied DTOs.
        check(typeof(CylaVan.Installer.NativeUninstallInventoryContext)
                .GetConstructors(System.Reflection.BindingFlags.Instance|
                    System.Reflection.BindingFlags.Public|
                    System.Reflection.BindingFlags.NonPublic)
                .All(c=>c.IsPrivate),
            "native context cannot be constructed from DTOs callbacks or verified flags");
        // Reflection covers public and non-public instance constructors; the check passes only if
        // every one is private.
        check(typeof(CylaVan.Installer.NativeUninstallCurrentInventory)
                .GetConstructors(System.Reflection.BindingFlags.Instance|
                    System.Reflection.BindingFlags.Public|
                    System.Reflection.BindingFlags.NonPublic)
                .All(c=>c.IsPrivate),
            "fresh graph requires private actual native factory");
        // Null arguments are passed on purpose: a PlatformNotSupportedException proves the
        // platform check runs before either argument is touched.
        if(!System.OperatingSystem.IsWindows())
        {
            try
            {
                CylaVan.Installer.InstallationUninstallCurrentInventory
                    .InspectWindows((string)null!,(string)null!);
                // If the call returns instead, this exception is not a
                // PlatformNotSupportedException, so the handler below does not catch it and it
                // leaves Run.
                throw new System.Exception("native guard bypass");
            }
            catch(System.PlatformNotSupportedException)
            {check(true,"current native inventory refuses Linux before caller path or pin access");}
            try
            {
                // Same pattern for the evidence context, with a null lease that would fault if
                // dereferenced before the platform guard.
                CylaVan.Installer.NativeUninstallInventoryContext.FromEvidenceWindows(
                    (CylaVan.Installer.UninstallEvidenceLease)null!);
                throw new System.Exception("context guard bypass");
            }
            catch(System.PlatformNotSupportedException)
            {check(true,"evidence context refuses Linux before caller lease dereference");}
        }
    }
}
