/*
 * Unit tests that need no game process. They check ControlHttp against a fake HTTP handler,
 * FileImportJournal against an injected clock, and NativeQueue against a fake IGameNativeOps. They
 * also check SaveRevision, the save and load metadata parsers, and the RouteIdentity and route
 * validators. Fixture supplies fresh temporary directories, a fixed RouteIdentity and an
 * AuthorityView whose deadlines are offsets from a given time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GARVOVEL.IdentityIntegration;
using GARVOVEL.IdentityRuntime;
using GARVOVEL.RoutePrototype;
using Newtonsoft.Json.Linq;
using Xunit;

public class ControlHttpRules {
    [Fact] public void StrictObjectRefusesWhatTheServerMustNotSend() {
        // The count is 2 because the parsed object has two top-level properties, ok and a.
        Assert.Equal(2, ControlHttp.StrictObject("{\"ok\":true,\"a\":{\"b\":1}}").Count);
        // In order, the inputs refused are: empty text, a leading byte order mark, a duplicate
        // key, two objects, a trailing value, a comment, a top-level array, and a duplicate key
        // inside a nested object.
        foreach (var bad in new[] { "", "\uFEFF{}", "{\"a\":1,\"a\":2}", "{}{}", "{} 1", "{/*c*/}", "[1]", "{\"a\":{\"b\":1,\"b\":1}}" })
            Assert.ThrowsAny<Exception>(() => ControlHttp.StrictObject(bad));
    }
    [Fact] public void TokenIsClw2AndSixtyFourLowercaseHex() {
        // Only the lowercase clw2_ prefix followed by exactly 64 lowercase hex digits passes.
        // Uppercase digits, clw3_, and 63 digits all fail.
        Assert.True(ControlHttp.Token("clw2_" + new string('a', 64)));
        Assert.False(ControlHttp.Token("clw2_" + new string('A', 64)));
        Assert.False(ControlHttp.Token("clw3_" + new string('a', 64)));
        Assert.False(ControlHttp.Token("clw2_" + new string('a', 63)));
    }
    /// <summary>
    /// Fake transport: each request is recorded and answered with a fixed status and body, so no
    /// network is touched. Seen shows which requests actually reached the transport.
    /// </summary>
    sealed class Answer : HttpMessageHandler {
        internal readonly List<HttpRequestMessage> Seen = new List<HttpRequestMessage>(); readonly HttpStatusCode status; readonly string body;
        internal Answer(HttpStatusCode s, string b) { status = s; body = b; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken c) { Seen.Add(r); return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) }); }
    }
    static readonly string Bearer = "clw2_" + new string('b', 64);
    /// <summary>
    /// An admission issued for alice works on Challenge and sends its approved MD5 header to
    /// /cloud/v1/challenge. The five misuses that follow each fail with their own code.
    /// </summary>
    [Fact] public void ChallengeNeedsItsAdmissionAndOtherRoutesTheBearer() {
        var admission = Fixture.Route("alice");
        var answer = new Answer(HttpStatusCode.OK, "{\"ok\":true}");
        using (var http = new ControlHttp(answer)) {
            var ok = http.Post(ControlRoute.Challenge, new JObject { { "account", "alice" } }, null, CancellationToken.None, admission).Result;
            Assert.True((bool)ok.Json["ok"]);
            Assert.Equal(admission.ApprovedMd5, answer.Seen[0].Headers.GetValues("X-GARVOVEL-Map-MD5").Single());
            Assert.Equal("/cloud/v1/challenge", answer.Seen[0].RequestUri.AbsolutePath);
            Assert.Contains("ADMISSION_REQUIRED", Fails(() => http.Post(ControlRoute.Challenge, new JObject { { "account", "bob" } }, null, CancellationToken.None, admission)));
            Assert.Contains("ADMISSION_SCOPE", Fails(() => http.Post(ControlRoute.Renew, new JObject(), Bearer, CancellationToken.None, admission)));
            Assert.Contains("TOKEN_SCOPE", Fails(() => http.Post(ControlRoute.Session, new JObject(), Bearer, CancellationToken.None)));
            Assert.Contains("TOKEN_REQUIRED", Fails(() => http.Post(ControlRoute.Renew, new JObject(), null, CancellationToken.None)));
            Assert.Contains("TOKEN", Fails(() => http.Post(ControlRoute.Renew, new JObject(), "clw2_x", CancellationToken.None)));
            // Only the first request was sent, so every one of the five refusals happened before
            // anything reached the transport.
            Assert.Single(answer.Seen);
        }
    }
    /// <summary>
    /// A 409 carrying ACTIVE_OTHER_GAME is read as that code only on Acquire. Renew sees a bare 409
    /// with no Json and no Code, and on Acquire any other code gives a null Code.
    /// </summary>
    [Fact] public void OnlyAcquireReads409AsAnotherGame() {
        const string other = "{\"ok\":false,\"code\":\"ACTIVE_OTHER_GAME\"}";
        using (var http = new ControlHttp(new Answer(HttpStatusCode.Conflict, other))) {
            Assert.Equal("ACTIVE_OTHER_GAME", http.Post(ControlRoute.Acquire, new JObject(), Bearer, CancellationToken.None).Result.Code);
            var renew = http.Post(ControlRoute.Renew, new JObject(), Bearer, CancellationToken.None).Result;
            Assert.Equal(409, renew.Status); Assert.Null(renew.Json); Assert.Null(renew.Code);
        }
        using (var http = new ControlHttp(new Answer(HttpStatusCode.Conflict, "{\"ok\":false,\"code\":\"OTHER\"}")))
            Assert.Null(http.Post(ControlRoute.Acquire, new JObject(), Bearer, CancellationToken.None).Result.Code);
    }
    /// <summary>
    /// GetAwaiter().GetResult() rethrows a faulted task's own exception rather than an
    /// AggregateException, so Message is the original error code. A synchronous throw from f is
    /// caught too.
    /// </summary>
    static string Fails(Func<Task> f) { return Assert.ThrowsAny<Exception>(() => f().GetAwaiter().GetResult()).Message; }
}

