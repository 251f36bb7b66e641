/*
 * Exercises a companion's death and return, her protection from blows, the training duel and her
 * gear through the game loop. Each test makes the player with World.Start and a companion with
 * NewCompanion, usually kills her with one 1000 blunt hit, then reads the grave, its container,
 * the minimap pins and the hover text. Revival is driven by placing the player before the grave
 * and holding E, the self-return by running the clock past its timer, and a game restart by
 * clearing the static _resolved set and starting again with keepSaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;
using UnityEngine;
using Xunit;
using static CompanionsTests;

// 006 QuareTec: her death, grave and return; her protection; the training duel; her gear.
public class CompanionsDeathTests
{
    /// <summary>
    /// Builds an item from a new ItemData with only name, type and weight set; the tests compare
    /// bag and grave contents by that name.
    /// </summary>
    static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, float weight = 1f)
    {
        var it = new ItemDrop.ItemData();
        it.m_shared.m_name = name;
        it.m_shared.m_itemType = type;
        it.m_shared.m_weight = weight;
        return it;
    }

    /// <summary>
    /// The killing blows pass a null attacker; the protection and duel tests pass a player or a
    /// monster, and that attacker decides whether the blow lands.
    /// </summary>
    static void Hit(GameObject who, Character attacker, float damage)
    {
        var hit = new HitData();
        hit.m_damage.m_blunt = damage;
        hit.SetAttacker(attacker);
        who.GetComponent<Character>().Damage(hit);
    }

    /// <summary>
    /// SingleOrDefault gives null when there is no grave, which the tests assert after revival and
    /// removal, and throws if there are two, so a duplicate grave also fails.
    /// </summary>
    static TombStone Grave() { return UnityEngine.Object.FindObjectsOfType<TombStone>().SingleOrDefault(); }

    static Inventory Bag(GameObject go) { return go.GetComponent<Humanoid>().GetInventory(); }

    static ZDO Zdo(GameObject go) { return go.GetComponent<ZNetView>().GetZDO(); }

    static List<Minimap.PinData> Pins()
    {
        // m_pins is private, so the list is read by reflection from the live Minimap instance;
        // callers then match pins by type, name prefix and position.
        return (List<Minimap.PinData>)typeof(Minimap).GetField("m_pins", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Minimap.instance);
    }

    /// <summary>The player steps up to the grave, looks at it and holds E for the given time.</summary>
    static void HoldEAtGrave(Player p, float seconds)
    {
        Vector3 at = Grave().transform.position;
        // Two metres south and facing +z puts the grave straight ahead of the player, within reach
        // of the interact key.
        p.transform.position = at + new Vector3(0f, 0f, -2f);
        p.transform.rotation = Quaternion.LookRotation(Vector3.forward);
        Engine.Frame();
        Inputs.Hold(KeyCode.E); Engine.Run(seconds); Inputs.Release(KeyCode.E); Engine.Frame();
    }

    [Fact]
    public void HerGraveHoldsHerItemsUnderAPinAndHoldingEThereRevivesHerOnce()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Hilde");
        Zdo(her).Set("Skald_LearnFlags", 5);
        Bag(her).AddItem(Item("Bronze axe", ItemDrop.ItemData.ItemType.OneHandedWeapon));
        her.transform.position = new Vector3(10f, 0f, 0f);
        // 1000 blunt is far more than her health, so this single hit kills her.
        Hit(her, null, 1000f);
        Engine.Run(0.5f);
        Assert.True(Shown("Hilde fell."));
        Assert.Null(Her());
        var grave = Grave();
        Assert.Equal("Bronze axe", grave.GetComponent<Container>().GetInventory().GetAllItems().Single().m_shared.m_name);
        // The pin is matched by the Death type, a name starting with her name and a space, and a
        // position equal to the grave's.
        Assert.Contains(Pins(), pin => pin.m_type == Minimap.PinType.Death && pin.m_name.StartsWith("Hilde ") && pin.m_pos == grave.transform.position);
        Assert.Contains("Revive Hilde here (7 s)", grave.GetHoverText());
        // The next test waits at most 301 s for her own return; half a second in, the countdown
        // text starts with 4:5.
        Assert.Contains("Hilde returns in 4:5", grave.GetHoverText());

        // Holding E 7 s brings her back at the grave with her items and what she had learned.
        HoldEAtGrave(p, 7.6f);
        // Holding for 7.6 s leaves a margin over the 7 s the hover text asks for, so frame timing
        // cannot cut the hold short.
        Assert.True(Shown("Hilde has been resurrected!"));
        her = Her();
        Assert.NotNull(her);
        // The learn flags set to 5 before her death come back on the revived companion, so her ZDO
        // data survives the grave.
        Assert.Equal(5, Zdo(her).GetInt("Skald_LearnFlags"));
        Assert.Equal("Bronze axe", Bag(her).GetAllItems().Single().m_shared.m_name);
        Assert.Null(Grave());
        Assert.DoesNotContain(Pins(), pin => pin.m_name.StartsWith("Hilde "));

        // The timer no longer brings a second one.
        Engine.Run(300f);
        // Another 300 s would have let the return timer fire; exactly one companion object and no
        // return message show that the revival cancelled it.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Humanoid>(), h => h.gameObject.name == "HC_Companion(Clone)");
        Assert.False(Shown("Hilde is back."));
    }

    [Fact]
    public void SheComesBackByHerselfAndHerEmptiedGraveIsRemovedByHoldingE()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Gudrun");
        Zdo(her).Set("Skald_LearnFlags", 9);
        Bag(her).AddItem(Item("Flint", ItemDrop.ItemData.ItemType.Material));
        her.transform.position = new Vector3(10f, 0f, 0f);
        Hit(her, null, 1000f);
        // Waits up to 301 s, just past the return time, for her to come back with no revival.
        Assert.True(Engine.RunUntil(() => Shown("Gudrun is back."), 301f));
        her = Her();
        // She returns within 4 m of the player, not at the grave 10 m away.
        Assert.InRange(Vector3.Distance(her.transform.position, p.transform.position), 0f, 4f);
        Assert.Equal(9, Zdo(her).GetInt("Skald_LearnFlags"));
        // His next session, after the game restarted (what it held in memory is gone).
        ((HashSet<long>)typeof(Companions.CompanionsPlugin).Assembly.GetType("Companions.CompanionManager").GetField("_resolved", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)).Clear();
        p = World.Start(keepSaves: true);

        // Her items wait in the grave, which no longer revives; emptied, holding E removes it.
        Assert.DoesNotContain("Revive", Grave().GetHoverText());
        // A short 0.1 s press opens the grave as a container instead of starting a hold action.
        HoldEAtGrave(p, 0.1f);
        Assert.Same(Grave().GetComponent<Container>(), InventoryGui.instance.GetCurrentContainer());
        // MoveAll takes every item from the grave into the player's inventory, leaving the grave
        // empty so that removal is offered.
        p.GetInventory().MoveAll(Grave().GetComponent<Container>().GetInventory());
        InventoryGui.instance.Hide();
        Assert.Contains("Remove grave now", Grave().GetHoverText());
        // 2.6 s covers the hold that removes an emptied grave, with a margin.
        HoldEAtGrave(p, 2.6f);
        Assert.True(Shown("Grave removed."));
        Assert.Null(Grave());
    }

    [Fact]
    public void AnEmptyGraveDisappearsAfterAMinute()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Tora");
        Hit(her, null, 1000f);
        Engine.Run(2f);
        // With nothing in her bag the grave starts empty and announces its own removal.
        Assert.True(Shown("The grave is empty - it disappears in 60 s."));
        Assert.NotNull(Grave());
        // With 2 s already gone, 60 s more is enough for the empty grave to disappear.
        Engine.Run(60f);
        Assert.Null(Grave());
    }

    [Fact]
    public void AReturnPendingWhenThePlayerLeavesComesBackNextSession()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Runa");
        Zdo(her).Set("Skald_LearnFlags", 7);
        Hit(her, null, 1000f);
        Engine.Run(1f);
        // The player logs out to the menu and comes back: the game reads his profile back (its return kept ten minutes ago).
        Engine.Reset();
        Engine.Frame();
        p = World.Start(keepSaves: true);
        // After the reload the pin carries her name with "(grave)" and sits exactly on the grave.
        Assert.Contains(Pins(), pin => pin.m_type == Minimap.PinType.Death && pin.m_name == "Runa (grave)" && pin.m_pos == Grave().transform.position);
        // The pending return is kept in the player's m_customData under one key starting with
        // Skald_Return_, as fields joined by '|'.
        string key = p.m_customData.Keys.Single(k => k.StartsWith("Skald_Return_"));
        string[] f = p.m_customData[key].Split('|');
        // Field 20 is overwritten with UTC ticks from ten minutes ago, putting the return time in
        // the past so that it falls due at once.
        f[20] = DateTime.UtcNow.AddMinutes(-10).Ticks.ToString();
        p.m_customData[key] = string.Join("|", f);
        // Sixty seconds give the plugin time to notice the overdue return, announce the
        // five-second wait and bring her back.
        Engine.Run(60f);
        Assert.True(Shown("Runa is coming back in 5 s."));
        Assert.True(Shown("Runa is back."));
        Assert.Equal(7, Zdo(Her()).GetInt("Skald_LearnFlags"));
        // Once she is back the key is gone from the profile, so the same return cannot run again.
        Assert.DoesNotContain(key, p.m_customData.Keys);
    }

    [Fact]
    public void PlayersCantHurtHerAndMonstersCantWhileHerOwnerIsAway()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Sif");
        // Full health is read before any blow, so every later check compares against it.
        float full = her.GetComponent<Character>().GetHealth();
        // A second player with id 4242 acts as someone who is not her owner.
        var other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(2f, 0f, 0f), Quaternion.identity).GetComponent<Player>();
        other.SetPlayerID(4242L, "Stranger");
        Hit(her, other, 30f);
        Hit(her, p, 30f);
        // Neither the stranger's 30 nor her owner's 30 lands: players cannot hurt her.
        Assert.Equal(full, her.GetComponent<Character>().GetHealth());

        var greyling = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), new Vector3(0f, 0f, 5f), Quaternion.identity).GetComponent<Character>();
        Hit(her, greyling, 30f);
        // A greyling's blow lands while her owner stands close by.
        Assert.Equal(full - 30f, her.GetComponent<Character>().GetHealth());
        p.transform.position = new Vector3(0f, 0f, 200f);
        // With her owner 200 m away the same blow does nothing, so her health stays at full minus
        // 30.
        Hit(her, greyling, 30f);
        Assert.Equal(full - 30f, her.GetComponent<Character>().GetHealth());
    }

    [Fact]
    public void ADuelCountsDownFightsWithoutDeathKeepsItsRecordAndStops()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Eir");
        var ch = her.GetComponent<Character>();
        float full = ch.GetHealth();
        p.m_health = 10000f; p.SetHealth(10000f);       // she strikes back in the duel: you outlast her fists
        // Host.Loader.Type sends the line as the player's chat, which is how duels are ordered.
        Host.Loader.Type("Eir, duel me");
        Engine.Run(0.5f);
        Assert.NotEmpty(World.Log("Duel! Eir vs you - 3..."));
        Hit(her, p, 30f);                           // the countdown: nobody is hurt yet
        Assert.Equal(full, ch.GetHealth());
        // After the 3 s countdown the duel starts and its timer is shown.
        Engine.Run(3f);
        Assert.True(Gui.Shows("DUEL  3:5"));
        Hit(her, p, 30f);
        // Now the owner's 30 lands, unlike outside a duel.
        Assert.Equal(full - 30f, ch.GetHealth());

        // 35 s in, a blow that would kill her ends the duel instead; her health is put back.
        Engine.Run(32f);
        // 32 s more after the 3 s countdown puts the duel about 35 s in; 1000 blunt would kill
        // her.
        Hit(her, p, 1000f);
        Engine.Frame();
        Assert.False(ch.IsDead());
        // Her health is back to full, not full minus 30: ending the duel restores what she lost in
        // it.
        Assert.Equal(full, ch.GetHealth());
        Assert.True(Shown("You win - Eir would have died"));
        Assert.True(Gui.Shows("Record: you 1 wins, Eir 0 wins, 0 draws."));
        Assert.True(Gui.Shows("0:3"));              // the fight's length, minutes floored
        Host.Loader.Type("Eir, duel stats");
        Engine.Run(0.5f);
        Assert.True(Gui.Shows("Duel stats - you vs Eir"));
        Assert.True(Gui.Shows("You 1 wins - Eir 0 wins - 0 draws"));

        Host.Loader.Type("Eir, duel me");
        Engine.Run(0.5f);
        // A new challenge straight after the duel is refused on cooldown; 120 s later the same
        // line is accepted.
        Assert.NotEmpty(World.Log("Duel cooldown - "));
        Engine.Run(120f);
        Host.Loader.Type("Eir, duel me");
        // Four seconds cover the countdown, so the duel is running when it is stopped.
        Engine.Run(4f);
        Host.Loader.Type("Eir, stop");
        Engine.Run(0.5f);
        Assert.True(Shown("Duel stopped (you said: stop)"));
        Hit(her, p, 30f);
        // After the stop the owner's blow no longer lands, as outside a duel.
        Assert.Equal(full, ch.GetHealth());
    }

    /// <summary>The player walks off 30 m; how far she comes after him in a second.</summary>
    static float Chase(Player p, GameObject her)
    {
        p.transform.position = her.transform.position + new Vector3(0f, 0f, 30f);
        float d = Vector3.Distance(her.transform.position, p.transform.position);
        Engine.Run(1f);
        // The distance at the start minus the distance after one second is how far she closed in.
        return d - Vector3.Distance(her.transform.position, p.transform.position);
    }

    /// <summary>One of the game's items by its prefab name.</summary>
    static ItemDrop.ItemData Game(string prefab, int stack = 1)
    {
        // The stack size is set on the clone, not on the item data of the ObjectDB prefab.
        var it = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        it.m_stack = stack;
        return it;
    }

    /// <summary>
    /// Strips "$item_" and sorts ordinally, where capitals come first: the bare "Iron" made by Item
    /// sorts before the lowercase game names, which is why it leads the expected arrays.
    /// </summary>
    static string[] Names(Inventory inv) { return inv.GetAllItems().Select(i => i.m_shared.m_name.Replace("$item_", "")).OrderBy(n => n, StringComparer.Ordinal).ToArray(); }

    [Fact]
    public void SheWearsExtraBeltsPicksTheBestAmmoCarriesMoreAndKeepsWornGearOnDeath()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Brynja");
        Engine.Run(6f);                             // her greeting said
        // 400 weight of iron leaves her overweight.
        Bag(her).AddItem(Item("Iron", ItemDrop.ItemData.ItemType.Material, 400f));
        int said = World.Log("[Talk] Brynja: ").Length;
        Assert.InRange(Chase(p, her), 0f, 3f);      // overweight: she walks after him
        // She also talks about it: her talk lines grow past the count taken before.
        Assert.True(World.Log("[Talk] Brynja: ").Length > said);

        // Two strength belts, a wishbone, a bow and 20 each of wood and fire arrows go into her
        // bag.
        foreach (var it in new[] { Game("BeltStrength"), Game("BeltStrength"), Game("Wishbone"), Game("Bow"), Game("ArrowWood", 20), Game("ArrowFire", 20) }) Bag(her).AddItem(it);
        her.GetComponent<Humanoid>().EquipItem(Bag(her).GetAllItems().Single(i => i.m_shared.m_name == "$item_bow"));
        Engine.Run(2.5f);
        // She wears a strength belt and the wishbone as utility items at the same time.
        Assert.Equal(new[] { "$item_beltstrength", "$item_wishbone" }, Bag(her).GetAllItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && i.m_equipped).Select(i => i.m_shared.m_name).OrderBy(n => n));
        // Of the two arrow stacks she picks the fire arrows as ammo.
        Assert.Equal("$item_arrowfire", her.GetComponent<Humanoid>().GetAmmoItem().m_shared.m_name);
        Assert.InRange(Chase(p, her), 5f, 8f);      // the belt carries the iron: she runs
        // The belt she wears as an extra, put in her real belt slot, keeps its effect.
        her.GetComponent<Humanoid>().EquipItem(Bag(her).GetAllItems().First(i => i.m_shared.m_name == "$item_beltstrength" && i.m_equipped));
        Engine.Run(2.5f);
        Assert.True(her.GetComponent<Character>().GetSEMan().HaveStatusEffect("BeltStrength".GetStableHashCode()));

        // She falls: what she wore stays out of the grave and is hers again when she is revived.
        Hit(her, null, 1000f);
        Engine.Run(0.5f);
        // The grave holds the iron, the wood arrows and the belt she was not wearing; the bow,
        // fire arrows, wishbone and worn belt stay with her.
        Assert.Equal(new[] { "Iron", "arrowwood", "beltstrength" }, Names(Grave().GetComponent<Container>().GetInventory()));
        HoldEAtGrave(p, 7.6f);
        // Four seconds after the revival give her time to put her gear back on.
        Engine.Run(4f);
        her = Her();
        Assert.Equal(new[] { "Iron", "arrowfire", "arrowwood", "beltstrength", "beltstrength", "bow", "wishbone" }, Names(Bag(her)));
        // Two utility items are worn again, as before her death.
        Assert.Equal(2, Bag(her).GetAllItems().Count(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && i.m_equipped));
    }
}
