/*
 * Declares two immutable records: one holds the current install's identifiers, hashes, version,
 * last sequence, ring and trusted key, the other describes an update's action, target and package.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ralbevia.Updates;
/// <summary>
/// Every member except RollbackApprovalSha256 must be supplied. That one is optional and defaults
/// to null when omitted.
/// </summary>
public sealed record UpdateContext(Guid TenantId, Guid ProjectId, Guid CampaignId, Guid SourceId, string PolicySha256, string CurrentPackageSha256, Version CurrentVersion, long LastSequence, string Ring, string TrustedKeyId, string? RollbackApprovalSha256=null);
public sealed record VerifiedUpdate(Guid UpdateId, string Action, Version TargetVersion, long Sequence, string PackageSha256, long PackageBytes, string PolicySha256);
