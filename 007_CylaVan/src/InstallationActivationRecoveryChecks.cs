using CylaVan.Installer;

internal static class InstallationActivationRecoveryChecks
{
    /// <summary>
    /// Builds the activation recovery request for a set attempt, with every member file under root
    /// in the same layout as the other installation checks; the callers create the set journal,
    /// configuration and state stores at these paths.
    /// </summary>
    internal static InstallationActivationRecoveryRequest Request(InstallationSetAttemptBinding binding, string root)
    {
        var members = binding.Members.Select((m, i) => new InstallationSetupMember(
            m.Profile.ProfilePath, Path.Combine(root, $"state{i}.sqlite"), Path.Combine(root, $"configuration{i}.sqlite"),
            Path.Combine(root, "release.der"), Path.Combine(root, $"manifest{i}.json"), m.Attempt.ManifestSha256,
            Path.Combine(root, $"sig{i}"), m.Attempt.ReceiptSha256, m.AttemptJournal, Path.Combine(root, "staged"))).ToArray();
        var update = new InstallationSetupRequest("cylavan.setup-request.v1", binding.AttemptId, binding.VersionsRoot, binding.OwnerSid,
            new string('a', 64), Path.Combine(root, "package.zip"), binding.Members[0].Attempt.TargetPackageSha256,
            Path.Combine(root, "set.sqlite"), members);
        return new("cylavan.activation-recovery.v1", update, InstallationSetAttemptJournal.BindingPin(binding));
    }
}
