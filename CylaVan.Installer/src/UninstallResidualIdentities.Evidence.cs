using Ralbevia.Updates;

namespace CylaVan.Installer;

public static partial class UninstallResidualIdentities
{
    /// <summary>
    /// Holds the identity operation journal for the consumer: its directory, the plan and every
    /// step directory and record present, each leased and owner-checked. The evidence callback
    /// rechecks all of them and requires the journal to still read as the accepted progress. A
    /// consumer that writes to the journal reports the new progress through the acknowledgement,
    /// which holds the new records and makes that progress the accepted one.
    /// </summary>
    internal static T WithOperationEvidenceWindows<T>(NativeUninstallInventoryContext context, UninstallCombinedInventory approved,
        IdentityRemovalIntents intents, string identityIntents, string directory, Action originalCurrent,
        Func<IdentityOperationObservation, Action, T> consume, Action<Action<IdentityOperationObservation>>? acknowledgement)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_operation_evidence_requires_native_windows");
        context.RequireIdentityInputPaths(Path.Combine(directory, "identity-plan.json"));
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory, approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path));
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(identityIntents, [directory]);
        var owner = intents.Binding.OwnerSid;
        using var parent = NativeDirectoryLease.AcquireWindows([directory]);
        WindowsPrivateDirectory.Validate(directory, owner);
        var held = new List<IDisposable>();
        var leases = new List<(string Path, NativeDirectoryLease Lease)>();
        var files = new List<(string Path, NativeInventoryFile File)>();
        try
        {
            void Hold(string path)
            {
                if (files.Any(f => f.Path == path) || !File.Exists(path)) return;
                var file = NativeInventoryFile.OpenWindows(path, 1024 * 1024, false);
                held.Add(file); files.Add((path, file));
                NativeRotationOriginInventory.CheckOwnerWindows(file, owner);
            }
            // Step directories form a contiguous prefix, so holding stops at the first missing one.
            void HoldJournal()
            {
                Hold(Path.Combine(directory, "identity-plan.json"));
                foreach (var step in UninstallIdentityOperation.PlanCore(intents).Steps)
                {
                    var child = UninstallIdentityOperation.StepDirectory(directory, step.Sequence);
                    if (!Directory.Exists(child)) break;
                    if (!leases.Any(l => l.Path == child))
                    {
                        var lease = NativeDirectoryLease.AcquireWindows([child]);
                        held.Add(lease); leases.Add((child, lease));
                        WindowsPrivateDirectory.Validate(child, owner);
                    }
                    foreach (var name in new[] { "armed.json", "outcome.json", "absence.json" }) Hold(Path.Combine(child, name));
                }
            }
            void Audit()
            {
                originalCurrent();
                parent.RequireCurrentWindows();
                WindowsPrivateDirectory.Validate(directory, owner);
                foreach (var (path, lease) in leases) { lease.RequireCurrentWindows(); WindowsPrivateDirectory.Validate(path, owner); }
                foreach (var (_, file) in files) { file.RequireCurrentWindows(); NativeRotationOriginInventory.CheckOwnerWindows(file, owner); }
            }
            HoldJournal();
            var accepted = UninstallIdentityOperation.InspectCore(directory, intents, Audit);
            void Current()
            {
                Audit();
                if (UninstallIdentityOperation.InspectCore(directory, intents, Audit) != accepted)
                    throw new InvalidDataException("identity_operation_evidence_changed");
            }
            acknowledgement?.Invoke(observed =>
            {
                HoldJournal();
                var now = UninstallIdentityOperation.InspectCore(directory, intents, Audit);
                if (now != observed) throw new InvalidDataException("identity_operation_evidence_acknowledgement");
                accepted = now;
            });
            Current();
            var result = consume(accepted, Current);
            Current();
            return result;
        }
        finally
        {
            // Files are released before the directory leases that contain them.
            for (var i = held.Count - 1; i >= 0; i--) held[i].Dispose();
        }
    }
}
