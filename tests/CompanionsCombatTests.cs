using System.Linq;
using Stubs;
using UnityEngine;
using Xunit;

// 006 QuareTec: her fights (J6.17).
public class CompanionsCombatTests
{
    static Character Spawn(string prefab, Vector3 pos) { return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity).GetComponent<Character>(); }

    static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type)
    {
        var it = new ItemDrop.ItemData();
        it.m_shared.m_name = name;
        it.m_shared.m_itemType = type;
        return it;
    }

    /// <summary>A sword, and with bow true a bow and 50 arrows, in her bag.</summary>
    static ItemDrop.ItemData Arm(GameObject her, bool bow)
    {
        Inventory inv = her.GetComponent<Humanoid>().GetInventory();
        var sword = Item("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        sword.m_shared.m_damages.m_slash = 20f;
        inv.AddItem(sword);
        if (!bow) return sword;
        var b = Item("Bow", ItemDrop.ItemData.ItemType.Bow);
        b.m_shared.m_skillType = Skills.SkillType.Bows;
        b.m_shared.m_ammoType = "arrow";
        b.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
        b.m_shared.m_damages.m_pierce = 4f;
        inv.AddItem(b);
        var arrows = Item("Arrow", ItemDrop.ItemData.ItemType.Ammo);
        arrows.m_shared.m_ammoType = "arrow";
        arrows.m_shared.m_maxStackSize = 100;
        arrows.m_stack = 50;
        inv.AddItem(arrows);
        return b;
    }

    static void OwnerHits(Player p, Character victim)
    {
        var hit = new HitData();
        hit.m_damage.m_blunt = 1f;
        hit.SetAttacker(p);
        victim.Damage(hit);
    }

    [Fact]
    public void SheShootsWhatSheSeesFromTheDistanceSheLearnedAndTakesHerSwordUpClose()
    {
        var p = World.Start();
        var her = CompanionsTests.NewCompanion(p, "Freya");
        var h = her.GetComponent<Humanoid>();
        var bow = Arm(her, true);
        var far = Spawn("Greyling", her.transform.position + new Vector3(0f, 0f, 25f));
        Assert.True(Engine.RunUntil(() => World.Log("[Learn] Freya vs Greyling").Length > 0, 30f));
        Assert.True(World.Log("[Sight] Freya spotted Greyling 25 m (idle)").Length > 0);
        Assert.Same(bow, h.GetCurrentWeapon());
        Assert.True(World.Log("Freya vs Greyling: 5/5 hits -> shooting from 35 m (was 30)").Length > 0);
        Assert.Contains("Greyling,11111,35;", her.GetComponent<ZNetView>().GetZDO().GetString("Skald_Shots", ""));
        Assert.True(Engine.RunUntil(() => far.IsDead(), 20f));

        var near = Spawn("Greyling", her.transform.position + new Vector3(3f, 0f, 0f));
        Assert.True(Engine.RunUntil(() => near.IsDead(), 10f));
        Assert.Equal("Sword", h.GetCurrentWeapon().m_shared.m_name);

        // After the sword fight (and her breath back) her bow takes both hands again: the next far one is shot.
        Engine.Run(15f);
        int shots = World.Log("swing with Bow").Length;
        far = Spawn("Greyling", her.transform.position + new Vector3(0f, 0f, 25f));
        Assert.True(Engine.RunUntil(() => far.IsDead(), 20f));
        Assert.True(World.Log("swing with Bow").Length > shots);
    }

    [Fact]
    public void SheJoinsTheEnemyYouHitAndPassiveOnlyHelpMakesHerFight()
    {
        var p = World.Start();
        var her = CompanionsTests.NewCompanion(p, "Ylva");
        Arm(her, false);
        Engine.Run(0.5f);
        // Too far for her short sight (no bow): left alone until you hit it.
        var grey = Spawn("Greyling", new Vector3(0f, 0f, 40f));
        Engine.Run(2f);
        Assert.Equal(grey.GetMaxHealth(), grey.GetHealth());
        OwnerHits(p, grey);
        Assert.True(Engine.RunUntil(() => grey.IsDead(), 15f));

        // Passive, she lets even the enemy you hit be; HELP (J) brings her into the fight.
        CompanionsTests.OpenOps();
        CompanionsTests.Press("Stance: Balanced");
        CompanionsTests.Press("Close");
        var other = Spawn("Greyling", her.transform.position + new Vector3(0f, 0f, 15f));
        OwnerHits(p, other);
        Engine.Run(3f);
        Assert.True(other.GetHealth() > other.GetMaxHealth() - 5f);
        Inputs.Tap(KeyCode.J);
        Assert.True(Engine.RunUntil(() => other.IsDead(), 15f));
    }

    [Fact]
    public void SheJoinsTheBirdYouHitAndAimsWhereItWillBe()
    {
        var p = World.Start();
        var her = CompanionsTests.NewCompanion(p, "Hild");
        var bow = Arm(her, true);
        // No idle bow drill instead (an earlier test's player may have stood idle on this spot).
        var practice = World.Config("rensatec.obleno.skald").Bind("Practice", "Practice", true);
        practice.Value = false;
        var bird = new GameObject("Seagal");
        bird.AddComponent<RandomFlyingBird>();
        bird.AddComponent<Destructible>().m_health = 1000f;
        bird.transform.position = new Vector3(0f, 8f, 15f);
        var hit = new HitData();
        hit.SetAttacker(p);
        bird.GetComponent<Destructible>().Damage(hit);
        Assert.True(World.Log("[Birds] you hit a seagull - your companion joins in (bow)").Length > 0);
        // The bird flies across at 5 m/s.
        for (int i = 0; i < 400 && World.Log("[Birds] arrow aimed at the seagull").Length == 0; i++)
        {
            bird.transform.position += new Vector3(5f * Engine.Step, 0f, 0f);
            Engine.Frame();
        }
        Assert.Same(bow, her.GetComponent<Humanoid>().GetCurrentWeapon());
        string aimed = World.Log("[Birds] arrow aimed at the seagull").Single();
        float lead = float.Parse(System.Text.RegularExpressions.Regex.Match(aimed, @"lead ([\d.]+) m").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(lead, 0.5f, 5f);
        practice.Value = true;
    }

    [Fact]
    public void SheStepsAwayFromAFallingTree()
    {
        var p = World.Start();
        var her = CompanionsTests.NewCompanion(p, "Runa");
        Engine.Run(0.5f);
        CompanionsTests.OpenOps();
        CompanionsTests.Press("Stay here");
        CompanionsTests.Press("Close");
        Vector3 at = her.transform.position;
        var tree = new GameObject("Beech");
        tree.transform.position = at + new Vector3(2f, 0f, 0f);
        tree.AddComponent<TreeBase>().m_logPrefab = Engine.Prefab("Beech_log", typeof(TreeLog));
        var chop = new HitData { m_dir = Vector3.back };
        chop.m_damage.m_chop = 100f;
        tree.GetComponent<TreeBase>().Damage(chop);
        Engine.Run(2f);
        // The trunk falls along -z from x = 2: she is now well off its line.
        Assert.True(Mathf.Abs(her.transform.position.x - (at.x + 2f)) > 4f);
    }

    [Fact]
    public void LeftOutsideWhileYouWentIntoADungeonSheIsBroughtBesideYou()
    {
        var p = World.Start();
        var her = CompanionsTests.NewCompanion(p, "Sif");
        Engine.Run(0.5f);
        p.transform.position = new Vector3(0f, 5000f, 0f);
        Engine.Run(1.5f);
        Assert.True(World.Log("[Dungeon] she was left outside while the owner is inside").Length > 0);
        Assert.InRange(Vector3.Distance(her.transform.position, p.transform.position), 0f, 4f);
    }

    [Fact]
    public void WhenYouTeleportSheComesAlongAndRemembersTheCrossing()
    {
        var p = World.Start();
        var her = CompanionsTests.NewCompanion(p, "Hild");
        Engine.Run(5f);   // past the recall after logging in
        // Asleep in a bed at night, she comes along awake and follows you when you walk on.
        new GameObject("bed").AddComponent<Bed>().transform.position = her.transform.position + Vector3.right * 5f;
        ZNet.instance.SetNetTime((System.Math.Floor(ZNet.instance.GetTimeSeconds() / 1200.0) + 1.0) * 1200.0 + 600.0);
        CompanionsTests.OpenOps();
        CompanionsTests.Press("Go to bed");
        Assert.True(Engine.RunUntil(() => Gui.Shows("ASLEEP"), 10f));
        Assert.True(p.TeleportTo(new Vector3(700f, 0f, 0f), Quaternion.identity, true));
        Engine.Run(8f);
        Assert.InRange(Vector3.Distance(her.transform.position, p.transform.position), 0f, 4f);
        Assert.False(Gui.Shows("ASLEEP"));
        p.transform.position += Vector3.forward * 12f;
        Engine.Run(5f);
        Assert.InRange(Vector3.Distance(her.transform.position, p.transform.position), 0f, 4f);
        string diary = System.IO.Path.Combine(System.AppContext.BaseDirectory, "brains", ZNet.instance.GetWorldUID().ToString(), "diary_" + p.GetPlayerID() + ".jsonl");
        Assert.Contains("\"k\":\"place\",\"x\":\"I came through a portal with Tester.\"", System.IO.File.ReadAllText(diary));
    }

    [Fact]
    public void SwimmingBesideYouTillHerSwimBarIsSpentSheLeavesTheWaterForDryGround()
    {
        var p = World.Start();
        var her = CompanionsTests.NewCompanion(p, "Runa");
        // A bay 30 m round, you in its middle.
        Sea.Flood(30f, 20f, 30f);
        Assert.True(Engine.RunUntil(() => World.Log("[Brain] Normal -> Survive: swim bar at 0 %").Length > 0, 60f));
        Assert.True(her.GetComponent<Character>().IsSwimming());
        Assert.True(Engine.RunUntil(() => !her.GetComponent<Character>().IsSwimming(), 10f));
        Assert.True(Vector3.Distance(her.transform.position, Vector3.zero) > 30f);
        // You swim on near the shore: she stays out, where she came ashore, till her swim bar is back over the 15 % that sent her out
        // and her stamina back to half of her max + 1; then she swims out to you and is not sent out again at once.
        Vector3 shore = her.transform.position;
        p.transform.position = shore * 0.85f;
        Engine.Run(2f);
        Assert.False(her.GetComponent<Character>().IsSwimming());
        Assert.Empty(World.Log("[Brain] Survive -> Normal"));
        Assert.InRange(Vector3.Distance(her.transform.position, shore), 0f, 1f);
        Assert.True(Engine.RunUntil(() => World.Log("[Brain] Survive -> Normal").Length > 0, 5f));
        Assert.Contains("stam 51/100", World.Log("[Brain] Survive -> Normal")[0]);
        Engine.Run(1f);
        Assert.Single(World.Log("[Brain] Normal -> Survive"));
    }

    static GameObject Panel() { return GameObject.Find("HC_CompanionHudPanel"); }
    static string[] PanelTexts() { return Panel().GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text).ToArray(); }
    static Sprite PanelIcon(string slot) { return Panel().GetComponentsInChildren<UnityEngine.UI.Image>().FirstOrDefault(i => i.gameObject.name == slot)?.sprite; }

    [Fact]
    public void HerPanelUnderTheMinimapShowsHerBarsMealsAndEffectsF7MovesItAndHerHintsShow()
    {
        var p = World.Start();
        var her = CompanionsTests.NewCompanion(p, "Gerd");
        Engine.Frame();
        Assert.True(Panel().activeInHierarchy);
        Assert.Contains("Gerd", PanelTexts());
        var hit = new HitData();
        hit.m_damage.m_blunt = 50f;
        her.GetComponent<Character>().Damage(hit);
        // A meal she ate from her bag (one of two: never the same food twice) and an effect on her show as their icons.
        var icon = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
        var meat = ObjectDB.instance.GetItemPrefab("CookedMeat");
        meat.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { icon };
        Inventory bag = her.GetComponent<Humanoid>().GetInventory();
        bag.AddItem(meat, 2);
        her.GetComponent<Character>().GetSEMan().AddStatusEffect(new StatusEffect { name = "Wet", m_name = "$se_wet", m_icon = icon });
        Engine.Run(1f);
        Assert.Contains("Health  150 / 200", PanelTexts());
        Assert.Same(icon, PanelIcon("FoodIcon_0"));
        Assert.Equal(1, bag.CountItems("$item_cookedmeat"));
        Assert.Same(icon, PanelIcon("SeIcon_0"));

        // F7, a drag with the mouse, F7: the panel stays where it was put.
        var rt = (RectTransform)Panel().transform;
        Vector2 was = rt.anchoredPosition;
        float savedX = PlayerPrefs.GetFloat("HC_HudPanelOffsetX", 0f);
        Inputs.Tap(KeyCode.F7);
        Assert.True(World.Log("Companion panel: drag it with the mouse").Length > 0);
        Input.mousePosition = new Vector3(900f, 600f, 0f);
        Inputs.Hold(KeyCode.Mouse0); Engine.Frame();
        Input.mousePosition = new Vector3(800f, 400f, 0f); Engine.Frame();
        Inputs.Release(KeyCode.Mouse0); Engine.Frame();
        Inputs.Tap(KeyCode.F7);
        Assert.Equal(was + new Vector2(-100f, -200f), rt.anchoredPosition);
        Assert.Equal(savedX - 100f, PlayerPrefs.GetFloat("HC_HudPanelOffsetX", 0f));

        // Looking at her: her name and the keys for now; with a fight on, how to order an attack.
        World.Config("rensatec.obleno.skald").Bind("UI", "QuickHints", "Always").Value = "Always";
        Vector3 to = her.transform.position - p.transform.position;
        p.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
        Engine.Frame();
        var hover = p.GetHoverObject().GetComponent<Hoverable>();
        Assert.Contains("HELP", hover.GetHoverText());
        Assert.DoesNotContain("attack that one", hover.GetHoverText());
        Arm(her, false);
        var retreat = World.Config("rensatec.obleno.skald").Bind("Combat", "StaminaRetreatPct", 0.25f);
        var recover = World.Config("rensatec.obleno.skald").Bind("Combat", "StaminaRecoverPct", 0.6f);
        retreat.Value = 0.9f; recover.Value = 0.95f;
        var grey = Spawn("Greyling", p.transform.position + new Vector3(0f, 0f, 10f));
        Engine.Run(0.5f);
        Assert.Contains("attack that one", hover.GetHoverText());

        // She ran to it and fought it with her sword: her stamina is below its max; below 90 % she backed off, from 95 % fought again.
        Assert.True(Engine.RunUntil(() => grey.IsDead(), 20f));
        Assert.Contains(PanelTexts(), t => t.StartsWith("Stamina  ") && !t.StartsWith("Stamina  100"));
        Assert.NotEmpty(World.Log("Gerd backs off to get her breath"));
        Assert.NotEmpty(World.Log("Gerd fights again"));
        retreat.Value = 0.25f; recover.Value = 0.6f;

        // A night in a bed: she wakes rested, with the game's rested effect on her panel.
        ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested).m_icon = icon;
        var bed = new GameObject("bed").AddComponent<Bed>().transform;
        bed.position = her.transform.position + Vector3.right * 5f;
        double day = System.Math.Floor(ZNet.instance.GetTimeSeconds() / 1200.0) + 1.0;
        ZNet.instance.SetNetTime(day * 1200.0 + 600.0);
        // Sent to bed by chat (AI chat on) while she drills beside you (the drill stops for it), she walks on to the bed: the order is done.
        Assert.True(Engine.RunUntil(() => World.Log("[Practice] Gerd starts").Length > 0, 90f));
        CompanionsTests.OpenOps();
        World.Config("rensatec.obleno.skald").Bind("Brain", "Url", "").Value = "http://127.0.0.1:" + World.FreePort() + "/api/generate";
        var mode = World.Config("rensatec.obleno.skald").Bind("Brain", "Mode", "Auto");
        mode.Value = "On";
        Host.Loader.Type("Gerd, time for bed");
        Assert.True(Engine.RunUntil(() => World.Log("[Intent] Gerd").Length > 0, 1f));
        mode.Value = "Auto";
        Assert.Contains("-> ACTION STARTED: ", World.Log("[Intent] Gerd")[0]);
        Assert.True(Engine.RunUntil(() => Gui.Shows("ASLEEP"), 10f));
        // Asleep, she stays in her bed when you walk off.
        p.transform.position = bed.position + Vector3.forward * 12f;
        Engine.Run(3f);
        Assert.InRange(Vector3.Distance(her.transform.position, bed.position), 0f, 2f);
        ZNet.instance.SetNetTime((day + 1.0) * 1200.0);
        Engine.Run(0.1f);
        Assert.Same(icon, PanelIcon("RestedIcon"));
    }

    [Fact]
    public void HerBagOpensWithYoursFillsFromRowOneUnderTheDragGhostAndHerGravePinIsBlue()
    {
        var p = World.Start();
        var her = CompanionsTests.NewCompanion(p, "Tora");
        Engine.Frame();
        Inputs.Tap(KeyCode.Tab);
        Engine.Frame();
        Assert.Same(her.GetComponent<Container>(), InventoryGui.instance.GetCurrentContainer());

        // You pick up one of your items; meanwhile wood comes into her bag: row 1 first, its icon behind your ghost.
        var stone = Item("Stone", ItemDrop.ItemData.ItemType.Material);
        p.GetInventory().AddItem(stone);
        Engine.Frame();
        InventoryGui.instance.SetupDragItem(stone, p.GetInventory(), 1);
        var wood = Item("Wood", ItemDrop.ItemData.ItemType.Material);
        her.GetComponent<Humanoid>().GetInventory().AddItem(wood);
        Engine.Frame();
        Assert.Equal(0, wood.m_gridPos.x);
        Assert.Equal(1, wood.m_gridPos.y);
        Transform ghost = GameObject.Find("drag_item").transform;
        Assert.Equal(ghost.parent.childCount - 1, ghost.GetSiblingIndex());

        var hit = new HitData();
        hit.m_damage.m_blunt = 1000f;
        her.GetComponent<Character>().Damage(hit);
        Engine.Run(0.2f);
        var pins = Minimap.instance.m_smallRoot.GetComponentsInChildren<UnityEngine.UI.Image>();
        Assert.Contains(pins, i => i.color == new Color(0.25f, 0.6f, 1f, 1f));
    }
}
