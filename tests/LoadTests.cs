/*
 * Checks loading and unloading through the chainloader. Loading logs the version with a patch
 * count and no "Patch " failure line, creates six setting sections, adds the terminal command, and
 * puts a plug-in-owned transpiler on EquipItem. Unload stops the chainloader, so it runs in its
 * own process.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace AdvancedEquipment.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsThroughTheChainloaderWithEveryPatchAndSetting()
    {
        Host.Start();
        Assert.Matches(@"Advanced Equipment 1\.0\.3 loaded \(\d+ patches\)\.", string.Join("\n", Host.Log));
        Assert.False(Host.Logged("Patch "), string.Join("\n", Host.Log.Where(l => l.Contains("Patch "))));
        var sections = Host.Plugin.Config.Keys.Select(k => k.Section).Distinct().OrderBy(s => s);
        Assert.Equal(new[] { "Hotkeys", "Hud", "Lantern", "Panel", "Pickup", "Quiver" }, sections);
        Assert.Contains(ObriNia.ModReport.Command, Terminal.commands.Keys);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "EquipItem"
            && Harmony.GetPatchInfo(m).Transpilers.Any(t => t.owner == AdvancedEquipmentPlugin.Id));
    }

    [Fact]
    public void OnDestroyTakesThePatchesOut() => Host.RunAlone("LoadTests.Unload");

    internal static void Unload()
    {
        Host.Start();
        Assert.NotEmpty(Harmony.GetAllPatchedMethods());
        Chainloader.Stop();
        // After Stop, no patched method may still list the plug-in among its owners.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(AdvancedEquipmentPlugin.Id));
    }
}
