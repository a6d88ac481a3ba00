/*
 * Reads the owner and DACL of a persisted per-user CNG key from the Microsoft software key storage
 * provider on Windows, pins the descriptor with a SHA-256 hash, and classifies whether only closed
 * principals appear in it. ReadWindows first checks descriptor support, then fetches the
 * descriptor bytes in a size call followed by a fill call, parses them and passes the owner, hash,
 * DACL flags and per-ACE rules to Observe. Observe chooses the status string, and
 * RequireRosteredOwner later demands the Observed status for each key that has associations.
 */
using System.Runtime.InteropServices;
using System.Buffers.Binary;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace CylaVan.Installer;

/// <summary>An advisory CNG discretionary-ACL rule; it is never a retirement grant.</summary>
internal sealed record CngKeyAclRule(int Type,int Flags,uint Rights,string? Sid,bool Callback);

/// <summary>The native security-descriptor facts observed for an MSKSP signing key.</summary>
internal sealed record CngKeyOwnerAclObservation(
    string? OwnerSid,
    string? DescriptorSha256,
    uint OwnerAccessMask,
    bool ProtectedDacl,
    string Status);

internal static class CngKeyOwnerAclModel
{
    internal const string Observed="OWNER_AND_CLOSED_PRINCIPALS_OBSERVED_NO_ORIGIN_OR_REMOVAL_GRANT";
    internal const string Unproven="KEY_SECURITY_DESCRIPTOR_NO_CLOSED_OWNER_PROOF";
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, a hex SHA-256 digest; uppercase hex fails.
    /// </summary>
    private static bool Pin(string? sha)=>sha is {Length:64} && sha.All(char.IsAsciiHexDigitLower);
    /// <summary>
    /// Needs "S-1-", an authority and one to fifteen numeric sub-authorities, up to 184 characters;
    /// "S-1-5-18" passes, "S-1-5" fails.
    /// </summary>
    internal static bool Sid(string? value)=>value is {Length:>0 and<=184} && Regex.IsMatch(value,@"\AS-1-[0-9]+(?:-[0-9]+){1,15}\z");
    internal static CngKeyOwnerAclObservation Observe(string? owner,string? sha,bool present,bool protectedDacl,IReadOnlyList<CngKeyAclRule>? rules)
    {
        if(!Pin(sha)) throw new InvalidDataException("cng_owner_descriptor_pin");
        if(rules is not null && rules.Count>128) throw new InvalidDataException("cng_owner_acl_bound");
        // Allowed principals are the owner, LocalSystem and Administrators; a null owner adds an
        // empty string, which no rule matches because Sid rejects empty values.
        var trusted=new HashSet<string>(StringComparer.Ordinal){owner??"","S-1-5-18","S-1-5-32-544"};
        // Closed needs a valid owner, a present DACL with at least one rule, and each rule
        // allow-type (0), non-callback, flags within 0x17, nonzero rights and an allowed SID, so
        // an empty or absent DACL stays Unproven.
        var closed=Sid(owner) && present && rules is {Count:>0} && rules.All(r=>r is not null
            && r.Type==0 && !r.Callback && (r.Flags & ~0x17)==0 && r.Rights!=0
            && Sid(r.Sid) && trusted.Contains(r.Sid!));
        uint rights=0;
        // Owner rights are ORed across the owner's ACEs; allow masks 0x1 and 0x2 give 0x3.
        if(closed) foreach(var rule in rules!) if(rule.Sid==owner) rights|=rule.Rights;
        // A closed DACL that grants only LocalSystem or Administrators leaves the owner mask at 0
        // and yields Unproven.
        return new CngKeyOwnerAclObservation(owner,sha,rights,protectedDacl,closed && rights!=0?Observed:Unproven);
    }
    internal static void RequireRosteredOwner(IdentityInventoryMetadata metadata,string owner)
    {
        if(!Sid(owner)) throw new InvalidDataException("cng_owner_sid");
        // A rostered key needs an explicit observed closed-owner status.
        foreach(var key in metadata.Keys.Where(k=>k.Associations.Length>0)){
            var acl=key.Key.OwnerAcl;
            if(acl is null || acl.OwnerSid!=owner || acl.Status!=Observed || !Pin(acl.DescriptorSha256) || acl.OwnerAccessMask==0)
                throw new InvalidDataException("cng_rostered_key_owner_acl");
        }
    }
}

