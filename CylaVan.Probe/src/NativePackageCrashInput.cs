/// <summary>
/// Protocol, request, pin and attempt, plus intents and directory paths for the data, identity and
/// package phases.
/// </summary>
internal sealed record NativePackageCrashInput(
    string Protocol,
    string Request,
    string Pin,
    string Attempt,
    string DataIntents,
    string DataDirectory,
    string IdentityIntents,
    string IdentityDirectory,
    string Phase,
    string PackageIntents,
    string PackageDirectory,
    string Manifest,
    string ManifestPin);
