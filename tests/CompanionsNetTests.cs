using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stubs;
using UnityEngine;
using Xunit;
using static CompanionsTests;

// 006 QuareTec over the network: a player joined to a dedicated server (QuareTecGate and QuareTecRecall on it).
public class CompanionsNetTests
{
    static bool Wait(Func<bool> cond, float seconds = 20f) { return Engine.RunUntil(cond, seconds, true); }
    static void Pause(float seconds) { Engine.RunUntil(() => false, seconds, true); }

    /// <summary>The player's platform id, as the server's admin list holds it.</summary>
    static string Id(string name) { return (76561197960265728L + (uint)name.GetStableHashCode()).ToString(); }

    /// <summary>Joins the server (again: as the character of the earlier session) and waits for its gate's answer.</summary>
    static Player Join(int port, bool again = false)
    {
        var p = World.Start("127.0.0.1:" + port, keepSaves: again);
        Assert.True(Wait(() => Shown("[Gate] companions")));
        return p;
    }

    /// <summary>A first session: she is made and left 3000 m away, out of the area the server sends.</summary>
    static void LeaveHerFarAway(int port, string name, Action<GameObject> before = null)
    {
        var p = Join(port);
        var her = NewCompanion(p, name);
        before?.Invoke(her);
        her.transform.position = new Vector3(3000f, 0f, 0f);
        Pause(1f);
    }

    [Fact]
    public void AJoinedPlayerFindsHerThroughTheServerAndCallsHerFromAfar()
    {
        int port = World.StartServer(new Dictionary<string, string> { { "adminlist.txt", Id("Tester") + "\n" } });
        LeaveHerFarAway(port, "Freya", her =>
        {
            OpenOps();
            Assert.True(Gui.Shows("Settings  (admin)"));   // the server's answer: this player is on its admin list
            Press("Stay here");
        });

        var p = Join(port, true);
        Assert.True(Shown("[Gate] companions ON"));
        Pause(5f);
        Assert.Null(Her());   // she stays where she was told: the recall after logging in leaves her
        OpenOps();
        Press("Find my companion");
        Assert.True(Wait(() => Gui.Shows(" m east - pinned on your map")));
        Assert.True(Shown("[Find] the server says Freya is at"));

        Host.Loader.Type("Freya, come here");
        Assert.True(Wait(() => Her() != null && Vector3.Distance(Her().transform.position, p.transform.position) < 4f, 60f));
        Assert.True(Wait(() => Shown("[Call] Freya arrived after")));
    }

    [Fact]
    public void AfterLoggingInTheServerBringsHerAndThePlayersGameTakesHerBack()
    {
        int port = World.StartServer();
        LeaveHerFarAway(port, "Sigrun");
        var p = Join(port, true);
        Assert.True(Wait(() => Her() != null, 60f));
        Assert.InRange(Vector3.Distance(Her().transform.position, p.transform.position), 0f, 4f);
        // The server left her unowned: the owner's game takes her back.
        Assert.True(Wait(() => Her().GetComponent<ZNetView>().IsOwner()));
        // The rules: not on the server's admin list, so the settings stay closed.
        OpenOps();
        Assert.True(Gui.Shows("Settings - admins only"));
    }

    [Fact]
    public void MetalKeepsHerAwayUntilTheSecondCallLeavesItInAPile()
    {
        int port = World.StartServer();
        LeaveHerFarAway(port, "Ragna", her =>
        {
            var ore = ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>().m_itemData.Clone();
            ore.m_stack = 10;
            her.GetComponent<Humanoid>().GetInventory().AddItem(ore);
        });

        var p = Join(port, true);
        Assert.True(Wait(() => Shown("Ragna carries")));
        Assert.Null(Her());
        Host.Loader.Type("Ragna come");
        Assert.True(Wait(() => Her() != null && Vector3.Distance(Her().transform.position, p.transform.position) < 4f, 60f));
        Assert.True(Wait(() => Shown("Ragna left 1 item(s) in a pile")));
        Assert.Equal(0, Her().GetComponent<Humanoid>().GetInventory().NrOfItems());
    }

