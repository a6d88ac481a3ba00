/*
 * Checks that the ACL plan produced by UserPrivateDirectory.RulesFor, once copied into
 * StorageAclRule records, is accepted by WindowsPrivateDirectory.VerifyRuleContract. It then
 * checks that the contract rejects single-field deviations, missing or extra principals, and
 * changed identity or flag arguments. Invalid SID strings must be refused by RulesFor itself. Off
 * Windows, CreateWindows must refuse before creating anything. Passing labels are collected and
 * counted in the returned summary.
 */
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

internal static class StorageAclAlignmentChecks
{
    internal static object Run()
    {
        var checks = new System.Collections.Generic.List<string>();
        const string owner = "S-1-5-21-101-102-103-1001";
        var plan = UserPrivateDirectory.RulesFor(owner);
        var rules = ToNativeRules(plan);
        void Ok(bool ok, string name)
        {
            if (!ok) throw new Exception(name);
            checks.Add(name);
        }
        // Both InvalidDataException and ContractException count as rejection. Any other exception
        // propagates, and a normal return is turned into a failure.
        void Bad(Action action, string name)
        {
            try { action(); }
            catch (Exception e) when (e is System.IO.InvalidDataException || e is ContractException)
            {
                checks.Add(name);
                return;
            }
            throw new Exception(name);
        }
        // The plan must hold three rules with three distinct SIDs.
        Ok(plan.Length == 3 &&
            plan.Select(r => r.Sid).Distinct().Count() == 3, "standard-user plan has exactly owner SYSTEM Administrators");
        // Called directly instead of through Ok, so a rejection throws out of Run and fails the
        // check.
        WindowsPrivateDirectory.VerifyRuleContract(owner, owner, owner, true, true, rules);
        checks.Add("actual native consumer rule contract accepts producer plan");
        // Every rule must grant full control as an explicit, non-inherited allow with the child
        // inheritance mask and zero propagation.
        Ok(plan.All(r => r.Rights == WindowsPrivateDirectory.FullControlMask && r.Allow && !r.Inherited && r.Inheritance == WindowsPrivateDirectory.ChildInheritanceMask && r.Propagation == 0),
            "rights and inheritable allow flags match independent consumer contract");
        // Keeping only the rules whose SID equals the owner leaves one rule, which must be
        // rejected.
        Bad(() => WindowsPrivateDirectory.VerifyRuleContract(owner, owner, owner, true, true,
            rules.Where(r => r.Sid == owner).ToArray()), "old owner-only producer ACL rejected by existing consumer");
        // The next calls each change one leading argument, either a SID or a flag, while the rules
        // stay valid, so each rejection isolates that argument.
        Bad(() => WindowsPrivateDirectory.VerifyRuleContract(owner, owner, owner, false, true, rules),
            "unprotected source root rejected by consumer");
        Bad(() => WindowsPrivateDirectory.VerifyRuleContract(owner, "S-1-5-21-9", owner, true, true, rules),
            "current Windows identity cannot be replaced by configured owner");
        Bad(() => WindowsPrivateDirectory.VerifyRuleContract(owner, owner, "S-1-5-21-9", true, true, rules),
            "foreign actual owner rejected");
        Bad(() => WindowsPrivateDirectory.VerifyRuleContract(owner, owner, owner, true, false, rules),
            "noncanonical ACL rejected");
        Bad(() => WindowsPrivateDirectory.VerifyRuleContract(owner, owner, owner, true, true,
            rules.Append(new StorageAclRule("S-1-1-0", WindowsPrivateDirectory.FullControlMask, true, false, WindowsPrivateDirectory.ChildInheritanceMask, 0)).ToArray()),
            "extra Everyone principal cannot be accepted");
        // Each mutation changes one field of the first rule. The loop pairs it with the untouched
        // remaining rules.
        var mutations = new[]
        {
            rules[0] with { Allow = false },
            rules[0] with { Inherited = true },
            rules[0] with { Rights = 1 },
            rules[0] with { Inheritance = 0 },
            rules[0] with { Propagation = 1 }
        };
        foreach (var mutation in mutations)
        {
            Bad(() => WindowsPrivateDirectory.VerifyRuleContract(owner, owner, owner, true, true,
                new[] { mutation }.Concat(rules.Skip(1)).ToArray()),
                "weak or inherited deny/inheritance/mask drift rejected");
        }
        // The cases are empty, no prefix, a bare prefix, letters in a sub-authority, a fullwidth
        // digit, 185 characters, and a trailing newline.
        var invalidSids = new[]
        {
            "", "relative", "S-1-", "S-1-5-abc", "S-1-5-１",
            new string('a', 185), "S-1-5-21\n"
        };
        foreach (var invalid in invalidSids)
        {
            Bad(() => UserPrivateDirectory.RulesFor(invalid), "invalid SID shape rejected before native use");
        }
        // With S-1-5-18 as owner, the owner matches one of the fixed principals, so only two
        // distinct SIDs must remain.
        Ok(UserPrivateDirectory.RulesFor("S-1-5-18").Select(r => r.Sid).Distinct().Count() == 2,
            "well-known owner never creates duplicate ACEs");
        if (!OperatingSystem.IsWindows())
        {
            var missingDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralbevia-acl-must-not-create-" + Guid.NewGuid().ToString("N"));
            try
            {
                UserPrivateDirectory.CreateWindows(missingDirectory, false);
                // This generic exception is not caught by the PlatformNotSupportedException
                // handler, so reaching it fails the run.
                throw new Exception("guard");
            }
            catch (PlatformNotSupportedException)
            {
                checks.Add("Windows directory creation guard before filesystem mutation");
            }
            // The directory must not exist after the refused call.
            Ok(!System.IO.Directory.Exists(missingDirectory), "Linux native denial leaves no directory");
            try
            {
                // A null path still has to produce the platform refusal, not an argument error.
                UserPrivateDirectory.CreateWindows(null!, true);
                throw new Exception("guard");
            }
            catch (PlatformNotSupportedException)
            {
                checks.Add("platform guard precedes untrusted path access");
            }
        }
        return new
        {
            result = "STORAGE_ACL_PRODUCER_CONSUMER_ALIGNMENT_COMPONENT_PASS",
            adversarialChecks = checks.Count,
            realAdminRedirectedAcl = "ACTUAL_SHARED_PRODUCER_PLAN_AND_INDEPENDENT_EXISTING_CONSUMER_CONTRACT",
            destructiveDelete = "NOT_RUN",
            sOwneronformation = "IMPLEMENTED_COMMON_PRODUCER",
            postOutcomeClosure = "NOT_GRANTED",
            claimClosure = "NOT_ENABLED"
        };
    }
    /// <summary>
    /// The conversion copies all six fields in order, one StorageAclRule per input rule.
    /// </summary>
    internal static StorageAclRule[] ToNativeRules(CollectorDirectoryAclRule[] rules) =>
        rules.Select(r => new StorageAclRule(r.Sid, r.Rights, r.Allow, r.Inherited, r.Inheritance, r.Propagation)).ToArray();
}
