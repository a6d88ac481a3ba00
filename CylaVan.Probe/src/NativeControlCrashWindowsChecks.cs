/*
 * Drives a crash-and-resume fixture for native control removal on Windows. The parent writes a
 * JSON descriptor, starts this same executable as a child with the descriptor path and its hash,
 * and expects the child to exit with a boundary-specific code during step 1. The parent then
 * checks the step directory, the residual state, a first resume that finishes the plan, the
 * handoff state and the outcome status. A second resume must change nothing, and the plan, root,
 * arm and outcome files are compared byte for byte. CrashChild is the child side: it verifies the
 * descriptor, then applies the plan until it hits the chosen boundary.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using CylaVan.Installer;
using Ralbevia.Updates;

/// <summary>
/// Descriptor passed to the crash child. Boundary is left out of the JSON when it has its default
/// value, KernelConfirmed, so the child's re-serialization still matches the bytes on
/// disk.
/// </summary>
internal sealed record NativeControlCrashInput(
    string Protocol,string Recovery,string Publisher,string RequestPin,string ManifestPin,
    string Journal,string Store,string PublicKeyBase64,string SignerPin,
    [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]
    ControlResumeBoundary Boundary=ControlResumeBoundary.KernelConfirmed);

internal static class NativeControlCrashWindowsChecks
{
    private static void Require(bool ok,string code){if(!ok)throw new InvalidDataException(code);}
    /// <summary>
    /// FileMode.CreateNew makes the write fail if the file already exists, so each evidence
    /// directory can be used by only one run. Flush(true) also flushes to disk before the stream
    /// closes.
    /// </summary>
    private static void Write(string path,byte[]bytes){using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);stream.Write(bytes);stream.Flush(true);}

    internal static ControlRecoveryReceipt Run(NativeControlCrashInput input,string evidence,int selected,int deferred,bool renewed)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("native_control_crash_fixture_requires_windows");
        Require(Enum.IsDefined(input.Boundary),"fixture_control_boundary_defined");
        var inputPath=Path.Combine(evidence,"control-crash-input.json");
        // These exact bytes are hashed and passed to the child, which compares that hash with the
        // file and then re-serializes the parsed record to confirm the encoding round-trips.
        var inputBytes=JsonSerializer.SerializeToUtf8Bytes(input);Write(inputPath,inputBytes);
        var publicKey=Convert.FromBase64String(input.PublicKeyBase64);
        var planPath=Path.Combine(input.Journal,"control-plan.json");var rootPath=Path.Combine(input.Journal,"control-root.json");
        var originalPlan=File.ReadAllBytes(planPath);var originalRoot=File.ReadAllBytes(rootPath);
        var start=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
        // When the host process is the dotnet launcher, the assembly path must come first so the
        // launcher runs this assembly before the child flag is read.
        if(Path.GetFileNameWithoutExtension(Environment.ProcessPath!).Equals("dotnet",StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(typeof(NativeControlCrashWindowsChecks).Assembly.Location);
        foreach(var arg in new[]{"--native-recovery-control-crash-child",inputPath,UninstallPackagePhase.Hash(inputBytes)})
            start.ArgumentList.Add(arg);
        using var child=Process.Start(start)??throw new InvalidDataException("fixture_control_child_start");
        // Both pipes are read asynchronously before waiting, so a child that fills a redirected
        // output buffer cannot block the wait.
        var stdout=child.StandardOutput.ReadToEndAsync();var stderr=child.StandardError.ReadToEndAsync();
        // The timeout is 120 seconds. Kill(true) also ends the child's descendants, and the second
        // wait lets the process finish exiting before the failure is raised.
        if(!child.WaitForExit(120_000)){child.Kill(true);child.WaitForExit();throw new InvalidDataException("fixture_owned_control_child_timeout");}
        var childEvidence=Path.Combine(evidence,"control-crash-child.json");
        Write(childEvidence,JsonSerializer.SerializeToUtf8Bytes(new{exitCode=child.ExitCode,stdout=stdout.GetAwaiter().GetResult(),stderr=stderr.GetAwaiter().GetResult()}));
        // Only the exit code that CrashChild uses at this boundary is accepted. A normal return or
        // a crash at another boundary fails here.
        Require(child.ExitCode==ExitCode(input.Boundary),"fixture_actual_control_boundary_crash_exit_required");
        var dir=UninstallControlOperation.StepDirectory(input.Journal,1);
        // Step 1 must hold exactly these entries, in ordinal order. Created has none,
        // OutcomeRecorded has armed and outcome, and the removal boundaries have armed only.
        var names=input.Boundary switch{
            ControlResumeBoundary.Created=>Array.Empty<string>(),
            ControlResumeBoundary.OutcomeRecorded=>new[]{"armed.json","outcome.json"},
            _=>new[]{"armed.json"}};
        Require(Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal).SequenceEqual(names),
            "fixture_control_exact_crash_boundary_namespace");
        // Snapshots taken before any resume, or null when the file is absent, for the byte
        // comparison after the completed retry.
        var armedBeforeResume=File.Exists(Path.Combine(dir,"armed.json"))?File.ReadAllBytes(Path.Combine(dir,"armed.json")):null;
        var outcomeBeforeResume=File.Exists(Path.Combine(dir,"outcome.json"))?File.ReadAllBytes(Path.Combine(dir,"outcome.json")):null;
        // At Created and Armed all three values are 0 or false. KernelConfirmed gives priorLocal
        // 0, removalStarted true and priorReconciled 1. OutcomeRecorded gives priorLocal 1,
        // removalStarted true and priorReconciled 0.
        var priorLocal=input.Boundary==ControlResumeBoundary.OutcomeRecorded?1:0;
        var removalStarted=input.Boundary==ControlResumeBoundary.KernelConfirmed||input.Boundary==ControlResumeBoundary.OutcomeRecorded;
        var priorReconciled=input.Boundary==ControlResumeBoundary.KernelConfirmed?1:0;
        var residual=InstallationUninstallResidualRecoveredControls.InspectWindows(input.Recovery,input.Publisher,input.RequestPin,input.ManifestPin,input.Journal,input.Store,publicKey,input.SignerPin);
        // Example with selected=4 and deferred=2 at KernelConfirmed: no local absences
        // yet, the interrupted original is absent, and 4-1+2=5 originals are still held.
        Require(residual.CurrentAbsencesAfterLocalOutcomes==priorLocal
            &&residual.InterruptedOriginalAbsent==(input.Boundary==ControlResumeBoundary.KernelConfirmed)
            &&residual.HeldRemainingOriginals==selected-(removalStarted?1:0)+deferred
            &&residual.UninstallCompletion=="NOT_CONFIRMED",
            "fixture_actual_original_parent_absence_after_control_kernel_child_crash");
        var reconciled=UninstallControlOperation.ResumeSignedWindows(input.Recovery,input.Publisher,input.RequestPin,input.ManifestPin,input.Journal,input.Store,publicKey,input.SignerPin);
        // The absence found at KernelConfirmed is counted as reconciled in this
        // session, never as a prior outcome. Every other selected control is removed here, e.g.
        // 4-0-1=3.
        Require(reconciled.PriorLocalOutcomes==priorLocal
            &&reconciled.PriorReconciledOutcomes==0
            &&reconciled.ReconciledInSession==priorReconciled
            &&reconciled.RemovedInSession==selected-priorLocal-priorReconciled
            &&reconciled.RecordedLocalOutcomes==selected
            &&reconciled.PreservedDeferredControls==deferred
            &&reconciled.Renewed==renewed
            &&reconciled.OriginalKernelConfirmation=="NOT_RECREATED"
            &&reconciled.RemovalAuthorization=="NOT_GRANTED"
            &&reconciled.UninstallCompletion=="NOT_CONFIRMED"
            &&reconciled.CaptureAuthorization=="NOT_GRANTED",
            "fixture_actual_control_absence_reconciliation_remaining_native_resume_no_whole_grants");
        var handoff=InstallationUninstallResidualControlHandoff.InspectWindows(input.Recovery,input.Publisher,input.RequestPin,input.ManifestPin,input.Journal,input.Store,publicKey,input.SignerPin);
        // After the first resume every selected control counts as absent, no delete holders
        // remain, and only the deferred controls are still held, for example 2.
        Require(handoff.Handoff.ActualDeleteHolders==0&&handoff.Residual.HeldRemainingOriginals==deferred
            &&handoff.Residual.CurrentAbsencesAfterLocalOutcomes==selected
            &&!handoff.Residual.InterruptedOriginalAbsent,
            "fixture_fresh_completed_control_residual_native_resource");
        // The step 1 outcome is read after the first resume, because at Created and Armed it does
        // not exist before then.
        var absenceBytes=File.ReadAllBytes(Path.Combine(dir,"outcome.json"));
        using(var document=JsonDocument.Parse(absenceBytes))
            Require(document.RootElement.GetProperty("Status").GetString()==(priorReconciled==1
                    ?"ORIGINAL_CONTROL_ABSENCE_RECONCILED_NOT_NATIVE_CONFIRMATION"
                    :"ORIGINAL_NATIVE_CONTROL_REMOVED_IN_SESSION"),
                "fixture_separate_absence_outcome_never_original_kernel_claim");
        // Second resume over the finished journal. For example, at OutcomeRecorded with 4
        // selected, the first resume removed 3, and this one must report 4 prior outcomes with
        // nothing removed or reconciled.
        var completed=UninstallControlOperation.ResumeSignedWindows(input.Recovery,input.Publisher,input.RequestPin,input.ManifestPin,input.Journal,input.Store,publicKey,input.SignerPin);
        Require(completed.PriorLocalOutcomes==selected&&completed.PriorReconciledOutcomes==priorReconciled
                &&completed.RemovedInSession==0&&completed.ReconciledInSession==0&&completed.UninstallCompletion=="NOT_CONFIRMED",
            "fixture_completed_control_resume_public_key_retry_without_mutation");
        // The plan and root must be unchanged by both resumes. Pre-existing arm and outcome files
        // and the outcome written by the first resume must survive the retry unchanged.
        Require(originalPlan.AsSpan().SequenceEqual(File.ReadAllBytes(planPath))&&originalRoot.AsSpan().SequenceEqual(File.ReadAllBytes(rootPath))
            &&(armedBeforeResume==null||armedBeforeResume.AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(dir,"armed.json"))))
            &&(outcomeBeforeResume==null||outcomeBeforeResume.AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(dir,"outcome.json"))))
            &&absenceBytes.AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(dir,"outcome.json"))),
            "fixture_original_bound_plan_root_arm_absence_outcome_preserved");
        Write(Path.Combine(evidence,"control-resume.json"),JsonSerializer.SerializeToUtf8Bytes(new{
            interrupted=residual,reconciled,residualHandoff=handoff,completedRetry=completed,claimEnvelope="NOT_RUN"}));
        return reconciled;
    }

    /// <summary>
    /// Each boundary maps to a distinct exit code, so the parent can tell which boundary the child
    /// stopped at. Undefined values throw.
    /// </summary>
    private static int ExitCode(ControlResumeBoundary boundary)=>boundary switch{
        ControlResumeBoundary.Created=>86,
        ControlResumeBoundary.Armed=>87,
        ControlResumeBoundary.KernelConfirmed=>79,
        ControlResumeBoundary.OutcomeRecorded=>88,
        _=>throw new InvalidDataException("fixture_control_boundary_defined")};

    /// <summary>
    /// The child holds a lease on the descriptor's directory and an open handle to the descriptor.
    /// It checks that both the directory and the file belong to the current user, and that the
    /// file's SHA-256 equals the pin from the parent, before parsing anything.
    /// </summary>
    internal static void CrashChild(string descriptor,string pin)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("native_control_crash_child_requires_windows");
        using var parent=NativeDirectoryLease.AcquireWindows(new[]{Path.GetDirectoryName(descriptor)});
        using var file=NativeInventoryFile.OpenWindows(descriptor,1024*1024,false);
        var owner=(WindowsIdentity.GetCurrent().User?.Value)??throw new InvalidDataException("fixture_control_child_owner");
        WindowsPrivateDirectory.Validate(Path.GetDirectoryName(descriptor),owner);
        NativeRotationOriginInventory.CheckOwnerWindows(file,owner);
        Require(file.Sha256==pin,"fixture_control_child_descriptor_pin");
        using var buffer=new MemoryStream();file.CopyToMemoryWindows(buffer);var bytes=buffer.ToArray();
        var input=JsonSerializer.Deserialize<NativeControlCrashInput>(bytes)??throw new InvalidDataException("fixture_control_child_descriptor");
        // Requiring the re-serialized record to match the file byte for byte rejects extra fields,
        // different ordering or any other encoding, which is why Boundary is omitted at its
        // default.
        Require(input.Protocol=="ralbevia.synthetic-native-control-crash.v1"&&bytes.SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(input)),
            "fixture_control_child_closed_encoding");
        Require(Enum.IsDefined(input.Boundary),"fixture_control_boundary_defined");
        using var resume=NativeControlResumeIO.OpenWindows(
            input.Recovery,input.Publisher,input.RequestPin,input.ManifestPin,input.Journal,input.Store,
            Convert.FromBase64String(input.PublicKeyBase64),input.SignerPin);
        // Before each transition the lease, the file handle and the ownership are checked again.
        // Only the selected boundary of step 1 ends the process, and earlier transitions and steps
        // are allowed to proceed.
        resume.ApplyWindows(null,(boundary,step)=>{
            parent.RequireCurrentWindows();file.RequireCurrentWindows();
            NativeRotationOriginInventory.CheckOwnerWindows(file,owner);
            // This crashes the real native remove only; no rollback kernel is claimed.
            if(step.Sequence==1&&boundary==input.Boundary)Environment.Exit(ExitCode(boundary));
        });
        // Reaching this line means ApplyWindows returned without ever hitting the selected
        // boundary at step 1.
        throw new InvalidDataException("fixture_control_child_no_kernel_transition");
    }
}
