using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Ralbevia.Foundation;

namespace CylaVan.Windows;

/// <summary>
/// One expected access rule of a private collector directory. The owner is the session user, inheritance
/// is disabled, and the ACL is protected with FullControl for the owner, LocalSystem, and built-in Administrators.
/// </summary>
public sealed record CollectorDirectoryAclRule(
    string Sid,
    int Rights,
    bool Allow,
    bool Inherited,
    int Inheritance,
    int Propagation);

/// <summary>Private-directory descriptor selection and validation.</summary>
public static class UserPrivateDirectory
{
    /// <summary>Bounded SID validation; malformed input fails before directory creation.</summary>
    const int MaximumSidCharacters = 184;

    /// <summary>Returns the owner, LocalSystem, and built-in Administrators rule list for later native readback.</summary>
    public static CollectorDirectoryAclRule[] RulesFor(string ownerSid)
    {
        // The 184-character cap and the 1 to 15 numeric sub-authorities reject malformed SIDs
        // before any directory or SecurityIdentifier is built.
        if (ownerSid is null || ownerSid.Length is <= 0 or > MaximumSidCharacters ||
            !Regex.IsMatch(ownerSid, @"\AS-1-[0-9]+(?:-[0-9]+){1,15}\z"))
            throw new ContractException("storage_directory_owner");
        // Distinct drops the duplicate when the owner is itself LocalSystem or Administrators,
        // leaving two rules instead of three; readback compares against this same list.
        return new[] { ownerSid, "S-1-5-18", "S-1-5-32-544" }
            .Distinct(StringComparer.Ordinal)
            .Select(sid => new CollectorDirectoryAclRule(sid,
                // FullControl in Win32 FileSecurity/SDDL bits, without requiring a file handle shape here.
                0x001F01FF, Allow: true,
                Inherited: false, (int)(InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit),
                (int)PropagationFlags.None))
            .ToArray();
    }

    /// <summary>
    /// Missing path levels are skipped, because they are expected before CreateDirectory has run.
    /// </summary>
    static void Ancestors(string path)
    {
        for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
        {
            try
            {
                var attributes = File.GetAttributes(directory.FullName);
                if ((attributes & FileAttributes.ReparsePoint) != 0 ||
                    (attributes & FileAttributes.Directory) == 0)
                    throw new ContractException("storage_directory_reparse_or_non_directory");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Creates or descriptor-repairs one absolute C:-style directory. It refuses drive-relative/extended/UNC
    /// shapes and any reparse-point ancestor or target. The protected ACL/owner is read back before return.
    /// create refuses an existing directory; overwrite (the default) re-secures one left from an earlier run.
    /// </summary>
    public static string CreateWindows(string path, bool create = false, bool overwrite = false)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("storage_directory_windows_only");
        // Only plain drive-letter paths pass: UNC and extended prefixes start with two
        // backslashes, and a second colon would name an alternate data stream.
        if (!Path.IsPathFullyQualified(path) || Path.GetFullPath(path) != path ||
            path.StartsWith(@"\\", StringComparison.Ordinal) || path.Length < 3 || path[1] != ':' ||
            path.AsSpan(2).Contains(':'))
            throw new ContractException("storage_directory_path");
        if (create && !overwrite && Path.Exists(path))
            throw new ContractException("storage_directory_exists");
        // Checked before creation so nothing is made under a redirected ancestor, and again after
        // creation in case an ancestor was swapped meanwhile.
        Ancestors(path);
        DirectoryInfo directory = Directory.CreateDirectory(path);
        Ancestors(path);
        using var identity = WindowsIdentity.GetCurrent();
        SecurityIdentifier owner = identity.User ?? throw new ContractException("windows_identity");
        var existing = directory.GetAccessControl(AccessControlSections.Owner);
        // An existing directory owned by someone else is refused rather than taken over; only the
        // current user's own directory is re-secured.
        if (existing.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier currentOwner ||
            currentOwner.Value != owner.Value)
            throw new ContractException("storage_directory_foreign_owner");
        var security = new DirectorySecurity();
        // Protection with preserveInheritance false removes every inherited ACE, so the three
        // explicit rules are the full access list.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(owner);
        foreach (var rule in RulesFor(owner.Value))
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(rule.Sid),
                (FileSystemRights)rule.Rights,
                (InheritanceFlags)rule.Inheritance,
                (PropagationFlags)rule.Propagation,
                AccessControlType.Allow));
        directory.SetAccessControl(security);

        // Checked a third time after SetAccessControl, since the security descriptor is applied by
        // path.
        Ancestors(path);
        DirectorySecurity readback = directory.GetAccessControl(
            AccessControlSections.Owner | AccessControlSections.Access);
        if (readback.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier actualOwner ||
            actualOwner.Value != owner.Value)
            throw new ContractException("storage_directory_acl_readback");
        // Both lists are sorted by SID with ordinal comparison, so SequenceEqual judges contents
        // and not the order the OS returned them in.
        var expected = RulesFor(owner.Value).OrderBy(r => r.Sid, StringComparer.Ordinal).ToArray();
        var observedRules = readback.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Select(r => new CollectorDirectoryAclRule(
                ((SecurityIdentifier)r.IdentityReference).Value,
                (int)r.FileSystemRights,
                r.AccessControlType == AccessControlType.Allow,
                r.IsInherited,
                (int)r.InheritanceFlags,
                (int)r.PropagationFlags))
            .OrderBy(r => r.Sid, StringComparer.Ordinal)
            .ToArray();
        // Any extra, missing or inherited ACE, or differing rights or flags, fails, as does a
        // non-canonical or unprotected ACL.
        if (!readback.AreAccessRulesProtected || !readback.AreAccessRulesCanonical ||
            !observedRules.SequenceEqual(expected))
            throw new ContractException("storage_directory_acl_readback");
        return path;
    }
}
