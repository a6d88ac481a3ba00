/*
 * Value record of a browser document's identifiers, URL and tab flags.
 */
namespace Ralbevia.Foundation;

public sealed record BrowserDocumentContext(string ExtensionId, Guid ProfileId, int TabId,
    string DocumentId, long Generation, string Url, bool Incognito, bool Active, int FrameId);
