/*
 * Holds the belt lantern's settings, bound under the Lantern config section and read through the
 * properties below. Changing the bone, offset, rotation or size increments Version, so code that
 * keeps a copy of these values can compare counters to know when to rebuild; OnlyInDark and Tilt
 * do not bump it. A Player.Awake postfix gives each player a single HipLantern component.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AdvancedEquipment;

internal static class Lantern
{
    internal const string Prefab = "Lantern";
    /// <summary>Bumped when the bone, offset, rotation or size setting changes.</summary>
    internal static int Version;

    private static ConfigEntry<bool> auto;
    private static ConfigEntry<string> bone;
    private static ConfigEntry<Vector3> offset;
    private static ConfigEntry<Vector3> rotation;
    private static ConfigEntry<float> scale;
    private static ConfigEntry<float> tilt;

    internal static bool AutoLight => auto.Value;
    internal static string Bone => bone.Value;
    internal static Vector3 Offset => offset.Value;
    internal static Vector3 Rotation => rotation.Value;
    internal static float Scale => scale.Value;
    internal static float Tilt => tilt.Value;

    internal static void Init(ConfigFile config)
    {
        auto = config.Bind(Prefab, "OnlyInDark", false, "True: the belt lantern lights only when it is dark (at night, indoors in dungeons and caves, in the Mistlands). False: it is lit all the time, like the one held in the hand.");
        bone = config.Bind(Prefab, "HipBone", "Hips", "The skeleton bone the lantern hangs from.");
        offset = config.Bind(Prefab, "Offset", new Vector3(0.13f, 0.25f, 0.12f), "Where the lantern hangs, in meters from the bone (applied live).");
        rotation = config.Bind(Prefab, "Rotation", Vector3.zero, "Rotation of the hook relative to the bone, in degrees (applied live).");
        scale = config.Bind(Prefab, "Size", 0.45f, "Size of the lantern model (applied live; 0.3 was the size before it was made 50% bigger).");
        tilt = config.Bind(Prefab, "Tilt", 30f, "How many degrees the lantern leans out from the body.");
        bone.SettingChanged += (o, e) => Version++;
        offset.SettingChanged += (o, e) => Version++;
        rotation.SettingChanged += (o, e) => Version++;
        scale.SettingChanged += (o, e) => Version++;
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakePatch
    {
        private static void Postfix(Player __instance)
        {
            // Checked first so a repeated Awake does not add a second component.
            if (__instance.GetComponent<HipLantern>() == null) { __instance.gameObject.AddComponent<HipLantern>(); }
        }
    }
}
