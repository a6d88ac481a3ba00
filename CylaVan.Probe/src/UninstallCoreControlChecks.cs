/*
 * Builds a temporary installation with two synthetic collector profiles and records, per path, the
 * bytes that the real producers emit: the profile serializer, the catalog store and its lock, and
 * the active-attempt registry. It then checks that UninstallCoreControl.Expected and Match accept
 * exactly those bytes. They must also refuse changed content, a foreign scope or role, a path
 * alias, a caller grant, a mismatched draft or a missing profile. Each passing check appends its
 * label to a shared list, and the first failing check throws with its label. The temporary root is
 * removed in finally, and the returned status marks native handle verification and publication as
 * not run and cleanup as not granted.
 */
#pragma warning disable CA1416
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;

internal static class UninstallCoreControlChecks
{
    internal static object Run()
    {
        var checks=new List<string>();
        // A GUID in "N" format gives every run its own root, so repeated runs never share files;
        // the finally block deletes it recursively.
        string root=Path.Combine(Path.GetTempPath(),"ralbevia-core-control-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
        try
        {
            string versions=Path.Combine(root,"versions");Directory.CreateDirectory(versions);
            var profiles=new List<CollectorProfile>();var contexts=new List<InstalledCollectorContext>();var records=new List<RegisteredInstallationProfile>();
            // Maps each expected file path to the bytes its producer wrote, starting from a copy
            // of the store's Paths; Add throws on a duplicate key, so every produced path must be
            // distinct.
            var contents=new Dictionary<string,byte[]>(InstallationProfileCatalogStore.Paths);
            // Each profile contributes four paths (profile, use lock, renew lock, active key), so
            // two profiles give 8; catalog, catalog lock and registry add 3, giving the 11
            // expectations asserted below.
            for(int i=0;i<2;i++)
            {
                string dir=Path.Combine(root,"profile-"+i);Directory.CreateDirectory(dir);
                var scope=new SourceScope(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());
                var profile=new CollectorProfile("ralbevia.synthetic-lab.v1",scope,Path.Combine(dir,"policy.json"),Path.Combine(dir,"issuer.pem"),new string('a',64),"synthetic.key."+i,"https://localhost/v1/ingest/batches");
                string profilePath=Path.Combine(dir,"profile.json");
                byte[] profileBytes=JsonSerializer.SerializeToUtf8Bytes(profile,PolicyVerifier.JsonOptions);File.WriteAllBytes(profilePath,profileBytes);
                // The profile is reloaded from disk so expectations are built from what
                // CollectorProfile.Load returns, not from the in-memory record.
                profiles.Add(CollectorProfile.Load(profilePath));
                contexts.Add(new(profilePath,Path.Combine(dir,"state.sqlite"),versions,Path.Combine(dir,"package.zip"),
                    "S-1-5-21-101-102-103-1001",new string('b',64),Path.Combine(dir,"config.sqlite")));
                // The catalog record carries the lowercase hex SHA-256 of the exact serialized
                // profile bytes written above.
                records.Add(new(scope,profilePath,profile.PolicyPath,ActualSha256(profileBytes)));
                contents.Add(profilePath,profileBytes);
                // Both lock files are produced empty, while the active-key file holds the UTF-8
                // source key id.
                contents.Add(profile.PolicyPath+".use.lock",[]);
                contents.Add(profilePath+".renew.lock",[]);
                contents.Add(profile.PolicyPath+".active-key",System.Text.Encoding.UTF8.GetBytes(profile.SourceKeyId));
            }
            var catalog=new InstallationProfileCatalog("cylavan.installation-profiles.v1",
                Guid.NewGuid(),versions,"S-1-5-21-101-102-103-1001",records.ToArray());
            contents.Add(InstallationProfileCatalogStore.PathFor(versions),
                InstallationProfileCatalogStore.Encode(catalog,versions,"S-1-5-21-101-102-103-1001"));
            contents.Add(InstallationProfileCatalogStore.LockPath(versions),InstallationProfileCatalogStore.LockBytes(catalog));
            contents.Add(InstallationActiveAttemptStore.RegistryPath(versions),InstallationActiveAttemptStore.RegistryBytes(catalog));
            var draft=new UninstallDraftRequest("cylavan.uninstall-draft-request.v1",Guid.NewGuid(),catalog.InstallationId,
                versions,"S-1-5-21-101-102-103-1001",InstallationActiveAttemptStore.CatalogPin(catalog),contexts.ToArray());
            // Expected receives a draft pinned to this catalog through CatalogPin, plus both
            // loaded profiles.
            var expected=UninstallCoreControl.Expected(draft,catalog,profiles);
            Assert(expected.Length==11&&expected.Count(e=>e.Scopes.Length==0)==3,
                "actual two-profile producer formats include three installation-wide core bindings",checks);
            foreach(var value in expected)
            {
                // Indexing throws KeyNotFoundException if an expectation names a path that no
                // producer wrote here, which aborts the run rather than recording a label.
                byte[] raw=contents[value.Path];
                File.WriteAllBytes(value.Path,raw);
                // The observation is rebuilt from the bytes read back from disk, not from the
                // in-memory array.
                InventoryControlFile matching=ControlFile(value,File.ReadAllBytes(value.Path));
                Assert(UninstallCoreControl.Match(value,matching)=="CORE_CONTROL_CONTENT_BOUND_TO_LIVE_INSTALLATION_NO_REMOVAL_GRANT",
                    "actual producer bytes match scoped core expectation: "+value.Role,checks);
                InventoryControlFile changed=ControlFile(value,"SYNTHETIC FOREIGN CONTENT"u8.ToArray());
                // For roles flagged PreserveOpaqueLock, foreign bytes yield a distinct verdict
                // instead of an exception; every other role must throw.
                if(value.PreserveOpaqueLock) Assert(UninstallCoreControl.Match(value,changed)==
                    "OPAQUE_LOCK_CONTENT_NO_CLEANUP_MEMBERSHIP","nonempty lock stays opaque without cleanup membership: "+value.Role,checks);
                else Reject(()=>UninstallCoreControl.Match(value,changed),"changed core content cannot match installation: "+value.Role,checks);
            }
            // Each with-expression below changes a single field of an otherwise valid observation,
            // so each rejection is attributable to that field alone.
            var scoped=expected.First(e=>e.Role=="REGISTERED_PROFILE");var valid=ControlFile(scoped,contents[scoped.Path]);
            Reject(()=>UninstallCoreControl.Match(scoped,valid with{Scopes=[profiles[1].Scope]}),
                "foreign profile scope cannot reuse valid raw hash",checks);
            Reject(()=>UninstallCoreControl.Match(scoped,valid with{Role="UNCLASSIFIED_FILE_NO_CLEANUP_MEMBERSHIP"}),
                "filename hash alone cannot substitute known role",checks);
            Reject(()=>UninstallCoreControl.Match(scoped,valid with{File=valid.File with{Path=valid.File.Path+".alias"}}),
                "path alias cannot reuse profile membership",checks);
            Reject(()=>UninstallCoreControl.Match(scoped,valid with{RemovalAuthorization="GRANTED"}),
                "caller grant cannot become core proof",checks);
            // Expectations cannot be built when the draft names another installation or carries a
            // catalog pin other than CatalogPin(catalog).
            Reject(()=>UninstallCoreControl.Expected(draft with{InstallationId=Guid.NewGuid()},catalog,profiles),
                "foreign installation cannot build expectations",checks);
            Reject(()=>UninstallCoreControl.Expected(draft with{CatalogSha256=new string('9',64)},catalog,profiles),
                "different catalog pin cannot build expectations",checks);
            // The profile list must cover every catalog record, and each loaded scope must equal
            // its registration.
            Reject(()=>UninstallCoreControl.Expected(draft,catalog,[.. profiles.Take(1)]),
                "missing profile cannot build expectation set",checks);
            Reject(()=>UninstallCoreControl.Expected(draft,catalog,
                    [profiles[0] with{Scope=profiles[1].Scope},profiles[1]]),
                "actual loaded scope must match catalog registration",checks);
            var epoch=expected.First(e=>e.Role=="ACTIVE_KEY_EPOCH");var epochFile=ControlFile(epoch,contents[epoch.Path]);
            // Adding 1 to the declared length while keeping the hash of the same bytes tests that
            // the size is checked on its own.
            Reject(()=>UninstallCoreControl.Match(epoch,epochFile with{File=epochFile.File with{Bytes=epochFile.File.Bytes+1}}),
                "key epoch length bound prevents partial or decorated content",checks);
            Assert(expected.All(e=>contents.ContainsKey(e.Path)),
                "every expectation has independent producer bytes; native IDs remain synthetic",checks);
            if(!OperatingSystem.IsWindows())
            {
                // Passing null tests that the platform check comes before any argument use; a
                // normal return throws "guard missing", and any other exception escapes and fails
                // the run.
                try{NativeUninstallInventoryContext.FromDraftWindows(null!);throw new Exception("guard missing");}
                catch(PlatformNotSupportedException){Assert(true,
                    "private native context refuses Linux before actual holder access",checks);}
            }
            return new{Status="CORE_CONTROL_CONTENT_COMPONENT_PASS",Checks=checks,
                ActualProducers="ACTUAL_CATALOG_REGISTRY_LOCK_PROFILE_KEY_EPOCH_PRODUCER_BYTES",FilesystemIdentity="SYNTHETIC_NOT_NATIVE_PROOF",
                NativeHandleVerification="NOT_RUN",CleanupAuthorization="NOT_GRANTED",Publication="NOT_RUN"};
        }finally{Directory.Delete(root,true);}
    }
    /// <summary>
    /// Labels are recorded only on success; a false condition throws at once, so later checks never
    /// run.
    /// </summary>
    private static void Assert(bool ok,string label,List<string> checks)
    {if(!ok)throw new Exception(label);checks.Add(label);}
    /// <summary>
    /// Only InvalidDataException or ContractException counts as a refusal; any other exception
    /// propagates, and no exception at all throws with the label.
    /// </summary>
    private static void Reject(Action action,string label,List<string> checks)
    {
        try{action();}catch(Exception ex) when(ex is InvalidDataException or ContractException)
        {checks.Add(label);return;}
        throw new Exception(label);
    }
    internal static string ActualSha256(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Size comes from raw.LongLength and the hash from ActualSha256; the two identity fields are
    /// fixed repeated-digit strings, and authorization is always "NOT_GRANTED".
    /// </summary>
    internal static InventoryControlFile ControlFile(CoreControlExpectation value,byte[] raw)=>
        new(new(value.Path,raw.LongLength,ActualSha256(raw),new('1',16),new('2',32)),value.Role,value.Scopes,
            "RAW_FILE_OBSERVATION_SEMANTIC_CLEANUP_BINDING_REQUIRED","NOT_GRANTED");
}
