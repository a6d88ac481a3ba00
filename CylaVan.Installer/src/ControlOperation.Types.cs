/*
 * Declares the immutable records that describe a control-operation plan, an observation of its
 * progress and a removal receipt. The plan record is internal, while the observation and receipt
 * records are public. The receipt spells out its constructor, init-only properties and
 * deconstructor by hand, so its optional journal binding can default to null and be left out of
 * JSON when absent.
 */
namespace CylaVan.Installer;

/// <summary>
/// Record equality compares the Steps array by reference, so two plans with equal step contents
/// held in different arrays are not equal.
/// </summary>
internal sealed record ControlOperationPlan(
    string Protocol,
    string IntentsSha256,
    ControlOperationStep[] Steps,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);

/// <summary>
/// Being positional, this record gets its constructor, init-only properties, deconstructor and
/// value equality from the compiler.
/// </summary>
public sealed record ControlOperationObservation(
    string Protocol, string PlanSha256, int PlannedControls, int RecordedOutcomes, int? InterruptedStep, string Status,
    string RemovalAuthorization, string UninstallCompletion, string CaptureAuthorization);

public sealed record ControlRemovalReceipt
{
    /// <summary>
    /// The trailing parameter defaults to null, so nine-argument calls still compile and produce a
    /// receipt without a journal binding.
    /// </summary>
    public ControlRemovalReceipt(
        string Protocol,
        string PlanSha256,
        int RemovedControls,
        int PreservedDeferredControls,
        bool Renewed,
        string Status,
        string RemovalAuthorization,
        string UninstallCompletion,
        string CaptureAuthorization,
        string? JournalBindingSha256 = null)
    {
        this.Protocol = Protocol;
        this.PlanSha256 = PlanSha256;
        this.RemovedControls = RemovedControls;
        this.PreservedDeferredControls = PreservedDeferredControls;
        this.Renewed = Renewed;
        this.Status = Status;
        this.RemovalAuthorization = RemovalAuthorization;
        this.UninstallCompletion = UninstallCompletion;
        this.CaptureAuthorization = CaptureAuthorization;
        this.JournalBindingSha256 = JournalBindingSha256;
    }

    public string Protocol { get; init; }
    public string PlanSha256 { get; init; }
    public int RemovedControls { get; init; }
    public int PreservedDeferredControls { get; init; }
    public bool Renewed { get; init; }
    public string Status { get; init; }
    public string RemovalAuthorization { get; init; }
    public string UninstallCompletion { get; init; }
    public string CaptureAuthorization { get; init; }
    /// <summary>
    /// System.Text.Json omits this property when it is null and writes it normally otherwise.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? JournalBindingSha256 { get; init; }

    /// <summary>
    /// A record with no positional parameters gets no compiler-made deconstructor, so this one
    /// enables positional deconstruction, which must supply all ten targets.
    /// </summary>
    public void Deconstruct(
        out string Protocol,
        out string PlanSha256,
        out int RemovedControls,
        out int PreservedDeferredControls,
        out bool Renewed,
        out string Status,
        out string RemovalAuthorization,
        out string UninstallCompletion,
        out string CaptureAuthorization,
        out string? JournalBindingSha256)
    {
        Protocol = this.Protocol;
        PlanSha256 = this.PlanSha256;
        RemovedControls = this.RemovedControls;
        PreservedDeferredControls = this.PreservedDeferredControls;
        Renewed = this.Renewed;
        Status = this.Status;
        RemovalAuthorization = this.RemovalAuthorization;
        UninstallCompletion = this.UninstallCompletion;
        CaptureAuthorization = this.CaptureAuthorization;
        JournalBindingSha256 = this.JournalBindingSha256;
    }
}
