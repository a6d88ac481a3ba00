/*
 * Dispatches the probe executable by its first argument to one fixture suite, crash child or
 * helper process, printing each suite's result as JSON. With no recognised mode, it runs the full
 * maintenance-barrier check. Native modes reject a wrong argument count with exit code 2, and a
 * non-Windows host with exit code 3, before creating anything. Modes guarded by an exact
 * one-argument test fall through to the full run when given extra arguments. The full run builds a
 * synthetic profile in a unique temporary directory, asserts the update barrier and quiescence
 * lease directly (partly through child copies of this executable), runs every component suite and
 * prints one aggregate JSON object.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

using Ralbevia.Foundation;
using CylaVan.Windows;
using CylaVan.Installer;
using CylaVan.Probe;

// Mid-resume expiry takes seven operands. args[1] to args[5] pass through as the previous and
// target archives with their digests and the publisher digest; args[6] selects the boundary and
// args[7] the renewed flag through the parsers. Its argument pattern differs from the late-prepare
// mode only in the final two booleans.
if (args.Length!=0 && args[0]=="--native-recovery-control-late-mid-resume-expiry-windows") {
    // The count includes the mode name, so eight means the mode plus seven operands. A mismatch
    // prints usage to stderr and sets exit code 2 without running anything.
    if (args.Length!=8) { Console.Error.WriteLine("Native mid-resume expiry fixture: previous-zip previous-sha256 target-zip target-sha256 publisher-sha256 created|armed|kernel|outcome original|renewed"); Environment.ExitCode=2; return; }
    // The Windows check comes after the count check, so a malformed call reports exit code 2 on
    // every platform rather than 3.
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Native mid-resume expiry fixture requires Windows; no files or identities created"); Environment.ExitCode=3; return; }
    Console.WriteLine(JsonSerializer.Serialize(NativeRecoveryInstallationWindowsChecks.Run(
        args[1],args[2],args[3],args[4],args[5],NativeLateControlCrashWindowsChecks.ParseRenewedCore(args[7]),false,true,false,false,true,
        NativeLateControlCrashWindowsChecks.ParseBoundaryCore(args[6]),true,false,true)));
    return;
}
// Fixture-only modes run a portable suite and print whatever it returns. They match only when the
// mode is the sole argument; otherwise control continues down the chain.
if (args.Length==1 && args[0]=="--late-control-mid-resume-expiry-fixture-only") { Console.WriteLine(JsonSerializer.Serialize(LateControlResumeExpiryFixtureChecks.Run())); return; }
// Late preparation takes the same seven operands and parsers as the mid-resume mode. Only the last
// two booleans passed to Run are swapped (true,false instead of false,true).
if (args.Length!=0 && args[0]=="--native-recovery-control-late-prepare-windows") {
    if (args.Length!=8) { Console.Error.WriteLine("Native late Setup preparation: previous-zip previous-sha256 target-zip target-sha256 publisher-sha256 created|armed|kernel|outcome original|renewed"); Environment.ExitCode=2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Native late Setup preparation requires Windows; no files or identities created"); Environment.ExitCode=3; return; }
    Console.WriteLine(JsonSerializer.Serialize(NativeRecoveryInstallationWindowsChecks.Run(
        args[1],args[2],args[3],args[4],args[5],NativeLateControlCrashWindowsChecks.ParseRenewedCore(args[7]),false,true,false,false,true,
        NativeLateControlCrashWindowsChecks.ParseBoundaryCore(args[6]),true,true,false)));
    return;
}
if (args.Length==1 && args[0]=="--late-control-prepare-fixture-only") { Console.WriteLine(JsonSerializer.Serialize(LateControlPrepareFixtureChecks.Run())); return; }
// Six late boundary names share one handler. The boundary and the renewed flag come from
// substrings of the name. For example, --native-recovery-control-late-armed-renewed-windows gives
// Armed with renewed true, and --native-recovery-control-late-outcome-windows gives
// OutcomeRecorded with renewed false.
if (args.Length!=0 && args[0] is "--native-recovery-control-late-created-windows" or "--native-recovery-control-late-created-renewed-windows" or "--native-recovery-control-late-armed-windows" or "--native-recovery-control-late-armed-renewed-windows" or "--native-recovery-control-late-outcome-windows" or "--native-recovery-control-late-outcome-renewed-windows") {
    // Unlike the mid-resume and prepare modes, the boundary here comes from the name, so only the
    // five archive and digest operands are expected.
    if (args.Length != 6) { Console.Error.WriteLine("Native late boundary fixture: previous-zip previous-sha256 target-zip target-sha256 publisher-sha256"); Environment.ExitCode = 2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Native late boundary fixture requires Windows; no files or identities created"); Environment.ExitCode = 3; return; }
    // A name with neither "-created-" nor "-armed-" falls to OutcomeRecorded, so only the outcome
    // names should reach this default.
    var lateBoundary = args[0].Contains("-created-",StringComparison.Ordinal) ? ControlResumeBoundary.Created : args[0].Contains("-armed-",StringComparison.Ordinal) ? ControlResumeBoundary.Armed : ControlResumeBoundary.OutcomeRecorded;
    // After the boundary, this handler passes true,false,false; the non-late boundary handler
    // passes false,false,false in the same positions.
    Console.WriteLine(JsonSerializer.Serialize(NativeRecoveryInstallationWindowsChecks.Run(
        args[1],args[2],args[3],args[4],args[5],args[0].Contains("-renewed-",StringComparison.Ordinal),false,true,false,false,true,lateBoundary,true,false,false)));
    return;
}
if (args.Length!=0 && args[0] is "--native-recovery-control-late-expiry-windows" or "--native-recovery-control-late-expiry-renewed-windows") {
    // Only the five archive and digest operands are taken; neither boundary nor renewed flag is
    // read from an operand.
    if (args.Length != 6) { Console.Error.WriteLine("Native late control fixture: previous-zip previous-sha256 target-zip target-sha256 publisher-sha256"); Environment.ExitCode = 2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Native late control fixture requires Windows; no files or identities created"); Environment.ExitCode = 3; return; }
    // The late expiry modes always use the KernelConfirmed boundary; only the renewed flag varies with
    // the mode name.
    Console.WriteLine(JsonSerializer.Serialize(NativeRecoveryInstallationWindowsChecks.Run(
        args[1],args[2],args[3],args[4],args[5],args[0]=="--native-recovery-control-late-expiry-renewed-windows",false,true,false,false,true,ControlResumeBoundary.KernelConfirmed,true,false,false)));
    return;
}
// Non-late boundary modes map names to boundaries exactly like the late handler. The only
// difference in the call is false instead of true in the first position after the boundary.
if (args.Length!=0 && args[0] is "--native-recovery-control-created-windows" or "--native-recovery-control-created-renewed-windows" or "--native-recovery-control-armed-windows" or "--native-recovery-control-armed-renewed-windows" or "--native-recovery-control-outcome-windows" or "--native-recovery-control-outcome-renewed-windows") {
    if (args.Length != 6) { Console.Error.WriteLine("Native control boundary fixture: previous-zip previous-sha256 target-zip target-sha256 publisher-sha256"); Environment.ExitCode = 2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Native control boundary fixture requires Windows; no files or identities created"); Environment.ExitCode = 3; return; }
    // -created- is tested before -armed-. For example,
    // --native-recovery-control-created-renewed-windows gives Created with renewed true, and
    // --native-recovery-control-outcome-windows contains neither substring, so it gives
    // OutcomeRecorded with renewed false.
    var boundary = args[0].Contains("-created-",StringComparison.Ordinal) ? ControlResumeBoundary.Created : args[0].Contains("-armed-",StringComparison.Ordinal) ? ControlResumeBoundary.Armed : ControlResumeBoundary.OutcomeRecorded;
    Console.WriteLine(JsonSerializer.Serialize(NativeRecoveryInstallationWindowsChecks.Run(
        args[1],args[2],args[3],args[4],args[5],args[0].Contains("-renewed-",StringComparison.Ordinal),false,true,false,false,true,boundary,false,false,false)));
    return;
}
// Crash-child modes take exactly two operands after the mode and pass them unchanged to the
// matching CrashChild. Nothing is printed here; any output or exit behaviour comes from CrashChild
// itself.
if (args.Length!=0 && args[0]=="--native-recovery-control-crash-child") {
    if (args.Length!=3) { Console.Error.WriteLine("Internal native control child requires pinned descriptor"); Environment.ExitCode=2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Native control child requires Windows; no control mutation"); Environment.ExitCode=3; return; }
    NativeControlCrashWindowsChecks.CrashChild(args[1],args[2]);
    return;
}
// The package crash child follows the same shape as the control child, with two positional
// operands and exit codes 2 and 3 for a bad count or a non-Windows host.
if (args.Length!=0 && args[0]=="--native-recovery-package-crash-child") {
    if (args.Length!=3) { Console.Error.WriteLine("Internal native package child requires pinned descriptor"); Environment.ExitCode=2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Native package child requires Windows; no package mutation"); Environment.ExitCode=3; return; }
    NativePackageCrashWindowsChecks.CrashChild(args[1],args[2]);
    return;
}
// The identity crash child follows the same shape, handing its two operands to
// NativeRecoveryIdentityWindowsChecks.CrashChild.
if (args.Length!=0 && args[0]=="--native-recovery-identity-crash-child") {
    if (args.Length!=3) { Console.Error.WriteLine("Internal native identity child requires pinned descriptor"); Environment.ExitCode=2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Native identity child requires Windows; no identity mutation"); Environment.ExitCode=3; return; }
    NativeRecoveryIdentityWindowsChecks.CrashChild(args[1],args[2]);
    return;
}
// Resume modes call Run with only the eleven leading values, without a boundary or trailing flags.
// The renewed flag is true only for the exact renewed name.
if (args.Length!=0 && args[0] is "--native-recovery-control-resume-windows" or "--native-recovery-control-resume-renewed-windows") {
    if (args.Length != 6) { Console.Error.WriteLine("Native control recovery fixture: previous-zip previous-sha256 target-zip target-sha256 publisher-sha256"); Environment.ExitCode = 2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Native control recovery fixture requires Windows; no files or identities created"); Environment.ExitCode = 3; return; }
    Console.WriteLine(JsonSerializer.Serialize(NativeRecoveryInstallationWindowsChecks.Run(
        args[1],args[2],args[3],args[4],args[5],args[0]=="--native-recovery-control-resume-renewed-windows",false,true,false,false,true)));
    return;
}
// Nine recovery names map to five flags by exact comparison. renewed is true for each renewed
// variant and also for the expired name; expired is set only by its own name; apply, absence and
// resume are each set by their plain and renewed names. For example,
// --native-recovery-package-absence-renewed-windows sets renewed and absence, while
// --native-recovery-installation-windows sets none.
if (args.Length!=0 && args[0] is "--native-recovery-installation-windows" or "--native-recovery-renewed-windows" or "--native-recovery-expired-windows" or "--native-recovery-package-apply-windows" or "--native-recovery-package-apply-renewed-windows" or "--native-recovery-package-absence-windows" or "--native-recovery-package-absence-renewed-windows" or "--native-recovery-package-resume-windows" or "--native-recovery-package-resume-renewed-windows") {
    if (args.Length != 6) { Console.Error.WriteLine("Native recovery fixture: previous-zip previous-sha256 target-zip target-sha256 publisher-sha256"); Environment.ExitCode = 2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Native recovery fixture requires Windows; no files or identities created"); Environment.ExitCode = 3; return; }
    Console.WriteLine(JsonSerializer.Serialize(NativeRecoveryInstallationWindowsChecks.Run(
        args[1],args[2],args[3],args[4],args[5],args[0]=="--native-recovery-renewed-windows" || args[0]=="--native-recovery-expired-windows" || args[0]=="--native-recovery-package-apply-renewed-windows" || args[0]=="--native-recovery-package-absence-renewed-windows" || args[0]=="--native-recovery-package-resume-renewed-windows",
        args[0]=="--native-recovery-expired-windows",args[0]=="--native-recovery-package-apply-windows" || args[0]=="--native-recovery-package-apply-renewed-windows",args[0]=="--native-recovery-package-absence-windows" || args[0]=="--native-recovery-package-absence-renewed-windows",args[0]=="--native-recovery-package-resume-windows" || args[0]=="--native-recovery-package-resume-renewed-windows")));
    return;
}
// Each one-argument mode below runs a single suite and prints its serialized result.
if (args.Length==1 && args[0]=="--late-control-boundary-fixture-only") { Console.WriteLine(JsonSerializer.Serialize(LateControlBoundaryFixtureChecks.Run())); return; }
if (args.Length==1 && args[0]=="--late-control-crash-fixture-only") { Console.WriteLine(JsonSerializer.Serialize(LateControlCrashFixtureChecks.Run())); return; }
if (args.Length==1 && args[0]=="--native-late-control-renewal-only") { Console.WriteLine(JsonSerializer.Serialize(NativeLateControlRenewalChecks.Run())); return; }
if (args.Length==1 && args[0]=="--late-control-renewal-only") { Console.WriteLine(JsonSerializer.Serialize(LateControlRenewalChecks.Run())); return; }
if (args.Length==1 && args[0]=="--control-crash-boundaries-only") { Console.WriteLine(JsonSerializer.Serialize(ControlCrashBoundaryChecks.Run())); return; }
if (args.Length==1 && args[0]=="--control-resume-io-only") { Console.WriteLine(JsonSerializer.Serialize(ControlResumeIOChecks.Run())); return; }
if (args.Length==1 && args[0]=="--residual-control-handoff-only") { Console.WriteLine(JsonSerializer.Serialize(ResidualControlHandoffChecks.Run())); return; }
if (args.Length==1 && args[0]=="--residual-control-graph-only") { Console.WriteLine(JsonSerializer.Serialize(ResidualControlGraphChecks.Run())); return; }
if (args.Length==1 && args[0]=="--recovered-control-journal-only") { Console.WriteLine(JsonSerializer.Serialize(RecoveredControlJournalChecks.Run())); return; }
// Only the control pin store mode prints indented JSON; every other mode prints compact output.
if (args.Length==1 && args[0]=="--control-pin-store-only") { Console.WriteLine(JsonSerializer.Serialize(ControlPinStoreChecks.Run(),new JsonSerializerOptions{WriteIndented=true})); return; }
if (args.Length==1 && args[0]=="--control-root-binding-only") { Console.WriteLine(JsonSerializer.Serialize(ControlRootBindingChecks.Run())); return; }
if (args.Length==1 && args[0]=="--control-operation-only") { Console.WriteLine(JsonSerializer.Serialize(ControlOperationChecks.Run())); return; }
if (args.Length==1 && args[0]=="--recovered-control-handoff-only") { Console.WriteLine(JsonSerializer.Serialize(RecoveredControlHandoffChecks.Run())); return; }
if (args.Length==1 && args[0]=="--current-recovered-packages-only") { Console.WriteLine(JsonSerializer.Serialize(CurrentRecoveredPackageChecks.Run())); return; }
if (args.Length==1 && args[0]=="--recovered-publishers-only") { Console.WriteLine(JsonSerializer.Serialize(RecoveredPublisherChecks.Run())); return; }
if (args.Length==1 && args[0]=="--current-recovered-identities-only") { Console.WriteLine(JsonSerializer.Serialize(CurrentRecoveredIdentityChecks.Run())); return; }
if (args.Length==1 && args[0]=="--current-recovered-data-only") { Console.WriteLine(JsonSerializer.Serialize(CurrentRecoveredDataChecks.Run())); return; }
if (args.Length==1 && args[0]=="--recovered-terminal-data-only") { Console.WriteLine(JsonSerializer.Serialize(RecoveredTerminalDataChecks.Run())); return; }
if (args.Length==1 && args[0]=="--current-recovered-controls-only") { Console.WriteLine(JsonSerializer.Serialize(CurrentRecoveredControlsChecks.Run())); return; }
if (args.Length==1 && args[0]=="--recovered-verification-only") { Console.WriteLine(JsonSerializer.Serialize(RecoveredVerificationChecks.Run())); return; }
if (args.Length==1 && args[0]=="--recovered-trust-inputs-only") { Console.WriteLine(JsonSerializer.Serialize(RecoveredTrustInputsChecks.Run())); return; }
if (args.Length==1 && args[0]=="--control-trust-capture-only") { Console.WriteLine(JsonSerializer.Serialize(ControlTrustCaptureChecks.Run())); return; }
if (args.Length==1 && args[0]=="--copied-control-replay-only") { Console.WriteLine(JsonSerializer.Serialize(CopiedControlReplayChecks.Run())); return; }
if (args.Length==1 && args[0]=="--control-recovery-only") { Console.WriteLine(JsonSerializer.Serialize(ControlRecoveryChecks.Run())); return; }
if (args.Length==1 && args[0]=="--package-phase-controls-only") { Console.WriteLine(JsonSerializer.Serialize(PackagePhaseControlChecks.Run())); return; }
if (args.Length==1 && args[0]=="--package-resume-only") { Console.WriteLine(JsonSerializer.Serialize(PackageResumeChecks.Run())); return; }
if (args.Length==1 && args[0]=="--package-absence-only") { Console.WriteLine(JsonSerializer.Serialize(PackageAbsenceChecks.Run())); return; }
if (args.Length==1 && args[0]=="--package-residual-admission-only") { Console.WriteLine(JsonSerializer.Serialize(PackageResidualAdmissionChecks.Run())); return; }
if (args.Length==1 && args[0]=="--publisher-recovery-only") { Console.WriteLine(JsonSerializer.Serialize(PublisherRecoveryChecks.Run())); return; }
if (args.Length==1 && args[0]=="--package-executor-only") { Console.WriteLine(JsonSerializer.Serialize(PackageExecutorChecks.Run())); return; }
if (args.Length==1 && args[0]=="--package-residual-only") { Console.WriteLine(JsonSerializer.Serialize(PackageResidualChecks.Run())); return; }
if (args.Length==1 && args[0]=="--package-operation-only") { Console.WriteLine(JsonSerializer.Serialize(PackageOperationChecks.Run())); return; }
if (args.Length==1 && args[0]=="--package-holders-only") { Console.WriteLine(JsonSerializer.Serialize(PackageHolderChecks.Run())); return; }
// This mode calls the Portable entry point of its suite rather than Run.
if (args.Length==1 && args[0]=="--borrowed-publisher-only") { Console.WriteLine(JsonSerializer.Serialize(BorrowedPublisherWindowsChecks.Portable())); return; }
if (args.Length==1 && args[0]=="--package-intents-only") { Console.WriteLine(JsonSerializer.Serialize(PackageIntentChecks.Run())); return; }
if (args.Length==1 && args[0]=="--identity-phase-only") { Console.WriteLine(JsonSerializer.Serialize(IdentityPhaseChecks.Run())); return; }
if (args.Length==1 && args[0]=="--renewed-identity-resume-only") { Console.WriteLine(JsonSerializer.Serialize(RenewedIdentityResumeChecks.Run())); return; }
if (args.Length==1 && args[0]=="--native-renewal-only") { Console.WriteLine(JsonSerializer.Serialize(NativeRenewalChecks.Run())); return; }
if (args.Length==1 && args[0]=="--recovery-renewal-only") { Console.WriteLine(JsonSerializer.Serialize(RecoveryRenewalChecks.Run())); return; }
if (args.Length==1 && args[0]=="--roster-renewal-only") { Console.WriteLine(JsonSerializer.Serialize(RosterRenewalChecks.Run())); return; }
if (args.Length==1 && args[0]=="--identity-resume-only") { Console.WriteLine(JsonSerializer.Serialize(IdentityResumeChecks.Run())); return; }
if (args.Length==1 && args[0]=="--identity-absence-only") { Console.WriteLine(JsonSerializer.Serialize(IdentityAbsenceChecks.Run())); return; }
if (args.Length==1 && args[0]=="--residual-identities-only") { Console.WriteLine(JsonSerializer.Serialize(ResidualIdentityChecks.Run())); return; }
if (args.Length==1 && args[0]=="--identity-execution-only") { Console.WriteLine(JsonSerializer.Serialize(IdentityExecutionChecks.Run())); return; }
if (args.Length==1 && args[0]=="--identity-operation-only") { Console.WriteLine(JsonSerializer.Serialize(IdentityOperationChecks.Run())); return; }
if (args.Length==1 && args[0]=="--identity-intents-only") { Console.WriteLine(JsonSerializer.Serialize(IdentityIntentChecks.Run())); return; }
if (args.Length==1 && args[0]=="--publication-race-only") { Console.WriteLine(JsonSerializer.Serialize(PublicationRaceChecks.Run())); return; }
if (args.Length==1 && args[0]=="--data-phase-only") { Console.WriteLine(JsonSerializer.Serialize(DataPhaseChecks.Run())); return; }
if (args.Length==1 && args[0]=="--resume-data-only") { Console.WriteLine(JsonSerializer.Serialize(ResumeDataChecks.Run())); return; }
if (args.Length==1 && args[0]=="--residual-data-only") { Console.WriteLine(JsonSerializer.Serialize(ResidualDataChecks.Run())); return; }
if (args.Length==1 && args[0]=="--batch-recovery-only") { Console.WriteLine(JsonSerializer.Serialize(BatchRecoveryChecks.Run())); return; }
if (args.Length==1 && args[0]=="--batch-data-removal-only") { Console.WriteLine(JsonSerializer.Serialize(BatchDataRemovalChecks.Run())); return; }
if (args.Length==1 && args[0]=="--single-data-removal-only") { Console.WriteLine(JsonSerializer.Serialize(SingleDataRemovalChecks.Run())); return; }
if (args.Length==1 && args[0]=="--data-content-only") { Console.WriteLine(JsonSerializer.Serialize(DataContentChecks.Run())); return; }
if (args.Length==1 && args[0]=="--removal-intents-only") { Console.WriteLine(JsonSerializer.Serialize(RemovalIntentChecks.Run())); return; }
if (args.Length==1 && args[0]=="--removal-holders-only") { Console.WriteLine(JsonSerializer.Serialize(RemovalHolderChecks.Run())); return; }
// The native removal-holder and held-key modes accept no operands. Extra operands here give exit
// code 2, whereas the one-argument suite modes would fall through.
if (args.Length!=0 && args[0]=="--native-removal-holders-windows") {
    if (args.Length != 1) { Console.Error.WriteLine("Removal holders fixture takes no arguments"); Environment.ExitCode=2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Removal holders fixture requires Windows; no files created"); Environment.ExitCode = 3; return; }
    Console.WriteLine(JsonSerializer.Serialize(NativeFileRemovalWindowsChecks.RunRemovalHolders()));
    return;
}
// The held-key fixture uses the same class as the removal-holder fixture and is guarded the same
// way before calling RunHeldKey.
if (args.Length!=0 && args[0]=="--native-held-key-windows") {
    if (args.Length != 1) { Console.Error.WriteLine("Held-key fixture takes no arguments"); Environment.ExitCode=2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Held-key fixture requires Windows; no files created"); Environment.ExitCode = 3; return; }
    Console.WriteLine(JsonSerializer.Serialize(NativeFileRemovalWindowsChecks.RunHeldKey()));
    return;
}
if (args.Length==1 && args[0]=="--held-key-only") { Console.WriteLine(JsonSerializer.Serialize(HeldKeyChecks.Run())); return; }
// The native removal mode has two shapes. The ordinary run takes no operands; the internal crash
// child takes exactly three, passed positionally to CrashChild. Any other count for either name is
// rejected with exit code 2.
if (args.Length != 0 && args[0] is "--native-file-removal-windows" or "--native-file-removal-crash-child") {
    bool ordinary = args[0]=="--native-file-removal-windows" && args.Length==1;
    bool child = args[0]=="--native-file-removal-crash-child" && args.Length==4;
    if (!ordinary && !child) { Console.Error.WriteLine("Native removal fixture: --native-file-removal-windows; internal child requires root/token/mode"); Environment.ExitCode=2; return; }
    if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Native removal fixture requires Windows; no files created"); Environment.ExitCode = 3; return; }
    // Only the ordinary run prints a JSON result; the crash child leaves output and exit behaviour
    // to CrashChild.
    if (ordinary) {
        Console.WriteLine(JsonSerializer.Serialize(NativeFileRemovalWindowsChecks.Run()));
    } else {
        NativeFileRemovalWindowsChecks.CrashChild(args[1],args[2],args[3]);
    }
    return;
}
if (args.Length==1 && args[0]=="--cleanup-attempt-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallCleanupAttemptChecks.Run())); return; }
if (args.Length==1 && args[0]=="--resume-cleanup-history-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallResumeHistoryChecks.Run())); return; }
if (args.Length==1 && args[0]=="--core-control-content-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallCoreControlChecks.Run())); return; }
if (args.Length==1 && args[0]=="--update-journal-closure-only") { Console.WriteLine(JsonSerializer.Serialize(UpdateJournalClosureChecks.Run())); return; }
if (args.Length==1 && args[0]=="--signed-profile-history-only") { Console.WriteLine(JsonSerializer.Serialize(SignedProfileHistoryChecks.Run())); return; }
if (args.Length==1 && args[0]=="--uninstall-profile-history-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallProfileHistoryChecks.Run())); return; }
// Suites taking boolean switches are called with one switch pattern per mode. The same patterns
// reappear in the full run for the matching result names, so a change in one place should be
// mirrored in the other.
if (args.Length==1 && args[0]=="--fence-transition-only") { Console.WriteLine(JsonSerializer.Serialize(IdentityCleanupPlanChecks.Run(false,false,true))); return; }
// Two modes combine two suite results into one object with combined and plan members, matching the
// shape built for the same names in the full run.
if (args.Length==1 && args[0]=="--current-inventory-only") { Console.WriteLine(JsonSerializer.Serialize(new{combined=UninstallApprovalChecks.Run(false,false,false,false,false,false,false,false,false,true),plan=IdentityCleanupPlanChecks.Run(false,true,false)})); return; }
if (args.Length==1 && args[0]=="--combined-inventory-admission-only") { Console.WriteLine(JsonSerializer.Serialize(new{combined=UninstallApprovalChecks.Run(false,false,false,false,false,false,false,false,true,false),plan=IdentityCleanupPlanChecks.Run(true,false,false)})); return; }
if (args.Length==1 && args[0]=="--cleanup-admission-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallApprovalChecks.Run(false,false,false,false,false,false,false,true,false,false))); return; }
if (args.Length==1 && args[0]=="--identity-cleanup-plan-only") { Console.WriteLine(JsonSerializer.Serialize(IdentityCleanupPlanChecks.Run(false,false,false))); return; }
if (args.Length==1 && args[0]=="--full-cleanup-draft-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallApprovalChecks.Run(false,false,false,false,false,false,true,false,false,false))); return; }
if (args.Length==1 && args[0]=="--data-inventory-acl-only") { Console.WriteLine(JsonSerializer.Serialize(DataInventoryAclChecks.Run())); return; }
if (args.Length==1 && args[0]=="--other-version-trees-only") { Console.WriteLine(JsonSerializer.Serialize(VersionTreeNamespaceChecks.Run())); return; }
if (args.Length==1 && args[0]=="--native-package-inventory-only") { Console.WriteLine(JsonSerializer.Serialize(NativePackageInventoryChecks.Run())); return; }
if (args.Length==1 && args[0]=="--version-publication-only") { Console.WriteLine(JsonSerializer.Serialize(VersionPublicationChecks.Run())); return; }
if (args.Length==1 && args[0]=="--storage-acl-alignment-only") { Console.WriteLine(JsonSerializer.Serialize(StorageAclAlignmentChecks.Run())); return; }
if (args.Length==1 && args[0]=="--uninstall-control-inventory-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallControlInventoryChecks.Run())); return; }
if (args.Length==1 && args[0]=="--enrollment-origin-inventory-only") { Console.WriteLine(JsonSerializer.Serialize(EnrollmentOriginInventoryChecks.Run())); return; }
// Publishes a synthetic enrollment origin at the location in args[1], using placeholder protected
// bytes. It then ends the process immediately with a fixed non-zero code, so no further code runs
// after the publish.
if (args.Length==2 && args[0]=="--enrollment-origin-crash") { var protectedBytes = "SYNTHETIC PROTECTED CHECKPOINT; NOT DPAPI"u8.ToArray(); CylaVan.Enroll.EnrollmentOrigin.Publish(args[1],"intent",protectedBytes); Environment.Exit(79); return; }
if (args.Length==1 && args[0]=="--enrollment-origin-only") { Console.WriteLine(JsonSerializer.Serialize(EnrollmentOriginChecks.Run())); return; }
if (args.Length==1 && args[0]=="--rotation-origin-only") { Console.WriteLine(JsonSerializer.Serialize(RotationOriginChecks.Run())); return; }
if (args.Length==1 && args[0]=="--cng-owner-acl-only") { Console.WriteLine(JsonSerializer.Serialize(CngKeyOwnerAclChecks.Run())); return; }
if (args.Length==1 && args[0]=="--identity-roster-binding-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallApprovalChecks.Run(false,false,false,false,false,true,false,false,false,false))); return; }
if (args.Length==1 && args[0]=="--native-identity-only") { Console.WriteLine(JsonSerializer.Serialize(NativeIdentityChecks.Run())); return; }
// Four-argument crash modes pass their three operands straight to the suite's Crash method and
// return without printing.
if (args.Length==4 && args[0]=="--rotation-history-crash") { RotationHistoryChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--rotation-history-only") { Console.WriteLine(JsonSerializer.Serialize(RotationHistoryChecks.Run())); return; }
if (args.Length==1 && args[0]=="--uninstall-draft-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallApprovalChecks.Run(false,false,false,false,true,false,false,false,false,false))); return; }
if (args.Length==1 && args[0]=="--cleanup-manifest-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallApprovalChecks.Run(false,false,false,true,false,false,false,false,false,false))); return; }
if (args.Length==3 && args[0]=="--memory-snapshot-crash") { QueueMemorySnapshotChecks.Crash(args[1],args[2]); return; }
if (args.Length==1 && args[0]=="--memory-snapshot-only") { Console.WriteLine(JsonSerializer.Serialize(QueueMemorySnapshotChecks.Run())); return; }
if (args.Length==1 && args[0]=="--uninstall-data-inventory-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallDataInventoryChecks.Run())); return; }
if (args.Length==4 && args[0]=="--uninstall-profile-fence-crash") { UninstallProfileFenceChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--uninstall-profile-fence-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallApprovalChecks.Run(true,true,true,false,false,false,false,false,false,false))); return; }
if (args.Length==4 && args[0]=="--uninstall-fence-crash") { UninstallFenceChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--uninstall-fence-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallApprovalChecks.Run(true,true,false,false,false,false,false,false,false,false))); return; }
if (args.Length==1 && args[0]=="--uninstall-evidence-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallApprovalChecks.Run(true,false,false,false,false,false,false,false,false,false))); return; }
if (args.Length==1 && args[0]=="--uninstall-approval-only") { Console.WriteLine(JsonSerializer.Serialize(UninstallApprovalChecks.Run())); return; }
// Signed rollback and rollback recovery share one suite. The boolean selects the recovery variant,
// and the full run calls both.
if (args.Length==1 && args[0]=="--rollback-recovery-only") { Console.WriteLine(JsonSerializer.Serialize(SignedRollbackChecks.Run(true))); return; }
if (args.Length==4 && args[0]=="--rollback-recovery-crash") { RollbackRecoveryChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==4 && args[0]=="--signed-rollback-crash") { SignedRollbackChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--signed-rollback-only") { Console.WriteLine(JsonSerializer.Serialize(SignedRollbackChecks.Run(false))); return; }
if (args.Length==4 && args[0]=="--completion-recovery-crash") { InstallationCompletionRecoveryChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--completion-recovery-only") { Console.WriteLine(JsonSerializer.Serialize(InstallationCompletionRecoveryChecks.Run())); return; }
if (args.Length==4 && args[0]=="--resolution-recovery-crash") { InstallationResolutionRecoveryChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--resolution-recovery-only") { Console.WriteLine(JsonSerializer.Serialize(InstallationResolutionRecoveryChecks.Run())); return; }
if (args.Length==4 && args[0]=="--handoff-recovery-crash") { InstallationHandoffRecoveryChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--handoff-recovery-only") { Console.WriteLine(JsonSerializer.Serialize(InstallationHandoffRecoveryChecks.Run())); return; }
if (args.Length==1 && args[0]=="--configuration-history-only") { Console.WriteLine(JsonSerializer.Serialize(ConfigurationHistoryRecoveryChecks.Run())); return; }
if (args.Length==4 && args[0]=="--successor-recovery-crash") { SuccessorRecoveryChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--successor-recovery-only") { Console.WriteLine(JsonSerializer.Serialize(SuccessorRecoveryChecks.Run())); return; }
if (args.Length==4 && args[0]=="--activation-recovery-crash") { InstallationActivationRecoveryChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--activation-recovery-only") { Console.WriteLine(JsonSerializer.Serialize(InstallationActivationRecoveryChecks.Run())); return; }
if (args.Length==1 && args[0]=="--installed-runtime-only") { Console.WriteLine(JsonSerializer.Serialize(InstalledRuntimeChecks.Run())); return; }
// Set completion, set resolution, setup handoff, active attempt and set journal each pair a
// three-operand crash mode with a one-argument run mode for the same suite.
if (args.Length==4 && args[0]=="--set-completion-crash") { InstallationSetCompletionChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--set-completion-only") { Console.WriteLine(JsonSerializer.Serialize(InstallationSetCompletionChecks.Run())); return; }
if (args.Length==4 && args[0]=="--set-resolution-crash") { InstallationSetResolutionChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--set-resolution-only") { Console.WriteLine(JsonSerializer.Serialize(InstallationSetResolutionChecks.Run())); return; }
if (args.Length==4 && args[0]=="--setup-handoff-crash") { InstallationSetupHandoffChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--setup-handoff-only") { Console.WriteLine(JsonSerializer.Serialize(InstallationSetupHandoffChecks.Run())); return; }
if (args.Length==1 && args[0]=="--setup-request-only") { Console.WriteLine(JsonSerializer.Serialize(InstallationSetupChecks.Run())); return; }
if (args.Length==4 && args[0]=="--installation-active-crash") { InstallationActiveAttemptChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--installation-active-only") { Console.WriteLine(JsonSerializer.Serialize(InstallationActiveAttemptChecks.Run())); return; }
if (args.Length==4 && args[0]=="--installation-set-journal-crash") { InstallationSetAttemptChecks.Crash(args[1],args[2],args[3]); return; }
if (args.Length==1 && args[0]=="--installation-set-journal-only") { Console.WriteLine(JsonSerializer.Serialize(InstallationSetAttemptChecks.Run())); return; }
// The set fixture reports a non-Windows host as a NOT_RUN JSON object on stdout with exit code 3.
// The other native modes instead write a line to stderr.
if (args.Length==1 && args[0]=="--installation-profile-set-windows") { if(!OperatingSystem.IsWindows()) { Console.WriteLine(JsonSerializer.Serialize(new{validation="NOT_RUN",reason="NATIVE_WINDOWS_REQUIRED",secret_boundary="NONE"})); Environment.ExitCode=3; return; } Console.WriteLine(JsonSerializer.Serialize(InstallationProfileSetWindowsChecks.Run())); return; }
if (args.Length==1 && args[0]=="--installation-profile-set-only") { Console.WriteLine(JsonSerializer.Serialize(InstallationProfileSetChecks.Run())); return; }
// Crash fixtures receive their operands reversed, args[2] first. Reaching the throw means Run
// returned instead of ending the process, which is reported as a failure.
if (args.Length==3 && args[0]=="--resume-empty-audit-crash") { CaptureResumeInitializationChecks.Run(args[2],args[1]); throw new Exception("initialization crash fixture did not terminate"); }
if (args.Length==3 && args[0]=="--resume-audit-crash") { CaptureResumeAuditChecks.Run(args[2],args[1]); throw new Exception("audit crash fixture did not terminate"); }
// The successor writer's return value becomes the process exit code instead of being printed.
if (args.Length==2 && args[0]=="--successor-writer") { Environment.ExitCode=SuccessorJournalLeaseChecks.WriteChild(args[1]); return; }
if (args.Length==3 && args[0]=="--pause-crash") { UpdatePauseChecks.Run(args[2],args[1]); throw new Exception("pause crash fixture did not terminate"); }
if (args.Length==3 && args[0]=="--configuration-crash") { ConfigurationHandoffChecks.Run(args[2],args[1]); throw new Exception("configuration crash fixture did not terminate"); }
if (args.Length==3 && args[0]=="--attempt-crash") { PendingInstallationChecks.Run(args[2],args[1]); throw new Exception("attempt crash fixture did not terminate"); }
// Helper child for the quiescence test. It opens the given use lock with read and write access
// while sharing both, so cooperating sharers still get in but any opener that refuses to share
// writing is blocked.
if (args.Length==2 && args[0]=="--hold-policy-use") {
    using var hold=new FileStream(args[1],FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite);
    // The ready line is flushed so the parent, which waits for exactly this text, sees it while
    // the handle is open.
    Console.WriteLine("POLICY_USE_HELD"); Console.Out.Flush();
    // Anything but the exact release line throws and exits non-zero, including end of input, where
    // ReadLineAsync yields null. The parent requires exit code 0 and empty stderr.
    if(await Console.In.ReadLineAsync()!="release") throw new Exception("invalid release command");
    return;
}
// Child run as an unprivileged user. It builds a profile whose policy path lies under a directory
// it cannot read, and expects RequireClear to fail with update_barrier_unavailable.
if (args.Length==2 && args[0]=="--denied-parent") {
    var requestedIdentity=new SourceScope(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());
    var requested=new CollectorProfile("ralbevia.synthetic-lab.v1",requestedIdentity,args[1],args[1]+".issuer",new string('a',64),"lab.key",
        "https://localhost/v1/ingest/batches");
    // If RequireClear returns, the explicit exception escapes, because the catch matches only a
    // ContractException with the unavailable code.
    try { UpdateBarrier.RequireClear(requested); throw new Exception("unavailable metadata allowed capture"); }
    catch(ContractException exception) when(exception.Code=="update_barrier_unavailable") {
        // The parent compares this exact line after trimming.
        Console.WriteLine("PASS actual denied metadata fails closed"); return;
    }
}
// Full run. scratch is a unique directory under the temporary path that holds the synthetic
// policy, marker and use lock; it is deleted recursively at the end.
var scratch=Path.Combine(Path.GetTempPath(),"ralbevia-maintenance-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(scratch);
    var sourceScope=new SourceScope(Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid(),Guid.NewGuid());
    // Both profile paths point into scratch, so the marker path derived from this profile lands
    // beside the policy file.
    var profile=new CollectorProfile("ralbevia.synthetic-lab.v1",sourceScope,Path.Combine(scratch,"policy.json"),Path.Combine(scratch,"issuer.pem"),new string('a',64),"lab.key",
        "https://localhost/v1/ingest/batches");
    var marker=UpdateBarrier.PathFor(profile);
    // These suites run before the barrier assertions; their return values are only kept for the
    // aggregate output.
    var identityIntent=IdentityIntentChecks.Run();
    var identityOperation=IdentityOperationChecks.Run();
    var identityExecution=IdentityExecutionChecks.Run();
    var residualIdentity=ResidualIdentityChecks.Run();
    var identityAbsence=IdentityAbsenceChecks.Run();
    var renewedIdentityResume=RenewedIdentityResumeChecks.Run();
    var nativeRenewal=NativeRenewalChecks.Run();
    var recoveryRenewal=RecoveryRenewalChecks.Run();
    var rosterRenewal=RosterRenewalChecks.Run();
    var identityResume=IdentityResumeChecks.Run();
    var publicationRace=PublicationRaceChecks.Run();
    var dataPhase=DataPhaseChecks.Run();
    var resumeData=ResumeDataChecks.Run();
    var residualData=ResidualDataChecks.Run();
    var batchRecovery=BatchRecoveryChecks.Run();
    var batchDataRemoval=BatchDataRemovalChecks.Run();
    var singleDataRemoval=SingleDataRemovalChecks.Run();
    var dataContent=DataContentChecks.Run();
    var removalIntent=RemovalIntentChecks.Run();
    var removalHolder=RemovalHolderChecks.Run();
    var heldKey=HeldKeyChecks.Run();
// Collects the labels of the barrier and quiescence assertions in the order they pass.
var checks=new List<string>();

// Expect passes only when the action throws a ContractException with exactly this code. A normal
// return throws the label; a ContractException with another code, or any other exception type,
// propagates unchanged.
void Expect(Action action,string code,string label) {
    try { action(); } catch(ContractException e) when(e.Code==code) { checks.Add(label); return; }
    throw new Exception(label);
}
try {
// The policy is unverified placeholder text. Only its bytes matter, and they are compared later to
// prove no check rewrote them.
File.WriteAllText(profile.PolicyPath,"SYNTHETIC UNVERIFIED POLICY NEVER USED");
var policyBytes=File.ReadAllBytes(profile.PolicyPath);
UpdateBarrier.RequireClear(profile);
// With no marker, RequireClear must pass and leave scratch holding only the policy file; exactly
// one entry proves no marker or repair file was created.
if(Path.Exists(marker) || Directory.GetFileSystemEntries(scratch).Length!=1) throw new Exception("clear check wrote files");
checks.Add("absent marker permits check without creating or repairing files");
// A regular file at the marker path counts as pending intent, whatever its content.
File.WriteAllText(marker,"UNRESOLVED SYNTHETIC INSTALL INTENT");
var oldMarker=File.ReadAllBytes(marker);
Expect(()=>UpdateBarrier.RequireClear(profile),"update_pending","existing pending intent blocks direct check");
Expect(()=>RotationBarrier.RequireClear(profile),"update_pending","shared startup barrier blocks uploader/enrollment callers");
// The source storage directory must be absent both before and after the denied RecordingSession.
// This proves the denial happens before any storage is created.
var sourceDirectory=UserStorage.SourceDirectoryFor(sourceScope);
if(Directory.Exists(sourceDirectory)) throw new Exception("unique fixture source already exists");
Expect(()=>{using var session=new RecordingSession(profile);},"update_pending",
    "actual RecordingSession constructor denies before Windows identity/DPAPI/storage setup");
if(Directory.Exists(sourceDirectory)) throw new Exception("pending startup created source storage");
// The marker bytes must match the saved copy, so a denied startup never rewrites the pending
// intent.
if(!File.ReadAllBytes(marker).AsSpan().SequenceEqual(oldMarker)) throw new Exception("pending intent changed");
checks.Add("repeated denied startup preserves marker and creates no source storage");
// An empty marker must still give update_pending rather than being treated as absent or reset.
File.WriteAllText(marker,"");
Expect(()=>UpdateBarrier.RequireClear(profile),"update_pending",
    "empty/corrupt pending marker blocks rather than resetting");
// A directory at the marker path must also block. It is removed before the next case so later
// steps can write a regular marker.
File.Delete(marker); Directory.CreateDirectory(marker);
Expect(()=>UpdateBarrier.RequireClear(profile),"update_pending",
    "directory at marker path blocks use");
Directory.Delete(marker);
// A dangling symlink is tested only off Windows. It must block even though its target does not
// exist.
if(!OperatingSystem.IsWindows()) {
    File.CreateSymbolicLink(marker,Path.Combine(scratch,"missing-target"));
    Expect(()=>UpdateBarrier.RequireClear(profile),"update_pending",
        "dangling symlink marker blocks use");
    File.Delete(marker);
}
// A policy path whose parent is missing gives update_barrier_unavailable, a code distinct from
// update_pending.
Expect(()=>UpdateBarrier.RequireClear(profile with {PolicyPath=Path.Combine(scratch,"absent-parent","policy.json")}),
    "update_barrier_unavailable","unavailable policy parent fails closed");
// A relative policy path gets the same unavailable code.
Expect(()=>UpdateBarrier.RequireClear(profile with {PolicyPath="relative-policy.json"}),
    "update_barrier_unavailable","relative profile path fails closed");
// The cross-user denial runs only as root on Linux with runuser present. Elsewhere it is skipped
// and its label is not recorded.
if(OperatingSystem.IsLinux() && Environment.UserName=="root" && File.Exists("/usr/sbin/runuser")) {
    var privateDirectory=Path.Combine(scratch,"private");
    Directory.CreateDirectory(Path.Combine(privateDirectory,"nested"));
    // Mode 0700 leaves the private directory searchable only by its owner, so the child running as
    // nobody cannot reach the nested policy path.
    File.SetUnixFileMode(privateDirectory,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
    var start=new ProcessStartInfo("/usr/sbin/runuser"){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
    // The child is this same executable, run as the nobody account in --denied-parent mode.
    foreach(var value in new[]{"-u","nobody","--",Environment.ProcessPath!}) start.ArgumentList.Add(value);
    // When hosted by the dotnet launcher, the process path is the host, so the assembly path must
    // come first among the child's arguments.
    if(Path.GetFileNameWithoutExtension(Environment.ProcessPath)=="dotnet")
        start.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
    start.ArgumentList.Add("--denied-parent");start.ArgumentList.Add(Path.Combine(privateDirectory,"nested","policy.json"));
    // Stdout and stderr are each read to the end before waiting. The wait is capped at 15 seconds,
    // and WaitAsync throws if it expires.
    using var denied=Process.Start(start); var deniedStdout=await denied!.StandardOutput.ReadToEndAsync();
    var deniedStderr=await denied.StandardError.ReadToEndAsync(); await denied.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
    // The check passes only with exit code 0, the exact PASS line and empty stderr.
    if(denied.ExitCode!=0 || deniedStdout.Trim()!="PASS actual denied metadata fails closed" || deniedStderr.Length!=0)
        throw new Exception("unprivileged metadata denial: "+deniedStderr);
    checks.Add("actual unprivileged Linux process cannot inspect protected parent and fails closed");
}
// None of the barrier checks may change the policy bytes.
if(!File.ReadAllBytes(profile.PolicyPath).AsSpan().SequenceEqual(policyBytes)) throw new Exception("policy changed");
checks.Add("all checks preserve original policy bytes and provide no install/completion grant");
// The quiescence tests start here. The use lock sits beside the policy with a .use.lock suffix,
// the same convention the Windows set fixture writes.
var useLock=profile.PolicyPath+".use.lock";
// The marker is recreated first, because quiescence is refused without one, as the final
// quiescence check confirms.
File.WriteAllText(marker,"UNRESOLVED SYNTHETIC INSTALL INTENT");
var missingLock=false;
// With the marker present but no use lock, AcquireExisting must throw FileNotFoundException and
// must not create the lock.
try { using var lease=UpdateQuiescenceLease.AcquireExisting(profile); }
catch(FileNotFoundException) { missingLock=true; }
if(!missingLock || File.Exists(useLock)) throw new Exception("missing use lock created or accepted");
checks.Add("missing policy use lock denied without creating replacement");
// The lock content is a placeholder; its bytes are saved to prove the lease never rewrites them.
File.WriteAllText(useLock,"SYNTHETIC EXISTING USE LOCK"); var oldLock=File.ReadAllBytes(useLock);
// The holder is another copy of this executable in --hold-policy-use mode. Its stdin is redirected
// so the parent decides when it releases.
var holderStart=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,RedirectStandardOutput=true,
    RedirectStandardError=true,RedirectStandardInput=true};
if(Path.GetFileNameWithoutExtension(Environment.ProcessPath)=="dotnet")
    holderStart.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
holderStart.ArgumentList.Add("--hold-policy-use"); holderStart.ArgumentList.Add(useLock);
using(var holder=Process.Start(holderStart)) {
    try {
        // Waits up to 15 seconds for the ready line; the lock counts as held only once that line
        // arrives.
        var ready=await holder!.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15));
        if(ready!="POLICY_USE_HELD") throw new Exception("holder unavailable");
        var activeBlocked=false;
        // While the holder's read/write handle is open, the lease's open of the same file must
        // fail with an IOException.
        try { using var lease=UpdateQuiescenceLease.AcquireExisting(profile); }
        catch(IOException) { activeBlocked=true; }
        if(!activeBlocked) throw new Exception("active policy user accepted");
        checks.Add("actual separate process holding policy use lock prevents quiescence");
        // Release is sent only after the blocked check. The holder must then exit with code 0 and
        // empty stderr.
        await holder.StandardInput.WriteLineAsync("release"); await holder.StandardInput.FlushAsync();
        await holder.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        if(holder.ExitCode!=0 || await holder.StandardError.ReadToEndAsync()!="") throw new Exception("holder exit failed");
    } finally {
        // If any step above threw, the holder may still be running with the lock open. Killing it
        // and its child processes frees the lock before scratch is deleted.
        if(!holder!.HasExited) { holder.Kill(true); await holder.WaitForExitAsync(); }
    }
}
        // After the holder exits, the lease must succeed. RequireHeld and NOT_GRANTED show that it
        // provides quiescence only, with no installation grant.
        using(var quiescent=UpdateQuiescenceLease.AcquireExisting(profile)) {
            quiescent.RequireHeld();
            if(quiescent.InstallAuthorization!="NOT_GRANTED") throw new Exception("quiescence granted install");
            var newUserBlocked=false;
            // A cooperating user opening the lock with full sharing must now be refused.
            try { using var late=new FileStream(useLock,FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite); }
            catch(IOException) { newUserBlocked=true; }
            if(!newUserBlocked) throw new Exception("new policy user admitted during lease");
            checks.Add("exclusive lease acquired after real holder exits and blocks new cooperating users");
            var markerWriteBlocked=false;
            // Even an exclusive write open of the marker is refused while the lease holds it.
            try { using var writer=new FileStream(marker,FileMode.Open,FileAccess.Write,FileShare.None); }
            catch(IOException) { markerWriteBlocked=true; }
            if(!markerWriteBlocked) throw new Exception("pending marker writable during lease");
            checks.Add("held marker rejects cooperating write-open during quiescence lease");
            // Disposing inside the block lets RequireHeld be tested on a released lease; the using
            // statement disposes the lease again on exit.
            quiescent.Dispose();
            Expect(()=>quiescent.RequireHeld(),"update_quiescence_released","disposed lease cannot stand in for quiescence");
        }
        // After release, the lock bytes must equal the saved copy and the marker must still exist.
        if(!File.ReadAllBytes(useLock).AsSpan().SequenceEqual(oldLock) || !File.Exists(marker)) throw new Exception("quiescence modified lock/marker");
        checks.Add("quiescence preserves existing lock bytes and pending marker;no install grant");
        // A directory in place of the marker gives update_quiescence_nonregular.
        File.Delete(marker); Directory.CreateDirectory(marker);
        Expect(()=>{ using var quiescent=UpdateQuiescenceLease.AcquireExisting(profile); },"update_quiescence_nonregular",
            "directory marker cannot establish quiescence");
        // The marker is restored as a file and the use lock is replaced by a directory, which must
        // give the same nonregular code. The saved lock bytes are written back afterwards.
        Directory.Delete(marker); File.WriteAllText(marker,"UNRESOLVED SYNTHETIC INSTALL INTENT"); File.Delete(useLock);
        Directory.CreateDirectory(useLock);
        Expect(()=>{ using var quiescent=UpdateQuiescenceLease.AcquireExisting(profile); },"update_quiescence_nonregular",
            "directory use lock cannot establish quiescence");
        Directory.Delete(useLock); File.WriteAllBytes(useLock,oldLock);
        // Only off Windows, a symlinked ancestor directory in the policy path must give
        // update_quiescence_reparse.
        if(!OperatingSystem.IsWindows()) {
            var alias=Path.Combine(scratch,"policy-alias");
            Directory.CreateSymbolicLink(alias,scratch);
            // "profile with{...}" makes a copy, so changing PolicyPath here leaves the shared profile
            // untouched. The alias points back at scratch, so only the reparse-point ancestor
            // separates this path from the real one.
            Expect(()=>{var aliasProfile=profile with{PolicyPath=Path.Combine(alias,"policy.json")};
                using var quiescent=UpdateQuiescenceLease.AcquireExisting(aliasProfile);},
                "update_quiescence_reparse","symlink ancestor cannot establish quiescence");
            Directory.Delete(alias);
        }
        // With the lock present but the marker gone, acquisition must fail with
        // FileNotFoundException.
        File.Delete(marker);
        var noMarkerDenied=false;
        try { using var quiescent=UpdateQuiescenceLease.AcquireExisting(profile); }
        catch(FileNotFoundException) { noMarkerDenied=true; }
        if(!noMarkerDenied) throw new Exception("quiescence without maintenance marker accepted");
        checks.Add("quiescence without pending marker denied");
        // The remaining suites run after the barrier and quiescence checks, and each result is
        // kept under its own name in the aggregate output.
        var profileSet=InstallationProfileSetChecks.Run();
        var setAttempt=InstallationSetAttemptChecks.Run();
        var activeSetAttempt=InstallationActiveAttemptChecks.Run();
        var setSetup=InstallationSetupChecks.Run();
        var setSetupHandoff=InstallationSetupHandoffChecks.Run();
        var setResolution=InstallationSetResolutionChecks.Run();
        var setCompletion=InstallationSetCompletionChecks.Run();
        var pendingInstallation=PendingInstallationChecks.Run();
        // supersededRuntime is a fixed record, not a suite result. It reports the
        // superseded-runtime fixture as not run.
        var supersededRuntime=new{validation="NOT_RUN",reason="EXPLICIT_UNELEVATED_WINDOWS_KERNEL_FIXTURE_REQUIRED",
            supersededMinor=26,previousExecutable="NOT_RUN",stagedExecutable="NOT_RUN",
            unpublishedMigrations="NOT_ENABLED"};
        var cleanupAttempt=UninstallCleanupAttemptChecks.Run();
        var resumeHistory=UninstallResumeHistoryChecks.Run();
        var coreControls=UninstallCoreControlChecks.Run();
        var updateClosure=UpdateJournalClosureChecks.Run();
        var signedHistory=SignedProfileHistoryChecks.Run();
        var uninstallHistory=UninstallProfileHistoryChecks.Run();
        // These use the same switch patterns as the single-mode dispatch for the matching names,
        // so both paths run each suite with the same configuration.
        var fenceTransition=IdentityCleanupPlanChecks.Run(false,false,true);
        var currentInventory=new{combined=UninstallApprovalChecks.Run(false,false,false,false,false,false,false,false,false,true),
            plan=IdentityCleanupPlanChecks.Run(false,true,false)};
        var combinedInventoryAdmission=new{combined=UninstallApprovalChecks.Run(false,false,false,false,false,false,false,false,true,false),
            plan=IdentityCleanupPlanChecks.Run(true,false,false)};
        var absentInventoryAdmission=UninstallApprovalChecks.Run(false,false,false,false,false,false,false,true,false,false);
        var identityCleanupPlan=IdentityCleanupPlanChecks.Run(false,false,false);
        var cleanupManifestState=UninstallApprovalChecks.Run(false,false,false,false,false,false,true,false,false,false);
        var dataInventoryAcl=DataInventoryAclChecks.Run();
        var versionTreeNamespace=VersionTreeNamespaceChecks.Run();
        var nativePackageInventory=NativePackageInventoryChecks.Run();
        var versionPublication=VersionPublicationChecks.Run();
        var versionActivationInspection=VersionActivationChecks.Run();
        // Both rollback variants run: false for signed rollback and true for rollback recovery.
        var rollbackRecovery=SignedRollbackChecks.Run(false);
        var rollbackRootRecovery=SignedRollbackChecks.Run(true);
        // The all-false call is the default cleanup admission run. The evidence, fence and
        // profile-fence runs set the first one, two and three switches respectively.
        var cleanupAdmission=UninstallApprovalChecks.Run(false,false,false,false,false,false,false,false,false,false);
        var cleanupEvidence=UninstallApprovalChecks.Run(true,false,false,false,false,false,false,false,false,false);
        var uninstallFence=UninstallApprovalChecks.Run(true,true,false,false,false,false,false,false,false,false);
        var uninstallProfileFence=UninstallApprovalChecks.Run(true,true,true,false,false,false,false,false,false,false);
        var uninstallDataInventory=UninstallDataInventoryChecks.Run();
        var memorySnapshot=QueueMemorySnapshotChecks.Run();
        var cleanupManifest=UninstallApprovalChecks.Run(false,false,false,true,false,false,false,false,false,false);
        var rotationHistory=RotationHistoryChecks.Run();
        var nativeIdentity=NativeIdentityChecks.Run();
        var cleanupRosterBinding=UninstallApprovalChecks.Run(false,false,false,false,false,true,false,false,false,false);
        var cngOwnerAcl=CngKeyOwnerAclChecks.Run();
        var rotationOrigin=RotationOriginChecks.Run();
        var enrollmentOrigin=EnrollmentOriginChecks.Run();
        var enrollmentOriginInventory=EnrollmentOriginInventoryChecks.Run();
        var cleanupControlInventory=UninstallControlInventoryChecks.Run();
        var storageAclAlignment=StorageAclAlignmentChecks.Run();
        var currentVersionDraft=UninstallApprovalChecks.Run(false,false,false,false,true,false,false,false,false,false);
        var installationCompletionRecovery=InstallationCompletionRecoveryChecks.Run();
        var completionResolution=InstallationResolutionRecoveryChecks.Run();
        var completionHandoff=InstallationHandoffRecoveryChecks.Run();
        var configurationHistory=ConfigurationHistoryRecoveryChecks.Run();
        var successorRecovery=SuccessorRecoveryChecks.Run();
        var installationActivation=InstallationActivationRecoveryChecks.Run();
        var installedRuntime=InstalledRuntimeChecks.Run();
        var collectorLauncher=CollectorLauncherChecks.Run();
        var versionCompletion=VersionCompletionChecks.Run();
        var configurationHandoff=ConfigurationHandoffChecks.Run();
        var pauseInterruption=UpdatePauseChecks.Run();
        var directoryIdentity=DirectoryIdentityChecks.Run();
        var supersededRelease=SuccessorJournalLeaseChecks.Run();
        var captureResume=CaptureResumeChecks.Run();
        var captureAudit=CaptureResumeAuditChecks.Run();
        var captureInitialization=CaptureResumeInitializationChecks.Run();
        // One aggregate object combines the local check labels with every suite result. The
        // trailing fields are fixed markers for checks this run does not perform.
        Console.WriteLine(JsonSerializer.Serialize(new{validation="MAINTENANCE_BARRIER_COMPONENT_PASS",checks,heldKey,removalHolder,
            removalIntent,dataContent,singleDataRemoval,batchDataRemoval,batchRecovery,residualData,resumeData,dataPhase,publicationRace,
            identityIntent,identityOperation,identityExecution,residualIdentity,identityAbsence,identityResume,rosterRenewal,recoveryRenewal,
            nativeRenewal,renewedIdentityResume,profileSet,setAttempt,activeSetAttempt,setSetup,setSetupHandoff,
            setResolution,setCompletion,rollbackRecovery,rollbackRootRecovery,
            cleanupAdmission,cleanupEvidence,uninstallFence,uninstallProfileFence,uninstallDataInventory,memorySnapshot,cleanupManifest,currentVersionDraft,
            rotationHistory,nativeIdentity,cleanupRosterBinding,cngOwnerAcl,
            rotationOrigin,enrollmentOrigin,enrollmentOriginInventory,cleanupControlInventory,storageAclAlignment,
            installationCompletionRecovery,completionResolution,completionHandoff,configurationHistory,
            successorRecovery,installationActivation,installedRuntime,pendingInstallation,
            nativePackageInventory,versionTreeNamespace,dataInventoryAcl,cleanupManifestState,identityCleanupPlan,absentInventoryAdmission,
            combinedInventoryAdmission,currentInventory,fenceTransition,uninstallHistory,signedHistory,updateClosure,coreControls,
            resumeHistory,cleanupAttempt,supersededRuntime,versionPublication,versionActivationInspection,
            collectorLauncher,versionCompletion,configurationHandoff,pauseInterruption,directoryIdentity,
            supersededRelease,captureResume,captureAudit,captureInitialization,
            publication_slots="NOT_RUN",publication_exclusions="NOT_RUN",exceptional_boundary="NOT_IMPLEMENTED",raw_flush="NOT_RUN"}));
} finally { Directory.Delete(scratch,true); }
