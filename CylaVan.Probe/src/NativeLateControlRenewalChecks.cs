/*
 * Runs composition checks for late control renewal and returns a summary object that lists the
 * name of every check that passed. A package-phase callback builds a trust-copy plan from a
 * deserialized control document, confirms that NativeLateControlRenewal.AnchorsCore binds it, and
 * shows that it rejects altered plans. A recovery-renewal callback re-signs renewed evidence with
 * current timestamps, then signs a late renewal document and drives deadline,
 * historical-verification and namespace checks against real files. On non-Windows hosts the
 * Windows-only late factories must throw PlatformNotSupportedException. All steps report through
 * the local Check and Denied helpers, which append to one shared list in execution order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;

/// <summary>
/// Synthetic actual-path composition checks for late typed control and freshly
/// approved recovery renewal. Original authority is metadata-only.
/// </summary>
static class NativeLateControlRenewalChecks
{
    /// <summary>
    /// Any failed check throws and ends the run, so returning at all means every recorded check
    /// passed.
    /// </summary>
    internal static object Run()
    {
        // Shared by both callbacks and the helpers at the end; names are appended in the order
        // checks run.
        var checks = new List<string>();
        // The package phase checks supply a genuine typed terminal document.
        // The trust-copy paths built here remain caller metadata.
        PackagePhaseControlChecks.Run((bytes, observed) =>
        {
            var document = JsonSerializer.Deserialize<ControlRemovalIntents>(bytes)!;
            // The parent of the first observed namespace directory becomes the root that every
            // synthetic trust-copy path sits under.
            var root = Path.GetDirectoryName(observed.Namespaces[0].Directory.Path)!;
            // The copy file name is the hash of kind, a newline and the full path, plus ".bin", so
            // each kind gets its own name; every copy carries no scopes and "NOT_GRANTED".
            ControlTrustCopy Copy(string kind, string hash)
                => new(Sha(Encoding.UTF8.GetBytes(kind + "\n" + Path.Combine(root, kind))) + ".bin",
                    new InventoryDataFile(Path.Combine(root, kind), 1, hash, "SYNTHETIC_NO_NATIVE_PROOF", "SYNTHETIC_ID_" + kind),
                    kind, Array.Empty<SourceScope>(), "NOT_GRANTED");
            // The request and package-phase entries take their hashes from the document, and
            // CONTROL_INTENTS takes the hash of the raw bytes. The three terminal entries get
            // Hex('1') to Hex('3'), which is why the check below expects TerminalBatchSha256 to
            // equal Hex('1').
            var copies = new[]
            {
                Copy("UNINSTALL_REQUEST", document.Binding.RequestSha256),
                Copy("CONTROL_INTENTS", Sha(bytes)),
                Copy("TERMINAL_DATA_BATCH", Hex('1')),
                Copy("TERMINAL_DATA_PHASE", Hex('2')),
                Copy("TERMINAL_IDENTITY_PHASE", Hex('3')),
                Copy("PACKAGE_PHASE", document.PackagePhaseSha256)
            };
            var plan = NativeControlTrustCapture.PlanCore(document.Binding.RequestSha256, Hex('4'), copies);
            // The manifest hash passed in is the hash of the serialized plan itself, and Hex('5')
            // is a well-formed 64-character root pin.
            var anchors = NativeLateControlRenewal.AnchorsCore(plan, document, Sha(JsonSerializer.SerializeToUtf8Bytes(plan)), Hex('5'));
            // ControlPlanSha256 must equal the hash of UninstallControlOperation.PlanBytes over
            // the same input bytes, tying the anchors to the typed plan derived from the document.
            Check(anchors.Binding == document.Binding && anchors.ControlIntentsSha256 == Sha(bytes) &&
                anchors.ControlPlanSha256 == Sha(UninstallControlOperation.PlanBytes(bytes)) &&
                anchors.TerminalBatchSha256 == Hex('1'),
                "actual typed control plan binds original terminal metadata with no native checkpoint proof");
            // Each call passes one bad input: a manifest hash that is not the plan's hash here,
            // and a root pin that is not 64 characters on the next line.
            Denied("foreign external manifest hash denied", () => NativeLateControlRenewal.AnchorsCore(plan, document, Hex('f'), Hex('5')));
            Denied("malformed separately trusted root pin denied", () => NativeLateControlRenewal.AnchorsCore(plan, document, Sha(JsonSerializer.SerializeToUtf8Bytes(plan)), "bad"));
            // UNINSTALL_REQUEST is not in this list. For every listed kind the manifest hash is
            // recomputed over the reduced plan, so the denial can only come from the missing
            // anchor and not from a hash mismatch.
            foreach (var kind in new[] { "CONTROL_INTENTS", "TERMINAL_DATA_BATCH", "TERMINAL_DATA_PHASE", "TERMINAL_IDENTITY_PHASE", "PACKAGE_PHASE" })
            {
                var lost = plan with { Copies = plan.Copies.Where(c => c.Kind != kind).ToArray() };
                Denied("missing original anchor denied " + kind, () => NativeLateControlRenewal.AnchorsCore(lost, document, Sha(JsonSerializer.SerializeToUtf8Bytes(lost)), Hex('5')));
            }
            // Only the CONTROL_INTENTS copy gets a different hash, and the manifest is re-hashed,
            // so the plan is self-consistent but disagrees with the document's actual bytes.
            var changed = plan with
            {
                Copies = plan.Copies.Select(c => c.Kind == "CONTROL_INTENTS" ? c with { Original = c.Original with { Sha256 = Hex('f') } } : c).ToArray()
            };
            Denied("repinned manifest cannot change actual control intentions", () => NativeLateControlRenewal.AnchorsCore(changed, document, Sha(JsonSerializer.SerializeToUtf8Bytes(changed)), Hex('5')));
            var foreign = plan with { RequestSha256 = Hex('f') };
            Denied("repinned foreign original request denied", () => NativeLateControlRenewal.AnchorsCore(foreign, document, Sha(JsonSerializer.SerializeToUtf8Bytes(foreign)), Hex('5')));
            // The plan stays consistently hashed; only the authorization field claims "GRANTED",
            // and AnchorsCore must still refuse it.
            var granted = plan with { RemovalAuthorization = "GRANTED" };
            Denied("self-pinned trust metadata cannot claim removal authority", () => NativeLateControlRenewal.AnchorsCore(granted, document, Sha(JsonSerializer.SerializeToUtf8Bytes(granted)), Hex('5')));
        });
        RecoveryRenewalChecks.Run(null, f =>
        {
            // Worked example: with Now at 10:00, at is 12:00, the fresh evidence is issued 11:59
            // and expires 12:20, and the renewal document below is valid from 12:00 to 12:10.
            var at = f.Now.AddHours(2);
            var issuedAt = at.AddMinutes(-1);
            var expiresAt = at.AddMinutes(20);
            var originalPolicy = f.Profile.ReadPolicy();
            var issuerPublic = f.Issuer.ExportSubjectPublicKeyInfo();
            // The receipt and roster come from the already renewed evidence; their contents are
            // reused and only the time fields change below.
            var historicalRevocation = JsonSerializer.Deserialize<SignedSourceRevocationReceipt>(f.Renewed.Revocation, SourceRevocationProof.Json)!.Receipt;
            var historicalRoster = JsonSerializer.Deserialize<SignedSourceIdentityRoster>(f.Renewed.Roster, SourceIdentityRosterProof.Json)!.Roster;
            // Republish the already verified objects under a current envelope
            // by re-signing only the mutable timestamps.
            var freshRevocation = SourceRevocationProof.EncodeSigned(SourceRevocationProof.Sign(historicalRevocation with
            {
                IssuedAt = issuedAt,
                ExpiresAt = expiresAt
            }, f.Issuer));
            var freshRoster = SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(historicalRoster with
            {
                IssuedAt = issuedAt,
                ExpiresAt = expiresAt
            }, f.Issuer));
            // A new ApprovalId is assigned, and the receipt hash is bound to freshRevocation, so
            // the fresh approval chains to the re-signed revocation rather than the historical
            // one.
            var freshApproval = SignedUninstallApproval.Encode(JsonSerializer.Deserialize<UninstallApprovalDocument>(f.Renewed.Approval)! with
            {
                ApprovalId = Guid.NewGuid(),
                RevocationReceiptSha256 = Sha(freshRevocation),
                IssuedAt = issuedAt,
                ExpiresAt = expiresAt
            });
            // IeeeP1363FixedFieldConcatenation produces r followed by s as fixed-width fields,
            // which is 64 bytes for a P-256 key.
            var fresh = new RecoveryRenewalEvidence(
                freshApproval,
                f.Release.SignData(freshApproval, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
                freshRevocation, freshRoster);
            // These anchors use Hex('6') to Hex('d') and are not derived from the package-phase
            // plan; only the binding is real.
            var anchors = new LateControlRenewalAnchors(f.Binding, Hex('6'), Hex('7'), Hex('8'),
                Hex('9'), Hex('a'), Hex('b'), Hex('c'), Hex('d'));
            // The first three pins are the original evidence hashes and the last three are the
            // fresh ones just signed.
            var evidence = new RecoveryRenewalEvidencePins(
                Sha(f.Original.Approval), Sha(f.Original.Revocation), Sha(f.Original.Roster),
                Sha(freshApproval), Sha(freshRevocation), Sha(freshRoster));
            var doc = new LateControlRenewalDocument("cylavan.uninstall-late-control-renewal.v1",
                Guid.NewGuid(), f.Profile.Scope, anchors, evidence, at, at.AddMinutes(10),
                "EXPLICIT_REAPPROVAL_OF_ORIGINAL_TERMINAL_CONTROL_SCOPE_NO_NATIVE_GRANT");
            var raw = UninstallLateControlRenewal.EncodeCore(doc);
            var signature = f.Release.SignData(raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // CurrentDocumentCore takes no signature, so this call tests only hash, anchor, scope
            // and time consistency; reaching the next line means it passed.
            NativeLateControlRenewal.CurrentDocumentCore(raw, Sha(raw), anchors, f.Profile.Scope, at);
            Check(true, "current document deadline is denial metadata without signature or native authority");
            // At exactly ExpiresAt the document is refused, so the validity window's end is
            // exclusive.
            Denied("deadline reread rejects expiry even after earlier successful verification", () => NativeLateControlRenewal.CurrentDocumentCore(raw, Sha(raw), anchors, f.Profile.Scope, doc.ExpiresAt));
            // One tick before at is before IssuedAt, so the document would be issued in the
            // future.
            Denied("deadline reread rejects future issuance", () => NativeLateControlRenewal.CurrentDocumentCore(raw, Sha(raw), anchors, f.Profile.Scope, at.AddTicks(-1)));
            // This is the same instant with a +1 hour offset; the denial comes from the offset,
            // not from the time itself.
            Denied("deadline reread rejects non UTC clock", () => NativeLateControlRenewal.CurrentDocumentCore(raw, Sha(raw), anchors, f.Profile.Scope, at.ToOffset(TimeSpan.FromHours(1))));
            // These three calls each change one input (the raw hash, the root binding, or the
            // source id) while keeping the time valid.
            Denied("deadline reread rejects substituted raw document hash", () => NativeLateControlRenewal.CurrentDocumentCore(raw, Hex('0'), anchors, f.Profile.Scope, at));
            Denied("deadline reread cannot retarget original root", () => NativeLateControlRenewal.CurrentDocumentCore(raw, Sha(raw), anchors with { RootBindingSha256 = Hex('0') }, f.Profile.Scope, at));
            Denied("deadline reread cannot retarget original source", () => NativeLateControlRenewal.CurrentDocumentCore(raw, Sha(raw), anchors, f.Profile.Scope with { SourceId = Guid.NewGuid() }, at));
            var captured = UninstallRecoveryRenewal.EncodeCore(f.Document);
            var capturedSig = f.Release.SignData(captured, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // The decoded issuance must round-trip exactly to the IssuedAt of the encoded
            // document.
            Check(NativeLateControlRenewal.CapturedIssuanceCore(captured) == f.Document.IssuedAt,
                "captured historical issuance is canonical metadata only");
            (ECDsa, SignedPolicy) FetchHistorical()
            {
                // A new key is imported on each call from public key bytes exported before the
                // files are deleted, and the policy was read earlier, so this callback never
                // touches the policy or issuer files.
                var issuer = ECDsa.Create();
                issuer.ImportSubjectPublicKeyInfo(issuerPublic, out _);
                return (issuer, originalPolicy);
            }
            // When no signature is passed, the genuine captured signature is used; the now
            // argument chooses the verification time.
            RecoveryRenewalObservation FetchDocument(DateTimeOffset now, byte[]? sig = null) => UninstallRecoveryRenewal.VerifyCore(captured, Sha(captured), sig ?? capturedSig, f.Release,
                f.Profile, f.Configuration, f.Binding, f.Document.DataIntentsSha256, f.Document.IdentityIntentsSha256,
                Sha(f.Original.Approval), Sha(f.Original.Revocation), Sha(f.Original.Roster), f.Original, f.Renewed, now, FetchHistorical);
            var historical = NativeLateControlRenewal.CapturedIssuanceCore(captured);
            // at lies two hours after Now, which is past the captured bundle's lifetime, so
            // ordinary verification must fail there.
            Denied("ordinary captured bundle still expires before late restart", () => FetchDocument(at));
            Denied("ordinary original approval remains expired", () => SignedUninstallApproval.Verify(f.Original.Approval, f.Original.ApprovalSignature, f.Release, f.Profile, f.Configuration, at));
            Denied("repinned noncanonical historical issuance denied", () =>
            {
                // The result is the captured bytes followed by one trailing space byte, so the
                // JSON still parses but is no longer the canonical encoding.
                var changed = new byte[captured.Length + 1];
                Span<byte> target = changed;
                var offset = 0;
                captured.CopyTo(target[offset..]);
                offset += captured.Length;
                changed[offset] = 0x20;
                NativeLateControlRenewal.CapturedIssuanceCore(changed);
            });
            var policyPath = f.Profile.PolicyPath;
            var issuerPath = f.Profile.IssuerPublicKeyPath;
            // The bytes are kept in memory so the finally block can restore both files whatever
            // the checks do.
            var policyBytes = File.ReadAllBytes(policyPath);
            var issuerBytes = File.ReadAllBytes(issuerPath);
            // Isolate the supplied profile while retaining independently
            // pinned, copied trust documents. A genuine historical observation
            // can still verify after those original paths are unavailable,
            // while capture grant/admission remains closed.
            try
            {
                // With both files gone, any successful verification must rely on FetchHistorical
                // and the pinned copies rather than the profile paths.
                File.Delete(policyPath);
                File.Delete(issuerPath);
                // Verifying at the captured issuance time puts the historical bundle inside its
                // own window even though at is too late for it.
                var observed = FetchDocument(historical);
                var renewed = UninstallLateControlRenewal.VerifyCore(raw, Sha(raw), signature, f.Release,
                    f.Profile, f.Configuration, anchors, Sha(f.Original.Approval), Sha(f.Original.Revocation), Sha(f.Original.Roster),
                    f.Original, fresh, at, FetchHistorical);
                // The check also re-asserts that both files are still absent, so neither
                // verification recreated them.
                Check(observed.RemovalAuthorization == "NOT_GRANTED" && renewed.NativeGraphAdmission == "NOT_ADMITTED" &&
                    !File.Exists(policyPath) && !File.Exists(issuerPath),
                    "actual historical and fresh P256 closures verify from copied trust while original issuer and policy files are absent");
                // Sixty-four zero bytes has the length of a P-256 P1363 signature, so the
                // rejection must come from signature verification and not from the length.
                Denied("historical timestamp cannot authenticate tampered captured signature", () => FetchDocument(historical, new byte[64]));
                Denied("fresh approval must remain current after historical closure", () => UninstallLateControlRenewal.VerifyCore(raw, Sha(raw), signature, f.Release,
                    f.Profile, f.Configuration, anchors, Sha(f.Original.Approval), Sha(f.Original.Revocation), Sha(f.Original.Roster),
                    f.Original, fresh, doc.ExpiresAt, FetchHistorical));
                // One minute after at is still inside the ten-minute window, so this repeated
                // verification succeeds and must still report no capture authorization.
                Check(UninstallLateControlRenewal.VerifyCore(raw, Sha(raw), signature, f.Release, f.Profile, f.Configuration,
                    anchors, Sha(f.Original.Approval), Sha(f.Original.Revocation), Sha(f.Original.Roster),
                    f.Original, fresh, at.AddMinutes(1), FetchHistorical).CaptureAuthorization == "NOT_GRANTED",
                    "repeated fresh verification retains no capture authorization");
            }
            finally
            {
                File.WriteAllBytes(policyPath, policyBytes);
                File.WriteAllBytes(issuerPath, issuerBytes);
            }
            // The namespace directory is a sibling of the restored policy file, created fresh if
            // it does not exist.
            var directory = Path.Combine(Path.GetDirectoryName(f.Profile.PolicyPath)!, "late-private");
            Directory.CreateDirectory(directory);
            string P(string name) => Path.Combine(directory, name);
            // All six member paths sit directly in the directory, and the document hash pins the
            // raw renewal document.
            var member = new RecoveryRenewalMemberInput(f.Profile.Scope, P("renewal.json"), Sha(raw), P("renewal.sig"),
                P("approval.json"), P("approval.sig"), P("revocation.json"), P("roster.json"));
            var inputs = new LateControlRenewalInputs("cylavan.uninstall-late-control-renewal-inputs.v1",
                f.Binding.RequestSha256, anchors.TrustManifestSha256, anchors.RootBindingSha256,
                anchors.ControlPlanSha256, [member]);
            var inputPath = P("input.json");
            // The empty collection means there are no original observed roots for the renewal
            // directory to overlap with.
            var paths = NativeLateControlRenewal.NamespacePlanCore(inputPath, inputs, []);
            foreach (var path in paths)
            {
                // The same text goes into every file; the namespace check that follows is about
                // which entries exist and what kind they are.
                File.WriteAllText(path, "SYNTHETIC_NAMESPACE_ONLY_NO_NATIVE_PROOF");
            }
            NativeLateControlRenewal.NamespaceCore(directory, paths);
            // Seven is the input document plus the six member files: renewal, its signature,
            // approval, its signature, revocation and roster.
            Check(paths.Length == 7, "actual flat input namespace includes only independently pinned input and six member files");
            Denied("renewal directory inside original namespace denied", () => NativeLateControlRenewal.NamespacePlanCore(inputPath, inputs, [directory]));
            // The renewal directory would contain an original observed root here, the reverse of
            // the overlap denied on the previous line.
            Denied("renewal directory cannot contain an original observed root", () => NativeLateControlRenewal.NamespacePlanCore(inputPath, inputs, [Path.Combine(directory, "original-child")]));
            Denied("renewal cannot alias a captured original trust document", () => NativeLateControlRenewal.NamespacePlanCore(inputPath, inputs, [], [member.DocumentPath]));
            Denied("member outside flat held directory denied", () => NativeLateControlRenewal.NamespacePlanCore(inputPath, inputs with
            {
                Members = [member with { RosterPath = Path.Combine(directory, "nested", "roster.json") }]
            }, []));
            // The input path is set to the member's own document path, so one file would serve two
            // roles.
            Denied("input document cannot alias member evidence", () => NativeLateControlRenewal.NamespacePlanCore(member.DocumentPath, inputs, []));
            var extra = P("extra");
            File.WriteAllText(extra, "not-approved");
            // Each namespace denial below changes exactly one entry and undoes it afterwards, so
            // the next check starts from the valid layout.
            Denied("actual unexpected input file denied", () => NativeLateControlRenewal.NamespaceCore(directory, paths));
            File.Delete(extra);
            File.Delete(member.RosterPath);
            Denied("actual missing input dependency denied", () => NativeLateControlRenewal.NamespaceCore(directory, paths));
            Directory.CreateDirectory(member.RosterPath);
            Denied("actual directory masquerading as evidence denied", () => NativeLateControlRenewal.NamespaceCore(directory, paths));
            Directory.Delete(member.RosterPath);
            // Symbolic link creation is exercised only off Windows; the link points the roster
            // path at the revocation file.
            if (!OperatingSystem.IsWindows())
            {
                File.CreateSymbolicLink(member.RosterPath, member.RevocationPath);
                Denied("actual symlink evidence denied", () => NativeLateControlRenewal.NamespaceCore(directory, paths));
                File.Delete(member.RosterPath);
            }
            // The restored roster holds different text from the other files, and NamespaceCore
            // must still accept the layout.
            File.WriteAllText(member.RosterPath, "restored");
            NativeLateControlRenewal.NamespaceCore(directory, paths);
            Check(true, "closed synthetic namespace read restores after denials without changing original signed documents");
        });
        if (!OperatingSystem.IsWindows())
        {
            // Every factory gets null arguments, so it must throw PlatformNotSupportedException
            // before reading any of them. Any other exception escapes Run, and no exception at all
            // fails the Check.
            foreach (var action in new Action[]
            {
                () => NativeLateControlRenewal.OpenWindows(null!, null!, null!, null!, null, null, null),
                () => NativeRecoveredControlJournal.OpenLateWindows(null!, null!, null!, null!, null, null, null!, null!, null!, null!),
                () => NativeRecoveredControlHandoff.OpenResidualLateWindows(null!, null!, null!, null!, null, null, null!, null!, null!, null!),
                () => NativeControlResumeIO.OpenLateWindows(null!, null!, null!, null!, null, null, null!, null!, null!, null!),
                () => InstallationUninstallRecoveredControlJournal.InspectLateWindows(null!, null!, null!, null!, null, null, null!, null!, null!, null!),
                () => UninstallControlOperation.ResumeSignedLateWindows(null!, null!, null!, null, null, null!, null, null!, null!, null!)
            })
            {
                var unsupported = false;
                try
                {
                    action();
                }
                catch (PlatformNotSupportedException)
                {
                    unsupported = true;
                }
                // Appending checks.Count keeps each factory's check name distinct in the list.
                Check(unsupported, "actual native late factory rejects Linux before any input access " + checks.Count);
            }
        }
        // The returned object carries the ordered list of passed check names along with fixed
        // status strings.
        return new
        {
            Status = "NATIVE_LATE_CONTROL_RENEWAL_COMPOSITION_COMPONENT_PASS",
            SyntheticChecks = checks,
            ControlAuthority = "TERMINAL_ANCHOR_METADATA_REAL_P256_COPIED_HISTORY_FRESH_CLOSURE_AND_ACTUAL_TEMP_NAMESPACE_ONLY",
            ControlWindows = "IMPLEMENTED_WINDOWS_NOT_RUN",
            RecoveryRenewalWindows = "ORIGINAL_AND_CAPTURED_RENEWED_KERNEL_CRASH_REAL_EXPIRY_REAPPROVAL_RETRY_IMPLEMENTED_WINDOWS_NOT_RUN",
            LinuxWindows = "NOT_RUN",
            RemovalGrant = "NOT_RUN"
        };

        // A false condition throws with the check's name, so nothing is recorded for a failed
        // check.
        void Check(bool ok, string name)
        {
            if (!ok)
            {
                throw new Exception(name);
            }
            checks.Add(name);
        }
        // Only the four listed exception types count as a denial. Any other exception type
        // propagates out of Run unrecorded.
        void Denied(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or ContractException or CryptographicException)
            {
                checks.Add(name);
                return;
            }
            // Reaching this point means the action did not throw, so the expected denial is
            // reported as a failure.
            throw new Exception(name);
        }
    }
    /// <summary>
    /// This delegates to the package-phase hash so that every pin built here matches how the code
    /// under test hashes.
    /// </summary>
    internal static string Sha(byte[] bytes) => UninstallPackagePhase.Hash(bytes);
    /// <summary>
    /// This returns 64 copies of one character, the length of a hex SHA-256 digest; each distinct
    /// character gives a well-formed value unequal to the others.
    /// </summary>
    internal static string Hex(char c) => new(c, 64);
}
