/*
 * Integration tests that run the GARVOVEL.RuntimeCompanion plug-in inside a hosted game and call
 * its Garvovel natives through Host.Game. World's static constructor runs before any helper: it
 * writes a map file, starts an in-process CloudServer, points GARVOVEL_CONTROL_ORIGIN at it, then
 * installs the map and loads the plug-in on the game thread. World's helpers then bracket a map
 * with MapRun, call or wait on natives, and read the cloud archive, the private score store and
 * the runtime's diagnostics file from disk. All tests share that one game and server, so each one
 * takes a fresh account name.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CloudControl;
using GARVOVEL.IdentityRuntime;
using GARVOVEL.RuntimeCompanion;
using Newtonsoft.Json.Linq;
using Xunit;

// The natives register only in a 32-bit process.
public sealed class GameFactAttribute : FactAttribute { public GameFactAttribute() { if (IntPtr.Size != 4) Skip = "needs the 32-bit process of stubs/mono32"; } }

// One game per test process, driven on one game thread as the game drives its plug-ins; the cloud stand-in runs in-process.
static class GameThread {
    /// <summary>
    /// The queue is built by Start in the static initializer, so its consumer thread exists before
    /// the first Run posts work.
    /// </summary>
    static readonly BlockingCollection<Action> work = Start();
    /// <summary>
    /// A background thread, so the endless consumer loop does not keep the test process alive once
    /// the tests finish.
    /// </summary>
    static BlockingCollection<Action> Start() { var queue = new BlockingCollection<Action>(); new Thread(() => { foreach (var a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start(); return queue; }
    internal static T Run<T>(Func<T> f) {
        T result = default(T); Exception error = null;
        // Blocks the caller until the game thread has run f. An exception is caught there and
        // rethrown here, so a failing assert inside f fails the calling test. Calling Run from an
        // action already on the game thread would wait forever, because that thread is the queue's
        // only consumer.
        using (var done = new ManualResetEventSlim()) { work.Add(() => { try { result = f(); } catch (Exception e) { error = e; } finally { done.Set(); } }); done.Wait(); }
        if (error != null) throw error; return result;
    }
}

static class World {
    /// <summary>
    /// Data and Map each get their own fresh temporary directory. Bin is the test output directory,
    /// where the plug-in DLL and Host.exe are looked up.
    /// </summary>
    internal static readonly string Data = Fixture.TempDir(), Map = Path.Combine(Fixture.TempDir(), "test.w3x"), Bin = AppDomain.CurrentDomain.BaseDirectory;
    internal static readonly CloudServer Cloud;
    internal static string Origin;
    static World() {
        string map = Map, plugin = Path.Combine(Bin, "GARVOVEL.RuntimeCompanion.dll");
        // The map is 4096 bytes of 0 to 255 repeated 16 times, because the cast wraps: i = 256
        // gives byte 0.
        File.WriteAllBytes(map, Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());
        // The origin is read back from Cloud.Origin rather than taken from the requested URL,
        // whose port is 0.
        Cloud = new CloudServer("http://127.0.0.1:0/", Data); UseOrigin(Cloud.Origin);
        // The map is installed before the plug-in is loaded, and both steps run on the game thread
        // like every later game call.
        GameThread.Run(() => { Host.Game.Install(map); Host.Game.Load(plugin); return 0; });
    }
    /// <summary>
    /// Also keeps the value in Origin, so a child game process and the finally blocks can point
    /// back to the shared server.
    /// </summary>
    internal static void UseOrigin(string origin) { Environment.SetEnvironmentVariable("GARVOVEL_CONTROL_ORIGIN", Origin = origin); }
    internal static T OnGame<T>(Func<T> f) { return GameThread.Run(f); }
    internal static string Call(string native, params string[] args) { return OnGame(() => Host.Game.Call(native, args)); }
    internal static string Wait(string native, params string[] args) { return OnGame(() => Host.Game.Wait(native, args)); }
    /// <summary>
    /// Meant for a using block: the map loads now, and disposing End ends it on the game thread,
    /// then waits 300 ms before returning.
    /// </summary>
    internal static IDisposable MapRun() { OnGame(() => { Host.Game.MapLoad(); return 0; }); return new End(); }
    sealed class End : IDisposable { public void Dispose() { OnGame(() => { Host.Game.MapEnd(); return 0; }); Thread.Sleep(300); } }
    /// <summary>
    /// "p" plus 12 hex digits, for example "p3fa01c9b2e47", so no two tests share a store or an
    /// archive.
    /// </summary>
    internal static string Account() { return "p" + Guid.NewGuid().ToString("N").Substring(0, 12); }
    internal static string Start(string account) { return Call("GarvovelStart", "MJSY", account, "secret", "", "Tag#1"); }
    /// <summary>
    /// Asserts the whole start handshake: the first Start answers WAIT, and a blocking Wait on Tick
    /// must then answer READY.
    /// </summary>
    internal static void Ready(string account) { Assert.Equal("LCWID1|WAIT", Start(account)); Assert.StartsWith("LCWID1|READY|", Wait("GarvovelTick", "1")); }
    /// <summary>
    /// Gives null when the server has no file for the account yet. SaveTests relies on this to show
    /// that a failed import wrote nothing.
    /// </summary>
    internal static JObject Archive(string account) { var p = Path.Combine(Data, account + ".json"); return File.Exists(p) ? JObject.Parse(File.ReadAllText(p)) : null; }
    /// <summary>
    /// Matches PrivateScoreManage.StorePath for map "MJSY". Uri.EscapeDataString leaves letters and
    /// digits unchanged, so the escaped and plain names are the same for these accounts.
    /// </summary>
    internal static string Store(string account) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "M16ToolJN", "PrivateScore", "MJSY", account + ".json"); }
    internal static string Diagnostics() { return File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARVOVELMapworks", "CloudStore", "diagnostics", "runtime589r2.diag")); }
    /// <summary>
    /// Reads Plugin's private static field "runtime" by reflection. If that field is renamed,
    /// GetField returns null and this throws NullReferenceException.
    /// </summary>
    internal static RuntimeService Runtime() { return (RuntimeService)typeof(Plugin).GetField("runtime", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
    // Ticks the game for a while and answers Tick's last reply.
    internal static string TickFor(int ms) { var clock = Stopwatch.StartNew(); string reply; do { reply = Call("GarvovelTick", "1"); Thread.Sleep(100); } while (clock.ElapsedMilliseconds < ms && reply.StartsWith("LCWID1|READY")); return reply; }
    /// <summary>
    /// Polls every 50 ms and checks the condition once more after time runs out. Any side effects
    /// in the condition, such as a Tick call, therefore run one extra time.
    /// </summary>
    internal static bool Until(Func<bool> condition, int ms = 10000) { var clock = Stopwatch.StartNew(); while (!condition() && clock.ElapsedMilliseconds < ms) Thread.Sleep(50); return condition(); }
}

public class GameTests {
    /// <summary>
    /// Names without their "Garvovel" prefix. The test prepends it when it asks whether each one is
    /// registered.
    /// </summary>
    static readonly string[] Natives = { "NewTicket", "Begin", "Read", "Poll", "ReadCompletion", "Accept", "Seal", "Start", "Tick", "Save" };
    [GameFact] public void LoadingTheGameRegistersTheTenNatives() {
        using (World.MapRun()) Assert.All(Natives, n => Assert.True(Host.Game.Registered("Garvovel" + n), n));
    }
    /// <summary>
    /// Inside a map, a second Start for the same account answers BUSY, and after that Tick answers
    /// ERROR for both arguments. Outside a map Start answers OFF, and a map file whose extension is
    /// .txt gives ERROR.
    /// </summary>
    [GameFact] public void StartWaitsOnceAndRefusesOutsideAMapOrOnAnotherFileType() {
        var account = World.Account();
        using (World.MapRun()) {
            Assert.Equal("LCWID1|WAIT", World.Start(account)); Assert.Equal("LCWID1|BUSY", World.Start(account));
            Assert.Equal("LCWID1|ERROR", World.Call("GarvovelTick", "0")); Assert.Equal("LCWID1|ERROR", World.Call("GarvovelTick", "1"));
        }
        Assert.Equal("LCWID1|OFF", World.Start(account));
        var text = Path.ChangeExtension(World.Map, ".txt"); File.Copy(World.Map, text, true);
        World.OnGame(() => { Host.Game.Install(text); return 0; });
        // The finally block installs test.w3x again, because later tests share this game and
        // expect the original map.
        try { using (World.MapRun()) Assert.Equal("LCWID1|ERROR", World.Start(account)); }
        finally { World.OnGame(() => { Host.Game.Install(World.Map); return 0; }); }
    }
    /// <summary>
    /// With no archive yet, the private score {gold:120, level:7} is imported as revision 1. A
    /// second run, after the store has changed to gold 999, must leave the archive deep-equal to
    /// the first, so the import is not repeated.
    /// </summary>
    [GameFact] public void FirstRunImportsThePrivateScoreAndALaterRunLoadsTheArchive() {
        // The store's directory is created first, because File.WriteAllText does not create
        // missing folders.
        var account = World.Account(); Directory.CreateDirectory(Path.GetDirectoryName(World.Store(account)));
        File.WriteAllText(World.Store(account), "{\"gold\":120,\"level\":7}");
        using (World.MapRun()) World.Ready(account);
        var archive = World.Archive(account);
        Assert.Equal(1, (int)archive["revision"]); Assert.Equal(120, (int)archive["values"]["gold"]);
        Assert.Contains("STAGES|0|11|", World.Diagnostics());
        File.WriteAllText(World.Store(account), "{\"gold\":999}");
        using (World.MapRun()) World.Ready(account);
        Assert.True(JToken.DeepEquals(archive, World.Archive(account)));
    }
    [GameFact] public void TheLeaseIsRenewedAndAnotherGameWaitsUntilItIsReleased() {
        var account = World.Account(); var home = Fixture.TempDir();
        // Starts a second game, Host.exe under the mono32 launcher, on the same map and plug-in.
        // Its path is resolved relative to the test output directory.
        var other = new ProcessStartInfo(Path.Combine(World.Bin, "../../../../stubs/mono32"), "Host.exe " + World.Map + " GARVOVEL.RuntimeCompanion.dll") { WorkingDirectory = World.Bin, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // The child gets its own home and XDG data directories but the same control origin. It
        // therefore has separate local stores but talks to the same server.
        other.EnvironmentVariables["HOME"] = other.EnvironmentVariables["XDG_DATA_HOME"] = home; other.EnvironmentVariables["GARVOVEL_CONTROL_ORIGIN"] = World.Origin;
        using (World.MapRun()) {
            World.Ready(account);
            using (var game = Process.Start(other)) {
                // Closing standard input ends the child's list of commands: it starts the same
                // account under another tag, then blocks on a Tick wait.
                game.StandardInput.WriteLine("GarvovelStart MJSY " + account + " secret \"\" Other#2"); game.StandardInput.WriteLine("wait GarvovelTick 1"); game.StandardInput.Close();
                // This game must stay READY through 31 s of ticking while the child is still
                // waiting, which shows the lease holds across that span.
                Assert.StartsWith("LCWID1|READY|", World.TickFor(31000));
                Assert.Contains("HTTP|4|200", World.Diagnostics());
                Assert.False(game.HasExited);
                // Ending this map lets the child's pending wait finish with READY. ReadToEnd then
                // collects the child's output until it exits.
                World.OnGame(() => { Host.Game.MapEnd(); return 0; });
                var output = game.StandardOutput.ReadToEnd(); game.WaitForExit();
                Assert.Contains("GarvovelTick -> LCWID1|READY|", output);
            }
        }
    }
    [GameFact] public void ARefusedRenewalEndsTheSession() {
        // The second server has its own empty data directory, so it never saw the account that
        // Ready opens on the main server.
        using (var stranger = new CloudServer("http://127.0.0.1:0/", Fixture.TempDir()))
        using (World.MapRun()) {
            World.Ready(World.Account());
            World.UseOrigin(stranger.Origin);
            // After the origin switch, Tick must leave READY and answer ERROR within 40 s. The
            // finally block points back to the shared server for later tests.
            try { Assert.Equal("LCWID1|ERROR", World.TickFor(40000)); }
            finally { World.UseOrigin(World.Cloud.Origin); }
        }
    }
    [GameFact] public void RouteNativesIssueBeginAndReadSnapshots() {
        using (World.MapRun()) {
            // The first six characters of the reply are dropped to get the ticket.
            var ticket = World.Call("GarvovelNewTicket").Substring(6);
            var snapshot = World.Call("GarvovelBegin", ticket).Split('|');
            // Begin's reply is pipe-separated: field 0 is LCWR1 and field 3 is the ticket. Reading
            // field 2 back must return the same snapshot.
            Assert.Equal(new[] { "LCWR1", ticket }, new[] { snapshot[0], snapshot[3] });
            Assert.Equal(string.Join("|", snapshot), World.Call("GarvovelRead", snapshot[2]));
            // A ticket too short and a 32-character lowercase value that was never issued are both
            // refused as INPUT, as is field 2 with an extra leading zero.
            foreach (var bad in new[] { "xyz", new string('a', 32) }) Assert.Equal("LCWE1|INPUT", World.Call("GarvovelBegin", bad));
            Assert.Equal("LCWE1|INPUT", World.Call("GarvovelRead", "0" + snapshot[2]));
        }
        Assert.Equal("LCWE1|OFF", World.Call("GarvovelNewTicket"));
    }
    /// <summary>
    /// Once the map has ended, each family of natives answers OFF under its own prefix: LCWID1,
    /// CSB1, CNERR and LCWE1.
    /// </summary>
    [GameFact] public void MapEndTurnsEveryNativeOff() {
        using (World.MapRun()) World.Ready(World.Account());
        Assert.Equal("LCWID1|OFF", World.Call("GarvovelTick", "1"));
        Assert.Equal("CSB1|OFF", World.Call("GarvovelSave", "2|status"));
        Assert.Equal("CNERR|OFF", World.Call("GarvovelPoll", "x"));
        Assert.Equal("LCWE1|OFF", World.Call("GarvovelRead", "1"));
    }
}
