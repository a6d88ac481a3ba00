/*
 * Takes a bounded, ordered snapshot of a directory tree, recording each entry's path, whether it
 * is a directory, and its file size, and can later take the snapshot again to detect any change.
 * Capture walks the tree depth-first with an explicit stack and stops with an error code on
 * reparse points, too-deep nesting, or entry or byte totals over budget. RequireSame captures
 * again with the default budgets and compares totals and then each directory's entries in order.
 */
namespace CylaVan.Installer;

sealed record VersionTreeEntry(string Path,bool Directory,long Bytes);
sealed record VersionTreeDirectory(string Path,VersionTreeEntry[] Entries);
sealed record VersionTreeSnapshot(string Root,VersionTreeDirectory[] Directories,int Entries,long FileBytes);

static class VersionTreeNamespace {
 internal const int MaximumEntries=4096;
 internal const int MaximumDepth=99;
 internal const long MaximumFileBytes=1024L*1024*1024;
 internal const long MaximumTreeBytes=2L*1024*1024*1024;
 static void Require(bool ok,string code){if(!ok)throw new InvalidDataException(code);}
 internal static VersionTreeSnapshot Capture(string root,int entryBudget=MaximumEntries,long byteBudget=MaximumTreeBytes){
  InstallationProfileCatalogStore.PathValue(root);
  Require(entryBudget>0&&entryBudget<=MaximumEntries&&byteBudget>=0&&byteBudget<=MaximumTreeBytes,"version_tree_budget");
  // The root and every ancestor are checked for reparse points before the walk starts.
  for(DirectoryInfo? a=new(root);a!=null;a=a.Parent)Require((a.Attributes&FileAttributes.ReparsePoint)==0,"version_tree_reparse");
  Require(Directory.Exists(root),"version_tree_root");
  var directories=new List<VersionTreeDirectory>();
  var pending=new Stack<(string Path,int Depth)>();
  pending.Push((root,0));
  // The count starts at 1 so the root itself uses one slot of the entry budget.
  int count=1;long bytes=0;
  while(pending.TryPop(out var current)){
   Require(current.Depth<=MaximumDepth,"version_tree_depth");
   Require((File.GetAttributes(current.Path)&FileAttributes.ReparsePoint)==0,"version_tree_reparse");
   // Taking one more entry than the remaining capacity lets the next check detect overflow without
   // enumerating a huge directory. For example, with a budget of 10 and a count of 8, up to 3
   // entries are read, and finding 3 gives 11 and fails. Sorting with the shared comparer makes
   // entry order repeatable for RequireSame.
   string[]paths=Directory.EnumerateFileSystemEntries(current.Path).Take(entryBudget-count+1).Order(InstallationProfileCatalogStore.Paths).ToArray();
   Require(count+paths.Length<=entryBudget,"version_tree_entries");
   count+=paths.Length;
   List<VersionTreeEntry>entries=[];
   foreach(string path in paths){
    InstallationProfileCatalogStore.PathValue(path);
    Require(UninstallPackageInventory.Inside(path,root),"version_tree_path");
    FileAttributes attributes=File.GetAttributes(path);
    Require((attributes&FileAttributes.ReparsePoint)==0,"version_tree_reparse");
    bool directory=(attributes&FileAttributes.Directory)!=0;
    long size=directory?0:new FileInfo(path).Length;
    // Comparing against the remaining budget, rather than adding first, keeps the running total
    // from overflowing.
    Require(size>=0&&size<=MaximumFileBytes&&size<=byteBudget-bytes,"version_tree_bytes");
    bytes+=size;entries.Add(new(path,directory,size));
    // A directory at the maximum depth may hold files but no subdirectories.
    if(directory){Require(current.Depth<MaximumDepth,"version_tree_depth");pending.Push((path,current.Depth+1));}
   }
   directories.Add(new(current.Path,entries.ToArray()));
  }
  // Directories are sorted by path so that two captures of the same tree list them in the same
  // order.
  return new(root,[.. directories.OrderBy(d=>d.Path,InstallationProfileCatalogStore.Paths)],count,bytes);
 }
 internal static void RequireSame(VersionTreeSnapshot expected){
  var current=Capture(expected.Root);
  if(current.Entries!=expected.Entries||current.FileBytes!=expected.FileBytes||current.Directories.Length!=expected.Directories.Length)
   throw new InvalidDataException("version_tree_namespace_changed");
  for(int i=0;i<current.Directories.Length;i++)
   if(current.Directories[i].Path!=expected.Directories[i].Path||!current.Directories[i].Entries.SequenceEqual(expected.Directories[i].Entries))
    throw new InvalidDataException("version_tree_namespace_changed");
 }
}
