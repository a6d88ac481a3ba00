/*
 * Exercises three journaled uninstall operations in directories under the fixture root: identity
 * removal, package removal and per-file data removal. Each follows the same order of writing the
 * plan, creating a step directory, arming the step and recording its absence. Inspection calls
 * between the steps capture the status at each point. The refusal checks cover out-of-range or
 * out-of-order sequences, writing twice into a step, and intents or plans that change after the
 * journal was written. Some callbacks are counted to show how many times each operation invokes
 * them.
 */
using CylaVan.Installer;

// The installer assembly is marked windows-only as a whole; these tests reach only its portable paths.
#pragma warning disable CA1416

namespace CylaVan.Tests.Installer;

public sealed class OperationTests
{
    [Fact]
    public void Identity_operation_plans_certificate_before_key_and_journals_each_step()
    {
        using var fixture = new InstallerFixture();
        var intents = InstallerFixture.IdentityIntents(InstallerFixture.CleanupBinding(), InstallerFixture.Scope());
        var root = fixture.NewDirectory("identity");
        var checks = 0;
        // The journal is read again on every call, so each result reflects the state at the moment
        // of the call.
        IdentityOperationObservation Inspect() => UninstallIdentityOperation.InspectCore(root, intents, () => { });

        // The plan comes from the intents alone; root is not touched.
        var plan = UninstallIdentityOperation.PlanCore(intents);
        // Only PrepareCore's callback is counted, and it must run at least five times.
        UninstallIdentityOperation.PrepareCore(root, intents, () => checks++);
        var prepared = Inspect();
        UninstallIdentityOperation.ArmCore(root, intents, 1, () => { });
        var armed = Inspect();
        // Once step 1's absence is recorded, no step is interrupted and one absence is reconciled.
        UninstallIdentityOperation.RecordAbsenceCore(root, intents, 1, () => { }, () => { });
        var reconciled = Inspect();
        UninstallIdentityOperation.ArmCore(root, intents, 2, () => { });
        UninstallIdentityOperation.RecordAbsenceCore(root, intents, 2, () => { }, () => { });

        // The certificate step comes first because it references the key removed in step 2.
        Assert.Equal(new[] { (1, "CERTIFICATE"), (2, "CNG_KEY") }, plan.Steps.Select(s => (s.Sequence, s.Kind)));
        // The plan is bound to the SHA-256 of the encoded intents, which is why any later change
        // to the intents is detected.
        Assert.Equal(InstallerFixture.Hash(UninstallIdentityIntents.EncodeCore(intents)), plan.IntentsSha256);
        Assert.True(checks >= 5);
        Assert.Equal((2, null, "PLAN_RECORDED_NOTHING_REMOVED"), (prepared.PlannedSteps, prepared.InterruptedStep, prepared.Status));
        Assert.Equal((1, "ARMED_NOT_REMOVED_RECOVERY_REQUIRED"), (armed.InterruptedStep, armed.Status));
        Assert.Equal((null, 1, "LOCAL_RECONCILED_IDENTITY_ABSENCE_PREFIX_NO_REMOVAL_PROOF"), (reconciled.InterruptedStep, reconciled.ReconciledAbsences, reconciled.Status));
        // Both absences are reconciled, yet no outcome is recorded and removal authorization stays
        // NOT_GRANTED.
        Assert.Equal((2, 0, "NOT_GRANTED"), (Inspect().ReconciledAbsences, Inspect().RecordedOutcomes, Inspect().RemovalAuthorization));
    }