public class JournalRules {
    /// <summary>
    /// One clock shared by the class. Journal's delegate reads it on every call, so changing it
    /// moves the journal's time, and tests that change it restore it in finally.
    /// </summary>
    static long clock = 1000;
    static FileImportJournal Journal() { return new FileImportJournal(Fixture.TempDir(), () => clock); }
    /// <summary>
    /// Fence 3 matches Fixture.Authority's default, so these requests are in scope for the default
    /// authority.
    /// </summary>
    static JObject Request(string id) { return new JObject { { "requestId", id }, { "fence", 3 }, { "expectedRevision", 0 }, { "kind", "import" }, { "raw", "{\"k\":1}" } }; }
    static readonly string Id = new string('1', 32);
    /// <summary>
    /// Staging the same request twice is accepted, and Restore returns it unchanged. Completed
    /// throws until a receipt is recorded, a second Completed is accepted, and after completion the
    /// request can no longer be restored.
    /// </summary>
    [Fact] public void StagedRequestIsRestoredThenReceiptedAndCompleted() {
        var j = Journal(); var a = Fixture.Authority(clock);
        j.Stage(a, Request(Id)); j.Stage(a, Request(Id));
        Assert.True(JToken.DeepEquals(Request(Id), j.Restore(a, Id)));
        Assert.Throws<IOException>(() => j.Completed(a, Id));
        j.Receipt(a, new JObject { { "requestId", Id }, { "revision", 1 } });
        j.Completed(a, Id); j.Completed(a, Id);
        Assert.ThrowsAny<IOException>(() => j.Restore(a, Id));
    }
    /// <summary>
    /// Re-staging the same id with a different kind gives JOURNAL_CONFLICT. A receipt for an id
    /// that was never staged gives JOURNAL_PENDING_REQUIRED.
    /// </summary>
    [Fact] public void ADifferentRequestUnderTheSameIdConflicts() {
        var j = Journal(); var a = Fixture.Authority(clock); j.Stage(a, Request(Id));
        var changed = Request(Id); changed["kind"] = "fresh";
        Assert.Equal("JOURNAL_CONFLICT", Assert.Throws<IOException>(() => j.Stage(a, changed)).Message);
        Assert.Equal("JOURNAL_PENDING_REQUIRED", Assert.Throws<IOException>(() => j.Receipt(a, new JObject { { "requestId", new string('2', 32) } })).Message);
    }
    /// <summary>
    /// The request is staged with a lease deadline of 1000 + 10 = 1010. At clock 1020 Restore fails
    /// as JOURNAL_STALE, even though the new authority's lease runs to 1080, so the deadline stored
    /// at staging is the one checked. A fence of 4, or an id that is not hex, fails as
    /// JOURNAL_SCOPE.
    /// </summary>
    [Fact] public void RestoreNeedsTheSameScopeAndLiveStoredDeadlines() {
        var j = Journal(); var a = Fixture.Authority(clock, lease: 10); j.Stage(a, Request(Id));
        Assert.Equal("JOURNAL_SCOPE", Assert.Throws<IOException>(() => j.Restore(Fixture.Authority(clock, fence: 4), Id)).Message);
        Assert.Equal("JOURNAL_SCOPE", Assert.Throws<IOException>(() => j.Stage(a, Request("not-hex"))).Message);
        clock += 20;
        try { Assert.Equal("JOURNAL_STALE", Assert.Throws<IOException>(() => j.Restore(Fixture.Authority(clock, lease: 60), Id)).Message); }
        finally { clock -= 20; }
    }
    [Fact] public void AtMostSixteenImportsWait() {
        var j = Journal(); var a = Fixture.Authority(clock);
        // The x32 format gives 32-digit ids: 0 becomes 32 zeros, and 15 becomes 31 zeros followed
        // by f.
        for (int i = 0; i < 16; i++) j.Stage(a, Request(i.ToString("x32")));
        Assert.Equal("JOURNAL_FULL", Assert.Throws<IOException>(() => j.Stage(a, Request(new string('f', 32)))).Message);
        // A 17th id is refused as JOURNAL_FULL, but staging an id that is already waiting is still
        // accepted while the journal is full.
        j.Stage(a, Request(0.ToString("x32")));
    }
}

