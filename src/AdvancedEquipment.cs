/*
 * Adds three belts and three quivers as game items, and hangs a copy of the vanilla lantern at the
 * player's hip while one is carried. Items.Register turns a cloned donor prefab into each new item
 * and then builds recipes for them. Lantern holds the settings and adds a HipLantern to every
 * player; the owner decides four times a second whether the lantern hangs and is lit and writes
 * that into the player's network data for other clients to read. Corrupted keeps a list of
 * conflicting features in AppDomain data shared with other mods, and prints it to the console in
 * colour once, after the shared console block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AdvancedEquipment
{
    /// <summary>
    /// Keeps entries of the form {mod, status, feature, reason} in one list that every loaded
    /// assembly can reach by key through AppDomain data, and prints that list as a coloured block.
    /// </summary>
    internal static class Corrupted
    {
        private const string Key = "ObriNia.Corrupted.v1";
        private const string PrintedKey = "ObriNia.Corrupted.v1.printed";
        private const string ConsoleKey = "ObriNia.Hub.Console.v1";
        private const string Mine = "Advanced Equipment";
        private const int Width = 49;
        private const int Column = 35;
        /// <summary>
        /// Marks a part to be drawn in a custom true colour; -1 is outside the ConsoleColor values,
        /// so it cannot clash with a real console colour.
        /// </summary>
        private const int Violet = -1;
        private const float Every = 5f;
        private const float Fallback = 150f;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFileW(string name, uint access, uint share,
            IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll")] private static extern bool GetConsoleMode(IntPtr console, out uint mode);
        [DllImport("kernel32.dll")] private static extern bool SetConsoleMode(IntPtr console, uint mode);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Real time in seconds before which Tick does nothing.
        /// </summary>
        private static float next;

        /// <summary>
        /// The first caller creates the list and stores it under Key; every later caller, in this
        /// or another assembly, gets the same instance back, so all of them add to one list.
        /// </summary>
        private static List<string[]> Slot
        {
            get
            {
                var value = AppDomain.CurrentDomain.GetData(Key) as List<string[]>;
                if (value != null) return value;
                value = new List<string[]>();
                AppDomain.CurrentDomain.SetData(Key, value);
                return value;
            }
        }

        internal static void Refresh()
        {
            var slot = Slot;
            // Only this mod's own four-part entries are removed, so calling Refresh again replaces
            // them instead of adding duplicates, and other mods' entries stay.
            slot.RemoveAll(e => e.Length == 4 && e[0] == Mine);
            // Adds one entry for each item of Yield.With; if it is empty, this mod ends up with no
            // entries at all.
            foreach (var feature in Yield.With)
                slot.Add(new[] { Mine, "OFF, does not work with it", feature, "does the same: equipment slots" });
        }

        // Every update, but real work only every few seconds — and only once ObriNia's own block
        // has been written, or after two and a half minutes at most, so this one is never what makes
        // the console come up.
        internal static void Tick()
        {
            // Real time is used, so the five-second interval keeps running while the game is
            // paused or time-scaled.
            if (Time.realtimeSinceStartup < next) return;
            next = Time.realtimeSinceStartup + Every;
            var slot = Slot;
            if (slot.Count == 0) return;
            // Example: if the shared block is never written, printing starts at the first check
            // after 150 seconds of real time.
            if (!ConsoleBlockWritten() && Time.realtimeSinceStartup < Fallback) return;

            // The list is flattened to text only to compare it; the same text stored under
            // PrintedKey means this exact content was already printed, by this or another
            // assembly, so it is not shown twice.
            var body = string.Join("\n", slot.Select(e => string.Join("|", e)).ToArray());
            if (AppDomain.CurrentDomain.GetData(PrintedKey) as string == body) return;
            AppDomain.CurrentDomain.SetData(PrintedKey, body);
            // A copy is printed, so changes that other code makes to the shared list while Print
            // runs do not affect this pass.
            Print(slot.ToList());
        }

        // The block only counts as written once something is actually in it.
        private static bool ConsoleBlockWritten()
        {
            // The console block is read as a dictionary whose "printed" entry must be a non-empty
            // string; any other shape counts as not written.
            var slot = AppDomain.CurrentDomain.GetData(ConsoleKey) as Dictionary<string, object>;
            object printed;
            return slot != null && slot.TryGetValue("printed", out printed) && printed is string && ((string)printed).Length > 0;
        }

        private static Line Waves()
        {
            // Width 49 gives 25 "≈" at the even positions and 24 "~" between them.
            return new Line().Add(string.Concat(Enumerable.Range(0, Width).Select(i => i % 2 == 0 ? "≈" : "~").ToArray()), ConsoleColor.DarkCyan);
        }

        private static Line Row(string label, string value, ConsoleColor valueColour)
        {
            // Dots pad the label to a fixed column: a label of 18 characters gets 34 − 18 = 16
            // dots, and any label of 32 characters or more still gets 2.
            return new Line().Add("  » ", ConsoleColor.DarkGray).Add(label, ConsoleColor.Gray)
                .Add(" " + new string('·', Math.Max(2, 34 - label.Length)) + " ", ConsoleColor.DarkGray)
                .Add(value, valueColour);
        }

        private static void Print(List<string[]> entries)
        {
            var lines = new List<Line> { Waves() };
            lines.Add(new Line().Add("  ▄▀▄▀   ", ConsoleColor.DarkCyan).Add("H Y P N O G O O G I C   M O D S", Violet).Add("   ▀▄▀▄", ConsoleColor.DarkCyan));
            // Centres the word in the wave width: (49 − 9) / 2 = 20 spaces in front.
            lines.Add(new Line().Add(new string(' ', (Width - "CORRUPTED".Length) / 2) + "CORRUPTED", ConsoleColor.DarkRed));
            lines.Add(Waves());
            // Each entry gives two rows, its mod and status in dark red, then its feature and
            // reason in gray; this needs at least four elements in every entry.
            foreach (var entry in entries)
            {
                lines.Add(Row(entry[0], entry[1], ConsoleColor.DarkRed));
                lines.Add(Row(entry[2], entry[3], ConsoleColor.Gray));
            }
            lines.Add(Waves());
            lines.Add(new Line());

            Write(lines);
        }

        /// <summary>
        /// One console line as a list of (text, colour) parts, where the colour is either a
        /// ConsoleColor value or Violet; Add returns the line so calls can be chained.
        /// </summary>
        private sealed class Line : List<KeyValuePair<string, int>>
        {
            internal Line Add(string text, ConsoleColor colour) { Add(new KeyValuePair<string, int>(text, (int)colour)); return this; }
            internal Line Add(string text, int colour) { Add(new KeyValuePair<string, int>(text, colour)); return this; }
        }

        // Through BepInEx's own console writer — its colour calls and the true-colour escape — so the
        // block keeps its colours. The console listener is not handed the text: the block is written
        // to the console directly.
        private static void Write(List<Line> lines)
        {
            // Plain text of the block, one line per Line with trailing spaces trimmed and a
            // leading newline; it is used for the fallback log call and for the other listeners.
            string text = new StringBuilder().Append('\n')
                .Append(string.Join("\n", lines.Select(line => string.Concat(line.Select(p => p.Key).ToArray()).TrimEnd()).ToArray()))
                .ToString();
            var log = BepInEx.Logging.Logger.CreateLogSource("Gardemex");

            TextWriter writer = null;
            MethodInfo setColour = null;
            try
            {
                // BepInEx's console manager is reached by reflection; any failure here leaves
                // writer and setColour null, so the plain log path below is taken.
                var manager = typeof(Paths).Assembly.GetType("BepInEx.ConsoleManager");
                setColour = manager != null ? manager.GetMethod("SetConsoleColor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) : null;
                var active = manager != null && manager.GetProperty("ConsoleActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) != null
                    ? manager.GetProperty("ConsoleActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null, null) : null;
                if (active is bool && (bool)active)
                    writer = manager.GetProperty("ConsoleStream", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null, null) as TextWriter;
            }
            catch (Exception) { writer = null; setColour = null; }

            // With no active console stream or no colour method, the block goes through the normal
            // log once, without colours.
            if (writer == null || setColour == null) { log.LogInfo(text); return; }

            var entry = new LogEventArgs(text, LogLevel.Info, log);
            // Every listener except the console ones, such as the disk log, still gets the text as
            // an Info event; a listener that throws is skipped.
            foreach (var listener in BepInEx.Logging.Logger.Listeners.ToArray())
                if (!(listener is ConsoleLogListener))
                    try { listener.LogEvent(log, entry); } catch (Exception) { }

            try
            {
                // If the console cannot show true colour, violet parts fall back to DarkMagenta
                // below.
                bool truecolour = TrueColour();
                foreach (var line in lines)
                {
                    foreach (var part in line)
                    {
                        // The escape sets the colour for this part only and resets after it, so
                        // the next part's SetConsoleColor call is not overridden.
                        if (part.Value == Violet && truecolour) { writer.Write("\x1b[38;2;169;139;176m" + part.Key + "\x1b[0m"); writer.Flush(); continue; }
                        // Flushing first writes the text already buffered in the old colour before
                        // the colour is changed.
                        writer.Flush();
                        setColour.Invoke(null, new object[] { (ConsoleColor)(part.Value == Violet ? (int)ConsoleColor.DarkMagenta : part.Value) });
                        writer.Write(part.Key);
                    }
                    // Every part is written inside the try; the finally after it always puts the
                    // console colour back to Gray, even if a write failed.
                    writer.Write(Environment.NewLine);
                }
                writer.Flush();
            }
            catch (Exception) { }
            finally { try { setColour.Invoke(null, new object[] { ConsoleColor.Gray }); } catch (Exception) { } }
        }

        private static bool TrueColour()
        {
            try
            {
                // Opens the console's output handle directly, so the check applies to the real
                // console window and not to whatever standard output is redirected to.
                var handle = CreateFileW("CONOUT$", 0x40000000u | 0x80000000u, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
                if (handle == new IntPtr(-1)) return false;
                uint mode;
                // True when mode bit 0x0004 is already on or can be turned on now; the handle is
                // closed either way and any exception gives false.
                bool found = GetConsoleMode(handle, out mode) && ((mode & 0x0004) != 0 || SetConsoleMode(handle, mode | 0x0004));
                CloseHandle(handle);
                return found;
            }
            catch (Exception) { return false; }
        }
    }

    internal static class Items
    {
        internal const string BeltPrefix = "AdvancedBelt";
        internal const string QuiverPrefix = "AdvancedQuiver";

        /// <summary>
        /// Clears the name-to-tier maps, creates the three belts and three quivers in tier order,
        /// then registers the items and builds and registers recipes, which run only after all six
        /// prefabs have been made.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            // Without the storage object the whole registration stops with an exception, before
            // any item is made.
            var storage = Assets.Storage ?? throw new InvalidOperationException("Advanced Equipment storage missing.");
            var belts = new[] { "Iron Belt", "Silver Belt", "Black Metal Belt" };
            // Mesh and texture files by tier: the first belt uses the "belt3" files and the second
            // "belt1"; quivers use "quiver1" to "quiver3" in order.
            var res = new[] { "belt3", "belt1", "belt2" };
            var quivers = new[] { "Basic Quiver", "Enhanced Quiver", "Superior Quiver" };
            var beltText = new[] {
                "A belt of riveted iron plates. Worn in the Utility slot of the equipment panel it carries two accessories: trinkets, utility items and keys.",
                "A belt of polished silver, edged with engraved lines and rivets. Carries three accessories: trinkets, utility items and keys.",
                "A belt of black metal with a horned clasp, green runes and two eyes that glow. Carries four accessories: trinkets, utility items and keys." };
            var quiverText = new[] {
                "A slim leather quiver on a strap. Worn in the Quiver slot of the equipment panel it holds two stacks of 100 arrows or bolts.",
                "A quiver with a belted flap and a stitched pocket. Holds three stacks of 100 arrows or bolts.",
                "A broad quiver of dark leather, studded and flapped. Holds three stacks of 100 arrows or bolts, and the ammunition in it weighs half." };
            Slots.BeltByName.Clear(); Slots.QuiverByName.Clear();
            for (int i = 0; i < 3; i++)
            {
                // Prefab names are numbered from 1, for example AdvancedBelt1 is the "Iron Belt"
                // and AdvancedQuiver3 the "Superior Quiver".
                Add(scene, storage, BeltPrefix + (i + 1), res[i], belts[i], beltText[i]);
                // The display name maps to tier 1 to 3; the maps were cleared above, so a second
                // Register call starts from empty maps.
                Slots.BeltByName[belts[i]] = i + 1;
                Add(scene, storage, QuiverPrefix + (i + 1), "quiver" + (i + 1), quivers[i], quiverText[i]);
                Slots.QuiverByName[quivers[i]] = i + 1;
            }
            Assets.RegisterItems(ObjectDB.instance);
            Recipes.Build(scene);
            Recipes.Register(ObjectDB.instance);
        }

        /// <summary>
        /// Builds one item prefab from a copy of the "Ruby" prefab: its model, colliders and LOD
        /// are removed, the mesh and textures from the named files are put on an "attach" child,
        /// and its item data gets new shared data. Any failure is logged and only this item is
        /// skipped.
        /// </summary>
        private static void Add(ZNetScene scene, GameObject storage, string prefabName, string res, string name, string description)
        {
            try
            {
                GameObject donor = Assets.Need(scene, "Ruby");
                var instance = UnityEngine.Object.Instantiate(donor, storage.transform, false);
                instance.name = prefabName;
                // Children are destroyed from the last index down, so removing one does not shift
                // the indices still to be visited.
                for (int i = instance.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(instance.transform.GetChild(i).gameObject);
                foreach (var renderer in instance.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(renderer);
                foreach (var meshFilter in instance.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(meshFilter);
                foreach (var col in instance.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(col);
                foreach (var lod in instance.GetComponents<LODGroup>()) UnityEngine.Object.DestroyImmediate(lod);

                Mesh mesh;
                Mesh worldMesh;
                // Both files are named from res, for example "belt3" reads "belt3.bin" and takes
                // its textures from "belt3.jpg", "belt3_glow.png" and "belt3_icon.png".
                Assets.ReadMeshes(res + ".bin", out mesh, out worldMesh);

                var attach = new GameObject("attach");
                attach.transform.SetParent(instance.transform, false);
                attach.AddComponent<MeshFilter>().sharedMesh = mesh;
                var material = Assets.Surface(res + ".jpg");
                Assets.AddGlow(material, res + "_glow.png");
                // Belts and quivers are not metal, so they must not look like it: the gloss is
                // turned down low and the metallic property is reset.
                foreach (string gloss in new[] { "_Glossiness", "_MetalGloss" })
                    if (material.HasProperty(gloss)) material.SetFloat(gloss, 0.12f);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                attach.AddComponent<MeshRenderer>().sharedMaterial = material;
                // The pickup box is built from the mesh bounds but is at least 0.06 × 0.04 × 0.06,
                // so a very flat mesh still gets a box that can be hit.
                var pickup = instance.AddComponent<BoxCollider>();
                pickup.center = mesh.bounds.center;
                pickup.size = Vector3.Max(mesh.bounds.size, new Vector3(0.06f, 0.04f, 0.06f));

                var drop = instance.GetComponent<ItemDrop>();
                var donorDrop = donor.GetComponent<ItemDrop>();
                // The item data is cloned so the new item does not share the donor's instance.
                drop.m_itemData = donorDrop.m_itemData.Clone();
                // MemberwiseClone makes a shallow copy of the donor's shared data, so setting
                // name, icon, weight and type below changes only this item and leaves the Ruby as
                // it was.
                var shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(donorDrop.m_itemData.m_shared, null);
                shared.m_name = name;
                shared.m_description = description;
                shared.m_icons = new[] { Assets.LoadIcon(res + "_icon.png") };
                shared.m_weight = 1f;
                shared.m_maxStackSize = 1;
                shared.m_value = 0;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                shared.m_maxQuality = 1;
                shared.m_armor = 0f;
                shared.m_equipDuration = 1f;
                shared.m_teleportable = true;
                drop.m_itemData.m_shared = shared;
                // Dropping the item then spawns this prefab and not the donor.
                drop.m_itemData.m_dropPrefab = instance;
                Assets.ItemPrefabs.Add(instance);
                Assets.RegisterScene(scene, instance);
            }
            catch (Exception exception)
            {
                // The loop in Register carries on with the next item and still records this item's
                // name in the tier map.
                AdvancedEquipmentPlugin.Log.LogError("Advanced Equipment item " + prefabName + " failed: " + exception);
            }
        }
    }

    // The belt lantern: a copy of the vanilla Lantern hangs at the player's hip while a lantern is
    // carried. It is lit all the time, or, if so configured, only in the dark (at night, indoors,
    // or in the Mistlands).
    //
    // Multiplayer: whether the lantern hangs and is lit is written into the player's network data —
    // the owner computes it four times a second, everyone else reads it back — so every client can
    // build the same model.
    internal static class Lantern
    {
        internal const string Prefab = "Lantern";

        /// <summary>
        /// Config entries are read through the properties below on every use, so a changed setting
        /// is seen at the next read.
        /// </summary>
        private static ConfigEntry<bool> auto;
        private static ConfigEntry<string> bone;
        private static ConfigEntry<Vector3> offset;
        private static ConfigEntry<Vector3> rotation;
        private static ConfigEntry<float> scale;
        private static ConfigEntry<float> tilt;
        /// <summary>
        /// Raised whenever bone, offset, rotation or size changes; every HipLantern compares it
        /// with the value it last built for and rebuilds when they differ. Tilt and OnlyInDark are
        /// not counted, because they are read again on every check.
        /// </summary>
        internal static int Version;

        internal static bool AutoLight { get { return auto.Value; } }
        internal static string Bone { get { return bone.Value; } }
        internal static Vector3 Offset { get { return offset.Value; } }
        internal static Vector3 Rotation { get { return rotation.Value; } }
        internal static float Scale { get { return scale.Value; } }
        internal static float Tilt { get { return tilt.Value; } }

        internal static void Init(ConfigFile config)
        {
            auto = config.Bind(Prefab, "OnlyInDark", false, "True: the belt lantern lights only when it is dark (at night, indoors in dungeons and caves, in the Mistlands). False: it is lit all the time, like the one held in the hand.");
            bone = config.Bind(Prefab, "HipBone", "Hips", "The skeleton bone the lantern hangs from.");
            offset = config.Bind(Prefab, "Offset", new Vector3(0.13f, 0.25f, 0.12f), "Where the lantern hangs, in meters from the bone (applied live).");
            rotation = config.Bind(Prefab, "Rotation", new Vector3(0f, 0f, 0f), "Rotation of the hook relative to the bone, in degrees (applied live).");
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
                // Checked first so that a player which already has the component does not get a
                // second one.
                if (__instance.GetComponent<HipLantern>() == null) __instance.gameObject.AddComponent<HipLantern>();
            }
        }
    }

    /// <summary>
    /// Runs on every player object: the owner writes the hang and lit flags into the player's
    /// network data, every client reads them and builds or removes the hanging copy and switches
    /// its light.
    /// </summary>
    internal sealed class HipLantern : MonoBehaviour
    {
        // ZDO keys — the data is network data.
        private static readonly int HangKey = "AE.Lantern".GetStableHashCode();
        private static readonly int LitKey = "AE.LanternLit".GetStableHashCode();

        /// <summary>
        /// Hook is the root of the hanging copy and lightRoot the light object inside it; both are
        /// null while nothing hangs.
        /// </summary>
        private Player player;
        private ZNetView nview;
        private GameObject hook;
        private Transform lightRoot;
        private int shownVersion;
        /// <summary>
        /// Game time of the next check, so the work runs at most four times a second and stops
        /// while game time is stopped.
        /// </summary>
        private float nextCheck;

        private void Awake()
        {
            player = GetComponent<Player>();
            nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 0.25f;
            // Without a valid network view there is no data to read or write, so nothing is built
            // or changed.
            if (nview == null || !nview.IsValid()) return;
            var zdo = nview.GetZDO();

            bool hang;
            bool lit;
            if (nview.IsOwner())
            {
                // Only the local player's own object can hang a lantern; for any other object this
                // client owns, hang is written as 0.
                hang = player == Player.m_localPlayer && Wanted();
                // Lit can only be true while the lantern hangs.
                lit = hang && Dark();
                // Only on a change: an owned ZDO is dirtied by writing it, whatever the value.
                if (zdo.GetInt(HangKey, 0) != (hang ? 1 : 0)) zdo.Set(HangKey, hang ? 1 : 0);
                if (zdo.GetInt(LitKey, 0) != (lit ? 1 : 0)) zdo.Set(LitKey, lit ? 1 : 0);
            }
            else { hang = zdo.GetInt(HangKey, 0) != 0; lit = zdo.GetInt(LitKey, 0) != 0; }

            // Builds or removes the copy when the wanted state differs from what is shown, and
            // rebuilds it when a setting counted in Lantern.Version changed.
            if (hang != (hook != null) || Lantern.Version != shownVersion) Show(hang);
            // Show leaves the light inactive, so a lantern built while lit is switched on by this
            // line in the same check.
            if (lightRoot != null && lightRoot.gameObject.activeSelf != lit) lightRoot.gameObject.SetActive(lit);
        }

        private bool Wanted()
        {
            if (player.IsDead() || player.IsSwimming() || player.InBed()) return false;
            // True when any carried item passes Slots.IsLantern.
            return Slots.Carried().Any(Slots.IsLantern);
        }

        // Always lit unless set to light only in the dark; then lit at night, indoors, or in the Mistlands.
        private bool Dark()
        {
            // With OnlyInDark off this is always true, so a hanging lantern is always lit.
            return !Lantern.AutoLight || !EnvMan.IsDaylight() || player.InInterior() || player.GetCurrentBiome() == Heightmap.Biome.Mistlands;
        }

        // Copies the full-size hand-held lantern made visible and hung out from the body at its
        // configurable bone and offset; its own light stays hidden until it is to be lit.
        private void Show(bool on)
        {
            // Removes any copy first, so the old one is gone even when no new one is built.
            Unhang();
            // The version is recorded even when nothing is built, so a missing model or bone is
            // not retried until the state or a setting changes.
            shownVersion = Lantern.Version;
            if (!on || ObjectDB.instance == null) return;
            var prefab = ObjectDB.instance.GetItemPrefab(Lantern.Prefab);
            var attach = prefab != null ? prefab.transform.Find("attach") : null;
            var bone = FindBone();
            // Without the lantern model or the bone, only a warning is logged and nothing hangs.
            if (attach == null || bone == null)
            {
                AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the belt lantern cannot be shown (model " + (attach != null) + ", bone '" + Lantern.Bone + "' " + (bone != null) + ").");
                return;
            }

            hook = new GameObject("AE_Lantern");
            // Compensate the bone's own (animated) scale, so Offset is a distance in meters and
            // the placement is not warped by the scaled skeleton.
            var parentScale = bone.lossyScale;
            // Example: a bone whose world scale is 0.01 gives a factor of 100, so an offset of
            // 0.13 becomes 13 local units, which is 0.13 meters in the world.
            var compensate = new Vector3(1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);
            hook.transform.SetParent(bone, false);
            hook.transform.localScale = compensate;
            hook.transform.localPosition = Vector3.Scale(Lantern.Offset, compensate);
            hook.transform.localRotation = Quaternion.Euler(Lantern.Rotation);

            // Unity's Instantiate copies the whole model with its children under the hook, and the
            // copy is made active even if the stored model is inactive.
            var copy = UnityEngine.Object.Instantiate(attach.gameObject, hook.transform, false);
            copy.SetActive(true);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // The configured size multiplies the model's own scale, for example 0.45 shrinks it to
            // 45 percent.
            copy.transform.localScale = attach.localScale * Lantern.Scale;
            // Colliders are turned off so the copy does not push against the player or the world.
            foreach (var c in copy.GetComponentsInChildren<Collider>(true)) c.enabled = false;

            // The hanging part is shown; if its Rigidbody moves freely, it gets a swing that leans
            // it out from the body.
            var hanging = copy.transform.Find("equiped");
            if (hanging != null)
            {
                hanging.gameObject.SetActive(true);
                var hinge = hanging.GetComponent<Rigidbody>();
                // The swing is added only when the hanging part's Rigidbody is not kinematic,
                // because LanternSwing works by adding force to it.
                if (hinge != null && !hinge.isKinematic)
                {
                    var sway = hanging.gameObject.AddComponent<LanternSwing>();
                    sway.Player = transform;
                    sway.Hook = hook.transform;
                }
            }
            // The flame mesh is its own object and is kept hidden.
            var flare = Find(copy.transform, "flare");
            if (flare != null) flare.gameObject.SetActive(false);

            // The stock lamp's light is reused (or a new one is made), with its scripted behaviours
            // removed, and given the settings below.
            lightRoot = Find(copy.transform, "Point Light");
            // Without a light object in the model, a new one is made under the hanging part when
            // there is one, so it moves with the swing.
            if (lightRoot == null)
            {
                var anchor = new GameObject("Point Light");
                anchor.transform.SetParent(hanging != null ? hanging : copy.transform, false);
                lightRoot = anchor.transform;
            }
            // Every script on the light object is removed, so it cannot change the light settings
            // given below.
            foreach (var mb in lightRoot.GetComponents<MonoBehaviour>()) Destroy(mb);
            var point = lightRoot.GetComponent<Light>() ?? lightRoot.gameObject.AddComponent<Light>();
            point.type = LightType.Point;
            point.range = 8f;
            point.intensity = 1.5f;
            point.color = new Color(1f, 0.78f, 0.29f);
            point.shadows = LightShadows.Soft;
            point.enabled = true;
            // The light starts switched off; Update turns it on when the lit flag is set.
            lightRoot.gameObject.SetActive(false);
        }

        private Transform FindBone()
        {
            var vis = player.GetVisEquipment();
            var bones = vis != null && vis.m_bodyModel != null ? vis.m_bodyModel.bones : new Transform[0];
            var named = bones.FirstOrDefault(b => b != null && b.name == Lantern.Bone);
            // The bones of the body model are searched first; if none has that name, the whole
            // player hierarchy is searched.
            return named != null ? named : Find(transform, Lantern.Bone);
        }

        /// <summary>
        /// Depth-first search under root, so the first match in child order wins even when a nearer
        /// match sits under a later child; root itself is never checked.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            foreach (Transform child in root)
            {
                if (child.name == name) return child;
                var hit = Find(child, name);
                if (hit != null) return hit;
            }
            return null;
        }

        private void Unhang()
        {
            // Destroying the hook also destroys the copy and the light under it, so lightRoot is
            // cleared with it.
            lightRoot = null;
            if (hook != null) { Destroy(hook); hook = null; }
        }

        private void OnDestroy()
        {
            // Removes the hanging copy along with the player.
            Unhang();
        }
    }

    // Leans the freely moving lantern out from the body: with Tilt above zero its own gravity is
    // replaced by a pull of the same strength, tilted that many degrees toward the side the hook is
    // on. With Tilt 0 plain gravity hangs it straight down.
    internal sealed class LanternSwing : MonoBehaviour
    {
        /// <summary>
        /// Set by HipLantern when it adds this component; until both are set FixedUpdate does
        /// nothing.
        /// </summary>
        internal Transform Player;
        internal Transform Hook;
        private Rigidbody body;

        private void Awake()
        {
            body = GetComponent<Rigidbody>();
        }

        private void FixedUpdate()
        {
            if (body == null || body.isKinematic || Player == null || Hook == null) return;
            // Gravity is switched back on each physics step while Tilt is zero or less, so
            // changing Tilt takes effect at once.
            body.useGravity = Lantern.Tilt <= 0f;
            if (Lantern.Tilt <= 0f) return;
            // +1 when the hook is on the player's right side, -1 when it is on the left; a hook
            // exactly in the player's centre plane counts as right.
            float side = Mathf.Sign(Vector3.Dot(Hook.position - Player.position, Player.right));
            float tilt = Lantern.Tilt * Mathf.Deg2Rad;
            // Example: with Tilt 30 and gravity 9.81, the pull is 9.81 × 0.866 ≈ 8.5 downward and
            // 9.81 × 0.5 ≈ 4.9 sideways; Acceleration mode ignores the body's mass.
            body.AddForce(Physics.gravity.magnitude * (Mathf.Cos(tilt) * Vector3.down + Mathf.Sin(tilt) * side * Player.right), ForceMode.Acceleration);
        }
    }
}
