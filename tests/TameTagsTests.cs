/*
 * Tests ownership of tamed animals in a world started through the stubs. Creatures are spawned
 * from prefabs and tamed by invoking the game's non-public Tame method, and ownership is read back
 * from the creature's ZDO keys. Other adds a second player, so the nearest-player rule and damage
 * protection can be tested. The last test runs a dedicated server that polls a control file:
 * writing a JSON command there assigns an owner or rescans, and Entry picks single tames out of
 * the server's registry JSON.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Stubs;
using UnityEngine;
using Xunit;

// 007 LorveTro: owners for tamed animals.
public class TameTagsTests
{
    /// <summary>
    /// Folder the server takes the control file from and writes the registry to.
    /// </summary>
    const string ControlDir = @"H:\GameServers\Control\Valheim\";

    static Character Spawn(string prefab, float x, float z = 0f)
    {
        return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity).GetComponent<Character>();
    }

    /// <summary>What the game does once the creature has been fed long enough.</summary>
    static void Tame(Character c)
    {
        // Reflection is needed because the method is non-public; it runs on the creature's
        // Tameable, so a prefab without one would throw.
        typeof(Tameable).GetMethod("Tame", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c.GetComponent<Tameable>(), null);
    }

    static Player Other(string name, float x)
    {
        var p = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(x, 0f, 0f), Quaternion.identity).GetComponent<Player>();
        // The fixed id 777 is what the owner key must hold for creatures tamed nearest this
        // player.
        p.SetPlayerID(777, name);
        return p;
    }

    static ZDO Zdo(Component c) { return c.GetComponent<ZNetView>().GetZDO(); }
    static string Hover(Character c) { return c.GetComponent<Tameable>().GetHoverText(); }

    [Fact]
    public void TamingMakesTheNearestPlayerWithin30mTheOwner()
    {
        var me = World.Start();
        var other = Other("Other", 40f);
        var mine = Spawn("Lox", 5f);
        // This Lox is 10 m from the other player at x = 40 and farther from the local one, so the
        // other becomes owner; the one at x = 200 is 160 m from the nearest player and stays tamed
        // but unowned.
        var theirs = Spawn("Lox", 50f);
        var nobodys = Spawn("Lox", 200f);
        foreach (var c in new[] { mine, theirs, nobodys }) Tame(c);

        Assert.Equal(me.GetPlayerID(), Zdo(mine).GetLong("mtt_owner"));
        Assert.Equal(other.GetPlayerID(), Zdo(theirs).GetLong("mtt_owner"));
        Assert.Equal(0L, Zdo(nobodys).GetLong("mtt_owner"));
        Assert.True(nobodys.IsTamed());
        // Only the local player's Lox produces a message on this client.
        Assert.Single(World.Log("Lox is tamed - it is yours."));
    }

    [Fact]
    public void PetsAreLeftTo009()
    {
        World.Start();
        var wolf = Spawn("Wolf", 5f);
        Tame(wolf);
        Assert.True(wolf.IsTamed());
        // Wolves are tamed but get no owner key and no message.
        Assert.Equal(0L, Zdo(wolf).GetLong("mtt_owner"));
        Assert.Empty(World.Log("it is yours"));
    }

    [Fact]
    public void HoverTextShowsTheOwnerOrHowToClaim()
    {
        World.Start();
        var owned = Spawn("Lox", 5f);
        Tame(owned);
        var calf = Spawn("LoxCalf", 8f);
        // SetTamed marks the calf tamed without the taming call, so it has no owner and shows the
        // claim prompt.
        calf.SetTamed(true);
        var unowned = Spawn("Lox", 200f);
        Tame(unowned);

        Assert.EndsWith("\nOwner: <color=yellow>Tester</color>", Hover(owned));
        Assert.EndsWith("<color=yellow>No owner</color> - [E] claim it", Hover(calf));
        // The far Lox, tamed with nobody within 30 m, shows a different unowned text from the
        // young one.
        Assert.Contains("No owner yet", Hover(unowned));
    }

    [Fact]
    public void EOnAnUnownedYoungTameClaimsIt()
    {
        World.Start();
        // Placed 2 m ahead on z so the E tap reaches it.
        var calf = Spawn("LoxCalf", 0f, 2f);
        calf.SetTamed(true);
        Inputs.Tap(KeyCode.E);
        Assert.Equal("Tester", Zdo(calf).GetString("mtt_ownername"));
        Assert.Equal(new[] { "[Center] LoxCalf is now yours." }, World.Log("[Center] LoxCalf"));

        // once owned, E does what it does in the game
        Inputs.Tap(KeyCode.E);
        // The second tap adds another centre message but no second claim.
        Assert.Equal(2, World.Log("[Center] LoxCalf").Length);
        Assert.Single(World.Log("is now yours"));
    }

    [Fact]
    public void AYoungTamePassesItsOwnerOnOnlyWhenItGrowsUp()
    {
        var me = World.Start();
        var calf = Spawn("LoxCalf", 20f);
        Tame(calf);
        // Moving away first means the adult, tamed next, has nobody within 30 m.
        me.transform.position = new Vector3(-500f, 0f, 0f);
        var adult = Spawn("Lox", 21f);
        Tame(adult);

        // Thirty seconds on, the adult is still unowned and not marked released.
        Engine.Run(30f);
        Assert.Equal(0L, Zdo(adult).GetLong("mtt_owner"));
        Assert.False(Zdo(adult).GetBool("mtt_released"));

        // The calf is destroyed when it grows up; the grown Lox is the clone at the calf's x = 20,
        // told apart from the adult at x = 21.
        Assert.True(Engine.RunUntil(() => calf == null, 40f));
        var grown = Character.GetAllCharacters().Single(c => c.name == "Lox(Clone)" && c != adult && c.transform.position.x == 20f);
        Assert.True(grown.IsTamed());
        // The grown Lox carries the owner the calf got when it was tamed near the player.
        Assert.Equal(me.GetPlayerID(), Zdo(grown).GetLong("mtt_owner"));
    }

    [Fact]
    public void OtherPlayersCannotHurtAnOwnedTameAndAreToldWhose()
    {
        var me = World.Start();
        var other = Other("Other", 20f);
        var lox = Spawn("Lox", 18f);
        // At x = 18 the Lox is 2 m from the other player and 18 m from the local one, so the other
        // player owns it.
        Tame(lox);

        var hit = new HitData();
        hit.m_damage.m_slash = 50f;
        hit.SetAttacker(me);
        lox.Damage(hit);
        // The local player's 50 slash does nothing: health stays at the full 1000, and the message
        // names the owner.
        Assert.Equal(1000f, lox.GetHealth());
        Assert.Single(World.Log("This is Other's Lox."));

        hit.SetAttacker(other);
        lox.Damage(hit);
        // The owner's own hit goes through: 1000 - 50 = 950.
        Assert.Equal(950f, lox.GetHealth());
    }

    [Fact]
    public void ServerFilesTheTamesOfClientsAndFollowsItsControlFile()
    {
        int port = World.StartServer(new Dictionary<string, string> { { ControlDir + "/", "" } });
        string dir = World.ServerDirs[port];
        string control = Path.Combine(dir, ControlDir + "tametags_control.json"), registry = Path.Combine(dir, ControlDir + "tametags_registry.json");
        var me = World.Start("127.0.0.1:" + port);
        Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() != null && ZNet.instance.GetServerPeer().IsReady(), 20f, true));

        var reported = Spawn("Lox", 5f);
        Tame(reported);
        var assigned = Spawn("Lox", 300f);
        Tame(assigned);
        // One second lets the client report both tames to the server.
        Engine.RunUntil(() => false, 1f, true);

        // assign: the tame becomes the online player's, and the registry lists it with the reported one
        File.WriteAllText(control, "{\"assign\":true,\"zdoid\":\"" + Zdo(assigned).m_uid + "\",\"player\":\"tester\"}");
        Assert.True(Engine.RunUntil(() => Zdo(assigned).GetString("mtt_ownername") == "tester", 30f, true));
        string reg = File.ReadAllText(registry);
        // The reported tame lists the name as the game gives it, while the assigned one keeps the
        // lowercase text; both carry the same player id.
        Assert.Contains("\"owner\":\"Tester\",\"owner_id\":" + me.GetPlayerID(), Entry(reg, Zdo(reported).m_uid));
        Assert.Contains("\"owner\":\"tester\",\"owner_id\":" + me.GetPlayerID(), Entry(reg, Zdo(assigned).m_uid));

        // rescan: an unowned tame inside a player's ward gets that player as the suggested owner
        me.transform.position = new Vector3(500f, 0f, -2f);
        CompanionsLifeTests.Build(me, "guard_stone");   // his ward, 2 m ahead of him
        // Moving the player back rules out nearness, so a suggested owner can come only from the
        // ward; the Lox at x = 510 is about 10 m from it.
        me.transform.position = Vector3.zero;
        var unowned = Spawn("Lox", 510f);
        Tame(unowned);
        Engine.RunUntil(() => false, 1f, true);
        // A rescan makes the server file tames it had not listed, with a suggested owner and the
        // reason.
        File.WriteAllText(control, "{\"rescan\":true}");
        Assert.True(Engine.RunUntil(() => Entry(File.ReadAllText(registry), Zdo(unowned).m_uid) != null, 30f, true));
        Assert.Contains("\"suggest\":\"Tester\",\"suggest_id\":\"" + me.GetPlayerID() + "\",\"suggest_why\":\"inside Tester's ward\"",
            Entry(File.ReadAllText(registry), Zdo(unowned).m_uid));
    }

    /// <summary>
    /// Registry entries are found one per line by their zdoid field; null when none matches, which
    /// the rescan wait relies on.
    /// </summary>
    static string Entry(string registry, ZDOID id) { return registry.Split('\n').FirstOrDefault(l => l.Contains("\"zdoid\":\"" + id + "\"")); }
}
