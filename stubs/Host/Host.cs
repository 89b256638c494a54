// Stand-in for the game: the JassNative loader that starts the plug-ins, ydbase.dll's japi table of natives
// and GARVOVELMemPatch.mix (route, archive, save and completion exports), all reached through the Windows API
// stand-in stubs/win32. Usage: Host.exe MAP PLUGIN.dll; standard input holds one call a line:
// "Native arg..." ("" is an empty argument), "wait Native arg..." (again every 100 ms while the reply ends in
// |WAIT, 60 s at most), "sleep MS", "OnMapLoad", "OnMapEnd". At the end of input: OnMapEnd, OnProgramExit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Cirnix.JassNative.JassAPI;
using Cirnix.JassNative.Runtime.Plugin;
using Newtonsoft.Json.Linq;

namespace Host {
    public static class Game {
        [DllImport("kernel32.dll")] static extern int StubExport(string module, string name, IntPtr fn);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandleW(string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr module, string name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] delegate bool AddFn(uint callback, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string prototype);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr FindFn([MarshalAs(UnmanagedType.LPStr)] string name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate JassStringRet Native0();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate JassStringRet Native1(JassStringArg a);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate JassStringRet Native5(JassStringArg a, JassStringArg b, JassStringArg c, JassStringArg d, JassStringArg e);
        static readonly List<Delegate> exports = new List<Delegate>();
        static readonly Dictionary<string, Delegate> natives = new Dictionary<string, Delegate>();
        static readonly List<IPlugin> plugins = new List<IPlugin>();

        internal static void Export(string module, string name, Delegate d) {
            exports.Add(d);
            if (StubExport(module, name, Marshal.GetFunctionPointerForDelegate(d)) == 0) throw new InvalidOperationException(name);
        }
        // A pointer that the plug-in made from its own delegate, called through a jump of the Windows API stand-in.
        internal static T Callback<T>(uint pointer, string name) where T : class {
            if (StubExport("host", name, new IntPtr((int)pointer)) == 0) throw new InvalidOperationException(name);
            return Marshal.GetDelegateForFunctionPointer(GetProcAddress(GetModuleHandleW("host"), name), typeof(T)) as T;
        }
        static bool Add(uint callback, string name, string prototype) {
            int arity = prototype.Count(c => c == 'S') - 1;
            Delegate d = arity == 0 ? Callback<Native0>(callback, name) : arity == 1 ? Callback<Native1>(callback, name) : arity == 5 ? (Delegate)Callback<Native5>(callback, name) : null;
            lock (natives) { if (d == null || natives.ContainsKey(name)) return false; natives[name] = d; return true; }
        }
        static IntPtr Find(string name) { lock (natives) return natives.ContainsKey(name) ? GetProcAddress(GetModuleHandleW("host"), name) : IntPtr.Zero; }

        public static void Install(string map) {
            M16ToolJNPlugin.Common.Local.Map = map;
            if (exports.Count > 0) return;
            Export("ydbase.dll", "?japi_add@jass@warcraft3@base@@YA_NIPBD0@Z", new AddFn(Add));
            Export("ydbase.dll", "?japi_func@jass@warcraft3@base@@YAPBVfunc_value@123@PBD@Z", new FindFn(Find));
            MemPatch.Install();
        }
        public static void Load(string plugin) {
            foreach (var type in Assembly.LoadFrom(plugin).GetTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract)) {
                var p = (IPlugin)Activator.CreateInstance(type); plugins.Add(p); p.Initialize(); p.OnGameLoad();
            }
        }
        public static void MapLoad() { MemPatch.Reset(); foreach (var p in plugins.OfType<IMapPlugin>()) p.OnMapLoad(); }
        public static void MapEnd() { foreach (var p in plugins.OfType<IMapPlugin>()) p.OnMapEnd(); }
        public static void Exit() { foreach (var p in plugins) p.OnProgramExit(); }
        public static bool Registered(string name) { lock (natives) return natives.ContainsKey(name); }
        public static string Call(string name, params string[] args) {
            Delegate d; lock (natives) if (!natives.TryGetValue(name, out d)) throw new KeyNotFoundException(name);
            var a = args.Select(x => (JassStringArg)x).ToArray();
            var n0 = d as Native0; var n1 = d as Native1; var n5 = d as Native5;
            if (n0 != null && a.Length == 0) return n0();
            if (n1 != null && a.Length == 1) return n1(a[0]);
            if (n5 != null && a.Length == 5) return n5(a[0], a[1], a[2], a[3], a[4]);
            throw new ArgumentException(name + ": wrong number of arguments");
        }
        public static string Wait(string name, params string[] args) {
            var clock = Stopwatch.StartNew(); string reply;
            while ((reply = Call(name, args)) != null && reply.EndsWith("|WAIT") && clock.ElapsedMilliseconds < 60000) Thread.Sleep(100);
            return reply;
        }

