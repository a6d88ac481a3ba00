using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Ralbevia.Foundation;

public static class QueueMemorySnapshot
{
    /// <summary>
    /// Validates the scope and the 32-byte key, materialises the inputs in memory, then returns
    /// whatever QueueSnapshotScope.Inspect observes on the in-memory connection.
    /// </summary>
    public static QueueSnapshotScopeObservation Inspect(
        IReadOnlyDictionary<string, Action<Stream>> inputs,
        byte[] key,
        SourceScope scope,
        CancellationToken cancellationToken = default)
    {
        scope.Validate();
        // The key length is checked before any input action runs or any native VFS is registered,
        // so a bad key costs nothing.
        if (key.Length != 32) throw new ContractException("queue_memory_key");
        cancellationToken.ThrowIfCancellationRequested();
        // The using declarations dispose in reverse order, so the connection closes before the
        // VFS; the other order would make MemoryVfs.Dispose throw because handles would still be
        // open.
        using var vfs = new MemoryVfs(inputs, cancellationToken);
        // DataSource must be exactly "queue.db", because PathName rejects every other name.
        // Pooling is off so disposing the connection really closes its native files before the VFS
        // is torn down.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = "queue.db",
            Vfs = vfs.Name,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            // query_only makes SQLite refuse statements that change the database even though the
            // mode is ReadWrite. temp_store keeps temporary tables in memory, and
            // trusted_schema=OFF limits what functions schema objects may call.
            command.CommandText = "PRAGMA temp_store=MEMORY;PRAGMA trusted_schema=OFF;PRAGMA query_only=ON;";
            command.ExecuteNonQuery();
        }
        return QueueSnapshotScope.Inspect(connection, key, scope, cancellationToken);
    }

    private sealed class MemoryVfs : IDisposable
    {
        /// <summary>
        /// These are the standard SQLite result codes the callbacks return: OK, IOERR, NOTFOUND,
        /// FULL, CANTOPEN and IOERR_SHORT_READ.
        /// </summary>
        private const int Ok = 0, IoError = 10, NotFound = 12, Full = 13, CannotOpen = 14, ShortRead = 522;
        /// <summary>
        /// 2L &lt;&lt; 30 is 2 GiB, the largest offset or length any RamFile accepts.
        /// </summary>
        private const long MaxFile = 2L << 30;
        /// <summary>
        /// 8 GiB is the total budget for RamFile pages plus shared-memory regions, enforced by
        /// Reserve.
        /// </summary>
        private const long MaxMemory = 8L << 30;
        /// <summary>
        /// Maps the three allowed file names to their contents; Delete removes entries here, but
        /// the files remain in all.
        /// </summary>
        private readonly Dictionary<string, RamFile> names = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the native sqlite3_file pointer SQLite passes to every io method; an entry
        /// exists only between a successful Open and Close.
        /// </summary>
        private readonly Dictionary<IntPtr, RamFile> handles = [];
        /// <summary>
        /// Every RamFile ever created, including anonymous temp files and deleted names, so Dispose
        /// can zero and release all of them.
        /// </summary>
        private readonly List<RamFile> all = [];
        /// <summary>
        /// Shared-memory regions keyed only by region index, not by file handle.
        /// </summary>
        private readonly Dictionary<int, (IntPtr Pointer, int Length)> shm = [];
        /// <summary>
        /// Keeps every delegate reachable while native code holds its function pointer, so the GC
        /// cannot collect a live callback.
        /// </summary>
        private readonly List<Delegate> roots = [];
        private readonly CancellationToken cancellation;
        private long allocated;
        private IntPtr vfs, io, name;
        private bool registered, disposed, mainOpened;
        internal string Name { get; } = "ralbevia-memory-" + Guid.NewGuid().ToString("N");

        internal MemoryVfs(IReadOnlyDictionary<string, Action<Stream>> inputs, CancellationToken cancellation)
        {
            this.cancellation = cancellation;
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
                (!OperatingSystem.IsLinux() && !OperatingSystem.IsWindows()))
                throw new ContractException("queue_memory_platform");
            // Inputs must include the main database and may add only its WAL or journal; any other
            // key is rejected before any stream is created.
            if (!inputs.ContainsKey("queue.db") || inputs.Keys.Any(k =>
                    k != "queue.db" && k != "queue.db-wal" && k != "queue.db-journal"))
                throw new ContractException("queue_memory_inputs");
            try
            {
                foreach (var input in inputs)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var file = New();
                    names.Add(input.Key, file);
                    // Each input action fills its file by writing to it; the position is then
                    // rewound, although every VFS read sets its own offset anyway.
                    input.Value(file);
                    file.Position = 0;
                }
                // Initialises the SQLitePCL native provider before sqlite3_vfs_register is called
                // into the e_sqlite3 library.
                Batteries_V2.Init();
                // Version 2 io methods include the shared-memory slots but not the fetch slots,
                // which stay zero. Locks and sync succeed as no-ops, and CheckReserved always
                // reports no reserved lock. FileControl answers NOTFOUND so SQLite treats every
                // opcode as unhandled.
                var methods = new Io
                {
                    Version = 2,
                    Close = Pin(new OneFn(Close)),
                    Read = Pin(new ReadWriteFn(Read)),
                    Write = Pin(new ReadWriteFn(Write)),
                    Truncate = Pin(new TruncateFn(Truncate)),
                    Sync = Pin(new IntFn((_, _) => Ok)),
                    FileSize = Pin(new OutFn(FileSize)),
                    Lock = Pin(new IntFn((_, _) => Ok)),
                    Unlock = Pin(new IntFn((_, _) => Ok)),
                    CheckReserved = Pin(new OutFn((_, output) => Safe(() => { Marshal.WriteInt32(output, 0); return Ok; }))),
                    FileControl = Pin(new ControlFn((_, _, _) => NotFound)),
                    SectorSize = Pin(new OneFn(_ => 4096)),
                    Characteristics = Pin(new OneFn(_ => 0)),
                    ShmMap = Pin(new ShmMapFn(ShmMap)),
                    ShmLock = Pin(new ShmLockFn((_, _, _, _) => Ok)),
                    ShmBarrier = Pin(new VoidFn(_ => Thread.MemoryBarrier())),
                    ShmUnmap = Pin(new IntFn((_, _) => Ok)),
                };
                io = Marshal.AllocHGlobal(Marshal.SizeOf<Io>());
                Marshal.StructureToPtr(methods, io, false);
                // FileBytes is IntPtr.Size because the only part of sqlite3_file this VFS uses is
                // its leading methods pointer, which Open fills in.
                var v = new Vfs { Version = 2, FileBytes = IntPtr.Size, MaxPath = 256 };
                name = Marshal.StringToCoTaskMemUTF8(Name);
                v.Name = name;
                v.Open = Pin(new OpenFn(OpenFile));
                // Deleting the main database fails with IoError; a WAL or journal name is dropped
                // from names, so a later Access reports it missing.
                v.Delete = Pin(new DeleteFn((_, path, _) => Safe(() =>
                {
                    var file = PathName(path);
                    if (file == "queue.db") return IoError;
                    names.Remove(file);
                    return Ok;
                })));
                v.Access = Pin(new AccessFn((_, path, _, output) => Safe(() => { Marshal.WriteInt32(output, names.ContainsKey(PathName(path)) ? 1 : 0); return Ok; })));
                v.FullPath = Pin(new FullPathFn(FullPath));
                // Dynamic loading is stubbed: open and symbol lookup return null, and the error
                // text is an empty string.
                v.DlOpen = Pin(new Pointer2Fn((_, _) => IntPtr.Zero));
                v.DlSym = Pin(new Pointer3Fn((_, _, _) => IntPtr.Zero));
                v.DlClose = Pin(new Void2Fn((_, _) => { }));
                v.DlError = Pin(new DlErrorFn((_, n, output) => { if (n > 0) Marshal.WriteByte(output, 0); }));
                v.Randomness = Pin(new RandomFn(Random));
                // Sleeps in milliseconds, capped at 100 ms, and reports the microseconds slept,
                // capped to match; for example, a request for 250000 µs sleeps 100 ms and returns
                // 100000.
                v.Sleep = Pin(new SleepFn((_, microseconds) => { Thread.Sleep(Math.Clamp(microseconds / 1000, 0, 100)); return Math.Clamp(microseconds, 0, 100_000); }));
                v.CurrentTime = Pin(new TimeFn(Time));
                v.CurrentTime64 = Pin(new TimeFn(Time64));
                v.GetLastError = Pin(new RandomFn((_, n, output) => { if (n > 0) Marshal.WriteByte(output, 0); return 0; }));
                vfs = Marshal.AllocHGlobal(Marshal.SizeOf<Vfs>());
                Marshal.StructureToPtr(v, vfs, false);
                // makeDefault is 0, so only connections that name this VFS explicitly use it.
                if (sqlite3_vfs_register(vfs, 0) != Ok) throw new ContractException("queue_memory_register");
                registered = true;
            }
            catch
            {
                // Dispose releases whatever was allocated before the failure; handles is still
                // empty here, so it cannot throw for open files.
                Dispose();
                throw;
            }
        }

        private RamFile New()
        {
            var file = new RamFile(this);
            all.Add(file);
            return file;
        }

        /// <summary>
        /// The check is written as allocated &gt; MaxMemory - bytes so it cannot overflow. With 8
        /// GiB already reserved, another 65536-byte page throws ContractException, which Safe turns
        /// into SQLITE_FULL.
        /// </summary>
        private void Reserve(long bytes)
        {
            if (bytes < 0 || allocated > MaxMemory - bytes) throw new ContractException("queue_memory_bound");
            allocated += bytes;
        }

        private IntPtr Pin<T>(T callback) where T : Delegate
        {
            roots.Add(callback);
            return Marshal.GetFunctionPointerForDelegate(callback);
        }

        /// <summary>
        /// Callbacks return result codes so exceptions never escape into native SQLite frames.
        /// Cancellation is checked first; its OperationCanceledException falls to the general catch
        /// and returns failure, while ContractException (budget exceeded or unknown path) returns
        /// Full.
        /// </summary>
        private int Safe(Func<int> call, int failure = IoError)
        {
            try { cancellation.ThrowIfCancellationRequested(); return call(); }
            catch (ContractException) { return Full; }
            catch { return failure; }
        }

        /// <summary>
        /// Accepts only the three exact names and throws for anything else, which callers wrapped
        /// in Safe report as Full.
        /// </summary>
        private static string PathName(IntPtr n) =>
            Marshal.PtrToStringUTF8(n) is ("queue.db" or "queue.db-wal" or "queue.db-journal") and var path
                ? path : throw new ContractException("queue_memory_path");

        private int OpenFile(IntPtr v, IntPtr n, IntPtr f, int flags, IntPtr output) =>
            Safe(() => Open(n, f, flags, output));

        private int Open(IntPtr n, IntPtr f, int flags, IntPtr output)
        {
            // Clears the methods pointer first so that a failed open leaves SQLite no methods to
            // call on this file.
            Marshal.WriteIntPtr(f, IntPtr.Zero);
            RamFile file;
            if (n == IntPtr.Zero)
            {
                // A null name is an anonymous temp file: it is tracked in all but never reachable
                // by name.
                file = New();
            }
            else
            {
                var path = PathName(n);
                if (path == "queue.db")
                {
                    // 256 is SQLITE_OPEN_MAIN_DB; the main database may be opened once per VFS and
                    // only as a main database, so a second open fails with CANTOPEN.
                    if (mainOpened || (flags & 256) == 0) return CannotOpen;
                    mainOpened = true;
                }
                if (!names.TryGetValue(path, out file!))
                {
                    // 4 is SQLITE_OPEN_CREATE; a missing WAL or journal is created empty only when
                    // SQLite asks for creation.
                    if ((flags & 4) == 0) return CannotOpen;
                    file = New();
                    names.Add(path, file);
                }
            }
            // Add throws if the same native pointer is already registered, which Safe reports as
            // IoError with the methods pointer still null.
            handles.Add(f, file);
            Marshal.WriteIntPtr(f, io);
            // The granted flags are echoed back unchanged.
            if (output != IntPtr.Zero) Marshal.WriteInt32(output, flags);
            return Ok;
        }

        private int FullPath(IntPtr v, IntPtr n, int length, IntPtr output) => Safe(() =>
        {
            // Writes the validated name itself, NUL-terminated, as the full path; for example,
            // "queue.db-wal" needs 13 bytes, and a shorter buffer yields CANTOPEN.
            var bytes = Encoding.UTF8.GetBytes(PathName(n) + "\0");
            if (bytes.Length > length) return CannotOpen;
            Marshal.Copy(bytes, 0, output, bytes.Length);
            return Ok;
        });

        private int Close(IntPtr f)
        {
            // Only the handle mapping goes away; the RamFile and its contents stay alive until
            // Dispose, so reopening the same name sees earlier writes.
            return Safe(() => { handles.Remove(f); Marshal.WriteIntPtr(f, IntPtr.Zero); return Ok; });
        }

        private int Read(IntPtr f, IntPtr buffer, int count, long offset) =>
            Safe(() => Transfer(f, buffer, count, offset, false));

        private int Write(IntPtr f, IntPtr buffer, int count, long offset) =>
            Safe(() => Transfer(f, buffer, count, offset, true));

        /// <summary>
        /// Moves data between SQLite's buffer and the RamFile through a staging array of at most 64
        /// KiB. The array is zeroed in finally whether the transfer succeeds or throws.
        /// </summary>
        private int Transfer(IntPtr f, IntPtr buffer, int count, long offset, bool write)
        {
            // The offset > MaxFile - count form rejects ranges ending past 2 GiB without
            // overflowing.
            if (count < 0 || offset < 0 || offset > MaxFile - count) return IoError;
            // An unknown handle throws KeyNotFoundException, which Safe maps to IoError.
            var file = handles[f];
            file.Position = offset;
            var done = 0;
            var bytes = new byte[Math.Min(count, 65536)];
            try
            {
                while (done < count)
                {
                    var chunk = Math.Min(bytes.Length, count - done);
                    if (write) { Marshal.Copy(buffer + done, bytes, 0, chunk); file.Write(bytes, 0, chunk); }
                    else
                    {
                        var read = file.Read(bytes, 0, chunk);
                        // SQLite requires the unread tail to be zero-filled on a short read. For
                        // example, if only 1000 of 4096 bytes exist, bytes 1000 to 4095 are
                        // cleared before copying, the loop below zeroes the rest of the buffer,
                        // and ShortRead is returned.
                        if (read < chunk) Array.Clear(bytes, read, chunk - read);
                        Marshal.Copy(bytes, 0, buffer + done, chunk);
                        if (read < chunk)
                        {
                            done += read;
                            for (var rest = done; rest < count; rest += chunk)
                            {
                                chunk = Math.Min(bytes.Length, count - rest);
                                Array.Clear(bytes);
                                Marshal.Copy(bytes, 0, buffer + rest, chunk);
                            }
                            return ShortRead;
                        }
                    }
                    done += chunk;
                }
                return Ok;
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        }

        /// <summary>
        /// A length beyond 2 GiB throws ContractException inside SetLength and surfaces as Full.
        /// </summary>
        private int Truncate(IntPtr f, long length) => Safe(() => { handles[f].SetLength(length); return Ok; });
        private int FileSize(IntPtr f, IntPtr output) => Safe(() => { Marshal.WriteInt64(output, handles[f].Length); return Ok; });

        /// <summary>
        /// Returns the shared-memory region for a page index in 0 to 2047, each 1 to 65536 bytes,
        /// so regions total at most 128 MiB.
        /// </summary>
        private int Map(int page, int bytes, int extend, IntPtr output)
        {
            Marshal.WriteIntPtr(output, IntPtr.Zero);
            if (page < 0 || page >= 2048 || bytes < 1 || bytes > 65536) return IoError;
            if (!shm.TryGetValue(page, out var map))
            {
                // Without the extend flag a missing region yields a null pointer and Ok, which
                // tells SQLite the region does not exist yet.
                if (extend == 0) return Ok;
                Reserve(bytes);
                var pointer = Marshal.AllocHGlobal(bytes);
                // New regions are zero-filled explicitly, because AllocHGlobal does not clear
                // memory.
                Marshal.Copy(new byte[bytes], 0, pointer, bytes);
                map = (pointer, bytes);
                shm.Add(page, map);
            }
            // Asking for an existing region at a different size is an error rather than a remap.
            if (map.Length != bytes) return IoError;
            Marshal.WriteIntPtr(output, map.Pointer);
            return Ok;
        }

        private int ShmMap(IntPtr f, int page, int bytes, int extend, IntPtr output) =>
            Safe(() => Map(page, bytes, extend, output));

        private int Random(IntPtr v, int n, IntPtr output) => Safe(() =>
        {
            // Requests outside 0 to 1 MiB produce no bytes; the failure value 0 likewise means no
            // randomness was supplied.
            if (n is < 0 or > 1_048_576) return 0;
            var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(n);
            Marshal.Copy(bytes, 0, output, n);
            return n;
        }, 0);

        /// <summary>
        /// Converts Unix milliseconds to a fractional Julian day: 2440587.5 is the Julian day of
        /// the Unix epoch.
        /// </summary>
        private int Time(IntPtr v, IntPtr output) =>
            Safe(() => { Marshal.Copy(new[] { DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() /
                86_400_000.0 + 2440587.5 }, 0, output, 1); return Ok; });
        /// <summary>
        /// Milliseconds since the Julian epoch: 210866760000000 is 2440587.5 days times 86,400,000
        /// ms.
        /// </summary>
        private int Time64(IntPtr v, IntPtr output) =>
            Safe(() => { Marshal.WriteInt64(output, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 210866760000000L); return Ok; });

        public void Dispose()
        {
            // The open-handle check comes before disposed is set, so Dispose can be called again
            // after the connection finally closes.
            if (disposed) return;
            if (handles.Count != 0) throw new InvalidOperationException("queue_memory_connection_live");
            disposed = true;
            if (registered)
            {
                // Unregistering first ensures SQLite no longer references the vfs table before its
                // memory is freed below.
                if (sqlite3_vfs_unregister(vfs) != Ok) throw new InvalidOperationException("queue_memory_unregister");
                registered = false;
            }
            foreach (var file in all) file.Dispose();
            foreach (var map in shm.Values)
            {
                // Shared-memory regions are overwritten with zeros before their memory is freed.
                Marshal.Copy(new byte[map.Length], 0, map.Pointer, map.Length);
                Marshal.FreeHGlobal(map.Pointer);
            }
            if (vfs != 0) Marshal.FreeHGlobal(vfs);
            if (io != 0) Marshal.FreeHGlobal(io);
            if (name != 0) Marshal.FreeCoTaskMem(name);
            // Delegates are released only after unregistering, so no function pointer SQLite may
            // still call has lost its target.
            roots.Clear();
        }

        /// <summary>
        /// A sparse stream of 64 KiB pages created on first write and charged to the owner's
        /// budget. Pages that were never written read back as zeros up to length.
        /// </summary>
        private sealed class RamFile(MemoryVfs owner) : Stream
        {
            private const int Block = 65536;
            private readonly Dictionary<long, byte[]> pages = [];
            private long length, position;
            private bool closed;
            public override bool CanRead => !closed;
            public override bool CanWrite => !closed;
            public override bool CanSeek => !closed;
            public override long Length => length;
            public override long Position
            {
                get => position;
                // Positions beyond 2 GiB are refused here, so Seek and Transfer cannot place a
                // read or write past MaxFile.
                set { if (value is < 0 or > MaxFile) throw new IOException("queue_memory_bound"); position = value; }
            }
            private void Bounds(int n)
            {
                ObjectDisposedException.ThrowIf(closed, this);
                // Every read and write checks cancellation, including the writes made by input
                // actions in the constructor.
                owner.cancellation.ThrowIfCancellationRequested();
                if (n < 0 || position > MaxFile - n) throw new ContractException("queue_memory_bound");
            }
            public override int Read(byte[] b, int offset, int count)
            {
                ArgumentOutOfRangeException.ThrowIfNegative(offset);
                if (offset > b.Length - count) throw new ArgumentException("buffer");
                Bounds(count);
                // Reads stop at length; for example, with length 100, position 80 and count 50,
                // only 20 bytes are returned, and a position past the end returns 0.
                var total = (int)Math.Min(count, Math.Max(0, length - position));
                for (var remaining = total; remaining > 0;)
                {
                    var page = position / Block;
                    var local = (int)(position % Block);
                    // Splits at page boundaries: at position 65530, only 6 bytes come from page 0
                    // before moving to page 1.
                    var chunk = Math.Min(remaining, Block - local);
                    if (pages.TryGetValue(page, out var bytes)) Array.Copy(bytes, local, b, offset, chunk);
                    else Array.Clear(b, offset, chunk);
                    position += chunk; offset += chunk; remaining -= chunk;
                }
                return total;
            }
            public override void Write(byte[] b, int offset, int count)
            {
                ArgumentOutOfRangeException.ThrowIfNegative(offset);
                if (offset > b.Length - count) throw new ArgumentException("buffer");
                Bounds(count);
                while (count > 0)
                {
                    var page = position / Block;
                    var local = (int)(position % Block);
                    var chunk = Math.Min(count, Block - local);
                    if (!pages.TryGetValue(page, out var bytes))
                    {
                        // Budget is reserved before the page is allocated, so exceeding the limit
                        // throws without adding a page.
                        owner.Reserve(Block);
                        bytes = new byte[Block];
                        pages.Add(page, bytes);
                    }
                    Array.Copy(b, offset, bytes, local, chunk);
                    position += chunk; offset += chunk; count -= chunk;
                }
                // Writing past the end extends length; skipped pages stay unallocated and read as
                // zeros.
                length = Math.Max(length, position);
            }
            public override long Seek(long offset, SeekOrigin origin)
            {
                var baseValue = origin switch
                {
                    SeekOrigin.Begin => 0,
                    SeekOrigin.Current => position,
                    SeekOrigin.End => length,
                    _ => throw new ArgumentException("origin"),
                };
                // checked turns an overflowing offset into OverflowException, and the Position
                // setter then enforces the 0 to 2 GiB range.
                Position = checked(baseValue + offset);
                return position;
            }
            public override void SetLength(long value)
            {
                ObjectDisposedException.ThrowIf(closed, this);
                if (value < 0 || value > MaxFile) throw new ContractException("queue_memory_bound");
                // Zeroes and drops every page that starts at or after the new length, returning
                // each page to the budget. For example, with value 70000, pages 2 and above go,
                // and page 1 keeps only its first 4464 bytes.
                foreach (var page in pages.Keys.Where(k => k * Block >= value).ToArray())
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(pages[page]);
                    pages.Remove(page);
                    owner.allocated -= Block;
                }
                // Clearing the tail of the boundary page makes a later regrowth read zeros instead
                // of old data.
                if (value % Block != 0 && pages.TryGetValue(value / Block, out var bytes))
                    Array.Clear(bytes, (int)(value % Block), Block - (int)(value % Block));
                // The position is left unchanged, even if it now lies past the new length.
                length = value;
            }
            public override void Flush() { }
            protected override void Dispose(bool disposing)
            {
                if (closed) return;
                closed = true;
                // Each page is zeroed and its 65536 bytes released from the owner's budget.
                foreach (var bytes in pages.Values)
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
                    owner.allocated -= Block;
                }
                pages.Clear();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Cdecl signatures for the native slots; each delegate passed through Pin must match the C
        /// prototype of the slot it fills.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int OneFn(IntPtr f);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int OutFn(IntPtr f, IntPtr o);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int IntFn(IntPtr f, int n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int TruncateFn(IntPtr f, long n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ReadWriteFn(IntPtr f, IntPtr b, int n, long o);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ControlFn(IntPtr f, int op, IntPtr a);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetCallFn(IntPtr v, IntPtr n, IntPtr f);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int RandomFn(IntPtr v, int n, IntPtr o);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SleepFn(IntPtr v, int n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int TimeFn(IntPtr v, IntPtr o);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FetchFn(IntPtr f, long o, int n, IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int UnfetchFn(IntPtr f, long o, IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int OpenFn(IntPtr v, IntPtr n, IntPtr f, int flags, IntPtr o);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeleteFn(IntPtr v, IntPtr n, int sync);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int AccessFn(IntPtr v, IntPtr n, int flags, IntPtr o);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FullPathFn(IntPtr v, IntPtr n, int len, IntPtr o);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr Pointer2Fn(IntPtr v, IntPtr n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr Pointer3Fn(IntPtr v, IntPtr h, IntPtr n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Void2Fn(IntPtr v, IntPtr h);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void DlErrorFn(IntPtr v, int n, IntPtr o);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ShmMapFn(IntPtr f, int p, int n, int e, IntPtr o);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ShmLockFn(IntPtr f, int o, int n, int flags);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void VoidFn(IntPtr f);

        /// <summary>
        /// Field order mirrors sqlite3_io_methods: the int version, then one function pointer per
        /// method, with the fetch slots left zero.
        /// </summary>
        private struct Io
        {
            public int Version;
            public IntPtr Close, Read, Write, Truncate, Sync, FileSize, Lock, Unlock,
                CheckReserved, FileControl, SectorSize, Characteristics,
                ShmMap, ShmLock, ShmBarrier, ShmUnmap, Fetch, Unfetch;
        }

        /// <summary>
        /// Field order mirrors sqlite3_vfs. Next and App stay zero for SQLite to manage, and the
        /// system-call slots beyond version 2 are left zero.
        /// </summary>
        private struct Vfs
        {
            public int Version, FileBytes, MaxPath;
            public IntPtr Next, Name, App, Open, Delete, Access, FullPath,
                DlOpen, DlError, DlSym, DlClose, Randomness, Sleep,
                CurrentTime, GetLastError, CurrentTime64, SetSystemCall, GetSystemCall, NextSystemCall;
        }

        [DllImport("e_sqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_vfs_find(IntPtr name);
        /// <summary>
        /// Registers or unregisters the unmanaged vfs table in the same e_sqlite3 library that
        /// Batteries_V2 initialises.
        /// </summary>
        [DllImport("e_sqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_vfs_register(IntPtr vfs, int makeDefault);
        [DllImport("e_sqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_vfs_unregister(IntPtr vfs);
    }
}
