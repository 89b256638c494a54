/*
 * Game tests for the save path on the shared World game. They cover GarvovelSave's staging and
 * status replies, reconciliation after the server moves ahead, and the Poll, ReadCompletion,
 * Accept and Seal walk of a committed save. They also cover an import that fails on the network
 * and is finished later by ExplicitRetryImport. Every test calls Ready, or waits for the start to
 * settle, before saving.
 */
using System.IO;
using System.Linq;
using Xunit;

public class SaveTests {
    /// <summary>
    /// Each poll ticks the game first, then compares the native's reply for an exact match, for up
    /// to ten seconds.
    /// </summary>
    static bool PumpedUntil(string native, string arg, string reply) { return World.Until(() => { World.Call("GarvovelTick", "1"); return World.Call(native, arg) == reply; }); }
    [GameFact] public void SavesCommitTheNextRevisionsAndBadInputIsRefused() {
        var account = World.Account();
        Assert.Equal("CSB1|OFF", World.Call("GarvovelSave", "1|gold=1"));
        using (World.MapRun()) {
            World.Ready(account);
            // Refused in order: an unknown operation, no payload, a control character in the key,
            // and a pair with no '='.
            foreach (var bad in new[] { "9|x", "1", "1|gold\u0001=1", "1|gold" }) Assert.Equal("CSB1|INPUT", World.Call("GarvovelSave", bad));
            Assert.StartsWith("CSB1|STAGED|", World.Call("GarvovelSave", "1|gold=5"));
            Assert.StartsWith("CSB1|PENDING|", World.Call("GarvovelSave", "2|status"));
            // After Ready the archive is at revision 1, so this first save commits revision 2 and
            // the next one commits 3.
            Assert.True(PumpedUntil("GarvovelSave", "2|status", "CSB1|IDLE|2"));
            Assert.StartsWith("CSB1|STAGED|", World.Call("GarvovelSave", "1|gold=-6"));
            Assert.True(PumpedUntil("GarvovelSave", "2|status", "CSB1|IDLE|3"));
            var archive = World.Archive(account);
            // A negative value is kept as given.
            Assert.Equal(3, (int)archive["revision"]); Assert.Equal(-6, (int)archive["values"]["gold"]);
            Assert.StartsWith("LCWID1|READY|", World.Call("GarvovelTick", "1"));
        }
        Assert.Equal("CSB1|OFF", World.Call("GarvovelSave", "2|status"));
    }
    [GameFact] public void ASaveBehindTheServersRevisionReconciles() {
        var account = World.Account();
        using (World.MapRun()) {
            World.Ready(account);
            // The server-side archive's revision is raised to 4 while the game still holds the
            // revision it loaded. The next save must then fail the session within 10 s and leave a
            // FAIL line in the diagnostics.
            var archive = World.Archive(account); archive["revision"] = 4; File.WriteAllText(Path.Combine(World.Data, account + ".json"), archive.ToString());
            World.Call("GarvovelSave", "1|gold=5");
            Assert.Equal("LCWID1|ERROR", World.TickFor(10000));
            Assert.Contains("FAIL|1|2|46|", World.Diagnostics());
        }
    }
    [GameFact] public void ACommittedSaveWalksFromPollToSeal() {
        Assert.Equal("CNERR|OFF", World.Call("GarvovelPoll", "x"));
        using (World.MapRun()) {
            World.Ready(World.Account());
            World.Call("GarvovelSave", "1|gold=8");
            Assert.True(World.Until(() => { World.Call("GarvovelTick", "1"); return World.Call("GarvovelPoll", "x") != "CN1|NONE"; }));
            // The completion id follows the first ten characters of the poll reply.
            var id = World.Call("GarvovelPoll", "x").Substring(10);
            Assert.StartsWith("CN1|SAVE|" + id + "|2|", World.Call("GarvovelReadCompletion", id));
            Assert.Equal("CN1|ACCEPTED|" + id, World.Call("GarvovelAccept", id));
            Assert.Equal("CN1|SEALED|" + id, World.Call("GarvovelSeal", id));
            Assert.Equal("CN1|NONE", World.Call("GarvovelPoll", "x"));
            // Once an id is sealed, it can no longer be read back.
            Assert.Equal("CNERR|INPUT", World.Call("GarvovelReadCompletion", id));
            Assert.Equal("CNERR|INPUT", World.Call("GarvovelAccept", "not-an-id"));
        }
    }
    // The diagnostics' TIMING line: the kind of the last native request and whether it is still waiting to be pumped.
    static string[] Timing() { return (World.Diagnostics().Split('\n').FirstOrDefault(l => l.StartsWith("TIMING|")) ?? "TIMING|0|0").Split('|'); }
    /// <summary>
    /// Runs the runtime's OwnerTick on the game thread, the thread that runs the plug-in's natives.
    /// </summary>
    static void Pump() { World.OnGame(() => { World.Runtime().OwnerTick(); return 0; }); }
    [GameFact] public void ExplicitRetryFinishesAFailedImportFromTheJournal() {
        var account = World.Account(); Directory.CreateDirectory(Path.GetDirectoryName(World.Store(account)));
        File.WriteAllText(World.Store(account), "{\"gold\":3}");
        using (World.MapRun()) {
            Assert.Equal("LCWID1|WAIT", World.Start(account));
            Assert.True(World.Until(() => World.Call("GarvovelTick", "1") != "LCWID1|WAIT" || World.Runtime().State != "OFF"));
            // Pumps only while a request is waiting, and stops once the last request's kind is
            // "4". The retry below then starts from that step.
            Assert.True(World.Until(() => { var t = Timing(); if (t[1] == "4") return true; if (t[2] == "1") Pump(); return false; }));
            World.UseOrigin("http://127.0.0.1:1");
            try { Pump(); Assert.True(World.Until(() => World.Runtime().State == "RECONCILE")); }
            finally { World.UseOrigin(World.Cloud.Origin); }
            Assert.Null(World.Archive(account));
            // The explicit retry finishes the import from the journal: the state becomes READY and
            // the server's archive gets gold 3 from the store.
            World.Runtime().ExplicitRetryImport().Wait();
            Assert.Equal("READY", World.Runtime().State);
            Assert.Equal(3, (int)World.Archive(account)["values"]["gold"]);
            Assert.StartsWith("LCWID1|READY|", World.Call("GarvovelTick", "1"));
        }
    }
}
