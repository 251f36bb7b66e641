// Stand-in for the game's creature, item and ship prefabs that 009's jobs use by name: the pet species (Wolf, Boar,
// Asksvin, Hare) and their young, monsters and a boss to fight, foods, a mead, the butcher knife and a boat.
using System;
using System.Collections.Generic;
using Stubs;
using UnityEngine;

internal static partial class Prefabs
{
    static GameObject Creature(string name, float health, Character.Faction faction, float bite, params Type[] extra)
    {
        var types = new List<Type> { typeof(ZNetView), typeof(ZSyncTransform), typeof(Rigidbody) };
        types.AddRange(extra);
        GameObject go = Engine.Prefab(name, types.ToArray());
        go.GetComponent<ZNetView>().m_persistent = true;   // creatures stay in the world's save
        Character c = go.GetComponent<Character>();
        c.m_name = name.Replace('_', ' ');
        c.m_health = health;
        c.m_faction = faction;
        MonsterAI ai = go.GetComponent<MonsterAI>();
        if (ai != null) ai.m_attackDamage = bite;
        return go;
    }

    static GameObject Item(string name, ItemDrop.ItemData.ItemType type, float food = 0f, float regen = 0f, float burn = 0f)
    {
        GameObject go = Engine.Prefab(name, typeof(ItemDrop));
        ItemDrop.ItemData d = go.GetComponent<ItemDrop>().m_itemData;
        d.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        d.m_shared.m_itemType = type;
        d.m_shared.m_maxStackSize = 50;
        d.m_shared.m_food = food; d.m_shared.m_foodRegen = regen; d.m_shared.m_foodBurnTime = burn;
        d.m_dropPrefab = go;
        return go;
    }

    static List<GameObject> Pets()
    {
        var rawMeat = Item("RawMeat", ItemDrop.ItemData.ItemType.Material);
        var carrot = Item("Carrot", ItemDrop.ItemData.ItemType.Consumable, 10f, 1f, 900f);
        var cooked = Item("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 30f, 2f, 1200f);
        var knife = Item("KnifeButcher", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        knife.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_knife_butcher";
        knife.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash = 5f;
        var mead = Item("MeadPoisonResist", ItemDrop.ItemData.ItemType.Consumable);
        var se = new StatusEffect { name = "Potion_poisonresist", m_name = "$se_poisonresistance", m_ttl = 600f };
        mead.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = se;
        var mace = Item("skeleton_mace_poison", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        mace.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_blunt = 12f;
        mace.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_poison = 15f;

        var wolf = Creature("Wolf", 80f, Character.Faction.MountainMonsters, 20f, typeof(Character), typeof(MonsterAI), typeof(Procreation), typeof(Tameable));
        var boar = Creature("Boar", 10f, Character.Faction.ForestMonsters, 5f, typeof(Character), typeof(MonsterAI), typeof(Procreation), typeof(Tameable));
        var asksvin = Creature("Asksvin", 300f, Character.Faction.Demon, 40f, typeof(Character), typeof(MonsterAI), typeof(Procreation), typeof(Tameable));
        var cub = Creature("Wolf_cub", 40f, Character.Faction.MountainMonsters, 5f, typeof(Character), typeof(MonsterAI), typeof(Growup), typeof(Tameable));
        var piggy = Creature("Boar_piggy", 5f, Character.Faction.ForestMonsters, 1f, typeof(Character), typeof(MonsterAI), typeof(Growup), typeof(Tameable));
        cub.GetComponent<Growup>().m_grownPrefab = wolf;
        piggy.GetComponent<Growup>().m_grownPrefab = boar;
        wolf.GetComponent<Procreation>().m_offspring = cub;
        boar.GetComponent<Procreation>().m_offspring = piggy;
        // Each species gets only one food here, while the game's wolves and boars each accept
        // several kinds.
        wolf.GetComponent<MonsterAI>().m_consumeItems.Add(rawMeat.GetComponent<ItemDrop>());
        boar.GetComponent<MonsterAI>().m_consumeItems.Add(carrot.GetComponent<ItemDrop>());
        asksvin.GetComponent<MonsterAI>().m_consumeItems.Add(rawMeat.GetComponent<ItemDrop>());
        var hare = Creature("Hare", 20f, Character.Faction.AnimalsVeg, 0f, typeof(Character), typeof(BaseAI));
        var greyling = Creature("Greyling", 30f, Character.Faction.ForestMonsters, 4f, typeof(Character), typeof(MonsterAI));
        var skeleton = Creature("Skeleton_Poison", 60f, Character.Faction.Undead, 12f, typeof(Humanoid), typeof(MonsterAI));
        skeleton.GetComponent<Humanoid>().m_defaultItems = new[] { mace };
        var eikthyr = Creature("Eikthyr", 500f, Character.Faction.Boss, 20f, typeof(Character), typeof(MonsterAI));
        eikthyr.GetComponent<Character>().m_boss = true;
        eikthyr.GetComponent<Character>().m_defeatSetGlobalKey = "defeated_eikthyr";
        var karve = Engine.Prefab("Karve", typeof(ZNetView), typeof(ZSyncTransform), typeof(Ship), typeof(BoxCollider));
        karve.GetComponent<BoxCollider>().size = new Vector3(3f, 1f, 8f);
        return new List<GameObject> { rawMeat, carrot, cooked, knife, mead, mace, wolf, boar, asksvin, cub, piggy, hare, greyling, skeleton, eikthyr, karve };
    }
}
