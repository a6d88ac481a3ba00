/*
 * Runs a fixed set of admission checks against the package presence and residual-inspection entry
 * points, stopping at the first one that fails. It builds an uninstall plan from the intent
 * fixtures that PackageIntentChecks.Run supplies, then derives observation records from one
 * planned record with `with` copies. Each derived record is paired with a step file and a
 * present-or-absent flag, and the expected label or refusal is asserted. On non-Windows hosts it
 * also confirms that the Windows-only entry points refuse before they use their arguments. The
 * labels of passed checks are returned in a summary object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CylaVan.Installer;

internal static class PackageResidualAdmissionChecks
{
internal static object Run()
{
    var result = new List<string>();
    // A false condition throws with the label, so the run stops at the first failed check and only
    // passed labels are collected.
    void Check(bool ok, string label) { if (!ok) throw new Exception(label); result.Add(label); }
    // Passes only when the action throws InvalidDataException; if it returns normally the check
    // fails, and any other exception propagates unchanged.
    void Rejects(Action action, string label)
    {
        try { action(); }
        catch (InvalidDataException) { result.Add(label); return; }
        throw new Exception(label);
    }
    PackageIntentChecks.Run((raw, packages) =>
    {
        var plan = UninstallPackageOperation.PlanCore(raw, packages);
        // The first step file is reused across most cases, and the last step file stands in for a
        // step after the armed one.
        var first = plan.Steps[0].File; var last = plan.Steps[^1].File;
        // Baseline record: planned, nothing armed, no recorded outcomes, and every grant or
        // confirmation withheld; the remaining cases alter one or two fields of it.
        var planned = new PackageOperationObservation("cylavan.package-operation-observation.v1",
            new string('a', 64), plan.Steps.Length, null,
            "PACKAGE_PLAN_RECORDED_NOTHING_REMOVED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED",
            0, 0);
        Check(NativeUninstallPackageInventory.PresenceCore(plan, planned, first, true)
                == "ORIGINAL_PRESENT_NATIVE_TUPLE_REQUIRED",
            "initial original presence requires actual native tuple");
        Rejects(() => NativeUninstallPackageInventory.PresenceCore(plan, planned, first, false),
            "unarmed missing original refused");

        // The armed copy interrupts at step 1, so the first file is the one that may legitimately
        // be missing.
        var armed = planned with
        {
            InterruptedStep = 1,
            Status = "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED"
        };
        Check(NativeUninstallPackageInventory.PresenceCore(plan, armed, first, true)
                == "ORIGINAL_PRESENT_NATIVE_TUPLE_REQUIRED",
            "last ARM present requires native original tuple");
        Check(NativeUninstallPackageInventory.PresenceCore(plan, armed, first, false)
                .Contains("RECONCILIATION_REQUIRED_NO_REMOVAL_PROOF"),
            "last ARM absence requires reconciliation without removal proof");
        Rejects(() => NativeUninstallPackageInventory.PresenceCore(plan, armed, last, false),
            "future missing original refused");
        // A step that was created but never armed must not account for an absent original.
        Rejects(() => NativeUninstallPackageInventory.PresenceCore(plan,
                armed with { Status = "PACKAGE_STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED" }, first, false),
            "empty step cannot explain missing original");

        // One recorded outcome turns the first file into a terminal prefix, where absence is
        // accepted but is never treated as proof of removal.
        var terminal = planned with
        {
            RecordedOutcomes = 1,
            Status = "LOCAL_RECORDED_PACKAGE_OUTCOME_PREFIX_NO_FRESH_NATIVE_PROOF"
        };
        Check(NativeUninstallPackageInventory.PresenceCore(plan, terminal, first, false)
                == "TERMINAL_ORIGINAL_ABSENT_NO_FRESH_NATIVE_REMOVAL_PROOF",
            "terminal absence grants no fresh native removal proof");
        Rejects(() => NativeUninstallPackageInventory.PresenceCore(plan, terminal, first, true),
            "terminal original reappearance refused");
        // With every step recorded, each step file must be admitted as absent while still carrying
        // the no-fresh-proof marker.
        var full = terminal with { RecordedOutcomes = plan.Steps.Length };
        Check(plan.Steps.All(s => NativeUninstallPackageInventory.PresenceCore(plan, full, s.File, false)
            .Contains("NO_FRESH_NATIVE_REMOVAL_PROOF")),
            "full terminal prefix admits absence only without completion proof");

        Rejects(() => NativeUninstallPackageInventory.PresenceCore(plan, planned,
            first with { FileId = "FOREIGN_SYNTHETIC_ID" }, true), "foreign original tuple refused");
        // Each entry breaks one rule: zero planned files, an outcome count below zero or above the
        // step count, an unknown interrupted step, or a grant or confirmation that must stay
        // withheld.
        var badStates = new[]
        {
            planned with { PlannedFiles = 0 },
            planned with { RecordedOutcomes = -1 },
            planned with { RecordedOutcomes = plan.Steps.Length + 1 },
            planned with { InterruptedStep = 2 },
            planned with { RemovalAuthorization = "GRANTED" },
            planned with { UninstallCompletion = "CONFIRMED" },
            planned with { CaptureAuthorization = "GRANTED" }
        };
        for (var i = 0; i < badStates.Length; i++)
        {
            var bad = badStates[i];
            Rejects(() => NativeUninstallPackageInventory.PresenceCore(plan, bad, first, true),
                "invalid prefix or grant refused " + result.Count);
        }
    });

    // Null arguments prove the platform guard runs first, because an argument check reached
    // earlier would throw a different exception that escapes this catch.
    if (!OperatingSystem.IsWindows())
        foreach (Action action in new Action[]
        {
            () => UninstallPackageResidual.InspectWindows(null!, null!, null!, null, null!, null!, null!, null!, null, null!),
            () => UninstallPackageResidual.InspectRenewedWindows(null!, null!, null!, null!, null, null!, null!, null),
            () => NativeUninstallPackageInventory.OpenResidualContextWindows(null!, null!)
        })
        {
            var rejected = false;
            try { action(); }
            catch (PlatformNotSupportedException) { rejected = true; }
            Check(rejected, "Linux guard precedes paths and native context " + result.Count);
        }

    // Reached only when every check passed; the NOT_RUN fields record that no uninstall, capture
    // or gate promotion happened here.
    return new
    {
        AdmissionComponent = "PACKAGE_RESIDUAL_ADMISSION_COMPONENT_PASS",
        Checks = result,
        UninstallPerformed = "NOT_RUN",
        SuccessReceipt = "NOT_RUN",
        RecoveryCompleted = "NOT_RUN",
        NativeCaptureAttempted = "NOT_RUN",
        PolicyGatePromoted = "NOT_RUN"
    };
}
}