        static int Main(string[] args) {
            if (args.Length != 2) { Console.Error.WriteLine("usage: Host.exe MAP PLUGIN.dll"); return 2; }
            Install(System.IO.Path.GetFullPath(args[0])); Load(args[1]); MapLoad();
            string line;
            while ((line = Console.ReadLine()) != null) {
                var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x == "\"\"" ? "" : x).ToArray();
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                try {
                    if (w[0] == "sleep") Thread.Sleep(int.Parse(w[1]));
                    else if (w[0] == "OnMapLoad") { MapLoad(); Console.WriteLine("OnMapLoad"); }
                    else if (w[0] == "OnMapEnd") { MapEnd(); Console.WriteLine("OnMapEnd"); }
                    else if (w[0] == "wait" && w.Length > 1) Console.WriteLine(w[1] + " -> " + Wait(w[1], w.Skip(2).ToArray()));
                    else Console.WriteLine(w[0] + " -> " + Call(w[0], w.Skip(1).ToArray()));
                } catch (Exception e) { Console.WriteLine(w[0] + " !! " + e.Message); }
            }
            MapEnd(); Exit();
            Thread.Sleep(1000); // the game takes a moment to close: the lease release goes out meanwhile
            return 0;
        }
    }

    // GARVOVELMemPatch.mix: the route, archive, save and completion exports.
    static class MemPatch {
        const string Module = "GARVOVELMemPatch.mix";
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint AbiFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint BindFn(uint callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint LoadFn(uint exact, ulong revision, uint freshPolicy, IntPtr output, uint capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint CurrentFn(uint requiredStage, IntPtr output, uint capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint ConfigureFn(IntPtr inputRoot, IntPtr queueRoot);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint PumpFn(ulong revision, IntPtr output, uint capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint RequestFn(uint op, IntPtr input, uint size, IntPtr output, uint capacity);
        static readonly object gate = new object();
        static readonly HttpClient http = new HttpClient();
        static readonly string boot = Guid.NewGuid().ToString("N");
        static readonly HashSet<string> tickets = new HashSet<string>();
        static long epoch; static string snapshot;
        static CurrentFn authority;
        static readonly SortedDictionary<string, int> staged = new SortedDictionary<string, int>();
        static long committed;
        static readonly List<string[]> completions = new List<string[]>();

        internal static void Install() {
            Game.Export(Module, "GarvovelRuntimeAbiV1", new AbiFn(() => 0x4C435701));
            Game.Export(Module, "GarvovelRuntimeBindV1", new BindFn(p => { authority = Game.Callback<CurrentFn>(p, "current"); return 1; }));
            Game.Export(Module, "GarvovelRuntimeLoadV1", new LoadFn(Load));
            Game.Export(Module, "GarvovelRuntimeInvalidateV1", new AbiFn(() => 1));
            Game.Export(Module, "GarvovelRuntimeSaveAbiV1", new AbiFn(() => 0x4C435301));
            Game.Export(Module, "GarvovelRuntimeSaveConfigureV1", new ConfigureFn((input, queue) => 1));
            Game.Export(Module, "GarvovelRuntimeSavePumpV1", new PumpFn(Pump));
            Game.Export(Module, "GarvovelSaveRequestV1", Handler(Save));
            Game.Export(Module, "GarvovelRouteRequestV1", Handler(Route));
            Game.Export(Module, "GarvovelCompletionRequestV1", Handler(Completion));
        }
        // Each map run starts with an empty save queue and no completions.
        internal static void Reset() { lock (gate) { staged.Clear(); completions.Clear(); } }
        static uint Write(string line, IntPtr output, uint capacity) {
            byte[] b = Encoding.ASCII.GetBytes(line + "\0");
            if (output == IntPtr.Zero || b.Length > capacity) return 0;
            Marshal.Copy(b, 0, output, b.Length); return (uint)b.Length - 1;
        }
        static RequestFn Handler(Func<uint, string, string> answer) {
            return (op, input, size, output, capacity) => {
                string reply; lock (gate) reply = answer(op, size == 0 ? "" : Marshal.PtrToStringAnsi(input, (int)size));
                return reply == null ? 0 : Write(reply, output, capacity);
            };
        }
        static string Route(uint op, string text) {
            if (op == 1) { var t = Guid.NewGuid().ToString("N"); tickets.Add(t); return "LCWT1|" + t; }
            if (op == 2 && tickets.Remove(text)) return snapshot = "LCWR1|" + boot + "|" + (++epoch) + "|" + text;
            return op == 3 && snapshot != null && text == epoch.ToString(CultureInfo.InvariantCulture) ? snapshot : null;
        }
        // The 784-byte authority of the live session: fence at 690, bearer at 714.
        static JObject Post(uint stage, string path, JObject body) {
            var a = authority; if (a == null) return null;
            IntPtr buffer = Marshal.AllocHGlobal(784);
            try {
                if (a(stage, buffer, 784) != 784) return null;
                body["fence"] = Marshal.ReadInt64(buffer, 690);
                var request = new HttpRequestMessage(HttpMethod.Post, Environment.GetEnvironmentVariable("GARVOVEL_CONTROL_ORIGIN") + path) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Marshal.PtrToStringAnsi(buffer + 714));
                using (var response = http.SendAsync(request).Result)
                    return response.StatusCode == System.Net.HttpStatusCode.Conflict ? new JObject { { "ok", false }, { "conflict", true } } : JObject.Parse(response.Content.ReadAsStringAsync().Result);
            } catch (Exception) { return null; }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        static string Meta(JObject r) { return r["revision"] + "|" + r["committedAt"] + "|" + r["keyCount"] + "|" + r["byteCount"] + "|" + r["digest"]; }
        static uint Load(uint exact, ulong revision, uint freshPolicy, IntPtr output, uint capacity) {
            var r = Post(1, "/cloud/v1/archive", new JObject());
            string line = r == null || r["ok"] == null || !(bool)r["ok"] ? "LCWLOAD1|ERROR|HTTP" : (long)r["revision"] == 0 ? "LCWLOAD1|UNINITIALIZED|0|0|0|0|-"
                : exact != 0 && (ulong)(long)r["revision"] != revision ? "LCWLOAD1|ERROR|REVISION" : "LCWLOAD1|READY|" + Meta(r);
            if (line.StartsWith("LCWLOAD1|READY")) lock (gate) committed = (long)r["revision"];
            return Write(line, output, capacity);
        }
        static string Save(uint op, string text) {
            int eq = text.IndexOf('='), value;
            if (op == 1 && eq > 0 && int.TryParse(text.Substring(eq + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value)) { staged[text.Substring(0, eq)] = value; return "CSB1|STAGED|" + staged.Count; }
            if (op == 2) return staged.Count > 0 ? "CSB1|PENDING|" + staged.Count : "CSB1|IDLE|" + committed;
            return null;
        }
        static uint Pump(ulong revision, IntPtr output, uint capacity) {
            Dictionary<string, int> values; lock (gate) values = new Dictionary<string, int>(staged);
            if (values.Count == 0) return Write("LCWSAVE1|IDLE", output, capacity);
            var r = Post(2, "/cloud/v1/save", new JObject { { "expectedRevision", revision }, { "values", JObject.FromObject(values) } });
            if (r == null || r["ok"] == null || !(bool)r["ok"]) return Write(r != null && r["conflict"] != null ? "LCWSAVE1|RECONCILE" : "LCWSAVE1|RETRY", output, capacity);
            lock (gate) {
                foreach (var p in values) { int now; if (staged.TryGetValue(p.Key, out now) && now == p.Value) staged.Remove(p.Key); }
                committed = (long)r["revision"]; completions.Add(new[] { (string)r["requestId"], (string)r["revision"], (string)r["digest"] });
            }
            return Write("LCWSAVE1|COMMITTED|" + r["requestId"] + "|" + r["revision"] + "|" + r["digest"] + "|" + r["keyCount"] + "|" + r["byteCount"] + "|" + r["committedAt"], output, capacity);
        }
        static string Completion(uint op, string text) {
            if (op == 1) return completions.Count > 0 ? "CN1|READY|" + completions[0][0] : "CN1|NONE";
            var c = completions.FirstOrDefault(x => x[0] == text);
            if (c == null) return null;
            if (op == 2) return "CN1|SAVE|" + c[0] + "|" + c[1] + "|" + c[2];
            if (op == 3) return "CN1|ACCEPTED|" + c[0];
            if (op == 4) { completions.Remove(c); return "CN1|SEALED|" + c[0]; }
            return null;
        }
    }
}
