// Stand-in for the game's M16ToolJNPlugin: the loaded map's path, and the private score natives over one
// store per map and user, a JSON file under LocalApplicationData/M16ToolJN/PrivateScore. A key set to 0 is
// dropped, so a store is empty when it holds nothing but zeros.
using System;
using System.Collections.Generic;
using System.IO;
using Cirnix.JassNative.JassAPI;
using Newtonsoft.Json;

namespace M16ToolJNPlugin.Common {
    public static class Local {
        public static string Map;
        public static string LoadedMap() { return Map; }
    }
}

namespace M16ToolJNPlugin {
    static class PrivateScoreManage {
        static readonly object gate = new object();
        static readonly Dictionary<string, SortedDictionary<string, int>> loaded = new Dictionary<string, SortedDictionary<string, int>>();
        internal static string StorePath(string map, string user) {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "M16ToolJN", "PrivateScore", Uri.EscapeDataString(map), Uri.EscapeDataString(user) + ".json");
        }
        static SortedDictionary<string, int> Load(string map, string user) {
            string path = StorePath(map, user);
            var store = File.Exists(path) ? JsonConvert.DeserializeObject<SortedDictionary<string, int>>(File.ReadAllText(path)) ?? new SortedDictionary<string, int>() : new SortedDictionary<string, int>();
            lock (gate) loaded[user] = store;
            return store;
        }
        static JassInteger ObjectScorePrivateInit(JassStringArg map, JassStringArg secret, JassStringArg user, JassStringArg character) { Load(map, user); return 1; }
        static JassInteger ObjectScorePrivateGet(JassStringArg user, JassStringArg key) {
            lock (gate) { SortedDictionary<string, int> store; int value; return loaded.TryGetValue(user, out store) && store.TryGetValue(key, out value) ? value : 0; }
        }
        static void ObjectScorePrivateSet(JassStringArg user, JassStringArg key, JassInteger value) {
            lock (gate) { SortedDictionary<string, int> store; if (!loaded.TryGetValue(user, out store)) return; if (value == 0) store.Remove(key); else store[key] = value; }
        }
        static void ObjectScorePrivateSave(JassStringArg map, JassStringArg secret, JassStringArg user, JassStringArg character) {
            string path = StorePath(map, user), text;
            lock (gate) { SortedDictionary<string, int> store; if (!loaded.TryGetValue(user, out store)) return; text = JsonConvert.SerializeObject(store); }
            Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text);
        }
        static JassStringRet ObjectScorePrivateInit2(JassStringArg map, JassStringArg secret, JassStringArg user, JassStringArg character) {
            return JsonConvert.SerializeObject(Load(map, user));
        }
    }
}
