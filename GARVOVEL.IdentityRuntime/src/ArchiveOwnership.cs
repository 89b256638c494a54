/*
 * Gives one caller at a time exclusive use of an archive bridge. Each Claim hands out a Scope tied
 * to a fresh ticket. A later Claim on the same bridge replaces that ticket and invalidates the
 * bridge, so calls through any earlier Scope, or through its wrapped save bridge, fail with
 * OperationCanceledException. Per-bridge state sits in a weak table, and its lock serialises
 * claims against the ownership checks made around each forwarded call.
 */
using System; using System.Runtime.CompilerServices; using System.Threading; using System.Threading.Tasks;
namespace GARVOVEL.IdentityRuntime {
internal static class ArchiveOwnership {
    /// <summary>
    /// Weak keys let a bridge's State be collected along with the bridge, and GetValue creates at
    /// most one State per bridge.
    /// </summary>
    private static readonly ConditionalWeakTable<IArchiveBridge,State> states =
        new ConditionalWeakTable<IArchiveBridge,State>();
    private sealed class State { internal readonly IArchiveBridge Bridge; internal readonly object Gate = new object(); internal object Owner;
        internal State(IArchiveBridge bridge){Bridge=bridge;} }
    /// <summary>
    /// The bridge is invalidated only when a previous owner exists, so the first claim leaves it
    /// untouched.
    /// </summary>
    internal static Scope Claim(IArchiveBridge bridge){if(bridge==null)throw new ArgumentNullException("bridge");var state=states.GetValue(bridge,b=>new State(b));lock(state.Gate){if(state.Owner!=null)state.Bridge.Invalidate();object ticket=new object();state.Owner=ticket;return new Scope(state,ticket);}}
    internal sealed class Scope : IArchiveBridge {
        private readonly State shared; private readonly object owner;
        internal Scope(object state,object ticket){shared=(State)state;owner=ticket;}
        private void Check(){if(!object.ReferenceEquals(shared.Owner,owner))throw new OperationCanceledException();}
        /// <summary>
        /// The underlying call starts under the lock but is awaited outside it. The second check
        /// throws away a result if another Claim took over or the token fired while waiting.
        /// </summary>
        public async Task<ArchiveView> Load(bool exact,long revision,CancellationToken cancel){Task<ArchiveView> task;lock(shared.Gate){Check();cancel.ThrowIfCancellationRequested();task=shared.Bridge.Load(exact,revision,cancel);}var result=await task.ConfigureAwait(false);lock(shared.Gate){Check();cancel.ThrowIfCancellationRequested();}return result;}
        public void Invalidate(){lock(shared.Gate){if(object.ReferenceEquals(shared.Owner,owner))shared.Bridge.Invalidate();}}
        internal ISaveBridge Wrap(ISaveBridge save){return save==null?null:new SaveScope(this,save);}
        private sealed class SaveScope : ISaveBridge {
            private readonly Scope scope; private readonly ISaveBridge save;
            internal SaveScope(Scope s,ISaveBridge b){scope=s;save=b;}
            public async Task<SaveResult> Pump(long revision,CancellationToken cancel){Task<SaveResult> task;lock(scope.shared.Gate){scope.Check();cancel.ThrowIfCancellationRequested();task=save.Pump(revision,cancel);}var result=await task.ConfigureAwait(false);lock(scope.shared.Gate){scope.Check();cancel.ThrowIfCancellationRequested();}return result;}
        }
    }
}
}