public class NativeQueueRules {
    /// <summary>
    /// Fake natives. The flags and Init choose each step's outcome, Store records every write, and
    /// Saves counts save calls.
    /// </summary>
    internal sealed class Ops : IGameNativeOps {
        internal readonly Dictionary<string, int> Store = new Dictionary<string, int>(); internal bool Admitted = true, Gate = true; internal int Init = 1, Saves; internal string Raw = "{}";
        public bool AdmissionReady() { return Admitted; }
        public int PrivateInit() { return Init; }
        public int PrivateGet(string key) { int v; return Store.TryGetValue(key, out v) ? v : 0; }
        public void PrivateSet(string key, int value) { Store[key] = value; }
        public void PrivateSave() { Saves++; }
        public bool BlockLegacyWriters() { return Gate; }
        public CaptureResult CaptureInit2() { return new CaptureResult { Status = "CAPTURED", Raw = Raw }; }
    }
    /// <summary>
    /// Sixty-four hex digits read as eight 8-digit groups, 1 through 8. The proof step writes them
    /// to N0 through N7.
    /// </summary>
    static readonly string Nonce = "0000000100000002000000030000000400000005000000060000000700000008";
    static NativeResult Run(NativeQueue q, string kind, string nonce = null) {
        // The task completes only after Pump runs on the thread that created the queue. Pump must
        // report that it did work.
        var t = q.Request(kind, nonce, CancellationToken.None); Assert.True(q.Pump()); return t.Result;
    }
    [Fact] public void ProofWritesTheNonceAndCleanupClearsIt() {
        var ops = new Ops(); var q = new NativeQueue(ops);
        Assert.Equal("WRITERS_BLOCKED", Run(q, "gate").State);
        // Proof writes the nonce groups and saves once, so N0 holds 1 and N7 holds 8.
        Assert.Equal("SAVE_RETURNED_UNVERIFIED", Run(q, "proof", Nonce).State);
        Assert.Equal(Enumerable.Range(1, 8), Enumerable.Range(0, 8).Select(i => ops.Store["GARVOVEL_AUTH_V1_N" + i]));
        // Cleanup with the same nonce sets every value to 0 and saves again, for two saves in all.
        Assert.Equal("CLEANUP_RETURNED", Run(q, "cleanup", Nonce).State);
        Assert.All(ops.Store.Values, v => Assert.Equal(0, v)); Assert.Equal(2, ops.Saves);
        // Replacing '8' with '9' changes only the last group, to 9. Cleanup then finds a value
        // that does not match, writes nothing and skips.
        Assert.Equal("CLEANUP_SKIPPED", Run(q, "cleanup", Nonce.Replace('8', '9')).State);
        Assert.Equal("CAPTURED", Run(q, "capture").State);
    }
    [Fact] public void EachRefusalHasItsOwnState() {
        var ops = new Ops(); var q = new NativeQueue(ops);
        // A value already stored under the field KIND makes proof report FIELD_COLLISION.
        ops.Store["GARVOVEL_AUTH_V1_KIND"] = 7; Assert.Equal("FIELD_COLLISION", Run(q, "proof", Nonce).State);
        ops.Init = 0; Assert.Equal("INIT_FAILED", Run(q, "proof", Nonce).State);
        ops.Admitted = false; Assert.Equal("NATIVE_FAILED", Run(q, "gate").State);
        ops.Admitted = true; ops.Gate = false; Assert.Equal("WRITER_GATE_FAILED", Run(q, "gate").State);
        // Capture is still run while the writer gate is off, and it answers NATIVE_FAILED.
        Assert.Equal("NATIVE_FAILED", Run(q, "capture").State);
        // Wait would wrap a faulted task's error in AggregateException, so passing this exact-type
        // assert means Request itself throws on a nonce that is too short.
        Assert.Throws<InvalidOperationException>(() => q.Request("proof", "abc", CancellationToken.None).Wait());
        // None of the refused steps reached a save.
        Assert.Equal(0, ops.Saves);
    }
    [Fact] public void OnlyTheOwnerThreadPumpsAndMapEndCancels() {
        var q = new NativeQueue(new Ops()); var t = q.Request("gate", null, CancellationToken.None);
        // Pump called from a pool thread returns false and leaves the request pending.
        Assert.False(Task.Run(() => q.Pump()).Result);
        // A second request made while the first is still pending completes at once as CANCELLED.
        // Otherwise Result would block, since nothing pumps it.
        Assert.Equal("CANCELLED", q.Request("gate", null, CancellationToken.None).Result.State);
        // MapEnd cancels the request that was pending, and the queue then no longer pumps.
        q.MapEnd(); Assert.Equal("CANCELLED", t.Result.State); Assert.False(q.Pump());
    }
}

