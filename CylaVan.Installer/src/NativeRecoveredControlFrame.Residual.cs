using System.Text.Json;

namespace CylaVan.Installer;

internal sealed partial class NativeRecoveredControlFrame
{
    /// <summary>
    /// Splits the document's candidate and deferred rows into originals already gone and originals
    /// to hold again. The plan must be exactly the one derived from the document, so a self-hashed
    /// plan with a changed row is refused. Gone are the recorded prefix plus, when interruptedAbsent
    /// is set, the armed interrupted step; the returned rows are the document's own instances.
    /// </summary>
    internal static (InventoryControlFile[] Absent, InventoryControlFile[] Remaining) ResidualReadPlanCore(
        ControlRemovalIntents controls, ControlOperationPlan plan, ControlOperationObservation progress, bool interruptedAbsent)
    {
        var rows = ShapeCore(controls);
        var expected = UninstallControlOperation.PlanCore(JsonSerializer.SerializeToUtf8Bytes(controls));
        Require(JsonSerializer.SerializeToUtf8Bytes(expected).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(plan)), "residual_controls_exact_plan");
        var schedule = NativeControlResumeIO.PlanCore(plan, new ControlRecoveryProgress(progress, []), interruptedAbsent);
        var gone = plan.Steps.Length - schedule.Length + (interruptedAbsent ? 1 : 0);
        var absent = plan.Steps.Take(gone).Select(s => controls.Candidates.Single(c => c.File == s.Control.File)).ToArray();
        return (absent, rows.Where(r => !absent.Contains(r)).ToArray());
    }
}