    [Fact]
    public void AServerWhoseGateIsOffKeepsCompanionsAway()
    {
        int port = World.StartServer(new Dictionary<string, string> { { "BepInEx/config/quaretec.gate.cfg", "[Gate]\nCompanionsOn = false\n" } });
        Join(port);
        Assert.True(Shown("[Gate] companions OFF - the admin switched companions off on this server"));
        Inputs.Tap(KeyCode.J);
        Assert.False(Gui.Shows("A new companion"));
        Assert.True(Shown("Companions are switched off on this server."));
    }

    [Fact]
    public void HerPositionIsSentAtTheConfiguredRateOnly()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Hilda");
        var z = her.GetComponent<ZNetView>().GetZDO();
        p.transform.position = new Vector3(0f, 0f, 40f);
        Vector3 start = her.transform.position, last = z.GetPosition();
        int sends = 0;
        for (int i = 0; i < 100; i++) { Engine.Frame(); if (z.GetPosition() != last) { sends++; last = z.GetPosition(); } }
        Assert.True(Vector3.Distance(start, her.transform.position) > 5f);   // she walked every frame of the 2 s
        Assert.InRange(sends, 6, 10);                                        // 4 a second (NetUpdatesPerSecond)
    }

    [Fact]
    public void MemoryLeftOnHerObjectMovesToHerFileWithABackup()
    {
        var p = World.Start(name: "Ingrid");   // her store is new in this run: its backup is made once a run
        var z = NewCompanion(p, "Tora").GetComponent<ZNetView>().GetZDO();
        z.Set("Skald_Brain", "what an older version kept on her");
        Engine.Run(6f);
        Assert.Equal("", z.GetString("Skald_Brain"));
        string dir = Path.Combine(Path.GetDirectoryName(typeof(Companions.CompanionsPlugin).Assembly.Location), "brains", ZNet.instance.GetWorldUID().ToString());
        string b64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("what an older version kept on her"));
        Assert.Contains(Directory.GetFiles(dir, "netstore_*_migrated_*.txt"), f => File.ReadAllText(f).Contains("Skald_Brain\t" + b64));
        Assert.Contains(Directory.GetFiles(dir, "netstore_*.txt").Where(f => !f.Contains("_migrated_")), f => File.ReadAllText(f).Contains("Skald_Brain\t" + b64));
    }

    [Fact]
    public void QuickStacksAreaSearchLeavesHerBagOut()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Dagny");
        var chest = new GameObject("chest").AddComponent<Container>();
        chest.transform.position = p.transform.position + Vector3.right * 2f;
        var found = QuickStackStore.ContainerFinder.FindContainersInRange(p.transform.position, 10f);
        Assert.Contains(chest, found);
        Assert.DoesNotContain(her.GetComponent<Container>(), found);
    }

    [Fact]
    public void TheServersRelayCollectsHerLogAndAnOlderVersionIsWarnedOf()
    {
        int port = World.StartServer(new Dictionary<string, string> { { "BepInEx/config/quaretec.relay.cfg", "[Relay]\nCollectLogs = true\n" } });
        Engine.Reset();
        Engine.Frame();   // the main menu: a frame with no world (the version check registers again after it)
        var p = Join(port);
        Assert.True(Wait(() => Shown("[Relay] this server collects companion logs")));
        NewCompanion(p, "Ylva");
        string log = Path.Combine(World.ServerDirs[port], "BepInEx", "QuareTecLogs", "Tester.log");
        Assert.True(Wait(() => File.Exists(log) && File.ReadAllText(log).Contains("Ylva"), 30f));
        // Another player joins: his game announces its version once he is in the world.
        World.StartClient(port, "Bjorn");
        Assert.True(Wait(() => Shown("[Version] Bjorn runs Skald 0.11.33.4 - same as you")));

        // Another player's game announces an older version through the server.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "Skald_Version", "0.10.0.0", "Bjorn");
        Assert.True(Wait(() => Shown("[Version] MISMATCH: Bjorn runs QuareTec 0.10.0.0")));
        Assert.NotEmpty(World.Log("QuareTec version mismatch"));
    }
}
