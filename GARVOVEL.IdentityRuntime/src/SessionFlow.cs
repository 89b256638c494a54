/*
 * Runs one map session's authority lifecycle. A background Connect pass blocks native writers,
 * answers a server challenge with a native proof, trades it for a bearer session and waits for a
 * game lease. It then loads the archive, running a first import if the archive is uninitialized,
 * and only then reaches READY. All mutable state sits behind gate as a string state plus a
 * generation counter, and each async step calls Check with the generation it started under, so
 * MapEnd (which bumps it and cancels the shared token) stops work in flight. Callers then poll
 * TickRenew, TickSave and RetryPendingImport, and failures land in RECONCILE through Reconcile.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace GARVOVEL.IdentityRuntime
{
    public sealed class SessionFlow : IDisposable {
        public static readonly bool ProductEnabled = true;
        private readonly NativeQueue natives;
        private readonly IControlHttp http;
        private readonly IArchiveBridge archive;
        private readonly IImportJournal journal;
        private readonly Func<long> now;
        private readonly ISaveBridge save;
        /// <summary>
        /// Set while a save pump runs so TickSave never starts a second one; cleared in that run's
        /// finally.
        /// </summary>
        private bool saveBusy;
        private RouteIdentity route;
        private readonly object gate = new object();
        /// <summary>
        /// Volatile because TryCurrent reads it without taking gate.
        /// </summary>
        private volatile AuthorityView view;
        private CancellationTokenSource cancel = new CancellationTokenSource();
        private Task releaseTask = Task.FromResult(0);
        private readonly SaveRevision saveRevision = new SaveRevision();
        /// <summary>
        /// pendingAuthority and pendingRequest describe a staged import whose reload has not yet
        /// been confirmed; ownedLease is the last lease acquired or renewed and is what MapEnd
        /// releases.
        /// </summary>
        private AuthorityView pendingAuthority, ownedLease; private string pendingRequest;
        private bool renewBusy, retryBusy;
        /// <summary>
        /// Every AuthorityView records the generation it was built under; renewAt is the clock
        /// second after which TickRenew renews, set 30 seconds after each acquire or renew.
        /// </summary>
        private long generation = 1, renewAt;
        /// <summary>
        /// Moves through OFF, CHALLENGE, JN_PROOF, WAIT_LEASE, LOAD, CAPTURE, IMPORT, RELOAD and
        /// READY, falling to RECONCILE on failure and ENDED after MapEnd.
        /// </summary>
        private volatile string state = "OFF";
        public SessionFlow(NativeQueue q, IControlHttp h, IArchiveBridge a,
                           IImportJournal j, Func<long> clock, ISaveBridge saveBridge = null) {
            // The archive field holds the claimed owner, not the bridge passed in, and the save
            // bridge is wrapped by that same owner.
            natives = q; http = h; var owner = ArchiveOwnership.Claim(a); archive = owner; journal = j; now = clock; save = owner.Wrap(saveBridge);
        }
        public string State { get { lock (gate) { return state; } } }
        /// <summary>
        /// Returns null unless the view is live, nothing is cancelled and, for save use, the state
        /// is READY.
        /// </summary>
        public AuthorityView Current(bool save) { lock (gate) { return view != null && view.Live(now()) && !cancel.IsCancellationRequested && (!save || state=="READY") ? view : null; } }
        /// <summary>
        /// Lock-free variant: reads view twice around a single clock sample and returns the first
        /// only if both reads agree on generation, route, game, session hash and fence and both are
        /// live at that instant. It then rechecks cancellation and generation, so a MapEnd racing
        /// the reads yields null. A renew that swaps in an equal view does not.
        /// </summary>
        public AuthorityView TryCurrent(bool save) {
            long g = Interlocked.Read(ref generation); AuthorityView first = view;
            if (first == null || first.Generation != g || cancel.IsCancellationRequested || state == "ENDED" || (save && state != "READY")) return null;
            long t = now(); AuthorityView second = view;
            if (second == null || second.Generation != g || !ReferenceEquals(second.Route, first.Route) || second.Game != first.Game || second.SessionHash != first.SessionHash || second.Fence != first.Fence || !first.Live(t) || !second.Live(t)) return null;
            if (cancel.IsCancellationRequested || g != Interlocked.Read(ref generation) || view == null || state == "ENDED" || (save && state != "READY")) return null;
            return first;
        }
        public Task Start(RouteIdentity r) { return ProductEnabled ? StartCore(r) : Task.FromResult(0); }
        private Task StartCore(RouteIdentity r) {
            long startGeneration;
            // Only an OFF flow may start, so a call after MapEnd (state ENDED) also throws; the
            // generation captured here binds the whole Connect pass.
            lock (gate) { if (state != "OFF") throw new InvalidOperationException("ALREADY_STARTED"); route=r; state="CHALLENGE"; startGeneration = generation; }
            return Task.Run(() => Connect(startGeneration));
        }
        /// <summary>
        /// Throws OperationCanceledException when the flow is cancelled or MapEnd has moved the
        /// generation; callers rely on their catch to reconcile.
        /// </summary>
        void Check(long g) {
            lock (gate) { if (cancel.IsCancellationRequested || g != generation) throw new OperationCanceledException(); }
        }
        static string Str(JObject o, string key, int max) {
            // Accepts only a non-empty JSON string no longer than max; numbers, nulls and
            // over-long values all throw SCHEMA.
            var t = o[key]; if (t == null || t.Type != JTokenType.String || string.IsNullOrEmpty((string)t)||((string)t).Length>max) throw new InvalidOperationException("SCHEMA"); return (string)t;
        }
        static long Num(JObject o, string key, long min) {
            // Accepts only an Integer token within [min, 9007199254740991], so "5" as a string or
            // 5.0 as a float is rejected.
            var t=o[key]; if(t==null || t.Type!=JTokenType.Integer) throw new InvalidOperationException("SCHEMA");
            long v=(long)t; if(v<min || v>9007199254740991L) throw new InvalidOperationException("SCHEMA"); return v; }
        /// <summary>
        /// The object must carry exactly the named properties and nothing else; one extra key fails
        /// the count check.
        /// </summary>
        static JObject Exact(JObject o,params string[] names) { if(o==null || o.Properties().Count()!=names.Length||names.Any(n=>o[n]==null)) throw new InvalidOperationException("SCHEMA"); return o; }
        async Task<JObject> Post(ControlRoute path, JObject body, string token, long g) {
            // The route identity is sent only with the challenge request; Check runs right after
            // the await so a reply arriving after MapEnd is dropped before it is logged or parsed.
            ControlReply r=await http.Post(path,body,token,cancel.Token,path==ControlRoute.Challenge?route:null).ConfigureAwait(false);
            Check(g); RuntimeDiagnostic.Http((int)path+1,r.Status);
            if(r.Status!=200 || r.Json==null || r.Json["ok"]==null || r.Json["ok"].Type!=JTokenType.Boolean || !(bool)r.Json["ok"]) throw new InvalidOperationException("HTTP_REJECTED");
            return r.Json;
        }
        async Task<JObject> Acquire(string token, long session, long absolute, long g) {
            // Deadline is the earliest of session end, absolute end and now+125. Example: session
            // ends in 40 s, so until is now+40 and the linked token cancels after 40000 ms.
            long until=Math.Min(Math.Min(session,absolute),now()+125); if(until<=now()) throw new InvalidOperationException("SESSION_EXPIRED");
            using(CancellationTokenSource acquireCancel=CancellationTokenSource.CreateLinkedTokenSource(cancel.Token)) {
                acquireCancel.CancelAfter((int)Math.Min(125000,(until-now())*1000));
                for(int i=0;i<64;i++) { Check(g); acquireCancel.Token.ThrowIfCancellationRequested();
                    if(now()>=until) throw new InvalidOperationException("LEASE_WAIT_EXPIRED");
                    ControlReply r=await http.Post(ControlRoute.Acquire,new JObject(),token,acquireCancel.Token,null).ConfigureAwait(false);
                    Check(g); acquireCancel.Token.ThrowIfCancellationRequested();
                    if(now()>=until) throw new InvalidOperationException("LEASE_WAIT_EXPIRED");
                    if(r.Status==200 && r.Json!=null && r.Json["ok"]!=null && r.Json["ok"].Type==JTokenType.Boolean && (bool)r.Json["ok"]) return r.Json;
                    // Only a 409 ACTIVE_OTHER_GAME is retried, for at most 64 tries; any other
                    // non-success reply aborts the connect.
                    if(r.Status!=409 || r.Code!="ACTIVE_OTHER_GAME") throw new InvalidOperationException("HTTP_REJECTED");
                    // Waits at most 2000 ms and at least 1 ms; with 1 s left before the deadline
                    // the delay is 1000 ms.
                    lock(gate) { Check(g); state="WAIT_LEASE"; } int delay=(int)Math.Min(2000,Math.Max(1,(until-now())*1000));
                    await Task.Delay(delay,acquireCancel.Token).ConfigureAwait(false) ;
                } throw new InvalidOperationException("LEASE_WAIT_EXPIRED"); }
        }
        async Task<NativeResult> Native(string op, string nonce, long g) {
            // Each native request gets a 15 s timeout on top of the shared token; a timeout, null
            // result or CANCELLED state surfaces as OperationCanceledException.
            using(var nativeCancel=CancellationTokenSource.CreateLinkedTokenSource(cancel.Token)) {
                nativeCancel.CancelAfter(15000);
                var r=await natives.Request(op, nonce, nativeCancel.Token).ConfigureAwait(false);
                Check(g); RuntimeDiagnostic.NativeResult(r==null?9:r.State=="WRITERS_BLOCKED"?1:r.State=="SAVE_RETURNED_UNVERIFIED"?2:r.State=="CAPTURED"?3:r.State=="INIT_FAILED"?4:r.State=="FIELD_COLLISION"?5:r.State=="NATIVE_FAILED"?6:r.State=="CANCELLED"?7:8);
                if(nativeCancel.IsCancellationRequested || r==null || r.State=="CANCELLED") throw new OperationCanceledException();
                return r;
            }
        }
        /// <summary>
        /// Any exception, including cancellation, ends in Reconcile; failures are logged only when
        /// the flow itself was not cancelled.
        /// </summary>
        async Task Connect(long g) {
            string nonce=null;
            try {
                Check(g);
                RuntimeDiagnostic.Step(2,1); var first=await Native("gate",null,g).ConfigureAwait(false);
                // Writers must be blocked before any challenge is requested.
                if(first.State!="WRITERS_BLOCKED") throw new InvalidOperationException("WRITER_GATE");
                // The connection string mixes route boot, epoch and a fresh GUID, and the server
                // must echo it back exactly.
                string connection=route.Boot+":"+route.Epoch+":"+Guid.NewGuid().ToString("N");
                RuntimeDiagnostic.Step(2,2); var ch=await Post(ControlRoute.Challenge, new JObject{{"account",route.Account},{"map","MJSY2"},{"connection",connection}}, null, g).ConfigureAwait(false);
                var ok=Exact(ch,"ok","challenge"); var t=ok["challenge"] as JObject; var c=Exact(t,"id","account","map","connection","nonce","createdAt","expiresAt");
                string id=Str(c,"id",64); nonce=Str(c,"nonce",64); long created=Num(c,"createdAt",1), exp=Num(c,"expiresAt",1);
                // The challenge may be created at most 5 s in the future, must not have expired
                // and may live at most 120 s; the nonce must pass NativeQueue.Hex.
                if(Str(c,"account",64)!=route.Account||Str(c,"map",64)!="MJSY2"||Str(c,"connection",128)!=connection||!NativeQueue.Hex(nonce)||created>now()+5||exp<=now()||exp-created>120) throw new InvalidOperationException("CHALLENGE_SCOPE");
                RuntimeDiagnostic.Step(2,3);
                lock(gate){ state="JN_PROOF"; } var prove=await Native("proof",nonce,g).ConfigureAwait(false);
                if(prove.State!="SAVE_RETURNED_UNVERIFIED") throw new InvalidOperationException("PROOF_WRITE");
                RuntimeDiagnostic.Step(2,4); var cr=await Post(ControlRoute.Session,new JObject{{"challengeId",id},{"connection",connection},{"proof","jn-private-score-v1"}},null,g).ConfigureAwait(false);
                var s=Exact(cr,"ok","token","account","map","gameId","expiresAt","absoluteExpiresAt"); string bearer=Str(s,"token",69), game=Str(s,"gameId",96);
                long sessionUntil=Num(s,"expiresAt",1), absolute=Num(s,"absoluteExpiresAt",1);
                // Session expiry must lie in the future and must not exceed the absolute expiry.
                if(!ControlHttp.Token(bearer)||Str(s,"account",64)!=route.Account||Str(s,"map",64)!="MJSY2"||!RouteIdentity.Hex(game,32)||sessionUntil<=now()||sessionUntil>absolute) throw new InvalidOperationException("SESSION_SCOPE");
                RuntimeDiagnostic.Step(2,5); var acq=await Acquire(bearer,sessionUntil,absolute,g).ConfigureAwait(false);
                var la=Exact(acq,"ok","fence","expiresAt","gameId"); long fence=Num(la,"fence",1), leased=Num(la,"expiresAt",1);
                // The lease must name the same game, be unexpired and not outlast the session.
                if(Str(la,"gameId",96)!=game||leased<=now()||leased>sessionUntil) throw new InvalidOperationException("LEASE_SCOPE");
                // The view is published only after Check under the lock, and ownedLease is set
                // with it so MapEnd can release the lease.
                lock(gate){ Check(g); view=new AuthorityView(route,bearer,game,g,fence,leased,sessionUntil,absolute); ownedLease=view; state="LOAD"; renewAt=now()+30; }
                RuntimeDiagnostic.Step(2,6);
                await Native("cleanup",nonce,g).ConfigureAwait(false);
                RuntimeDiagnostic.Step(2,7);
                ArchiveView v=await LoadWithCompletionBudget(false,0,g).ConfigureAwait(false);
                // The load may have been slow, so lease liveness is checked again before using its
                // result.
                Check(g); if(Current(false)==null) throw new InvalidOperationException("LEASE_EXPIRED");
                if(v.State=="uninitialized") v=await InitialImport(g).ConfigureAwait(false);
                if(v.State!="ready") throw new InvalidOperationException("LOAD_INVALID");
                // saveRevision is seeded from the loaded archive before READY so the first save
                // expects that revision.
                lock(gate){ Check(g); saveRevision.Load(v); state="READY"; }
                RuntimeDiagnostic.Step(2,11);
            } catch(Exception e) { if(!cancel.IsCancellationRequested) RuntimeDiagnostic.Failure(2,e); Reconcile(); }
        }
        /// <summary>
        /// If the load overruns its completion budget, the archive is invalidated, the lease
        /// renewed and the load tried once more; other exceptions pass straight up.
        /// </summary>
        async Task<ArchiveView> LoadWithCompletionBudget(bool exact, long revision, long g) {
            try { return await archive.Load(exact,revision,cancel.Token).ConfigureAwait(false); }
            catch(CompletionBudgetException) { }
            Check(g); archive.Invalidate();
            AuthorityView renewed=null;
            for(int i=0;i<40;i++) {
                // Polls for the renew slot for up to 40×50 ms; holding renewBusy keeps TickRenew
                // out, and Renew's finally releases it.
                lock(gate) { Check(g); if(view==null || !view.Live(now()) || state=="RECONCILE" || state=="ENDED") throw new InvalidOperationException("LOAD_BUDGET_STALE"); if(!renewBusy) { renewBusy=true; renewed=view; break; } }
                await Task.Delay(50,cancel.Token).ConfigureAwait(false);
            }
            if(renewed==null) throw new InvalidOperationException("LOAD_BUDGET_RENEW_BUSY");
            await Renew().ConfigureAwait(false); Check(g);
            AuthorityView current=Current(false);
            // Renew swallows its own errors, so success is judged here: same generation, route,
            // session, game and fence, with LeaseUntil strictly later.
            if(current==null || !renewed.Live(now()) || current.Generation!=renewed.Generation || !ReferenceEquals(current.Route,renewed.Route) || current.SessionHash != renewed.SessionHash || current.Game!=renewed.Game || current.Fence!=renewed.Fence || current.LeaseUntil<=renewed.LeaseUntil)
                throw new InvalidOperationException("LOAD_BUDGET_RENEW_FAILED");
            return await archive.Load(exact,revision,cancel.Token).ConfigureAwait(false);
        }
        void Reconcile() {
            // The view survives only when a pending import exists and both authorities are still
            // live, which is what lets RetryPendingImport resume; ENDED is never overwritten.
            lock(gate) { if(pendingAuthority==null || view==null || !pendingAuthority.Live(now()) || !view.Live(now())) view=null; if(state!="ENDED") state="RECONCILE"; }
            archive.Invalidate();
        }
        async Task<ArchiveView> InitialImport(long g) {
            RuntimeDiagnostic.Step(2,8);
            NativeResult n;
            lock(gate) { state="CAPTURE"; }
            n = await Native("capture",null,g).ConfigureAwait(false); if(n.State!="CAPTURED"||n.NativeCode!=0||n.Raw==null) throw new InvalidOperationException("CAPTURE");
            // A captured raw object with any property is sent as "import", an empty one as
            // "fresh"; either way expectedRevision is 0.
            string kind=ControlHttp.StrictObject(n.Raw).Properties().Any()?"import":"fresh";
            string request=Guid.NewGuid().ToString("N");
            AuthorityView current=Current(false); if(current==null) throw new InvalidOperationException();
            var body=new JObject{{"requestId",request},{"fence",current.Fence},{"expectedRevision",0},{"kind",kind},{"raw",n.Raw}};
            n.Raw=null;
            // The body is journaled before pendingRequest is recorded, so a retry can always
            // restore it.
            journal.Stage(current,(JObject)body.DeepClone()); Check(g);
            lock(gate){pendingRequest=request;pendingAuthority=current;state="IMPORT";}
            return await FinishImport(current,body,g).ConfigureAwait(false);
        }
        /// <summary>
        /// Shared by the first import and retries. It compares fields, not references, so a renewed
        /// view with the same identity still passes. The ack must commit this requestId at revision
        /// 1 within the key and byte limits. The exact reload of revision 1 must then match its
        /// digest and counts before the journal entry is completed.
        /// </summary>
        async Task<ArchiveView> FinishImport(AuthorityView current, JObject body, long g) {
            string id=(string)body["requestId"];
            var cur=Current(false);
            if(cur==null || !current.Live(now()) || cur.Game!=current.Game||cur.Fence!=current.Fence||cur.SessionHash!=current.SessionHash||cur.Generation!=current.Generation) throw new InvalidOperationException("IMPORT_STALE");
            RuntimeDiagnostic.Step(2,9); var acked=await Post(ControlRoute.Import,body,current.Bearer,g).ConfigureAwait(false);
            var a=Exact(acked,"ok","committed","requestId","revision","digest","keyCount","byteCount","committedAt");
            if(a["committed"].Type!=JTokenType.Boolean || !(bool)a["committed"] || Str(a,"requestId",96)!=id || Num(a,"revision",1)!=1 || !RouteIdentity.Hex(Str(a,"digest",64),64)||Num(a,"keyCount",0)>1500||Num(a,"byteCount",2)>524288||Num(a,"committedAt",1)>now()+5) throw new InvalidOperationException("ACK");
            if(Current(false)==null || !current.Live(now())) throw new InvalidOperationException("LEASE_EXPIRED");
            journal.Receipt(current,(JObject)a.DeepClone());
            lock(gate) { state="RELOAD"; }
            RuntimeDiagnostic.Step(2,10); ArchiveView v=await LoadWithCompletionBudget(true,1,g).ConfigureAwait(false);
            Check(g); if(Current(false)==null || !current.Live(now()) || v.State!="ready" || v.Revision!=1 || v.Digest!=(string)a["digest"] || v.KeyCount!=(int)a["keyCount"] || v.ByteCount!=(int)a["byteCount"]) throw new InvalidOperationException("RELOAD");
            journal.Completed(current,id);
            lock(gate){pendingRequest=null;pendingAuthority=null;}
            return v;
        }
        public Task RetryPendingImport() { return ProductEnabled ? RetryCore() : Task.FromResult(0); }
        Task RetryCore() {
            AuthorityView old; string id; long g;
            // Retry runs only from RECONCILE, one at a time, and only while the staged authority
            // and the current view are both live.
            lock(gate) { if(state!="RECONCILE"||retryBusy||pendingAuthority==null||view==null||!pendingAuthority.Live(now())||!view.Live(now())) return Task.FromResult(0); retryBusy=true; old=pendingAuthority; id=pendingRequest; g=generation; state="IMPORT"; }
            return Task.Run(async()=>{
                try {
                    Check(g);
                    JObject body=journal.Restore(old,id);
                    ArchiveView v=await FinishImport(old,body,g).ConfigureAwait(false);
                    lock(gate) { Check(g); saveRevision.Load(v); state="READY"; }
                } catch(Exception) { Reconcile(); }
                finally { lock(gate) { retryBusy=false; } }
            });
        }
        public Task TickSave() { return ProductEnabled ? SaveCore() : Task.FromResult(0); }
        Task SaveCore() {
            ISaveBridge bridge; long expected; long g; AuthorityView captured;
            // Captures the expected revision and the current view under the lock; a save starts
            // only in READY with a live view.
            lock(gate) { if(save==null || saveBusy || state!="READY" || view==null || !view.Live(now()) || cancel.IsCancellationRequested) return Task.FromResult(0); saveBusy=true; g=generation; expected=saveRevision.Value; captured=view; }
            // site records the last step reached for diagnostics. After the pump, the view must
            // still match the captured generation, session and fence. COMMITTED advances the
            // revision, the listed transient states are ignored, and any other state reconciles.
            return Task.Run(async()=>{ int site = 41; try { Check(g); site=42; SaveResult r=await save.Pump(expected,cancel.Token).ConfigureAwait(false); site=43; Check(g); lock(gate) { if(view==null || state!="READY" || !view.Live(now()) || !captured.Live(now()) || view.Generation!=captured.Generation || view.SessionHash!=captured.SessionHash || view.Fence!=captured.Fence) throw new InvalidOperationException("SAVE_STALE"); if(r==null) throw new InvalidOperationException("SAVE_RESULT"); site=44; if(r.State=="COMMITTED") { site=45; saveRevision.Apply(r,now()); } else if(r.State!="IDLE" && r.State!="OFF" && r.State!="BUSY" && r.State!="WAIT_INPUT" && r.State!="PENDING" && r.State!="RETRY") { site = r.State=="RECONCILE"?46:r.State=="FAILED"?47:r.State=="INPUT"?48:44; throw new InvalidOperationException("SAVE_RECONCILE"); } } } catch(Exception e) { if(!cancel.IsCancellationRequested) RuntimeDiagnostic.FailureAt(2,site,e); Reconcile(); } finally { lock(gate) { saveBusy=false; } } });
        }
        public Task TickRenew() {
            // No-op before renewAt; an already expired view is dropped and reconciled without
            // contacting the server.
            lock(gate) { if(view==null || renewBusy || now()<renewAt || state=="ENDED") return Task.FromResult(0); if(!view.Live(now())) { RuntimeDiagnostic.FailureAt(2,31,null); view=null; state="RECONCILE"; archive.Invalidate(); return Task.FromResult(0); } renewBusy=true; }
            return Renew();
        }
        async Task Renew() {
            int step = 32; AuthorityView old = null; long g = 0;
            try {
                old = Current(false); g = generation; if(old==null) throw new InvalidOperationException();
                step = 33; var r=await Post(ControlRoute.Renew,new JObject{{"fence",old.Fence}},old.Bearer,g).ConfigureAwait(false);
                var s=Exact(r,"ok","fence","expiresAt","sessionExpiresAt");
                step = 34; long until=Num(s,"expiresAt",1),session=Num(s,"sessionExpiresAt",1);
                // The fence must match, the new lease must end after now and within the session,
                // and the session must stay within the absolute expiry.
                if(Num(s,"fence",1)!=old.Fence || !old.Live(now()) || until<=now() || until>session || session>old.AbsoluteUntil) throw new InvalidOperationException("RENEW");
                // The new view replaces the old only if no one swapped view during the request.
                step = 35; lock(gate) { Check(g); if(!ReferenceEquals(view,old)) throw new InvalidOperationException(); view=new AuthorityView(route,old.Bearer,old.Game,g,old.Fence,until,session,old.AbsoluteUntil); ownedLease=view; renewAt=now()+30; }
            } catch(Exception e) { if(!cancel.IsCancellationRequested) RuntimeDiagnostic.FailureAt(2,step,e); lock(gate) { view=null; if(state!="ENDED") state="RECONCILE"; } archive.Invalidate(); }
            finally { lock(gate) { renewBusy=false; } }
        }
        async Task ReleaseBestEffort(AuthorityView old) {
            // Skipped once the session or absolute expiry has passed; the timeout is the remaining
            // time capped at 5 s, so 2 s left gives 2000 ms. All errors are ignored.
            try { if(old!=null && http!=null && old.SessionUntil>now() && old.AbsoluteUntil>now()) using(var c=new CancellationTokenSource()) { c.CancelAfter((int)Math.Min(5000,Math.Max(1,(Math.Min(old.SessionUntil,old.AbsoluteUntil)-now())*1000))); await http.Post(ControlRoute.Release,new JObject{{"fence",old.Fence}},old.Bearer,c.Token,null).ConfigureAwait(false); } } catch(Exception) { }
        }
        public void MapEnd() {
            AuthorityView old;
            // Everything is cleared and the generation bumped under one lock, so any Check after
            // this throws; ownedLease is taken out so a second call releases nothing.
            lock(gate) { old=ownedLease; ownedLease=null; Interlocked.Increment(ref generation); state="ENDED"; view=null; pendingAuthority=null; pendingRequest=null; saveRevision.Clear(); cancel.Cancel(); }
            natives.MapEnd(); archive.Invalidate(); if(old!=null) releaseTask=Task.Run(()=>ReleaseBestEffort(old));
        }
        /// <summary>
        /// The token source is disposed after MapEnd has cancelled it and is never recreated.
        /// </summary>
        public void Dispose() { MapEnd(); cancel.Dispose(); }
    }
}
