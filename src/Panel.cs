/*
 * Adds an equipment panel beside the game's inventory window and refreshes it on every visible
 * frame. A Harmony finalizer on InventoryGui.Update calls Tick. Tick builds the panel on first
 * use, copies a button look once it finds one, positions the panel and shows or hides its parts
 * from player prefs, then fills each cell from the worn items or from Slots. The cells are copies
 * of the inventory's element prefab, and their presses go to LeftDown and RightDown. Those either
 * equip and unequip directly or pass the press to the game's OnSelectedItem through a hidden grid
 * whose inventory is Slots.Inv. Empty cells show placeholder pictures, either item icons or shapes
 * drawn as signed distances into textures, and these are cached by kind. The OnDestroy postfix
 * drops every reference so that the next visible Update builds the panel again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AdvancedEquipment
{
    /// <summary>
    /// All state here is static, so there is one panel at a time, bound to the current
    /// InventoryGui. A null root means the panel is not built, and it is the signal Tick uses to
    /// call Build.
    /// </summary>
    internal static class Panel
    {
        /// <summary>
        /// Cells are always built at Slot size and shrunk by size / Slot in Make. For example, a
        /// Figure cell is scaled by 56 / 64 = 0.875 and a belt cell by 44.8 / 64 = 0.7.
        /// </summary>
        private const float Slot = 64f;     // a stock inventory slot
        private const float Tile = 60f;     // the pitch of the figures' grid
        private const float Figure = 56f;   // helmet, cape, hands, chest, legs
        private const float Pad = 8f;
        private const float BraidTop = 12f;
        private const float BraidH = 10f;
        private const float Head = 28f;
        private const float ButtonSize = 38f;
        private const float GlyphSize = 30f;
        private const float Small = 28f;     // the hand cells of the second set
        private const float SmallW = 32f;
        private const float FigX = 8f;

        /// <summary>
        /// The y of the second braid, which Build draws together with the one at BraidTop; at 206
        /// it sits just above AeTop (220), between the figures and the belt rows.
        /// </summary>
        private const float MidBraid = 206f;
        private const float PanelW = 260f;
        private const float AeTop = 220f;   // where the belt and quiver rows start
        private const float BotTile = 48.8f; // the pitch of the belt and quiver cells
        private const float BotCell = 44.8f; // the belt and quiver cells
        /// <summary>
        /// PanelH equals AeTop + 2 * BotTile + Pad = 220 + 97.6 + 8 = 325.6, which is the height
        /// Tick gives the frame when both bottom rows are open and accessories exist.
        /// </summary>
        private const float PanelH = 325.6f;
        private const float BraidW = 236f;   // the braid

        private const float FoodCell = 50f;
        private const float FoodPad = 6f;   // the empty ring around the cells
        /// <summary>
        /// FoodW = 6 + 56 + 50 + 6 = 118: the pad, one cell pitch, a last cell and the pad again.
        /// FoodH = 6 + 2 * 56 + 50 + 6 = 174 holds three rows the same way.
        /// </summary>
        private const float FoodW = 118f;
        private const float FoodH = 174f;

        /// <summary>
        /// The column starts 6 units right of the 260-wide frame. When the panel is hidden, Tick
        /// moves it to x 0 so it takes the body's place.
        /// </summary>
        private const float ColumnX = 266f;
        private const float FoodTop = 44f;  // where the food box starts

        // Whether the belt and quiver rows are open, kept in the player prefs.
        private const string FoldKey = "AE_BottomOpen";

        /// <summary>
        /// Both entries are bound in Init and read in Tick on every frame, so edited values move
        /// the panel at once. If Init has not run, Tick throws, and UpdatePatch logs that once.
        /// </summary>
        private static ConfigEntry<float> offsetX;
        private static ConfigEntry<float> offsetY;

        /// <summary>
        /// Registers the two panel offsets in the plugin's config file under the "Panel" section;
        /// both default to 0.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            offsetX = config.Bind("Panel", "OffsetX", 0f,
                "Moves the panel to the right (pixels) from where the Extra Slots mod puts its own: 100 px right of the inventory.");
            offsetY = config.Bind("Panel", "OffsetY", 0f, "Moves the panel down (pixels).");
        }

        // One of the panel's cells: a copy of the inventory's element prefab.
        private sealed class Cell
        {
            /// <summary>
            /// The instantiated prefab copy, its transform, its InventoryElement and its background
            /// image, all captured once in Make.
            /// </summary>
            internal GameObject go;
            internal RectTransform rt;
            internal InventoryElement el;
            internal Image back;
            internal TMP_Text hint;     // the shortcut number in the copied prefab

            // The last item shown, so the tooltip is not rebuilt on every frame.
            internal ItemDrop.ItemData lastItem;
            /// <summary>
            /// lastStack and lastDur, together with lastItem, make the change test for the tooltip:
            /// durability is compared as a whole percent, so wear smaller than 1% does not rebuild
            /// it.
            /// </summary>
            internal int lastStack;
            internal int lastDur;

            internal int x;             // grid column
            internal int y;             // 0 belt, 1 quiver, 2 food and potions, 3 hands by set
            internal bool view;         // worn, not stored
            internal bool small;        // a hand of the second set, hence dimmed
            internal string field;      // view cells: which worn field, or "backpack"
            /// <summary>
            /// Only view cells get fits. LeftDown and Tick call it only after checking cell.view,
            /// so it stays null on the other cells and is never invoked there.
            /// </summary>
            internal Func<ItemDrop.ItemData, bool> fits;
            internal string kind;       // what the empty cell stands for

            /// <summary>
            /// Cleared to null whenever an item tooltip is set, so that when the cell turns empty
            /// again its empty-cell tooltip is set anew.
            /// </summary>
            internal string lastTip;    // the hover text of an empty cell
        }

        /// <summary>
        /// Dim tints the background and icon of second-set hand cells. Ghost draws the other hand's
        /// two-handed item in an empty hand cell.
        /// </summary>
        private static readonly Color Dim = new Color(0.72f, 0.72f, 0.72f, 1f);
        private static readonly Color Ghost = new Color(0.45f, 0.45f, 0.45f, 0.5f);

        // The tint of the placeholder picture in an empty cell.
        private static readonly Color Burnt = new Color(0.09f, 0.05f, 0.02f, 0.26f);
        /// <summary>
        /// Filled by Build in creation order and emptied by Build and DestroyPatch. Tick walks the
        /// whole list every frame.
        /// </summary>
        private static readonly List<Cell> cells = new List<Cell>();
        /// <summary>
        /// Keyed by kind. Only non-null pictures are stored, so a kind whose icon cannot be found
        /// yet, for example before ObjectDB exists, is looked up again on the next frame.
        /// </summary>
        private static readonly Dictionary<string, Sprite> pictures = new Dictionary<string, Sprite>();

        private static RectTransform root;
        private static RectTransform body;
        private static RectTransform column;
        private static RectTransform frameRt;

        private static Image hideImage;
        private static InventoryGrid dataGrid;
        private static RectTransform foldRt;
        private static Image foldImage;
        private static Sprite spriteLeft, spriteRight, spriteUp, spriteDown;
        private static Sprite faceSprite;
        private static Sprite roundSprite;
        private static Sprite braidSprite;
        /// <summary>
        /// styled stops StyleButtons once it has copied a look. ArrowButton and DestroyPatch set it
        /// back to false. nextStyle spaces the searches one second apart in unscaled time.
        /// </summary>
        private static bool styled;
        private static float nextStyle;

        // The inventory's own handler for a press on a cell.
        private static Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier> onSelected;

        // The panel's buttons, restyled after one of the window's own buttons.
        private static readonly List<KeyValuePair<Image, Button>> ourButtons = new List<KeyValuePair<Image, Button>>();

        // A rounded box, sliced so it can be stretched around the food cells.
        private static Sprite RoundBox()
        {
            if (roundSprite != null)
            {
                return roundSprite;
            }

            // With n 32, half is 16 and s is 16 - 11 = 5, so the inner square of half side 5 grown
            // by the radius 11 reaches the texture's edge.
            const int n = 32;
            int half = n / 2;
            const float r = 11f;
            float s = half - r;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;

            var border = new Color(0.34f, 0.34f, 0.34f, 1f);
            for (int y = 0; y < n; y++)
            {
                for (int px = 0; px < n; px++)
                {
                    // Distance out of the rounded rectangle, with the corners rounded by r.
                    float ax = (px + 0.5f) - half;
                    float ay = (y + 0.5f) - half;
                    float qx = Mathf.Abs(ax) - s;
                    float qy = Mathf.Abs(ay) - s;
                    float len = Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f)
                                         + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f))
                              + Mathf.Min(Mathf.Max(qx, qy), 0f);
                    var col = border;
                    // The distance minus r is the signed distance to the rounded outline. Alpha
                    // 0.5 minus that distance gives a one-pixel soft edge: a pixel centre on the
                    // outline gets 0.5, one pixel inside gets 1, one pixel outside gets 0.
                    col.a = Mathf.Clamp01(0.5f - (len - r));
                    tex.SetPixel(px, y, col);
                }
            }

            tex.Apply(false, false);
            // A border of r on all four sides lets a Sliced Image stretch the middle and keep the
            // 11-pixel corners round at any box size.
            var sp = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(r, r, r, r));
            sp.hideFlags = HideFlags.HideAndDontSave;
            roundSprite = sp;
            return roundSprite;
        }

        // The game's own braid line, looked up by name among the loaded sprites, and
        // left out if it cannot be found.
        private static Sprite Braid()
        {
            if (braidSprite != null)
            {
                return braidSprite;
            }

            // Resources.FindObjectsOfTypeAll walks every loaded sprite. A success is cached, but a
            // miss leaves braidSprite null, so the next Build searches again; Build itself runs
            // only while root is null.
            try
            {
                foreach (var sp in Resources.FindObjectsOfTypeAll<Sprite>())
                {
                    if (sp != null && sp.name == "BraidLineHorisontalMedium")
                    {
                        braidSprite = sp;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: braid sprite search failed: " + e.Message);
            }

            return braidSprite;
        }

        // Signed distances of simple shapes, used to draw the placeholder pictures.

        private static float Circ(float x, float y, float cx, float cy, float r)
        {
            var dx = x - cx;
            var dy = y - cy;
            return Mathf.Sqrt(dx * dx + dy * dy) - r;
        }

        /// <summary>
        /// hw and hh are half sizes that include the corner radius r. At the centre of Box(…, 0.3,
        /// 0.28, 0.08), qx = -0.22 and qy = -0.2, so the result is -0.2 - 0.08 = -0.28.
        /// </summary>
        private static float Box(float x, float y, float cx, float cy, float hw, float hh, float r)
        {
            float qx = Mathf.Abs(x - cx) - (hw - r);
            float qy = Mathf.Abs(y - cy) - (hh - r);
            return Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f))
                 + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
        }

        /// <summary>
        /// A capsule: every point within r of the segment from (ax, ay) to (bx, by) is inside.
        /// </summary>
        private static float Line(float x, float y, float ax, float ay, float bx, float by, float r)
        {
            return Segment(x, y, ax, ay, bx, by) - r;
        }

        /// <summary>
        /// Union of two shapes: the nearer surface wins.
        /// </summary>
        private static float Or(float a, float b) { return Mathf.Min(a, b); }

        // The shape a holds on to, but not what is inside b.
        private static float Cut(float a, float b) { return Mathf.Max(a, -b); }

        /// <summary>
        /// v holds x,y pairs. The unsigned distance is to the nearest edge, and j trails i so that
        /// the last vertex joins the first. The sign comes from an even-odd crossing test along the
        /// ray to the left. For a triangle, v has 6 numbers, the loop runs 3 times and j starts at
        /// 2.
        /// </summary>
        private static float Poly(float x, float y, params float[] v)
        {
            float d = float.MaxValue;
            bool inside = false;
            for (int i = 0, j = v.Length / 2 - 1; i < v.Length / 2; j = i++)
            {
                float ax = v[2 * i], ay = v[2 * i + 1];
                float bx = v[2 * j], by = v[2 * j + 1];
                d = Mathf.Min(d, Segment(x, y, ax, ay, bx, by));
                if ((ay > y) != (by > y) && x < (bx - ax) * (y - ay) / (by - ay) + ax)
                {
                    inside = !inside;
                }
            }

            return inside ? -d : d;
        }

        // Draws a shape given in the range -1 to 1 into a white sprite, optionally tilted.
        private static Sprite Draw(Func<float, float, float> shape, float tilt = 0f, int n = 64)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;

            float a = Mathf.Cos(tilt * Mathf.Deg2Rad), b = Mathf.Sin(tilt * Mathf.Deg2Rad);
            // unit is the width of one pixel in shape units: 2 / 64 = 0.03125 by default. Dividing
            // the distance by it keeps the soft edge one pixel wide at any n.
            float unit = 2f / n;
            for (int y = 0; y < n; y++)
            {
                for (int px = 0; px < n; px++)
                {
                    float u = (px + 0.5f) / n * 2f - 1f;
                    float v = (y + 0.5f) / n * 2f - 1f;
                    float d = shape(u * a + v * b, -u * b + v * a);
                    tex.SetPixel(px, y, new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - d / unit)));
                }
            }

            tex.Apply(false, false);
            var sp = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }

        // The first icon of an item prefab, or null.
        private static Sprite ItemIcon(string prefabName)
        {
            var db = ObjectDB.instance;
            if (db == null)
            {
                return null;
            }

            var prefab = db.GetItemPrefab(prefabName);
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return item != null && item.m_itemData.m_shared.m_icons.Length > 0 ? item.m_itemData.m_shared.m_icons[0] : null;
        }

        // The placeholder picture of an empty cell, kept once found.
        private static Sprite Picture(string kind)
        {
            if (pictures.TryGetValue(kind, out Sprite cached) && cached != null)
            {
                return cached;
            }

            Sprite result;
            if (kind == "trinket")
            {
                result = ItemIcon("TrinketBronzeHealth");
            }
            else if (kind == "food")
            {
                result = ItemIcon("CookedMeat");
            }
            else if (kind == "potion")
            {
                result = ItemIcon("MeadHealthMinor");
            }
            else if (kind == "backpack")
            {
                // The picture of a backpack item, if one is loaded.
                result = null;
                var db = ObjectDB.instance;
                if (db != null)
                {
                    foreach (var item in db.m_items)
                    {
                        if (item != null && (item.name.StartsWith("AdvancedBackpack", StringComparison.Ordinal)
                            || item.name.StartsWith("COAH_Backpack", StringComparison.Ordinal)))
                        {
                            result = ItemIcon(item.name);
                            break;
                        }
                    }
                }
            }
            else
            {
                result = Pictogram(kind);
            }

            if (result != null)
            {
                pictures[kind] = result;
            }

            return result;
        }

        // How large a placeholder picture is drawn in its cell.
        private static float PictureScale(string kind)
        {
            return kind == "trinket" || kind == "backpack" ? 0.6f
                 : kind == "food" || kind == "potion" ? 0.9f
                 : 0.84f;
        }

        // The hover text of an empty cell: what the cell stands for.
        private static void EmptyTip(Cell cell, out string title, out string text)
        {
            text = "";
            switch (cell.kind)
            {
                case "trinket": title = "Trinket"; break;
                case "helmet": title = "Helmet"; break;
                case "cape": title = "Cape"; break;
                case "rhand": title = cell.small ? "Right hand (set 2)" : "Right hand (set 1)"; break;
                case "chest": title = "Chest"; break;
                case "lhand": title = cell.small ? "Left hand (set 2)" : "Left hand (set 1)"; break;
                case "utility": title = "Utility"; break;
                case "legs": title = "Legs"; break;
                case "backpack": title = "Backpack"; break;
                case "belt": title = "Belt"; break;
                case "accessory": title = "Accessory"; break;
                case "quiver": title = "Quiver"; break;
                case "arrow": title = "Arrows"; break;
                case "food": title = "Food"; break;
                case "potion": title = "Potion"; break;
                default: title = "Slot"; break;
            }
        }

        /// <summary>
        /// False for a null item; otherwise true when the item's type is any of the listed types.
        /// </summary>
        private static bool Type(ItemDrop.ItemData i, params ItemDrop.ItemData.ItemType[] types)
        {
            return i != null && Array.IndexOf(types, i.m_shared.m_itemType) >= 0;
        }

        /// <summary>
        /// y is measured downward from the parent's top and stored as -y. For example, Child(…, 0,
        /// 44, …) places the top edge 44 units below the parent's top.
        /// </summary>
        private static RectTransform Child(string name, Transform parent, float x, float y, float w, float h)
        {
            // Takes the parent's layer, anchored at the parent's top left.
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        // An orange arrow with a dark edge, pointing left, right, up or down.
        private static Sprite Glyph(bool vertical, bool tipHigh)
        {
            const int n = (int)Slot;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "AE glyph";
            tex.hideFlags = HideFlags.HideAndDontSave;

            var orange = new Color(0.96f, 0.62f, 0.18f, 1f);
            var edge = new Color(0.2f, 0.1f, 0.02f, 1f);
            for (int y = 0; y < n; y++)
            {
                for (int px = 0; px < n; px++)
                {
                    float u = (px + 0.5f) / Slot, v = (y + 0.5f) / Slot;
                    float a = tipHigh ? 0.4f : 0.6f, b = tipHigh ? 0.6f : 0.4f;
                    float p = vertical ? v : u, q = vertical ? u : v;
                    // Distances are fractions of the 64-pixel texture. Within 0.08 (about 5 px) of
                    // the chevron the colour is orange, and out to 0.115 it is the dark edge. Each
                    // boundary fades over 0.02.
                    float d = Mathf.Min(Segment(p, q, a, 0.3f, b, 0.5f), Segment(p, q, b, 0.5f, a, 0.7f));
                    var fill = new Color(edge.r, edge.g, edge.b, Mathf.Clamp01((0.115f - d) / 0.02f));
                    tex.SetPixel(px, y, Color.Lerp(fill, orange, Mathf.Clamp01((0.08f - d) / 0.02f)));
                }
            }

            tex.Apply(false, false);
            var sp = Sprite.Create(tex, new Rect(0, 0, Slot, Slot), new Vector2(0.5f, 0.5f), 100f);
            sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }

        // The face of the panel's buttons: a two-tone rim, an orange ring, a dark ring
        // and a shaded centre.
        private static Sprite Face()
        {
            const int n = (int)Slot;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "AE face";
            tex.hideFlags = HideFlags.HideAndDontSave;

            var rim = new Color(0.36f, 0.35f, 0.32f, 1f);
            var rimInner = new Color(0.17f, 0.16f, 0.15f, 1f);
            var orange = new Color(0.84f, 0.48f, 0.1f, 1f);
            var dark = new Color(0.33f, 0.11f, 0.06f, 1f);
            var top = new Color(0.3f, 0.28f, 0.26f, 1f);
            var bottom = new Color(0.15f, 0.14f, 0.13f, 1f);

            for (int y = 0; y < n; y++)
            {
                for (int px = 0; px < n; px++)
                {
                    float u = px + 0.5f, v = y + 0.5f;
                    // A centred rounded square over the whole texture.
                    float qx = Mathf.Abs(u - SmallW) - 26f, qy = Mathf.Abs(v - SmallW) - 26f;
                    float len = Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f)
                                         + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f))
                              + Mathf.Min(Mathf.Max(qx, qy), 0f) - 6f;
                    float off = -len;
                    // Depth 0 to 4 is the rim: pixels nearer the left or top edge than the right
                    // or bottom take the lighter rim colour. Then 4 to 8 is orange and 8 to 10.5
                    // is dark. Deeper pixels blend from top to bottom colour by distance from the
                    // centre over 26.88.
                    var fill = off < 4f ? (Mathf.Min(u, n - v) < Mathf.Min(n - u, v) ? rim : rimInner)
                              : off < 8f ? orange
                              : off < 10.5f ? dark
                              : Color.Lerp(top, bottom, Mathf.Clamp01(Mathf.Sqrt((u - SmallW) * (u - SmallW) + (v - SmallW) * (v - SmallW)) / 26.88f));
                    fill.a = Mathf.Clamp01(0.5f - len);
                    tex.SetPixel(px, y, fill);
                }
            }

            tex.Apply(false, false);
            var sp = Sprite.Create(tex, new Rect(0, 0, Slot, Slot), new Vector2(0.5f, 0.5f), 100f);
            sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }

        /// <summary>
        /// Each case returns a new white sprite built from the shape helpers, so the result must be
        /// cached by Picture. Kinds without a drawing, such as trinket, food, potion and backpack,
        /// give null.
        /// </summary>
        private static Sprite Pictogram(string kind)
        {
            switch (kind)
            {
                case "helmet":
                    return Draw(delegate(float x, float y)
                    {
                        // A dome cut off below y -0.1, a brim, a lower band and two slanted horns,
                        // with two short slots cut from the band.
                        return Cut(Cut(Or(Or(Mathf.Max(Circ(x, y, 0f, 0.08f, 0.58f), -(y + 0.1f)), Box(x, y, 0f, -0.14f, 0.68f, 0.09f, 0.04f)),
                            Or(Box(x, y, 0f, -0.42f, 0.46f, 0.2f, 0.07f), Or(Line(x, y, -0.52f, 0.28f, -0.8f, 0.72f, 0.07f), Line(x, y, 0.52f, 0.28f, 0.8f, 0.72f, 0.07f)))),
                            Box(x, y, -0.25f, -0.36f, 0.13f, 0.04f, 0.02f)), Box(x, y, 0.25f, -0.36f, 0.13f, 0.04f, 0.02f));
                    });

                case "cape":
                    return Draw(delegate(float x, float y)
                    {
                        // A polygon with a jagged hem, with a circle cut from its top and two thin
                        // slanted lines cut down its face.
                        return Cut(Cut(Cut(Poly(x, y, -0.34f, 0.74f, 0.34f, 0.74f, 0.8f, -0.7f, 0.5f, -0.58f, 0.25f, -0.74f, 0f, -0.6f, -0.25f, -0.74f, -0.5f, -0.58f, -0.8f, -0.7f),
                            Circ(x, y, 0f, 0.82f, 0.24f)), Line(x, y, -0.22f, 0.4f, -0.36f, -0.5f, 0.02f)), Line(x, y, 0.22f, 0.4f, 0.36f, -0.5f, 0.02f));
                    });

                case "rhand":
                    return Draw(delegate(float x, float y)
                    {
                        // A pointed blade, a crossguard, a grip and a round pommel, with a thin
                        // groove cut along the blade. The whole shape is drawn at a tilt of -35.
                        return Cut(Or(Or(Poly(x, y, 0f, 0.96f, 0.13f, 0.74f, 0.13f, -0.2f, -0.13f, -0.2f, -0.13f, 0.74f), Box(x, y, 0f, -0.27f, 0.42f, 0.07f, 0.03f)),
                            Or(Box(x, y, 0f, -0.52f, 0.065f, 0.18f, 0.03f), Circ(x, y, 0f, -0.76f, 0.11f))), Box(x, y, 0f, 0.3f, 0.015f, 0.4f, 0.01f));
                    }, -35f);

                case "chest":
                    return Draw(delegate(float x, float y)
                    {
                        // A polygon body with sleeves, with a neck circle cut from the top, plus a
                        // horizontal line and a centre line cut into it.
                        return Cut(Cut(Cut(Poly(x, y, -0.3f, 0.82f, 0.3f, 0.82f, 0.82f, 0.52f, 0.7f, 0.1f, 0.48f, 0.2f, 0.52f, -0.8f, -0.52f, -0.8f, -0.48f, 0.2f, -0.7f, 0.1f, -0.82f, 0.52f),
                            Circ(x, y, 0f, 0.9f, 0.26f)), Box(x, y, 0f, -0.42f, 0.5f, 0.035f, 0.01f)), Line(x, y, 0f, 0.6f, 0f, -0.3f, 0.02f));
                    });

                case "lhand":
                    return Draw(delegate(float x, float y)
                    {
                        // A disc of radius 0.8 with two rings cut out. Abs(distance) - 0.035 is a
                        // band 0.07 wide around the circles of radius 0.58 and 0.26.
                        return Cut(Cut(Circ(x, y, 0f, 0f, 0.8f), Mathf.Abs(Circ(x, y, 0f, 0f, 0.58f)) - 0.035f), Mathf.Abs(Circ(x, y, 0f, 0f, 0.26f)) - 0.035f);
                    });

                case "legs":
                    return Draw(delegate(float x, float y)
                    {
                        // A polygon with two legs meeting at (0, -0.02), with a thin waist line
                        // cut near the top.
                        return Cut(Poly(x, y, -0.5f, 0.82f, 0.5f, 0.82f, 0.58f, -0.82f, 0.1f, -0.82f, 0f, -0.02f, -0.1f, -0.82f, -0.58f, -0.82f),
                            Box(x, y, 0f, 0.58f, 0.52f, 0.03f, 0.01f));
                    });

                case "belt":
                case "utility":
                case "accessory":
                    return Draw(delegate(float x, float y)
                    {
                        // A wide strap with the buckle's area and three small holes on the right
                        // cut out. Below, a buckle frame and its tongue are added back in.
                        var band = Cut(Cut(Box(x, y, 0f, 0f, 0.92f, 0.2f, 0.05f), Box(x, y, 0f, 0f, 0.36f, 0.34f, 0.1f)),
                            Or(Circ(x, y, 0.55f, 0f, 0.05f), Or(Circ(x, y, 0.7f, 0f, 0.05f), Circ(x, y, 0.85f, 0f, 0.05f))));
                        var buckle = Cut(Box(x, y, 0f, 0f, 0.3f, 0.28f, 0.08f), Box(x, y, 0f, 0f, 0.18f, 0.16f, 0.04f));
                        return Or(band, Or(buckle, Box(x, y, 0.04f, 0f, 0.2f, 0.03f, 0.015f)));
                    });

                case "quiver":
                    return Draw(delegate(float x, float y)
                    {
                        // Three thin capsules stick up out of a tube and its rim. A band near the
                        // middle is cut across, and the shape is drawn at a tilt of 18.
                        float quill = Or(Line(x, y, -0.14f, 0.4f, -0.2f, 0.9f, 0.04f), Or(Line(x, y, 0.02f, 0.4f, 0.04f, 0.96f, 0.04f), Line(x, y, 0.18f, 0.4f, 0.28f, 0.88f, 0.04f)));
                        return Cut(Or(Or(Box(x, y, 0f, -0.2f, 0.3f, 0.58f, 0.1f), Box(x, y, 0f, 0.36f, 0.36f, 0.07f, 0.03f)), quill), Line(x, y, -0.33f, -0.1f, 0.33f, -0.1f, 0.03f));
                    }, 18f);

                case "feather":
                    return Draw(delegate(float x, float y)
                    {
                        // Shifting x by 0.16 * y² bends the whole feather along a curve before the
                        // shapes are sampled.
                        x -= 0.16f * y * y;
                        float shaft = Or(Mathf.Max(Circ(x, y, -0.95f, 0.12f, 1.2f), Circ(x, y, 0.8f, 0.12f, 1.05f)), Line(x, y, 0f, -0.5f, 0f, -1f, 0.04f));
                        shaft = Cut(shaft, Line(x, y, 0f, -0.45f, 0f, 0.7f, 0.02f));
                        // b runs -0.35, -0.13, 0.09, 0.31, 0.53, which cuts five pairs of slanted
                        // barb lines into the vane.
                        for (float b = -0.35f; b < 0.6f; b += 0.22f)
                        {
                            shaft = Cut(Cut(shaft, Line(x, y, 0f, b, 0.30f, b + 0.30f, 0.016f)), Line(x, y, 0f, b, -0.30f, b + 0.30f, 0.016f));
                        }
                        return shaft;
                    }, -38f);

                case "arrow":
                    return Draw(delegate(float x, float y)
                    {
                        // The tip is a triangle at the top right, the shaft runs diagonally from
                        // the bottom left, and two pairs of fin strokes sit near its tail.
                        float head = Poly(x, y, 0.84f, 0.84f, 0.30f, 0.62f, 0.62f, 0.30f);
                        float fin = Or(Or(Line(x, y, -0.62f, -0.62f, -0.84f, -0.34f, 0.045f), Line(x, y, -0.62f, -0.62f, -0.34f, -0.84f, 0.045f)),
                            Or(Line(x, y, -0.4f, -0.4f, -0.62f, -0.12f, 0.045f), Line(x, y, -0.4f, -0.4f, -0.12f, -0.62f, 0.045f)));
                        return Or(Or(Line(x, y, -0.62f, -0.62f, 0.5f, 0.5f, 0.055f), head), fin);
                    });

                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns with root still null when the window or the element prefab is missing, so Tick
        /// tries again on the next visible frame. The four arrow sprites are made only once,
        /// because DestroyPatch leaves them alive.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            var original = gui.m_player;
            var template = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            if (original == null || template == null)
            {
                return;
            }

            if (spriteLeft == null)
            {
                spriteLeft = Glyph(false, false);
                spriteRight = Glyph(false, true);
                spriteUp = Glyph(true, true);
                spriteDown = Glyph(true, false);
            }

            // The panel hangs off the inventory window, on top of its other children.
            root = Child("AE_Panel", original, 0f, 0f, 384f, PanelH);
            root.SetAsLastSibling();

            // The body fills the root and is hidden together with the figures.
            body = Child("Body", root, 0f, 0f, 0f, 0f);
            body.anchorMin = Vector2.zero;
            body.anchorMax = Vector2.one;
            body.offsetMin = body.offsetMax = Vector2.zero;

            // Starts at full height. Tick resizes it every frame to match the folded state.
            frameRt = Child("Frame", body, 0f, 0f, PanelW, PanelH);

            // The window's own background, copied into the frame so it takes the clicks.
            var bkg = original.Find("Bkg");
            Sprite braid;
            if (bkg != null)
            {
                var copy = UnityEngine.Object.Instantiate(bkg.gameObject, frameRt, false);
                copy.name = "Bkg";
                var crt = copy.GetComponent<RectTransform>();
                crt.anchorMin = Vector2.zero;
                crt.anchorMax = Vector2.one;
                crt.offsetMin = crt.offsetMax = Vector2.zero;
                crt.localScale = Vector3.one;
                var img = copy.GetComponent<Image>();
                if (img != null)
                {
                    img.raycastTarget = true;
                }
            }
            else
            {
                // Without the window's background, a plain dark panel.
                frameRt.gameObject.AddComponent<Image>().color = new Color(0.10f, 0.07f, 0.04f, 0.92f);
            }

            // The two braids, at the top and between the figures and the lower rows.
            braid = Braid();
            if (braid != null)
            {
                // Both braids start at x 12 and are 236 wide, so they end 12 units short of the
                // frame's right edge (12 + 236 = 248 of 260). They sit at y 12 and y 206.
                foreach (float dy in new[] { BraidTop, MidBraid })
                {
                    var line = Child("Braid", frameRt, BraidTop, dy, BraidW, BraidH).gameObject.AddComponent<Image>();
                    line.sprite = braid;
                    line.color = new Color(1f, 1f, 1f, 0.55f);
                    line.raycastTarget = false;
                }
            }

            // The height 218 is FoodTop 44 plus FoodH 174, which makes room for the hide button
            // above the food box.
            column = Child("Column", root, ColumnX, 0f, FoodW, 218f);

            // Only the pref is flipped here. Tick reads Hidden on every frame and applies it,
            // together with the arrow's direction.
            ArrowButton("Hide", column, 0, 0, spriteLeft, out hideImage, delegate { Hidden = !Hidden; });

            // The rounded box behind the food and potion cells.
            var food = Child("FoodBox", column, 0, FoodTop, FoodW, FoodH).gameObject.AddComponent<Image>();
            food.sprite = RoundBox();
            food.type = Image.Type.Sliced;
            food.color = new Color(1f, 1f, 1f, 0.94f);

            // An inactive grid of the panel's own, through which presses on the cells
            // are handed to the inventory's own handler.
            var holder = new GameObject("AE_Grid", typeof(RectTransform));
            holder.transform.SetParent(root, false);
            holder.SetActive(false);
            dataGrid = holder.AddComponent<InventoryGrid>();
            dataGrid.m_uiGroup = gui.m_playerGrid.m_uiGroup;
            dataGrid.m_tooltipAnchor = gui.m_playerGrid.m_tooltipAnchor;
            // Bound to this gui instance. CreateDelegate throws if OnSelectedItem's parameters
            // differ from the Action's, and that error leaves Tick and is logged by UpdatePatch.
            onSelected = (Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier>)
                Delegate.CreateDelegate(typeof(Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier>),
                    gui, AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"));

            // Cleared before the cells are made again, so a rebuild does not keep entries that
            // point at the destroyed window's objects.
            cells.Clear();
            // View cells sit on a three-by-three grid at 40 + col * 60 + 2 and 28 + row * 60 + 2.
            // For example, Chest at (1, 1) lands at (102, 90).
            View(template, "Trinket", "trinket", "m_trinketItem", 0, 0, i => Type(i, ItemDrop.ItemData.ItemType.Trinket));
            View(template, "Helmet", "helmet", "m_helmetItem", 1, 0, i => Type(i, ItemDrop.ItemData.ItemType.Helmet));
            View(template, "Cape", "cape", "m_shoulderItem", 2, 0, i => Type(i, ItemDrop.ItemData.ItemType.Shoulder));

            View(template, "Chest", "chest", "m_chestItem", 1, 1, i => Type(i, ItemDrop.ItemData.ItemType.Chest));
            // The utility cell takes utility items that Slots does not treat as backpacks, and
            // also any item with a belt tier above 0.
            View(template, "Utility", "utility", "m_utilityItem", 0, 2, i => (Type(i, ItemDrop.ItemData.ItemType.Utility) && !Slots.IsBackpack(i)) || Slots.BeltTier(i) > 0);
            View(template, "Legs", "legs", "m_legItem", 1, 2, i => Type(i, ItemDrop.ItemData.ItemType.Legs));
            // "backpack" is not a Player field; it is only the key that Slots.Worn and Slots.Kept
            // receive for this cell.
            View(template, "Backpack", "backpack", "backpack", 2, 2, Slots.IsBackpack);

            // Every grid cell that Slots reports as existing gets a cell, except (0,0), whose belt
            // is shown in the utility view cell instead.
            for (int y = 0; y < Slots.H; y++)
            {
                for (int x = 0; x < Slots.W; x++)
                {
                    if (!Slots.Exists(x, y) || (x == 0 && y == 0))
                    {
                        continue;
                    }

                    float px, py, size = BotCell;
                    bool small = false;
                    string kind;
                    var parent = body;
                    // These positions are only the starting point. Tick places the belt and quiver
                    // rows again on every frame.
                    if (y < 2)
                    {
                        px = Pad + x * BotTile + 2f;
                        py = AeTop + y * BotTile + 2f;
                        kind = y == 0 ? (x == 0 ? "belt" : "accessory") : (x == 0 ? "quiver" : "arrow");
                    }
                    else if (y == 2)
                    {
                        parent = column;
                        size = FoodCell;
                        px = FoodPad + (x / 3) * Figure;
                        py = FoodTop + FoodPad + (x % 3) * Figure;
                        kind = x < 3 ? "food" : "potion";
                    }
                    else if (x <= 2)
                    {
                        // On the figure grid at y 90, beside the chest: x 1 is the right hand at
                        // 42, and the other x is the left hand at 162.
                        size = Figure;
                        px = 40f + (x == 1 ? 0 : 2) * Tile + 2f;
                        py = 90f;
                        kind = x == 1 ? "rhand" : "lhand";
                    }
                    else
                    {
                        // The second set's hands: small cells at the left and right edges.
                        small = true;
                        // x 3 is placed at 10 and the other x at 222, both at y 104 and 28 units
                        // in size.
                        size = Small;
                        px = (x == 3 ? FigX : AeTop) + 2f;
                        py = 104f;
                        kind = x == 3 ? "rhand" : "lhand";
                    }

                    // Each cell's grid position is stored after Make, because the click handlers
                    // and Tick look items up by x and y.
                    var cell = Make(template, parent, "Cell " + x + "," + y, kind, px, py, size);
                    cell.x = x;
                    cell.y = y;
                    cell.small = small;
                }
            }

            // The button that folds the belt and quiver rows away; its state is kept in the prefs.
            foldRt = ArrowButton("Fold", body, Pad, 329.6f, spriteUp, out foldImage, () => SetOpen(FoldKey, !Open(FoldKey))).transform as RectTransform;
        }

        // Kept in the player prefs.
        private static bool Hidden
        {
            get
            {
                try
                {
                    return PlayerPrefs.GetInt("AE_PanelHidden", 0) == 1;
                }
                catch
                {
                    return false;
                }
            }

            set
            {
                try
                {
                    PlayerPrefs.SetInt("AE_PanelHidden", value ? 1 : 0);
                    PlayerPrefs.Save();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A key that was never written reads as open. If PlayerPrefs throws, the rows are also
        /// treated as open.
        /// </summary>
        private static bool Open(string key)
        {
            try
            {
                return PlayerPrefs.GetInt(key, 1) == 1;
            }
            catch
            {
                return true;
            }
        }

        private static void SetOpen(string key, bool value)
        {
            try
            {
                PlayerPrefs.SetInt(key, value ? 1 : 0);
                PlayerPrefs.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// t is the projection of the point onto the line through a and b, clamped to 0..1 so that
        /// points past either end measure to the nearest end point.
        /// </summary>
        private static float Segment(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
            float cx = ax + t * dx - px, cy = ay + t * dy - py;
            return Mathf.Sqrt(cx * cx + cy * cy);
        }

        /// <summary>
        /// Returns at once after a successful copy, during the one-second wait after a failed
        /// search, or before the panel is built.
        /// </summary>
        private static void StyleButtons(InventoryGui gui)
        {
            if (styled || Time.unscaledTime < nextStyle || root == null)
            {
                return;
            }

            // Tried once a second until a small square button of the window's own,
            // marked with an "S" or a star, is found; its look is then copied onto
            // the panel's buttons.
            nextStyle = Time.unscaledTime + 1f;
            Button template = null;
            int best = 0;
            foreach (var button in gui.GetComponentsInChildren<Button>(true))
            {
                var image = button != null ? button.targetGraphic as Image : null;
                var rt = button != null ? button.transform as RectTransform : null;
                if (image == null || image.sprite == null || rt == null || button.transform.IsChildOf(root))
                {
                    continue;
                }

                // Only roughly square buttons between 24 and 64 wide count, with width and height
                // at most 6 apart.
                if (rt.rect.width < 24f || rt.rect.width > Slot || Mathf.Abs(rt.rect.width - rt.rect.height) > 6f)
                {
                    continue;
                }

                // A child text of exactly "S" scores 3, and a child image with "star" in its
                // sprite name scores 2. Only a strictly higher score replaces the current choice,
                // so ties keep the first button found, and a button scoring 0 is never picked.
                int score = 0;
                foreach (var t in button.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (t.text != null && t.text.Trim() == "S")
                    {
                        score = 3;
                    }
                }

                foreach (var t in button.GetComponentsInChildren<Text>(true))
                {
                    if (t.text != null && t.text.Trim() == "S")
                    {
                        score = 3;
                    }
                }

                foreach (var img in button.GetComponentsInChildren<Image>(true))
                {
                    if (img != image && img.sprite != null && img.sprite.name.ToLowerInvariant().Contains("star"))
                    {
                        score = Math.Max(score, 2);
                    }
                }

                if (score > best)
                {
                    best = score;
                    template = button;
                }
            }

            if (template == null)
            {
                return;
            }

            var look = (Image)template.targetGraphic;
            // Sprite, slice type, colour, material and transition are all copied onto every
            // registered panel button; the arrow glyphs are separate images and stay unchanged.
            foreach (var pair in ourButtons)
            {
                var image = pair.Key;
                image.sprite = look.sprite;
                image.type = look.type;
                image.pixelsPerUnitMultiplier = look.pixelsPerUnitMultiplier;
                image.color = look.color;
                image.material = look.material;
                pair.Value.transition = template.transition;
                pair.Value.spriteState = template.spriteState;
                pair.Value.colors = template.colors;
            }

            styled = true;
            AdvancedEquipmentPlugin.Log.LogInfo("Advanced Equipment: the panel's buttons copy the look of '" + template.name
                + "' (sprite " + look.sprite.name + ", " + look.type + ").");
        }

        /// <summary>
        /// The 30-unit glyph inset by 4 sits centred in the 38-unit button (4 + 30 + 4). Adding a
        /// button sets styled back to false, so StyleButtons copies the look onto it as well.
        /// </summary>
        private static Button ArrowButton(string name, Transform parent, float x, float y, Sprite arrow, out Image glyph, Action onClick)
        {
            var rt = Child(name, parent, x, y, ButtonSize, ButtonSize);
            var image = rt.gameObject.AddComponent<Image>();
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            if (faceSprite == null)
            {
                faceSprite = Face();
            }

            image.sprite = faceSprite;
            // Lighter on hover, darker when pressed.
            var colors = button.colors;
            colors.highlightedColor = new Color(1.25f, 1.2f, 1.1f, 1f);
            colors.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            button.colors = colors;
            ourButtons.Add(new KeyValuePair<Image, Button>(image, button));
            styled = false;
            glyph = Child("Glyph", rt, 4, 4, GlyphSize, GlyphSize).gameObject.AddComponent<Image>();
            glyph.sprite = arrow;
            glyph.raycastTarget = false;
            // The given action runs first, and then the click sound plays.
            button.onClick.AddListener(delegate { onClick(); Click(); });
            return button;
        }

        // Plays the game's button sound.
        private static void Click()
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_gui_button") : null;
            if (prefab != null && Utils.GetMainCamera() != null)
            {
                UnityEngine.Object.Instantiate(prefab, Utils.GetMainCamera().transform.position, Quaternion.identity);
            }
        }

        // A copy of the inventory's element prefab, scaled to the given size, whose
        // presses go to the panel's own handlers.
        private static Cell Make(GameObject prefab, Transform parent, string name, string kind, float px, float py, float size = Slot)
        {
            var go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = "AE " + name;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(Slot, Slot);
            rt.anchoredPosition = new Vector2(px, -py);
            rt.localScale = Vector3.one * (size / Slot);

            var cell = new Cell { go = go, rt = rt, el = go.GetComponent<InventoryElement>(), back = go.GetComponent<Image>(), kind = kind };
            try
            {
                // Exceptions from Initialize are ignored, and the copy is kept either way.
                cell.el.Initialize(0, 0);
            }
            catch
            {
            }

            // The element's highlight, markers and quality letter are switched off; the
            // durability bar is hidden and shown per item.
            var el = cell.el;
            if (el.m_selected != null)
            {
                el.m_selected.SetActive(false);
            }

            foreach (var icon in new[] { el.m_equiped, el.m_queued, el.m_noteleport, el.m_food, el.m_dropFocus })
            {
                if (icon != null)
                {
                    icon.enabled = false;
                }
            }

            if (el.m_quality != null)
            {
                el.m_quality.enabled = false;
            }

            // A scaled-down copy's count is enlarged a little, so it stays readable.
            if (el.m_amount != null && size < Slot * 0.8f)
            {
                el.m_amount.fontSize *= Mathf.Min(1.3f, Slot * 0.85f / size);
            }

            if (el.m_durability != null)
            {
                el.m_durability.gameObject.SetActive(false);
            }

            // The key binding text, hidden until a key is shown in it.
            var binding = go.transform.Find("binding");
            if (binding != null)
            {
                cell.hint = binding.GetComponent<TMP_Text>();
                if (cell.hint != null)
                {
                    cell.hint.enabled = false;
                    cell.hint.text = "";
                    // 704 / size grows as the cell shrinks, because the text is shrunk with the
                    // cell. Food cells (50) get 14.08, figure cells (56) get the floor of 12, and
                    // small cells (28) get the cap of 18.
                    cell.hint.fontSize = Mathf.Clamp(704f / size, 12f, 18f);
                    cell.hint.enableAutoSizing = false;
                    cell.hint.enableWordWrapping = false;
                    cell.hint.overflowMode = TextOverflowModes.Overflow;
                    cell.hint.color = new Color(1f, 1f, 1f, 0.7f);
                }
            }

            // Presses go to the panel's own handlers, and the prefab's dragging is
            // switched off.
            var ui = go.GetComponentInChildren<UIInputHandler>();
            if (ui != null)
            {
                // The prefab's click, release and hover callbacks become no-ops, so only left and
                // right presses reach the panel, through LeftDown and RightDown.
                Action<UIInputHandler> none = delegate { };
                ui.m_onLeftClick = none;
                ui.m_onLeftUp = none;
                ui.m_onPointerEnter = none;
                ui.m_onLeftDown = delegate { LeftDown(cell); };
                ui.m_onRightDown = delegate { RightDown(cell); };
            }

            var drag = go.GetComponentInChildren<UIDragHandler>();
            if (drag != null)
            {
                Action<UIDragHandler> none = delegate { };
                drag.m_onBeginDrag = none;
                drag.m_onEndDrag = none;
                drag.m_onReleasedOn = none;
            }

            cells.Add(cell);
            return cell;
        }

        /// <summary>
        /// Makes a worn-item cell on the figure grid at Figure size and marks it as a view of the
        /// given field.
        /// </summary>
        private static void View(GameObject prefab, string name, string kind, string field, int col, int row, Func<ItemDrop.ItemData, bool> fits)
        {
            var cell = Make(prefab, body, name, kind, 40f + col * Tile + 2f, 28f + row * Tile + 2f, Figure);
            cell.view = true;
            cell.field = field;
            cell.fits = fits;
        }

        /// <summary>
        /// Both helpers read the window's private drag state by reflection on every call.
        /// </summary>
        private static ItemDrop.ItemData DragItem(InventoryGui gui)
        {
            return AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(gui) as ItemDrop.ItemData;
        }

        private static Inventory DragInventory(InventoryGui gui)
        {
            return AccessTools.Field(typeof(InventoryGui), "m_dragInventory").GetValue(gui) as Inventory;
        }

        /// <summary>
        /// Does nothing without a local player or an open window. View cells equip and unequip
        /// directly. Storage cells either take the item out on shift-click or hand the press to the
        /// game's own handler.
        /// </summary>
        private static void LeftDown(Cell cell)
        {
            var player = Player.m_localPlayer;
            var gui = InventoryGui.instance;
            if (player == null || gui == null)
            {
                return;
            }

            if (cell.view)
            {
                // A held item from the player's inventory that fits the cell is put on.
                var held = DragItem(gui);
                // While an item is held, the press is used up here. A held item is equipped only
                // if it fits and came from the player's own inventory; otherwise the press has no
                // effect.
                if (held != null)
                {
                    if (cell.fits(held) && DragInventory(gui) == player.GetInventory())
                    {
                        // Utility items go through Slots.PutOnUtility and everything else through
                        // EquipItem. SetupDragItem with a null item ends the hold.
                        if (cell.kind == "utility" ? Slots.PutOnUtility(player, held) : player.EquipItem(held, true) || true)
                        {
                            // Not EquipItem's own return: the hold is done with either way.
                            AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(gui, new object[] { null, null, 1 });
                        }
                    }

                    return;
                }

                // A belt shown in the utility cell is taken out and picked up.
                ItemDrop.ItemData belt = cell.kind == "utility" && Slots.BeltTier(Slots.At(0, 0)) > 0 ? Slots.At(0, 0) : null;
                // The belt is held afterwards only if TakeOut left it in the player's inventory.
                if (belt != null)
                {
                    Slots.TakeOut(player, belt);
                    if (player.GetInventory().ContainsItem(belt))
                    {
                        AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(gui, new object[] { belt, player.GetInventory(), 1 });
                    }

                    return;
                }

                // The item is unequipped first, then picked up.
                var item = Worn(player, cell);
                var mine = player.GetInventory();
                // With nothing worn, a kept item is taken out and then held with its whole stack.
                if (item == null)
                {
                    var kept = Slots.Kept(player, cell.field);
                    if (kept != null && Slots.TakeKept(player, kept))
                    {
                        AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(gui, new object[] { kept, mine, kept.m_stack });
                    }

                    return;
                }

                player.UnequipItem(item, true);
                Slots.SyncWorn(player);
                // The item is held only if it really came off, is in the inventory and is not
                // hidden by Slots. Otherwise the unequip stands and nothing is held.
                if (mine.ContainsItem(item) && !player.IsItemEquiped(item) && !Slots.IsHidden(item))
                {
                    AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(gui, new object[] { item, mine, item.m_stack });
                }

                return;
            }

            // Set hand cells map their x through Slots.SetX, so they address the slot of the set
            // in question.
            Slots.Ensure(player);
            int x = cell.y == 3 ? Slots.SetX(cell.x) : cell.x;
            // Whether an item is being put into a hand cell of a set, so the set is
            // drawn afterwards.
            bool grab = cell.y == 3 && DragItem(gui) != null && Slots.SetCellHeld(player, x);
            Slots.PrepareSetCell(player, x, cell.y);
            var clicked = Slots.At(x, cell.y);
            if (clicked != null && (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true)))
            {
                // Shift-click takes the item out.
                Slots.TakeOut(player, clicked);
                return;
            }

            // Otherwise the press is handled by the inventory's own handler, on the
            // panel's grid.
            dataGrid.GetType().GetField("m_inventory", BindingFlags.Instance | BindingFlags.Public).SetValue(dataGrid, Slots.Inv);
            onSelected(dataGrid, clicked, new Vector2i(x, cell.y), InventoryGrid.Modifier.Select);
            if (grab)
            {
                // Sets are drawn by index: 0 for x up to 2 and 1 above.
                Slots.DrawSet(player, x > 2 ? 1 : 0);
            }
        }

        /// <summary>
        /// View cells queue an unequip of the belt, the worn item or a kept item, in that order; a
        /// broken kept bag is taken out instead. On storage cells, food and potions are consumed,
        /// the belt row and quivers queue an action, and anything else is taken out.
        /// </summary>
        private static void RightDown(Cell cell)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (cell.view)
            {
                // Right-click on a view cell queues the unequip action.
                if (cell.kind == "utility" && Slots.BeltTier(Slots.At(0, 0)) > 0)
                {
                    Slots.QueueAction(player, Slots.At(0, 0), false);
                    return;
                }

                var item = Worn(player, cell);
                if (item != null)
                {
                    Slots.QueueAction(player, item, false);
                    return;
                }

                var kept = Slots.Kept(player, cell.field);
                if (kept == null)
                {
                    return;
                }

                // A broken bag is taken out instead.
                if (Slots.IsBroken(kept))
                {
                    Slots.TakeKept(player, kept);
                    return;
                }

                // Unlike the worn cases above, a kept item is queued with true.
                Slots.QueueAction(player, kept, true);
                return;
            }

            int x = cell.y == 3 ? Slots.SetX(cell.x) : cell.x;
            Slots.PrepareSetCell(player, x, cell.y);
            var stored = Slots.At(x, cell.y);
            if (stored == null)
            {
                return;
            }

            if (cell.y == 2)
            {
                // Right-click eats or drinks.
                Slots.Consume(player, stored);
                return;
            }

            if (cell.y == 0 || Slots.QuiverTier(stored) > 0)
            {
                Slots.QueueAction(player, stored, false);
                return;
            }

            Slots.TakeOut(player, stored);
        }

        private static ItemDrop.ItemData Worn(Player player, Cell cell)
        {
            return Slots.Worn(player, cell.field);
        }

        /// <summary>
        /// The order matters: the panel must exist before the buttons are styled, Slots.Ensure runs
        /// before any lookup, and the grid's inventory is set again before the cells are read.
        /// </summary>
        private static void Tick(InventoryGui gui)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (root == null)
            {
                Build(gui);
                if (root == null)
                {
                    return;
                }
            }

            StyleButtons(gui);
            Slots.Ensure(player);

            dataGrid.GetType().GetField("m_inventory", BindingFlags.Instance | BindingFlags.Public).SetValue(dataGrid, Slots.Inv);

            // Hiding removes the body; only the column with the food cells stays.
            bool hidden = Hidden;
            // The panel sits 100 units right of the window's width, plus the configured offsets;
            // for a window 600 wide with zero offsets, that is x 700. A positive OffsetY moves it
            // down.
            root.anchoredPosition = new Vector2(gui.m_player.rect.width + 100f + offsetX.Value, -offsetY.Value);

            body.gameObject.SetActive(!hidden);
            column.anchoredPosition = hidden ? Vector2.zero : new Vector2(ColumnX, 0f);
            hideImage.sprite = hidden ? spriteRight : spriteLeft;

            bool open = Open(FoldKey);
            bool accessories = Slots.AccessoryCells > 0;

            // With accessories, the frame's bottom is 220 + 2 * 48.8 + 8 = 325.6; without them it
            // is 220 + 48.8 + 8 = 276.8. Folded rows cut the height to 220.
            float bottom = AeTop + (accessories ? 2 : 1) * BotTile + Pad;
            float height = open ? bottom : AeTop;
            if (!hidden)
            {
                frameRt.sizeDelta = new Vector2(PanelW, height);
                foldRt.anchoredPosition = new Vector2(Pad, -(height + 4f));
                foldImage.sprite = open ? spriteUp : spriteDown;
            }

            // While something is held, the cells that will not take it are tinted red.
            var held = DragItem(gui);
            var anchor = gui.m_playerGrid.m_tooltipAnchor;
            foreach (var cell in cells)
            {
                // While hidden, only the food and potion cells in the column are refreshed.
                if (hidden && (cell.view || cell.y != 2))
                {
                    continue;
                }

                ItemDrop.ItemData item;
                bool active = true;
                bool accepts = true;
                if (cell.view)
                {
                    item = Worn(player, cell);
                    if (item == null)
                    {
                        item = Slots.Kept(player, cell.field);
                    }

                    // A belt at (0,0) takes the utility cell's place, even over a worn utility
                    // item.
                    if (cell.kind == "utility" && Slots.BeltTier(Slots.At(0, 0)) > 0)
                    {
                        item = Slots.At(0, 0);
                    }

                    if (held != null)
                    {
                        accepts = cell.fits(held);
                    }

                    // The backpack cell is only there with a backpack slot.
                    active = cell.field != "backpack" || BackpackSlot.Present;
                }
                else
                {
                    item = cell.y == 3 ? Slots.SetItem(Slots.SetX(cell.x)) : Slots.At(cell.x, cell.y);
                    // Rows 0 and 1 also disappear when folded. Food and hand cells follow only
                    // Slots.Active.
                    active = Slots.Active(cell.x, cell.y) && (cell.y >= 2 || open);
                    if (held != null)
                    {
                        accepts = cell.y == 3 ? Slots.Accepts(Slots.HandCell(Slots.SetX(cell.x), held), 3, held) : Slots.Accepts(cell.x, cell.y, held);
                    }
                }

                cell.go.SetActive(active);
                if (!active)
                {
                    continue;
                }

                if (!cell.view && cell.y < 2)
                {
                    // The accessories fill the first row from its left; the quiver row
                    // moves down one when there are accessories.
                    int row = cell.y == 0 ? 0 : (accessories ? 1 : 0);
                    int col = cell.y == 0 ? cell.x - 1 : cell.x;
                    cell.rt.anchoredPosition = new Vector2(Pad + col * BotTile + 2f, -(AeTop + row * BotTile + 2f));
                }

                // A red tint marks a cell that refuses the held item. Otherwise second-set cells
                // are dimmed and the rest are white.
                cell.back.color = !accepts ? new Color(1f, 0.55f, 0.55f, 0.7f) : (cell.small ? Dim : Color.white);
                var el = cell.el;
                bool ammoRow = !cell.view && cell.y == 1 && cell.x >= 1;
                string kind = cell.kind;
                if (kind == "arrow" && cell.x == 3 && Slots.QuiverTier(Slots.At(0, 1)) == 3)
                {
                    kind = "feather";
                }

                Sprite icon = item != null ? item.GetIcon() : null;
                // An empty hand cell shows the two-handed tool held in the other hand.
                bool twoHandedIcon = false;
                bool burnt = false;
                if (item == null && cell.y == 3)
                {
                    // Finds the other hand of the same set: 3 - x swaps 1 and 2, and 7 - x swaps 3
                    // and 4.
                    var other = Slots.SetItem(Slots.SetX(cell.x > 2 ? 7 - cell.x : 3 - cell.x));
                    if (Slots.TwoHanded(other))
                    {
                        icon = other.GetIcon();
                        twoHandedIcon = true;
                    }
                }

                if (item == null && icon == null)
                {
                    icon = Picture(kind);
                    burnt = true;
                }

                if (el.m_equiped != null)
                {
                    // The equipped marker: worn items, a set's hands, the belt row, and
                    // a quiver in its own cell.
                    if (item == null)
                    {
                        el.m_equiped.enabled = false;
                    }
                    else if (cell.view)
                    {
                        // Items that Slots gives no slot are always marked; the rest are marked
                        // only while the player has them equipped.
                        el.m_equiped.enabled = Slots.SlotOf(item) == null || player.IsItemEquiped(item);
                    }
                    else if (cell.y == 3 && Slots.SetOf(item) >= 0)
                    {
                        el.m_equiped.enabled = true;
                    }
                    else
                    {
                        el.m_equiped.enabled = !cell.small && cell.y < 2
                            && (cell.y == 0 || (cell.x == 0 && Slots.QuiverTier(item) > 0));
                    }
                }

                if (el.m_queued != null)
                {
                    el.m_queued.enabled = item != null && player.IsEquipActionQueued(item);
                }

                el.m_icon.enabled = icon != null;
                if (icon != null)
                {
                    el.m_icon.sprite = icon;
                    // In order: placeholder tint, ghost for the other hand's two-handed item, grey
                    // for the item now held, dim for second-set cells, otherwise white.
                    el.m_icon.color = burnt ? Burnt : twoHandedIcon ? Ghost : (item == held ? UnityEngine.Color.grey : (cell.small ? Dim : Color.white));
                    el.m_icon.rectTransform.localScale = Vector3.one * (burnt ? PictureScale(kind) : 1f);
                }

                // The ammo row always shows a stack against its cap, for example 20 and 50 as
                // "20/50"; other storage cells show a count only above 1. View cells and small
                // cells show none.
                bool stackShown = item != null && !cell.view && !cell.small && (ammoRow || item.m_stack > 1);
                el.m_amount.enabled = stackShown;
                if (stackShown)
                {
                    el.m_amount.text = ammoRow ? item.m_stack + "/" + Slots.Cap(cell.x, cell.y, item) : item.m_stack.ToString();
                }

                if (el.m_durability != null)
                {
                    // The bar appears only while an item that uses durability is below its
                    // maximum, and it is switched only when its state changes.
                    bool worn = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
                    if (el.m_durability.gameObject.activeSelf != worn)
                    {
                        el.m_durability.gameObject.SetActive(worn);
                    }

                    if (worn)
                    {
                        // Flashes red while broken.
                        if (item.m_durability <= 0f)
                        {
                            el.m_durability.SetValue(1f);
                            // Time.time * 10 makes the sine change sign about every 0.31 s, so the
                            // full bar blinks between red and clear.
                            el.m_durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : new Color(0f, 0f, 0f, 0f));
                        }
                        else
                        {
                            el.m_durability.SetValue(item.GetDurabilityPercentage());
                            // The flashing colour is put back.
                            el.m_durability.ResetColor();
                        }
                    }
                }

                // Only the food and potion cells show a key. An empty key text hides the hint, and
                // the text is written only when it changes.
                if (cell.hint != null && !cell.view && cell.y == 2)
                {
                    string key = Slots.KeyText(cell.x, cell.y);
                    cell.hint.enabled = key.Length > 0;
                    if (cell.hint.text != key)
                    {
                        cell.hint.text = key;
                    }
                }

                // The tooltip is an item's or an empty cell's own description, and is rebuilt
                // only when the cell changes.
                int stack = item != null ? item.m_stack : 0;
                int dur = item != null && item.m_shared.m_useDurability ? Mathf.RoundToInt(item.GetDurabilityPercentage() * 100f) : 0;
                if (item != null)
                {
                    if (item != cell.lastItem || stack != cell.lastStack || dur != cell.lastDur)
                    {
                        cell.lastItem = item;
                        cell.lastStack = stack;
                        cell.lastDur = dur;
                        cell.lastTip = null;
                        cell.el.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1), anchor, default(Vector2));
                    }
                }
                else
                {
                    cell.lastItem = null;
                    cell.lastStack = 0;
                    cell.lastDur = 0;
                    string title, text;
                    EmptyTip(cell, out title, out text);
                    if (cell.lastTip != title + text)
                    {
                        cell.lastTip = title + text;
                        cell.el.m_tooltip.Set(title, text, anchor, default(Vector2));
                    }
                }
            }
        }

        // Updates the panel after the inventory window's own update, while it is visible.
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        internal static class UpdatePatch
        {
            private static bool failed;

            /// <summary>
            /// Runs after Update even when Update threw, and returns __exception unchanged so the
            /// game's own error still propagates. Panel errors are swallowed, and because failed is
            /// never reset, only the first one is logged.
            /// </summary>
            private static Exception Finalizer(InventoryGui __instance, Exception __exception)
            {
                if (InventoryGui.IsVisible())
                {
                    try
                    {
                        Tick(__instance);
                    }
                    catch (Exception e)
                    {
                        if (!failed)
                        {
                            failed = true;
                            AdvancedEquipmentPlugin.Log.LogError("Advanced Equipment panel: " + e);
                        }
                    }
                }

                return __exception;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
        internal static class DestroyPatch
        {
            /// <summary>
            /// The panel's objects are children of the window and are destroyed with it. Clearing
            /// the references makes the next visible Update build a fresh panel, and its buttons
            /// are restyled because styled is false.
            /// </summary>
            private static void Postfix()
            {
                // The panel goes with the window; only the references are forgotten.
                root = body = column = frameRt = null;
                foldRt = null;
                foldImage = null;
                hideImage = null;
                dataGrid = null;
                cells.Clear();
                ourButtons.Clear();
                styled = false;
                onSelected = null;
            }
        }
    }
}
