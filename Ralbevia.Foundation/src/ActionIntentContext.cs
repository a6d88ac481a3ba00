namespace Ralbevia.Foundation;

/// <summary>
/// Who asks for an action intent and under which release and authorization; ActionIntent.Create
/// checks every member.
/// </summary>
public sealed record ActionIntentContext(
    Guid TenantId, Guid ProjectId, Guid ModelVersionId, string ReleaseHash, string AuthorizationHash,
    string ActorId, string ActorKind, string? AgentId, DateTimeOffset ExpiresAt);
