// Stand-in for the game's own start-up, written for this project's tests and example: it builds the
// prefabs the game holds (plain objects with the components and children the plug-in looks up by
// name), starts the scene objects (ZNetScene, ObjectDB, ZoneSystem, EnvMan, MessageHud, Hud,
// InventoryGui) and spawns players. Models, textures and sounds are blank placeholders.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public static class Game
{
    private static GameObject prefabRoot;
    private static readonly List<GameObject> sceneObjects = new List<GameObject>();

    public static List<GameObject> Prefabs { get; } = new List<GameObject>();
    public static List<GameObject> ItemPrefabs { get; } = new List<GameObject>();

    // Builds the prefabs once, then wakes the scene objects in the game's order.
    public static void StartScene()
    {
        if (prefabRoot == null) BuildPrefabs();
        var scene = Inactive("_ZNetScene").AddComponent<ZNetScene>();
        scene.m_prefabs = new List<GameObject>(Prefabs);
        scene.gameObject.SetActive(true);
        var db = Inactive("_GameMain").AddComponent<ObjectDB>();
        db.m_items = new List<GameObject>(ItemPrefabs);
        db.gameObject.SetActive(true);
        Inactive("_ZoneSystem").AddComponent<ZoneSystem>().gameObject.SetActive(true);
        Inactive("_EnvMan").AddComponent<EnvMan>().gameObject.SetActive(true);
        Inactive("_MessageHud").AddComponent<MessageHud>().gameObject.SetActive(true);
        Inactive("Hud", true).AddComponent<Hud>().gameObject.SetActive(true);
        Inactive("InventoryGui", true).AddComponent<InventoryGui>().gameObject.SetActive(true);
    }

    // Destroys the scene objects, the players among them.
    public static void EndScene()
    {
        foreach (var player in Player.s_players.ToArray())
        {
            UnityEngine.Object.Destroy(player.gameObject);
        }
        foreach (var go in sceneObjects)
        {
            if (go != null) UnityEngine.Object.Destroy(go);
        }
        sceneObjects.Clear();
    }

    private static GameObject Inactive(string name, bool rect = false)
    {
        var go = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        go.SetActive(false);
        sceneObjects.Add(go);
        return go;
    }

    // A player with a body whose skeleton has a "Hips" bone; the local one is loaded from data.
    public static Player SpawnPlayer(ZPackage data = null, bool local = true)
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        var vis = go.AddComponent<VisEquipment>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        var armature = new GameObject("Armature");
        armature.transform.SetParent(visual.transform, false);
        armature.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
        var hips = new GameObject("Hips");
        hips.transform.SetParent(armature.transform, false);
        hips.transform.localPosition = new Vector3(0f, 100f, 0f);
        var body = new GameObject("body");
        body.transform.SetParent(visual.transform, false);
        var skin = body.AddComponent<SkinnedMeshRenderer>();
        skin.bones = new[] { hips.transform };
        vis.m_bodyModel = skin;
        var player = go.AddComponent<Player>();
        if (local) Player.m_localPlayer = player;
        else player.GetComponent<ZNetView>().GetZDO().SetOwner(ZDO.LocalId + 1);
        go.SetActive(true);
        if (local)
        {
            player.Load(data ?? Blank());
            // After Load and its patches, what lies outside the grid is dropped.
            player.DropInvalidItems();
        }
        return player;
    }

    private static ZPackage Blank()
    {
        var pkg = new ZPackage();
        pkg.Write(0);
        pkg.Write(0);
        return new ZPackage(pkg.GetArray());
    }

    // A new item of a prefab the ObjectDB holds, as the game makes one.
    public static ItemDrop.ItemData NewItem(string prefab, int stack = 1)
    {
        var go = ObjectDB.instance.GetItemPrefab(prefab) ?? throw new ArgumentException("No item prefab " + prefab);
        var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = go;
        item.m_stack = stack;
        item.m_durability = item.m_shared.m_maxDurability;
        return item;
    }

    private static void BuildPrefabs()
    {
        prefabRoot = new GameObject("Prefabs");
        prefabRoot.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefabRoot);

        var ruby = Item("Ruby", "$item_ruby", Type.Material, 0.1f, 20);
        var model = Child(ruby, "model");
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "ruby" };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        ruby.AddComponent<BoxCollider>();
        ruby.AddComponent<LODGroup>();
        foreach (var name in new[] { "LeatherScraps", "DeerHide", "Iron", "IronNails", "Silver", "TrollHide", "BlackMetal", "LoxPelt", "Feathers", "Resin", "WolfPelt" })
        {
            Item(name, "$item_" + name.ToLowerInvariant(), Type.Material, 1f, 50);
        }
        Item("TrinketBronzeHealth", "$item_trinket_bronzehealth", Type.Trinket, 0.5f, 1).Shared().m_equipStatusEffect = Effect("SE_Trinket_Health");
        var meat = Item("CookedMeat", "$item_cookedmeat", Type.Consumable, 0.5f, 20).Shared();
        meat.m_food = 30f;
        meat.m_foodStamina = 10f;
        Item("CookedDeerMeat", "$item_cookeddeermeat", Type.Consumable, 0.5f, 20).Shared().m_food = 35f;
        Item("MeadHealthMinor", "$item_mead_hp_minor", Type.Consumable, 0.5f, 10).Shared().m_consumeStatusEffect = Effect("Potion_health_minor");
        Item("MeadStaminaMinor", "$item_mead_stamina_minor", Type.Consumable, 0.5f, 10).Shared().m_consumeStatusEffect = Effect("Potion_stamina_minor");
        Weapon("SwordIron", "$item_sword_iron", Type.OneHandedWeapon, Skills.SkillType.Swords);
        Weapon("AxeBronze", "$item_axe_bronze", Type.OneHandedWeapon, Skills.SkillType.Axes);
        Weapon("ShieldWood", "$item_shield_wood", Type.Shield, Skills.SkillType.Blocking);
        Weapon("Bow", "$item_bow", Type.Bow, Skills.SkillType.Bows).Shared().m_ammoType = "$ammo_arrows";
        Weapon("AtgeirBronze", "$item_atgeir_bronze", Type.TwoHandedWeapon, Skills.SkillType.Polearms);
        Weapon("PickaxeIron", "$item_pickaxe_iron", Type.TwoHandedWeapon, Skills.SkillType.Pickaxes);
        Weapon("Torch", "$item_torch", Type.Torch, Skills.SkillType.Clubs);
        Weapon("HelmetBronze", "$item_helmet_bronze", Type.Helmet, Skills.SkillType.None);
        Weapon("ArmorBronzeChest", "$item_chest_bronze", Type.Chest, Skills.SkillType.None);
        Weapon("ArmorBronzeLegs", "$item_legs_bronze", Type.Legs, Skills.SkillType.None);
        Weapon("CapeDeerHide", "$item_cape_deerhide", Type.Shoulder, Skills.SkillType.None);
        Item("BeltStrength", "$item_beltstrength", Type.Utility, 1f, 1).Shared().m_equipStatusEffect = Effect("BeltStrength");
        var arrows = Item("ArrowWood", "$item_arrow_wood", Type.Ammo, 0.1f, 100).Shared();
        arrows.m_ammoType = "$ammo_arrows";
        arrows.m_skillType = Skills.SkillType.Bows;
        Item("ArrowFlint", "$item_arrow_flint", Type.Ammo, 0.1f, 100).Shared().m_ammoType = "$ammo_arrows";
        Item("BoltBone", "$item_bolt_bone", Type.Ammo, 0.1f, 100).Shared().m_ammoType = "$ammo_bolts";
        Item("CryptKey", "$item_cryptkey", Type.Misc, 1f, 1);

        var lantern = Item("Lantern", "$item_lantern", Type.Utility, 1f, 1);
        var attach = Child(lantern, "attach");
        attach.transform.localScale = new Vector3(1f, 1f, 1f);
        var equiped = Child(attach, "equiped");
        equiped.AddComponent<Rigidbody>().isKinematic = false;
        Child(equiped, "flare");
        Child(equiped, "Point Light").AddComponent<Light>();

        var bench = Prefab("piece_workbench");
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        var jotun = Prefab("JotunWarrior");
        Child(jotun, "bodymale").AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "jotun_body" };
        Prefab("sfx_gui_button");
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabRoot.transform, false);
        Prefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static GameObject Item(string name, string display, Type type, float weight, int stack)
    {
        var go = Prefab(name);
        var drop = go.AddComponent<ItemDrop>();
        var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name + "_icon" };
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = display,
            m_description = display + "_description",
            m_itemType = type,
            m_weight = weight,
            m_maxStackSize = stack,
            m_icons = new[] { Sprite.Create(icon, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)) }
        };
        drop.m_itemData.m_dropPrefab = go;
        ItemPrefabs.Add(go);
        return go;
    }

    private static GameObject Weapon(string name, string display, Type type, Skills.SkillType skill)
    {
        var go = Item(name, display, type, 2f, 1);
        var shared = go.Shared();
        shared.m_skillType = skill;
        shared.m_useDurability = true;
        shared.m_maxDurability = 200f;
        go.GetComponent<ItemDrop>().m_itemData.m_durability = 200f;
        return go;
    }

    private static ItemDrop.ItemData.SharedData Shared(this GameObject go) => go.GetComponent<ItemDrop>().m_itemData.m_shared;

    private static StatusEffect Effect(string name)
    {
        var effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = name;
        return effect;
    }
}
