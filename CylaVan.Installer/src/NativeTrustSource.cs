/*
 * Pairs an inventory file with a kind string and an array of source scopes.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

internal sealed record NativeTrustSource(
    NativeInventoryFile File,
    string Kind,
    Ralbevia.Foundation.SourceScope[] Scopes);
