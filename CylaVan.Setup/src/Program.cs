/*
 * Routes the setup executable's command line: args[0] names one command, and the rest of the array
 * must hold an exact number of positional strings. Main passes those strings unchanged to one
 * static installer operation and prints its result as one JSON line on standard output.
 * ControlRecoveryCommand claims its commands before any count check. Every other flag must match
 * both its spelling and its total argument count, so a known flag with the wrong count gets the
 * usage text and exit code 2. Success exits 0, failures the denial filter recognises exit 3, and
 * other exceptions leave Main.
 */
using System;
using System.IO;
using System.Text.Json;

using CylaVan.Installer;

    /// <summary>
    /// Holds only the entry point and no fields, so nothing carries over from one run to the next;
    /// each process run executes at most one command.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Returns the process exit code: 0 after a result is printed, 2 for an unrecognised flag
        /// or argument count, 3 for a recognised operational denial, or
        /// ControlRecoveryCommand.Run's own code. Any exception the catch filter rejects propagates
        /// out of Main.
        /// </summary>
        static int Main(string[] args)
        {
            // Checked first and outside the try block, so these commands skip the exact-count
            // tables below, and an exception thrown by Run never reaches the exit-3 filter. With
            // no arguments the length test short-circuits, all flags below stay false, and the
            // usage branch returns 2.
            if (args.Length != 0 && ControlRecoveryCommand.IsCommand(args[0]))
                return ControlRecoveryCommand.Run(args);

            // Each flag is true only when both the literal and the total length match. Length
            // counts the flag itself: 14 here means 13 positional strings. These are the 10 base
            // package-operation arguments plus package-phase, control-intents and
            // recovery-directory, and they are passed as args[1] through args[13].
            bool prepareUninstallControlRecovery = args.Length == 14
                && args[0] == "--prepare-uninstall-control-recovery";
            // Takes the same 14-element shape as the prepare flag above, so one command line can
            // be switched between preparing and inspecting by changing only args[0].
            bool inspectUninstallControlRecovery = args.Length == 14
                && args[0] == "--inspect-uninstall-control-recovery";
            // Renewed variants replace the five original attempt and data arguments (attempt,
            // data-intents, data-directory, identity-intents, identity-directory) with three
            // (renewal-manifest, manifest-pin, identity-directory). Each renewed count is
            // therefore two lower than the original: 14 becomes 12 here.
            bool prepareUninstallControlRecoveryRenewed = args.Length == 12
                && args[0] == "--prepare-uninstall-control-recovery-renewed";
            bool inspectUninstallControlRecoveryRenewed = args.Length == 12
                && args[0] == "--inspect-uninstall-control-recovery-renewed";
            // 12 elements: the 10 base package-operation arguments plus one output path, giving 11
            // positional strings.
            bool sealUninstallPackagePhase = args.Length == 12
                && args[0] == "--seal-uninstall-package-phase";
            // 10 elements: the 8 renewed base arguments (request pin renewal-manifest manifest-pin
            // identity-directory identity-phase package-intents operation-directory) plus output.
            bool sealUninstallPackagePhaseRenewed = args.Length == 10
                && args[0] == "--seal-uninstall-package-phase-renewed";
            // 13 elements: the 10 base arguments plus package-phase and output. The renewed form
            // below needs 11, which is 8 plus the same 2.
            bool prepareUninstallControlIntents = args.Length == 13
                && args[0] == "--prepare-uninstall-control-intents";
            bool prepareUninstallControlIntentsRenewed = args.Length == 11
                && args[0] == "--prepare-uninstall-control-intents-renewed";
            // The resume, reconcile, residual-inspect and apply package commands all share the
            // bare 10-argument base (11 elements) or the 8-argument renewed base (9 elements).
            // Only the literal in args[0] tells them apart.
            bool resumeUninstallPackageFiles = args.Length == 11
                && args[0] == "--resume-uninstall-package-files";
            bool resumeUninstallPackageFilesRenewed = args.Length == 9
                && args[0] == "--resume-uninstall-package-files-renewed";
            // Same 11/9 element split as resume. The literal differs, so at most one of these
            // booleans can be true for a given args[0].
            bool reconcileUninstallPackageAbsence = args.Length == 11
                && args[0] == "--reconcile-uninstall-package-absence";
            bool reconcileUninstallPackageAbsenceRenewed = args.Length == 9
                && args[0] == "--reconcile-uninstall-package-absence-renewed";
            bool inspectUninstallResidualPackages = args.Length == 11
                && args[0] == "--inspect-uninstall-residual-packages";
            bool inspectUninstallResidualPackagesRenewed = args.Length == 9
                && args[0] == "--inspect-uninstall-residual-packages-renewed";
            // Apply takes exactly the arguments prepare-package-operation takes, so a prepared
            // command line can be rerun as apply by changing only the flag.
            bool applyUninstallPackageFiles = args.Length == 11
                && args[0] == "--apply-uninstall-package-files";
            bool applyUninstallPackageFilesRenewed = args.Length == 9
                && args[0] == "--apply-uninstall-package-files-renewed";
            // Base package-operation shape, 10 positional strings: request pin attempt
            // data-intents data-directory identity-intents identity-directory identity-phase
            // package-intents operation-directory. The control, seal and resume counts above are
            // derived from it.
            bool prepareUninstallPackageOperation = args.Length == 11
                && args[0] == "--prepare-uninstall-package-operation";
            bool inspectUninstallPackageOperation = args.Length == 11
                && args[0] == "--inspect-uninstall-package-operation";
            // Renewed base with 8 positional strings. The prepare and inspect forms share one
            // dispatch branch below, because both take args[1] through args[8].
            bool prepareUninstallPackageOperationRenewed = args.Length == 9
                && args[0] == "--prepare-uninstall-package-operation-renewed";
            bool inspectUninstallPackageOperationRenewed = args.Length == 9
                && args[0] == "--inspect-uninstall-package-operation-renewed";
            // 10 elements: the base package-operation arguments without operation-directory (9
            // positional), so the removal-holder inspection needs no operation directory.
            bool inspectUninstallPackageRemovalHolders = args.Length == 10
                && args[0] == "--inspect-uninstall-package-removal-holders";
            bool inspectUninstallPackageRemovalHoldersRenewed = args.Length == 8
                && args[0] == "--inspect-uninstall-package-removal-holders-renewed";
            // 10 elements: the 7 identity arguments plus identity-phase and output. The renewed
            // form is 5 plus the same 2, giving 8.
            bool prepareUninstallPackageIntents = args.Length == 10
                && args[0] == "--prepare-uninstall-package-intents";
            bool prepareUninstallPackageIntentsRenewed = args.Length == 8
                && args[0] == "--prepare-uninstall-package-intents-renewed";
            // 9 elements: the 7 identity arguments (request pin attempt data-intents
            // data-directory identity-intents identity-directory) plus output.
            bool sealUninstallIdentityPhase = args.Length == 9
                && args[0] == "--seal-uninstall-identity-phase";
            // 7 elements: the renewed identity arguments (request pin renewal-manifest
            // manifest-pin identity-directory) plus output.
            bool sealUninstallIdentityPhaseRenewed = args.Length == 7
                && args[0] == "--seal-uninstall-identity-phase-renewed";
            // 6 elements: request, pin, renewal-manifest, manifest-pin and
            // identity-operation-directory. This renewed resume is the only one declared before
            // its original counterpart, but the order of these declarations has no effect on
            // matching.
            bool resumeUninstallIdentityRenewed = args.Length == 6
                && args[0] == "--resume-uninstall-identities-renewed";
            // 5 elements: request, pin, renewal-manifest and manifest-pin. This is the smallest
            // renewed shape, and every other renewed command adds directories to it.
            bool inspectUninstallRenewal = args.Length == 5
                && args[0] == "--inspect-uninstall-renewal";
            // The five identity commands from here on all take 8 elements: request pin attempt
            // data-intents data-operation-directory identity-intents identity-operation-directory.
            bool resumeUninstallIdentities = args.Length == 8
                && args[0] == "--resume-uninstall-identities";
            bool reconcileUninstallIdentityAbsence = args.Length == 8
                && args[0] == "--reconcile-uninstall-identity-absence";
            bool inspectUninstallResidualIdentities = args.Length == 8
                && args[0] == "--inspect-uninstall-residual-identities";
            bool applyUninstallIdentities = args.Length == 8
                && args[0] == "--apply-uninstall-identities";
            bool prepareUninstallIdentityOperation = args.Length == 8
                && args[0] == "--prepare-uninstall-identity-operation";
            bool inspectUninstallIdentityOperation = args.Length == 8
                && args[0] == "--inspect-uninstall-identity-operation";
            // 7 elements, dropping identity-operation-directory: the intents are read from the
            // request, attempt journal, data intents, data operation directory and an
            // identity-intent file.
            bool prepareUninstallIdentityIntents = args.Length == 7
                && args[0] == "--prepare-uninstall-identity-intents";
            bool inspectUninstallIdentityIntents = args.Length == 7
                && args[0] == "--inspect-uninstall-identity-intents";
            // The data-phase commands take 6 elements: request.json, request-sha256,
            // attempt-journal, intent-journal and an operation directory.
            bool sealUninstallDataPhase = args.Length == 6
                && args[0] == "--seal-uninstall-data-phase";
            bool resumeUninstallDataFiles = args.Length == 6
                && args[0] == "--resume-uninstall-data-files";
            bool inspectUninstallResidualData = args.Length == 6
                && args[0] == "--inspect-uninstall-residual-data";
            bool inspectUninstallDataRemovalRecovery = args.Length == 6
                && args[0] == "--inspect-uninstall-data-removal-recovery";
            bool applyUninstallDataFiles = args.Length == 6
                && args[0] == "--apply-uninstall-data-files";
            // 7 elements, one more than the data batch commands, because approved-file-path is
            // inserted before the private operation directory as args[5].
            bool applyUninstallSingleDataFile = args.Length == 7
                && args[0] == "--apply-uninstall-single-data-file";
            // 3 elements: a canonical request and its document SHA-256. Most of the older
            // inventory, journal and apply commands below use this two-string shape.
            bool inspectUninstallDataContent = args.Length == 3
                && args[0] == "--inspect-uninstall-data-content";
            // 5 elements: canonical request, document hash, attempt journal and intent journal.
            // Prepare and inspect share that shape.
            bool prepareUninstallRemovalIntents = args.Length == 5
                && args[0] == "--prepare-uninstall-removal-intents";
            bool inspectUninstallRemovalIntents = args.Length == 5
                && args[0] == "--inspect-uninstall-removal-intents";
            bool inspectUninstallRemovalHolders = args.Length == 3
                && args[0] == "--inspect-uninstall-removal-holders";
            // 4 elements: canonical request, document hash and an external journal path.
            bool prepareUninstallCleanupAttempt = args.Length == 4
                && args[0] == "--prepare-uninstall-cleanup-attempt";
            bool inspectUninstallCleanupAttempt = args.Length == 4
                && args[0] == "--inspect-uninstall-cleanup-attempt";
            bool inspectUninstallFencedInventory = args.Length == 3
                && args[0] == "--inspect-uninstall-fenced-inventory";
            bool inspectUninstallCurrentInventory = args.Length == 3
                && args[0] == "--inspect-uninstall-current-inventory";
            // Takes an identity-inventory request and its hash. Its branch prints raw bytes rather
            // than a serialized receipt.
            bool prepareUninstallCleanupDraft = args.Length == 3
                && args[0] == "--prepare-uninstall-cleanup-draft";
            // The rollback, apply and recovery commands all use the 3-element request-plus-hash
            // shape. Only the literal and the operation called differ.
            bool recoverRollback = args.Length == 3
                && args[0] == "--recover-rollback";
            bool applyRollback = args.Length == 3
                && args[0] == "--apply-rollback";
            // The literals are pairwise distinct, so at most one flag in this list can be true;
            // "--apply" does not match "--apply-handoff" because comparison is by whole-string
            // equality.
            bool apply = args.Length == 3 && args[0] == "--apply";
            bool handoff = args.Length == 3 && args[0] == "--apply-handoff";
            bool applyPause = args.Length == 3 && args[0] == "--apply-pause";
            bool applyComplete = args.Length == 3 && args[0] == "--apply-complete";
            bool recoverActivation = args.Length == 3 && args[0] == "--recover-activation";
            bool recoverHandoff = args.Length == 3 && args[0] == "--recover-handoff";
            bool recoverComplete = args.Length == 3 && args[0] == "--recover-completion";
            bool recoverPause = args.Length == 3 && args[0] == "--recover-pause";
            // "--inspect" is declared like the others but is never tested again. When every other
            // flag is false, the guard proves this one is true, and control falls through to the
            // code after the apply branch.
            bool inspect = args.Length == 3 && args[0] == "--inspect";
            // Rejects any line that none of the flags matched, including a known flag with the
            // wrong count. Example: "--apply req hash extra" has 4 elements, fails apply's count
            // of 3, and ends here with exit code 2 and no operation called.
            if (!prepareUninstallControlRecovery && !inspectUninstallControlRecovery
                && !prepareUninstallControlRecoveryRenewed && !inspectUninstallControlRecoveryRenewed
                && !sealUninstallPackagePhase && !sealUninstallPackagePhaseRenewed
                && !prepareUninstallControlIntents && !prepareUninstallControlIntentsRenewed
                && !resumeUninstallPackageFiles && !resumeUninstallPackageFilesRenewed
                && !reconcileUninstallPackageAbsence && !reconcileUninstallPackageAbsenceRenewed
                && !inspectUninstallResidualPackages && !inspectUninstallResidualPackagesRenewed
                && !applyUninstallPackageFiles && !applyUninstallPackageFilesRenewed
                && !prepareUninstallPackageOperation && !inspectUninstallPackageOperation
                && !prepareUninstallPackageOperationRenewed && !inspectUninstallPackageOperationRenewed
                && !inspectUninstallPackageRemovalHolders
                && !inspectUninstallPackageRemovalHoldersRenewed
                && !prepareUninstallPackageIntents && !prepareUninstallPackageIntentsRenewed
                && !sealUninstallIdentityPhase
                && !sealUninstallIdentityPhaseRenewed && !resumeUninstallIdentityRenewed
                && !inspectUninstallRenewal
                && !resumeUninstallIdentities && !reconcileUninstallIdentityAbsence
                && !inspectUninstallResidualIdentities && !applyUninstallIdentities
                && !prepareUninstallIdentityOperation
                && !inspectUninstallIdentityOperation
                && !prepareUninstallIdentityIntents && !inspectUninstallIdentityIntents
                && !sealUninstallDataPhase && !resumeUninstallDataFiles
                && !inspectUninstallResidualData && !inspectUninstallDataRemovalRecovery && !applyUninstallDataFiles
                && !applyUninstallSingleDataFile
                && !inspectUninstallDataContent
                && !prepareUninstallRemovalIntents && !inspectUninstallRemovalIntents
                && !inspectUninstallRemovalHolders && !prepareUninstallCleanupAttempt
                && !inspectUninstallCleanupAttempt && !inspectUninstallFencedInventory
                && !inspectUninstallCurrentInventory && !prepareUninstallCleanupDraft && !recoverRollback && !applyRollback
                && !apply && !handoff && !applyPause && !applyComplete && !recoverActivation
                && !recoverHandoff && !recoverPause && !inspect
                && !recoverComplete)
            {
                // A single usage line lists each accepted flag with its positional argument names.
                // It is written to standard error so that standard output carries only JSON
                // results.
                Console.Error.WriteLine("RALBEVIA Collector Setup: --prepare-uninstall-control-recovery / --inspect-uninstall-control-recovery (original operation arguments plus package-phase, control-intents and recovery-directory), or renewed variants; --seal-uninstall-package-phase (original operation arguments plus output) or --seal-uninstall-package-phase-renewed (renewed operation arguments plus output); --prepare-uninstall-control-intents (original operation arguments plus package-phase and output) or --prepare-uninstall-control-intents-renewed (renewed operation arguments plus package-phase and output); --resume-uninstall-package-files (same original operation arguments) or --resume-uninstall-package-files-renewed (same renewed operation arguments); --reconcile-uninstall-package-absence (same original operation arguments) or --reconcile-uninstall-package-absence-renewed (same renewed operation arguments); --inspect-uninstall-residual-packages (same original operation arguments) or --inspect-uninstall-residual-packages-renewed (same renewed operation arguments); --apply-uninstall-package-files (same original operation arguments) or --apply-uninstall-package-files-renewed (same renewed operation arguments); --prepare-uninstall-package-operation or --inspect-uninstall-package-operation request pin attempt data-intents data-directory identity-intents identity-directory identity-phase package-intents operation-directory; --prepare-uninstall-package-operation-renewed or --inspect-uninstall-package-operation-renewed request pin renewal-manifest manifest-pin identity-directory identity-phase package-intents operation-directory; --inspect-uninstall-package-removal-holders request pin attempt data-intents data-directory identity-intents identity-directory identity-phase package-intents; --inspect-uninstall-package-removal-holders-renewed request pin renewal-manifest manifest-pin identity-directory identity-phase package-intents; --prepare-uninstall-package-intents request pin attempt data-intents data-directory identity-intents identity-directory identity-phase output; --prepare-uninstall-package-intents-renewed request pin renewal-manifest manifest-pin identity-directory identity-phase output; --seal-uninstall-identity-phase request pin attempt data-intents data-directory identity-intents identity-directory output; --seal-uninstall-identity-phase-renewed request pin renewal-manifest manifest-pin identity-directory output; --resume-uninstall-identities-renewed request pin renewal-manifest manifest-pin identity-operation-directory; --inspect-uninstall-renewal request pin renewal-manifest manifest-pin; --resume-uninstall-identities request pin attempt data-intents data-operation-directory identity-intents identity-operation-directory; --reconcile-uninstall-identity-absence request pin attempt data-intents data-operation-directory identity-intents identity-operation-directory; --inspect-uninstall-residual-identities request pin attempt data-intents data-operation-directory identity-intents identity-operation-directory; --apply-uninstall-identities request pin attempt data-intents data-operation-directory identity-intents identity-operation-directory; --prepare-uninstall-identity-operation request pin attempt data-intents data-operation-directory identity-intents identity-operation-directory; --inspect-uninstall-identity-operation (same arguments); --prepare-uninstall-identity-intents request.json request-sha256 attempt-journal data-intent-journal data-operation-directory identity-intent-file; --inspect-uninstall-identity-intents (same arguments); --seal-uninstall-data-phase request.json request-sha256 attempt-journal intent-journal operation-directory; --resume-uninstall-data-files request.json request-sha256 attempt-journal intent-journal operation-directory; --inspect-uninstall-residual-data request.json request-sha256 attempt-journal intent-journal operation-directory; --inspect-uninstall-data-removal-recovery request.json request-sha256 attempt-journal intent-journal operation-directory; --apply-uninstall-data-files request.json request-sha256 attempt-journal intent-journal private-operation-directory; --apply-uninstall-single-data-file request.json request-sha256 attempt-journal intent-journal approved-file-path private-operation-directory; --inspect-uninstall-data-content canonical-uninstall-request document-sha256; --prepare-uninstall-removal-intents canonical-uninstall-request document-sha256 attempt-journal intent-journal; --inspect-uninstall-removal-intents canonical-uninstall-request document-sha256 attempt-journal intent-journal; --inspect-uninstall-removal-holders canonical-uninstall-request document-sha256; --prepare-uninstall-cleanup-attempt canonical-uninstall-request document-sha256 external-journal-path; --inspect-uninstall-cleanup-attempt canonical-uninstall-request document-sha256 external-journal-path; --inspect-uninstall-fenced-inventory canonical-uninstall-request document-sha256; --inspect-uninstall-current-inventory canonical-uninstall-request document-sha256; --prepare-uninstall-cleanup-draft canonical-identity-inventory-request document-sha256; --recover-rollback canonical-rollback-recovery-request document-sha256; --apply-rollback canonical-rollback-request document-sha256; --apply canonical-request document-sha256; --apply-handoff canonical-handoff-request document-sha256; --apply-pause canonical-handoff-request document-sha256; --apply-complete canonical-handoff-request document-sha256; --recover-activation canonical-recovery-request document-sha256; --recover-handoff canonical-handoff-recovery-request document-sha256; --recover-pause canonical-resolution-recovery-request document-sha256; --recover-completion canonical-completion-recovery-request document-sha256; or --inspect versions-root owner-sid");
                // Exit code 2 separates a malformed command line from an operation denial (3) and
                // from success (0).
                return 2;
            }

            // Every dispatched operation runs inside this try, so the exception filter below sees
            // failures from each branch and from the final inspection.
            try
            {
                // Branches are tested in this order and each returns, but because at most one flag
                // is true, the order only affects readability, not which operation runs.
                if (prepareUninstallControlRecovery)
                {
                    // All 13 positional strings are passed through in command-line order without
                    // parsing or trimming. Checking paths, hashes and pins is left to the called
                    // operation.
                    var receipt = UninstallControlRecovery.PrepareWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8], args[9], args[10], args[11], args[12], args[13]);
                    // JsonSerializer with default options writes the receipt's public properties
                    // as one unindented line. Callers can therefore read exactly one JSON document
                    // from standard output.
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    // Reached only when the operation returned without throwing. A denial arrives
                    // as an exception, not as a receipt status.
                    return 0;
                }
                if (inspectUninstallControlRecovery)
                {
                    var receipt = UninstallControlRecovery.InspectWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8], args[9], args[10], args[11], args[12], args[13]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // The renewed control-recovery call takes 11 positional strings
                // (args[1]..args[11]), two fewer than the original above.
                if (prepareUninstallControlRecoveryRenewed)
                {
                    var receipt = UninstallControlRecovery.PrepareRenewedWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8], args[9], args[10], args[11]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (inspectUninstallControlRecoveryRenewed)
                {
                    var receipt = UninstallControlRecovery.InspectRenewedWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8], args[9], args[10], args[11]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // The sealing call receives the 10 package-operation arguments plus output in
                // args[11].
                if (sealUninstallPackagePhase)
                {
                    var receipt = UninstallPackagePhase.SealWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8], args[9], args[10], args[11]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // 9 positional strings: the 8 renewed base arguments plus output in args[9].
                if (sealUninstallPackagePhaseRenewed)
                {
                    var receipt = UninstallPackagePhase.SealRenewedWindows(
                        args[1], args[2], args[3], args[4],
                        args[5], args[6], args[7], args[8], args[9]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // Control intents take the base arguments plus package-phase (args[11]) and output
                // (args[12]).
                if (prepareUninstallControlIntents)
                {
                    var receipt = UninstallControlIntents.PrepareWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8], args[9], args[10], args[11], args[12]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (prepareUninstallControlIntentsRenewed)
                {
                    var receipt = UninstallControlIntents.PrepareRenewedWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8], args[9], args[10]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // The original and renewed resume calls below receive exactly the arguments the
                // package-operation prepare branch accepts, matching the shared counts declared
                // earlier.
                if (resumeUninstallPackageFiles)
                {
                    var receipt = UninstallPackageResume.ResumeWindows(
                        args[1], args[2], args[3], args[4], args[5],
                        args[6], args[7], args[8], args[9], args[10]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (resumeUninstallPackageFilesRenewed)
                {
                    var receipt = UninstallPackageResume.ResumeRenewedWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (reconcileUninstallPackageAbsence)
                {
                    var receipt = UninstallPackageAbsence.ReconcileWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8], args[9], args[10]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (reconcileUninstallPackageAbsenceRenewed)
                {
                    var receipt = UninstallPackageAbsence.ReconcileRenewedWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (inspectUninstallResidualPackages)
                {
                    var receipt = UninstallPackageResidual.InspectWindows(
                        args[1], args[2], args[3], args[4],
                        args[5], args[6], args[7], args[8], args[9], args[10]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (inspectUninstallResidualPackagesRenewed)
                {
                    var receipt = UninstallPackageResidual.InspectRenewedWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // Apply is routed to the same UninstallPackageOperation type that prepares and
                // inspects the operation, with the identical 10-string argument list.
                if (applyUninstallPackageFiles)
                {
                    var receipt = UninstallPackageOperation.ApplyWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8], args[9], args[10]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (applyUninstallPackageFilesRenewed)
                {
                    var receipt = UninstallPackageOperation.ApplyRenewedWindows(
                        args[1], args[2], args[3], args[4],
                        args[5], args[6], args[7], args[8]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // Prepare and inspect share one branch because they take the same ten strings. The
                // ternary picks the method, and the serialization is shared.
                if (prepareUninstallPackageOperation || inspectUninstallPackageOperation)
                {
                    // The ternary needs both methods to return receipts of compatible types, so
                    // the same serialization line handles either result.
                    var receipt = prepareUninstallPackageOperation
                        ? UninstallPackageOperation.PrepareWindows(
                            args[1], args[2], args[3], args[4], args[5], args[6],
                            args[7], args[8], args[9], args[10])
                        : UninstallPackageOperation.InspectWindows(
                            args[1], args[2], args[3], args[4], args[5], args[6],
                            args[7], args[8], args[9], args[10]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // Renewed counterpart of the shared branch above: eight strings, args[1] through
                // args[8].
                if (prepareUninstallPackageOperationRenewed || inspectUninstallPackageOperationRenewed)
                {
                    var receipt = prepareUninstallPackageOperationRenewed
                        ? UninstallPackageOperation.PrepareRenewedWindows(
                            args[1], args[2], args[3], args[4],
                            args[5], args[6], args[7], args[8])
                        : UninstallPackageOperation.InspectRenewedWindows(
                            args[1], args[2], args[3], args[4],
                            args[5], args[6], args[7], args[8]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // Nine strings, with package-intents last. No operation directory is passed to the
                // holder inspection.
                if (inspectUninstallPackageRemovalHolders)
                {
                    var receipt = UninstallPackageRemovalHolders.InspectWindows(
                        args[1], args[2], args[3], args[4], args[5],
                        args[6], args[7], args[8], args[9]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (inspectUninstallPackageRemovalHoldersRenewed)
                {
                    var receipt = UninstallPackageRemovalHolders.InspectRenewedWindows(
                        args[1], args[2], args[3], args[4],
                        args[5], args[6], args[7]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (prepareUninstallPackageIntents)
                {
                    var receipt = UninstallPackageIntents.PrepareWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6],
                        args[7], args[8], args[9]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (prepareUninstallPackageIntentsRenewed)
                {
                    var receipt = UninstallPackageIntents.PrepareRenewedWindows(
                        args[1], args[2], args[3], args[4],
                        args[5], args[6], args[7]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // The identity phase is sealed from the seven identity arguments plus an output
                // path in args[8].
                if (sealUninstallIdentityPhase)
                {
                    var receipt = UninstallIdentityPhase.SealWindows(
                        args[1], args[2], args[3], args[4], args[5],
                        args[6], args[7], args[8]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (sealUninstallIdentityPhaseRenewed)
                {
                    var receipt = UninstallIdentityPhase.SealRenewedWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // The renewed resume receives request, pin, renewal-manifest, manifest-pin and the
                // identity operation directory.
                if (resumeUninstallIdentityRenewed)
                {
                    var receipt = UninstallIdentityResume.ResumeRenewedWindows(
                        args[1], args[2], args[3], args[4], args[5]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // Only the request, pin, manifest and manifest pin are passed, so this inspection
                // checks the renewal material alone, with no operation directories.
                if (inspectUninstallRenewal)
                {
                    var receipt = InstallationUninstallRenewal.InspectWindows(
                        args[1], args[2], args[3], args[4]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (resumeUninstallIdentities)
                {
                    var receipt = UninstallIdentityResume.ResumeWindows(
                        args[1], args[2], args[3], args[4],
                        args[5], args[6], args[7]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (reconcileUninstallIdentityAbsence)
                {
                    var receipt = UninstallResidualIdentities.ReconcileAbsenceWindows(
                        args[1], args[2], args[3], args[4],
                        args[5], args[6], args[7]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (inspectUninstallResidualIdentities)
                {
                    var receipt = UninstallResidualIdentities.InspectWindows(
                        args[1], args[2], args[3], args[4],
                        args[5], args[6], args[7]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (applyUninstallIdentities)
                {
                    var receipt = UninstallIdentityOperation.ApplyWindows(
                        args[1], args[2], args[3], args[4],
                        args[5], args[6], args[7]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (prepareUninstallIdentityOperation)
                {
                    var receipt = UninstallIdentityOperation.PrepareWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6], args[7]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (inspectUninstallIdentityOperation)
                {
                    var receipt = UninstallIdentityOperation.InspectWindows(
                        args[1], args[2], args[3], args[4],
                        args[5], args[6], args[7]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (prepareUninstallIdentityIntents)
                {
                    var receipt = UninstallIdentityIntents.PrepareWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (inspectUninstallIdentityIntents)
                {
                    var receipt = UninstallIdentityIntents.InspectWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // Every data-phase branch from here to the single-file apply calls
                // UninstallSingleDataRemoval with the same five strings. The single-file apply
                // adds a sixth.
                if (sealUninstallDataPhase)
                {
                    var receipt = UninstallSingleDataRemoval.SealDataPhaseWindows(
                        args[1], args[2], args[3], args[4], args[5]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (resumeUninstallDataFiles)
                {
                    var receipt = UninstallSingleDataRemoval.ResumeBatchWindows(
                        args[1], args[2], args[3], args[4], args[5]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (inspectUninstallResidualData)
                {
                    var receipt = UninstallSingleDataRemoval.InspectResidualWindows(
                        args[1], args[2], args[3], args[4], args[5]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (inspectUninstallDataRemovalRecovery)
                {
                    var receipt = UninstallSingleDataRemoval.InspectBatchWindows(
                        args[1], args[2], args[3], args[4], args[5]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // The batch apply receives a private operation directory as args[5]. The
                // single-file variant below moves that directory to args[6].
                if (applyUninstallDataFiles)
                {
                    var receipt = UninstallSingleDataRemoval.ApplyBatchWindows(
                        args[1], args[2], args[3], args[4], args[5]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // args[5] is the approved file path and args[6] the private operation directory,
                // matching the usage text's order.
                if (applyUninstallSingleDataFile)
                {
                    var receipt = UninstallSingleDataRemoval.ApplyWindows(
                        args[1], args[2], args[3], args[4], args[5], args[6]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // The result is named an observation rather than a receipt. It is still printed
                // through the same default JSON serialization.
                if (inspectUninstallDataContent)
                {
                    var observation = InstallationUninstallCurrentInventory.InspectDataContentWindows(
                        args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(observation));
                    return 0;
                }
                // The removal-intent journal is prepared from the canonical request, its hash, the
                // attempt journal and the intent journal path.
                if (prepareUninstallRemovalIntents)
                {
                    var receipt = UninstallRemovalIntentJournal.PrepareWindows(
                        args[1], args[2], args[3], args[4]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (inspectUninstallRemovalIntents)
                {
                    var receipt = UninstallRemovalIntentJournal.InspectWindows(
                        args[1], args[2], args[3], args[4]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // Holder inspection needs only the canonical request and its hash.
                if (inspectUninstallRemovalHolders)
                {
                    var observation = InstallationUninstallCurrentInventory.InspectRemovalHoldersWindows(
                        args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(observation));
                    return 0;
                }
                // The third string is the external journal path the cleanup attempt is recorded
                // in.
                if (prepareUninstallCleanupAttempt)
                {
                    var receipt = UninstallCleanupAttemptJournal.PrepareWindows(
                        args[1], args[2], args[3]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                if (inspectUninstallCleanupAttempt)
                {
                    var receipt = UninstallCleanupAttemptJournal.InspectWindows(
                        args[1], args[2], args[3]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // Fenced and current inventory inspections take identical inputs and differ only
                // in the method called.
                if (inspectUninstallFencedInventory)
                {
                    var observation = InstallationUninstallCurrentInventory.InspectFencedWindows(
                        args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(observation));
                    return 0;
                }
                if (inspectUninstallCurrentInventory)
                {
                    var observation = InstallationUninstallCurrentInventory.InspectWindows(
                        args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(observation));
                    return 0;
                }
                // The draft comes back as bytes, and serializing a byte array with JsonSerializer
                // would print a base64 string. Decoding it as UTF-8 writes the draft's own text
                // instead.
                if (prepareUninstallCleanupDraft)
                {
                    byte[] draft = InstallationUninstallIdentityInventory
                        .PrepareCleanupDraftWindows(args[1], args[2]);
                    // The bytes are decoded as UTF-8 and written as-is, so standard output carries
                    // the draft exactly as produced, with no JSON quoting added here.
                    Console.WriteLine(System.Text.Encoding.UTF8.GetString(draft));
                    return 0;
                }

                // Recovery receipts are serialized whole, while the apply and recovery branches
                // after this one print a reduced anonymous projection.
                if (recoverRollback)
                {
                    var receipt = InstallationRollbackRecovery.RecoverWindows(
                        args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(receipt));
                    return 0;
                }
                // Prints a projection instead of the whole receipt. The attempt id is reached
                // through Resolution.Handoff.Attempt.Binding, so each level of that chain must be
                // present on the returned receipt.
                if (applyRollback)
                {
                    var receipt = InstallationRollback.ApplyWindows(args[1], args[2]);
                    // An anonymous object keeps the snake_case property names exactly as written,
                    // since default serializer options do not rename properties. completed_members
                    // is a count taken from Members.Length, not the member list itself.
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        status = receipt.Status,
                        attempt_id = receipt.Resolution.Handoff.Attempt.Binding.AttemptId,
                        completed_members = receipt.Resolution.Members.Length,
                        expected_state = "PAUSED",
                        message = "APPROVED_ROLLBACK_COMPLETED_CAPTURE_PAUSED"
                    }));
                    return 0;
                }
                // Completion recovery returns the same nested Resolution.Handoff.Attempt shape as
                // rollback. The control_scope and global_state fields are fixed literals, not read
                // from the receipt.
                if (recoverComplete)
                {
                    var receipt = InstallationCompletionRecovery.RecoverWindows(
                        args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        status = receipt.Status,
                        attempt_id = receipt.Resolution.Handoff.Attempt.Binding.AttemptId,
                        completed_members = receipt.Resolution.Members.Length,
                        expected_state = "PAUSED",
                        control_scope = "UPDATE_WORKFLOW_COMPLETED_CAPTURE_PAUSED",
                        global_state = "GLOBAL_COMPLETION_RECONCILED"
                    }));
                    return 0;
                }
                // The pause-recovery receipt exposes Handoff directly, one level shallower than
                // the completion and rollback receipts.
                if (recoverPause)
                {
                    var receipt = InstallationResolutionRecovery.RecoverWindows(args[1], args[2]);
                    // confirmed_state is always the literal NOT_CONFIRMED here, so consumers
                    // should not read it as a state observed on the machine.
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        status = receipt.Status,
                        attempt_id = receipt.Handoff.Attempt.Binding.AttemptId,
                        completed_members = receipt.Members.Length,
                        expected_state = "PAUSED",
                        confirmed_state = "NOT_CONFIRMED",
                        message = "ALL_PROFILES_PAUSED_GLOBAL_ATTEMPT_ACTIVE"
                    }));
                    return 0;
                }
                // Handoff recovery returns Attempt at its top level, so the attempt id path is one
                // level shorter again.
                if (recoverHandoff)
                {
                    var receipt = InstallationHandoffRecovery.RecoverWindows(args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        status = receipt.Status,
                        attempt_id = receipt.Attempt.Binding.AttemptId,
                        completed_members = receipt.Members.Length,
                        expected_state = "PAUSED",
                        confirmed_state = "NOT_CONFIRMED",
                        message = "CONFIGURATION_HANDOFF_RECONCILED_GLOBAL_ATTEMPT_ACTIVE"
                    }));
                    return 0;
                }
                // Activation recovery exposes Binding directly, the shallowest receipt. The
                // message literal differs from the other recovery branches.
                if (recoverActivation)
                {
                    var receipt = InstallationActivationRecovery.RecoverWindows(args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        status = receipt.Status,
                        attempt_id = receipt.Binding.AttemptId,
                        completed_members = receipt.Members.Length,
                        expected_state = "PAUSED",
                        confirmed_state = "NOT_CONFIRMED",
                        message = "ACTIVATIONS_RECONCILED_HANDOFF_PENDING"
                    }));
                    return 0;
                }
                // The apply branches nest their receipts the same way as the recoveries: complete
                // wraps Resolution.Handoff.Attempt, pause wraps Handoff.Attempt, handoff wraps
                // Attempt and plain apply carries Binding.
                if (applyComplete)
                {
                    // ApplyAndCompleteWindows is the only apply variant whose projection includes
                    // control_scope. It prints no confirmed_state field.
                    var completed = InstallationSetupCoordinator.ApplyAndCompleteWindows(args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        status = completed.Status,
                        attempt_id = completed.Resolution.Handoff.Attempt.Binding.AttemptId,
                        completed_members = completed.Resolution.Members.Length,
                        expected_state = "PAUSED",
                        control_scope = "UPDATE_WORKFLOW_COMPLETED_CAPTURE_PAUSED"
                    }));
                    return 0;
                }
                // Pause reports Members and Handoff at the top level of its receipt.
                if (applyPause)
                {
                    var paused = InstallationSetupCoordinator.ApplyAndPauseWindows(
                        args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        status = paused.Status,
                        attempt_id = paused.Handoff.Attempt.Binding.AttemptId,
                        completed_members = paused.Members.Length,
                        expected_state = "PAUSED",
                        confirmed_state = "NOT_CONFIRMED"
                    }));
                    return 0;
                }
                // Handoff returns Attempt and Members at its top level.
                if (handoff)
                {
                    var applied = InstallationSetupCoordinator.ApplyWithHandoffWindows(
                        args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        status = applied.Status,
                        attempt_id = applied.Attempt.Binding.AttemptId,
                        completed_members = applied.Members.Length,
                        expected_state = "PAUSED",
                        confirmed_state = "NOT_CONFIRMED"
                    }));
                    return 0;
                }
                // Last explicit branch. If it is skipped, the guard leaves "--inspect" as the only
                // possibility.
                if (apply)
                {
                    var applied = InstallationSetupCoordinator.ApplyWindows(args[1], args[2]);
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        status = applied.Status,
                        attempt_id = applied.Binding.AttemptId,
                        completed_members = applied.Members.Length,
                        expected_state = "PAUSED",
                        confirmed_state = "NOT_CONFIRMED"
                    }));
                    return 0;
                }

                // For "--inspect", args[1] is the versions root and args[2] the owner SID,
                // according to the usage text. A null result means no active attempt is recorded
                // there.
                var active = InstallationActiveAttemptStore.InspectWindows(args[1], args[2]);
                // No active attempt is reported as a normal result with exit code 0, not as an
                // error. confirmed_state is NOT_ASSERTED because nothing was read to compare.
                if (active is null)
                {
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        status = "NO_ACTIVE_ATTEMPT_RECORDED",
                        confirmed_state = "NOT_ASSERTED"
                    }));
                    return 0;
                }
                // Recovery state is read from the journal path and binding hash stored in the
                // active-attempt record, so this inspection depends on that record pointing at the
                // right journal.
                var recovery = InstallationSetAttemptJournal.InspectRecovery(
                    active.AttemptJournal,
                    active.BindingSha256);
                // The journal's binding must agree with the active record on attempt id,
                // installation id and catalog hash. Any single mismatch throws before anything is
                // printed, so a journal belonging to another attempt is never reported as this
                // one.
                if (recovery.Binding.AttemptId != active.AttemptId
                    || recovery.Binding.InstallationId != active.InstallationId
                    || recovery.Binding.CatalogSha256 != active.CatalogSha256)
                    throw new InvalidDataException("setup_inspection_binding");
                // The printed attempt_id comes from the active record. The check above makes it
                // equal to the journal's own id, while status and the member count come from the
                // journal.
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    status = recovery.Status,
                    attempt_id = active.AttemptId,
                    completed_members = recovery.Members.Length,
                    expected_state = "PAUSED",
                    confirmed_state = "NOT_CONFIRMED"
                }));
                // Reaching here means the active record and its journal agreed on all three
                // binding fields.
                return 0;
            }
            catch (Exception ex) when (ControlRecoveryCommand.IsLegacyOperationalDenial(ex))
            {
                // The exception filter runs before the stack unwinds. Exceptions it accepts become
                // this fixed message on standard error, and any others keep propagating out of
                // Main unchanged.
                Console.Error.WriteLine(
                    "RALBEVIA Setup nije dovršen: provjerite zahtjev, odobrenja i instalacijske " +
                    "zapise. Nerazriješena nadogradnja ostaje blokirana.");
                // Exit code 3 marks a recognised denial, distinct from usage errors (2) and
                // success (0). No JSON is written to standard output on this path.
                return 3;
            }
        }
    }