public class RevisionAndMetadataRules {
    static readonly string Digest = new string('d', 64);
    /// <summary>
    /// Every ack it builds reports COMMITTED, one key, 8 bytes and CommittedAt 100. Only the id,
    /// the revision and the digest vary.
    /// </summary>
    static SaveResult Ack(string id, long revision, string digest = null) { return new SaveResult { State = "COMMITTED", RequestId = id, Revision = revision, Digest = digest ?? Digest, KeyCount = 1, ByteCount = 8, CommittedAt = 100 }; }
    [Fact] public void ApplyMovesOneRevisionAtATimeAndRepeatsNoAck() {
        var s = new SaveRevision();
        // Apply throws until Load has set a starting revision.
        Assert.Throws<InvalidOperationException>(() => s.Apply(Ack(new string('1', 32), 1), 100));
        s.Load(new ArchiveView { State = "ready", Revision = 1, Digest = Digest, CommittedAt = 1, KeyCount = 0, ByteCount = 2 });
        // Starting from revision 1, the ack for revision 2 applies. The same ack again returns
        // false instead of applying twice.
        Assert.True(s.Apply(Ack(new string('1', 32), 2), 100));
        Assert.False(s.Apply(Ack(new string('1', 32), 2), 100));
        // The same id and revision with a different digest fails as SAVE_ACK_CHANGED. A new id
        // that jumps to revision 4 fails as SAVE_REVISION_CONFLICT.
        Assert.Equal("SAVE_ACK_CHANGED", Assert.Throws<InvalidOperationException>(() => s.Apply(Ack(new string('1', 32), 2, new string('e', 64)), 100)).Message);
        Assert.Equal("SAVE_REVISION_CONFLICT", Assert.Throws<InvalidOperationException>(() => s.Apply(Ack(new string('2', 32), 4), 100)).Message);
        // The same kind of ack for revision 3 is refused as SAVE_ACK when the second argument is
        // 90 instead of 100. After all three refusals the value is still 2.
        Assert.Equal("SAVE_ACK", Assert.Throws<InvalidOperationException>(() => s.Apply(Ack(new string('3', 32), 3), 90)).Message);
        Assert.Equal(2, s.Value);
    }
    [Fact] public void SaveMetadataParses() {
        // Fields after the prefix are: state, 32-hex request id, revision, digest, key count, byte
        // count and a time.
        var r = NativeSaveBridge.Metadata("LCWSAVE1|COMMITTED|" + new string('a', 32) + "|2|" + Digest + "|3|40|1700000000");
        Assert.Equal(2, r.Revision); Assert.Equal(3, r.KeyCount); Assert.Equal(40, r.ByteCount);
        Assert.Equal("RECONCILE", NativeSaveBridge.Metadata("LCWSAVE1|RECONCILE").State);
        // Refused in order: an unknown state, IDLE with an extra field, prefix version 2, a
        // revision written with a leading zero, and a count of 1501 keys.
        foreach (var bad in new[] { "LCWSAVE1|DONE", "LCWSAVE1|IDLE|1", "LCWSAVE2|IDLE", "LCWSAVE1|COMMITTED|" + new string('a', 32) + "|02|" + Digest + "|3|40|1", "LCWSAVE1|COMMITTED|" + new string('a', 32) + "|2|" + Digest + "|1501|40|1" })
            Assert.Throws<InvalidOperationException>(() => NativeSaveBridge.Metadata(bad));
    }
    [Fact] public void LoadMetadataParses() {
        // Fields after the prefix are: state, revision, a time, key count, byte count and digest.
        // The state comes back in lowercase.
        var v = NativeArchiveBridge.Metadata("LCWLOAD1|READY|3|1700000000|2|20|" + Digest);
        Assert.Equal("ready", v.State); Assert.Equal(3, v.Revision); Assert.Equal(2, v.KeyCount);
        // UNINITIALIZED carries zeros and "-" as its digest. ERROR|BUDGET raises its own
        // CompletionBudgetException.
        Assert.Equal("uninitialized", NativeArchiveBridge.Metadata("LCWLOAD1|UNINITIALIZED|0|0|0|0|-").State);
        Assert.Throws<CompletionBudgetException>(() => NativeArchiveBridge.Metadata("LCWLOAD1|ERROR|BUDGET"));
        // Refused in order: UNINITIALIZED at revision 1, READY at revision 0, one byte for two
        // keys, an uppercase digest, and ERROR|REVISION.
        foreach (var bad in new[] { "LCWLOAD1|UNINITIALIZED|1|0|0|0|-", "LCWLOAD1|READY|0|1|2|20|" + Digest, "LCWLOAD1|READY|3|1|2|1|" + Digest, "LCWLOAD1|READY|3|1|2|20|" + Digest.ToUpperInvariant(), "LCWLOAD1|ERROR|REVISION" })
            Assert.Throws<InvalidOperationException>(() => NativeArchiveBridge.Metadata(bad));
    }
}

