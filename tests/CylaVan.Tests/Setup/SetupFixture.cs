namespace CylaVan.Tests.Setup;

/// <summary>Runs CylaVan.Setup through ProgramRunner, with its messages and argument lists.</summary>
public static class SetupProgram
{
    public const string UsageStart = "RALBEVIA Collector Setup: --prepare-uninstall-control-recovery ";
    public const string UsageEnd = "; or --inspect versions-root owner-sid";
    public const string Refusal = "RALBEVIA Setup nije dovršen: provjerite zahtjev, odobrenja i instalacijske zapise. Nerazriješena nadogradnja ostaje blokirana.";
    public const string ControlUsage = "RALBEVIA control recovery: recovery-directory publisher-directory request-sha256 trust-manifest-sha256 journal-directory signed-store-directory public-spki-base64 signer-sha256";
    public const string ControlRefusal = "RALBEVIA control recovery requires Windows; no files or identities accessed";

    public static (int Code, string Out, string Error) Run(string[] args) => ProgramRunner.Run("CylaVan.Setup", args);

    /// <summary>The verb followed by paths inside root, count arguments in all with the verb.</summary>
    public static string[] Args(string verb, int count, string root) =>
        [verb, .. Enumerable.Range(1, count - 1).Select(i => Path.Combine(root, "arg" + i))];
}
