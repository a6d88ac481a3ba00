/*
 * Checks that a Windows directory is laid out as a private store. Validate checks the path's form,
 * that the directory exists, and that neither it nor any parent is a reparse point. It then reads
 * the owner and access rules and passes them to VerifyRuleContract. Each check throws an
 * InvalidDataException carrying a short code as soon as it fails, and a successful call returns a
 * record describing what was verified.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
namespace Ralbevia.Updates;

public sealed record StorageAclRule(string Sid, int Rights, bool Allow, bool Inherited, int Inheritance, int Propagation);
public sealed record WindowsDirectoryCheck(string Protocol, string Path, string OwnerSid, string Status, string InstallAuthorization, string FileLease);

public static class WindowsPrivateDirectory
{
    /// <summary>
    /// This value equals FileSystemRights.FullControl, and each rule must carry exactly this mask,
    /// so a rule with fewer or extra bits fails.
    /// </summary>
    public const int FullControlMask = 0x001F01FF;
    /// <summary>
    /// ContainerInherit (1) plus ObjectInherit (2), so every rule applies to both subdirectories
    /// and files.
    /// </summary>
    public const int ChildInheritanceMask = 3;
    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }
    /// <summary>
    /// Accepts only SID text made of S-1-, an authority number and one to fifteen further
    /// dash-separated number groups, at most 184 characters, with \A and \z anchoring the whole
    /// string.
    /// </summary>
    private static bool Sid(string value) => value.Length is > 0 and <= 184 && Regex.IsMatch(value, "\\AS-1-[0-9]+(?:-[0-9]+){1,15}\\z");

    public static void VerifyRuleContract(string configuredOwner, string currentSid, string actualOwner,
        bool protectedDacl, bool canonical, IReadOnlyList<StorageAclRule> rules)
    {
        // The configured owner must be both the process's own user and the directory's actual
        // owner; an empty current SID never matches, because the configured SID has already been
        // checked as non-empty.
        Require(Sid(configuredOwner) && configuredOwner == currentSid && actualOwner == configuredOwner, "storage_acl_owner");
        Require(protectedDacl && canonical, "storage_acl_protection");
        // The allowed principals are the owner plus the well-known LocalSystem and built-in
        // Administrators SIDs; if the owner is one of those two, the set shrinks to two entries
        // and the rule list must shrink with it.
        var allowed = new HashSet<string>(StringComparer.Ordinal) { configuredOwner, "S-1-5-18", "S-1-5-32-544" };
        // Requires exactly one rule per allowed SID: with three allowed SIDs, three rules that
        // repeat a SID fail the distinct count, and three rules that include any other SID fail
        // SetEquals.
        Require(rules.Count == allowed.Count && rules.Select(r => r.Sid).Distinct(StringComparer.Ordinal).Count() == rules.Count &&
            rules.Select(r => r.Sid).ToHashSet(StringComparer.Ordinal).SetEquals(allowed), "storage_acl_principals");
        // Rejects inherited rules outright, which matches the requirement above that the DACL be
        // protected.
        Require(rules.All(r => r.Allow && !r.Inherited && r.Rights == FullControlMask &&
            r.Inheritance == ChildInheritanceMask && r.Propagation == 0), "storage_acl_rule");
    }

    [SupportedOSPlatform("windows")]
    private static StorageAclRule ToStorageRule(FileSystemAccessRule r) => new(
        ((SecurityIdentifier)r.IdentityReference).Value, (int)r.FileSystemRights,
        r.AccessControlType == AccessControlType.Allow, r.IsInherited,
        (int)r.InheritanceFlags, (int)r.PropagationFlags);

    public static WindowsDirectoryCheck Validate(string path, string configuredOwnerSid)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("storage_acl_windows_only");
        Require(Sid(configuredOwnerSid), "storage_acl_owner");
        // Only normalized local drive paths such as C:\data pass: UNC and // prefixes are refused,
        // and so is any colon after the drive letter, as in an alternate data stream name.
        Require(Path.IsPathFullyQualified(path) && Path.GetFullPath(path) == path && !path.StartsWith("\\\\", StringComparison.Ordinal)
            && !path.StartsWith("//", StringComparison.Ordinal) && path.Length >= 3 && path[1] == ':' && !path.AsSpan(2).Contains(':'), "storage_acl_path");
        var d = new DirectoryInfo(path);
        Require(d.Exists, "storage_acl_missing");
        // Walks from the directory up to the root, so a junction or symlink anywhere in the chain
        // is rejected, not only at the leaf.
        for (DirectoryInfo? item = d; item is not null; item = item.Parent)
            Require((item.Attributes & FileAttributes.ReparsePoint) == 0, "storage_acl_reparse");
        using var current = WindowsIdentity.GetCurrent();
        // A missing user SID becomes an empty string, which then fails the owner comparison in
        // VerifyRuleContract.
        var user = current.User?.Value ?? "";
        var acl = d.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access);
        var owner = acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier ?? throw new InvalidDataException("storage_acl_owner");
        // Reads both explicit and inherited rules, so any inherited entry reaches the contract and
        // fails its non-inherited check.
        var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Select(ToStorageRule).ToArray();
        VerifyRuleContract(configuredOwnerSid, user, owner.Value, acl.AreAccessRulesProtected, acl.AreAccessRulesCanonical, rules);
        // The result reports only the verified ACL shape; the install-authorization and file-lease
        // fields are always set to the not-granted and not-held values.
        return new("cylavan.windows-directory-check.v1", path, owner.Value,
            "WINDOWS_DACL_SHAPE_VERIFIED", "NOT_GRANTED", "NOT_HELD");
    }

}
