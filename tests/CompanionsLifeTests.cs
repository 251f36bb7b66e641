using Stubs;
using UnityEngine;
using Xunit;
using static CompanionsTests;

// 006 QuareTec: her own life - jobs by order, Live Your Life, learning and practice.
public class CompanionsLifeTests
{
    static GameObject Spawn(string prefab, float x, float z) { return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity); }

    static void Give(GameObject her, string prefab, int n)
    {
        var item = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = ZNetScene.instance.GetPrefab(prefab);
        item.m_stack = n;
        her.GetComponent<Humanoid>().GetInventory().AddItem(item);
    }

    static int Bag(GameObject her, string item) { return her.GetComponent<Humanoid>().GetInventory().CountItems("$item_" + item); }

    /// <summary>The player walks up to her and picks a job on her wheel.</summary>
    static void Order(Player p, GameObject her, string job)
    {
        p.transform.position = her.transform.position - new Vector3(2f, 0f, 0f);
        OpenWheel(p, her);
        Press("Job: " + job);
        Assert.True(World.Log(" works: " + job + ".").Length > 0, job);
    }

    [Fact]
    public void EachJobOrderedOnTheWheelEndsWithItsMaterialInHerBag()
    {
        var p = World.Start();
        var her = NewCompanion(p, "Freya");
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
        Spawn("fire_pit", -10f, -6f);
        Spawn("piece_cookingstation", -10f, -6f);
        Spawn("Pickable_Carrot", 25f, 0f);
        p.transform.position = new Vector3(25f, 0f, 0f);
        OpenOps();
        Press("Farm zones");
        Press("Add a zone here");
        Press("Done");

        foreach (var job in new[] { new[] { "Wood", "wood" }, new[] { "Stone", "stone" }, new[] { "Ore", "copperore" }, new[] { "Forage", "raspberries" },
                                    new[] { "Smelt", "copper" }, new[] { "Hunt", "rawmeat" }, new[] { "Farm", "carrot" }, new[] { "Fish", "fish1" }, new[] { "Cook", "necktailgrilled" } })
        {
            Order(p, her, job[0]);
            Assert.True(Engine.RunUntil(() => Bag(her, job[1]) > 0, 60f), job[0]);
        }
        Assert.Equal(5, Bag(her, "wood"));
        Assert.Equal(0, Bag(her, "necktail"));
    }
}
