/*
 * Runs end-to-end tests of the boss power gate. Each test starts a dedicated server whose config
 * points the gate at a freshly emptied folder, sometimes pre-filled with ledger files, then joins
 * a local client and acts in the world. Results are checked by polling what the server writes into
 * that folder (kills log, earned list, grants, status) and the client and server logs, so most
 * assertions wait for a condition rather than read once. Kill and Use simulate a boss death and a
 * stone interaction, and Power reads the player's private guardian power field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Stubs;
using UnityEngine;
using Xunit;

// 002 RalneRio: the boss power ledger on a dedicated server, and the gate at the boss stones.
public class PowerGateTests
{
    /// <summary>
    /// Serves both as the config file name and as the Harmony id the last test re-patches under.
    /// </summary>
    const string Guid = "rensatec.obleno.powergate";

    // A dedicated server whose ledger folder is a fresh temporary folder holding the given files.
    static int Server(string dir, string settings, Dictionary<string, string> files = null)
    {
        // Deleting first keeps files from an earlier run out of the ledger this server reads.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        // Each key is a file name inside the folder and each value its whole content; a null map
        // writes nothing.
        foreach (var f in files ?? new Dictionary<string, string>()) File.WriteAllText(Path.Combine(dir, f.Key), f.Value);
        // The test's extra settings are appended as raw lines under the same section, so each must
        // end with a newline; the returned int is the server's port, used by Join and ServerDirs.
        return World.StartServer(new Dictionary<string, string> { { "BepInEx/config/" + Guid + ".cfg", "[PowerGate]\nFolder = " + dir + "\n" + settings } });
    }

    static string Folder(string name) { return Path.Combine(World.Dir, "powergate-" + name); }
    /// <summary>
    /// A missing or locked file reads as empty, so polling loops keep waiting instead of throwing.
    /// </summary>
    static string Read(string path) { try { return File.ReadAllText(path); } catch (IOException) { return ""; } }
    static bool Wait(Func<bool> cond, float seconds = 20f) { return Engine.RunUntil(cond, seconds, true); }
    /// <summary>
    /// The condition never holds, so this just runs the engine for the full time.
    /// </summary>
    static void Pause(float seconds) { Engine.RunUntil(() => false, seconds, true); }

    static Player Join(int port)
    {
        var p = World.Start("127.0.0.1:" + port);
        // Join returns only once the server peer exists and is ready, so later steps can rely on
        // the connection.
        Assert.True(Wait(() => ZNet.instance.GetServerPeer() != null && ZNet.instance.GetServerPeer().IsReady()));
        return p;
    }

    static void Kill(string prefab, Vector3 at, Player attacker)
    {
        var boss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
        // a first blow, then the last one
        foreach (float damage in new[] { 10f, 1000f })
        {
            // Each blow waits a second of engine time first; with a null attacker the boss dies
            // without any player hit.
            Pause(1f);
            var hit = new HitData();
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(attacker);
            boss.Damage(hit);
        }
    }

    static void Use(Player p, string stone)
    {
        // The stone is spawned 2 m in front of the player so the E tap reaches it, and one frame
        // lets it register before the input.
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(stone), p.transform.position + Vector3.forward * 2f, Quaternion.identity);
        Engine.Frame();
        Inputs.Tap(KeyCode.E);
        // Three seconds let any request to the server and its answer arrive before the caller
        // checks the power.
        Engine.Run(3f);
    }

    /// <summary>
    /// Reads the private field through reflection; a refused stone leaves it as an empty string.
    /// </summary>
    static string Power(Player p) { return (string)AccessTools.Field(typeof(Player), "m_guardianPower").GetValue(p); }

    [Fact]
    public void BossKillCreditsTheNearPlayerOnly()
    {
        string dir = Folder("kill");
        var p = Join(Server(dir, ""));
        string kills = Path.Combine(dir, "powergate_kills.jsonl"), earned = Path.Combine(dir, "powergate_earned.tsv");

        Kill("Eikthyr", new Vector3(0f, 0f, 10f), p);
        // The kills log gets a line for every boss death, but the earned list only for a credited
        // player, here one who hit the boss and was in range.
        Assert.True(Wait(() => Read(kills).Contains("eikthyr")));
        // The earned line is tab-separated: boss, a numeric id, the character name, then the
        // reason for credit.
        Assert.Matches("\teikthyr\t\\d+\tTester\thit \\+ in range\t", Read(earned));

        // The Elder falls 200 m away from the player, who never hit it.
        p.transform.position = new Vector3(200f, 0f, 0f);
        // The pause lets the server see the new position before the kill.
        Pause(1f);
        Kill("gd_king", new Vector3(0f, 0f, 10f), null);
        Assert.True(Wait(() => Read(kills).Contains("gdking")));
        // The player at (200, 0, 0) is 200.25 m from the boss at (0, 0, 10), logged as 200, with
        // no hit, so no credit.
        Assert.Contains("\"dist\":200,\"hit\":false,\"credited\":false", Read(kills));
        Assert.DoesNotContain("gdking", Read(earned));

        // Eikthyr again within 20 s: the same kill told twice, ignored.
        p.transform.position = Vector3.zero;
        Kill("Eikthyr", new Vector3(0f, 0f, 10f), p);
        Pause(3f);
        // Two non-empty kill lines (Eikthyr, Elder) and one earned line show the repeated Eikthyr
        // kill added nothing.
        Assert.Equal(2, Read(kills).Split('\n').Count(l => l.Length > 0));
        Assert.Single(Read(earned).Split('\n'), l => l.Length > 0);
    }

    [Fact]
    public void LedgerMergesEarnedSeedAndOverridesAndRereadsChanges()
    {
        string dir = Folder("ledger");
        // Seeds all three input files: the override removes the earned grant, a seed row has a
        // blank id, and another names a boss the gate does not know.
        Server(dir, "", new Dictionary<string, string>
        {
            { "powergate_earned.tsv", "2026-01-01 10:00:00\teikthyr\t111\tAlice\twithin 75 m\t5\r\n" },
            { "powergate_seed.tsv", "# boss, steam, name\ngdking\t111\tAlice\nbonemass\t\tBob\nnosuchboss\t1\tX\n" },
            { "powergate_overrides.tsv", "remove\teikthyr\t111\tAlice\nadd\tdragon\t222\tCarl\n" },
        });
        string grants = Path.Combine(dir, "powergate_grants.json");
        Assert.True(Wait(() => Read(grants).Length > 0 && File.Exists(Path.Combine(dir, "powergate_status.json"))));
        // Grants are keyed "id|name", with an empty id left blank before the bar; each boss is
        // tagged with its source, the removed earned entry and the unknown boss are absent.
        Assert.Contains("\"grants\":{\"111|Alice\":{\"gdking\":\"seed\"},\"|Bob\":{\"bonemass\":\"seed\"},\"222|Carl\":{\"dragon\":\"admin\"}}", Read(grants));
        // The status still counts the one line in the earned file even though an override removed
        // its grant.
        Assert.Contains("\"earned_on_file\":1", Read(Path.Combine(dir, "powergate_status.json")));

        // Appending to the overrides while the server runs must be picked up without a restart,
        // and the new admin grant joins the existing seed grant under the same key.
        File.AppendAllText(Path.Combine(dir, "powergate_overrides.tsv"), "add\tqueen\t\tBob\n");
        Assert.True(Wait(() => Read(grants).Contains("\"|Bob\":{\"bonemass\":\"seed\",\"queen\":\"admin\"}")));
    }

    [Fact]
    public void GrantsReachAJoinedClientWhichAnswersItsVersion()
    {
        // A minimum client version above the client's own 0.2.3 is what triggers the out-of-date
        // notice.
        int port = Server(Folder("join"), "MinClientVersion = 0.9.0\n", new Dictionary<string, string> { { "powergate_seed.tsv", "eikthyr\t\tTester\n" } });
        Join(port);
        Assert.True(Wait(() => World.Log("the server sent your earned bosses (1 character(s)").Length > 0));
        string serverLog = Path.Combine(World.ServerDirs[port], "out.log");
        Assert.True(Wait(() => Read(serverLog).Contains("PowerGate: Tester has the Power Gate mod 0.2.3.")));
        // 0.2.3 is older than the server's 0.9.0: told once.
        Assert.True(Wait(() => World.Log("Obleno client pack out of date. Power Gate 0.2.3").Length > 0));
        // Six more seconds with still one notice shows it is not repeated.
        Pause(6f);
        Assert.Single(World.Log("Obleno client pack out of date. Power Gate 0.2.3"));
    }

    [Fact]
    public void StoneRefusesAnUnbeatenBossAndGivesABeatenOnesPower()
    {
        string dir = Folder("stone");
        var p = Join(Server(dir, "", new Dictionary<string, string> { { "powergate_seed.tsv", "eikthyr\t\tTester\n" } }));
        // Waits for the grants to reach the client before any stone is used.
        Assert.True(Wait(() => World.Log("the server sent your earned bosses").Length > 0));

        Use(p, "BossStone_TheElder");
        Assert.Single(World.Log("You have not defeated The Elder yet."));
        Assert.Equal("", Power(p));
        // The refusal is also logged on the server as a blocked_at_stone event for that character.
        Assert.True(Wait(() => Read(Path.Combine(dir, "powergate_kills.jsonl")).Contains("\"boss\":\"gdking\",\"event\":\"blocked_at_stone\",\"name\":\"Tester\"")));

        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsOfType<ItemStand>()[0].gameObject);
        Use(p, "BossStone_Eikthyr");
        Assert.Equal("GP_Eikthyr", Power(p));
    }

    [Fact]
    public void AGrantByHisSteamIdAndOneForEveryoneUnderHisNameBothWork()
    {
        // HostName is called statically through reflection; its value fills the id column, so the
        // first seed row matches by id and the second only by name.
        string steam = (string)AccessTools.Method(typeof(ZNet), "HostName").Invoke(null, null);
        var p = Join(Server(Folder("both"), "", new Dictionary<string, string> { { "powergate_seed.tsv", "eikthyr\t" + steam + "\tTester\ngdking\t\tTester\n" } }));
        Assert.True(Wait(() => World.Log("the server sent your earned bosses").Length > 0));

        Use(p, "BossStone_Eikthyr");
        Assert.Equal("GP_Eikthyr", Power(p));
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsOfType<ItemStand>()[0].gameObject);
        Use(p, "BossStone_TheElder");
        Assert.Equal("GP_TheElder", Power(p));
    }

    [Fact]
    public void AClientWithoutTheModIsRemindedThenDisconnectedAt80Seconds()
    {
        string dir = Folder("nomod");
        int port = Server(dir, "RequireClientMod = true\n");
        // This client lacks the mod's network side: it never answers RalneRio_Hello.
        var hello = AccessTools.Method(typeof(ZNet), "OnNewConnection");
        var patch = AccessTools.Method(AccessTools.TypeByName("Rensatec.Obleno.PowerGate.NetPatches"), "NewConnection");
        var h = new Harmony(Guid);
        h.Unpatch(hello, patch);
        try
        {
            Join(port);
            // Allows 90 s because the disconnect is due at 80 s.
            Assert.True(Wait(() => World.Log("DISCONNECTED in").Length > 0, 90f));
            // Then up to 40 s more for the connection to actually drop.
            Assert.True(Wait(() => ZNet.instance.GetServerPeer() == null, 40f));
            Assert.Contains("\"event\":\"no_mod_disconnect\",\"name\":\"Tester\"", Read(Path.Combine(dir, "powergate_kills.jsonl")));
        }
        finally { h.Patch(hello, postfix: new HarmonyMethod(patch)); }
    }
}
