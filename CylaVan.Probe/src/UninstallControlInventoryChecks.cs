/*
 * Runs the uninstall control inventory through planning, classification, root derivation, presence
 * checks and borrowed-stream hashing against synthetic paths, recording the name of each check
 * that passes. A private Workflow holds the shared fixtures (draft, profile, scope, plan, journal
 * and a second source), so Run must assign them before Classify or the Plan helpers read them.
 * Ensure throws with the check name when a condition is false, and Reject requires its action to
 * throw InvalidDataException or ArgumentException. Run stops at the first failing check; otherwise
 * it returns an anonymous summary with the check count and fixed status strings.
 */
using System.Security.Cryptography;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;

internal static class UninstallControlInventoryChecks
{
    /// <summary>
    /// Fields start as empty arrays or null-forgiven nulls, so each helper below only works after
    /// Run has filled the fields it reads.
    /// </summary>
    private sealed class Workflow
    {
        public List<string> checks = [];
        public InventoryControlBinding[] plan = [];
        public UninstallDraftRequest draft = null!;
        public CollectorProfile profile = null!;
        public SourceScope scope = null!;
        public string parent = null!;
        public string journal = null!;
        public InstalledCollectorContext member = null!;
        public InstalledCollectorContext secondMember = null!;
        public CollectorProfile second = null!;
        public string secondParent = null!;
        /// <summary>
        /// The name is appended only after the condition holds, so the count of checks covers
        /// passing checks only, and a failure surfaces as an Exception whose message is the failed
        /// check name.
        /// </summary>
        public void Ensure(bool ok, string name) { if (!ok) { throw new Exception(name); } checks.Add(name); }
        /// <summary>
        /// The filter accepts ArgumentException subclasses such as ArgumentNullException too; any
        /// other exception type is not caught and propagates unchanged, and a call that does not
        /// throw becomes a failure carrying the check name.
        /// </summary>
        public void Reject(Action action, string name)
        { try { action(); } catch (Exception exception) when (exception is InvalidDataException or ArgumentException) { checks.Add(name); return; } throw new Exception(name); }
        /// <summary>
        /// Classifies against the single-profile plan built in Run, so it must not be called before
        /// plan is assigned.
        /// </summary>
        public InventoryControlBinding Classify(string path) => UninstallControlInventory.Classify(path, plan, draft, [profile]);
        /// <summary>
        /// Single throws when an entry has zero or several scopes, so in Run a multi-scope entry
        /// aborts the check instead of returning false.
        /// </summary>
        public bool SelfScope(InventoryControlBinding p) => p.Scopes.Single() == scope;
        /// <summary>
        /// Appending .tmp to a recognized enrollment-origin name gives an unknown family member,
        /// which must be rejected instead of treated as a generic sidecar.
        /// </summary>
        public void SidecarUnknownEnrollmentFamily() => Classify(Path.Combine(parent, "enrollment-origin.intent.dpapi.tmp"));
        public void SidecarUnknownRotationFamily() => Classify($"{profile.PolicyPath}.rotation-pending.unknown");
        /// <summary>
        /// The draft has one member while no profiles or journals are supplied, so the counts
        /// cannot pair up.
        /// </summary>
        public void PlanMemberMismatch() => UninstallControlInventory.Plan(draft, [], []);
        public void PlanRelativeJournal() => UninstallControlInventory.Plan(draft, [profile], ["relative"]);
        public void PlanJournalPolicyAlias() => UninstallControlInventory.Plan(draft, [profile], [profile.PolicyPath]);
        /// <summary>
        /// The with expression copies the profile and points its issuer key at the policy file,
        /// making two roles share one path.
        /// </summary>
        public void PlanIssuerPolicyAlias() => UninstallControlInventory.Plan(draft, [profile with { IssuerPublicKeyPath = profile.PolicyPath }], [journal]);
        public void PlanJournalStateAlias() => UninstallControlInventory.Plan(draft, [profile], [member.StatePath]);
        /// <summary>
        /// Every required path except the P1 use lock is passed, so RequirePresent finds a required
        /// entry with no matching present path.
        /// </summary>
        public void RequireMissingP1Lock() => UninstallControlInventory.RequirePresent(plan, plan.Where(p => p.Required && p.Role != "P1_USE_LOCK").Select(p => p.Path));
        public void PlanDuplicatePolicyAcrossProfiles()
        {
            // Two members and two profiles line up in count, so the only fault left is the shared
            // policy path on the second profile.
            var request = draft with { Members = [member, secondMember] };
            UninstallControlInventory.Plan(request, [profile, second with { PolicyPath = profile.PolicyPath }], [journal, Path.Combine(secondParent, "acceptance.sqlite")]);
        }
    }

