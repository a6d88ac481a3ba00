using Ralbevia.Foundation;

namespace CylaVan.Windows;

/// <summary>Shared hold on the existing policy-use lock; the shared twin of UpdateQuiescenceLease.</summary>
public sealed class ProfileReadUseLease : IDisposable
{
    /// <summary>Null after Dispose.</summary>
    FileStream? held;

    ProfileReadUseLease(FileStream stream) { held = stream; }

    /// <summary>A shared lease never quiesces the queue; only the exclusive lease can.</summary>
    public string QuiescenceAuthorization => "NOT_GRANTED";

    /// <summary>Holds only an existing regular use lock of at most 4096 bytes; never creates it.</summary>
    public static ProfileReadUseLease AcquireExisting(CollectorProfile profile)
    {
        profile.Scope.Validate();
        var policy = profile.PolicyPath;
        if (!Path.IsPathFullyQualified(policy) || Path.GetFullPath(policy) != policy) throw new ContractException("profile_read_use_path");
        var path = policy + ".use.lock";
        RequireRegular(path);
        // FileShare.ReadWrite admits other shared holders; an exclusive (FileShare.None) holder makes
        // this open fail with an IOException, and this handle makes theirs fail.
        var use = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            // Checked again after opening, so a swap between the first check and the open is caught.
            RequireRegular(path);
            if (use.Length > 4096) throw new ContractException("profile_read_use_bound");
            return new ProfileReadUseLease(use);
        }
        catch { use.Dispose(); throw; }
    }

    static void RequireRegular(string path)
    {
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new ContractException("profile_read_use_nonregular");
    }

    /// <summary>Fails closed after release.</summary>
    public void RequireHeld()
    {
        if (held is null || held.SafeFileHandle.IsClosed || held.SafeFileHandle.IsInvalid)
            throw new ContractException("profile_read_use_released");
    }

    public void Dispose()
    {
        try { held?.Dispose(); }
        finally { held = null; }
    }
}
