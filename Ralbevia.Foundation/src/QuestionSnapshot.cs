/*
 * Holds one versioned state of a question and derives the next state from a requested change.
 * Stale versions and actions outside the caller's role are rejected, and each accepted change
 * returns a new snapshot with the version incremented.
 */
namespace Ralbevia.Foundation;

public sealed record QuestionSnapshot(
    long Version,
    string State,
    QuestionDefinition Definition,
    string Actor,
    string Role,
    DateTimeOffset ChangedAt,
    QuestionDecision? Decision = null,
    string? Reason = null)
{
    /// <summary>
    /// Stops blocking only when the state is RESOLVED or ASSUMED and now falls in the decision
    /// window, whose start is inclusive and whose end is exclusive.
    /// </summary>
    public bool IsBlocking(DateTimeOffset now) => State is not ("RESOLVED" or "ASSUMED") || Decision is null ||
        now < Decision.ValidFrom || now >= Decision.ValidUntil;
    public QuestionSnapshot Change(QuestionChange change, string actor, string role, DateTimeOffset now)
    {
        // Callers must pass the version they read, so a snapshot at version 3 rejects a change
        // expecting 2.
        if (change.ExpectedVersion != Version)
            throw new ContractException("question_version_conflict");
        if (change.Action is "resolve" or "assume")
        {
            // Only the definition's owner, acting as process_owner, may decide, only from OPEN,
            // and only with a decision.
            if (role != "process_owner" || actor != Definition.Owner || State != "OPEN" || change.Definition is not null ||
                change.Decision is null || change.Reason is not null) throw new ContractException("scope_denied");
            change.Decision.Validate(change.Action == "assume", now);
            return new(checked(Version + 1), change.Action == "assume" ? "ASSUMED" : "RESOLVED",
                Definition, actor, role, now, change.Decision);
        }
        // Other actions belong to analysts and need a reason that passes the 4000-length check.
        if (role != "analyst" || change.Decision is not null || !QuestionDefinition.Text(change.Reason, 4000))
            throw new ContractException("scope_denied");
        if (change.Action == "revise" && change.Definition is not null)
        {
            change.Definition.Validate();
            return new(checked(Version + 1), "OPEN", change.Definition, actor, role, now, Reason: change.Reason);
        }
        if (change.Action == "reopen" && change.Definition is null && State != "OPEN")
            return new(checked(Version + 1), "OPEN", Definition, actor, role, now, Reason: change.Reason);
        throw new ContractException("question_transition_invalid");
    }
}
