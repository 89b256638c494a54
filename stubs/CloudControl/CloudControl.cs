// Stand-in for the cloud control server: the six routes ControlHttp names (challenge, session, lease
// acquire/renew/release, import) and /cloud/v1/archive and /cloud/v1/save for the MemPatch stand-in.
// Archives persist as one JSON file per account in the data folder; challenges, sessions and leases live
// in memory. Usage: CloudControl.exe http://127.0.0.1:PORT/ DATA_DIR (port 0: a free one); the first line
// printed is the origin it listens on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudControl {
    public sealed class CloudServer : IDisposable {
        sealed class Challenge { public string Id, Account, Map, Connection, Nonce; public long Created, Expires; }
        sealed class Session { public string Token, Account, Map, Game; public long Expires, Absolute; }
        sealed class Lease { public string Game; public long Fence, Expires; }
        sealed class Reply : Exception { public readonly int Status; public readonly JObject Body; public Reply(int status, JObject body) { Status = status; Body = body; } }
        readonly HttpListener listener = new HttpListener();
        readonly string data;
        readonly object gate = new object();
        readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, Lease> leases = new Dictionary<string, Lease>();
        readonly Dictionary<string, long> fences = new Dictionary<string, long>();
        public readonly string Origin;

        public CloudServer(string prefix, string dataDir) {
            data = Directory.CreateDirectory(dataDir).FullName;
            var uri = new Uri(prefix); var random = new Random();
            for (int attempt = 0; ; attempt++) {
                int port = uri.Port != 0 ? uri.Port : random.Next(20000, 60000);
                listener.Prefixes.Clear(); listener.Prefixes.Add("http://" + uri.Host + ":" + port + "/");
                try { listener.Start(); Origin = "http://" + uri.Host + ":" + port; break; }
                catch (HttpListenerException) { if (uri.Port != 0 || attempt == 20) throw; }
            }
            new Thread(Serve) { IsBackground = true }.Start();
        }
        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        static string Hex(int bytes) { var b = new byte[bytes]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return string.Concat(b.Select(x => x.ToString("x2"))); }
        static JObject Fail(string code) { return new JObject { { "ok", false }, { "code", code } }; }

        void Serve() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }
        void Answer(HttpListenerContext context) {
            int status = 200; JObject body;
            try {
                JObject request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request = JObject.Parse(reader.ReadToEnd());
                string auth = context.Request.Headers["Authorization"];
                lock (gate) body = Route(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath, request, auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : null, context.Request.Headers["X-GARVOVEL-Map-MD5"]);
            }
            catch (Reply r) { status = r.Status; body = r.Body; }
            catch (Exception) { status = 400; body = Fail("INPUT"); }
            try {
                byte[] bytes = new UTF8Encoding(false).GetBytes(body.ToString(Formatting.None));
                context.Response.StatusCode = status; context.Response.ContentType = "application/json"; context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
            } catch (Exception) { }
        }

        static string Text(JObject o, string key) { var t = o[key]; if (t == null || t.Type != JTokenType.String || ((string)t).Length == 0) throw new Reply(400, Fail("INPUT")); return (string)t; }
        static long Number(JObject o, string key) { var t = o[key]; if (t == null || t.Type != JTokenType.Integer) throw new Reply(400, Fail("INPUT")); return (long)t; }
        Session Bearer(string token) {
            Session s; long now = Now();
            if (token == null || !sessions.TryGetValue(token, out s) || s.Expires <= now || s.Absolute <= now) throw new Reply(401, Fail("SESSION"));
            return s;
        }
        // The lease that the session's game holds under the fence in the request.
        Lease Held(Session s, JObject request) {
            Lease l;
            if (!leases.TryGetValue(s.Account, out l) || l.Game != s.Game || l.Fence != Number(request, "fence") || l.Expires <= Now()) throw new Reply(409, Fail("LEASE"));
            return l;
        }
        string ArchivePath(string account) { return Path.Combine(data, Uri.EscapeDataString(account) + ".json"); }
        JObject Archive(string account) { string p = ArchivePath(account); return File.Exists(p) ? JObject.Parse(File.ReadAllText(p)) : null; }
        // The stored values with their revision: digest is the SHA-256 of their JSON text, byteCount its UTF-8 length.
        static JObject Commit(JObject archive) {
            byte[] text = new UTF8Encoding(false).GetBytes(archive["values"].ToString(Formatting.None));
            string digest; using (var sha = SHA256.Create()) digest = string.Concat(sha.ComputeHash(text).Select(x => x.ToString("x2")));
            return new JObject { { "ok", true }, { "revision", archive["revision"] }, { "digest", digest }, { "keyCount", ((JObject)archive["values"]).Count }, { "byteCount", text.Length }, { "committedAt", archive["committedAt"] } };
        }
        void Store(string account, JObject archive) { File.WriteAllText(ArchivePath(account), archive.ToString(Formatting.None)); }

        JObject Route(string route, JObject request, string token, string md5) {
            long now = Now();
            switch (route) {
                case "POST /cloud/v1/challenge": {
                    if (md5 == null || md5.Length != 32) throw new Reply(403, Fail("ADMISSION"));
                    var c = new Challenge { Id = Hex(16), Account = Text(request, "account"), Map = Text(request, "map"), Connection = Text(request, "connection"), Nonce = Hex(32), Created = now, Expires = now + 60 };
                    challenges[c.Id] = c;
                    return new JObject { { "ok", true }, { "challenge", new JObject { { "id", c.Id }, { "account", c.Account }, { "map", c.Map }, { "connection", c.Connection }, { "nonce", c.Nonce }, { "createdAt", c.Created }, { "expiresAt", c.Expires } } } };
                }
                case "POST /cloud/v1/session": {
                    Challenge c;
                    if (!challenges.TryGetValue(Text(request, "challengeId"), out c) || c.Expires <= now || c.Connection != Text(request, "connection") || Text(request, "proof") != "jn-private-score-v1") throw new Reply(401, Fail("CHALLENGE"));
                    challenges.Remove(c.Id);
                    var s = new Session { Token = "clw2_" + Hex(32), Account = c.Account, Map = c.Map, Game = Hex(16), Expires = now + 3600, Absolute = now + 28800 };
                    sessions[s.Token] = s;
                    return new JObject { { "ok", true }, { "token", s.Token }, { "account", s.Account }, { "map", s.Map }, { "gameId", s.Game }, { "expiresAt", s.Expires }, { "absoluteExpiresAt", s.Absolute } };
                }
                case "POST /cloud/v1/lease/acquire": {
                    var s = Bearer(token); Lease l;
                    if (leases.TryGetValue(s.Account, out l) && l.Game != s.Game && l.Expires > now) throw new Reply(409, Fail("ACTIVE_OTHER_GAME"));
                    long fence; fences.TryGetValue(s.Account, out fence);
                    leases[s.Account] = l = new Lease { Game = s.Game, Fence = fences[s.Account] = fence + 1, Expires = Math.Min(now + 90, s.Expires) };
                    return new JObject { { "ok", true }, { "fence", l.Fence }, { "expiresAt", l.Expires }, { "gameId", s.Game } };
                }
                case "POST /cloud/v1/lease/renew": {
                    var s = Bearer(token); var l = Held(s, request);
                    s.Expires = Math.Min(now + 3600, s.Absolute); l.Expires = Math.Min(now + 90, s.Expires);
                    return new JObject { { "ok", true }, { "fence", l.Fence }, { "expiresAt", l.Expires }, { "sessionExpiresAt", s.Expires } };
                }
                case "POST /cloud/v1/lease/release": {
                    var s = Bearer(token); Held(s, request); leases.Remove(s.Account);
                    return new JObject { { "ok", true } };
                }
                case "POST /cloud/v1/import": {
                    var s = Bearer(token); Held(s, request); string id = Text(request, "requestId"); var archive = Archive(s.Account);
                    if (archive == null) {
                        if (Number(request, "expectedRevision") != 0) throw new Reply(409, Fail("REVISION"));
                        archive = new JObject { { "revision", 1 }, { "committedAt", now }, { "importRequestId", id }, { "values", JObject.Parse(Text(request, "raw")) } };
                        Store(s.Account, archive);
                    } else if ((string)archive["importRequestId"] != id) throw new Reply(409, Fail("REVISION"));
                    return new JObject { { "ok", true }, { "committed", true }, { "requestId", id } }.Also(Commit(archive));
                }
                case "POST /cloud/v1/archive": {
                    var s = Bearer(token); Held(s, request); var archive = Archive(s.Account);
                    return archive == null ? new JObject { { "ok", true }, { "revision", 0 } } : Commit(archive);
                }
                case "POST /cloud/v1/save": {
                    var s = Bearer(token); Held(s, request); var archive = Archive(s.Account);
                    if (archive == null || (long)archive["revision"] != Number(request, "expectedRevision")) throw new Reply(409, Fail("REVISION"));
                    var values = (JObject)archive["values"];
                    foreach (var p in ((JObject)request["values"]).Properties()) values[p.Name] = (int)p.Value;
                    archive["revision"] = (long)archive["revision"] + 1; archive["committedAt"] = now; Store(s.Account, archive);
                    return new JObject { { "ok", true }, { "requestId", Hex(16) } }.Also(Commit(archive));
                }
                default: throw new Reply(404, Fail("ROUTE"));
            }
        }
        public void Dispose() { listener.Close(); }

        static void Main(string[] args) {
            var server = new CloudServer(args[0], args[1]);
            Console.WriteLine(server.Origin); Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
        }
    }
    static class JObjectMerge {
        internal static JObject Also(this JObject o, JObject more) { foreach (var p in more.Properties()) if (o[p.Name] == null) o[p.Name] = p.Value; return o; }
    }
}
