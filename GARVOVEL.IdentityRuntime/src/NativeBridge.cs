/*
 * Connects managed code to a native module already loaded in the process, and runs game-side
 * operations on one owner thread. NativeArchiveBridge binds once to the module's exports and
 * registers a callback that encodes the current authority into a fixed 784-byte record. It runs
 * one Load at a time under an epoch counter, so Invalidate or cancellation makes in-flight loads
 * and their callbacks fail. NativeQueue holds at most one pending request, which Pump runs on the
 * constructing thread to write or clear eight nonce-derived fields and save; MapEnd cancels
 * pending work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GARVOVEL.IdentityIntegration;

namespace GARVOVEL.IdentityRuntime {
    /// <summary>
    /// One instance per process can bind: the static retained field records the first binder, and
    /// Bind on any other instance throws NATIVE_OWNER.
    /// </summary>
    public sealed class NativeArchiveBridge : IArchiveBridge {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint AbiFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint BindFn(CurrentFn callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint LoadFn(uint exact, ulong revision, uint freshPolicy, IntPtr output, uint capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate uint CurrentFn(uint requiredStage, IntPtr output, uint capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint InvalidateFn();
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool GetModuleHandleExW(uint flags,string name,out IntPtr module);
        [DllImport("kernel32.dll", CharSet=CharSet.Ansi, ExactSpelling=true)] private static extern IntPtr GetProcAddress(IntPtr module,string name);
        /// <summary>
        /// The last string field starts at 714 with capacity 70, so the record ends exactly at
        /// WireBytes.
        /// </summary>
        private const string Module="GARVOVELMemPatch.mix"; private const uint ABI=0x4C435701; private const uint WireBytes=784; private const uint MetaCap=192;
        /// <summary>
        /// callback holds the delegate given to native bind; keeping it in a field, with the
        /// instance in retained, stops the garbage collector from reclaiming a delegate native code
        /// may still call.
        /// </summary>
        private readonly Func<bool,AuthorityView> current; private readonly Func<long> now; private readonly CurrentFn callback;
        private LoadFn load; private InvalidateFn invalidate; private bool bound; private readonly object bindGate=new object(), epochGate=new object();
        /// <summary>
        /// epoch starts at 1 and invalid starts true, so the callback answers nothing until a Load
        /// clears invalid; running is 1 while a Load is in progress.
        /// </summary>
        private long epoch=1; private volatile bool invalid=true; private int running;
        /// <summary>
        /// executing is the ticket of the operation currently inside a native call on this thread,
        /// and Current checks it.
        /// </summary>
        [ThreadStatic] private static OperationTicket executing; private static NativeArchiveBridge retained;

        public NativeArchiveBridge(Func<bool,AuthorityView> nonblockingCurrent,Func<long> clock){ current=nonblockingCurrent; now=clock; callback=Current; }
        private T Export<T>(IntPtr module,string name)where T:class{ IntPtr p=GetProcAddress(module,name); if(p==IntPtr.Zero)throw new InvalidOperationException("NATIVE_EXPORT"); return Marshal.GetDelegateForFunctionPointer(p,typeof(T))as T; }
        private void Bind(){
            lock(bindGate){ if(bound)return;
            // Flag 1 leaves the module's reference count unchanged, and GetModuleHandleExW never
            // loads a module, so binding fails unless the module is already loaded.
            IntPtr m; if(!GetModuleHandleExW(1,Module,out m)||m==IntPtr.Zero)throw new InvalidOperationException("NATIVE_UNAVAILABLE");
            var abi=Export<AbiFn>(m,"GarvovelRuntimeAbiV1"); var bind=Export<BindFn>(m,"GarvovelRuntimeBindV1");
            var loadFn=Export<LoadFn>(m,"GarvovelRuntimeLoadV1"); var invalidateFn=Export<InvalidateFn>(m,"GarvovelRuntimeInvalidateV1");
            // The ABI check runs before ownership and bind, so a mismatched module never receives
            // the callback.
            if(abi()!=ABI)throw new InvalidOperationException("NATIVE_ABI");
            if(retained!=null&&!ReferenceEquals(retained,this))throw new InvalidOperationException("NATIVE_OWNER");
            // retained is set before bind; load, invalidate and bound are set only after bind
            // returns 1, so a failed bind is attempted again on the next Load.
            retained=this; if(bind(callback)!=1)throw new InvalidOperationException("NATIVE_BIND"); load=loadFn; invalidate=invalidateFn; bound=true; } }
        private static void U32(byte[]b,int at,uint value){ for(int i=0;i<4;i++)b[at+i]=(byte)(value>>(8*i)); }
        /// <summary>
        /// Writes little-endian and accepts only 1 to 2^53−1, so zero or negative values throw; 5
        /// becomes 05 followed by seven zero bytes.
        /// </summary>
        private static void U64(byte[]b,int at,long value){ if(value<1||value>9007199254740991L)throw new InvalidOperationException("WIRE_INTEGER"); ulong u=(ulong)value; for(int i=0;i<8;i++)b[at+i]=(byte)(u>>(8*i)); }
        /// <summary>
        /// Strict UTF-8 throws on invalid surrogates. The length must be below cap, so the zeroed
        /// array always keeps a terminating zero byte: Boot's cap of 33 allows 32 bytes. Embedded
        /// NULs are rejected.
        /// </summary>
        private static void S(byte[]b,int at,int cap,string value){ byte[]u=new UTF8Encoding(false,true).GetBytes(value); if(u.Length>=cap||Array.IndexOf(u,(byte)0)>=0)throw new InvalidOperationException("WIRE_STRING"); Buffer.BlockCopy(u,0,b,at,u.Length); }
        /// <summary>
        /// Stage must be 1 or 2, and the authority must be live at the very time written into the
        /// record.
        /// </summary>
        internal static byte[] Encode(AuthorityView a,long time,uint stage){ if(a==null||!a.Live(time)||stage<1||stage>2)throw new InvalidOperationException("WIRE_STALE"); byte[]b=new byte[WireBytes]; S(b,0,5,"LCWA"); U32(b,4,1); U32(b,8,stage); U64(b,12,a.Generation); U64(b,20,time); U64(b,28,a.AbsoluteUntil); S(b,36,33,a.Route.Boot); S(b,69,257,a.Route.Account); S(b,326,129,"MJSY2"); S(b,455,65,a.Route.MapHash); S(b,520,97,a.Game); S(b,617,65,a.SessionHash); U64(b,682,a.Route.Epoch); U64(b,690,a.Fence); U64(b,698,a.LeaseUntil); U64(b,706,a.SessionUntil); S(b,714,70,a.Bearer); return b; }
        /// <summary>
        /// Returns WireBytes on success and 0 otherwise. Epoch and invalid are checked again after
        /// the provider call because an Invalidate can land meanwhile. Exceptions become 0 so none
        /// reach the native caller, and the finally clears the buffer holding Bearer.
        /// </summary>
        private uint Current(uint required,IntPtr output,uint capacity){ if(!OperationCurrent()||invalid||output==IntPtr.Zero||capacity<WireBytes||(required!=1&&required!=2))return 0; byte[]b=null; try{ var a=current(required==2); if(a==null)return 0; b=Encode(a,now(),required); if(!OperationCurrent()||invalid)return 0; Marshal.Copy(b,0,output,b.Length); return WireBytes; }catch(Exception){ return 0; }finally{ if(b!=null)Array.Clear(b,0,b.Length); }
        }
        /// <summary>
        /// Accepts only canonical decimal: no sign or spaces (NumberStyles.None), no leading zero,
        /// at most 16 digits. "007" is rejected, and "0" passes only when positive is false.
        /// </summary>
        private static long Number(string s,bool positive){ long v; if(s.Length==0||s.Length>16||(s.Length>1&&s[0]=='0')||!long.TryParse(s,NumberStyles.None,CultureInfo.InvariantCulture,out v)||v<(positive?1:0)||v>9007199254740991L)throw new InvalidOperationException("LOAD_META"); return v; }
        internal static ArchiveView Metadata(string s){ if(s=="LCWLOAD1|ERROR|BUDGET")throw new CompletionBudgetException(); if(s=="LCWLOAD1|ERROR|CAPACITY")throw new InvalidOperationException("LOAD_CAPACITY");
            // UNINITIALIZED must match the whole literal. READY needs seven pipe-separated fields,
            // with p[6] passing RouteIdentity.Hex at length 64.
            var p=s.Split('|'); if(p.Length!=7||p[0]!="LCWLOAD1")throw new InvalidOperationException("LOAD_FAILED"); if(p[1]=="UNINITIALIZED"){ if(s!="LCWLOAD1|UNINITIALIZED|0|0|0|0|-")throw new InvalidOperationException("LOAD_META"); return new ArchiveView{State="uninitialized"}; } if(p[1]!="READY"||!RouteIdentity.Hex(p[6],64))throw new InvalidOperationException("LOAD_META");
            // Bounds keep the int casts exact. "LCWLOAD1|READY|3|17|2|40|" plus 64 hex gives
            // Revision 3, CommittedAt 17, KeyCount 2, ByteCount 40.
            var rev=Number(p[2],true); var at=Number(p[3],true); var keys=Number(p[4],false); var bytes=Number(p[5],true); if(keys>1500||bytes<2||bytes>524288)throw new InvalidOperationException("LOAD_META"); return new ArchiveView{State="ready",Revision=rev,CommittedAt=at,KeyCount=(int)keys,ByteCount=(int)bytes,Digest=p[6]}; }
        public Task<ArchiveView> Load(bool exact,long revision,CancellationToken cancel){
            long capturedEpoch;
            // The epoch is captured before Task.Run, so an Invalidate between the call and the
            // task starting makes this Load fail.
            lock(epochGate){ capturedEpoch=epoch; }
            return Task.Run(()=>{
                cancel.ThrowIfCancellationRequested();
                // Reject input before native transaction state, allocation, or any native callback/invalidator publish.
                if(revision<0||revision>9007199254740991L||Interlocked.CompareExchange(ref running,1,0)!=0)
                    throw new InvalidOperationException("LOAD_BUSY_OR_INPUT");
                IntPtr output=IntPtr.Zero; AuthorityView before=null;
                try{
                    before=current(false);
                    if(before==null||!before.Live(now()))throw new InvalidOperationException("LOAD_AUTHORITY");
                    // Bind only after input acceptance and a live authority check.
                    Bind();
                    // Under the lock, the epoch is confirmed unchanged before invalid is cleared,
                    // which opens the callback. The buffer is zeroed so unwritten bytes read as
                    // zero.
                    lock(epochGate){ cancel.ThrowIfCancellationRequested(); if(capturedEpoch!=epoch)throw new OperationCanceledException(); invalid=false; } output=Marshal.AllocHGlobal((int)MetaCap); Marshal.Copy(new byte[MetaCap],0,output,(int)MetaCap);
                    // Cancellation invalidates only this captured epoch, which also calls the
                    // native invalidator.
                    using(cancel.Register(()=>InvalidateEpoch(capturedEpoch)))
                    { uint written;
                      // The ticket covers callbacks made on this thread during load. Callbacks
                      // from other threads see no ticket and pass OperationCurrent.
                      using(new OperationTicket(this,capturedEpoch).Enter())
                          written=load(exact?1u:0u,(ulong)revision,1,output,MetaCap);
                      cancel.ThrowIfCancellationRequested();
                      // written must be 1 to 191, so the byte after it still lies inside the
                      // buffer.
                      lock(epochGate){ if(capturedEpoch!=epoch||invalid||written==0||written>=MetaCap)throw new InvalidOperationException("LOAD_NATIVE"); }
                      var bytes=new byte[written+1]; Marshal.Copy(output,bytes,0,bytes.Length);
                      // The text must be printable ASCII (32 to 126) followed by a zero byte at
                      // written.
                      if(bytes[written]!=0)throw new InvalidOperationException("LOAD_META"); for(int i=0;i<(int)written;i++)if(bytes[i]<32||bytes[i]>126)throw new InvalidOperationException("LOAD_META");
                      // Both views must still be live and agree on generation, session hash and
                      // fence; otherwise the load is discarded.
                      var after=current(false); if(after==null||!before.Live(now())||!after.Live(now())||after.Generation!=before.Generation||after.SessionHash!=before.SessionHash||after.Fence!=before.Fence)throw new InvalidOperationException("LOAD_CHANGED");
                      lock(epochGate){ if(capturedEpoch!=epoch||invalid)throw new OperationCanceledException(); }
                      return Metadata(Encoding.ASCII.GetString(bytes,0,(int)written)); }
                }catch{ InvalidateEpoch(capturedEpoch); throw; }
                finally{ if(output!=IntPtr.Zero)Marshal.FreeHGlobal(output);
                    // On success invalid stays false, so the callback stays open after Load
                    // returns. If this epoch was invalidated, the native side is told again here.
                    lock(epochGate){ if(capturedEpoch==epoch&&invalid)InvalidateNative(); }
                    Interlocked.Exchange(ref running,0); }
            },cancel);
        }
        /// <summary>
        /// Exceptions from the native invalidator are swallowed, so invalidation never throws.
        /// </summary>
        private void InvalidateNative(){ var f=invalidate; if(f!=null){ try{ f(); }catch(Exception){} } }
        /// <summary>
        /// A stale epoch returns early, so a late cancel of an old Load cannot close a newer one.
        /// </summary>
        private void InvalidateEpoch(long capturedEpoch){ lock(epochGate){ if(capturedEpoch!=epoch)return; invalid=true; InvalidateNative(); } }
        private bool OperationCurrent(){ var t=executing; return t==null||t.IsCurrent(this); }
        internal OperationTicket CaptureOperation(){ lock(epochGate){ return new OperationTicket(this,epoch); } }
        internal Action CaptureInvalidator(){ return CaptureOperation().Invalidate; }
        /// <summary>
        /// Throws at long.MaxValue instead of wrapping. The increment is interlocked because
        /// IsCurrent reads epoch without the lock.
        /// </summary>
        public void Invalidate(){ lock(epochGate){ if(epoch==long.MaxValue)throw new InvalidOperationException("ARCHIVE_EPOCH_EXHAUSTED"); Interlocked.Increment(ref epoch); invalid=true; InvalidateNative(); } }

        // One operation's capability. Stale tickets can never revoke a newer owner.
        internal sealed class OperationTicket {
            private readonly NativeArchiveBridge bridge; private readonly long epoch;
            internal OperationTicket(NativeArchiveBridge b,long e){ bridge=b; epoch=e; }
            /// <summary>
            /// Current only while the bridge's epoch still equals the one captured at creation.
            /// </summary>
            internal bool IsCurrent(NativeArchiveBridge b){ return ReferenceEquals(bridge,b)&&epoch==Interlocked.Read(ref bridge.epoch); }
            internal void Invalidate(){ bridge.InvalidateEpoch(epoch); }
            /// <summary>
            /// Saves the previous ticket and restores it on Dispose, so nested Enter calls unwind
            /// in order.
            /// </summary>
            internal IDisposable Enter(){ var old=executing; executing=this; return new Exit(old); }
            private sealed class Exit:IDisposable{ private readonly OperationTicket previous; internal Exit(OperationTicket p){ previous=p; } public void Dispose(){ executing=previous; } }
        }
    }

    public sealed class NativeResult { public string State; public string Raw; public int NativeCode; }
    public sealed class NativeQueue {
        /// <summary>
        /// Any unlisted kind maps to 4, which Request reaches only for capture.
        /// </summary>
        private static int KindCode(string kind){ return kind=="gate"?1:kind=="proof"?2:kind=="cleanup"?3:4; }
        /// <summary>
        /// Elapsed milliseconds clamped to 0 to 120000; a delta of half the Stopwatch frequency
        /// gives 500.
        /// </summary>
        private static int Elapsed(Work w){ long d=System.Diagnostics.Stopwatch.GetTimestamp()-w.ClockStart; if(d<=0)return 0; double ms=d*1000.0/System.Diagnostics.Stopwatch.Frequency; return ms>=120000.0?120000:(int)ms; }
        private sealed class Work { public string Kind,Nonce; public long Generation,ClockStart,TimingId; public CancellationToken Cancel; public TaskCompletionSource<NativeResult> Done; }
        /// <summary>
        /// owner is the constructing thread, and only it may Pump. timingCounter is static, so
        /// timing ids are unique across queues.
        /// </summary>
        private readonly IGameNativeOps ops; private readonly int owner=Thread.CurrentThread.ManagedThreadId; private readonly object gate=new object(); private Work pending; private long generation; private bool ended; private static long timingCounter;
        public NativeQueue(IGameNativeOps native){ if(native==null)throw new ArgumentNullException(); ops=native; }
        public Task<NativeResult> Request(string kind,string nonce,CancellationToken cancel){
            // Only proof and cleanup require a nonce, which must be 64 lowercase hex characters.
            if(kind!="proof"&&kind!="cleanup"&&kind!="capture"&&kind!="gate")throw new InvalidOperationException("NATIVE_KIND"); if((kind=="proof"||kind=="cleanup")&&!Hex(nonce))throw new InvalidOperationException("NONCE");
            // There is a single slot: a request while one is pending gets CANCELLED at once. The
            // cancel registration is disposed when the task completes either way.
            lock(gate){ if(ended||pending!=null||cancel.IsCancellationRequested)return Task.FromResult(new NativeResult{State="CANCELLED"}); var w=new Work{Kind=kind,Nonce=nonce,Generation=generation,ClockStart=System.Diagnostics.Stopwatch.GetTimestamp(),TimingId=Interlocked.Increment(ref timingCounter),Cancel=cancel,Done=new TaskCompletionSource<NativeResult>(TaskCreationOptions.RunContinuationsAsynchronously)}; pending=w; RuntimeDiagnostic.Timing(w.TimingId,KindCode(w.Kind),1,0,0); var registration=cancel.Register(()=>{RuntimeDiagnostic.Timing(w.TimingId,KindCode(w.Kind),5,Elapsed(w),0);w.Done.TrySetResult(new NativeResult{State="CANCELLED"});}); w.Done.Task.ContinueWith(_=>registration.Dispose(),TaskScheduler.Default); return w.Done.Task; }
        }
        /// <summary>
        /// ended is never reset in this class, so after MapEnd every Request returns CANCELLED.
        /// </summary>
        public void MapEnd(){ lock(gate){ ended=true; generation++; if(pending!=null)pending.Done.TrySetResult(new NativeResult{State="CANCELLED"}); pending=null; } }
        public bool Pump(){
            if(Thread.CurrentThread.ManagedThreadId!=owner)return false; Work w;
            // pending is cleared before the work runs, so a new Request can queue while this one
            // executes.
            lock(gate){ w=pending; if(w==null)return false; pending=null; if(ended||w.Generation!=generation||w.Cancel.IsCancellationRequested){ w.Done.TrySetResult(new NativeResult{State="CANCELLED"}); return false; } }
            RuntimeDiagnostic.Timing(w.TimingId,KindCode(w.Kind),2,Elapsed(w),0);
            NativeResult result; try{ RuntimeDiagnostic.Step(4,1); if(!ops.AdmissionReady()||w.Cancel.IsCancellationRequested)throw new InvalidOperationException("ADMISSION");
                RuntimeDiagnostic.Step(4,2);
                // gate reports writer-block failure as a state, while capture throws and yields
                // NATIVE_FAILED.
                if(w.Kind=="gate")result=new NativeResult{State=ops.BlockLegacyWriters()?"WRITERS_BLOCKED":"WRITER_GATE_FAILED"};
                else if(w.Kind=="capture"){ if(!ops.BlockLegacyWriters())throw new InvalidOperationException("WRITER_GATE"); RuntimeDiagnostic.Step(4,3); using(var c=ops.CaptureInit2()) result=new NativeResult{State=c.Status,Raw=c.Raw,NativeCode=c.NativeResult}; }
                else result=Score(w); }
            catch(Exception ex){ RuntimeDiagnostic.Failure(4,ex); result=new NativeResult{State="NATIVE_FAILED"}; }
            // Rechecks after native work: a result for an ended map, old generation or cancelled
            // request is replaced by CANCELLED with Raw dropped.
            lock(gate){ if(ended||w.Generation!=generation||w.Cancel.IsCancellationRequested){ result.Raw=null; result=new NativeResult{State="CANCELLED"}; } }
            w.Done.TrySetResult(result); return true;
        }
        /// <summary>
        /// PrivateInit must return 1. For timing, 1 maps to 1, −1 to 2 and anything else to 3.
        /// </summary>
        private NativeResult Score(Work w){ RuntimeDiagnostic.Step(4,4); RuntimeDiagnostic.Timing(w.TimingId,KindCode(w.Kind),3,Elapsed(w),0); int code=ops.PrivateInit(); RuntimeDiagnostic.Timing(w.TimingId,KindCode(w.Kind),4,Elapsed(w),code==1?1:(code==-1?2:3)); if(code!=1)return new NativeResult{State="INIT_FAILED"}; RuntimeDiagnostic.Step(4,5);
            // The kind field must read −1, 0, 1 or 2. Cleanup continues only if kind is 0 and all
            // eight fields already hold the nonce values; proof just reads each field.
            var fields=Fields(w.Nonce); int kind=ops.PrivateGet("GARVOVEL_AUTH_V1_KIND"); if(kind!=-1&&kind!=0&&kind!=1&&kind!=2)return new NativeResult{State="FIELD_COLLISION"}; if(w.Kind=="cleanup"){ if(kind!=0)return new NativeResult{State="CLEANUP_SKIPPED"}; foreach(var p in fields) if(ops.PrivateGet(p.Key)!=p.Value)return new NativeResult{State="CLEANUP_SKIPPED"}; } else foreach(var p in fields) ops.PrivateGet(p.Key);
            // Proof writes nonce values and cleanup writes zeros, each read back. Kind is then set
            // to 0, and the save result is not checked.
            w.Cancel.ThrowIfCancellationRequested(); RuntimeDiagnostic.Step(4,6); foreach(var p in fields){ int v=w.Kind=="cleanup"?0:p.Value; ops.PrivateSet(p.Key,v); if(ops.PrivateGet(p.Key)!=v)throw new InvalidOperationException("SET_CHECK"); } ops.PrivateSet("GARVOVEL_AUTH_V1_KIND",0); if(ops.PrivateGet("GARVOVEL_AUTH_V1_KIND")!=0)throw new InvalidOperationException("SET_CHECK"); w.Cancel.ThrowIfCancellationRequested(); RuntimeDiagnostic.Step(4,7); ops.PrivateSave();
            return new NativeResult{State=w.Kind=="cleanup"?"CLEANUP_RETURNED":"SAVE_RETURNED_UNVERIFIED"}; }
        internal static bool Hex(string s){ if(s==null||s.Length!=64)return false; foreach(char c in s)if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')))return false; return true; }
        /// <summary>
        /// The nonce is split into eight 8-hex-digit chunks, each parsed as uint and cast to int:
        /// "0000000a" gives 10, and "ffffffff" gives −1.
        /// </summary>
        internal static Dictionary<string,int> Fields(string nonce){ var f=new Dictionary<string,int>(); for(int i=0;i<8;i++)f.Add("GARVOVEL_AUTH_V1_N"+i,(int)Convert.ToUInt32(nonce.Substring(i*8,8),16)); return f; }
    }
}