    internal static object Run()
    {
        Workflow flow = new() { checks = [] };
        string root = Path.Combine(Path.GetTempPath(), "ralbevia-control-plan");
        string version = Path.Combine(root, "versions");
        string sid = "S-1-5-21-101-102-103-1001";
        flow.scope = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        flow.parent = Path.Combine(root, "profile");
        string profilePath = Path.Combine(flow.parent, "profile.json");
        flow.member = new(profilePath, Path.Combine(flow.parent, "version.json"), version,
            Path.Combine(version, "package.zip"), sid, new('a', 64), Path.Combine(flow.parent, "config.json"));
        flow.profile = new CollectorProfile("ralbevia.synthetic-lab.v1", flow.scope,
            Path.Combine(flow.parent, "policy.json"), Path.Combine(flow.parent, "issuer-public.pem"),
            new('b', 64), "device.test", "https://ralbevia.example/v1/ingest/batches");
        flow.draft = new("cylavan.uninstall-draft-request.v1", Guid.NewGuid(), Guid.NewGuid(),
            version, sid, new('c', 64), [flow.member]);
        flow.journal = Path.Combine(flow.parent, "acceptance.sqlite");
        // Built once from one member, one profile and one journal; the counts checked next and
        // every Classify call rely on this plan.
        flow.plan = UninstallControlInventory.Plan(flow.draft, [flow.profile], [flow.journal]);
        // Twenty entries are expected: five installation-wide and fifteen per profile.
        flow.Ensure(flow.plan.Length == 20, "five installation controls and fifteen profile controls planned");
        // Nine of the twenty must be marked required.
        flow.Ensure(flow.plan.Count(p => p.Required) == 9,
            "actual mandatory catalog registry profile P1 state configuration and locks selected");
        // Exactly the five installation-wide entries carry no scope; the fifteen profile entries
        // must each carry the one scope checked next.
        flow.Ensure(flow.plan.Count(p => p.Scopes.Length == 0) == 5,
            "installation-wide entries do not invent single-source membership");
        flow.Ensure(flow.plan.Where(p => p.Scopes.Length != 0).All(flow.SelfScope),
            "profile role associations retain whole scope");
        // Profile, state, configuration, policy, issuer and journal all sit under parent and the
        // package under version, so the roots collapse to those two directories, compared in
        // ordinal order.
        flow.Ensure(UninstallControlInventory.Roots(flow.draft, flow.plan).SequenceEqual(
            new[] { flow.parent, version }.Order(StringComparer.Ordinal)),
            "shared parents deduplicated without filesystem creation");
        flow.Ensure(flow.Classify(flow.profile.PolicyPath).Role == "P1_POLICY" &&
            flow.Classify(flow.member.ConfigurationPath).Role == "PROFILE_CONFIGURATION",
            "explicit role paths remain distinct");
        flow.Ensure(flow.Classify(flow.member.PackagePath).Role == "REGISTERED_PACKAGE_NOT_VERIFIED",
            "declared package path is not interpreted as verified package");
        flow.Ensure(flow.Classify(Path.Combine(flow.parent, "foreign.txt")).Role ==
            "UNCLASSIFIED_FILE_NO_CLEANUP_MEMBERSHIP", "unrelated file retained without adoption");
        flow.Ensure(flow.Classify(Path.Combine(flow.parent, "foreign.txt")).Scopes.Length == 0,
            "unrelated file receives no inferred source scope");
        flow.Ensure(flow.Classify(flow.profile.PolicyPath + ".mystery").Role ==
            "CONTROL_SIDECAR_SEMANTICS_UNVERIFIED",
            "control prefix is only a location association not semantics or removal proof");
        // The maximum of 2147483648 is 2^31 bytes, one more than int.MaxValue.
        flow.Ensure(flow.Classify(flow.journal + "-wal").Role == "CONTROL_SIDECAR_SEMANTICS_UNVERIFIED" &&
            flow.Classify(flow.journal + "-wal").Maximum == 2147483648,
            "SQLite sidecars included with bounded existing read size");
        flow.Ensure(flow.Classify(flow.member.ProfilePath + ".renew.lock").Role == "PROFILE_MAINTENANCE_LOCK",
            "maintenance lock recognized as control");
        flow.Ensure(flow.Classify(Path.Combine(flow.parent, "enrollment-origin.intent.dpapi")).Role ==
            "HELD_ENROLLMENT_ORIGIN", "enrollment file delegates semantics to actual sibling holder");
        flow.Ensure(flow.Classify(Path.Combine(flow.parent, "enrollment-origin.lock")).Role ==
            "HELD_ENROLLMENT_ORIGIN", "enrollment exclusive lock reused without reopening");
        Guid attempt = Guid.NewGuid();
        // Format N gives 32 hex digits without hyphens, forming a well-formed rotation attempt
        // name.
        flow.Ensure(flow.Classify(flow.profile.PolicyPath + ".rotation-pending." +
            attempt.ToString("N") + ".completed").Role == "HELD_ROTATION_ORIGIN",
            "rotation archive delegates semantics to actual sibling holder");
        // Known enrollment and rotation names above classify as held origins, while these
        // unrecognized variants must throw.
        flow.Reject(flow.SidecarUnknownEnrollmentFamily, "unknown enrollment family member cannot become generic sidecar");
        flow.Reject(flow.SidecarUnknownRotationFamily, "unknown rotation family member cannot become generic sidecar");
        flow.Reject(flow.PlanMemberMismatch, "member count mismatch denied");
        flow.Reject(flow.PlanRelativeJournal, "relative journal path denied");
        flow.Reject(flow.PlanJournalPolicyAlias, "journal cannot alias P1 policy");
        flow.Reject(flow.PlanIssuerPolicyAlias, "issuer cannot alias policy");
        flow.Reject(flow.PlanJournalStateAlias, "journal cannot alias version state");
        // Passing exactly the required paths must succeed; no files are created, so absent
        // optional entries are not treated as present.
        UninstallControlInventory.RequirePresent(flow.plan, flow.plan.Where(p => p.Required).Select(p => p.Path));
        flow.checks.Add("missing optional controls do not fabricate data");
        flow.Reject(flow.RequireMissingP1Lock, "missing required P1 lock denied");
        // Only SourceId changes, so the second profile differs from the first in scope while
        // sharing the other identifiers.
        SourceScope secondScope = flow.scope with { SourceId = Guid.NewGuid() };
        flow.secondParent = Path.Combine(root, "profile2");
        // Version, package, sid and digest are copied from the first member; only the three
        // per-profile paths move to profile2.
        flow.secondMember = flow.member with { ProfilePath = Path.Combine(flow.secondParent, "profile.json"),
            StatePath = Path.Combine(flow.secondParent, "version.json"),
            ConfigurationPath = Path.Combine(flow.secondParent, "config.json") };
        flow.second = flow.profile with { Scope = secondScope, PolicyPath = Path.Combine(flow.secondParent, "policy.json") };
        InventoryControlBinding[] multiSource = UninstallControlInventory.Plan(flow.draft with
            { Members = [flow.member, flow.secondMember] }, [flow.profile, flow.second],
            [flow.journal, Path.Combine(flow.secondParent, "acceptance.sqlite")]);
        flow.Ensure(multiSource.Single(p => p.Role == "P1_ISSUER").Scopes.Length == 2,
            "shared public issuer has explicit multiple-source role association");
        flow.Reject(flow.PlanDuplicatePolicyAcrossProfiles, "duplicate policy path cannot be silently merged across profiles");
        // The journal sits under a directory that is never created, so its parent exists only as a
        // declared path.
        InventoryControlBinding[] absentJournal = UninstallControlInventory.Plan(flow.draft, [flow.profile],
            [Path.Combine(root, "not-created", "acceptance.sqlite")]);
        flow.Ensure(UninstallControlInventory.Roots(flow.draft, absentJournal).Contains(Path.Combine(root, "not-created")),
            "optional journal parent remains declared for deferred native observation");
        // The GUID suffix keeps the directory unique per run, which CreateNew below needs.
        string scratch = Path.Combine(Path.GetTempPath(), "ralbevia-control-hash-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        // Both using declarations end with the try block, so the streams are closed before the
        // finally deletes the directory.
        try
        {
            string existingLock = Path.Combine(scratch, "existing.lock");
            // The content is 32 ASCII bytes, above the bound of 1 used later and below 4096.
            byte[] content = "ACTUAL SYNTHETIC CONTROL CONTENT"u8.ToArray();
            using FileStream stream = new(existingLock, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            stream.Write(content);
            stream.Flush(flushToDisk: true);
            // Starting mid-stream checks that the digest still covers all 32 bytes from the start
            // and that position 5 is restored afterwards.
            stream.Position = 5;
            string digest = UninstallControlInventory.HashBorrowed(stream, 4096);
            flow.Ensure(digest == Convert.ToHexStringLower(SHA256.HashData(content)),
                "actual existing exclusive stream content hashed without reopen");
            flow.Ensure(stream.Position == 5, "portable borrowed hash preserves source cursor");
            flow.Ensure(stream.CanRead && stream.CanWrite, "borrowed hash does not dispose or change source access");
            flow.Reject(() => UninstallControlInventory.HashBorrowed(stream, 1), "borrowed content bound enforced");
            flow.Ensure(stream.Position == 5, "failed borrowed hash preserves original cursor");
            flow.Reject(() => UninstallControlInventory.HashBorrowed(stream, 0), "invalid borrowed maximum denied");
            // Truncating to zero and rewinding leaves an empty file, whose digest must equal
            // SHA-256 of no bytes.
            stream.SetLength(0); stream.Position = 0;
            string emptyDigest = UninstallControlInventory.HashBorrowed(stream, 4096);
            flow.Ensure(emptyDigest == Convert.ToHexStringLower(SHA256.HashData([])),
                "actual empty existing lock hashes without writing lock bytes");
            using FileStream writeOnly = new(Path.Combine(scratch, "write-only"), FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            // The stream is opened for writing only, so CanRead is false and hashing must be
            // refused.
            flow.Reject(() => UninstallControlInventory.HashBorrowed(writeOnly, 4096), "unreadable source stream denied");
        }
        finally { Directory.Delete(scratch, true); }
        // Only off Windows: the Windows-only entry points must throw PlatformNotSupportedException
        // before they use their null or relative arguments.
        if (!OperatingSystem.IsWindows())
        {
            // If the call returned, the inner guard throw would escape as a plain Exception and
            // end Run, because only PlatformNotSupportedException is caught.
            try { using (NativeInventoryFile.BorrowWindows(null!, "relative", 0)) { throw new Exception("guard"); } }
            catch (PlatformNotSupportedException) { flow.checks.Add("native borrowed FileId guard before stream dereference or I/O"); }
            try { using (NativeUninstallControlInventory.OpenWindows(null!, null!, null!)) { throw new Exception("guard"); } }
            catch (PlatformNotSupportedException) { flow.checks.Add("private native control holder denies Linux before draft dereference or I/O"); }
        }
        // Reached only when every check passed; the count equals the number of recorded names,
        // which on Windows lacks the two platform-guard checks.
        return new
        {
            component_pass = "UNINSTALL_CONTROL_INVENTORY_COMPONENT_PASS",
            successful_check_count = flow.checks.Count,
            evidence_level = "ACTUAL_FILES_EXCLUSIVE_EXISTING_STREAM_CURSOR_AND_OWNERSHIP",
            catalog_exclusivity_proven = "NOT_RUN",
            windows_inventory_matrix_proven = "NOT_RUN",
            residue_reparse_race_proven = "NOT_RUN",
            read_totality_proven = "NO_CLEANUP_MEMBERSHIP_OR_AUTHORITY",
            linux_cleanup_authority = "NOT_GRANTED",
            sealed_replay = "NOT_RUN"
        };
    }
}