/// <summary>Native backup/audit descriptor reads; no Foundation artifact format.</summary>
internal static class NativeCngKeyOwnerAcl
{
    private const int Unsupported=unchecked((int)0x80090029);
    private const uint Silent=0x40;
    private const uint OwnerAndDacl=0x00000001 | 0x00000004;
    [DllImport("ncrypt.dll",ExactSpelling=true,CharSet=CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int NCryptGetProperty(SafeNCryptHandle handle,string property,
        [Out] byte[]? output,uint maximum,out uint actual,uint flags);
    private static void Status(int status){if(status!=0)throw new CryptographicException(status);}
    internal static CngKeyOwnerAclObservation ReadWindows(CngKey key)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("cng_owner_requires_native_windows");
        // Ephemeral keys, machine keys and keys from other providers are refused before any native
        // call.
        if(key.IsEphemeral || key.IsMachineKey || key.Provider!=CngProvider.MicrosoftSoftwareKeyStorageProvider)
            throw new InvalidDataException("cng_owner_key_binding");
        using(var provider=key.ProviderHandle){
            var support=new byte[4];
            int status=NCryptGetProperty(provider,"Security Descr Support",support,4,out var supportLength,Silent);
            // An unsupported-property result becomes a status with no owner proof rather than an
            // exception.
            if(status==Unsupported)return new CngKeyOwnerAclObservation(null,null,0,false,"KEY_SECURITY_DESCRIPTOR_UNSUPPORTED_NO_OWNER_PROOF");
            Status(status);
            if(supportLength!=4)throw new InvalidDataException("cng_owner_support_bound");
            if(BinaryPrimitives.ReadUInt32LittleEndian(support)!=1)
                return new CngKeyOwnerAclObservation(null,null,0,false,"KEY_SECURITY_DESCRIPTOR_UNSUPPORTED_NO_OWNER_PROOF");
            using(var handle=key.Handle){
                // The first call passes no buffer and only learns the descriptor size.
                Status(NCryptGetProperty(handle,"Security Descr",null,0,out var descriptorLength,Silent|OwnerAndDacl));
                // The size is bounded before allocating; 20 bytes is the smallest self-relative
                // descriptor header.
                if(descriptorLength<20 || descriptorLength>65536)throw new InvalidDataException("cng_owner_descriptor_bound");
                var descriptor=new byte[checked((int)descriptorLength)];
                Status(NCryptGetProperty(handle,"Security Descr",descriptor,descriptorLength,out var actualLength,Silent|OwnerAndDacl));
                // A differing length on the second call means the descriptor changed between the
                // two calls.
                if(actualLength!=descriptorLength)throw new InvalidDataException("cng_owner_descriptor_changed");
                // Advisory ACEs are retained, but no access bit, missing DACL or
                // ownership predicate is trusted by itself.
                var sd=new RawSecurityDescriptor(descriptor,0);
                // Requiring the parsed length to equal the input and the self-relative flag makes
                // the hash cover exactly the parsed bytes.
                if(sd.BinaryLength!=descriptor.Length
                    || (sd.ControlFlags & ControlFlags.SelfRelative)==0)
                    throw new InvalidDataException("cng_owner_descriptor_encoding");
                string? owner=sd.Owner?.Value;
                var acl=sd.DiscretionaryAcl;
                if(acl is not null && acl.Count>128)throw new InvalidDataException("cng_owner_acl_bound");
                // Non-common ACEs become rules with no SID and Callback set, so Observe returns
                // Unproven for them.
                var rules=acl?.Cast<GenericAce>().Select(a=>
                    a is CommonAce ca
                        ? new CngKeyAclRule((byte)a.AceType,(byte)a.AceFlags,(uint)ca.AccessMask,
                            ca.SecurityIdentifier.Value,ca.IsCallback)
                        : new CngKeyAclRule((byte)a.AceType,(byte)a.AceFlags,0,null,true))
                    .ToArray();
                // The hash is taken over the raw descriptor and written in lowercase hex so it
                // satisfies Pin.
                return CngKeyOwnerAclModel.Observe(owner,Convert.ToHexStringLower(SHA256.HashData(descriptor)),
                    (sd.ControlFlags & ControlFlags.DiscretionaryAclPresent)!=0,
                    (sd.ControlFlags & ControlFlags.DiscretionaryAclProtected)!=0,rules);
            }
        }
    }
}
