/*
 * Connects a managed runtime to save functions exported by a native module that is already loaded
 * in the process, and runs one map session at a time around them. RuntimeService creates a
 * SessionFlow in BeginMap on the thread that constructed it and ends it in MapEnd. Its worker
 * entry points forward to whichever session is currently published. NativeSaveBridge reads the
 * session's AuthorityView before and after each native pump call, discards the result if that
 * authority changed or expired, and parses the ASCII reply into a SaveResult. SaveRevision then
 * accepts only acknowledgements that advance the stored revision by exactly one.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GARVOVEL.IdentityRuntime
{
    /// <summary>
    /// Calls the native save pump under an authority check. It binds the module lazily on the first
    /// pump and allows one pump in flight per instance.
    /// </summary>
    public sealed class NativeSaveBridge : ISaveBridge
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetModuleHandleExW(uint flags, string name, out IntPtr module);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint AbiFn();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint ConfigureFn([MarshalAs(UnmanagedType.LPWStr)] string inputRoot, [MarshalAs(UnmanagedType.LPWStr)] string queueRoot);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint PumpFn(ulong revision, IntPtr output, uint capacity);

        /// <summary>
        /// The ABI export must return exactly this value; any other value aborts binding with
        /// SAVE_ABI before configure runs.
        /// </summary>
        private const uint ABI = 0x4C435301u;
        /// <summary>
        /// Size of the unmanaged reply buffer. A reply length n must be below 192, so that byte n,
        /// which must be the terminator, still lies inside the buffer.
        /// </summary>
        private const uint MetaCap = 192;
        private readonly string inputRoot;
        private readonly string queueRoot;
        private readonly Func<bool, AuthorityView> current;
        private readonly Func<long> now;
        private readonly Action invalidate;
        private readonly object gate = new object();
        /// <summary>
        /// Set only by the internal constructor. When present, its ticket supplies the cancellation
        /// callback and brackets the native call.
        /// </summary>
        private readonly Func<NativeArchiveBridge.OperationTicket> captureOperation;
        private PumpFn pump;
        /// <summary>
        /// Zero or one, switched with Interlocked. A second concurrent Pump gets BUSY instead of
        /// entering native code.
        /// </summary>
        private int running;
        /// <summary>
        /// Shared by the whole process: the first instance that configures the module claims it,
        /// and any other instance then fails binding with SAVE_OWNER.
        /// </summary>
        private static NativeSaveBridge retained;

        public NativeSaveBridge(string codeOwnedInputRoot, string codeOwnedQueueRoot, Func<bool, AuthorityView> authority, Func<long> clock, Action cancelNative)
        {
            inputRoot = Root(codeOwnedInputRoot);
            queueRoot = Root(codeOwnedQueueRoot);
            current = authority;
            now = clock;
            invalidate = cancelNative;
        }
        internal NativeSaveBridge(string codeOwnedInputRoot, string codeOwnedQueueRoot, Func<bool, AuthorityView> authority, Func<long> clock, Func<NativeArchiveBridge.OperationTicket> ownerFactory)
            : this(codeOwnedInputRoot, codeOwnedQueueRoot, authority, clock, (Action)null)
        {
            captureOperation = ownerFactory;
        }

        /// <summary>
        /// Rejects empty, relative or NUL-containing paths and normalises the rest, capping the
        /// result at 511 characters. Both constructor calls go through here, so a bad root fails at
        /// construction, not at the first pump.
        /// </summary>
        private static string Root(string s)
        {
            if (string.IsNullOrEmpty(s) || !Path.IsPathRooted(s) || s.IndexOf('\0') >= 0)
                throw new InvalidOperationException("SAVE_ROOT");
            string path = Path.GetFullPath(s);
            if (path.Length > 511)
                throw new InvalidOperationException("SAVE_ROOT");
            return path;
        }
        /// <summary>
        /// Resolves one named export to a delegate of type T. A missing export throws SAVE_EXPORT.
        /// </summary>
        private static T Export<T>(IntPtr module, string name) where T : class
        {
            IntPtr address = GetProcAddress(module, name);
            if (address == IntPtr.Zero)
                throw new InvalidOperationException("SAVE_EXPORT");
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }
        /// <summary>
        /// Idempotent once it succeeds. All three exports are resolved and the ABI is checked
        /// before configure. pump is assigned last, so a non-null pump means configure returned 1.
        /// If any step throws, pump stays null and the next Pump retries the whole binding.
        /// </summary>
        private void Bind()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(gate, ref lockTaken);
                if (pump != null)
                    return;
                IntPtr module;
                // GetModuleHandleExW only looks up a module already in the process and never loads
                // one, so an absent module gives SAVE_MODULE.
                if (!GetModuleHandleExW(1, "GARVOVELMemPatch.mix", out module) || module == IntPtr.Zero)
                    throw new InvalidOperationException("SAVE_MODULE");
                var abi = Export<AbiFn>(module, "GarvovelRuntimeSaveAbiV1");
                var configure = Export<ConfigureFn>(module, "GarvovelRuntimeSaveConfigureV1");
                var boundPump = Export<PumpFn>(module, "GarvovelRuntimeSavePumpV1");
                if (abi() != ABI)
                    throw new InvalidOperationException("SAVE_ABI");
                if (retained != null && retained != this)
                    throw new InvalidOperationException("SAVE_OWNER");
                // Makes sure the queue root exists before its path is handed to configure.
                Directory.CreateDirectory(queueRoot);
                if (configure(inputRoot, queueRoot) != 1)
                    throw new InvalidOperationException("SAVE_CONFIGURE");
                retained = this;
                this.pump = boundPump;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(gate);
            }
        }

        /// <summary>
        /// The authority snapshot and operation ticket are captured on the calling thread. The
        /// check and the native call run on the thread pool, and failures surface as a faulted or
        /// cancelled task.
        /// </summary>
        public Task<SaveResult> Pump(long expectedRevision, CancellationToken cancel)
        {
            var operation = captureOperation == null ? null : captureOperation();
            var operationInvalidate = operation == null ? invalidate : operation.Invalidate;
            var before = current(true);
            return Task.Run(delegate
            {
                cancel.ThrowIfCancellationRequested();
                // The accepted range is 1 to 2^53−2, so the later checked cast to ulong cannot
                // overflow.
                if (expectedRevision < 1L || expectedRevision >= 9007199254740991L)
                    throw new InvalidOperationException("SAVE_REVISION");
                // This early return happens before the try, so it never resets the running flag
                // that another pump holds.
                if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
                    return new SaveResult { State = "BUSY" };
                IntPtr output = IntPtr.Zero;
                // Records the last step reached; only RuntimeDiagnostic receives it, and only on a
                // failure that is not a cancellation.
                int phase = 51;
                try
                {
                    if (before == null || !Same(before, current(true)) || !before.Live(now()))
                        throw new InvalidOperationException("SAVE_AUTHORITY");
                    phase = 52;
                    Bind();
                    cancel.ThrowIfCancellationRequested();
                    // The buffer is zeroed first, so any byte the native side leaves unwritten
                    // reads back as 0.
                    output = Marshal.AllocHGlobal((int)MetaCap);
                    Marshal.Copy(new byte[MetaCap], 0, output, (int)MetaCap);
                    // While registered, cancellation invokes the invalidate callback so the native
                    // call can be interrupted. The registration is disposed once parsing ends.
                    using (cancel.Register(operationInvalidate))
                    {
                        phase = 53;
                        uint n;
                        // C# allows using on a null value, so without a ticket the native call
                        // simply runs unbracketed.
                        using (operation == null ? null : operation.Enter())
                        {
                            n = pump(checked((ulong)expectedRevision), output, MetaCap);
                        }
                        cancel.ThrowIfCancellationRequested();
                        phase = 55;
                        var after = current(true);
                        // Authority is rechecked after the call, apart from lease times, which
                        // Same ignores. Both views must still be live and the length must be 1 to
                        // 191. Example: n = 191 copies 192 bytes, and index 191 must be 0.
                        if (!Same(before, after) || !before.Live(now()) || !after.Live(now()) || n == 0 || n >= MetaCap)
                            throw new InvalidOperationException("SAVE_CHANGED");
                        phase = 54;
                        // Copies n+1 bytes so the terminator can be verified alongside the text.
                        var b = new byte[n + 1]; Marshal.Copy(output, b, 0, b.Length);
                        if (b[n] != 0) throw new InvalidOperationException("SAVE_METADATA");
                        // Only printable ASCII from 32 to 126 is accepted, which excludes control
                        // bytes and anything outside ASCII before the string is split.
                        for (int i = 0; i < n; i++)
                         if (b[i] < 32 || b[i] > 126) throw new InvalidOperationException("SAVE_METADATA");
                        phase = 56;
                        return Metadata(Encoding.ASCII.GetString(b, 0, (int)n));
                    }
                }
                catch (Exception e)
                {
                    // Cancellation is rethrown without a diagnostic; all other failures are
                    // reported with the phase and rethrown unchanged.
                    if (!cancel.IsCancellationRequested)
                        RuntimeDiagnostic.FailureAt(4, phase, e);
                    throw;
                }
                finally
                {
                    // Always frees the buffer and clears the running flag, including when
                    // validation or native code throws.
                    if (output != IntPtr.Zero)
                    Marshal.FreeHGlobal(output);
                    Interlocked.Exchange(ref running, 0);
                }
            }, cancel);
        }
        /// <summary>
        /// Parses pipe-separated metadata tagged LCWSAVE1. A COMMITTED reply has eight fields:
        /// request id (32 hex), revision, digest (64 hex), key count, byte count and commit time.
        /// Any other state must stand alone from the fixed list; for example "LCWSAVE1|IDLE" yields
        /// State IDLE, while "LCWSAVE1|IDLE|x" throws.
        /// </summary>
        internal static SaveResult Metadata(string s)
        {
            var f = s.Split('|');
            if (f.Length < 2 || f[0] != "LCWSAVE1") throw new InvalidOperationException("SAVE_METADATA");
            if (f[1] == "COMMITTED")
            {
                if (f.Length != 8 || !RouteIdentity.Hex(f[2], 32) || !RouteIdentity.Hex(f[4], 64))
                    throw new InvalidOperationException("SAVE_METADATA");
                long r = Number(f[3], 1), l = Number(f[5], 1), b = Number(f[6], 2), c = Number(f[7], 1);
                // The caps of 1500 keys and 524288 bytes also keep the later casts to int in
                // range.
                if (l > 1500 || b > 524288) throw new InvalidOperationException("SAVE_METADATA");
                return new SaveResult { State = f[1], RequestId = f[2], Revision = r, Digest = f[4], KeyCount = (int)l, ByteCount = (int)b, CommittedAt = c };
            }
            if (f.Length != 2 || Array.IndexOf(new[] { "IDLE", "OFF", "BUSY", "WAIT_INPUT", "PENDING", "RETRY", "RECONCILE", "FAILED", "INPUT" }, f[1]) < 0)
                throw new InvalidOperationException("SAVE_METADATA");
            return new SaveResult { State = f[1] };
        }
        /// <summary>
        /// Requires 1 to 16 plain digits, because NumberStyles.None forbids sign and whitespace.
        /// Leading zeros are rejected, and the value must lie between min and 2^53−1; "007" fails,
        /// and "0" fails because min is never below 1.
        /// </summary>
        private static long Number(string s, long min)
        {
            long x;
            if (s.Length < 1 || s.Length > 16 || (s.Length > 1 && s[0] == '0') || !long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out x) || x < min || x > 9007199254740991L)
                throw new InvalidOperationException("SAVE_METADATA");
            return x;
        }
        /// <summary>
        /// Compares identity fields only. ApprovedMd5, OriginalBattleTag and all expiry times are
        /// ignored, so views that differ only in deadlines count as the same.
        /// </summary>
        private static bool Same(AuthorityView a, AuthorityView b)
        {
            return a != null && b != null && a.Generation == b.Generation && a.SessionHash == b.SessionHash && a.Fence == b.Fence && a.Game == b.Game && a.Route.Account == b.Route.Account && a.Route.Boot == b.Route.Boot && a.Route.Epoch == b.Route.Epoch && a.Route.MapHash == b.Route.MapHash;
        }
    }
    /// <summary>
    /// Only the constructing thread may begin a map, end it or tick the queue. Worker methods may
    /// run anywhere and read the active session volatilely.
    /// </summary>
    public sealed class RuntimeService : IDisposable
    {
        private readonly Func<long> now;
        private readonly ControlHttp http;
        private readonly NativeArchiveBridge archive;
        private readonly string journalDirectory;
        private readonly NativeSaveBridge save;
        private SessionFlow active;
        private NativeQueue queue;
        private bool disposed;
        private readonly int owner = Thread.CurrentThread.ManagedThreadId;

        public RuntimeService(string codeOwnedJournalDirectory, Func<long> clock)
        {
            now = clock;
            journalDirectory = codeOwnedJournalDirectory;
            http = new ControlHttp();
            archive = new NativeArchiveBridge(Current, now);
        }
        public RuntimeService(string codeOwnedJournalDirectory, string codeOwnedSnapshotDirectory, string codeOwnedSaveQueueDirectory, Func<long> clock)
            : this(codeOwnedJournalDirectory, clock)
        {
            // Without this constructor, save stays null and SessionFlow receives null.
            save = new NativeSaveBridge(codeOwnedSnapshotDirectory, codeOwnedSaveQueueDirectory, Current, now, () => archive.CaptureOperation());
        }
        /// <summary>
        /// Returns null when no session is active; otherwise the session decides what it exposes.
        /// </summary>
        private AuthorityView Current(bool save)
        {
            var s = Volatile.Read(ref active);
            return s == null ? null : s.TryCurrent(save);
        }

        public Task BeginMap(IGameNativeOps existingOwnerNativeOps, RouteIdentity codeOwnedRoute)
        {
            // Begins a map only on the owner thread, before disposal, and with no session active.
            if (Thread.CurrentThread.ManagedThreadId != owner || disposed || active != null)
                throw new InvalidOperationException("LIFECYCLE");
            RuntimeDiagnostic.Reset();
            queue = new NativeQueue(existingOwnerNativeOps);
            var s = new SessionFlow(queue, http, archive, new FileImportJournal(journalDirectory, now), now, save);
            // The session is published before Start, so worker calls and Current can reach it
            // while it starts.
            Volatile.Write(ref active, s);
            return s.Start(codeOwnedRoute);
        }
        public void OwnerTick()
        {
            // Returns silently rather than throwing when called off the owner thread or after
            // disposal.
            if (Thread.CurrentThread.ManagedThreadId != owner || disposed)
                return;
            var q = queue;
            if (q != null)
                q.Pump();
        }
        public Task WorkerRenew()
        {
            var s = Volatile.Read(ref active);
            // With no session, returns an already completed task.
            return s == null ? Task.FromResult(0) : s.TickRenew();
        }
        public Task WorkerSave()
        {
            var s = Volatile.Read(ref active);
            return s == null ? Task.FromResult(0) : s.TickSave();
        }
        public Task ExplicitRetryImport()
        {
            var s = Volatile.Read(ref active);
            return s == null ? Task.FromResult(0) : s.RetryPendingImport();
        }
        public string State { get { var s = Volatile.Read(ref active); return s == null ? "OFF" : s.State; } }
        /// <summary>
        /// Has no thread check. The atomic exchange hands the session to exactly one caller to end;
        /// with none active, the archive is invalidated directly.
        /// </summary>
        public void CancelFromLifecycle()
        {
            var s = Interlocked.Exchange(ref active, null);
            queue = null;
            if (s != null)
                s.MapEnd();
            else
                archive.Invalidate();
        }
        public void MapEnd()
        {
            if (Thread.CurrentThread.ManagedThreadId != owner)
                throw new InvalidOperationException("GAME_THREAD");
            CancelFromLifecycle();
        }
        /// <summary>
        /// Must run on the owner thread: MapEnd throws GAME_THREAD otherwise, leaving disposed
        /// false and the HTTP client open.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            MapEnd();
            disposed = true;
            http.Dispose();
        }
    }
    public sealed class SaveResult
    {
        public string State;
        public string RequestId;
        public string Digest;
        public long Revision;
        public long CommittedAt;
        public int KeyCount;
        public int ByteCount;
    }
    /// <summary>
    /// Holds the committed revision and the last accepted acknowledgement, so that a replayed
    /// acknowledgement can be recognised.
    /// </summary>
    internal sealed class SaveRevision
    {
        private long revision;
        private SaveResult last;

        internal long Value { get { return revision; } }
        internal void Load(ArchiveView loaded)
        {
            // Only a ready archive within the same ranges as Metadata is accepted. Unlike Apply, a
            // key count of 0 is allowed here.
            if (loaded == null || loaded.State != "ready" ||
                loaded.Revision < 1L || loaded.Revision >= 9007199254740991L ||
                !RouteIdentity.Hex(loaded.Digest, 64) || loaded.CommittedAt < 1L ||
                loaded.KeyCount < 0 || loaded.KeyCount > 1500 ||
                loaded.ByteCount < 2 || loaded.ByteCount > 524288)
                throw new InvalidOperationException("SAVE_LOAD_REVISION");
            revision = loaded.Revision;
            last = null;
        }
        internal void Clear() { revision = 0L; last = null; }
        /// <summary>
        /// Rejects an acknowledgement before any revision is loaded, and any commit time more than
        /// 5 units past the given time. Example: with revision 7, an acknowledgement for 8 returns
        /// true and stores 8. Replaying the same RequestId returns false if every field matches, or
        /// throws SAVE_ACK_CHANGED; an acknowledgement for 10 throws SAVE_REVISION_CONFLICT.
        /// </summary>
        internal bool Apply(SaveResult r, long time)
        {
            if (revision < 1L || r == null || r.State != "COMMITTED" || !RouteIdentity.Hex(r.RequestId, 32) || !RouteIdentity.Hex(r.Digest, 64) || r.Revision < 1L || r.Revision > 9007199254740991L || r.KeyCount < 1 || r.KeyCount > 1500 || r.ByteCount < 2 || r.ByteCount > 524288 || r.CommittedAt < 1L || r.CommittedAt > time + 5L)
                throw new InvalidOperationException("SAVE_ACK");
            if (last != null && r.RequestId == last.RequestId)
            {
                if (r.Revision != last.Revision || r.Digest != last.Digest || r.KeyCount != last.KeyCount || r.ByteCount != last.ByteCount || r.CommittedAt != last.CommittedAt)
                    throw new InvalidOperationException("SAVE_ACK_CHANGED");
                return false;
            }
            if (r.Revision != revision + 1) throw new InvalidOperationException("SAVE_REVISION_CONFLICT");
            // Stores a separate copy, so later changes to the caller's object cannot affect replay
            // comparison.
            last = new SaveResult { State = r.State, RequestId = r.RequestId, Digest = r.Digest, Revision = r.Revision, CommittedAt = r.CommittedAt, KeyCount = r.KeyCount, ByteCount = r.ByteCount };
            revision = r.Revision;
            return true;
        }
    }
    public sealed class RouteIdentity
    {
        public readonly string Account, Boot, MapHash, ApprovedMd5, OriginalBattleTag;
        public readonly long Epoch;
        public RouteIdentity(string account, string boot, long epoch, string mapHash, string md5, string originalBattleTag = "")
        {
            // Requires a lowercase non-empty account of at most 64 characters, an epoch from 1 to
            // int.MaxValue, and a battle tag of at most 40 characters with no control characters.
            if (string.IsNullOrEmpty(account) || account != account.ToLowerInvariant() || account.Length > 64 ||
                !Hex(boot, 32) || epoch < 1 || epoch > int.MaxValue || !Hex(mapHash, 64) || !Hex(md5, 32) ||
                originalBattleTag == null || originalBattleTag.Length > 40 || originalBattleTag.Any(c => c < 0x20 || c == 0x7f))
                throw new InvalidOperationException("ROUTE");
            Account = account; Boot = boot; Epoch = epoch; MapHash = mapHash; ApprovedMd5 = md5;
            OriginalBattleTag = originalBattleTag;
        }
        /// <summary>
        /// Only lowercase hex is accepted, so uppercase digests fail.
        /// </summary>
        internal static bool Hex(string s, int n) { return s != null && s.Length == n && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
    }
    public sealed class AuthorityView
    {
        public readonly RouteIdentity Route;
        public readonly string Game, SessionHash;
        internal readonly string Bearer;
        public readonly long Generation, Fence, LeaseUntil, SessionUntil, AbsoluteUntil;
        /// <summary>
        /// SessionHash is the lowercase hex SHA-256 of the ASCII token. Same can therefore compare
        /// sessions by hash while the token stays internal.
        /// </summary>
        internal AuthorityView(RouteIdentity r, string token, string game, long gen, long fence, long lease, long session, long absolute)
        {
            Route = r; Bearer = token; Game = game; Generation = gen; Fence = fence;
            LeaseUntil = lease; SessionUntil = session; AbsoluteUntil = absolute;
            using (var sha = SHA256.Create())
                SessionHash = string.Concat(sha.ComputeHash(Encoding.ASCII.GetBytes(token)).Select(b => b.ToString("x2")));
        }
        /// <summary>
        /// True only for a positive time strictly before all three deadlines.
        /// </summary>
        public bool Live(long now) { return now > 0 && LeaseUntil > now && SessionUntil > now && AbsoluteUntil > now; }
    }
    public sealed class CompletionBudgetException : Exception
    {
        public CompletionBudgetException() { }
    }
    public sealed class ArchiveView
    {
        public string State, Digest;
        public long Revision, CommittedAt;
        public int KeyCount, ByteCount;
    }
}