    [Fact]
    public void Identity_operation_refuses_out_of_order_steps_rewrites_and_changed_intents()
    {
        using var fixture = new InstallerFixture();
        var intents = InstallerFixture.IdentityIntents(InstallerFixture.CleanupBinding(), InstallerFixture.Scope());
        var root = fixture.NewDirectory("identity");
        // The journal is prepared once here; every refusal below runs against it.
        UninstallIdentityOperation.PrepareCore(root, intents, () => { });
        // Returns the refusal message for comparison, and fails if any other exception type is
        // thrown.
        string Refused(Action action) => Assert.Throws<InvalidDataException>(action).Message;

        Assert.Equal("identity_operation_not_empty", Refused(() => UninstallIdentityOperation.PrepareCore(root, intents, () => { })));
        // With two planned steps, sequences 0 and 3 are out of range, and 2 is refused while step
        // 1 is unresolved.
        Assert.Equal("identity_operation_sequence", Refused(() => UninstallIdentityOperation.ArmCore(root, intents, 0, () => { })));
        Assert.Equal("identity_operation_sequence", Refused(() => UninstallIdentityOperation.ArmCore(root, intents, 3, () => { })));
        Assert.Equal("identity_operation_unresolved_predecessor", Refused(() => UninstallIdentityOperation.ArmCore(root, intents, 2, () => { })));
        // A different DataPhaseSha256 changes the encoded intents, so they no longer match the
        // prepared journal.
        Assert.Equal("identity_operation_changed", Refused(() => UninstallIdentityOperation.InspectCore(root, intents with { DataPhaseSha256 = InstallerFixture.A }, () => { })));
        Assert.Throws<InvalidDataException>(() => UninstallIdentityOperation.PlanCore(intents with { RemovalAuthorization = "GRANTED" }));
        Assert.Throws<InvalidDataException>(() => UninstallIdentityOperation.PlanCore(intents with { PreservedKeys = [intents.Keys[0].Key.Descriptor.Name] }));

        // A step directory created by hand, without an arm, cannot have its absence recorded.
        Directory.CreateDirectory(UninstallIdentityOperation.StepDirectory(root, 1));
        Assert.Equal("identity_absence_original_arm_required", Refused(() => UninstallIdentityOperation.RecordAbsenceCore(root, intents, 1, () => { }, () => { })));
        // ArmExistingCore arms the directory created above. Calling it again is refused because
        // that directory is no longer empty.
        UninstallIdentityOperation.ArmExistingCore(root, intents, 1, () => { });
        Assert.Equal("identity_operation_empty_current_step_required", Refused(() => UninstallIdentityOperation.ArmExistingCore(root, intents, 1, () => { })));
        // An unexpected outcome.json in a step directory makes the journal no longer match.
        File.WriteAllText(Path.Combine(UninstallIdentityOperation.StepDirectory(root, 1), "outcome.json"), "CONFIRMED");
        Assert.Equal("identity_operation_changed", Refused(() => UninstallIdentityOperation.InspectCore(root, intents, () => { })));
    }

    [Fact]
    public void Package_operation_removes_files_before_archives_and_journals_each_step()
    {
        using var fixture = new InstallerFixture();
        var binding = InstallerFixture.CleanupBinding();
        var scope = InstallerFixture.Scope();
        var (intents, packages) = fixture.PackageIntents(binding, scope);
        var root = fixture.NewDirectory("packages");
        PackageOperationObservation Inspect() => UninstallPackageOperation.InspectCore(root, intents, packages, () => { });
        string Refused(Action action) => Assert.Throws<InvalidDataException>(action).Message;

        var plan = UninstallPackageOperation.PlanCore(intents, packages);
        UninstallPackageOperation.PrepareCore(root, intents, packages, () => { });
        var prepared = Inspect();
        // Before step 1's directory exists, ArmExistingCore is refused, so it needs an existing,
        // empty step directory.
        Assert.Equal("package_operation_empty_current_step_required", Refused(() => UninstallPackageOperation.ArmExistingCore(root, intents, packages, 1, () => { })));
        Directory.CreateDirectory(UninstallPackageOperation.StepDirectory(root, 1));
        // A step directory with nothing in it already reports step 1 as interrupted.
        var created = Inspect();
        UninstallPackageOperation.ArmExistingCore(root, intents, packages, 1, () => { });
        var armed = Inspect();
        UninstallPackageOperation.RecordAbsenceCore(root, intents, packages, 1, () => { }, () => { });
        var reconciled = Inspect();

        // UI.exe is removed as a FILE step before the current.zip ARCHIVE step; the older tree
        // adds no step.
        Assert.Equal(new[] { (1, "FILE"), (2, "ARCHIVE") }, plan.Steps.Select(s => (s.Sequence, s.Kind)));
        Assert.Equal((2, "PACKAGE_PLAN_RECORDED_NOTHING_REMOVED"), (prepared.PlannedFiles, prepared.Status));
        Assert.Equal((1, "PACKAGE_STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED"), (created.InterruptedStep, created.Status));
        Assert.Equal((1, "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED"), (armed.InterruptedStep, armed.Status));
        Assert.Equal((null, 1, "LOCAL_RECONCILED_PACKAGE_ABSENCE_PREFIX_NO_REMOVAL_PROOF"), (reconciled.InterruptedStep, reconciled.ReconciledAbsences, reconciled.Status));
        // Reconciling an absence grants no removal, completion or capture authorization.
        Assert.Equal(("NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED"), (reconciled.RemovalAuthorization, reconciled.UninstallCompletion, reconciled.CaptureAuthorization));

        // The same binding and packages encoded with C in place of B give intents that differ from
        // those the journal was prepared with.
        var otherPhase = UninstallPackageIntents.EncodeCore(binding, InstallerFixture.C, packages, [scope]);
        Assert.Equal("package_operation_not_empty", Refused(() => UninstallPackageOperation.PrepareCore(root, intents, packages, () => { })));
        Assert.Equal("package_operation_changed", Refused(() => UninstallPackageOperation.InspectCore(root, otherPhase, packages, () => { })));
        // With no current package the plan is refused.
        Assert.Throws<InvalidDataException>(() => UninstallPackageOperation.PlanCore(intents, packages with { CurrentPackages = [] }));
        // Step 2 was never armed, so its absence cannot be recorded.
        Assert.Equal("package_absence_original_arm_required", Refused(() => UninstallPackageOperation.RecordAbsenceCore(root, intents, packages, 2, () => { }, () => { })));
        Assert.Equal("package_operation_sequence", Refused(() => UninstallPackageOperation.ArmExistingCore(root, intents, packages, 3, () => { })));
    }

