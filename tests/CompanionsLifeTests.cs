/*
 * Drives a companion's working life through the game loop: jobs picked on her wheel, the Live Your
 * Life mode that chooses jobs and builds at home, a job's learned duration, practice drills and
 * the Padawan mode. Each test spawns prefabs around her, gives her tools and materials through
 * Give, then runs frames until an expected log line, message or bag count appears. Wheel and panel
 * buttons are pressed by their text, so the strings here must match the ones the plugin shows.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;
using UnityEngine;
using Xunit;
using static CompanionsTests;

// 006 QuareTec: her own life - jobs by order, Live Your Life, learning and practice.
public class CompanionsLifeTests
{
    /// <summary>
    /// Places the prefab at height 0 at the given x and z, unrotated.
    /// </summary>
    static GameObject Spawn(string prefab, float x, float z) { return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity); }

    static void Give(GameObject her, string prefab, int n)
    {
        var item = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        // The item's m_dropPrefab is set to the prefab it came from, together with the stack size,
        // before it goes into her inventory.
        item.m_dropPrefab = ZNetScene.instance.GetPrefab(prefab);
        item.m_stack = n;
        her.GetComponent<Humanoid>().GetInventory().AddItem(item);
    }

    /// <summary>
    /// Counts by the item's "$item_" name, so "wood" counts every wood stack in her bag.
    /// </summary>
    static int Bag(GameObject her, string item) { return her.GetComponent<Humanoid>().GetInventory().CountItems("$item_" + item); }

    /// <summary>The player builds the piece 2 m in front of him.</summary>
    internal static void Build(Player p, string piece)
    {
        p.SetBuildPiece(ZNetScene.instance.GetPrefab(piece).GetComponent<Piece>());
        // One frame between choosing the piece and the click lets placement update before Mouse0
        // places it; the piece is cleared afterwards so later clicks build nothing.
        Engine.Frame();
        Inputs.Tap(KeyCode.Mouse0);
        p.SetBuildPiece(null);
    }

    /// <summary>The player walks up to her and picks a job on her wheel.</summary>
    static void Order(Player p, GameObject her, string job)
    {
        // Standing 2 m west of her keeps the player in reach of her wheel.
        p.transform.position = her.transform.position - new Vector3(2f, 0f, 0f);
        OpenWheel(p, her);
        Press("Job: " + job);
        // The log line naming the job shows that she took the order; the job name is the failure
        // message.
        Assert.True(World.Log(" works: " + job + ".").Length > 0, job);
    }

    [Fact]
    public void EachJobOrderedOnTheWheelEndsWithItsMaterialInHerBag()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Freya");
        // Axe, pickaxe and rod serve the wood, stone, ore and fish jobs; the coal is for smelting
        // and the neck tail for cooking.
        foreach (string tool in new[] { "AxeStone", "PickaxeAntler", "FishingRod" }) Give(her, tool, 1);
        Give(her, "Coal", 3);
        Give(her, "NeckTail", 1);
        Spawn("Beech1", 8f, 0f);
        Spawn("Rock_3", 0f, 8f);
        Spawn("rock4_copper", -8f, 0f);
        Spawn("RaspberryBush", 0f, -8f);
        Spawn("Deer", 14f, 14f);
        Spawn("Fish1", -14f, 14f);
        Spawn("smelter", 14f, -14f);
        // The fire pit and the cooking station share one spot, so the station stands over the
        // fire.
        Spawn("fire_pit", -10f, -6f);
        Spawn("piece_cookingstation", -10f, -6f);
        Spawn("Pickable_Carrot", 25f, 0f);
        // The player goes to the carrot to add a farm zone there, which the Farm job then works
        // in.
        p.transform.position = new Vector3(25f, 0f, 0f);
        OpenOps();
        Press("Farm zones");
        Press("Add a zone here");
        Press("Done");

        // Each pair is a job's button text and the item that job must leave in her bag, such as
        // Smelt leaving copper.
        foreach (var job in new[] { new[] { "Wood", "wood" }, new[] { "Stone", "stone" }, new[] { "Ore", "copperore" }, new[] { "Forage", "raspberries" },
                                    new[] { "Smelt", "copper" }, new[] { "Hunt", "rawmeat" }, new[] { "Farm", "carrot" }, new[] { "Fish", "fish1" }, new[] { "Cook", "necktailgrilled" } })
        {
            Order(p, her, job[0]);
            // Each job gets up to 60 s of game time to leave its item.
            Assert.True(Engine.RunUntil(() => Bag(her, job[1]) > 0, 60f), job[0]);
        }
        // Items from earlier jobs stay in her bag through later ones; the wood is counted exactly,
        // and no neck tail may be left uncooked.
        Assert.Equal(5, Bag(her, "wood"));
        Assert.Equal(0, Bag(her, "necktail"));
    }

    [Fact]
    public void LiveYourLifeChoosesHerJobBuildsHerKitchenCreditsTheTimeAwayAndRestsAtNight()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Sigrid");
        Give(her, "AxeStone", 1);
        Give(her, "Raspberry", 5);
        Give(her, "Wood", 10);
        Give(her, "Stone", 10);
        foreach (float x in new[] { 6f, 9f, 12f }) Spawn("Beech1", x, 6f);
        // The chest is built 2 m in front of the player, close to her.
        Build(p, "piece_chest_wood");
        Spawn("piece_groundtorch_wood", her.transform.position.x + 2f, her.transform.position.z - 2f);   // a torch is no fire pit
        OpenWheel(p, her);
        Press("Set home here");
        // Home is her position when it was set; the blocking box further down is centred on it.
        Vector3 home = her.transform.position;
        OpenWheel(p, her);
        Press("Live your life");
        // Pressing "off" switches the mode on, as the ON label then confirms.
        Assert.True(Gui.Press("off"));
        Engine.Frame();
        Assert.True(Gui.Shows("ON"));
        Gui.Press("Close");
        Assert.True(Engine.RunUntil(() => Shown("Sigrid: Going for wood."), 10f));
        Assert.True(Engine.RunUntil(() => Shown("Sigrid: I built a campfire at home."), 10f));

        // The player is away three hours: she did that time's work.
        Engine.Run(35f);
        // Net time jumps three hours ahead, the time away that she reports.
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 3 * 3600);
        Assert.True(Engine.RunUntil(() => Shown("Sigrid: While you were away (3h 0m) I chopped"), 10f));
        Assert.NotEmpty(World.Log("wood - it's in my chest at home."));
        // Up to 70 s for the cooking station, which comes after the campfire.
        Assert.True(Engine.RunUntil(() => Shown("Sigrid: I built a cooking station at home."), 70f));

        // Nightfall: she rests at home.
        double t = ZNet.instance.GetTimeSeconds();
        // Moves to the next multiple of 1200 s plus 600: from t = 1250 this gives (1 + 1) x 1200 +
        // 600 = 3000.
        ZNet.instance.SetNetTime((System.Math.Floor(t / 1200.0) + 1.0) * 1200.0 + 600.0);
        Assert.True(Engine.RunUntil(() => Shown("Sigrid: It's getting dark - I'll rest at home."), 10f));

        // Without the chest, and the spots nearer home taken, she builds her own on the 8 m ring: once.
        Object.Destroy(Object.FindObjectsOfType<Container>().First(c => c.GetComponent<Piece>() != null).gameObject);
        var taken = new GameObject("taken") { layer = LayerMask.NameToLayer("piece") };
        // A 13 by 13 m box on the piece layer centred at home covers 6.5 m to each side, so only
        // the 8 m ring stays free.
        taken.AddComponent<BoxCollider>().size = new Vector3(13f, 2f, 13f);
        taken.transform.position = home;
        // Twenty wood give her enough to build the chest.
        Give(her, "Wood", 20);
        Assert.True(Engine.RunUntil(() => Shown("Sigrid: I built a chest at home."), 70f));
        Engine.Run(65f);
        // After 65 s more the build line appears only once: she does not build a second chest.
        Assert.Single(World.Log("[Home] built a chestwood"));
    }

    [Fact]
    public void AJobSetAsideAsUsedUpIsLearnedOverItsOwnRun()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Runa");
        Give(her, "AxeStone", 1);
        Give(her, "Raspberry", 5);
        Spawn("Beech1", 6f, 6f);
        OpenWheel(p, her);
        Press("Live your life");
        Assert.True(Gui.Press("off"));
        Gui.Press("Close");
        Assert.True(Engine.RunUntil(() => Shown("Runa: Going for wood."), 10f));
        // start marks when the job began, so the learned duration can be checked against it.
        float start = Time.time;
        Assert.True(Engine.RunUntil(() => World.Log("[Mind] job mode1:").Length > 0, 180f));
        // Learned when the tree was gone for 30 s and the job set aside: over the minutes it ran.
        string over = Regex.Match(World.Log("[Mind] job mode1:")[0], @"over ([\d.]+) min").Groups[1].Value;
        // The logged minutes must be within 0.1 of the minutes since start; 90 s, for example,
        // gives 1.5, so 1.4 to 1.6 passes.
        Assert.InRange(float.Parse(over, CultureInfo.InvariantCulture), (Time.time - start) / 60f - 0.1f, (Time.time - start) / 60f + 0.1f);
        Assert.NotEmpty(World.Log("[Life] Wood: nothing found for 30 s"));
    }

    [Fact]
    public void IdleTimeWithHerOwnerNearBringsADrillThatRaisesHerSkill()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Tyra");
        // You swing your fists a few times and stand before her: she drills hers, and her blows never land on you.
        for (int i = 0; i < 3; i++) { p.StartAttack(null, false); Engine.Run(1f); }
        // One metre along her forward puts the player right in front of her.
        p.transform.position = her.transform.position + her.transform.forward;
        // Up to 90 s for her first drill to begin.
        Assert.True(Engine.RunUntil(() => World.Log("[Practice] Tyra starts").Length > 0, 90f));
        // A rest may come first (it works no skill); the first drill that works one raises it.
        Assert.True(Engine.RunUntil(() => World.Log("[Practice] Tyra stopped").Any(l => !l.Contains("stopped Rest")), 200f));
        // The first drill other than Rest must not report a skill gain of +0.00.
        Assert.DoesNotContain("skill +0.00 level", World.Log("[Practice] Tyra stopped").First(l => !l.Contains("stopped Rest")));
        // The player is still at full health, so none of her blows landed.
        Assert.Equal(p.GetMaxHealth(), p.GetHealth());
    }

    [Fact]
    public void PadawanLearnsYourFightsMealsPickupsAndPlantingsHerBrainDrivesYouTeachHerAllAndHerNextSelfStartsOver()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Ylva");
        var cfg = World.Config("rensatec.obleno.skald");
        // DriveMinSamples 20 and DriveMinAccuracy 0 let her brain drive after only a few moments;
        // both are set back at the end of the test.
        cfg.Bind("Mind", "DriveMinSamples", 500).Value = 20;
        cfg.Bind("Mind", "DriveMinAccuracy", 0.6f).Value = 0f;
        OpenWheel(p, her);
        Press("Padawan");
        Assert.True(Gui.Press("off"));
        // The second toggle lets her brain drive fights.
        Assert.True(Gui.Press("Brain may drive fights: off"));
        Gui.Press("Close");

        var food = ZNetScene.instance.GetPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData.Clone();
        p.GetInventory().AddItem(food);
        Assert.True(p.EatFood(food));
        foreach (string item in new[] { "Wood", "Stone" }) Assert.True(p.Pickup(Spawn(item, 1f, 1f)));
        // One meal, two pickups and one planting give her one of each kind to learn from.
        Build(p, "sapling_carrot");

        // You fight a greyling beside her: her brain learns from your moments, then drives her own fight.
        p.m_faction = Character.Faction.Players;   // as the game's player prefab has it
        p.m_health = 10000f; p.SetHealth(10000f);
        p.transform.rotation = Quaternion.identity;
        // The greyling stands 1.2 m ahead, in reach of the player's attack, and 10000 health keeps
        // the fight going.
        var grey = Spawn("Greyling", p.transform.position.x, p.transform.position.z + 1.2f).GetComponent<Character>();
        grey.m_health = 10000f; grey.SetHealth(10000f);
        // The player starts an attack every frame until the log shows her brain driving, for up to
        // 90 s.
        Assert.True(Engine.RunUntil(() => { p.StartAttack(grey, false); return World.Log("[Mind] DRIVING vs").Length > 0; }, 90f));
        var hit = new HitData();
        // 20000 blunt exceeds the greyling's 10000 health, ending the fight so that it is learned
        // as a good fight.
        hit.m_damage.m_blunt = 20000f;
        hit.SetAttacker(p);
        grey.Damage(hit);
        Assert.True(Shown("[Learn] good fight vs"));

        OpenWheel(p, her);
        Press("Knowledge");
        Press("Teach what I know");
        Press("Teach what I know");
        // After two presses the panel shows one recipe taught out of one.
        Assert.True(Gui.Shows("1 of 1 recipes"));
        Press("Close (B)");
        OpenWheel(p, her);
        Press("Padawan");
        // Each line shows one kind of learning: fights, foods, farming and driving.
        foreach (string learned in new[] { "Greyling: 1 fights, melee", "Favourite foods: raspberries", "farm 1", "DRIVING the fights" })
            Assert.True(Gui.Shows(learned), learned);
        Gui.Press("Close");
        // The diary is at brains/<world UID>/diary_<player id>.jsonl under the base directory.
        string diary = System.IO.Path.Combine(System.AppContext.BaseDirectory, "brains", ZNet.instance.GetWorldUID().ToString(), "diary_" + p.GetPlayerID() + ".jsonl");
        Assert.Contains("Tester taught me what they know: ", System.IO.File.ReadAllText(diary));

        // Released, she takes her learning with her: the next companion starts over. Another owner's companion here, whose id
        // begins with hers, keeps her diary.
        string other = diary.Replace("diary_" + p.GetPlayerID(), "diary_" + p.GetPlayerID() + "7");
        System.IO.File.WriteAllText(other, "");
        OpenOps();
        Press("Release / start over...");
        // The button is pressed twice before the files are checked.
        Press("Release / start over...");
        Assert.True(System.IO.File.Exists(other));
        // Her own diary is deleted while the other owner's file stays.
        Assert.False(System.IO.File.Exists(diary));
        var next = NewCompanion(p, "Embla");
        p.transform.position += new Vector3(0f, 0f, -10f);   // away from her grave, and she follows
        Engine.Run(5f);
        OpenWheel(p, next);
        Press("Padawan");
        Assert.True(Gui.Shows("Nothing learned yet."));
        Assert.True(Gui.Shows("learned from 0 moments"));
        Gui.Press("Close");
        // Both settings go back to 500 and 0.6 for later tests.
        cfg.Bind("Mind", "DriveMinSamples", 500).Value = 500;
        cfg.Bind("Mind", "DriveMinAccuracy", 0.6f).Value = 0.6f;
    }
}
