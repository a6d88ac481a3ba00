/*
 * Runs a self-contained set of pass/fail checks on the residual-data reconciliation and the
 * non-data snapshot comparison, and returns a fixed status object listing the labels that passed.
 * A synthetic plan over four in-memory file tuples is reconciled against recovery observations and
 * present-file lists that the checks accept or reject. Every passing check appends its label to
 * one shared list. The first failed expectation throws out of Run, so a returned object means
 * every check passed.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using CylaVan.Installer;

internal static class ResidualDataChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        // Expect throws the label as an Exception on failure. ExpectThrows passes only on
        // InvalidDataException: any other exception type propagates uncaught, and a call that
        // returns normally fails the check.
        void Expect(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        static void ExpectThrows(List<string> checks, Action run, string label) { try { run(); } catch (InvalidDataException) { checks.Add(label); return; } throw new Exception(label); }
    // This root only builds path strings for the synthetic tuples within this method.
    var root = Path.Combine(Path.GetTempPath(), "ralbevia-residual-component");
        var cleanup = new UninstallCleanupAttemptBinding("cylavan.uninstall-cleanup-attempt-binding.v1", Guid.NewGuid(),
            Guid.NewGuid(), new string('a',64), new string('b',64), new string('c',64), new string('d',64),
            "S-1-5-21-101-102-103-1001", 1);
        // The four tuples share size 10, hash and volume, and differ only in path and in a
        // 32-digit hex id from the index, so 1 gives "000…0001".
        InventoryDataFile[] files = Enumerable.Range(1,4).Select(i => new InventoryDataFile(
            Path.Combine(root,"file"+i), 10, new string('a',64), new string('0',16), i.ToString("x32"))).ToArray();
        // The first three tuples form the ordered removal sequence. The fourth goes in a separate
        // list, which the later checks treat as preserved and expect always to be present.
        var plan = new BatchDataRemovalPlan("cylavan.batch-data-removal-plan.v1", cleanup,
            new string('e',64), files[..3], [files[3]]);
        // With no explicit status, zero outcomes maps to the no-steps status and any other count
        // to the local-prefix status. Grant and completion stay negative so that single fields can
        // later be flipped with `with`.
        static BatchRemovalRecoveryObservation Make(int outcomes, int? interrupted = null, string? status = null) =>
            new(outcomes, interrupted,
                status ?? (outcomes == 0 ? "PLAN_RECORDED_NO_STEPS" : "LOCAL_OUTCOME_PREFIX_NOT_FRESH_NATIVE_PROOF"),
                "NOT_GRANTED", "NOT_CONFIRMED", 0);
        var initial = Make(0);
        var first = Make(1);
        var partition = NativeResidualDataInventory.ReconcileCore(plan, initial, files);
        Expect(partition.Absent.Length == 0 && partition.Present.SequenceEqual(files), "unstarted plan requires every original tuple present");
        // One recorded outcome covers files[0], so its absence is accepted without any
        // confirmation field set.
        partition = NativeResidualDataInventory.ReconcileCore(plan, first, files[1..]);
        Expect(partition.Absent.SequenceEqual(files[..1]), "recorded prefix permits only matching original absence without confirmation");
        // Alongside one outcome, interrupted value 2 is accepted here, while 3 is rejected in the
        // bad list below. The next two calls show that the armed step's original may be either
        // present or absent.
        var interrupted = Make(1, 2, "ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED");
        partition = NativeResidualDataInventory.ReconcileCore(plan, interrupted, files[1..]);
        Expect(partition.Absent.Length == 1, "last ARMED original may still be present");
        partition = NativeResidualDataInventory.ReconcileCore(plan, interrupted, files[2..]);
        Expect(partition.Absent.Length == 2, "last ARMED original may be absent without manufactured outcome");
        var complete = Make(3);
        partition = NativeResidualDataInventory.ReconcileCore(plan, complete, [files[3]]);
        Expect(partition.Absent.Length == 3 && partition.Present.SequenceEqual([files[3]]), "complete selected prefix retains preserved original");
        var emptyMissing = Make(1, 2, "STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED");
        // The call returns no value to inspect. Reaching the next line without an exception is the
        // check, which the following Expect(true) records.
        NativeResidualDataInventory.ReconcileCore(plan, emptyMissing, files[1..]);
        Expect(true, "empty final step requires its original to remain present");
        ExpectThrows(checks, () => NativeResidualDataInventory.ReconcileCore(plan, emptyMissing, files[2..]), "empty final step cannot explain original absence");
        // With zero outcomes and no armed step, nothing accounts for files[0] being missing.
        ExpectThrows(checks, () => NativeResidualDataInventory.ReconcileCore(plan, initial, files[1..]), "absence without any ARMED intent rejected");
        ExpectThrows(checks, () => NativeResidualDataInventory.ReconcileCore(plan, first, files), "outcome contradicted by original still present rejected");
        // Here files[2], inside the selected sequence, is missing while files[3] is present, so
        // the absence is not a prefix.
        ExpectThrows(checks, () => NativeResidualDataInventory.ReconcileCore(plan, first, [files[1],files[3]]), "missing later selected suffix rejected");
        ExpectThrows(checks, () => NativeResidualDataInventory.ReconcileCore(plan, Make(3), []), "missing preserved original rejected");
        // Each variant alters exactly one field of files[1]. A tuple that differs in any single
        // field must not stand in for the original.
        var changedOriginals = new[] { files[1] with { FileId=new string('f',32)}, files[1] with { Volume=new string('f',16)},
            files[1] with { Sha256=new string('f',64)}, files[1] with { Bytes=11}, files[1] with { Path=Path.Combine(root,"foreign")} };
        foreach (var changed in changedOriginals)
            ExpectThrows(checks, () => NativeResidualDataInventory.ReconcileCore(plan, first,
                new[] { changed, files[2], files[3] }), "replacement ID/volume/hash/size/path cannot match original tuple");
        ExpectThrows(checks, () => NativeResidualDataInventory.ReconcileCore(plan, first,
            new[] { files[2],files[1],files[3] }), "noncanonical present ordering rejected");
        ExpectThrows(checks, () => NativeResidualDataInventory.ReconcileCore(plan, first,
            new[] { files[1],files[1],files[3] }), "duplicate present tuple rejected");
        // Outcome counts -1 and 4 fall outside the three-step sequence. The other four entries
        // each break one of: the interrupted value, the status string, the grant or the completion
        // claim.
        var bad = new[] { Make(-1), Make(4), Make(1,3,"ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED"),
            Make(1,2,"unknown"), Make(1) with { RemovalAuthorization="GRANTED" },
            Make(1) with { UninstallCompletion="CONFIRMED"} };
        foreach (var observation in bad)
            ExpectThrows(checks, () => NativeResidualDataInventory.ReconcileCore(plan, observation, files[1..]),
                "invalid cursor/status/grant/completion cannot explain residual partition");
        // All inventory lists are empty and every grant is "NOT_GRANTED". The non-data check
        // depends only on field equality, so no real inventory content is needed.
        var controls = new UninstallControlInventoryObservation("cylavan.uninstall-control-inventory-observation.v1",
            cleanup.InstallationId, cleanup.UninstallId, cleanup.CatalogSha256, [], [], [], [], [], [], "SYNTHETIC", "NOT_GRANTED");
        var package = new UninstallPackageInventoryObservation("cylavan.uninstall-package-inventory-observation.v2",
            [], [], [], "SYNTHETIC", "NOT_GRANTED");
        var identity = new UninstallIdentityInventoryObservation("cylavan.uninstall-identity-inventory-observation.v8",
            cleanup.InstallationId, cleanup.UninstallId, cleanup.CatalogSha256, new IdentityInventoryMetadata([], [],
            "SYNTHETIC","NOT_GRANTED"), [], [], controls, package, "NOT_GRANTED","NOT_GRANTED");
        var data = new UninstallDataInventoryObservation("cylavan.uninstall-data-inventory-observation.v1",
            cleanup.InstallationId, cleanup.UninstallId, [], "SYNTHETIC", "NOT_GRANTED", "NOT_GRANTED", "NOT_GRANTED");
        var original = new UninstallCombinedInventory("cylavan.uninstall-combined-inventory.v2", cleanup.OwnerSid, identity, data, null);
        // Only Data.Status differs between the two arguments, and the call must return without
        // throwing.
        InstallationUninstallCurrentInventory.RequireNonDataSnapshotMatch(original,
            original with { Data = data with { Status = "RESIDUAL_DATA_CHECKED_SEPARATELY"} });
        Expect(true, "non-data comparison explicitly excludes old queue snapshot claims");
        var changedProofs = new[] { original with { OwnerSid="foreign"}, original with { Protocol="foreign"},
            original with { Identity=identity with { CatalogSha256=new string('f',64)}},
            original with { Identity=identity with { Controls=controls with { Status="changed"}}},
            original with { Identity=identity with { Packages=package with { OtherVersionDirectories=["unexpected"]}}},
            original with { Identity=identity with { CaptureAuthorization="GRANTED"}},
            original with { OwnerSid=new string('x',1<<20)}};
        foreach (var changed in changedProofs)
            ExpectThrows(checks, () => InstallationUninstallCurrentInventory.RequireNonDataSnapshotMatch(original, changed),
                "non-data owner/protocol/catalog/control/package/grant/bound change rejected");
        // Reflection over public and non-public instance constructors requires that every
        // constructor be private.
        Expect(typeof(NativeRemovalInventoryFile).GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .All(c => c.IsPrivate), "portable partition cannot construct original native file holder");
        if (!OperatingSystem.IsWindows())
        {
            var refused = false;
            // The null arguments make the check meaningful. A null dereference would throw a
            // different exception and escape uncaught, so a refusal proves the platform guard runs
            // before any argument is used.
            try { UninstallSingleDataRemoval.InspectResidualWindows(null!,null!,null!,null!,null!); }
            catch (PlatformNotSupportedException) { refused = true; }
            Expect(refused, "native residual inspection refuses Linux before caller path access");
        }
        // The anonymous result is constant apart from the label list, and its execution, recovery
        // and authorization fields are fixed strings.
        return new { status = "RESIDUAL_DATA_PARTITION_COMPONENT_PASS", checks,
            executionStatus = "NOT_RUN", recoveryOutcome = "NOT_IMPLEMENTED",
            removalAuthorization = "NOT_GRANTED", providerFixtureProof = "NOT_RUN" };
    }
}