public class IdentityRules {
    [Fact] public void RouteIdentityTakesOnlyCanonicalValues() {
        Assert.Equal("alice", Fixture.Route("alice").Account);
        Func<string, string, long, string, string, string, RouteIdentity> make = (a, b, e, h, m, t) => new RouteIdentity(a, b, e, h, m, t);
        string boot = new string('b', 32), hash = new string('c', 64), md5 = new string('d', 32);
        // The arguments are account, 32-character boot, epoch, 64-character hash, 32-character MD5
        // and tag. Refused in order: an uppercase account, epoch 0, epoch 2^31, a 33-character
        // boot, a tag containing a newline, and a null tag.
        foreach (var bad in new Action[] { () => make("Alice", boot, 1, hash, md5, ""), () => make("alice", boot, 0, hash, md5, ""), () => make("alice", boot, 2147483648, hash, md5, ""), () => make("alice", boot + "0", 1, hash, md5, ""), () => make("alice", boot, 1, hash, md5, "tag\n"), () => make("alice", boot, 1, hash, md5, null) })
            Assert.Throws<InvalidOperationException>(bad);
    }
    [Fact] public void CaptureFailsWithoutThePrivateScoreNative() {
        // The core library is passed as the assembly to search, and it has no private score
        // native. Capture therefore fails with a nonzero native result and no raw text.
        var c = FixedInit2.Invoke(typeof(object).Assembly, "MJSY", "alice", "secret", "");
        Assert.Equal("NATIVE_FAILED", c.Status); Assert.NotEqual(0, c.NativeResult); Assert.Null(c.Raw);
    }
    [Fact] public void TicketsAreHexAndEpochsCanonicalDecimals() {
        Assert.True(RouteService.Hex(new string('a', 32))); Assert.False(RouteService.Hex(new string('A', 32))); Assert.False(RouteService.Hex(new string('a', 31)));
        Assert.True(RouteService.Epoch("1")); Assert.True(RouteService.Epoch("2147483647"));
        // Epoch accepts only decimals from 1 to 2147483647, with no sign, no leading zero and no
        // other characters.
        foreach (var bad in new[] { null, "", "0", "01", "2147483648", "-1", "1a", "99999999999" }) Assert.False(RouteService.Epoch(bad));
    }
}

static class Fixture {
    /// <summary>
    /// Each call makes a new directory under the system temp folder in garvovel-tests, so no two
    /// callers share files.
    /// </summary>
    internal static string TempDir() { var d = Path.Combine(Path.GetTempPath(), "garvovel-tests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    internal static RouteIdentity Route(string account) { return new RouteIdentity(account, new string('b', 32), 7, new string('c', 64), new string('d', 32), "Tag#1"); }
    /// <summary>
    /// The deadlines are offsets from now: with now 1000 and the defaults they are 1060, 4600 and
    /// 29800.
    /// </summary>
    internal static AuthorityView Authority(long now, long fence = 3, long lease = 60) { return new AuthorityView(Route("alice"), "clw2_" + new string('e', 64), new string('9', 32), 1, fence, now + lease, now + 3600, now + 28800); }
}
