/*
 * Exercises the pets plugin in stub worlds, some local and some joined to a stub server. Pet state
 * lives in each creature's network object under "mhc_" keys such as owner, follow target, mode,
 * home, knock-outs and XP, and most assertions read those keys through Z. The helpers chain
 * together: Start gives a fresh world, Cheats and MyPet spawn an owned pet, Face aims the player
 * at it and Wheel or Pick click entries on the H wheel by moving the mouse delta. The server tests
 * read and write files in the server's pet data folder, which is named by Dir. Through those files
 * they check pending returns, status, registry and rescan.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stubs;
using UnityEngine;
using Xunit;

// 009 LanmeNex: pets.
public class PetsTests
{
    const string Dir = @"H:\GameServers\Control\Valheim\";

    // A fresh world, after a frame without one (the main menu), so the plugin registers its RPCs again; then the
    // server's pet counts have come in. Before joining a server the player has a local world once, whose counts
    // replace those of earlier tests' worlds (a server only counts the players it knows).
    static Player Start(string connect = null)
    {
        // Recursing with no connect string first runs a local world, so its pet counts replace
        // those left by earlier tests before the server is joined.
        if (connect != null) Start();
        Engine.Reset();
        Engine.Frame();
        var p = World.Start(connect);
        Engine.Run(16f);
        return p;
    }

    /// <summary>
    /// The flag guard means the console command is only typed while cheats are off, so a second
    /// call does not send it again.
    /// </summary>
    static void Cheats() { if (!Terminal.m_cheat) Host.Loader.Type("/devcommands"); }

    static ZDO Z(Component c) { return c.GetComponent<ZNetView>().GetZDO(); }

    static List<Character> PetsOf(Player p, string prefab)
    {
        // Validity is checked before GetZDO so only live network objects are read. An owner of 0
        // means unowned, so only pets stamped with this player's ID are listed.
        return Character.GetAllCharacters().Where(c => c.GetComponent<ZNetView>().IsValid() && Utils.GetPrefabName(c.gameObject) == prefab
            && Z(c).GetLong("mhc_owner", 0L) == p.GetPlayerID()).ToList();
    }

    static Character MyPet(Player p, string prefab = "Wolf")
    {
        Cheats();
        Host.Loader.Type("/mhcpet " + prefab + " 1");
        Engine.Run(1f);
        // Last() is taken to be the pet just spawned. Callers that spawn two kinds keep them apart
        // by prefab name.
        return PetsOf(p, prefab).Last();
    }

    static Character Spawn(string prefab, Vector3 pos)
    {
        return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity).GetComponent<Character>();
    }

    // The player turns to the creature (stepping up to it if it is out of reach) and looks at it.
    static void Face(Player p, Component c)
    {
        Vector3 d = c.transform.position - p.transform.position; d.y = 0f;
        // When the creature is farther than 3 m, the player is moved to 2.5 m short of it along
        // the same line. For example, from the origin toward a wolf at (10, 0, 0), he is placed at
        // (7.5, y, 0).
        if (d.magnitude > 3f) p.transform.position = new Vector3(c.transform.position.x, p.transform.position.y, c.transform.position.z) - d.normalized * 2.5f;
        p.transform.rotation = Quaternion.LookRotation(d);
        Engine.Frame();
        // The hover check fails with the name of whatever is being looked at, so a wrong aim shows
        // up right here and not in a later wheel pick.
        Assert.True(p.GetHoverObject() == c.gameObject, "looking at " + p.GetHoverObject());
    }

    static ItemDrop.ItemData Give(Player p, string prefab, int stack)
    {
        // Cloning keeps the stack change off the prefab's own item data, which later Give calls
        // would otherwise inherit.
        var item = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        p.GetInventory().AddItem(item);
        return item;
    }

    // The player points the mouse at the wheel entry that reads `entry` and clicks it.
    static void Pick(string entry)
    {
        // The "●" label is the wheel's cursor, and Last picks the most recently drawn one.
        var dot = Gui.Drawn.Last(i => i.Kind == "Label" && i.Text == "●");
        // The entry is matched on its plain text from the start, so "Give..." or "item_rawmeat"
        // can match longer labels that carry a count.
        var at = Gui.Drawn.LastOrDefault(i => i.Kind == "Label" && Gui.Plain(i.Text).StartsWith(entry));
        Assert.True(at != null, entry + " is not on screen: " + string.Join(" | ", Gui.Texts()));
        // The vertical difference is reversed because GUI rectangles grow downward while mouse
        // movement grows upward. The result moves the cursor from the dot onto the entry.
        Pad.MouseDelta = new Vector2(at.Rect.center.x - dot.Rect.center.x, dot.Rect.center.y - at.Rect.center.y);
        Engine.Frame();
        // Two frames let the wheel apply the mouse delta and highlight the entry before the click.
        Engine.Frame();
        Inputs.Tap(KeyCode.Mouse0);
    }

    /// <summary>
    /// The half-second run after the pick lets the chosen order reach the pet before callers check
    /// its keys.
    /// </summary>
    static void Wheel(string entry) { Inputs.Tap(KeyCode.H); Pick(entry); Engine.Run(0.5f); }

    static bool Said(string part) { return World.Log(part).Length > 0; }

    [Fact]
    public void OblenoListsThePackWithVersions()
    {
        Start();
        Host.Loader.Type("/obleno");
        // The two spaces are part of the listing's format between the mod name and its version.
        Assert.True(Said("LanmeNex  0.3.23"));
        Assert.True(Said("RendaTix  0.2.0"));
        Assert.False(Said("No Obleno mods found"));
    }

    [Fact]
    public void MhcpetSpawnsTamedPetsThatAreYoursUpToSix()
    {
        var p = Start();
        Cheats();
        Host.Loader.Type("/mhcpet Wolf 2");
        Engine.Run(1f);
        var wolves = PetsOf(p, "Wolf");
        Assert.Equal(2, wolves.Count);
        // Every spawned pet must be tamed, have a home and not be marked as released.
        Assert.All(wolves, w => Assert.True(w.IsTamed() && Z(w).GetBool("mhc_hashome") && !Z(w).GetBool("mhc_released")));
        Assert.False(Said("pens are full"));
        p.transform.position = new Vector3(100f, 0f, 0f);
        // Two wolves plus four boars makes six, the limit, so the hare requested next is refused
        // and none is spawned.
        Host.Loader.Type("/mhcpet Boar 4");
        Engine.Run(1f);
        Assert.Equal(4, PetsOf(p, "Boar").Count);
        Host.Loader.Type("/mhcpet Hare");
        Engine.Run(1f);
        Assert.True(Said("mhcpet: Your pens are full (6 pets)"));
        Assert.Empty(PetsOf(p, "Hare"));
    }

    [Fact]
    public void WheelOrdersModesStayHomeInfoAndRelease()
    {
        var p = Start();
        var wolf = MyPet(p);
        Face(p, wolf);
        Wheel("Defend Me");
        // The mode key stores 1 for "Defend Me" and 2 for "Passive", and Defend Me also makes the
        // pet follow its owner's ID.
        Assert.Equal(1, Z(wolf).GetInt("mhc_mode"));
        Assert.Equal(p.GetPlayerID(), Z(wolf).GetLong("mhc_follow"));
        Wheel("Passive");
        Assert.Equal(2, Z(wolf).GetInt("mhc_mode"));
        Wheel("Stay / Guard here");
        // Stay clears the follow target to 0 and leaves the mode as it was.
        Assert.Equal(0L, Z(wolf).GetLong("mhc_follow"));
        Face(p, wolf);
        Vector3 home = p.transform.position;
        Wheel("Set Home here");
        // The wolf is moved about 20 m from its home so that "Go Home" has a clear distance to
        // cover.
        wolf.transform.position = home + new Vector3(20f, 0f, 2f);
        Face(p, wolf);
        Wheel("Go Home");
        // Going home puts the wolf within 0.5 m of a point 0.3 m above where the player stood when
        // home was set.
        Assert.True(Vector3.Distance(wolf.transform.position, home + new Vector3(0f, 0.3f, 0f)) < 0.5f);
        Face(p, wolf);
        Wheel("Pet Wolf");
        Assert.True(Said("Wolf loves the attention."));
        Inputs.Tap(KeyCode.H);
        Pick("Info");
        Assert.True(Gui.Shows("3 knock-outs are survived"));
        Inputs.Tap(KeyCode.H);
        Inputs.Tap(KeyCode.H);
        Pick("Release Wolf");
        Pick("YES - release Wolf");
        Engine.Run(0.5f);
        // After release the owner is cleared to 0 and the released flag is set, which makes the
        // pet claimable again, as the E claim test shows.
        Assert.Equal(0L, Z(wolf).GetLong("mhc_owner"));
        Assert.True(Z(wolf).GetBool("mhc_released"));
    }

    [Fact]
    public void AnOfferedPetIsAcceptedOnTheOtherPlayersWheel()
    {
        var p = Start();
        var wolf = MyPet(p);
        var friend = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(3f, 0f, 3f), Quaternion.identity).GetComponent<Player>();
        // The second player gets ID 777, and the offer and accept flow is checked by that ID
        // landing in the pet's owner key.
        friend.SetPlayerID(777L, "Friend");
        Face(p, wolf);
        Wheel("Give Wolf to a player");
        Assert.True(Said("Wolf offered to Friend"));
        // The view switches to the friend as local player, and "Tester" in the accept entry is the
        // name of the player who made the offer.
        friend.SetLocalPlayer();
        friend.transform.rotation = Quaternion.LookRotation(Vector3.back);
        Engine.Frame();
        Inputs.Tap(KeyCode.H);
        Pick("Accept Wolf from Tester");
        Engine.Run(0.5f);
        Assert.Equal(777L, Z(wolf).GetLong("mhc_owner"));
        Assert.Equal(0L, Z(wolf).GetLong("mhc_offer"));
    }

    [Fact]
    public void WheelAttackDistractFindAndStayPut()
    {
        var p = Start();
        var wolf = MyPet(p);
        // A Defend Me pet goes for the foe it is told to attack, though that foe is after nobody.
        Face(p, wolf);
        Wheel("Defend Me");
        var foe = Spawn("Greyling", p.transform.position + new Vector3(-8f, 0f, 0f));
        // The foe's AI is turned off so it goes after no one. The pet then attacks only because it
        // was told to.
        foe.GetComponent<MonsterAI>().enabled = false;
        // The direction runs from a point 0.6 m above the player to the foe's position, which aims
        // the player's view at the foe.
        p.transform.rotation = Quaternion.LookRotation(foe.transform.position - p.transform.position - Vector3.up * 0.6f);
        Engine.Frame();
        Wheel("Attack my target");
        Assert.True(Engine.RunUntil(() => foe.IsDead(), 10f));
        p.transform.rotation = Quaternion.LookRotation(Vector3.right);
        var hare = MyPet(p, "Hare");
        Face(p, wolf);
        Wheel("Follow + Attack");
        Face(p, hare);
        Wheel("Follow + Attack");
        var greyling = Spawn("Greyling", new Vector3(0f, 0f, 12f));
        greyling.GetComponent<MonsterAI>().enabled = false;
        // The direction runs from 1.6 m above the player to 1 m above the greyling's feet, so the
        // view falls on its body.
        p.transform.rotation = Quaternion.LookRotation(greyling.transform.position + Vector3.up - p.transform.position - Vector3.up * 1.6f);
        Engine.Frame();
        Wheel("Attack my target");
        Assert.True(Said("Attack!"));
        Assert.Equal(greyling, wolf.GetComponent<MonsterAI>().GetTargetCreature());
        p.transform.rotation = Quaternion.LookRotation(Vector3.back);
        // Both pets were set to "Follow + Attack" just before, and "Distract!" sends the hare so
        // that the greyling turns on it.
        Wheel("Distract!");
        Assert.True(Said("Hare distracts 1 monster(s)!"));
        Assert.Equal(hare, greyling.GetComponent<MonsterAI>().GetTargetCreature());
        Wheel("Find my pets");
        Assert.True(Said("Map icons for your pets refreshed."));
        Inputs.Tap(KeyCode.H);
        Pick("Stay put");
        // Keys 1, 5 and Return type a radius of 15 into the "Stay put" prompt, which is then
        // stored in the "mhc_putr" key.
        Inputs.Tap(KeyCode.Alpha1);
        Inputs.Tap(KeyCode.Alpha5);
        Inputs.Tap(KeyCode.Return);
        Engine.Run(0.5f);
        Assert.True(Z(wolf).GetBool("mhc_put"));
        Assert.Equal(15f, Z(wolf).GetFloat("mhc_putr"));
        Assert.Equal(0L, Z(wolf).GetLong("mhc_follow"));
    }

    [Fact]
    public void UseOnAnAnimalClaimsTogglesFollowAndTellsTheOwner()
    {
        var p = Start();
        var wolf = MyPet(p);
        Face(p, wolf);
        // The hover text offers Follow / Stay only on the player's own pet, and each E press
        // switches the follow target between his ID and 0.
        Assert.Contains("Follow / Stay", wolf.GetComponent<Tameable>().GetHoverText());
        Inputs.Tap(KeyCode.E);
        Assert.Equal(p.GetPlayerID(), Z(wolf).GetLong("mhc_follow"));
        Inputs.Tap(KeyCode.E);
        Assert.Equal(0L, Z(wolf).GetLong("mhc_follow"));
        // Clearing the owner and setting released turns the wolf into an unowned animal, so the
        // hover text offers a claim instead.
        Z(wolf).Set("mhc_owner", 0L);
        Z(wolf).Set("mhc_released", true);
        Assert.Contains("[E] claim it", wolf.GetComponent<Tameable>().GetHoverText());
        Inputs.Tap(KeyCode.E);
        Assert.True(Said("Wolf is now yours."));
        Assert.Equal(p.GetPlayerID(), Z(wolf).GetLong("mhc_owner"));
        // With another player recorded as owner, E only reports whose pet it is and changes
        // nothing.
        Z(wolf).Set("mhc_owner", 777L);
        Z(wolf).Set("mhc_ownername", "Friend");
        Inputs.Tap(KeyCode.E);
        Assert.True(Said("This is Friend's Wolf."));
    }

    [Fact]
    public void FeedingFillsFoodSlotsAndCarrotsTameAHare()
    {
        var p = Start();
        var wolf = MyPet(p);
        Give(p, "CookedMeat", 2);
        Give(p, "RawMeat", 1);
        Face(p, wolf);
        Inputs.Tap(KeyCode.H);
        Pick("Give...");
        Pick("item_cookedmeat  x2");
        Engine.Run(0.6f);
        Assert.Equal("CookedMeat", Z(wolf).GetString("mhc_food0"));
        // Cooked meat in the first food slot raises the wolf's 80 max health by 30 percent, to
        // 104.
        Assert.Equal(80f * 1.3f, wolf.GetMaxHealth(), 1);
        wolf.SetHealth(20f);
        Inputs.Tap(KeyCode.H);
        Pick("Give...");
        Pick("item_rawmeat");
        // Raw meat heals 25 percent of max health, so 20 plus 104 times 0.25 gives 46.
        Assert.Equal(20f + 104f * 0.25f, wolf.GetHealth(), 1);
        Assert.True(Said("Wolf eats - healed and fed."));
        Give(p, "MeadPoisonResist", 1);
        Inputs.Tap(KeyCode.H);
        Pick("Give...");
        Pick("item_meadpoisonresist");
        Assert.True(wolf.GetSEMan().HaveStatusEffect("Potion_poisonresist".GetStableHashCode()));

        var hare = Spawn("Hare", new Vector3(-2f, 0f, 0f));
        Give(p, "Carrot", 3);
        Face(p, hare);
        Engine.Frame();
        // Each round gives one carrot, so all three are used before the hare is tamed, and the
        // last check expects none left.
        for (int i = 0; i < 3; i++)
        {
            Inputs.Tap(KeyCode.H);
            Pick("Give a carrot");
            Pick("item_carrot");
            Engine.Run(0.5f);
        }
        Assert.True(Said("The hare trusts you now - it is yours."));
        Assert.Equal(p.GetPlayerID(), Z(hare).GetLong("mhc_owner"));
        Assert.Equal(0, p.GetInventory().CountItems("$item_carrot"));
    }

    [Fact]
    public void OnlyHostileHitsHurtAndTheButcherKnifePutsItDown()
    {
        var p = Start();
        var wolf = MyPet(p);
        var greyling = Spawn("Greyling", new Vector3(0f, 0f, 20f));
        var hit = new HitData { m_hitType = HitData.HitType.PlayerHit };
        hit.m_damage.m_slash = 10f;
        hit.SetAttacker(p);
        wolf.Damage(hit);
        // A player's hit does no damage to the pet, so its health stays at 80.
        Assert.Equal(80f, wolf.GetHealth());
        hit = new HitData { m_hitType = HitData.HitType.EnemyHit };
        hit.m_damage.m_slash = 10f;
        hit.SetAttacker(greyling);
        wolf.Damage(hit);
        // A hit from an enemy does count: 10 slash takes it from 80 to 70.
        Assert.Equal(70f, wolf.GetHealth());
        p.EquipItem(Give(p, "KnifeButcher", 1));
        for (int i = 1; i <= 3; i++)
        {
            hit = new HitData { m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_slash = 100f;
            hit.SetAttacker(p);
            wolf.Damage(hit);
        }
        // The first two knife hits are counted, and the third removes the pet. After the next
        // frame the Unity object reads as null.
        Assert.True(Said("Butcher Knife 1 / 3"));
        Assert.True(Said("Butcher Knife 2 / 3"));
        Engine.Frame();
        Assert.True(wolf == null);

        // A third hit that leaves it standing puts nothing down: a later death is a knock-out.
        wolf = MyPet(p);
        // Three 1-damage knife hits that leave it standing, followed by an enemy's 500 hit, must
        // count as a knock-out and not a knife kill.
        for (int i = 1; i <= 4; i++)
        {
            hit = new HitData { m_hitType = i < 4 ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
            hit.m_damage.m_slash = i < 4 ? 1f : 500f;
            hit.SetAttacker(i < 4 ? p : greyling);
            wolf.Damage(hit);
        }
        Assert.True(Said("Wolf is knocked out (1 / 3)"));
    }

    [Fact]
    public void TheFourthKnockOutWithinTheHourKills()
    {
        var p = Start();
        var wolf = MyPet(p);
        Z(wolf).Set("mhc_downs", 3);
        // The stored time comes from the current clock, so the three earlier knock-outs look
        // recent and this one makes a fourth.
        Z(wolf).Set("mhc_downsms", System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 62135596800000L);
        var hit = new HitData { m_hitType = HitData.HitType.EnemyHit };
        hit.m_damage.m_slash = 500f;
        hit.SetAttacker(Spawn("Greyling", new Vector3(0f, 0f, 20f)));
        wolf.Damage(hit);
        Engine.Frame();
        Assert.True(Said("Wolf was knocked out 4 times and died."));
        Assert.True(wolf == null);
    }

    [Fact]
    public void ThePadOpensTheWheelButNotOverTheInventory()
    {
        var p = Start();
        var wolf = MyPet(p);
        // Looking away leaves nothing under the crosshair, so the H press opens nothing tied to a
        // creature.
        p.transform.rotation = Quaternion.LookRotation(Vector3.back);
        Inputs.Tap(KeyCode.Tab);
        // With the inventory open, H must not open the wheel.
        Inputs.Tap(KeyCode.H);
        Assert.False(Gui.Shows("Commanding"));
        Inputs.Tap(KeyCode.Tab);
        // Holding the left trigger and tapping the north button opens the wheel for a gamepad.
        Pad.Hold("leftTrigger");
        Pad.Tap("buttonNorth");
        Pad.Release("leftTrigger");
        Assert.True(Gui.Shows("Commanding: your pets nearby"));
        Assert.True(Gui.Shows("Right stick to choose - A to pick - B to close"));
        Pad.Tap("dpad/right");
        Engine.Run(0.2f);
        Pad.Tap("dpad/right");
        // Two right presses on the d-pad move the selection onto the entry that the mode check
        // below shows to be Defend Me, and A confirms it.
        Pad.Tap("buttonSouth");
        Assert.Equal(1, Z(wolf).GetInt("mhc_mode"));
        Assert.False(Gui.Shows("Commanding"));
    }

    [Fact]
    public void KillsGiveXpAndALevelUp()
    {
        var p = Start();
        var wolf = MyPet(p);
        Face(p, wolf);
        Inputs.Tap(KeyCode.E);
        var greyling = Spawn("Greyling", new Vector3(0f, 0f, 8f));
        // Setting the greyling's max health to 240 and filling it fixes the XP the kill is worth,
        // which is 30 here.
        greyling.SetMaxHealth(240f);
        greyling.SetHealth(240f);
        Assert.True(Engine.RunUntil(() => greyling == null, 30f));
        Engine.Run(0.5f);
        Assert.Equal(30f, Z(wolf).GetFloat("mhc_xp"));
        Assert.True(Said("Wolf reached level 2! Max health 88"));
        // The level-up message shows 88 while the value is 88.4, so the message rounds what is
        // checked here to one decimal.
        Assert.Equal(88.4f, wolf.GetMaxHealth(), 1);
    }

    [Fact]
    public void APetWarnsOfAWeaponItCannotResist()
    {
        var p = Start();
        var wolf = MyPet(p);
        Face(p, wolf);
        Inputs.Tap(KeyCode.E);
        Spawn("Skeleton_Poison", new Vector3(0f, 0f, 10f));
        Assert.True(Engine.RunUntil(() => Said("Skeleton Poison hits with poison - a Wolf can't resist it"), 10f));
        Assert.True(Said("A Poison Resistance mead would help."));
    }

    [Fact]
    public void PetsLeavePlayersAndBossesAloneAndKeepTheirMode()
    {
        var p = Start();
        var wolf = MyPet(p);
        Face(p, wolf);
        Inputs.Tap(KeyCode.E);
        var boss = Spawn("Eikthyr", new Vector3(40f, 0f, 0f));
        var greyling = Spawn("Greyling", new Vector3(-15f, 0f, 0f));
        greyling.GetComponent<MonsterAI>().enabled = false;
        // IsEnemy is checked directly, so bosses and players are left alone whatever mode the pet
        // is in.
        Assert.False(BaseAI.IsEnemy(wolf, boss));
        Assert.False(BaseAI.IsEnemy(wolf, p));
        Z(wolf).Set("mhc_mode", 2);
        Engine.Run(2f);
        Z(wolf).Set("mhc_mode", 1);
        Engine.Run(2f);
        // While the greyling's AI is off, the pet leaves it at full health in both modes. Once the
        // greyling's AI is on and it goes after the player, the pet kills it.
        Assert.Equal(30f, greyling.GetHealth());
        greyling.GetComponent<MonsterAI>().enabled = true;
        Assert.True(Engine.RunUntil(() => greyling == null, 10f));
        // Eikthyr's health is still at 500, so the pet never hit the boss.
        Assert.Equal(500f, boss.GetHealth());
    }

    [Fact]
    public void FollowersCatchUpFearBossesAndRideShips()
    {
        var p = Start();
        var wolf = MyPet(p);
        p.transform.rotation = Quaternion.LookRotation(Vector3.right);
        var hare = MyPet(p, "Hare");
        Face(p, hare);
        Inputs.Tap(KeyCode.E);
        Face(p, wolf);
        Wheel("Follow + Attack");
        p.transform.position = new Vector3(0f, 0f, 80f);
        Engine.Run(3f);
        // An 80 m jump is closed within 3 s: the wolf ends within 4 m and the hare within 5 m.
        Assert.True(Vector3.Distance(wolf.transform.position, p.transform.position) < 4f);
        Assert.True(Vector3.Distance(hare.transform.position, p.transform.position) < 5f);
        Spawn("Eikthyr", new Vector3(0f, 0f, 95f)).GetComponent<MonsterAI>().enabled = false;
        Assert.True(Engine.RunUntil(() => Said("Wolf is too scared of Eikthyr to fight!"), 3f));

        // Marking this point as sea lets the ship float where it is placed.
        ZoneSystem.instance.m_sea.Add(new Vector3(200f, 0f, 20f));
        var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(200f, 29.5f, 0f), Quaternion.identity);
        p.transform.position = new Vector3(200f, 30f, 0f);
        Assert.True(Engine.RunUntil(() => ship.GetComponent<Ship>().IsOnBoard(wolf.transform.position), 5f));
        // Moving the ship 3 m checks that the wolf rides along rather than being left where it
        // stood.
        ship.transform.position += new Vector3(0f, 0f, 3f);
        Engine.Run(0.1f);
        Assert.True(ship.GetComponent<Ship>().IsOnBoard(wolf.transform.position));
        p.transform.position = new Vector3(230f, 32f, 0f);
        Engine.Run(3f);
        Assert.True(Vector3.Distance(wolf.transform.position, p.transform.position) < 4f);
        p.transform.position = ship.transform.position + Vector3.up * 0.5f;
        Assert.True(Engine.RunUntil(() => ship.GetComponent<Ship>().IsOnBoard(wolf.transform.position), 5f));
        // The player stands 2.5 m to the side of the wolf, level with it along Z, so Face can turn
        // to it without stepping.
        p.transform.position = new Vector3(202.5f, 30f, wolf.transform.position.z);
        Face(p, wolf);
        Inputs.Tap(KeyCode.H);
        Pick("Go ashore");
        Assert.True(Said("Wolf is ashore."));
        // Ground higher than 30 m at the wolf's spot shows it was put on land and not left in the
        // water.
        Assert.True(ZoneSystem.instance.GetGroundHeight(wolf.transform.position) > 30f);
    }

    [Fact]
    public void PetsComeAlongAfterATeleportThroughTheServerAndFollowOn()
    {
        int port = World.StartServer();
        var p = Start("127.0.0.1:" + port);
        Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() != null && ZNet.instance.GetServerPeer().IsReady(), 20f, true));
        var wolf = MyPet(p);
        Face(p, wolf);
        Inputs.Tap(KeyCode.E);
        Assert.True(p.TeleportTo(new Vector3(500f, 0f, 500f), Quaternion.identity, true));
        // A condition that is never true makes RunUntil run for the full 5 s.
        Engine.RunUntil(() => false, 5f, true);
        Assert.Equal(new Vector3(500f, 0f, 500f), p.transform.position);
        Assert.True(Vector3.Distance(wolf.transform.position, p.transform.position) < 4f);
        // The server's recall leaves it unowned: this player's game, near it, takes it up, and it follows on.
        p.transform.position += new Vector3(30f, 0f, 0f);
        // After the 30 m step the wolf must catch up within 10 s, which it can do only once this
        // client has taken it over.
        Assert.True(Engine.RunUntil(() => Vector3.Distance(wolf.transform.position, p.transform.position) < 4f, 10f, true));
    }

    [Fact]
    public void YoungOfPetsAreClaimableAndKeepTheirOwnerWhenGrown()
    {
        var p = Start();
        var wolf = MyPet(p);
        wolf.GetComponent<Procreation>().Procreate();
        Engine.Frame();
        var cub = Character.GetAllCharacters().Single(c => Utils.GetPrefabName(c.gameObject) == "Wolf_cub");
        // A newborn cub starts out marked as released, which lets anyone nearby claim it.
        Assert.True(Z(cub).GetBool("mhc_released"));
        p.transform.position = cub.transform.position + Vector3.back * 2f;
        p.transform.rotation = Quaternion.identity;
        // The parent is moved 30 m off so that the E press lands on the cub.
        wolf.transform.position = new Vector3(30f, 0f, 30f);
        Engine.Frame();
        Inputs.Tap(KeyCode.E);
        Assert.Equal(p.GetPlayerID(), Z(cub).GetLong("mhc_owner"));
        Inputs.Tap(KeyCode.E);
        Assert.True(Said("Young pets stay home until they grow up."));
        // An unowned tame beside the cub is not taken for its grown self while the cub is still young.
        var stray = Spawn("Wolf", cub.transform.position + Vector3.right);
        stray.SetTamed(true);
        Engine.Run(2f);
        // A tamed wolf with no owner standing 1 m from the cub must stay unowned.
        Assert.Equal(0L, Z(stray).GetLong("mhc_owner"));
        Object.Destroy(stray.gameObject);
        // The 61 s run lets the cub grow. It is then gone and a second owned wolf is counted.
        Engine.Run(61f);
        Assert.True(cub == null);
        Assert.Equal(2, PetsOf(p, "Wolf").Count);
    }

    [Fact]
    public void InputIsBlockedWhileTheWheelIsOpen()
    {
        var p = Start();
        Inputs.Tap(KeyCode.H);
        Inputs.Hold(KeyCode.W);
        Engine.Run(1f);
        // The player must stay at the origin while the wheel is open, even with W held for a
        // second.
        Assert.Equal(Vector3.zero, p.transform.position);
        Assert.False(p.TakeInput());
        ZInput.Hold("JoyUse");
        // The gamepad use button is swallowed as well while the wheel is open.
        Assert.False(ZInput.GetButton("JoyUse"));
        ZInput.Release("JoyUse");
        Inputs.Release(KeyCode.W);
        Inputs.Tap(KeyCode.H);
        Engine.Run(0.5f);
        Inputs.Hold(KeyCode.W);
        Engine.Run(1f);
        Inputs.Release(KeyCode.W);
        // Once H closes the wheel, the same W hold moves the player forward by more than 1 m.
        Assert.True(p.transform.position.z > 1f);
    }

    [Fact]
    public void MapPinsShowYourPetsWhereTheServerSaysTheyAre()
    {
        int port = World.StartServer();
        var p = Start("127.0.0.1:" + port);
        Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() != null && ZNet.instance.GetServerPeer().IsReady(), 20f, true));
        var wolf = MyPet(p);
        // The minimap's private pin list is read through reflection, since only its contents show
        // whether a pin was added or moved.
        var pins = (List<Minimap.PinData>)typeof(Minimap).GetField("m_pins", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Minimap.instance);
        Assert.True(Engine.RunUntil(() => pins.Any(d => d.m_name.StartsWith("Wolf Lv 1") && d.m_icon != null), 30f, true));
        // Our own refresh moves the server's pin rather than adding a second one.
        Engine.RunUntil(() => false, 3f, true);
        // After a further 3 s exactly one Wolf pin is expected, so the client's refresh must reuse
        // the server's pin.
        Assert.Equal(1, pins.Count(d => d.m_name.StartsWith("Wolf") && d.m_icon != null));
    }

    [Fact]
    public void KnockedOutPetsComeBackThroughTheServerAfter90Seconds()
    {
        // Seeding a file into the pet data folder creates it on the server, and the pending file
        // is written there.
        int port = World.StartServer(new Dictionary<string, string> { { Dir + "/readme.txt", "" } });
        string pending = Path.Combine(World.ServerDirs[port], Dir + "companions_pending.txt");
        var p = Start("127.0.0.1:" + port);
        Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() != null && ZNet.instance.GetServerPeer().IsReady(), 20f, true));
        var boar = MyPet(p, "Boar");
        p.transform.position = new Vector3(50f, 0f, 0f);   // out of its sight, one of his wolves follows him
        var wolf = MyPet(p);
        Face(p, wolf);
        Inputs.Tap(KeyCode.E);
        Engine.RunUntil(() => false, 2f, true);
        var greyling = Spawn("Greyling", new Vector3(0f, 0f, 20f));
        var hit = new HitData { m_hitType = HitData.HitType.EnemyHit };
        hit.m_damage.m_slash = 500f;
        hit.SetAttacker(greyling);
        boar.Damage(hit);
        Assert.True(Said("Boar is knocked out (1 / 3) - it comes back to you in 90 s, healed."));
        Engine.Run(0.1f);
        Assert.True(boar == null);
        // The pending file gains a line that starts with the owner's player ID followed by "|".
        Assert.True(Engine.RunUntil(() => File.Exists(pending) && File.ReadAllText(pending).StartsWith(p.GetPlayerID() + "|"), 10f, true));
        // It comes back wild beside his wolf and is tamed half a second later, before the wolf's first bite.
        Assert.True(Engine.RunUntil(() => Said("Boar is back - healed and ready."), 120f, true));
        // Once the boar is back, the pending file is empty, so the return is not repeated.
        Assert.Equal("", File.ReadAllText(pending));
        var back = PetsOf(p, "Boar").Single();
        Assert.Equal(1, Z(back).GetInt("mhc_downs"));
        Engine.RunUntil(() => false, 3f, true);
        Assert.True(back != null && back.IsTamed());
        // The returned boar keeps its knock-out count of 1 and is tamed again, with health 10 once
        // it is back.
        Assert.Equal(10f, back.GetHealth());
    }

    [Fact]
    public void ServerChecksThePackSendsLoggedOutFollowersHomeAndKeepsItsFiles()
    {
        // Requiring the pack with 0.3.24 as the version listed makes the server reject this
        // client's older 0.3.23.
        int port = World.StartServer(new Dictionary<string, string>
        {
            { Dir + "/readme.txt", "" },
            { Dir + "companions_require.txt", "on" },
            { Dir + "companions_versions.txt", "mod|LanmeNex|Companions|0.3.24|0.3.24|1|\n" },
        });
        string files = Path.Combine(World.ServerDirs[port], Dir);
        var p = Start("127.0.0.1:" + port);
        Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() != null && ZNet.instance.GetServerPeer().IsReady(), 20f, true));
        var wolf = MyPet(p);
        Z(wolf).Set("mhc_home", new Vector3(40f, 0f, 40f));
        Face(p, wolf);
        Inputs.Tap(KeyCode.E);
        // The status file records why this player must update, and the check that follows expects
        // the server to drop the connection.
        Assert.True(Engine.RunUntil(() => File.Exists(files + "companions_status.json")
            && File.ReadAllText(files + "companions_status.json").Contains("Tester MUST UPDATE Companions 0.3.23 has a known issue -> 0.3.24"), 45f, true));
        Assert.True(Engine.RunUntil(() => ZNet.instance.GetServerPeer() == null, 60f, true));
        Assert.True(Said("You must update your Obleno mods: Companions 0.3.23 has a known issue -> 0.3.24."));
        Engine.RunUntil(() => false, 6f, true);
        // Writing the rescan control file makes the server rebuild its registry file.
        File.WriteAllText(files + "companions_control.json", "{\"rescan\":true}");
        // The registry records the wolf as owned by Tester, at home and in follow + attack mode at
        // its home coordinates 40, 40.
        Assert.True(Engine.RunUntil(() => File.Exists(files + "companions_registry.json")
            && File.ReadAllText(files + "companions_registry.json").Contains("\"owner\":\"Tester\",\"owner_id\":" + p.GetPlayerID() + ",\"state\":\"home/staying\",\"mode\":\"follow + attack\",\"x\":40,\"z\":40"), 20f, true));
    }

    [Fact]
    public void AFollowerGoesHomeAtItsOwnersLogoutThoughAnotherPlayerStandsNearIt()
    {
        int port = World.StartServer(new Dictionary<string, string> { { Dir + "/readme.txt", "" } });
        string files = Path.Combine(World.ServerDirs[port], Dir);
        var p = Start("127.0.0.1:" + port);
        var wolf = MyPet(p);
        Z(wolf).Set("mhc_home", new Vector3(40f, 0f, 40f));
        Face(p, wolf);
        Inputs.Tap(KeyCode.E);
        long id = p.GetPlayerID();
        World.StartClient(port, "Oskar");
        // Six seconds is longer than one 5 s cycle of the server's logout watch, so the second
        // player is known to it before Tester leaves.
        Engine.RunUntil(() => false, 6f, true);   // the server's logout watch has seen him (every 5 s)
        // Starting a new local world logs Tester out of the server.
        World.Start();   // Tester logs out; Oskar's game, beside the wolf, takes it over from the server
        Assert.True(Engine.RunUntil(() => File.ReadAllText(World.ServerDirs[port] + "/out.log").Contains("1 pet(s) sent home (logout)"), 20f, true));
        Engine.RunUntil(() => false, 3f, true);
        File.WriteAllText(files + "companions_control.json", "{\"rescan\":true}");
        // The registry must still list the wolf under Tester's ID and at its home, so the other
        // player's takeover did not keep it following.
        Assert.True(Engine.RunUntil(() => File.ReadAllText(files + "companions_registry.json").Contains("\"owner_id\":" + id + ",\"state\":\"home/staying\",\"mode\":\"follow + attack\",\"x\":40,\"z\":40"), 20f, true));
    }
}
