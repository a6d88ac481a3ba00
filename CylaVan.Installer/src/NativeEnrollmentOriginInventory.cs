/*
 * Builds and holds a checked snapshot of the enrollment-origin files beside each collector profile
 * on Windows, keeping directory leases and file handles open so later calls can confirm nothing
 * has changed. OpenWindows walks the draft's members in step with profiles and rosters, leases
 * each profile directory, and lists its enrollment-origin entries. It checks the empty lock file,
 * then decrypts and inspects every other entry into per-profile bundle observations.
 * RequireCurrentWindows re-validates leases, directory ownership, name lists and file owners, and
 * ControlFiles and ObserveWindows call it before handing out data. Dispose releases every held
 * handle in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.IO;

namespace CylaVan.Installer;

sealed class NativeEnrollmentOriginInventory : IDisposable
{
    /// <summary>
    /// Owner SID taken from the draft; every later recheck validates directories and files against
    /// it.
    /// </summary>
    private readonly string owner;
    private bool disposed;
    /// <summary>
    /// Every lease and file in acquisition order, so Dispose releases them newest first;
    /// directories and files hold the same objects for typed rechecks.
    /// </summary>
    private readonly List<IDisposable> held = new();
    private readonly List<NativeDirectoryLease> directories = new();
    /// <summary>
    /// Sorted name snapshot per directory; a fresh listing that differs, through any added, removed
    /// or renamed entry, fails RequireCurrentWindows.
    /// </summary>
    private readonly List<(string Directory, string[] Names)> namespaces = new();
    private readonly List<NativeInventoryFile> files = new();
    private readonly List<EnrollmentOriginBundleObservation> observations = new();
    private NativeEnrollmentOriginInventory(string owner) => this.owner=owner;
    /// <summary>
    /// Takes the first seven matches before sorting ordinally. Since more than five is rejected,
    /// seven is enough to detect overflow: eight entries give seven names, and OpenWindows throws.
    /// </summary>
    private static string[] Names(string directory)
      => Directory.EnumerateFileSystemEntries(directory,"enrollment-origin*").Take(7).Order(StringComparer.Ordinal).ToArray();

    [SupportedOSPlatform("windows")]
    internal static NativeEnrollmentOriginInventory OpenWindows(UninstallDraftRequest draft,
        IReadOnlyList<Windows.CollectorProfile> profiles,
        Ralbevia.Foundation.SourceIdentityRoster[] rosters)
      {
        if(!OperatingSystem.IsWindows())
          throw new PlatformNotSupportedException("enrollment_origin_requires_native_windows");
        NativeEnrollmentOriginInventory inventory=new(draft.OwnerSid);
        try
          {
            // Members, profiles and rosters are paired by index, so all three counts must agree.
            if(profiles.Count!=draft.Members.Length||rosters.Length!=profiles.Count)
              throw new InvalidDataException("enrollment_origin_members");
            for(int index=0;index<profiles.Count;index++)
              {
                string profilePath=draft.Members[index].ProfilePath,
                  directory=Path.GetDirectoryName(profilePath)!;
                // The lease goes into held at once, so the catch block releases it if any later
                // step throws.
                NativeDirectoryLease lease=NativeDirectoryLease.AcquireWindows(directory);
                inventory.held.Add(lease);
                inventory.directories.Add(lease);
                Ralbevia.Updates.WindowsPrivateDirectory.Validate(directory,draft.OwnerSid);
                string[] names=Names(directory);
                // Six or seven names mean the directory holds more than the allowed five entries.
                if(names.Length>5)
                  throw new InvalidDataException("enrollment_origin_namespace_bound");
                inventory.namespaces.Add((directory,names));
                List<EnrollmentOriginDecoded> decoded=[];
                List<EnrollmentOriginObservation> records=[];
                InventoryDataFile? lockIdentity=null;
                using System.Security.Cryptography.ECDsa issuer=
                  profiles[index].OpenIssuer();
                foreach(string name in names)
                  {
                    string phase=EnrollmentOriginInventory.Name(directory,name);
                    NativeInventoryFile file=NativeInventoryFile.OpenWindows(name,
                      EnrollmentOriginInventory.Maximum,
                      phase=="lock");
                    inventory.held.Add(file);
                    inventory.files.Add(file);
                    NativeRotationOriginInventory.CheckOwnerWindows(file,draft.OwnerSid);
                    if(phase=="lock")
                      {
                        // The lock file must be empty; its observation marks the bundle as locked,
                        // and it is never decrypted.
                        if(file.Observation.Bytes!=0)
                          throw new InvalidDataException("enrollment_origin_lock_content");
                        lockIdentity=file.Observation;
                        continue;
                      }
                    using MemoryStream content=new();
                    file.CopyToMemoryWindows(content);
                    // The entropy is the SHA-256 of a fixed label plus the directory path, so a
                    // blob only unprotects for this user and this directory; a file copied from
                    // another profile's directory fails here.
                    byte[] key=System.Security.Cryptography.SHA256.HashData(
                      System.Text.Encoding.UTF8.GetBytes(
                        "ralbevia.enrollment-origin.v1\n"+directory));
                    byte[] plain=System.Security.Cryptography.ProtectedData.Unprotect(
                      content.ToArray(),key,
                      System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    // The plaintext is zeroed in finally, even when Inspect rejects it.
                    try
                      {
                        EnrollmentOriginDecoded value=
                          EnrollmentOriginInventory.Inspect(plain,name,profilePath,
                          draft.OwnerSid,profiles[index],issuer,rosters[index]);
                        decoded.Add(value);
                        // ObserveWindows later fills KeyObservation on copies of these records via
                        // MatchKey.
                        records.Add(new EnrollmentOriginObservation(value.Value,
                          file.Observation,
                          "NOT_YET_RECONCILED_WITH_NATIVE_KEY"));
                      }
                    finally
                      {System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);}
                  }
                // Decoded records without a lock file are rejected.
                if(records.Count>0&&lockIdentity==null)
                  throw new InvalidDataException("enrollment_origin_lock_missing");
                // RequireSet runs even on an empty list; its result stands when there are records,
                // or when there is neither a lock nor any record, while a lock on its own
                // overrides it.
                string set=EnrollmentOriginInventory.RequireSet(decoded.ToArray());
                if(records.Count==0&&lockIdentity!=null)
                  set="LOCK_WITHOUT_INTENT_NO_KEY_OR_REMOTE_ASSERTION";
                inventory.observations.Add(new EnrollmentOriginBundleObservation(
                  profilePath,profiles[index].Scope,lockIdentity,
                  records.ToArray(),set));
              }
            // This final recheck catches directories opened earlier that changed while later ones
            // were processed.
            inventory.RequireCurrentWindows();
            return inventory;
          }
        catch
          {
            // Releases everything acquired so far, then rethrows.
            inventory.Dispose();
            throw;
          }
      }
    /// <summary>
    /// Returns a new array of the held file objects; the inventory still owns them and disposes
    /// them.
    /// </summary>
    internal NativeInventoryFile[] ControlFiles()
      {
        RequireCurrentWindows();
        return files.ToArray();
      }
    [SupportedOSPlatform("windows")]
    internal EnrollmentOriginBundleObservation[] ObserveWindows(
      NativeKeyIdentity[] keys)
      {
        RequireCurrentWindows();
        EnrollmentOriginBundleObservation[] result=observations.Select(o=>o with {
          Records=o.Records.Select(r=>r with {
            KeyObservation=EnrollmentOriginInventory.MatchKey(r.Origin,keys)}).ToArray()}).ToArray();
        // The checks before and after matching mean a result is returned only if the snapshot
        // stayed current throughout; with builds new records, so the stored observations keep
        // their originals.
        RequireCurrentWindows();
        return result;
      }
    internal void RequireCurrentWindows()
      {
        if(!OperatingSystem.IsWindows())
          throw new PlatformNotSupportedException("enrollment_origin_requires_native_windows");
        if(disposed)throw new InvalidDataException("enrollment_origin_released");
        foreach(NativeDirectoryLease directory in directories)
          directory.RequireCurrentWindows();
        foreach((string Directory,string[] Names) item in namespaces)
          {
            Ralbevia.Updates.WindowsPrivateDirectory.Validate(item.Directory,owner);
            if(!Names(item.Directory).SequenceEqual(item.Names))
              throw new InvalidDataException("enrollment_origin_namespace_changed");
          }
        foreach(NativeInventoryFile file in files)
          NativeRotationOriginInventory.CheckOwnerWindows(file,owner);
      }
    public void Dispose()
      {
        // Setting disposed first makes repeated calls no-ops and makes RequireCurrentWindows
        // refuse afterwards.
        if(disposed)return;
        disposed=true;
        for(int i=held.Count-1;i>=0;i--)held[i].Dispose();
      }
}
