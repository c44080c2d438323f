/*
 * Builds the three belt and three quiver items from the stock Ruby prefab and wires them into the
 * game. Register loops over tiers 1 to 3, calling Add for each belt and quiver and recording each
 * display name's tier in Slots. It then registers the clones with ObjectDB and builds and
 * registers their recipes. Add needs Assets.CreateStorage to have run, because clones are parented
 * to the storage object. It loads the mesh, texture, glow and icon resources that share one base
 * name.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AdvancedEquipment;

/// <summary>
/// The belt and quiver items. Clones the stock ruby, adds the visual mesh, a box collider and a
/// sprite, and replaces the shared data with its own.
/// </summary>
internal static class Items
{
    internal const string BeltPrefix = "AdvancedBelt";
    internal const string QuiverPrefix = "AdvancedQuiver";

    internal static void Register(ZNetScene scene)
    {
        // Storage must exist; without it Register throws before creating anything.
        var storage = Assets.Storage ?? throw new InvalidOperationException("Advanced Equipment storage missing.");
        string[] beltNames = ["Iron Belt", "Silver Belt", "Black Metal Belt"];
        string[] beltMeshes = ["belt3", "belt1", "belt2"];
        string[] quiverNames = ["Basic Quiver", "Enhanced Quiver", "Superior Quiver"];
        string[] beltDescriptions =
        [
            "A belt of riveted iron plates. Worn in the Utility slot of the equipment panel it carries two accessories: trinkets, utility items and keys.",
            "A belt of polished silver, edged with engraved lines and rivets. Carries three accessories: trinkets, utility items and keys.",
            "A belt of black metal with a horned clasp, green runes and two eyes that glow. Carries four accessories: trinkets, utility items and keys."
        ];
        string[] quiverDescriptions =
        [
            "A slim leather quiver on a strap. Worn in the Quiver slot of the equipment panel it holds two stacks of 100 arrows or bolts.",
            "A quiver with a belted flap and a stitched pocket. Holds three stacks of 100 arrows or bolts.",
            "A broad quiver of dark leather, studded and flapped. Holds three stacks of 100 arrows or bolts, and the ammunition in it weighs half."
        ];
        // The maps are cleared so a repeat registration starts fresh.
        Slots.BeltByName.Clear(); Slots.QuiverByName.Clear();
        for (var tier = 0; tier < 3; tier++)
        {
            // Tier 0 yields AdvancedBelt1 with mesh belt3 and the name Iron Belt; prefab numbers
            // and map values are tier + 1, while belt meshes follow beltMeshes.
            Add(scene, storage, BeltPrefix + (tier + 1), beltMeshes[tier], beltNames[tier], beltDescriptions[tier]);
            Slots.BeltByName[beltNames[tier]] = tier + 1;
            Add(scene, storage, QuiverPrefix + (tier + 1), "quiver" + (tier + 1), quiverNames[tier], quiverDescriptions[tier]);
            Slots.QuiverByName[quiverNames[tier]] = tier + 1;
        }
        // Runs after all six Add calls, so ObjectDB is refreshed once; an item whose Add failed is
        // simply left out.
        Assets.RegisterItems(ObjectDB.instance);
        Recipes.Build(scene);
        Recipes.Register(ObjectDB.instance);
    }

    private static void Add(ZNetScene scene, GameObject storage, string prefabName, string res, string name, string description)
    {
        try
        {
            var template = Assets.Need(scene, "Ruby");
            var prefab = Object.Instantiate(template, storage.transform, false);
            prefab.name = prefabName;
            // DestroyImmediate rather than Destroy, so the Ruby's children, renderers, mesh
            // filters, colliders and LOD group are gone before new components are added in this
            // same call.
            for (var i = prefab.transform.childCount - 1; i >= 0; i--) { Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject); }
            foreach (var renderer in prefab.GetComponents<Renderer>()) { Object.DestroyImmediate(renderer); }
            foreach (var filter in prefab.GetComponents<MeshFilter>()) { Object.DestroyImmediate(filter); }
            foreach (var collider in prefab.GetComponents<Collider>()) { Object.DestroyImmediate(collider); }
            foreach (var lod in prefab.GetComponents<LODGroup>()) { Object.DestroyImmediate(lod); }

            // Visual and collision are read from one resource, the pair stays consistent.
            Assets.ReadMeshes(res + ".bin", out var visualMesh, out var collisionMesh);
            // The visual mesh lives on a child named attach, while the collider and ItemDrop stay
            // on the root.
            var attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            var mesh = attach.AddComponent<MeshFilter>();
            mesh.sharedMesh = visualMesh;
            var material = Assets.Surface(res + ".jpg");
            Assets.AddGlow(material, res + "_glow.png");
            // Raises the 0.06 gloss that Surface set to 0.12 for these models.
            foreach (var property in new[] { "_Glossiness", "_MetalGloss" }) { if (material.HasProperty(property)) { material.SetFloat(property, 0.12f); } }
            if (material.HasProperty("_Metallic")) { material.SetFloat("_Metallic", 0f); }
            attach.AddComponent<MeshRenderer>().sharedMaterial = material;

            var box = prefab.AddComponent<BoxCollider>();
            box.center = visualMesh.bounds.center;
            // The minimum keeps the box from collapsing on flat meshes: bounds of 0.5 × 0.01 × 0.2
            // give a box of 0.5 × 0.04 × 0.2.
            box.size = Vector3.Max(visualMesh.bounds.size, new Vector3(0.06f, 0.04f, 0.06f));

            var item = prefab.GetComponent<ItemDrop>();
            var source = template.GetComponent<ItemDrop>();
            // The item data is cloned, and SharedData is shallow-copied through the protected
            // MemberwiseClone. The edits below therefore do not change the stock Ruby, which still
            // holds the original.
            item.m_itemData = source.m_itemData.Clone();
            var shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(source.m_itemData.m_shared, null);
            shared.m_name = name;
            shared.m_description = description;
            shared.m_icons = [Assets.LoadIcon(res + "_icon.png")];
            shared.m_weight = 1f;
            shared.m_maxStackSize = 1;
            shared.m_value = 0;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_maxQuality = 1;
            shared.m_armor = 0f;
            shared.m_equipDuration = 1f;
            shared.m_teleportable = true;
            item.m_itemData.m_shared = shared;
            // Points drops at this clone rather than at the Ruby.
            item.m_itemData.m_dropPrefab = prefab;

            Assets.ItemPrefabs.Add(prefab);
            Assets.RegisterScene(scene, prefab);
        }
        catch (Exception e) { AdvancedEquipmentPlugin.Log.LogError("Advanced Equipment item " + prefabName + " failed: " + e); }
    }

}
