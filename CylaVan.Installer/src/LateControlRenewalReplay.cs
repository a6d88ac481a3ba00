namespace CylaVan.Installer;

/// <summary>
/// The late renewal inputs as captured at open, with the reader through which verification
/// fetches every further renewal file, so each read goes through the caller's revalidation.
/// </summary>
internal sealed record LateControlRenewalReplay(LateControlRenewalAnchors Anchors, byte[] Inputs, string InputsSha256,
    Func<string, byte[]> Read);
