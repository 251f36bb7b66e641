// Stand-in for the game's prefabs that 006's jobs use by name: tools, materials and foods, a tree and its log, rocks,
// a berry bush, a carrot crop and its sapling, a deer, a fish, a smelter, the fire pit, cooking station and chest a home is built of,
// and a standing torch (a fire, but no fire pit); the stone axe's recipe.
using System;
using System.Collections.Generic;
using Stubs;
using UnityEngine;

internal static partial class Prefabs
{
    static GameObject Thing(string name, params Type[] types)
    {
        var all = new List<Type> { typeof(ZNetView) };
        all.AddRange(types);
        GameObject go = Engine.Prefab(name, all.ToArray());
        go.GetComponent<ZNetView>().m_persistent = true;
        return go;
    }

    // An item that lies in the world where it can be picked up (on the "item" layer).
    static GameObject Loose(string name, string token, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material) { return Loose(Item(name, type), token); }

    static GameObject Loose(GameObject go, string token)
    {
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = token;
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>();
        go.layer = LayerMask.NameToLayer("item");
        return go;
    }

    static GameObject Tool(string name, string token, Skills.SkillType skill, float chop, float pickaxe)
    {
        GameObject go = Loose(name, token, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        s.m_skillType = skill;
        s.m_maxStackSize = 1;
        s.m_damages.m_chop = chop;
        s.m_damages.m_pickaxe = pickaxe;
        return go;
    }

    static DropTable Drops(GameObject item, int min, int max)
    {
        var t = new DropTable();
        t.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = min, m_stackMax = max });
        return t;
    }

    static GameObject Built(string name, string piece, params Piece.Requirement[] cost)
    {
        GameObject go = Thing(name, typeof(Piece));
        go.GetComponent<Piece>().m_name = piece;
        go.GetComponent<Piece>().m_resources = cost;
        return go;
    }

    static Piece.Requirement Cost(GameObject item, int amount) { return new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount }; }

    // The recipes ObjectDB holds: a stone axe, made by hand of wood and stone.
    internal static List<Recipe> Recipes(ObjectDB db)
    {
        GameObject axe = db.GetItemPrefab("AxeStone");
        if (axe == null) return new List<Recipe>();
        var r = ScriptableObject.CreateInstance<Recipe>();
        r.m_item = axe.GetComponent<ItemDrop>();
        r.m_resources = new[] { Cost(db.GetItemPrefab("Wood"), 5), Cost(db.GetItemPrefab("Stone"), 4) };
        return new List<Recipe> { r };
    }

    static List<GameObject> Work(List<GameObject> made)
    {
        var wood = Loose("Wood", "$item_wood");
        var stone = Loose("Stone", "$item_stone");
        var ore = Loose(made.Find(g => g.name == "CopperOre"), "$item_copperore");
        var copper = Loose("Copper", "$item_copper");
        var coal = Loose("Coal", "$item_coal");
        var berries = Loose("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Consumable);
        berries.GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 7f;
        berries.GetComponent<ItemDrop>().m_itemData.m_shared.m_foodBurnTime = 600f;
        var fish = Loose("Fish1", "$item_fish1");
        fish.AddComponent<Fish>();
        var neck = Loose("NeckTail", "$item_necktail");
        var grilled = Loose("NeckTailGrilled", "$item_necktailgrilled", ItemDrop.ItemData.ItemType.Consumable);
        grilled.GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 25f;
        grilled.GetComponent<ItemDrop>().m_itemData.m_shared.m_foodBurnTime = 1200f;
        var axe = Tool("AxeStone", "$item_axe_stone", Skills.SkillType.Axes, 20f, 0f);
        var pick = Tool("PickaxeAntler", "$item_pickaxe_antler", Skills.SkillType.Pickaxes, 0f, 20f);
        var rod = Tool("FishingRod", "$item_fishingrod", Skills.SkillType.Fishing, 0f, 0f);

        var log = Thing("Beech_log", typeof(TreeLog));
        log.GetComponent<TreeLog>().m_health = 40f;
        log.GetComponent<TreeLog>().m_dropWhenDestroyed = wood;
        var tree = Thing("Beech1", typeof(TreeBase));
        tree.GetComponent<TreeBase>().m_health = 40f;
        tree.GetComponent<TreeBase>().m_logPrefab = log;
        var rock = Thing("Rock_3", typeof(MineRock));
        rock.GetComponent<MineRock>().m_dropItems = Drops(stone, 4, 4);
        var copperRock = Thing("rock4_copper", typeof(MineRock));
        copperRock.GetComponent<MineRock>().m_dropItems = Drops(ore, 3, 3);
        var bush = Thing("RaspberryBush", typeof(Pickable));
        bush.GetComponent<Pickable>().m_itemPrefab = berries;
        bush.GetComponent<Pickable>().m_amount = 2;
        var crop = Thing("Pickable_Carrot", typeof(Pickable));
        crop.GetComponent<Pickable>().m_itemPrefab = made.Find(g => g.name == "Carrot");
        // The carrot sapling has no build cost here, unlike the game's, which takes carrot seeds.
        var sapling = Built("sapling_carrot", "$piece_sapling_carrot");
        sapling.AddComponent<Plant>().m_grownPrefabs = new[] { crop };
        var deer = Creature("Deer", 20f, Character.Faction.AnimalsVeg, 0f, typeof(Character), typeof(AnimalAI), typeof(CharacterDrop));
        // The deer drops only raw meat here, while the game's deer also drops a hide.
        deer.GetComponent<CharacterDrop>().m_drops = Drops(made.Find(g => g.name == "RawMeat"), 2, 2);

        // The smelter costs only stone here, while the game's smelter also takes surtling cores.
        var smelter = Built("smelter", "$piece_smelter", Cost(stone, 20));
        Smelter s = smelter.AddComponent<Smelter>();
        s.m_fuelItem = coal.GetComponent<ItemDrop>();
        s.m_secPerProduct = 5f;
        s.m_conversion.Add(new Smelter.ItemConversion { m_from = ore.GetComponent<ItemDrop>(), m_to = copper.GetComponent<ItemDrop>() });
        var firepit = Built("fire_pit", "$piece_firepit", Cost(stone, 5), Cost(wood, 2));
        firepit.AddComponent<Fireplace>().m_fuelItem = wood.GetComponent<ItemDrop>();
        var torch = Built("piece_groundtorch_wood", "$piece_groundtorchwood", Cost(wood, 2));
        torch.AddComponent<Fireplace>().m_name = "$piece_groundtorchwood";
        var station = Built("piece_cookingstation", "$piece_cookingstation", Cost(wood, 2));
        CookingStation cs = station.AddComponent<CookingStation>();
        cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = neck.GetComponent<ItemDrop>(), m_to = grilled.GetComponent<ItemDrop>(), m_cookTime = 5f });
        var chest = Built("piece_chest_wood", "$piece_chestwood", Cost(wood, 10));
        chest.AddComponent<Container>().m_name = "$piece_chestwood";

        return new List<GameObject> { wood, stone, copper, coal, berries, fish, neck, grilled, axe, pick, rod, log, tree, rock, copperRock, bush, crop, sapling, deer, smelter, firepit, torch, station, chest };
    }
}
