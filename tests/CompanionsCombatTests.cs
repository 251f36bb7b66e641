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
}
