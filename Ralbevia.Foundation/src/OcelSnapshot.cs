namespace Ralbevia.Foundation;

/// <summary>Downstream-agnostic OCEL snapshot; no ChatGraph, ProcessJourney, or UI types.</summary>
public sealed record OcelSnapshot(Guid TenantId, Guid ProjectId, Guid[] SourceIds, DateTimeOffset From,
    DateTimeOffset To, long MappingRevision, string Perspective, OcelSourceObject[] Objects, OcelSourceEvent[] Events,
    OcelMappingProof[] MappingProofs);