    [Fact]
    public void Data_removal_batch_arms_each_file_and_records_its_reconciled_absence()
    {
        using var fixture = new InstallerFixture();
        var binding = InstallerFixture.CleanupBinding();
        var files = fixture.DataFiles(3);
        // Files 0 and 2 are selected and file 1 is preserved, so Selected has two entries and
        // Step(1) describes files[2].
        var plan = new BatchDataRemovalPlan("cylavan.batch-data-removal-plan.v1", binding, InstallerFixture.E, [files[0], files[2]], [files[1]]);
        var root = fixture.NewDirectory("data");
        SingleDataRemovalDescriptor Step(int i) => new("cylavan.single-data-removal-descriptor.v1", binding, plan.PlanSha256, plan.Selected[i]);
        // Step directories are named by their sequence as eight zero-padded digits, and the test
        // creates each one before arming it.
        var step1 = Path.Combine(root, "00000001");
        var step2 = Path.Combine(root, "00000002");
        var (armChecks, absentChecks) = (0, 0);

        UninstallSingleDataRemoval.WriteBatchPlanCore(root, plan, () => { });
        Directory.CreateDirectory(step1);
        // ArmCore's callback is counted here and WriteAbsenceCore's below; each must run three
        // times for one step.
        UninstallSingleDataRemoval.ArmCore(step1, Step(0), () => armChecks++);
        // Step 1 is armed but its absence is not yet written, so batch recovery reports step 1 as
        // interrupted.
        var armed = UninstallSingleDataRemoval.InspectBatchRecoveryCore(root, plan, () => { });
        UninstallSingleDataRemoval.WriteAbsenceCore(step1, Step(0), () => absentChecks++);
        Directory.CreateDirectory(step2);
        UninstallSingleDataRemoval.ArmCore(step2, Step(1), () => { });
        var progress = UninstallSingleDataRemoval.InspectBatchRecoveryCore(root, plan, () => { });

        Assert.Equal((3, 3), (armChecks, absentChecks));
        Assert.Equal((1, "ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED"), (armed.InterruptedStep, armed.Status));
        Assert.Equal("ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED", UninstallSingleDataRemoval.InspectMarkersCore(step2, Step(1)));
        // Step 1's absence reads back without error.
        UninstallSingleDataRemoval.ReadAbsenceCore(step1, Step(0));
        // One absence is reconciled, step 2 is armed and interrupted, no outcome is recorded, and
        // removal stays NOT_GRANTED.
        Assert.Equal((1, 2, 0, "NOT_GRANTED"), (progress.ReconciledAbsences, progress.InterruptedStep, progress.RecordedOutcomes, progress.RemovalAuthorization));

        // Arming again or writing the absence again into step 1 throws IOException, so existing
        // markers are not replaced.
        Assert.Throws<IOException>(() => UninstallSingleDataRemoval.ArmCore(step1, Step(0), () => { }));
        Assert.Throws<IOException>(() => UninstallSingleDataRemoval.WriteAbsenceCore(step1, Step(0), () => { }));
        // Step 1's armed marker read with a descriptor for a different file is refused.
        Assert.Equal("single_removal_armed_changed", Assert.Throws<InvalidDataException>(() => UninstallSingleDataRemoval.ReadArmedCore(step1, Step(0) with { File = files[1] })).Message);
        // A plan whose preserved list differs from the one written no longer matches the journal.
        Assert.Equal("batch_removal_plan_changed", Assert.Throws<InvalidDataException>(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(root, plan with { Preserved = [] }, () => { })).Message);
        // A file that is both selected and preserved cannot be encoded.
        Assert.Throws<InvalidDataException>(() => UninstallSingleDataRemoval.EncodeBatchPlan(plan with { Preserved = [files[0]] }));
        // The status "REMOVED" is not eligible.
        Assert.False(UninstallSingleDataRemoval.Eligible("REMOVED"));
    }
}
