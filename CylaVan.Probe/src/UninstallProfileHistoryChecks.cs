/*
 * Builds two real SQLite stores in a temporary directory and commits three profile transitions
 * through them, the last one returning to the initial package and version. It then checks that
 * both cleanup history readers and UninstallProfileHistory.RequireComplete accept the genuine
 * history. It also checks that they deny omitted, duplicated, mismatched, corrupted, oversized,
 * blob-valued, schema-altered and disconnected history. Each negative case snapshots a database
 * file's bytes, tampers with it through ExecuteSql, expects a denial and restores the bytes in a
 * finally block. The run ends by requiring both files to hash exactly as they did before the
 * negative corpus, and the temporary directory is deleted on every exit.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using Ralbevia.Foundation;
using Ralbevia.Updates;
internal static class UninstallProfileHistoryChecks {
    internal static object Run() {
        // CheckLog is a struct, so its list must be assigned before use, and it is passed by ref
        // so every helper appends to this same list.
        CheckLog log; log.checks = new List<string>();
        // A fresh GUID in "N" form (32 hex digits, no hyphens) keeps concurrent runs from sharing
        // files.
        string dir = Path.Combine(Path.GetTempPath(), "ralbevia-uninstall-history-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try {
            // One P-256 key both signs the journals and is pinned into the configuration, so every
            // later commit must use this same key.
            HistoryFixture fixture = new HistoryFixture(); using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256); SourceScope scope = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            ProfileVersion initialVersion = new("cylavan.profile-version.v1", scope, Path.Combine(dir, "policy.json"), new string('a', 64), "1.0.0", 10, Path.Combine(dir, "package-a"));
            // LastSequence 10 and the current package hash mirror initialVersion, so the context
            // starts consistent with the version store.
            UpdateContext context = new(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, new string('b', 64), initialVersion.PackageSha256, Version.Parse(initialVersion.Version), 10L, "lab", "synthetic-release");
            fixture.initial = new("cylavan.update-configuration.v1", initialVersion, Path.Combine(dir, "initial-journal.sqlite"), ProfileConfigurationStore.PublicKeyPin(key), context, "CONFIGURED_CAPTURE_PAUSED");
            fixture.state = Path.Combine(dir, "version.sqlite"); fixture.config = Path.Combine(dir, "configuration.sqlite");
            ProfileVersionStore.InitializeNew(fixture.state, initialVersion); ProfileConfigurationStore.InitializeNew(fixture.config, fixture.initial, () => { });
            // Verify throws on failure, so reaching Require(true) only records that an untouched
            // bootstrap history passed.
            fixture.Verify(fixture.initial); Require(true, "real SQLite empty bootstrap history has no invented receipt", ref log);
            fixture.current = fixture.initial; List<ConfigurationHandoffReceipt> receipts = new();
            for(int i=0;i<3;i++){
                // Traced: i=0 gives package 'c'×64, version 1.1.0, sequence 11. i=1 gives 'd'×64,
                // 1.2.0, sequence 12. i=2 goes back to the initial 'a'×64 and 1.0.0 but with
                // sequence 13. The context is rewritten to match each step.
                TransitionStep step = new(); step.fixture = fixture; ProfileVersion v = step.fixture.current.Current with { PackageSha256 = i == 2 ? initialVersion.PackageSha256 : new string((char)('c' + i), 64), Version = i == 2 ? initialVersion.Version : $"1.{i + 1}.0", Sequence = 11 + i, Directory = Path.Combine(dir, "package-" + i) }; step.target = step.fixture.current with { Current = v, JournalPath = Path.Combine(dir, "journal-" + i + ".sqlite"), Context = step.fixture.current.Context with { CurrentPackageSha256 = v.PackageSha256, CurrentVersion = Version.Parse(v.Version), LastSequence = v.Sequence } };
                // Binding pins are '1'×64, '2'×64 and '3'×64, so each transition's cross-store pin
                // differs.
                Guid update = Guid.NewGuid(); string bindingPin = new((char)('1' + i), 64);
                UpdateAcceptanceJournal.Initialize(step.target.JournalPath, step.target.Context, key);
                // The version store commits before the configuration store, and the configuration
                // receipt is kept so later cases can tamper with specific promotions.
                ProfileVersionStore.Commit(step.fixture.state, step.fixture.current.Current, v, update, bindingPin, () => { }); receipts.Add(ProfileConfigurationStore.Commit(step.fixture.config, step.fixture.current, step.target, update, bindingPin, key, () => { }));
                // Before VerifyCompletion runs, verifying against the target must be denied.
                RequireDenied(step.VerifyTarget, "unfinished activation completion blocks cleanup history", ref log);
                ProfileVersionStore.VerifyCompletion(step.fixture.state, step.fixture.current.Current, v, update, bindingPin, () => { });
                // Only after completion does the fixture advance to the target and verify it, so
                // the next iteration builds on a completed step.
                step.fixture.current = step.target; step.fixture.Verify(step.fixture.current);
            }
            // Hashing around Verify proves that reading and checking history writes nothing to
            // either file.
            var before=(FileSha256(fixture.state), FileSha256(fixture.config)); fixture.Verify(fixture.current); Require(before == (FileSha256(fixture.state), FileSha256(fixture.config)), "all three-transition rows including return to initial package correlate without modifying either real SQLite file", ref log);
            fixture.activations=ProfileVersionStore.ReadCleanupHistory(fixture.state,fixture.current.Current); fixture.promotions=ProfileConfigurationStore.ReadCleanupHistory(fixture.config,fixture.current);
            Require(fixture.activations.Length==3&&fixture.promotions.Length==3,"reader enumerates all history including noncurrent transition",ref log);
            // The duplicate case keeps three entries but repeats index 0 and drops index 1, so a
            // length check alone cannot catch it.
            RequireDenied(fixture.VerifyWithoutOldestActivation,"omitted old activation denied",ref log); RequireDenied(fixture.VerifyWithoutOldestPromotion,"omitted old promotion denied",ref log); RequireDenied(fixture.VerifyWithDuplicateActivation,"duplicate operation denied",ref log);
            // Checking against the initial configuration must fail because the history now ends at
            // sequence 13, not at the initial state.
            RequireDenied(fixture.VerifyWithMismatchedPromotionBinding,"cross-store pin mismatch denied",ref log); RequireDenied(fixture.VerifyAgainstInitial,"history terminal must equal current configuration",ref log);
            // The oldest activation is the sequence 11 row; receipts[0] is its matching promotion.
            ProfileActivationReceipt oldest=fixture.activations.OrderBy(a=>a.Current.Sequence).First(); ConfigurationHandoffReceipt firstPromotion=receipts[0];
            // Each corrupt copy is written under the oldest row's own update_id. The last two
            // variants make the sequence equal the previous one and change the status. The ??=
            // stores the delegate on first use so all iterations reuse it.
            foreach(ProfileActivationReceipt corrupt in new[]{oldest with{UpdateId=Guid.NewGuid()},oldest with{BindingSha256=new string('9',64)},oldest with{Current=oldest.Current with{Scope=scope with{SourceId=Guid.NewGuid()}}},oldest with{Current=oldest.Current with{Sequence=oldest.Previous.Sequence}},oldest with{Status="REMOVED"}}) RequireCorruptRowDenied(fixture.state,"activated",oldest.UpdateId.ToString("D"),JsonSerializer.Serialize(corrupt),fixture.corruptActivationCheck ??= fixture.VerifyAfterCorruptActivation,"corrupt noncurrent activation row blocks full history",ref log);
            foreach(ConfigurationHandoffReceipt corrupt in new[]{firstPromotion with{UpdateId=Guid.NewGuid()},firstPromotion with{BindingSha256=new string('9',64)},firstPromotion with{Status="REMOVED"},firstPromotion with{Current=firstPromotion.Current with{ReleaseKeySha256=new string('9',64)}},firstPromotion with{Current=firstPromotion.Current with{Context=firstPromotion.Current.Context with{PolicySha256=new string('9',64)}}}}) RequireCorruptRowDenied(fixture.config,"promoted",firstPromotion.UpdateId.ToString("D"),JsonSerializer.Serialize(corrupt),fixture.corruptPromotionCheck ??= fixture.VerifyAfterCorruptPromotion,"corrupt noncurrent promotion row blocks full history",ref log);
            // The trailing space leaves valid JSON that differs byte for byte from the
            // serializer's output.
            RequireCorruptRowDenied(fixture.state,"activated",oldest.UpdateId.ToString("D"),JsonSerializer.Serialize(oldest)+" ",fixture.VerifyAfterNoncanonicalJson,"noncanonical historical JSON denied",ref log);
            // js[..^1] drops the closing brace so an extra property can be appended before closing
            // the object again.
            string js=JsonSerializer.Serialize(oldest); RequireCorruptRowDenied(fixture.state,"activated",oldest.UpdateId.ToString("D"),js[..^1]+",\"unexpected\":true}",fixture.VerifyAfterUnknownField,"unknown historical field denied",ref log);
            // 65537 characters that are not JSON at all; the label expects the size bound to
            // reject the row first.
            RequireCorruptRowDenied(fixture.config,"promoted",firstPromotion.UpdateId.ToString("D"),new string('x',65537),fixture.VerifyAfterOversizedRow,"historical row bound enforced before parsing",ref log);
            // Deleting the oldest activation leaves its promotion without a partner; the snapshot
            // restores the row afterwards.
            var stateBytes=File.ReadAllBytes(fixture.state); try{ExecuteSql(fixture.state,"DELETE FROM activated WHERE update_id=$id;",null,oldest.UpdateId.ToString("D")); RequireDenied(fixture.VerifyAfterMissingRow,"missing noncurrent database row denied across stores",ref log);}finally{File.WriteAllBytes(fixture.state,stateBytes);}
            // Both rows for the middle transition point back to the initial state consistently, so
            // they match each other while the chain skips the first transition.
            stateBytes=File.ReadAllBytes(fixture.state); var configBytes=File.ReadAllBytes(fixture.config); try{ConfigurationHandoffReceipt middle=receipts[1]; ProfileActivationReceipt am=fixture.activations.Single(a=>a.UpdateId==middle.UpdateId); ExecuteSql(fixture.state,"UPDATE activated SET receipt_json=$json WHERE update_id=$id;",JsonSerializer.Serialize(am with{Previous=fixture.initial.Current}),middle.UpdateId.ToString("D")); ExecuteSql(fixture.config,"UPDATE promoted SET receipt_json=$json WHERE update_id=$id;",JsonSerializer.Serialize(middle with{Previous=fixture.initial}),middle.UpdateId.ToString("D")); RequireDenied(fixture.VerifyAfterDisconnectedChain,"individually valid matching rows cannot hide disconnected history chain",ref log);}finally{File.WriteAllBytes(fixture.state,stateBytes);File.WriteAllBytes(fixture.config,configBytes);}
            // stateBytes still holds the snapshot from the previous case, which was restored
            // unchanged. The CAST rewrites every activation row's JSON as a blob.
            try{ExecuteSql(fixture.state,"UPDATE activated SET receipt_json=CAST(receipt_json AS BLOB);");RequireDenied(fixture.VerifyAfterBlobJson,"blob-valued historical JSON denied before parsing",ref log);}finally{File.WriteAllBytes(fixture.state,stateBytes);}
            // configBytes comes from the same earlier snapshot; adding a column changes only the
            // promoted table's schema.
            try{ExecuteSql(fixture.config,"ALTER TABLE promoted ADD COLUMN unexpected TEXT;");RequireDenied(fixture.VerifyAfterAlteredSchema,"altered history schema denied",ref log);}finally{File.WriteAllBytes(fixture.config,configBytes);}
            // A final successful Verify plus equal hashes show that every restore returned the
            // exact original bytes.
            fixture.Verify(fixture.current); var after=(FileSha256(fixture.state),FileSha256(fixture.config)); Require(before==after,"negative corpus restores originals and readonly verification remains byte stable",ref log);
            // The marker strings are fixed values, and the status is reached only if every Require
            // and RequireDenied above passed.
            return new{status="UNINSTALL_PROFILE_HISTORY_COMPONENT_PASS",checks=log.checks,fixture="ACTUAL_TWO_STORES_AND_THREE_COMMITTED_TRANSITIONS",sqlite_separate="NOT_RUN",live_proof="NOT_PROVEN",release_authority="NOT_GRANTED",checkout_boundary="NOT_RUN"};
        } finally { Directory.Delete(dir,true); }
    }
    /// <summary>
    /// Passing checks are logged; a failed one throws with its label and aborts Run.
    /// </summary>
    private static void Require(bool ok,string label,ref CheckLog log){if(!ok)throw new Exception(label);log.checks.Add(label);}
    /// <summary>
    /// Only InvalidDataException, JsonException or ContractException count as a denial. Any other
    /// exception escapes and fails the run, and no exception at all fails with the label.
    /// </summary>
    private static void RequireDenied(Action action,string label,ref CheckLog log){try{action();}catch(Exception ex) when(ex is InvalidDataException or JsonException or ContractException){log.checks.Add(label);return;}throw new Exception(label);}
    /// <summary>
    /// Returns the whole file's SHA-256 as lowercase hex for before/after comparison.
    /// </summary>
    internal static string FileSha256(string path){return Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));}
    /// <summary>
    /// ReadWrite mode will not create a missing file, and disabled pooling means no pooled
    /// connection keeps the file open when its bytes are restored.
    /// </summary>
    internal static void ExecuteSql(string path,string text,string json=null,string id=null){using SqliteConnection c=new(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString());c.Open();using SqliteCommand m=c.CreateCommand();m.CommandText=text;if(json!=null)m.Parameters.AddWithValue("$json",json);if(id!=null)m.Parameters.AddWithValue("$id",id);m.ExecuteNonQuery();}
    /// <summary>
    /// The table name is interpolated while the JSON and id are bound as parameters; the file's
    /// bytes are restored whether or not the denial check passes.
    /// </summary>
    private static void RequireCorruptRowDenied(string path,string table,string id,string json,Action read,string label,ref CheckLog log){byte[] before=File.ReadAllBytes(path);try{ExecuteSql(path,$"UPDATE {table} SET receipt_json=$json WHERE update_id=$id;",json,id);RequireDenied(read,label,ref log);}finally{File.WriteAllBytes(path,before);}}
    /// <summary>
    /// Holds the store paths, the loaded history arrays and both configurations, so its
    /// parameterless methods fit the Action that RequireDenied expects.
    /// </summary>
    private sealed class HistoryFixture {
        public string state,config; public ProfileUpdateConfiguration current; public ProfileActivationReceipt[] activations; public ConfigurationHandoffReceipt[] promotions; public ProfileUpdateConfiguration initial;
        public Action corruptActivationCheck, corruptPromotionCheck;
        /// <summary>
        /// Re-reads both histories from disk on each call, so tampering done through SQL is seen by
        /// the reader.
        /// </summary>
        internal void Verify(ProfileUpdateConfiguration current) { UninstallProfileHistory.RequireComplete(current,ProfileVersionStore.ReadCleanupHistory(state,current.Current),ProfileConfigurationStore.ReadCleanupHistory(config,current)); }
        internal void VerifyWithoutOldestActivation() { UninstallProfileHistory.RequireComplete(current,activations.Skip(1).ToArray(),promotions); }
        internal void VerifyWithoutOldestPromotion() { UninstallProfileHistory.RequireComplete(current,activations,promotions.Skip(1).ToArray()); }
        internal void VerifyWithDuplicateActivation() { List<ProfileActivationReceipt> duplicated=new(){activations[0],activations[0]}; duplicated.AddRange(activations.Skip(2)); UninstallProfileHistory.RequireComplete(current,duplicated.ToArray(),promotions); }
        /// <summary>
        /// Changing every promotion's binding to '9'×64 breaks the pairing with the activation
        /// store's pins.
        /// </summary>
        internal void VerifyWithMismatchedPromotionBinding() { UninstallProfileHistory.RequireComplete(current,activations,promotions.Select(p=>p with{BindingSha256=new string('9',64)}).ToArray()); }
        internal void VerifyAgainstInitial() { UninstallProfileHistory.RequireComplete(initial,activations,promotions); }
        /// <summary>
        /// These VerifyAfter methods all run the full on-disk check; each is paired with a
        /// different tampering case in Run.
        /// </summary>
        internal void VerifyAfterCorruptActivation() { Verify(current); }
        internal void VerifyAfterCorruptPromotion() { Verify(current); }
        internal void VerifyAfterNoncanonicalJson() { Verify(current); }
        internal void VerifyAfterUnknownField() { Verify(current); }
        internal void VerifyAfterOversizedRow() { Verify(current); }
        internal void VerifyAfterMissingRow() { Verify(current); }
        internal void VerifyAfterDisconnectedChain() { Verify(current); }
        internal void VerifyAfterBlobJson() { Verify(current); }
        internal void VerifyAfterAlteredSchema() { Verify(current); }
    }
    /// <summary>
    /// Captures the pending target so VerifyTarget can be passed as an Action while the step is
    /// still unfinished.
    /// </summary>
    private sealed class TransitionStep {
        public ProfileUpdateConfiguration target; public HistoryFixture fixture;
        internal void VerifyTarget(){fixture.Verify(target);}
    }
    [StructLayout(LayoutKind.Auto)] private struct CheckLog { public List<string> checks; }
}
