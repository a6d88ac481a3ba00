using System.Text.RegularExpressions;

namespace Ralbevia.Updates;

/// <summary>
/// Checks that a package directory holds exactly the inventory's files and the directories that
/// lead to them, with no reparse point anywhere below it. Each caller names its own refusal codes.
/// </summary>
public static class PackageDirectoryNamespace
{
    static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    public static void Verify(string directory, IEnumerable<string> files,
        string inventoryCode, string pathCode, string reparseCode)
    {
        var expected = Names(files, false, inventoryCode, pathCode);
        Walk(directory, expected, Parents(expected), inventoryCode, reparseCode);
    }

    /// <summary>
    /// After a partial removal: the files confirmed removed must be gone, every other original
    /// file must remain, and every original directory must remain even when emptied.
    /// </summary>
    public static void VerifyResidual(string directory, IEnumerable<string> original,
        IEnumerable<string> confirmed, string inventoryCode, string pathCode, string reparseCode)
    {
        var originalNames = Names(original, false, inventoryCode, pathCode);
        var removed = Names(confirmed, true, inventoryCode, pathCode);
        Require(removed.IsSubsetOf(originalNames), inventoryCode);
        Walk(directory, originalNames.Except(removed).ToHashSet(StringComparer.Ordinal),
            Parents(originalNames), inventoryCode, reparseCode);
    }

    /// <summary>
    /// Relative '/' paths of at most 200 characters whose components follow the stager's rule, so
    /// rooted, empty, "..", backslash and stream-colon names are refused before the disk is read.
    /// </summary>
    static HashSet<string> Names(IEnumerable<string> paths, bool allowEmpty, string inventoryCode, string pathCode)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in paths)
        {
            Require(path.Length is > 0 and <= 200 && path.Split('/').All(component =>
                Regex.IsMatch(component, @"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,79}\z") && !component.EndsWith('.')), pathCode);
            Require(names.Add(path), inventoryCode);
        }
        Require(allowEmpty || names.Count > 0, inventoryCode);
        return names;
    }

    static HashSet<string> Parents(IEnumerable<string> files)
    {
        var directories = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in files)
            for (var slash = file.IndexOf('/'); slash >= 0; slash = file.IndexOf('/', slash + 1))
                directories.Add(file[..slash]);
        return directories;
    }

    static void Walk(string directory, HashSet<string> files, HashSet<string> directories,
        string inventoryCode, string reparseCode)
    {
        var root = new DirectoryInfo(directory);
        Require(root.Exists, inventoryCode);
        Require((root.Attributes & FileAttributes.ReparsePoint) == 0, reparseCode);
        // Hidden and system entries are enumerated too; an unlisted one must fail like any other.
        var options = new EnumerationOptions { AttributesToSkip = 0, IgnoreInaccessible = false, RecurseSubdirectories = false };
        int seenFiles = 0, seenDirectories = 0;
        var pending = new Stack<(DirectoryInfo Directory, string Prefix)>();
        pending.Push((root, ""));
        while (pending.TryPop(out var current))
            foreach (var entry in current.Directory.EnumerateFileSystemInfos("*", options))
            {
                // A link is refused before its name is judged, and an unlisted directory before it
                // is entered, so nothing outside the inventory is ever descended into.
                Require((entry.Attributes & FileAttributes.ReparsePoint) == 0, reparseCode);
                var name = current.Prefix + entry.Name;
                if (entry is DirectoryInfo child)
                {
                    Require(directories.Contains(name), inventoryCode);
                    seenDirectories++;
                    pending.Push((child, name + "/"));
                }
                else
                {
                    Require(files.Contains(name), inventoryCode);
                    seenFiles++;
                }
            }
        // Every entry seen was listed and names are unique per directory, so equal counts mean
        // nothing listed is missing.
        Require(seenFiles == files.Count && seenDirectories == directories.Count, inventoryCode);
    }
}
