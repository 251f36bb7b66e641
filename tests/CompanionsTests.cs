/*
 * Drives a scripted game world through the companion plugin and checks what players see, what is
 * saved and what lands on disk. The first test starts a server with an old-format config file and
 * then reads back the migrated config, its backup, the schema marker and the log header. The other
 * tests start a fresh world and create a companion through NewCompanion before exercising one
 * feature each. Those features are following, the J tap and hold, the Ops panel rows, the
 * interaction wheel and calls typed in chat. The static helpers (Read, Her, Shown, Press, OpenOps,
 * OpenWheel) are shared by every test and are internal so that other test classes can reuse them.
 * Each test depends on the stub world having been restarted first, because Her finds the companion
 * by its clone name and only one is expected to exist.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stubs;
using UnityEngine;
using Xunit;

// 006 QuareTec: the Skald companion.
public class CompanionsTests
{
    const string Guid = "rensatec.obleno.skald";

    static string Read(string path)
    {
        // FileShare.ReadWrite lets the read succeed even while the running plugin still holds the
        // file open for writing, as it does with its own log.
        using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var r = new StreamReader(s)) return r.ReadToEnd();
    }

    /// <summary>
    /// The lookup is by the instantiated object's name, so it returns the first companion in the
    /// scene, and null once she has been released or destroyed.
    /// </summary>
    internal static GameObject Her() { return GameObject.Find("HC_Companion(Clone)"); }

    /// <summary>
    /// The "] " prefix makes the search match only log lines whose message text starts with the
    /// given words right after a closing bracket, not every line that contains them somewhere.
    /// </summary>
    internal static bool Shown(string part) { return World.Log("] " + part).Length > 0; }

    /// <summary>A player in a fresh world presses J, names her in the companion window and creates her.</summary>
    internal static GameObject NewCompanion(Player p, string name)
    {
        // He has just come in: not yet settled on this spot for her idle practice (an earlier test's player may have been).
        p.transform.position += Vector3.forward * 10f; Engine.Frame(); p.transform.position -= Vector3.forward * 10f;
        // The window is only expected when the player has no companion yet, so the caller must
        // start from a world without one.
        Inputs.Tap(KeyCode.J);
        Assert.True(Gui.Shows("A new companion"));
        Gui.Type(name);
        Gui.Click("Create companion");
        // The short run gives the spawned companion time to appear before Her looks her up, so a
        // null result here means she was never created.
        Engine.Run(0.1f);
        return Her();
    }

    /// <summary>
    /// The two frames give the click a chance to take effect and the panel to redraw before the
    /// caller asserts on what is shown.
    /// </summary>
    internal static void Press(string row) { Gui.Click(row); Engine.Frame(); Engine.Frame(); }

    [Fact]
    public void StartBindsMigratesTheOldConfigWithABackupAndWritesTheLogHeader()
    {
        // The existing "server*" folders are counted before StartServer runs. With server0 and
        // server1 already present, this path points at server2, the folder the new server is
        // expected to use.
        string dir = Path.Combine(World.Dir, "server" + Directory.GetDirectories(World.Dir, "server*").Length, "BepInEx");
        World.StartServer(new Dictionary<string, string>
        {
            { "BepInEx/config/" + Guid + ".cfg", "[Combat]\nSightRange = 120\nStaminaRetreatPct = 0.4\n\n[Controls]\nConfigPanelKey = F8\n" }
        });
        // The config is read back only after StartServer, so it shows the file after the plugin's
        // bind and migration, not the seeded text.
        string cfg = Read(Path.Combine(dir, "config", Guid + ".cfg"));
        Assert.Contains("SightRange = 190", cfg);          // an old default moves to the new one
        Assert.Contains("ConfigPanelKey = F9", cfg);
        // A value that differs from the old default is kept, while SightRange moves from 120 to
        // 190 because 120 was the old default.
        Assert.Contains("StaminaRetreatPct = 0.4", cfg);   // a value the admin typed stays
        Assert.Contains("[Brain]", cfg);
        // Single() fails if there is no backup or more than one, so the migration must write
        // exactly one copy into "_old".
        string backup = Directory.GetFiles(Path.Combine(dir, "config", "_old")).Single();
        Assert.Contains(".pre_schema4_", backup);
        Assert.Contains("SightRange = 120", Read(backup));
        Assert.Equal("4", Read(Path.Combine(dir, "plugins", "QuareTec", "skald_config_schema.txt")));
        // Exactly one log file is expected, so a second plugin start in the same folder would make
        // this line throw.
        string log = Read(Directory.GetFiles(Path.Combine(dir, "plugins", "QuareTec", "logs"), "skald-*.log").Single());
        Assert.Contains("=== QuareTec 0.11.33.4 log started", log);
        Assert.Contains("--- session header ---", log);
        Assert.Contains("[Combat] SightRange = 190", log);
        Assert.Contains("[Upgrade] config Combat.SightRange: 120 -> 190", log);
    }

    [Fact]
    public void JWithNoCompanionOpensTheWindowThatCreatesAnOwnedNamedFollower()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Freya");
        Assert.NotNull(her);
        Assert.Equal("Freya", her.GetComponent<Character>().m_name);
        // The saved entry is keyed under a "Skald_Companion_" prefix and holds her name, and the
        // release path later checks that every such key has been removed.
        Assert.Contains(p.m_customData, kv => kv.Key.StartsWith("Skald_Companion_") && kv.Value == "Freya");
        Assert.True(Shown("Freya joins you."));
        Assert.False(Gui.Shows("A new companion"));

        // She follows: the player walks 30 m away and she comes after him.
        p.transform.position = new Vector3(0f, 0f, 30f);
        // Eight seconds for a 30 m gap is enough to bring her within the 4 m range asserted next.
        Engine.Run(8f);
        Assert.InRange(Vector3.Distance(her.transform.position, p.transform.position), 0f, 4f);

        // With her, J no longer opens the window; nor in his next session, where he is the same character and J calls her.
        Inputs.Tap(KeyCode.J);
        Assert.False(Gui.Shows("A new companion"));
        long id = p.GetPlayerID();
        // keepSaves restarts the world with the same saved character, and the next assertion
        // proves this by comparing player IDs.
        p = World.Start(keepSaves: true);
        Assert.Equal(id, p.GetPlayerID());
        Inputs.Tap(KeyCode.J);
        Assert.False(Gui.Shows("A new companion"));
        // On the second session J calls the companion she already has instead of creating a new
        // one, so the call message appears and the window does not.
        Assert.True(Shown("Freya is coming - ready to fight!"));
    }

    internal static void OpenOps()
    {
        // A hold of 0.7 s, as opposed to a tap, is what tells the Ops panel apart from the call
        // for help.
        Inputs.Hold(KeyCode.J);
        Engine.Run(0.7f);
        Inputs.Release(KeyCode.J);
        Engine.Run(0.5f);
        Assert.True(Gui.Shows("Companion Ops"));
    }

    [Fact]
    public void JTapCallsHelpAndJHoldOpensTheOpsPanelWhoseRowsDoWhatTheySay()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Astrid");
        // Placing her 80 m away shows that the J tap brings her to the player rather than waiting
        // for her to walk, since the next check follows with no run in between.
        her.transform.position = new Vector3(80f, 0f, 0f);
        Inputs.Tap(KeyCode.J);
        Assert.True(Shown("Astrid is coming - ready to fight!"));
        Assert.InRange(Vector3.Distance(her.transform.position, p.transform.position), 0f, 4f);

        OpenOps();
        Assert.True(Gui.Shows("Astrid"));
        Press("Stay here");
        Assert.True(Gui.Shows("Waiting here."));
        p.transform.position = new Vector3(0f, 0f, 40f);
        Engine.Run(3f);
        // She was next to the player before he moved 40 m, so more than 30 m apart shows that
        // "Stay here" held her in place.
        Assert.True(Vector3.Distance(her.transform.position, p.transform.position) > 30f);
        Press("Follow me");
        Engine.Run(8f);
        Assert.InRange(Vector3.Distance(her.transform.position, p.transform.position), 0f, 4f);
        Press("Stance: Balanced");
        Assert.True(Gui.Shows("Stance: Passive"));
        // The row text includes its current state, so the pressed row is found by its ON label,
        // and the OFF press right after turns the setting back.
        Press("Boss fights: come by itself - ON");
        Assert.True(Gui.Shows("Boss fights: come by itself - OFF"));
        Press("Boss fights: come by itself - OFF");
        Press("All buttons");
        Assert.True(Gui.Shows("hold E looking at her"));
        Press("Back");
        Press("My options");
        Press("Hints when I look at my companion: Always");
        Assert.True(Gui.Shows("Hints when I look at my companion: Off"));
        Press("Back");
        Press("Find my companion");
        Assert.True(Gui.Shows("close enough to see"));
        Press("Go to bed");
        // Pressed during the day, "Go to bed" only answers with a message.
        Assert.True(Shown("Astrid sleeps at night only."));
        // At night she walks to the nearest bed and sleeps there, till "Wake up".
        new GameObject("bed").AddComponent<Bed>().transform.position = her.transform.position + Vector3.right * 5f;
        // Rounds the net time up to the next multiple of 1200 and adds 600. For example, 1500
        // becomes 2 times 1200 plus 600, which is 3000, halfway into the next 1200-second block, a
        // point the test treats as night.
        ZNet.instance.SetNetTime((System.Math.Floor(ZNet.instance.GetTimeSeconds() / 1200.0) + 1.0) * 1200.0 + 600.0);
        Press("Go to bed");
        // RunUntil gives her up to 10 s to reach the bed placed 5 m to her right, after which the
        // panel offers "Wake up".
        Assert.True(Engine.RunUntil(() => Gui.Shows("Wake up"), 10f));
        Press("Wake up");
        Assert.True(Gui.Shows("Awake."));
        Assert.False(Gui.Shows("Wake up"));
        Press("Farm zones");
        Assert.True(Gui.Shows("Farm zones - Astrid: 0 zone(s)"));
        Press("Add a zone here");
        Assert.True(Gui.Shows("Farm zones - Astrid: 1 zone(s)"));
        Press("Done");

        // A home (set on her wheel): the Ops panel shows its zone and sends her there.
        OpenWheel(p, her);
        Press("Set home here");
        OpenOps();
        Press("Show home zone");
        Press("Larger (+5 m)");
        // Reaching 35 m after one +5 m step means the home zone started at 30 m.
        Assert.True(Gui.Shows("radius 35 m"));
        Press("Close");
        OpenOps();
        Press("Go home");
        Assert.True(Gui.Shows("Heading home (Stay Home is on)."));
        p.transform.position += new Vector3(0f, 0f, 30f);
        Engine.Run(3f);
        // Her home is where the player stood when he set it, so once he moves 30 m, a gap above 25
        // m shows she went home rather than after him.
        Assert.True(Vector3.Distance(her.transform.position, p.transform.position) > 25f);
        Press("Follow me");
        Press("Close");

        // Moving her 50 m away makes the teleport visible, since the next check expects her within
        // 4 m at once.
        her.transform.position = new Vector3(50f, 0f, 0f);
        OpenOps();
        Press("Teleport to me");
        Assert.True(Shown("Astrid is next to you."));
        Assert.InRange(Vector3.Distance(her.transform.position, p.transform.position), 0f, 4f);
        OpenOps();
        // Only the start of the countdown is matched, so any remaining time that begins with "1:5"
        // passes just after the teleport was used.
        Assert.True(Gui.Shows("Teleport to me  (ready in 1:5"));
        Press("Settings  (admin)");
        Assert.True(Gui.Shows("Companion Settings (admin)"));
        Press("Close");

        // Release takes two presses; her items go into a grave and J starts over.
        OpenOps();
        Press("Release / start over...");
        // The first press only arms the release and she stays, so a stray click cannot remove her.
        Assert.True(Gui.Shows("Press again within 5 s"));
        Assert.NotNull(Her());
        Press("Release / start over...");
        Assert.Null(Her());
        Assert.True(Shown("Astrid is gone."));
        // The release also deletes her saved entry, which is why J then opens the creation window
        // again.
        Assert.DoesNotContain(p.m_customData, kv => kv.Key.StartsWith("Skald_Companion_"));
        Inputs.Tap(KeyCode.J);
        Assert.True(Gui.Shows("A new companion"));
    }

    /// <summary>The player turns to her and holds E.</summary>
    internal static void OpenWheel(Player p, GameObject her)
    {
        Vector3 to = her.transform.position - p.transform.position;
        // The Y part of the direction is dropped so the player turns only around the vertical axis
        // and does not tilt toward her.
        p.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
        // Holding E for 0.8 s opens the wheel, and the frame after the release lets it draw.
        Inputs.Hold(KeyCode.E); Engine.Run(0.8f); Inputs.Release(KeyCode.E); Engine.Frame();
    }

    [Fact]
    public void HoldingELookingAtHerOpensTheWheelAndItsEntries()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Sigrun");
        Engine.Frame();
        OpenWheel(p, her);
        // The second argument names the missing entry in the failure message.
        foreach (string entry in new[] { "Follow me", "Stay here", "Set home here", "ZZZ  Go to bed", "Job: Wood", "Knowledge", "Padawan", "Live your life", "Permissions" })
            Assert.True(Gui.Shows(entry), entry);

        Press("Set home here");
        Assert.True(Shown("Sigrun lives here now"));
        // Picking an entry closes the wheel, so its entries are gone until OpenWheel is called
        // again.
        Assert.False(Gui.Shows("Knowledge"));

        OpenWheel(p, her);
        Press("Job: Wood");
        Assert.True(Shown("Sigrun works: Wood."));

        // The windows only the wheel opens; Esc closes each.
        foreach (var w in new[] { new[] { "Knowledge", "What Sigrun knows" }, new[] { "Padawan", "Padawan mode - Sigrun learns from you" },
            new[] { "Live your life", "Live Your Life - Sigrun works on their own" }, new[] { "Permissions", "Permissions - Sigrun" } })
        {
            // The wheel is reopened for each window because picking an entry closes it.
            OpenWheel(p, her);
            Press(w[0]);
            Assert.True(Gui.Shows(w[1]), w[1]);
            Inputs.Tap(KeyCode.Escape);
            Engine.Run(0.5f);
            Assert.False(Gui.Shows(w[1]), w[1]);
            // The first Esc closes the companion window. The extra run before the check gives it
            // time to close.
            Inputs.Tap(KeyCode.Escape);   // and the game menu that Esc opened too
        }
    }

    [Fact]
    public void CallingHerByNameInChatWarpsHerOrSheWalksWithMetal()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Ragna");
        her.transform.position = new Vector3(100f, 0f, 0f);
        // Chat is typed through the loader, and the text begins with her name followed by a comma.
        Host.Loader.Type("Ragna, come here");
        Engine.Run(0.5f);
        Assert.True(Shown("Ragna is coming."));
        Assert.InRange(Vector3.Distance(her.transform.position, p.transform.position), 0f, 4f);

        // Metal can't travel by magic: she walks, and a second call within 10 s leaves it in a pile.
        var ore = new ItemDrop.ItemData();
        ore.m_shared.m_name = "Copper ore";
        ore.m_shared.m_teleportable = false;
        her.GetComponent<Humanoid>().GetInventory().AddItem(ore);
        her.transform.position = new Vector3(100f, 0f, 0f);
        Host.Loader.Type("@Ragna follow");
        Engine.Run(1f);
        Assert.True(Shown("Ragna carries Copper ore - that can't travel by magic, so Ragna is walking to you"));
        float d = Vector3.Distance(her.transform.position, p.transform.position);
        // She started 100 m away, so a distance between 80 and 99 m after one second means she
        // walked part of the way and did not warp.
        Assert.InRange(d, 80f, 99f);
        Host.Loader.Type("Ragna come");
        Engine.Run(1f);
        Assert.InRange(Vector3.Distance(her.transform.position, p.transform.position), 0f, 4f);
        // The second call moves her next to the player at once and leaves her inventory empty,
        // because the ore was left behind.
        Assert.Equal(0, her.GetComponent<Humanoid>().GetInventory().NrOfItems());

        // Fallen, she can't come: the call says when she returns.
        var hit = new HitData();
        // A thousand blunt damage is far above anything she can survive, so the hit makes her
        // fall.
        hit.m_damage.m_blunt = 1000f;
        her.GetComponent<Character>().Damage(hit);
        Engine.Run(0.5f);
        Assert.True(Shown("Ragna fell."));
        Host.Loader.Type("Ragna come");
        Engine.Run(0.5f);
        Assert.True(Shown("Ragna has fallen and comes back in 5 min."));
    }
}
