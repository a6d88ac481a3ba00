/*
 * Opens and holds, on Windows, every input needed to recover publishers: an identity frame from
 * the recovery directory, leases on the publisher directory and its plan subdirectories, the
 * publisher-plan.json manifest, and each witness copy with its Authenticode lease. OpenCoreWindows
 * acquires these in order and adds each to one owned list, which Dispose releases in reverse. If
 * any step fails, everything taken so far is released. RequireCurrentWindows rechecks all held
 * state, and every accessor calls it before returning data.
 */
using Ralbevia.Updates;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
namespace CylaVan.Installer;
internal sealed class NativeRecoveredPublisherInputs : IDisposable
{
    private readonly NativeRecoveredIdentityFrame identities; private readonly string directory,owner,requestPin;
    private readonly PackagePublisherRecoveryPlan plan; private readonly byte[] expected; private readonly bool renewed; private bool disposed;
    /// <summary>
    /// Every acquired disposable goes into owned in acquisition order. files[0] is the manifest
    /// because it is added before any witness copy, and RequireCopiesWindows relies on that.
    /// </summary>
    private readonly List<IDisposable> owned=[]; private readonly List<(string,NativeDirectoryLease)> directories=[]; private readonly List<NativeInventoryFile> files=[];
    private readonly List<AuthenticodeFileLease> signatures=[];
    private NativeRecoveredPublisherInputs(NativeRecoveredIdentityFrame identities,string directory,string owner,PackagePublisherRecoveryPlan plan,byte[] expected,string requestPin,bool renewed)
    { this.identities=identities; this.directory=directory; this.owner=owner; this.plan=plan; this.expected=expected; this.requestPin=requestPin; this.renewed=renewed; owned.Add(identities); }
    private static void Require(bool ok,string code){if(!ok) throw new InvalidDataException(code);}
    /// <summary>
    /// The manifest is accepted only if it is 1 to 1048576 bytes long and equals, byte for byte,
    /// the plan bytes recomputed from the same intents and packages. The returned plan is built
    /// from those inputs, not parsed from the file.
    /// </summary>
    internal static PackagePublisherRecoveryPlan DecodeCore(byte[] bytes,byte[] intents,UninstallPackageInventoryObservation packages)
    {
        int n=bytes.Length; Require(n>0&&n<=1048576,"recovered_publisher_manifest_bound");
        var expected=NativePackagePublisherRecovery.PlanBytes(intents,packages);
        Require(bytes.AsSpan().SequenceEqual(expected),"recovered_publisher_exact_authenticated_plan");
        return NativePackagePublisherRecovery.PlanCore(intents,packages);
    }
    internal static NativeRecoveredPublisherInputs OpenWindows(string recoveryDirectory,string publisherDirectory,string requestPin,string manifestPin)=>OpenCoreWindows(recoveryDirectory,publisherDirectory,requestPin,manifestPin,null);
    internal static NativeRecoveredPublisherInputs OpenResidualWindows(string recoveryDirectory,string publisherDirectory,string requestPin,string manifestPin,NativeRecoveredControlJournal journal)=>OpenCoreWindows(recoveryDirectory,publisherDirectory,requestPin,manifestPin,journal);
    private static NativeRecoveredPublisherInputs OpenCoreWindows(string recoveryDirectory,string publisherDirectory,string requestPin,string manifestPin,NativeRecoveredControlJournal journal)
    {
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("recovered_publishers_requires_native_windows");
        NativeRecoveredIdentityFrame? identity=null; NativeRecoveredPublisherInputs? inputs=null;
        try
        {
            // A null journal selects the plain open; a journal selects the residual open.
            identity=journal==null?NativeRecoveredIdentityFrame.OpenWindows(recoveryDirectory,requestPin,manifestPin):NativeRecoveredIdentityFrame.OpenResidualWindows(recoveryDirectory,requestPin,manifestPin,journal);
            var material=identity.PackageMaterialWindows();
            InstallationProfileCatalogStore.PathValue(publisherDirectory);
            // The publisher directory must sit outside every observed root: namespace directories,
            // current and other package version directories, profile sources, the recovery
            // directory and its trust-capture directory.
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(publisherDirectory,material.Inventory.Identity.Controls.Namespaces.Select(n=>n.Directory.Path).Concat(material.Inventory.Identity.Packages.CurrentPackages.Select(p=>p.Directory)).Concat(material.Inventory.Identity.Packages.OtherVersionDirectories).Concat(material.Inventory.Data.Profiles.Select(p=>p.SourcePath)).Append(recoveryDirectory).Append(NativeControlTrustCapture.DirectoryFor(recoveryDirectory)));
            var plan=NativePackagePublisherRecovery.PlanCore(material.Intent,material.Inventory.Identity.Packages);
            var bytes=NativePackagePublisherRecovery.PlanBytes(material.Intent,material.Inventory.Identity.Packages);
            // Ownership of the identity frame moves to inputs here. Clearing the local keeps the
            // catch from disposing it a second time.
            inputs=new NativeRecoveredPublisherInputs(identity,publisherDirectory,material.Request.OwnerSid,plan,bytes,requestPin,material.Renewed); identity=null;
            // The leading empty entry stands for the publisher directory itself, so it is leased
            // and validated before any plan subdirectory. A plan name "a/b" becomes a path under
            // it with platform separators.
            foreach(var relative in new[]{""}.Concat(NativePackagePublisherRecovery.DirectoryNamesCore(plan)))
            {
                var current=relative=="" ? publisherDirectory : Path.Combine(publisherDirectory,relative.Replace('/',Path.DirectorySeparatorChar));
                var lease=NativeDirectoryLease.AcquireWindows([current]); inputs.owned.Add(lease); inputs.directories.Add((current,lease));
                WindowsPrivateDirectory.Validate(current,inputs.owner);
            }
            // The size cap matches the 1048576-byte bound that DecodeCore enforces.
            var manifest=NativeInventoryFile.OpenWindows(Path.Combine(publisherDirectory,"publisher-plan.json"),1048576L,false);
            inputs.owned.Add(manifest); inputs.files.Add(manifest); NativeRotationOriginInventory.CheckOwnerWindows(manifest,inputs.owner);
            using(var ms=new MemoryStream()){manifest.CopyToMemoryWindows(ms); DecodeCore(ms.ToArray(),material.Intent,material.Inventory.Identity.Packages);}
            var volumes=new HashSet<string>(StringComparer.Ordinal);
            foreach(var witness in plan.Witnesses)
            {
                var path=Path.Combine(publisherDirectory,witness.CopyRelativePath.Replace('/',Path.DirectorySeparatorChar));
                // Math.Max keeps the size limit at 1 or more when the original is zero bytes.
                var file=NativeInventoryFile.OpenWindows(path,Math.Max(1L,witness.Original.Bytes),false);
                inputs.owned.Add(file); inputs.files.Add(file); NativeRotationOriginInventory.CheckOwnerWindows(file,inputs.owner);
                // The copy must match the original's size and SHA-256 yet be a different file from
                // every witness original, keyed by volume and file id. The volumes set also
                // rejects two witnesses whose copies resolve to the same key; a second "V:42"
                // fails the Add.
                var copy=file.Observation; Require(copy.Bytes==witness.Original.Bytes&&copy.Sha256==witness.Original.Sha256&&!plan.Witnesses.Any(w=>w.Original.Volume==copy.Volume&&w.Original.FileId==copy.FileId)&&volumes.Add(copy.Volume+":"+copy.FileId),"recovered_publisher_actual_distinct_copy_identity");
                // The signature is checked on the copy against the original's hash and the
                // expected publisher hash. The lease stays held so RequireCopiesWindows can
                // confirm it is still live.
                var signature=AuthenticodeFileLease.Verify(path,witness.Original.Sha256,witness.PublisherSha256);
                inputs.owned.Add(signature); inputs.signatures.Add(signature);
            }
            inputs.RequireCurrentWindows(); return inputs;
        }
        catch { inputs?.Dispose(); identity?.Dispose(); throw; }
    }
    internal NativeRecoveredControlFrame ControlFrame=>identities.ControlFrame;
    /// <summary>
    /// The copies are checked both before and after the identity frame, so a change to the copies
    /// while the frame is being checked still fails.
    /// </summary>
    internal void RequireCurrentWindows()
    {
        Require(!disposed,"recovered_publisher_inputs_released"); RequireCopiesWindows();
        identities.RequireCurrentWindows();
        RequireCopiesWindows();
    }
    /// <summary>
    /// Checks run before and after reading the material, so the returned tuple was read while all
    /// leases were current.
    /// </summary>
    internal (InstallationUninstallRequest Request,UninstallCombinedInventory Inventory,byte[] Intent,bool Renewed) PackageMaterialWindows()
    { RequireCurrentWindows(); var material=identities.PackageMaterialWindows(); RequireCurrentWindows(); return material; }
    internal RecoveredPublisherInputsObservation ObserveWindows()
    {
        RequireCurrentWindows();
        // Only the witness count, renewal flag and request pin vary. Every status field is a fixed
        // literal.
        return new("cylavan.recovered-publisher-inputs-observation.v1",requestPin,plan.Witnesses.Length,renewed,"ACTUAL_WINVERIFYTRUST_COPIES_WITH_CURRENT_IDENTITIES_DATA_CONTROLS_PACKAGE_GRAPH_NOT_ADMITTED","NOT_ADMITTED","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");
    }
    private void RequireCopiesWindows()
    {
        foreach(var (current,lease) in directories){lease.RequireCurrentWindows();WindowsPrivateDirectory.Validate(current,owner);}
        NativePackagePublisherRecovery.RequireNamespaceCore(directory,plan);
        foreach(var file in files){file.RequireCurrentWindows();NativeRotationOriginInventory.CheckOwnerWindows(file,owner);}
        // The retained manifest hash must equal the hash of the expected plan bytes. The signature
        // leases must number exactly one per witness, and none of them may be disposed.
        Require(files[0].Sha256==UninstallPackagePhase.Hash(expected)&&signatures.Count==plan.Witnesses.Length&&signatures.All(s=>!s.IsDisposed),"recovered_publisher_retained_manifest_and_signatures");
    }
    /// <summary>
    /// The flag makes repeat calls no-ops and makes later RequireCurrentWindows calls throw.
    /// </summary>
    public void Dispose(){ if(disposed)return; disposed=true; for(int i=owned.Count-1;i>=0;i--)owned[i].Dispose(); }
}
/// <summary>Installation-owned completed-only handoff from exact package-only removal to publisher-only recovery.</summary>
public static class InstallationUninstallRecoveredPublishers
{
    public static RecoveredPublisherInputsObservation InspectWindows(string recoveryDirectory,string publisherDirectory,string requestPin,string manifestPin)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("recovered_publishers_requires_native_windows");
        // The inputs are released when this method returns, so the observation describes their
        // state only at that moment.
        using var inputs=NativeRecoveredPublisherInputs.OpenWindows(recoveryDirectory,publisherDirectory,requestPin,manifestPin);return inputs.ObserveWindows();
    }
}
