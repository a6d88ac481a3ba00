/*
 * Wraps SQLite's default unix or win32 VFS in a per-database VFS that holds the database, its WAL,
 * its journal, a shared-memory reserve and its helper files to a byte budget. Acquire checks or
 * writes a budget manifest beside the database, clears leftover temp files, and registers one
 * wrapper VFS for each path-and-budget pair. It returns a Lease that keeps an init lock file open
 * until the lease is disposed. SQLite then calls Open, Delete and the shared io table built by
 * EnsureIo, and each wrapper file stores its io pointer and a GCHandle to a FileState ahead of the
 * parent's file. Growing writes and truncates pass through Group.Grow, which measures usage again
 * under an in-process monitor plus a cross-process lock file.
 */
namespace Ralbevia.Foundation;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;

using SQLitePCL;

internal static class QueueQuotaVfs
{
    /// <summary>
    /// SQLite result codes returned to native callers: SQLITE_OK, SQLITE_IOERR, SQLITE_NOTFOUND,
    /// SQLITE_FULL and SQLITE_CANTOPEN.
    /// </summary>
    private const int Ok = 0;
    private const int IoError = 10;
    private const int NotFound = 12;
    private const int Full = 13;
    private const int CannotOpen = 14;
    /// <summary>
    /// Prefix of each wrapper sqlite3_file: the io methods pointer sits at offset 0 and a GCHandle
    /// to its FileState at offset IntPtr.Size. The parent's file starts right after, and 16 bytes
    /// fit two 8-byte pointers on x64.
    /// </summary>
    private const int HeaderBytes = 16;
    /// <summary>
    /// Open flags, file-control opcodes and the io capability bit carry SQLite's names and values;
    /// Open, FileControl and Characteristics below handle them.
    /// </summary>
    private const int SQLITE_OPEN_DELETEONCLOSE = 0x00000008;
    private const int SQLITE_OPEN_TEMP_DB = 0x00000200;
    private const int SQLITE_OPEN_TRANSIENT_DB = 0x00000400;
    private const int SQLITE_OPEN_TEMP_JOURNAL = 0x00001000;
    private const int SQLITE_OPEN_SUBJOURNAL = 0x00002000;
    private const int SQLITE_FCNTL_SIZE_HINT = 5;
    private const int SQLITE_FCNTL_CHUNK_SIZE = 6;
    private const int SQLITE_FCNTL_FILE_POINTER = 7;
    private const int SQLITE_FCNTL_MMAP_SIZE = 18;
    private const int SQLITE_FCNTL_VFS_POINTER = 27;
    private const int SQLITE_FCNTL_BEGIN_ATOMIC_WRITE = 31;
    private const int SQLITE_FCNTL_COMMIT_ATOMIC_WRITE = 32;
    private const int SQLITE_FCNTL_ROLLBACK_ATOMIC_WRITE = 33;
    private const int SQLITE_IOCAP_BATCH_ATOMIC = 0x00004000;
    /// <summary>
    /// Shared io methods table for every wrapper file in every group. EnsureIo fills it once, and
    /// it is only called while RegistrationGate is held.
    /// </summary>
    private static nint ioPointer;
    /// <summary>
    /// Entry points into the bundled e_sqlite3 library; passing 0 to sqlite3_vfs_find returns the
    /// default VFS.
    /// </summary>
    [DllImport("e_sqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern nint sqlite3_vfs_find(nint name);
    [DllImport("e_sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_vfs_register(nint vfs, int makeDefault);
    [DllImport("e_sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint sqlite3_create_filename(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string db,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string journal,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string wal,
        int n,
        nint parameters);
    [DllImport("e_sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3_free_filename(nint name);

    /// <summary>
    /// Called with the file path after each successful wrapped write, while Grow still holds the
    /// group's monitor and lock file.
    /// </summary>
    internal static Action<string>? AfterWriteForTesting { get; set; }

    /// <summary>
    /// Space counted for the -shm file in place of its real size, rounded up to a multiple of 64
    /// KiB. For MaxBytes 100,000,000: 100,000,000/536 = 186,567, then /4062 = 45, then +2 = 47.
    /// Next, 47*32768 + 65536 = 1,605,632, which rounds up to 1,638,400. checked makes an overflow
    /// throw.
    /// </summary>
    internal static long ShmReserve(QueueStorageBudget budget)
    {
        long pages = budget.MaxBytes / 536L / 4062L + 2L;
        return checked((pages * 32768L + 65536L + 65535L) / 65536L * 65536L);
    }
    /// <summary>
    /// A missing file counts as zero, which also covers a file deleted between enumeration and
    /// measurement.
    /// </summary>
    private static long Size(string path)
    {
        try { return new FileInfo(path).Length; }
        catch (FileNotFoundException) { return 0; }
    }

    /// <summary>
    /// Sums every sibling named after the database plus ".ralbevia-", which takes in the manifest,
    /// lock files, temp files and their .owner markers.
    /// </summary>
    internal static long ExtraBytes(string path) =>
        Directory.EnumerateFiles(
                Path.GetDirectoryName(path)!,
                Path.GetFileName(path) + ".ralbevia-*")
            .Sum(Size);

    /// <summary>
    /// Total footprint checked against MaxBytes: the database, -wal and -journal at their real
    /// sizes, the helper files, and the fixed shm reserve rather than the real -shm size.
    /// </summary>
    internal static long BudgetedBytes(
        string path,
        QueueStorageBudget budget) =>
        checked(Size(path)
            + Size(path + "-wal")
            + Size(path + "-journal")
            + ExtraBytes(path)
            + ShmReserve(budget));

    /// <summary>
    /// Opens the lock file exclusively and retries every millisecond while IOException occurs and
    /// less than 2000 ms have passed. After that the exception filter is false, so the IOException
    /// reaches the caller. Disposing the returned stream releases the lock, and the file itself
    /// stays on disk.
    /// </summary>
    private static FileStream LockFile(string path)
    {
        long deadline = Environment.TickCount64 + 2000;
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (Environment.TickCount64 < deadline)
            {
                Thread.Sleep(1);
            }
        }
    }
    /// <summary>
    /// Deletes temp files left by processes that no longer hold them. A live temp keeps its .owner
    /// file open without sharing, so a failed exclusive open means the temp is in use and it is
    /// skipped. The quota lock keeps Open from creating a temp and its owner while this scan runs.
    /// </summary>
    private static void CleanAbandonedTemps(string path)
    {
        using FileStream gate = LockFile(path + ".ralbevia-quota-lock");
        // Stripping ".owner" (six characters) collapses each temp and its marker to one base name.
        // ToArray ends enumeration before anything is deleted.
        foreach (string temp in Directory.EnumerateFiles(
                Path.GetDirectoryName(path)!,
                Path.GetFileName(path) + ".ralbevia-tmp-*")
            .Select(x => x.EndsWith(".owner", StringComparison.Ordinal)
                ? x[..^6] : x)
            .Distinct()
            .ToArray())
        {
            FileStream owner;
            try
            {
                owner = new FileStream(temp + ".owner", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) { continue; }
            // The temp is deleted while the owner is still held, so no other process can claim it
            // in between. The marker itself is deleted after the handle closes.
            using (owner)
            {
                File.Delete(temp);
            }
            File.Delete(temp + ".owner");
        }
    }

    /// <summary>
    /// Checks the budget against the files on disk and returns a Lease naming a registered wrapper
    /// VFS. The init lock taken here stays open inside the Lease, so a second Acquire for the same
    /// path waits up to two seconds and then fails with IOException. A manifest created by this
    /// call is removed on failure, or at Dispose unless Complete was called.
    /// </summary>
    internal static Lease Acquire(
        string path,
        QueueStorageBudget budget)
    {
        // Only x64 Linux or Windows is accepted, because the pointer offsets used below assume
        // 8-byte pointers.
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64
            || (!OperatingSystem.IsLinux()
                && !OperatingSystem.IsWindows()))
        {
            throw new ContractException("queue_vfs_platform");
        }
        // On Windows the path is upper-cased so the hashed name, the lock files and the Owns
        // comparisons agree whatever casing the caller used.
        path = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
            path = path.ToUpperInvariant();
        FileStream gate = LockFile(path + ".ralbevia-quota-init");
        string manifest = path + ".ralbevia-quota-budget";
        bool created = false;
        try
        {
            string json = JsonSerializer.Serialize(budget);
            // An existing manifest must match the serialized budget exactly. A manifest over 1024
            // bytes is refused before it is read.
            if (File.Exists(manifest))
            {
                if (new FileInfo(manifest).Length > 1024
                    || File.ReadAllText(manifest) != json)
                {
                    throw new ContractException("queue_storage_configuration");
                }
            }
            else
            {
                // On first use of a budget, the existing files plus twice the manifest's UTF-8
                // size must fit MaxBytes, and any existing -shm must fit its reserve. Otherwise
                // the database is refused.
                if (BudgetedBytes(path, budget)
                        + checked(2L * System.Text.Encoding.UTF8.GetByteCount(json))
                    > budget.MaxBytes
                    || Size(path + "-shm") > ShmReserve(budget))
                    throw new ContractException("queue_storage_legacy_large");
                // The manifest is written to a unique temp with write-through, flushed to disk,
                // then moved into place, so readers see either no manifest or the full JSON. The
                // finally removes the temp if the move did not happen.
                string temp = manifest + "." + Guid.NewGuid().ToString("N");
                try
                {
                    using (FileStream stream = new(temp, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None, 4096,
                        FileOptions.WriteThrough))
                    {
                        stream.Write(System.Text.Encoding.UTF8.GetBytes(json));
                        stream.Flush(true);
                    }
                    File.Move(temp, manifest);
                    created = true;
                }
                finally
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
            // Repeats the shm check for the existing-manifest path, which skipped the check above.
            if (Size(path + "-shm") > ShmReserve(budget))
                throw new ContractException("queue_storage_legacy_large");
            CleanAbandonedTemps(path);
            // The VFS name hashes the normalized path together with the budget JSON. The same pair
            // reuses one registration, and a different budget gets its own.
            string name = "ralbevia-queue-" + Convert.ToHexStringLower(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(
                        path + "\n" + json)));
            lock (RegistrationGate)
            {
                if (!Groups.ContainsKey(name))
                {
                    Batteries_V2.Init();
                    // The wrapper is built from the default VFS, which must be a version 3 unix or
                    // win32 VFS whose file size leaves room for the header.
                    nint parent = sqlite3_vfs_find(0);
                    Vfs original = Marshal.PtrToStructure<Vfs>(parent);
                    string parentName = Marshal.PtrToStringUTF8(original.Name)!;
                    bool platform = original.Version == 3
                        && (parentName == "unix"
                            || parentName == "win32");
                    if (!platform || original.FileBytes < 8
                        || original.FileBytes > 65536)
                    {
                        throw new ContractException("queue_vfs_provider");
                    }
                    EnsureIo();
                    var group = new Group(path, budget, parent, original);
                    // Starts from a copy of the parent table, so fields that are not replaced,
                    // such as MaxPath and App, carry over.
                    Vfs methods = original;
                    methods.Next = 0;
                    methods.Name = Marshal.StringToCoTaskMemUTF8(name);
                    // SQLite allocates FileBytes for each open file, so the header is added in
                    // front of the parent's space.
                    methods.FileBytes = checked(original.FileBytes + HeaderBytes);
                    methods.Open = Pin<OpenFn>(Open);
                    methods.Delete = Pin<DeleteFn>(Delete);
                    // Pass-through methods put the parent VFS pointer in place of the wrapper's.
                    // On an exception, Randomness, Sleep and GetLastError report 0 and the others
                    // report IoError.
                    methods.Access = Pin<AccessFn>((v, n, f, r) => Safe(
                            () => Fn<AccessFn>(original.Access)(parent, n, f, r)));
                    methods.FullPath = Pin<FullPathFn>((v, n, l, o) => Safe(
                            () => Fn<FullPathFn>(original.FullPath)(parent, n, l, o)));
                    methods.Randomness = Pin<RandomFn>((v, n, o) => Safe(
                            () => Fn<RandomFn>(original.Randomness)(parent, n, o), 0));
                    methods.Sleep = Pin<SleepFn>((v, n) => Safe(
                            () => Fn<SleepFn>(original.Sleep)(parent, n), 0));
                    methods.CurrentTime = Pin<TimeFn>((v, o) => Safe(
                            () => Fn<TimeFn>(original.CurrentTime)(parent, o)));
                    methods.CurrentTime64 = Pin<TimeFn>((v, o) => Safe(
                            () => Fn<TimeFn>(original.CurrentTime64)(parent, o)));
                    methods.GetLastError = Pin<RandomFn>((v, n, o) => Safe(
                            () => Fn<RandomFn>(original.GetLastError)(parent, n, o), 0));
                    // Extension loading and system-call overrides are switched off. When it has a
                    // buffer, DlError writes a single terminating zero so the message reads as
                    // empty.
                    methods.DlOpen = Pin<Pointer2Fn>((v, n) => 0);
                    methods.DlSym = Pin<Pointer3Fn>((v, h, n) => 0);
                    methods.DlError = Pin<DlErrorFn>((v, n, o) =>
                    {
                        if (n > 0 && o != 0) Marshal.WriteByte(o, 0);
                    });
                    methods.DlClose = Pin<Void2Fn>((v, h) => { });
                    methods.SetSystemCall = Pin<SetCallFn>((v, n, f) => NotFound);
                    methods.GetSystemCall = Pin<Pointer2Fn>((v, n) => 0);
                    methods.NextSystemCall = Pin<Pointer2Fn>((v, n) => 0);
                    // The table goes into unmanaged memory and into ByPointer before registration,
                    // because GroupFor looks up groups by this pointer on each Open and Delete.
                    group.Pointer = Marshal.AllocHGlobal(Marshal.SizeOf<Vfs>());
                    Marshal.StructureToPtr(methods, group.Pointer, false);
                    ByPointer.Add(group.Pointer, group);
                    if (sqlite3_vfs_register(group.Pointer, 0) != Ok)
                        throw new ContractException("queue_vfs_register");
                    Groups.Add(name, group);
                }
            }
            return new Lease(name, gate, manifest, created);
        }
        catch
        {
            try { if (created) File.Delete(manifest); }
            finally { gate.Dispose(); }
            throw;
        }
    }

    /// <summary>
    /// Reads the GCHandle that Open stored at offset IntPtr.Size of the wrapper file.
    /// </summary>
    private static FileState State(nint file) =>
        (FileState)GCHandle.FromIntPtr(Marshal.ReadIntPtr(file, IntPtr.Size)).Target!;
    private static Group GroupFor(nint vfs)
    {
        lock (RegistrationGate) return ByPointer[vfs];
    }

    /// <summary>
    /// A null name throws, and the enclosing Safe turns that into its failure code.
    /// </summary>
    private static string Name(nint name) => Path.GetFullPath(
        Marshal.PtrToStringUTF8(name) ?? throw new IOException());

    /// <summary>
    /// Turns any exception into a SQLite code, since exceptions must not escape into native
    /// callers.
    /// </summary>
    private static int Safe(Func<int> action, int failure = IoError)
    {
        try { return action(); }
        catch { return failure; }
    }
    private static T Fn<T>(nint pointer) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(pointer);
    /// <summary>
    /// Roots keeps each delegate reachable, so its function pointer stays valid while SQLite can
    /// call it.
    /// </summary>
    private static nint Pin<T>(T callback) where T : Delegate
    {
        Roots.Add(callback);
        return Marshal.GetFunctionPointerForDelegate(callback);
    }

    /// <summary>
    /// Opens a file through the parent VFS into the space after the header. Unnamed files and temp,
    /// transient, temp-journal and subjournal opens get a fresh ".ralbevia-tmp-" name beside the
    /// database, so the budget measures them. Any other name must be one the group owns.
    /// </summary>
    private static int Open(nint vfs, nint name, nint file, int flags, nint output) =>
        Safe(() =>
        {
            // With the methods pointer set to zero, a failed open leaves SQLite nothing to close.
            Marshal.WriteIntPtr(file, 0);
            Group group = GroupFor(vfs);
            nint owned = 0;
            string? uniqueName = null;
            FileStream? tempOwner = null;
            if (name == 0
                || (flags & (SQLITE_OPEN_TEMP_DB | SQLITE_OPEN_TRANSIENT_DB
                    | SQLITE_OPEN_TEMP_JOURNAL | SQLITE_OPEN_SUBJOURNAL)) != 0)
            {
                uniqueName = group.Path + ".ralbevia-tmp-"
                    + Guid.NewGuid().ToString("N");
                owned = sqlite3_create_filename(uniqueName,
                    uniqueName + "-journal", uniqueName + "-wal", 0, 0);
                if (owned == 0) return CannotOpen;
                name = owned;
                flags |= SQLITE_OPEN_DELETEONCLOSE;
            }
            else
            {
                uniqueName = Name(name);
                if (OperatingSystem.IsWindows())
                    uniqueName = uniqueName.ToUpperInvariant();
                if (!group.Owns(uniqueName)) return CannotOpen;
            }
            // The parent never deletes a temp on close. Instead the wrapper's Close removes it,
            // together with its .owner marker, under the quota lock.
            if (owned != 0) flags &= ~SQLITE_OPEN_DELETEONCLOSE;
            nint originalFile = file + HeaderBytes;
            Marshal.WriteIntPtr(originalFile, 0);
            int result;
            // The owner marker is created and the temp opened while the monitor and quota lock are
            // held, so CleanAbandonedTemps never finds a temp whose owner is not held. CreateNew
            // fails if the marker already exists.
            if (owned != 0)
            {
                object gate = group.Sync;
                bool taken = false;
                try
                {
                    Monitor.Enter(gate, ref taken);
                    using FileStream open = LockFile(group.Path + ".ralbevia-quota-lock");
                    tempOwner = new FileStream(uniqueName + ".owner",
                        FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                    result = Fn<OpenFn>(group.Original.Open)(group.Parent, name, originalFile, flags, output);
                }
                finally { if (taken) Monitor.Exit(gate); }
            }
            else
            {
                result = Fn<OpenFn>(group.Original.Open)(group.Parent, name, originalFile, flags, output);
            }
            nint originalFilePointer = Marshal.ReadIntPtr(originalFile);
            // On failure, a parent file that set its methods pointer is closed through its xClose,
            // read at offset IntPtr.Size of its table. A failure that still reports Ok is turned
            // into CannotOpen.
            if (result != Ok || originalFilePointer == 0)
            {
                if (originalFilePointer != 0)
                {
                    nint methodsPointer = Marshal.ReadIntPtr(originalFilePointer, IntPtr.Size);
                    Fn<OneFn>(methodsPointer)(originalFile);
                }
                if (owned != 0) { sqlite3_free_filename(owned); tempOwner?.Dispose(); }
                return result == Ok ? CannotOpen : result;
            }
            var original = Marshal.PtrToStructure<Io>(originalFilePointer);
            // Only io table versions 1 to 3 are accepted; a file with any other version is closed
            // and refused.
            if (!(original.Version >= 1 && original.Version <= 3))
            {
                Fn<OneFn>(original.Close)(originalFile);
                if (owned != 0) { sqlite3_free_filename(owned); tempOwner?.Dispose(); }
                return CannotOpen;
            }
            // The handle is written before the io pointer, so SQLite sees the file as open only
            // once State can resolve it.
            var state = new FileState(group, uniqueName!, originalFile, original, owned, tempOwner);
            var handle = GCHandle.Alloc(state);
            Marshal.WriteIntPtr(file, IntPtr.Size, GCHandle.ToIntPtr(handle));
            Marshal.WriteIntPtr(file, ioPointer);
            return Ok;
        }, CannotOpen);

    /// <summary>
    /// Deletes only files the group owns, under both locks so that Grow never measures during a
    /// deletion.
    /// </summary>
    private static int Delete(nint vfs, nint name, int sync) =>
        Safe(() =>
        {
            Group group = GroupFor(vfs);
            string value = Name(name);
            if (OperatingSystem.IsWindows()) value = value.ToUpperInvariant();
            if (!group.Owns(value)) return CannotOpen;
            lock (group.Sync)
            {
                using FileStream gate = LockFile(group.Path + ".ralbevia-quota-lock");
                return Fn<DeleteFn>(group.Original.Delete)(group.Parent, name, sync);
            }
        }, IoError);

    /// <summary>
    /// Builds the single io table that every wrapper file points at. Each entry resolves the
    /// FileState from the file and calls the matching method of the parent's table with the
    /// parent's file pointer.
    /// </summary>
    private static void EnsureIo()
    {
        if (ioPointer != 0) return;
        var methods = new Io { Version = 3 };
        // The finally frees the filename, the owner handle and the GCHandle and clears the methods
        // pointer even when the parent's close fails. Only a successful close of a temp deletes
        // the temp and its marker.
        methods.Close = Pin<OneFn>(f => Safe(() =>
        {
            FileState state = State(f);
            int result;
            try
            {
                result = Fn<OneFn>(state.Methods.Close)(state.Original);
                if (result == Ok && state.OwnedName != 0)
                {
                    lock (state.Group.Sync)
                    {
                        using FileStream gate = LockFile(
                            state.Group.Path + ".ralbevia-quota-lock");
                        File.Delete(state.Path);
                        state.TempOwner?.Dispose();
                        File.Delete(state.Path + ".owner");
                    }
                }
            }
            finally
            {
                state.TempOwner?.Dispose();
                if (state.OwnedName != 0) sqlite3_free_filename(state.OwnedName);
                GCHandle.FromIntPtr(Marshal.ReadIntPtr(f, IntPtr.Size)).Free();
                Marshal.WriteIntPtr(f, 0);
            }
            return result;
        }));
        methods.Read = Pin<ReadWriteFn>((f, b, n, o) => Safe(() =>
        {
            FileState state = State(f);
            return Fn<ReadWriteFn>(state.Methods.Read)(state.Original, b, n, o);
        }));
        // Negative lengths or offsets are refused. The target size is offset plus length, so a
        // 4096-byte write at offset 8192 asks Grow for 12,288 bytes.
        methods.Write = Pin<ReadWriteFn>((f, b, n, o) => Safe(() =>
        {
            if (n < 0 || o < 0) return IoError;
            FileState state = State(f);
            return state.Group.Grow(state.Path, checked(o + n), () =>
            {
                int result = Fn<ReadWriteFn>(state.Methods.Write)(state.Original, b, n, o);
                if (result == Ok) AfterWriteForTesting?.Invoke(state.Path);
                return result;
            });
        }));
        // Truncate also goes through Grow. A shrinking target passes the budget check, and a
        // negative one gets IoError.
        methods.Truncate = Pin<TruncateFn>((f, n) => Safe(() =>
        {
            FileState state = State(f);
            return state.Group.Grow(state.Path, n, () =>
                Fn<TruncateFn>(state.Methods.Truncate)(state.Original, n));
        }));
        methods.Sync = Pin<IntFn>((f, n) => Safe(() =>
        {
            FileState state = State(f);
            return Fn<IntFn>(state.Methods.Sync)(state.Original, n);
        }));
        methods.FileSize = Pin<OutFn>((f, o) => Safe(() =>
        {
            FileState state = State(f);
            return Fn<OutFn>(state.Methods.FileSize)(state.Original, o);
        }));
        methods.Lock = Pin<IntFn>((f, n) => Safe(() =>
        {
            FileState state = State(f);
            return Fn<IntFn>(state.Methods.Lock)(state.Original, n);
        }));
        methods.Unlock = Pin<IntFn>((f, n) => Safe(() =>
        {
            FileState state = State(f);
            return Fn<IntFn>(state.Methods.Unlock)(state.Original, n);
        }));
        methods.CheckReserved = Pin<OutFn>((f, o) => Safe(() =>
        {
            FileState state = State(f);
            return Fn<OutFn>(state.Methods.CheckReserved)(state.Original, o);
        }));
        // File controls that ask for the VFS or the file return the wrapper's own pointers. Size
        // hints, chunk sizes and batch atomic writes get NotFound, so growth only comes through
        // Write and Truncate. The mmap size is forced to 0.
        methods.FileControl = Pin<ControlFn>((f, op, a) => Safe(() =>
        {
            FileState state = State(f);
            switch (op)
            {
                case SQLITE_FCNTL_VFS_POINTER:
                    Marshal.WriteIntPtr(a, state.Group.Pointer);
                    return Ok;
                case SQLITE_FCNTL_FILE_POINTER:
                    Marshal.WriteIntPtr(a, f);
                    return Ok;
                case SQLITE_FCNTL_SIZE_HINT:
                case SQLITE_FCNTL_CHUNK_SIZE:
                case SQLITE_FCNTL_BEGIN_ATOMIC_WRITE:
                case SQLITE_FCNTL_COMMIT_ATOMIC_WRITE:
                case SQLITE_FCNTL_ROLLBACK_ATOMIC_WRITE:
                    return NotFound;
                case SQLITE_FCNTL_MMAP_SIZE:
                    Marshal.WriteInt64(a, 0);
                    return Ok;
                default:
                    return Fn<ControlFn>(state.Methods.FileControl)(
                        state.Original, op, a);
            }
        }));
        // On error the sector size falls back to 512.
        methods.SectorSize = Pin<OneFn>(f => Safe(() =>
        {
            FileState state = State(f);
            return Fn<OneFn>(state.Methods.SectorSize)(state.Original);
        }, 512));
        // The batch atomic capability is masked off to match the refused atomic-write file
        // controls.
        methods.Characteristics = Pin<OneFn>(f => Safe(() =>
        {
            FileState state = State(f);
            return Fn<OneFn>(state.Methods.Characteristics)(state.Original) &
                ~SQLITE_IOCAP_BATCH_ATOMIC;
        }, 0));
        // Only 32768-byte regions are mapped, and region p plus 65536 bytes must fit the shm
        // reserve. With a reserve of 1,638,400, region 47 needs 48*32768 + 65536 = 1,638,400 and
        // is allowed, while region 48 needs 1,671,168 and gets Full. Parent tables below version 2
        // have no shm support and get IoError.
        methods.ShmMap = Pin<ShmMapFn>((f, p, n, e, o) => Safe(() =>
        {
            FileState state = State(f);
            Marshal.WriteIntPtr(o, 0);
            if (p < 0 || n != 32768
                || checked((p + 1L) * n + 65536L)
                    > ShmReserve(state.Group.Budget))
                return Full;
            if (state.Methods.Version < 2 || state.Methods.ShmMap == 0)
                return IoError;
            return Fn<ShmMapFn>(state.Methods.ShmMap)(
                state.Original, p, n, e, o);
        }));
        methods.ShmLock = Pin<ShmLockFn>((f, o, n, flags) => Safe(() =>
        {
            FileState state = State(f);
            return Fn<ShmLockFn>(state.Methods.ShmLock)(state.Original, o, n, flags);
        }));
        // ShmBarrier has no return value to report an error through, so any exception ends the
        // process.
        methods.ShmBarrier = Pin<VoidFn>(f =>
        {
            try
            {
                FileState state = State(f);
                Fn<VoidFn>(state.Methods.ShmBarrier)(state.Original);
            }
            catch { Environment.FailFast("queue_vfs_barrier"); }
        });
        methods.ShmUnmap = Pin<IntFn>((f, n) => Safe(() =>
        {
            FileState state = State(f);
            return Fn<IntFn>(state.Methods.ShmUnmap)(state.Original, n);
        }));
        // Fetch always hands back a null pointer, so SQLite reads pages through Read instead of
        // memory-mapped access.
        methods.Fetch = Pin<FetchFn>((f, o, n, p) => Safe(() =>
        {
            Marshal.WriteIntPtr(p, 0);
            return Ok;
        }));
        methods.Unfetch = Pin<UnfetchFn>((f, o, p) => Ok);
        // Allocated once and kept for the life of the process.
        ioPointer = Marshal.AllocHGlobal(Marshal.SizeOf<Io>());
        Marshal.StructureToPtr(methods, ioPointer, false);
    }

    /// <summary>
    /// Owns the init lock taken by Acquire and the undo for a newly written manifest.
    /// </summary>
    internal sealed class Lease : IDisposable
    {
        private string name;
        private FileStream gate;
        private string manifest;
        private bool created;
        private bool complete;
        public Lease(string name, FileStream gate, string manifest,
            bool created)
        {
            this.name = name;
            this.gate = gate;
            this.manifest = manifest;
            this.created = created;
        }
        internal string Name => name;
        /// <summary>
        /// Marks setup as done, so Dispose keeps a manifest this lease created.
        /// </summary>
        internal void Complete() => complete = true;
        public void Dispose()
        {
            try
            {
                if (created && !complete)
                    File.Delete(manifest);
            }
            finally { gate.Dispose(); }
        }
    }

    /// <summary>
    /// One registered wrapper VFS: the normalized database path, its budget, the parent VFS and a
    /// copy of the parent's method table. Sync pairs with the quota lock file, so threads in this
    /// process and other processes take turns at size checks, temp creation and deletes.
    /// </summary>
    private sealed class Group
    {
        internal readonly string Path;
        internal readonly QueueStorageBudget Budget;
        internal readonly nint Parent;
        internal readonly Vfs Original;
        internal readonly object Sync;
        internal nint Pointer;
        public Group(string path, QueueStorageBudget budget,
            nint parent, Vfs original)
        {
            Path = path;
            Budget = budget;
            Parent = parent;
            Original = original;
            Sync = new object();
        }
        /// <summary>
        /// Accepts the database, its -wal, -journal and -shm files, and any temp file created by
        /// Open. Comparison is ordinal on Linux and case-insensitive on Windows.
        /// </summary>
        internal bool Owns(string file)
        {
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return file.Equals(Path, comparison) ||
                file.Equals(Path + "-wal", comparison) ||
                file.Equals(Path + "-journal", comparison) ||
                file.Equals(Path + "-shm", comparison) ||
                file.StartsWith(Path + ".ralbevia-tmp-", comparison);
        }
        /// <summary>
        /// Runs write only if growing file to target keeps within the budget; shrinking or
        /// same-size requests skip the check. For the -wal file the target is counted a second
        /// time. Example: MaxBytes 10,000,000, budgeted 6,000,000, WAL growing from 900,000 to
        /// 1,000,000 gives 6,000,000 + 100,000 + 1,000,000 = 7,100,000, so the write proceeds.
        /// </summary>
        internal int Grow(string file, long target, Func<int> write)
        {
            if (target < 0) return IoError;
            lock (Sync)
            {
                using FileStream gate = LockFile(Path + ".ralbevia-quota-lock");
                long current = QueueQuotaVfs.Size(file);
                long writeReserve = file.Equals(
                    Path + "-wal",
                    OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal) ? target : 0;
                if (target > current
                    && checked(QueueQuotaVfs.BudgetedBytes(Path, Budget)
                            + target - current + writeReserve)
                        > Budget.MaxBytes)
                    return Full;
                return write();
            }
        }
    }
    /// <summary>
    /// Data for one open file: Original points at the parent's sqlite3_file inside the wrapper
    /// buffer, and Methods is a copy of the parent's io table. OwnedName and TempOwner are set only
    /// for temp files.
    /// </summary>
    private sealed record FileState(
        Group Group,
        string Path,
        nint Original,
        Io Methods,
        nint OwnedName,
        FileStream? TempOwner);

    /// <summary>
    /// Field order follows sqlite3_vfs version 3, with the int version, file size and max path
    /// ahead of the pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Vfs
    {
        public int Version; public int FileBytes; public int MaxPath;
        public nint Next; public nint Name; public nint App;
        public nint Open,Delete,Access,FullPath; public nint DlOpen,DlError,DlSym,DlClose;
        public nint Randomness,Sleep,CurrentTime,GetLastError,CurrentTime64;
        public nint SetSystemCall,GetSystemCall,NextSystemCall;
    }
    /// <summary>
    /// Field order follows sqlite3_io_methods version 3. On x64, Close lands at offset 8 after the
    /// padded Version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Io
    {
        public int Version;
        public nint Close,Read,Write,Truncate,Sync,FileSize,Lock,Unlock,CheckReserved;
        public nint FileControl,SectorSize,Characteristics,ShmMap,ShmLock,ShmBarrier,ShmUnmap,Fetch;
        public nint Unfetch;
    }
    /// <summary>
    /// Guards Groups, ByPointer and the one-time EnsureIo.
    /// </summary>
    private static readonly object RegistrationGate = new();
    private static readonly Dictionary<string, Group> Groups = new(StringComparer.Ordinal);
    private static readonly Dictionary<nint, Group> ByPointer = new();
    private static readonly List<Delegate> Roots = new();
    /// <summary>
    /// Cdecl delegate shapes for the native VFS and io callbacks; each must match the SQLite
    /// signature of the slot it fills.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int OpenFn(nint v,nint n,nint f,int flags,nint o);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int DeleteFn(nint v,nint n,int sync);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int AccessFn(nint v,nint n,int flags,nint o);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int FullPathFn(nint v,nint n,int len,nint o);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate nint Pointer2Fn(nint v,nint n);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate nint Pointer3Fn(nint v,nint h,nint n);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate void DlErrorFn(nint v,int n,nint o);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate void Void2Fn(nint v,nint h);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int SetCallFn(nint v,nint n,nint f);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int RandomFn(nint v,int n,nint o);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int SleepFn(nint v,int n);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int TimeFn(nint v,nint o);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int OneFn(nint f);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int ReadWriteFn(nint f,nint b,int n,long o);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int TruncateFn(nint f,long n);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int IntFn(nint f,int n);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int OutFn(nint f,nint o);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int ControlFn(nint f,int op,nint a);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int ShmMapFn(nint f,int p,int n,int e,nint o);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int ShmLockFn(nint f,int o,int n,int flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate void VoidFn(nint f);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int FetchFn(nint f,long o,int n,nint p);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int UnfetchFn(nint f,long o,nint p);
}
