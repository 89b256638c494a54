/*
 * Declares the boundaries the identity runtime talks through: native game state operations, HTTP
 * posts to numbered control routes, a journal for import requests, archive loading and save
 * pumping, each as an interface so implementations can be swapped.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using GARVOVEL.IdentityIntegration;

namespace GARVOVEL.IdentityRuntime
{
    /// <summary>
    /// Values are explicit, so each route keeps a fixed integer if members are reordered.
    /// </summary>
    public enum ControlRoute { Challenge = 0, Session = 1, Acquire = 2, Renew = 3, Import = 4, Release = 5 }
    public interface IGameNativeOps
    {
        bool AdmissionReady();
        int PrivateInit();
        int PrivateGet(string key);
        void PrivateSet(string key,int value);
        void PrivateSave();
        bool BlockLegacyWriters();
        CaptureResult CaptureInit2();
    }
    public interface IControlHttp
    {
        /// <summary>
        /// The admission identity is optional and defaults to null when callers omit it.
        /// </summary>
        Task<ControlReply> Post(ControlRoute route, JObject body, string bearer, CancellationToken cancel, RouteIdentity admission = null);
    }
    public interface IImportJournal
    {
        void Stage(AuthorityView scope, JObject immutableRequest);
        void Receipt(AuthorityView scope, JObject ack);
        void Completed(AuthorityView scope, string requestId);
        JObject Restore(AuthorityView scope, string requestId);
    }
    public interface IArchiveBridge
    {
        /// <summary>
        /// The exact flag and revision select which archive view to load.
        /// </summary>
        Task<ArchiveView> Load(bool exact, long revision, CancellationToken cancel);
        void Invalidate();
    }
    public interface ISaveBridge { Task<SaveResult> Pump(long codeOwnedExpectedRevision, CancellationToken cancel); }
}
