internal static class UninstallCleanupManifestChecks
{
    private static string Hash(byte[] raw) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(raw));

    /// <summary>
    /// `profiles` and `configs` are read at the same index as `original.Members`, so all three must
    /// line up. The profile loop reads `profiles.Count` entries, so `configs` must be at least that
    /// long. Later steps read index 1, so at least two profiles are needed.
    /// </summary>
    internal static void Run(
        CylaVan.Installer.InstallationUninstallRequest original,
        System.Collections.Generic.IReadOnlyList<CylaVan.Windows.CollectorProfile> profiles,
        System.Collections.Generic.IReadOnlyList<CylaVan.Installer.ProfileUpdateConfiguration> configs,
        CylaVan.Installer.InstallationProfileCatalog catalog,
        System.Security.Cryptography.ECDsa release,
        System.Security.Cryptography.ECDsa issuer,
        DateTimeOffset now,
        System.Action<bool, string> check,
        System.Action<System.Action, string> deny,
        bool draft = false,
        bool fullDraft = false,
        bool cleanupAdmission = false,
        bool inventoryAdmission = false,
        bool currentInventory = false)
    {
        // One manifest document per profile, filled in profile order by the loop below.
        var manifests = new System.Collections.Generic.List<CylaVan.Installer.UninstallCleanupManifestDocument>();
        // The inventory each profile's manifest was built from, kept so later checks can pass
        // matching or deliberately different actual data.
        var data = new System.Collections.Generic.List<CylaVan.Installer.InventoryProfileData>();
        // Every queue secret created, kept only so the `finally` block can zero them.
        var secrets = new System.Collections.Generic.List<byte[]>();
        // Maps each fixture file path to its hash at creation, so the end of the run can check the
        // checks never changed source bytes.
        var snapshots = new System.Collections.Generic.Dictionary<string, string>();
        // Signs one manifest for one member and returns the rebuilt request, the updated member
        // input, the verified approval and the receipt bytes. The request is a copy, and only
        // position `index` carries the new hashes.
        System.Func<int, byte[], (CylaVan.Installer.InstallationUninstallRequest Request, CylaVan.Installer.UninstallProfileInput Input, CylaVan.Installer.SignedUninstallApproval Approval, byte[] Receipt)> @bind = (index, manifest) =>
        {
            var entry = original.Members[index];
            var manifestSha = Hash(manifest);
            var profile = profiles[index];
            // The revocation request carries the manifest hash, so the issuer receipt is tied to
            // these exact manifest bytes.
            var revocationRequest = new Ralbevia.Foundation.SourceRevocationRequest("cylavan.source-revocation-request.v1", original.UninstallId, original.InstallationId, original.CatalogSha256, profile.Scope, configs[index].Context.PolicySha256, profile.SourceKeyId, profile.ClientCertificateSha256.ToLowerInvariant(), manifestSha);
            // The receipt's timestamps are set to now minus 2 minutes, now minus 1 minute and now
            // plus 10 minutes, so the receipt is already valid at `now` and has not yet expired.
            var receipt = Ralbevia.Foundation.SourceRevocationProof.EncodeSigned(Ralbevia.Foundation.SourceRevocationProof.Sign(new Ralbevia.Foundation.SourceRevocationReceipt("cylavan.source-revocation-receipt.v1", revocationRequest, Guid.NewGuid(), now.AddMinutes(-2), now.AddMinutes(-1), now.AddMinutes(10), "REMOTE_SOURCE_REVOKED_LOCAL_CLEANUP_NOT_GRANTED"), issuer));
            // Loads the member's approval file from disk and overwrites only the manifest and
            // receipt hashes. The approval therefore covers the new bytes while keeping every
            // other approved field.
            var approval = CylaVan.Installer.SignedUninstallApproval.Encode(System.Text.Json.JsonSerializer.Deserialize<CylaVan.Installer.UninstallApprovalDocument>(System.IO.File.ReadAllBytes(entry.ApprovalPath))! with { CleanupManifestSha256 = manifestSha, RevocationReceiptSha256 = Hash(receipt) });
            // The approval is signed in IEEE P1363 fixed-field format with SHA-256 and then
            // verified against the same profile, configuration and time. A mismatch surfaces here,
            // before any request is built.
            var signed = CylaVan.Installer.SignedUninstallApproval.Verify(approval, release.SignData(approval, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation), release, profile, configs[index], now);
            // The member entry records all three hashes (manifest, approval and receipt), which
            // evidence verification later compares with the bytes it is handed.
            entry = entry with { CleanupManifestSha256 = manifestSha, ApprovalSha256 = Hash(approval), RevocationReceiptSha256 = Hash(receipt) };
            // Copies the member array so `original` is never changed. Each call starts again from
            // the unsigned members.
            var entries = original.Members.ToArray();
            entries[index] = entry;
            return (original with { Members = entries }, entry, signed, receipt);
        };
        // Encodes, signs and decodes a whole set of documents, verifies evidence and current
        // binding for each one, and finally requires them to share one common inventory. Any
        // failure throws out of the delegate.
        System.Func<CylaVan.Installer.UninstallCleanupManifestDocument[], CylaVan.Installer.UninstallCleanupManifest[]> verified = docs =>
        {
            var bytes = docs.Select(CylaVan.Installer.UninstallCleanupManifest.Encode).ToArray();
            // Each `@bind` result holds a request in which only its own member was updated. The
            // next line therefore gathers every `Input` into one request that carries every pin.
            var bound = bytes.Select((raw, index) => @bind(index, raw)).ToArray();
            var request = original with { Members = bound.Select(value => value.Input).ToArray() };
            // Decoding is pinned to the hash the member records, so the bytes being decoded must
            // be exactly the bytes that were signed.
            var parsed = bytes.Select((raw, index) => CylaVan.Installer.UninstallCleanupManifest.Decode(raw, request.Members[index].CleanupManifestSha256)).ToArray();
            for (var index = 0; index < parsed.Length; index++)
            {
                CylaVan.Installer.InstallationUninstallEvidence.Verify(request, request.Members[index], profiles[index], configs[index], catalog, bound[index].Approval, release, bound[index].Receipt, now);
                // Binding to the current profile and configuration is checked per member, after
                // evidence verification for that member has succeeded.
                parsed[index].RequireCurrentBinding(request, request.Members[index], profiles[index], configs[index]);
            }
            // Runs once for the whole set, so differences between members (mixed protocols,
            // different inventory pins) are caught here.
            CylaVan.Installer.UninstallCleanupManifest.RequireCommonInventory(parsed);
            return parsed;
        };
        // Verifies one member's signed evidence and then shows that swapping its manifest pin
        // breaks verification. Its positive result is reported as a v2 combined-manifest binding.
        System.Action<int, byte[]> verifyOne = (index, bytes) =>
        {
            var bound = @bind(index, bytes);
            // In inventory-admission mode the request is moved to the v2 protocol. It points at a
            // combined-inventory file beside member 0's approval and pins the inventory hash read
            // from these manifest bytes, so the bytes must deserialize as a manifest document.
            if (inventoryAdmission)
            {
                bound = (
                    bound.Request with
                    {
                        Protocol = "cylavan.uninstall-request.v2",
                        Inventory = new CylaVan.Installer.UninstallCombinedInventoryInput(
                            Path.Combine(Path.GetDirectoryName(original.Members[0].ApprovalPath)!, "combined-inventory.json"),
                            System.Text.Json.JsonSerializer.Deserialize<CylaVan.Installer.UninstallCleanupManifestDocument>(bytes)!.InstallationInventorySha256)
                    },
                    bound.Input,
                    bound.Approval,
                    bound.Receipt);
            }
            // Positive path: the unchanged binding from `@bind` must verify. An exception here
            // aborts the run instead of being recorded.
            CylaVan.Installer.InstallationUninstallEvidence.Verify(
                bound.Request,
                bound.Input,
                profiles[index],
                configs[index],
                catalog,
                bound.Approval,
                release,
                bound.Receipt,
                now);
            check(true, "actual release approval and signed issuer receipt bind v2 combined-manifest SHA profile " + index);
            // Keeps the approval and receipt but changes the pinned manifest hash, in both the
            // member input and the request's copy of that member.
            var wrongPin = bound.Input with { CleanupManifestSha256 = new string('e', 64) };
            var wrongEntries = bound.Request.Members.ToArray();
            wrongEntries[index] = wrongPin;
            deny(
                () => CylaVan.Installer.InstallationUninstallEvidence.Verify(
                    bound.Request with { Members = wrongEntries },
                    wrongPin,
                    profiles[index],
                    configs[index],
                    catalog,
                    bound.Approval,
                    release,
                    bound.Receipt,
                    now),
                "v2 manifest pin cannot change after actual release and issuer signatures");
        };
        // The `try` block guarantees that secrets are zeroed on the normal end, on the early
        // return and on any exception.
        try
        {
            for (var index = 0; index < profiles.Count; index++)
            {
                var profile = profiles[index];
                var config = configs[index];
                // A fresh 32-byte key per profile, used only to build and inspect this profile's
                // queue.
                var secret = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
                secrets.Add(secret);
                // Data for each profile goes under a `manifest-data` folder beside its policy
                // file, with one session folder named `1`.
                var dataPath = Path.Combine(Path.GetDirectoryName(profile.PolicyPath)!, "manifest-data"); var input = Path.Combine(dataPath, "1"); Directory.CreateDirectory(input);
                var db=Path.Combine(input,"queue.db");
                // The queue is disposed before it is hashed and snapshotted, so its files are
                // complete when read.
                using (var source = new Ralbevia.Foundation.EncryptedQueue(db, secret, profile.Scope, 2147483648))
                    source.Capture(Guid.NewGuid(),"ui.focus_observed",1,profile.ReadPolicy(),issuer,now);
                // Adds a placeholder key file to the session folder, so the enumeration below
                // lists it alongside the queue files.
                File.WriteAllText(Path.Combine(input, "queue-key.dpapi"), "SYNTHETIC DPAPI NOT USABLE ON WINDOWS");
                // Builds the queue snapshot from a stream copy of the database, using the same
                // secret and scope the data was captured with.
                var snapshot=Ralbevia.Foundation.QueueMemorySnapshot.Inspect(new System.Collections.Generic.Dictionary<string, System.Action<System.IO.Stream>>{["queue.db"]=s=>{using var f=File.OpenRead(db);f.CopyTo(s);}},secret,profile.Scope);
                // Files are ordered with the installer's path comparer and given a fixed volume
                // and sequential file IDs. For example, the first file gets 31 zeros followed by
                // `1`.
                var files = Directory.EnumerateFiles(input).Order(CylaVan.Installer.InstallationProfileCatalogStore.Paths).Select((p, index) => new CylaVan.Installer.InventoryDataFile(p, new FileInfo(p).Length, Hash(File.ReadAllBytes(p)), "0000000000000001", (index + 1).ToString("x32"))).ToArray();
                // Confirms that the quota-lock file created by the queue producer itself is among
                // the files the manifest will list.
                check(files.Any(f => Path.GetFileName(f.Path) == "queue.db.ralbevia-quota-lock"), "actual EncryptedQueue producer emits quota-lock included in manifest");
                foreach (var file in files) snapshots[file.Path] = file.Sha256;
                // The inventory lists one session pointing at the session folder, its queue
                // snapshot and the ordered files.
                var actual = new CylaVan.Installer.InventoryProfileData(profile.Scope, dataPath, "ALL_DISCOVERED_SESSIONS_SCANNED_CURRENT_USER_DPAPI_AND_QUEUE_SCOPE", [new CylaVan.Installer.InventoryDataSession(1, input, snapshot, files)]);
                data.Add(actual);
                // Each v1 manifest copies installation, uninstall, catalog and owner from the
                // request, and the policy, package, sequence, ring and trust fields from the
                // current configuration, plus the profile's key and certificate hash.
                manifests.Add(new("cylavan.uninstall-cleanup-manifest.v1", original.InstallationId, original.UninstallId, original.CatalogSha256, original.OwnerSid, profile.Scope, config.Context.PolicySha256, config.Current.PackageSha256, config.Current.Version, config.Context.LastSequence, config.Context.Ring, config.Context.TrustedKeyId, profile.SourceKeyId, profile.ClientCertificateSha256.ToLowerInvariant(), actual, "REMOVE_ALL_LOCAL_PROFILE_DATA", "REVOKE_REMOTE_REMOVE_LOCAL_CERTIFICATE_AND_KEY", "REMOVE_MANAGED_INSTALLATION_AFTER_ALL_PROFILE_DATA_IDENTITIES_VERIFIED", null));
            }
            // Cleanup-admission mode runs only the checks below and returns, skipping the
            // single-manifest checks that follow.
            if (cleanupAdmission)
            {
                // Kept as an array so each variant below is derived from the same baseline v1 set.
                var legacyManifests = manifests.ToArray();
                var accepted = verified(legacyManifests);
                check(true, "canonical legacy manifests with real signatures bind current profiles before fence reservation");
                // One shared inventory pin for every v2 document. Common-inventory admission needs
                // all members to agree on it.
                var pin = new string('d', 64);
                var fullDocument = (CylaVan.Installer.UninstallCleanupManifestDocument d) => d with
                {
                    Protocol = "cylavan.uninstall-cleanup-manifest.v2",
                    InstallationInventorySha256 = pin
                };
                var full = legacyManifests.Select(fullDocument).ToArray();
                // Admitting a full v2 set must still leave deletion and identity removal not
                // granted.
                check(verified(full).All(m => m.DataDeletionAuthorization == "NOT_GRANTED" && m.IdentityRemovalAuthorization == "NOT_GRANTED"), "all-profile v2 common inventory admission grants no removal authority");
                var changed = full.ToArray();
                // The second member points at a different inventory, so each approval is valid on
                // its own but the set disagrees.
                changed[1] = changed[1] with { InstallationInventorySha256 = new string('e', 64) };
                deny(() => verified(changed), "individually valid signed approvals for different combined inventories denied");
                // Pairs a v2 document with a v1 document to show that the two protocols cannot be
                // admitted together.
                deny(() => verified([full[0], legacyManifests[1]]), "mixed data-only and combined manifests cannot fence one installation");
                // Each variant changes one binding field of manifest 0 and is paired with an
                // untouched manifest 1. Every variant is still genuinely signed by `verified`.
                var wrongIdentities = new[]
                {
                    legacyManifests[0] with { InstallationId = Guid.NewGuid() },
                    legacyManifests[0] with { UninstallId = Guid.NewGuid() },
                    legacyManifests[0] with { CatalogSha256 = new string('e', 64) },
                    legacyManifests[0] with { OwnerSid = "S-1-5-21-999" },
                    legacyManifests[0] with { PolicySha256 = new string('e', 64) },
                    legacyManifests[0] with { PackageSha256 = new string('e', 64) },
                    legacyManifests[0] with { Version = "2.0.0" },
                    legacyManifests[0] with { LastSequence = 12 },
                    legacyManifests[0] with { Ring = "pilot" },
                    legacyManifests[0] with { TrustedKeyId = "different.release" },
                    legacyManifests[0] with { SourceKeyId = "different.source" },
                    legacyManifests[0] with { ClientCertificateSha256 = new string('e', 64) }
                };
                foreach (var modified in wrongIdentities)
                    deny(() => verified([modified, legacyManifests[1]]), "valid signatures cannot admit stale or foreign manifest field: " + (modified == legacyManifests[0] ? "unchanged" : "binding"));
                // Manifest 0 takes over profile 1's scope and data while still being checked
                // against profile 0.
                deny(() => verified([legacyManifests[0] with { Scope = profiles[1].Scope, Data = data[1] }, legacyManifests[1]]), "signed foreign scope and data denied before native fence");
                // These foreign variants of manifest 1 are decoded with their own hash and no
                // signing. This isolates the common-installation comparison against the already
                // accepted manifest 0.
                foreach (var wrongManifest in new[]
                {
                    legacyManifests[1] with { InstallationId = Guid.NewGuid() },
                    legacyManifests[1] with { UninstallId = Guid.NewGuid() },
                    legacyManifests[1] with { CatalogSha256 = new string('e', 64) },
                    legacyManifests[1] with { OwnerSid = "S-1-5-21-999" }
                })
                {
                    var raw = CylaVan.Installer.UninstallCleanupManifest.Encode(wrongManifest);
                    deny(() => CylaVan.Installer.UninstallCleanupManifest.RequireCommonInventory([accepted[0], CylaVan.Installer.UninstallCleanupManifest.Decode(raw, Hash(raw))]), "common installation check rejects independently valid foreign installation/operation/catalog/owner");
                }
                // The boundary inputs are an empty set, the same scope twice, a null member and 65
                // copies of one manifest.
                deny(() => CylaVan.Installer.UninstallCleanupManifest.RequireCommonInventory([]), "empty manifest installation denied");
                deny(() => CylaVan.Installer.UninstallCleanupManifest.RequireCommonInventory([accepted[0], accepted[0]]), "duplicate cleanup scope denied");
                deny(() => CylaVan.Installer.UninstallCleanupManifest.RequireCommonInventory([accepted[0], null!]), "null manifest member denied");
                deny(() => CylaVan.Installer.UninstallCleanupManifest.RequireCommonInventory(Enumerable.Repeat(accepted[0], 65).ToArray()), "manifest member bound enforced");
                var trailingSpace = CylaVan.Installer.UninstallCleanupManifest.Encode(legacyManifests[0]);
                // One is a small JSON object unrelated to the manifest shape. The other is the
                // canonical encoding plus one trailing space.
                byte[][] malformedManifests = ["{\"remove_all\":true}"u8.ToArray(), [.. trailingSpace, (byte)' ']];
                foreach (var malformed in malformedManifests)
                {
                    // The malformed bytes are still signed and their evidence verifies. This shows
                    // that decoding, not the signatures, is what refuses them.
                    var signed = @bind(0, malformed);
                    CylaVan.Installer.InstallationUninstallEvidence.Verify(signed.Request, signed.Input, profiles[0], configs[0], catalog, signed.Approval, release, signed.Receipt, now);
                    deny(() => CylaVan.Installer.UninstallCleanupManifest.Decode(malformed, signed.Input.CleanupManifestSha256), "actual signed opaque or noncanonical cleanup bytes denied by admission");
                }
                // A fresh binding for manifest 0, used to re-check an admitted manifest against
                // later profile and configuration state.
                var bound = @bind(0, CylaVan.Installer.UninstallCleanupManifest.Encode(legacyManifests[0]));
                deny(() => accepted[0].RequireCurrentBinding(bound.Request, bound.Input, profiles[0] with { SourceKeyId = "later.rotation" }, configs[0]), "revalidation rejects profile identity changed after admission");
                deny(() => accepted[0].RequireCurrentBinding(bound.Request, bound.Input, profiles[0], configs[0] with { Current = configs[0].Current with { Version = "2.0.0" } }), "revalidation rejects current durable package state changed after admission");
                // Builds actual data in which only the first file's hash differs from what was
                // admitted.
                var admissionFile = data[0].Sessions[0].Files[0];
                CylaVan.Installer.InventoryDataFile Change(CylaVan.Installer.InventoryDataFile f) => f == admissionFile ? f with { Sha256 = new string('e', 64) } : f;
                var altered = data[0] with { Sessions = [data[0].Sessions[0] with { Files = data[0].Sessions[0].Files.Select(Change).ToArray() }] };
                // Current binding still passes for the unchanged profile and configuration. The
                // next line shows that a data match is checked separately and fails on the altered
                // file.
                accepted[0].RequireCurrentBinding(bound.Request, bound.Input, profiles[0], configs[0]);
                deny(() => accepted[0].RequireDataMatch(bound.Request, bound.Input, profiles[0], configs[0], altered), "intent admission cannot replace subsequent actual data snapshot match");
                // Admission must leave every fixture byte unchanged. The return that follows skips
                // the rest, but `finally` still zeroes the secrets.
                foreach (var fixture in snapshots) check(Hash(File.ReadAllBytes(fixture.Key)) == fixture.Value, "admission leaves source fixture bytes unchanged");
                return;
            }
            // Covers exactly the first two profiles: decode, evidence, data match, and the
            // authorization fields that must stay not granted.
            for (var index = 0; index < 2; index++)
            {
                var raw=CylaVan.Installer.UninstallCleanupManifest.Encode(manifests[index]);
                var item=CylaVan.Installer.UninstallCleanupManifest.Decode(raw,Hash(raw));
                var bound=@bind(index,raw);
                CylaVan.Installer.InstallationUninstallEvidence.Verify(bound.Request,bound.Input,profiles[index],configs[index],catalog,bound.Approval,release,bound.Receipt,now);
                item.RequireDataMatch(bound.Request,bound.Input,profiles[index],configs[index],data[index]);
                check(true,"actual SQLite/RAM scope inventory + canonical manifest pin + actual release/issuer signatures bind profile "+index);
                check(item.DataDeletionAuthorization=="NOT_GRANTED"&&item.IdentityRemovalAuthorization=="NOT_GRANTED"&&item.CaptureAuthorization=="NOT_GRANTED","matched manifest cannot grant cleanup or capture "+index);
                // Zeroes the first byte of the caller's buffer after decoding. A second successful
                // match shows the decoded manifest does not depend on that buffer.
                raw[0]=0;item.RequireDataMatch(bound.Request,bound.Input,profiles[index],configs[index],data[index]);
                check(true,"decode owns immutable bytes after caller buffer mutation "+index);
            }
            // The quota-lock file name must be recognised by the installer's inventory as well as
            // emitted by the queue.
            check(CylaVan.Installer.InstallationUninstallDataInventory.KnownFile("queue.db.ralbevia-quota-lock"),"actual queue quota-lock namespace is included in inventory");
            // `template` and its canonical bytes are the baseline that every later variant is
            // derived from.
            var template=manifests[0];var canonical=CylaVan.Installer.UninstallCleanupManifest.Encode(template);
            var parsed=CylaVan.Installer.UninstallCleanupManifest.Decode(canonical,Hash(canonical));
            var positive=@bind(0,canonical);
            // Matches against the positive binding unless an argument overrides it. The member is
            // always index 0 of whichever request is used, so an overridden request supplies its
            // own member.
            void Match(CylaVan.Installer.UninstallCleanupManifest item,CylaVan.Installer.InstallationUninstallRequest request=null,CylaVan.Installer.InventoryProfileData actual=null,CylaVan.Windows.CollectorProfile profile=null,CylaVan.Installer.ProfileUpdateConfiguration current=null)=>item.RequireDataMatch(request??positive.Request,(request??positive.Request).Members[0],profile??profiles[0],current??configs[0],actual??data[0]);
            // Correct bytes with a wrong pin must fail to decode.
            deny(()=>CylaVan.Installer.UninstallCleanupManifest.Decode(canonical,new string('e',64)),"wrong cleanup pin denied");
            // Two variants: a trailing newline, and a duplicate `Protocol` key created by
            // inserting an extra pair before the real one.
            foreach(var gap in new[]{System.Text.Encoding.UTF8.GetString(canonical)+"\n",System.Text.Encoding.UTF8.GetString(canonical).Replace("\"Protocol\":","\"Protocol\":\"duplicate\",\"Protocol\":")})
            {
                var bytes=System.Text.Encoding.UTF8.GetBytes(gap);
                deny(()=>CylaVan.Installer.UninstallCleanupManifest.Decode(bytes,Hash(bytes)),"noncanonical or duplicate manifest key denied");
            }
            // Adds an unknown property and re-serializes, so the bytes are valid JSON with one
            // extra field.
            var objectValue=System.Text.Json.Nodes.JsonNode.Parse(canonical)!.AsObject();objectValue["extra"]=true;
            var extra=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(objectValue);
            deny(()=>CylaVan.Installer.UninstallCleanupManifest.Decode(extra,Hash(extra)),"unknown manifest field denied");
            var sameInstallation = positive.Request;
            // Changes each of the four scope identifiers on its own, so each one is shown to be
            // checked.
            foreach(var foreign in new[]{profiles[0].Scope with{TenantId=Guid.NewGuid()},profiles[0].Scope with{ProjectId=Guid.NewGuid()},profiles[0].Scope with{CampaignId=Guid.NewGuid()},profiles[0].Scope with{SourceId=Guid.NewGuid()}})
                deny(()=>Match(parsed,profile:profiles[0] with{Scope=foreign}),"manifest match rejects each foreign profile scope field");
            deny(()=>Match(parsed,sameInstallation with{UninstallId=Guid.NewGuid()}),"other cleanup operation denied");
            deny(()=>Match(parsed,sameInstallation with{InstallationId=Guid.NewGuid()}),"other cleanup installation denied");
            deny(()=>Match(parsed,sameInstallation with{CatalogSha256=new string('e',64)}),"other cleanup catalog denied");
            deny(()=>Match(parsed,profile:profiles[0] with{SourceKeyId="changed.key"}),"changed source key denied");
            deny(()=>Match(parsed,profile:profiles[0] with{ClientCertificateSha256=new string('e',64)}),"changed certificate denied");
            deny(()=>Match(parsed,actual:data[1]),"other actual source inventory denied");
            // `session` and `f` are the first session and its first file, the base for the
            // file-level variants below.
            var session=data[0].Sessions[0];var f=session.Files[0];
            // Changes one attribute of the first file at a time (length, hash, volume or file ID),
            // leaving the other files as they are.
            foreach(var changed in new[]
            {
                f with {Bytes=f.Bytes+1},f with {Sha256=new string('e',64)},f with {Volume="0000000000000002"},f with {FileId=new string('f',32)}
            })deny(()=>Match(parsed,actual:data[0] with{Sessions=[session with{Files=session.Files.Select((file,i)=>i==0?changed:file).ToArray()}]}),"changed actual file length/hash/volume/FileId denied");
            deny(()=>Match(parsed,actual:data[0] with{Sessions=[]}),"omitted actual session denied");
            deny(()=>Match(parsed,actual:data[0] with{Sessions=[session with{Queue=session.Queue with{QueueId=Guid.NewGuid()}}]}),"changed actual queue identity denied");
            deny(()=>Match(parsed,actual:data[0] with{Sessions=[session with{Queue=session.Queue with{Events=session.Queue.Events+1}}]}),"changed actual recovered row count denied");
            // An absent-source inventory, with its status changed and no sessions, cannot satisfy
            // a manifest that approved populated data.
            var noSource=data[0] with{Status="SOURCE_STORAGE_NOT_PROVISIONED_AT_OBSERVATION",Sessions=[]};
            deny(()=>Match(parsed,actual:noSource),"absence cannot replace approved populated source");
            // A manifest that itself approves the absence state matches that same absence state
            // and passes.
            var noSourceRaw=CylaVan.Installer.UninstallCleanupManifest.Encode(template with{Data=noSource});
            var noSourceBound=@bind(0,noSourceRaw);
            CylaVan.Installer.UninstallCleanupManifest.Decode(noSourceRaw,Hash(noSourceRaw)).RequireDataMatch(noSourceBound.Request,noSourceBound.Input,profiles[0],configs[0],noSource);
            check(true,"exact approved absence snapshot binds without claiming data removed");
            // Each wrong-data manifest is fully signed and its evidence verifies. Only the
            // comparison with the actual inventory refuses it.
            foreach(var wrongData in new[]
            {
                template with {Data=data[0] with{Sessions=[session with{Files=session.Files.Select((file,i)=>i==0?f with {Sha256=new string('e',64)}:file).ToArray()}]}},template with{Data=noSource},
                template with {Data=data[0] with {Sessions=[session with {Queue=session.Queue with {QueueId=Guid.NewGuid()}}]}}
            }){
                var raw=CylaVan.Installer.UninstallCleanupManifest.Encode(wrongData);var request=@bind(0,raw);
                CylaVan.Installer.InstallationUninstallEvidence.Verify(request.Request,request.Input,profiles[0],configs[0],catalog,request.Approval,release,request.Receipt,now);
                deny(()=>CylaVan.Installer.UninstallCleanupManifest.Decode(raw,Hash(raw)).RequireDataMatch(request.Request,request.Input,profiles[0],configs[0],data[0]),"even genuinely release/issuer-pinned wrong data manifest fails actual inventory match");
            }
            // Each variant differs from the current profile or configuration in one field. Signing
            // succeeds, and the data match must refuse it.
            foreach(var currentWrong in new[]
            {
                template with{OwnerSid="S-1-5-21-1-2-3-1002"},template with{PolicySha256=new string('e',64)},template with{PackageSha256=new string('e',64)},
                template with{Version="1.0.1"},template with{LastSequence=template.LastSequence+1},template with{Ring="pilot"},
                template with{TrustedKeyId="other.release"},template with{SourceKeyId="other.source"},template with{ClientCertificateSha256=new string('e',64)}
            }){
                var raw=CylaVan.Installer.UninstallCleanupManifest.Encode(currentWrong);var request=@bind(0,raw);
                CylaVan.Installer.InstallationUninstallEvidence.Verify(request.Request,request.Input,profiles[0],configs[0],catalog,request.Approval,release,request.Receipt,now);
                deny(()=>CylaVan.Installer.UninstallCleanupManifest.Decode(raw,Hash(raw)).RequireDataMatch(request.Request,request.Input,profiles[0],configs[0],data[0]),"release/issuer-pinned manifest stale owner/P1/package/version/sequence/ring/trust/key/cert refused");
            }
            // Arrays holding a null element must be refused at encoding, before any signing.
            deny(()=>CylaVan.Installer.UninstallCleanupManifest.Encode(template with{Data=data[0] with{Sessions=new CylaVan.Installer.InventoryDataSession[1]}}),"null session element rejected as invalid contract");
            deny(()=>CylaVan.Installer.UninstallCleanupManifest.Encode(template with{Data=data[0] with{Sessions=[session with{Files=new CylaVan.Installer.InventoryDataFile[1]}]}}),"null file element rejected as invalid contract");
            // The bad documents are wrong dispositions, reversed file order, a repeated file, an
            // all-zero file ID, a path outside the session folder, and a queue carrying a grant.
            // Encoding must refuse each one.
            foreach(var bad in new[]{template with{DataDisposition="REMOVE_SOME"},template with{IdentityDisposition="KEEP"},template with{PackageDisposition="REMOVE_NOW"},
                template with{Data=data[0] with{Sessions=[session with{Files=session.Files.Reverse().ToArray()}]}},
                template with{Data=data[0] with{Sessions=[session with{Files=[f,f]}]}},
                template with{Data=data[0] with{Sessions=[session with{Files=[f with{FileId=new string('0',32)},session.Files[1]]}]}},
                template with{Data=data[0] with{Sessions=[session with{Files=[f with{Path=Path.Combine(data[0].SourcePath,"queue.db")},session.Files[1]]}]}},
                template with{Data=data[0] with{Sessions=[session with{Queue=session.Queue with{DataDeletionAuthorization="GRANTED"}}]}}})
                deny(()=>CylaVan.Installer.UninstallCleanupManifest.Encode(bad),"incomplete disposition/order/alias/identity/path or grant-bearing data document denied");
            // Any of these three flags runs the full-draft checks, which receive the inventory
            // data and `verifyOne` to reuse the signing path.
            if (fullDraft || inventoryAdmission || currentInventory)
                FullCleanupDraftChecks.Run(
                    original,
                    profiles,
                    configs,
                    catalog,
                    data.ToArray(),
                    check,
                    deny,
                    verifyOne,
                    inventoryAdmission,
                    currentInventory);
            if (draft)
                UninstallDraftChecks.Run(original, profiles, configs, catalog, data.ToArray(), check, deny);
            // Confirms that none of the checks above wrote to the fixture files.
            foreach(var fixture in snapshots) check(Hash(File.ReadAllBytes(fixture.Key))==fixture.Value,"manifest binding leaves actual source fixture file bytes unchanged");
            // Off Windows, the native match must throw `PlatformNotSupportedException`. If the
            // call returns, the thrown `Exception` fails the run.
            if (!OperatingSystem.IsWindows())
            {
                try{CylaVan.Installer.InstallationUninstallDataInventory.InspectAndMatchCleanupWindows("missing","invalid");throw new Exception("native match bypass");}
                catch(PlatformNotSupportedException){check(true,"native cleanup match refuses Linux before I/O");}
            }
        }
        finally
        {
            // Zeroes each queue secret, however the `try` block ended.
            foreach(var secret in secrets)System.Security.Cryptography.CryptographicOperations.ZeroMemory(secret);
        }
    }
}
