/*
 * Drives a lantern kept in a worn belt's accessory cell. The plug-in hangs a copy of the lantern's
 * attach model under a hip bone, lights it by the Lantern settings, and writes both states into
 * the player's ZDO as AE.Lantern and AE.LanternLit. For a player owned elsewhere, the copy is
 * built from those two keys instead. Each test starts from Fresh, waits a fraction of a second for
 * the update, then finds the copy by name under the bone.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AdvancedEquipment.Tests;

public class LanternTests
{
    // A fresh local player at midday, outdoors, with the lantern settings at their defaults.
    private static Player Fresh()
    {
        var player = Host.Spawn();
        // 0.5 is midday; the dark test moves it to 0.9 for night.
        EnvMan.instance.m_dayFraction = 0.5f;
        // Earlier tests change Size, Offset, Tilt and the bone on the one shared plug-in, so every
        // Lantern key is put back first.
        foreach (var key in Host.Plugin.Config.Keys.Where(k => k.Section == "Lantern"))
        {
            Host.Plugin.Config[key].BoxedValue = Host.Plugin.Config[key].DefaultValue;
        }
        return player;
    }

    /// <summary>
    /// BoxedValue needs the entry's exact type, so Size takes 0.9f and Offset a Vector3.
    /// </summary>
    private static void Set(string key, object value) => Host.Plugin.Config["Lantern", key].BoxedValue = value;

    // A tier-1 belt worn and a lantern put in its accessory cell, both used from the inventory.
    private static ItemDrop.ItemData Carry(Player player)
    {
        var inv = player.GetInventory();
        // The belt is worn first and given 60 frames to finish equipping, since the lantern goes
        // into that belt's cell.
        player.UseItem(inv, Host.Give(player, "AdvancedBelt1"), true);
        EngineLoop.Run(60);
        var lantern = Host.Give(player, "Lantern");
        player.UseItem(inv, lantern, true);
        // Waits up to 100 frames and stops as soon as the lantern leaves the inventory; the assert
        // then reports a lantern that never moved.
        for (int i = 0; i < 100 && inv.ContainsItem(lantern); i++) EngineLoop.Frame();
        Assert.False(inv.ContainsItem(lantern), "the lantern stayed in the inventory");
        return lantern;
    }

    // The hanging copy under the Hips bone (player/Visual/Armature/Hips), or null.
    private static Transform Hook(Player player) => player.GetVisEquipment().m_bodyModel.bones[0].Find("AE_Lantern");

    // A part of the copy of attach: "equiped", or its "flare" or "Point Light".
    private static Transform Part(Player player, string name)
    {
        // The copy's first child holds "equiped", which in turn holds the flare and the light.
        var equiped = Hook(player).GetChild(0).Find("equiped");
        return name == "equiped" ? equiped : equiped.Find(name);
    }

    // The copy's light when it is switched on, else null.
    private static Light Lit(Player player)
    {
        var light = Hook(player) != null ? Part(player, "Point Light") : null;
        // Null when the copy is missing, the light is inactive in the hierarchy, or its component
        // is disabled.
        return light != null && light.gameObject.activeInHierarchy && light.GetComponent<Light>().enabled ? light.GetComponent<Light>() : null;
    }

    private static int Zdo(Player player, string key) => player.GetComponent<ZNetView>().GetZDO().GetInt(key);

    /// <summary>
    /// Allows 1e-3 of error per vector and prints both values on failure.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, expected + " != " + actual);

    [Fact]
    public void HangsLitUnderTheHipsWithinAQuarterSecond()
    {
        var player = Fresh();
        Carry(player);
        EngineLoop.RunSeconds(0.25f);
        var hook = Hook(player);
        // With the defaults, the hook sits at (0.13, 0.25, 0.12) from the bone and the copy at
        // scale 0.45.
        Near(new Vector3(0.13f, 0.25f, 0.12f), hook.position - hook.parent.position);
        Near(Vector3.one * 0.45f, hook.GetChild(0).lossyScale);
        Assert.False(Part(player, "flare").gameObject.activeSelf);
        Assert.NotNull(Lit(player));
        Assert.Equal(1, Zdo(player, "AE.Lantern"));
        Assert.Equal(1, Zdo(player, "AE.LanternLit"));
    }

    [Fact]
    public void WithOnlyInDarkItIsLitAtNightIndoorsAndInTheMistlandsOnly()
    {
        var player = Fresh();
        // OnlyInDark at midday outdoors hangs the lantern but leaves it unlit, so the ZDO reads
        // (1, 0).
        Set("OnlyInDark", true);
        Carry(player);
        EngineLoop.RunSeconds(0.3f);
        Assert.NotNull(Hook(player));
        Assert.Null(Lit(player));
        Assert.Equal((1, 0), (Zdo(player, "AE.Lantern"), Zdo(player, "AE.LanternLit")));
        EnvMan.instance.m_dayFraction = 0.9f;
        EngineLoop.RunSeconds(0.3f);
        Assert.NotNull(Lit(player));
        EnvMan.instance.m_dayFraction = 0.5f;
        player.m_inInterior = true;
        EngineLoop.RunSeconds(0.3f);
        Assert.NotNull(Lit(player));
        player.m_inInterior = false;
        // The Mistlands light it even at midday; moving back to the Meadows turns it off again.
        player.m_currentBiome = Heightmap.Biome.Mistlands;
        EngineLoop.RunSeconds(0.3f);
        Assert.NotNull(Lit(player));
        player.m_currentBiome = Heightmap.Biome.Meadows;
        EngineLoop.RunSeconds(0.3f);
        Assert.Null(Lit(player));
    }

    [Fact]
    public void RemovedWhenTheLanternLeavesTheCellsOrThePlayerIsDeadSwimmingOrInBed()
    {
        var player = Fresh();
        var lantern = Carry(player);
        foreach (var state in new[] { "m_dead", "m_swimming", "m_inBed" })
        {
            // GetField without flags finds only public instance fields; each state must hide the
            // lantern and clear AE.Lantern, then bring it back once cleared.
            var field = typeof(Player).GetField(state);
            field.SetValue(player, true);
            EngineLoop.RunSeconds(0.3f);
            Assert.True(Hook(player) == null, state);
            Assert.Equal(0, Zdo(player, "AE.Lantern"));
            field.SetValue(player, false);
            EngineLoop.RunSeconds(0.3f);
            Assert.NotNull(Hook(player));
        }
        Assert.True(player.GetInventory().RemoveItem(lantern, 1));
        EngineLoop.RunSeconds(0.3f);
        Assert.Null(Hook(player));
        Assert.Equal((0, 0), (Zdo(player, "AE.Lantern"), Zdo(player, "AE.LanternLit")));
    }

    [Fact]
    public void APlayerOwnedElsewhereBuildsTheModelFromItsZdo()
    {
        Fresh();
        // This player is not local, so only the keys written below decide whether its copy is
        // shown and lit.
        var other = Game.SpawnPlayer(null, local: false);
        var zdo = other.GetComponent<ZNetView>().GetZDO();
        zdo.Set("AE.Lantern", 1);
        zdo.Set("AE.LanternLit", 1);
        EngineLoop.RunSeconds(0.3f);
        Assert.NotNull(Hook(other));
        Assert.NotNull(Lit(other));
        zdo.Set("AE.LanternLit", 0);
        EngineLoop.RunSeconds(0.3f);
        Assert.NotNull(Hook(other));
        Assert.Null(Lit(other));
        zdo.Set("AE.Lantern", 0);
        EngineLoop.RunSeconds(0.3f);
        Assert.Null(Hook(other));
        Assert.Equal(0, zdo.GetInt("AE.Lantern"));
    }

    [Fact]
    public void ChangingBoneOffsetRotationOrSizeRebuildsIt()
    {
        var player = Fresh();
        Carry(player);
        var first = Hook(player);
        Set("Size", 0.9f);
        Set("Offset", new Vector3(-0.2f, 0f, 0f));
        Set("Rotation", new Vector3(0f, 90f, 0f));
        EngineLoop.RunSeconds(0.3f);
        var hook = Hook(player);
        // Unity's null check is true for the destroyed copy, so a settings change must replace it
        // rather than edit it.
        Assert.True(first == null, "the old copy stays");
        Near(new Vector3(-0.2f, 0f, 0f), hook.position - hook.parent.position);
        // Compares forward vectors, so any quaternion giving the same facing passes.
        Near(Quaternion.Euler(0f, 90f, 0f) * Vector3.forward, hook.localRotation * Vector3.forward);
        Assert.Equal(0.9f, hook.GetChild(0).lossyScale.x, 3);
        // An unknown bone leaves no copy and logs the failed lookup; setting Hips again brings the
        // lit lantern back.
        Set("HipBone", "Tail");
        EngineLoop.RunSeconds(0.3f);
        Assert.Null(Hook(player));
        Assert.True(Host.Logged("bone 'Tail' False"));
        Set("HipBone", "Hips");
        EngineLoop.RunSeconds(0.3f);
        Assert.NotNull(Lit(player));
    }

    [Fact]
    public void TheSwingPullsTheLanternOutByTiltWithoutGravity()
    {
        var player = Fresh();
        Carry(player);
        EngineLoop.RunSeconds(0.3f);
        var body = Part(player, "equiped").GetComponent<Rigidbody>();
        Assert.False(body.useGravity);
        Assert.Equal(ForceMode.Acceleration, body.LastForceMode);
        float rad = 30f * Mathf.Deg2Rad;
        // The default Tilt of 30° gives an acceleration of 9.81 × (sin 30°, −cos 30°, 0) ≈ (4.905,
        // −8.496, 0), pulling outward in place of gravity.
        Near(9.81f * new Vector3(Mathf.Sin(rad), -Mathf.Cos(rad), 0f), body.LastForce);
        // On the left side the pull goes left; Tilt 0 gives gravity back and no pull.
        Set("Offset", new Vector3(-0.13f, 0.25f, 0.12f));
        EngineLoop.RunSeconds(0.3f);
        body = Part(player, "equiped").GetComponent<Rigidbody>();
        // A negative x offset flips the sideways pull to ≈ (−4.905, −8.496, 0).
        Near(9.81f * new Vector3(-Mathf.Sin(rad), -Mathf.Cos(rad), 0f), body.LastForce);
        Set("Tilt", 0f);
        int pushes = body.ForceCount;
        EngineLoop.Run(3);
        Assert.True(body.useGravity);
        // With Tilt 0, gravity is back on and no further force is applied over three frames.
        Assert.Equal(pushes, body.ForceCount);
    }
}
