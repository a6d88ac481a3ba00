/*
 * Pauses every member of an installation set on Windows, one member at a time, in the order fixed
 * by the handoff's attempt binding. BeginWindows checks that the journal's attempt matches the
 * handoff. ResolveNextWindows then resolves each member, keeps its pause marker stream open and
 * records the receipt. RequireCurrent re-runs the installation check, the metadata callback and
 * every held-marker check before and after each step. Once all members are resolved, Complete
 * builds the set receipt and ClearGlobalWindows clears the active global attempt, after which
 * RequireClearedWindows confirms the cleared phase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;

namespace CylaVan.Installer;

[SupportedOSPlatform("windows")]
internal sealed class InstallationSetResolutionLease : IDisposable
{
    private readonly InstallationSetLease installation; private readonly InstallationSetHandoffReceipt handoff;
    private readonly string journal; private readonly Action checkMetadata;
    private readonly PendingInstallationLease[] sessions; private readonly CollectorProfile[] profiles;
    /// <summary>
    /// Entries are appended in member order, so resolved[i] pairs with sessions[i] and profiles[i],
    /// and the count is the index of the next member to resolve.
    /// </summary>
    private readonly List<(FileStream Marker, byte[] Content, MarkerResolutionReceipt Receipt)> resolved = [];
    /// <summary>
    /// cleared is set only after ClearGlobalWindows returns without throwing, and Dispose does not
    /// reset it.
    /// </summary>
    private bool disposed, cleared;
    /// <summary>
    /// sessions follows the binding's member order, looked up by each member's profile scope, and
    /// profiles mirrors sessions index for index.
    /// </summary>
    private InstallationSetResolutionLease(InstallationSetLease installation,string journal,InstallationSetHandoffReceipt handoff,Action checkMetadata)
    { this.installation=installation; this.journal=journal; this.handoff=handoff; this.checkMetadata=checkMetadata;
      sessions=[.. handoff.Attempt.Binding.Members.Select(m=>installation.Member(m.Profile.Scope))];
      profiles=[.. sessions.Select(m=>m.Profile)];
    }
    internal static InstallationSetResolutionLease BeginWindows(InstallationSetLease installation,string journal,string pin,InstallationSetHandoffReceipt handoff,Action checkMetadata)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("marker_resolution_requires_native_windows");
        var attempt=InstallationSetAttemptJournal.RequireWindows(journal,pin,installation,true);
        InstallationSetupHandoff.EncodeReceipt(handoff);
        // The attempts are compared by their serialized JSON bytes, so any difference in field
        // values or member order rejects the binding.
        if (handoff.SetAttemptSha256!=pin||!JsonSerializer.SerializeToUtf8Bytes(attempt).SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(handoff.Attempt)))
            throw new InvalidDataException("installation_set_resolution_binding");
        var lease=new InstallationSetResolutionLease(installation,journal,handoff,checkMetadata);
        // A lease that fails its first check is disposed before the exception propagates.
        try { lease.RequireCurrent(); return lease; }
        catch { lease.Dispose(); throw; }
    }
    internal void RequireCurrent()
    {
        if (disposed) throw new InvalidDataException("installation_set_resolution_released");
        installation.RequireResolutionWindows(handoff.Attempt.Binding,journal); checkMetadata();
        for (var i=0;i<resolved.Count;i++) { PauseMarkerStore.RequireHeld(resolved[i].Marker,resolved[i].Content); UpdateBarrier.RequireClear(profiles[i]); }
    }
    internal void RequireRetainedMember(PendingInstallationLease session)
    {
        // Membership is tested by reference identity, so only the exact lease objects captured at
        // construction pass.
        if (disposed||!sessions.Any(m=>ReferenceEquals(m,session))) throw new InvalidDataException("installation_set_resolution_member");
    }
    internal void RequireMember(PendingInstallationLease session,string attemptJournal,string attemptPin)
    {
        RequireCurrent(); var index=resolved.Count;
        // Only the next unresolved member is accepted. For example, with two members resolved only
        // sessions[2] passes, and its journal path and pin must match binding member 2.
        if (index>=sessions.Length||!ReferenceEquals(sessions[index],session)) throw new InvalidDataException("installation_set_resolution_order");
        var binding=handoff.Attempt.Binding.Members[index];
        if (!InstallationProfileCatalogStore.Paths.Equals(binding.AttemptJournal,attemptJournal)||binding.AttemptSha256!=attemptPin)
            throw new InvalidDataException("installation_set_resolution_binding");
    }
    internal MarkerResolutionReceipt ResolveNextWindows(string statePath,string publisherPin)
    {
        RequireCurrent(); var index=resolved.Count;
        if (index>=sessions.Length) throw new InvalidDataException("installation_set_resolution_complete");
        var binding=handoff.Attempt.Binding.Members[index]; var member=handoff.Members[index];
        var result=NativeMarkerReconciliation.ResolveSetMemberWindows(member.ConfigurationPath,member.Receipt.Current.JournalPath,statePath,
            sessions[index],binding.AttemptJournal,binding.AttemptSha256,installation.VersionsRoot,installation.OwnerSid,publisherPin,this);
        var expected=InstallationSetMarkerResolution.ExpectedPause(handoff,index);
        // A pause that differs from the expected one for this index throws before anything is
        // recorded.
        if (result.Pause!=expected) throw new InvalidDataException("installation_set_resolution_pause");
        var content=PauseMarkerStore.Encode(expected);
        var marker=PauseMarkerStore.HoldExisting(UpdateCapturePause.PathFor(profiles[index]),content);
        // The second RequireCurrent also checks the marker that was just added.
        resolved.Add((marker,content,result)); RequireCurrent(); return result;
    }
    internal InstallationSetResolutionReceipt Complete()
    {
        // Complete throws until every member is resolved and changes no state, so
        // ClearGlobalWindows can call it again.
        RequireCurrent(); if (resolved.Count!=sessions.Length) throw new InvalidDataException("installation_set_resolution_partial");
        // The receipt carries the lowercase hex SHA-256 of the encoded handoff and each member
        // receipt in resolution order.
        var receipt=new InstallationSetResolutionReceipt("cylavan.installation-set-resolution.v1",Convert.ToHexStringLower(SHA256.HashData(InstallationSetupHandoff.EncodeReceipt(handoff))),handoff,
            [.. resolved.Select(r=>r.Receipt)],"ALL_REGISTERED_PROFILES_PAUSED_GLOBAL_ATTEMPT_ACTIVE","NOT_GRANTED","NOT_GRANTED");
        // The encoded bytes are discarded; the call only makes encoding run before the receipt is
        // returned.
        InstallationSetMarkerResolution.Encode(receipt);
        return receipt;
    }
    internal void ClearGlobalWindows(Action checkPrepared)
    {
        Complete();
        // After clearing, the callback repeats the checks using the clear-phase installation
        // check, the metadata callback, the caller's checkPrepared, and every held marker and its
        // barrier.
        installation.ClearActiveWindows(handoff.Attempt.Binding,journal,after=>{ installation.RequireClearResolutionWindows(handoff.Attempt.Binding,journal,after); checkMetadata(); checkPrepared(); for (var i=0;i<resolved.Count;i++){PauseMarkerStore.RequireHeld(resolved[i].Marker,resolved[i].Content); UpdateBarrier.RequireClear(profiles[i]);}});
        cleared=true;
    }
    internal void RequireClearedWindows()
    {
        if (disposed||!cleared||resolved.Count!=sessions.Length) throw new InvalidDataException("installation_clear_phase");
        installation.RequireClearResolutionWindows(handoff.Attempt.Binding,journal,true); checkMetadata();
        for (var i=0;i<resolved.Count;i++){PauseMarkerStore.RequireHeld(resolved[i].Marker,resolved[i].Content); UpdateBarrier.RequireClear(profiles[i]);}
    }
    /// <summary>
    /// Dispose is idempotent. Closing the marker streams ends their hold, and setting disposed
    /// makes every later check throw.
    /// </summary>
    public void Dispose() { if(!disposed){disposed=true; foreach(var r in resolved) r.Marker.Dispose();} }
}
