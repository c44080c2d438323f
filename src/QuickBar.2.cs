/*
 * Draws a HUD quick bar of six cells showing the items in row 2 of Slots, as a child of the health
 * panel. Tick does the work: it hides the bar while the feature is off or Slots.Inv is null,
 * builds it lazily through Build, hides it while all six slots are empty, and otherwise calls
 * Place and refreshes each icon and count. Build clones the HUD's first food cell six times and
 * fills the static arrays, which are indexed 0 to 5 by slot. Place shifts the cells sideways so
 * they clear the live m_gpRoot row and its texts, using lastLeft to skip moves under half a pixel.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TMPro;

namespace AdvancedEquipment
{
    // HUD quick bar: six cells beside the health bar, with their keys, drawn as a
    // child of the health bar.
    internal static class QuickBar
    {
        private const float Cell = 45f;
        /// <summary>
        /// The spacing between cell centres: a 45-pixel cell plus a one-pixel gap.
        /// </summary>
        private const float Step = 46f;
        private const float BarRight = 82.5f;
        private const float BarBottom = 37.8f;
        private static readonly Image[] icons = new Image[6];
        private static readonly TMP_Text[] counts = new TMP_Text[6];
        /// <summary>
        /// The last stack count written to each count text, or -1 for an empty cell, so the text is
        /// only rebuilt when a stack changes.
        /// </summary>
        private static readonly int[] shown = new int[6];
        private static readonly RectTransform[] cells = new RectTransform[6];
        /// <summary>
        /// NaN until the first placement after a Build, so the first Place always moves the cells.
        /// </summary>
        private static float lastLeft = float.NaN;
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> offsetX;
        private static ConfigEntry<float> offsetY;
        private static GameObject root;

        internal static void Init(ConfigFile config)
        {
            enabled = config.Bind("Hud", "Quick bar", true,
                "Shows the food and potion cells (with their keys) on the HUD, right of the health bar.");
            offsetX = config.Bind("Hud", "Quick bar gap", 8f, "The gap (pixels) between the health bar and the cells.");
            offsetY = config.Bind("Hud", "Quick bar lift", 0f, "Moves the cells up (pixels); 0 = the lower row starts at the foot of the red bar.");
        }

        internal static void Tick(Player player)
        {
            // When disabled, the existing root is only hidden, not destroyed, so re-enabling
            // reuses it without a rebuild.
            if (!enabled.Value || Slots.Inv == null) { if (root != null) root.SetActive(false); return; }
            // Build returns false while the HUD is not ready and creates nothing, so the next Tick
            // simply tries again.
            if (root == null && !Build()) return;
            bool any = false;
            for (int i = 0; i < 6; i++) if (Slots.At(i, 2) != null) any = true;
            if (root.activeSelf != any) root.SetActive(any);
            if (!any) return;
            Place();
            for (int i = 0; i < 6; i++)
            {
                ItemDrop.ItemData item = Slots.At(i, 2);
                icons[i].gameObject.SetActive(item != null); counts[i].gameObject.SetActive(item != null);
                // Resetting to -1 forces the count to be written again when the next item arrives,
                // even if its stack equals the old one.
                if (item == null) { shown[i] = -1; continue; }
                icons[i].sprite = item.GetIcon();
                if (shown[i] != item.m_stack) { shown[i] = item.m_stack; counts[i].text = item.m_stack.ToString(); }
            }
        }

        // The gpRoot row, the name, the cooldown keyword and the number can sit past the
        // 82.5 the cells assume; measuring the live bar keeps them visible.
        private static void Place()
        {
            Hud h = Hud.instance;
            RectTransform container = root != null ? root.transform as RectTransform : null;
            if (h == null || container == null) return;
            // The default left edge; with the default gap of 8 it is 90.5.
            float left = 82.5f + offsetX.Value;
            RectTransform row = h.m_gpRoot;
            if (row != null && row.gameObject.activeInHierarchy)
            {
                Vector3[] c = new Vector3[4];
                row.GetWorldCorners(c);
                float right = float.MinValue;
                // World corners are turned into the container's local space and measured from its
                // left edge (xMin), because the cells are anchored at the bottom-left.
                foreach (Vector3 w in c) right = Mathf.Max(right, container.InverseTransformPoint(w).x - container.rect.xMin);
                foreach (TMP_Text t in new[] { h.m_gpName, h.m_gpCooldown })
                {
                    if (t == null || !t.gameObject.activeInHierarchy) continue;
                    RectTransform r = t.rectTransform;
                    Vector3[] cc = new Vector3[4];
                    r.GetWorldCorners(cc);
                    // The text's centre comes from its bottom-left and top-right corners, then
                    // half the preferred width is added, since the text can run past its rect;
                    // with a centre of 100 and a preferred width of 60, the right edge is 130.
                    float centre = (container.InverseTransformPoint(cc[0]).x + container.InverseTransformPoint(cc[2]).x) * .5f - container.rect.xMin;
                    float e = Mathf.Max(t.preferredWidth, 0f) * .5f;
                    right = Mathf.Max(right, centre + e);
                }
                // The cells never move left of the default; with a right edge of 130 and a gap of
                // 8, left becomes 138.
                left = Mathf.Max(left, right + offsetX.Value);
            }
            // Shifts under half a pixel are ignored, so positions are not rewritten every call; a
            // NaN lastLeft always falls through.
            if (!float.IsNaN(lastLeft) && Mathf.Abs(left - lastLeft) < .5f) return;
            lastLeft = left;
            // The pivot is centred, so x is left plus half a cell plus 46 per column; i % 3 gives
            // the same three columns for both rows, e.g. with left at 90.5 the centres are 113,
            // 159 and 205. Only x changes, and y keeps the row set in Build.
            for (int i = 0; i < 6; i++) if (cells[i] != null) cells[i].anchoredPosition = new Vector2(left + 22.5f + (i % 3) * Step, cells[i].anchoredPosition.y);
        }

        private static bool Build()
        {
            Hud hud = Hud.instance;
            // Any missing HUD piece returns false before root is created, so a later Tick can
            // retry from scratch.
            if (hud == null || hud.m_healthPanel == null || hud.m_foodIcons == null || hud.m_foodIcons.Length == 0 || hud.m_foodIcons[0] == null || hud.m_foodTime == null || hud.m_foodTime.Length == 0) { return false; }
            // The parent of the first food icon is cloned, so each cell carries the food cell's
            // frame, icon and timer text.
            Transform source = hud.m_foodIcons[0].transform.parent; RectTransform bar = hud.m_healthPanel;
            root = new GameObject("AE_QuickBar", typeof(RectTransform));
            root.transform.SetParent(bar, false);
            RectTransform rb = (RectTransform)root.transform;
            // Cleared so the first Place after a rebuild moves the new cells.
            lastLeft = float.NaN;
            rb.anchorMin = Vector2.zero;
            rb.anchorMax = Vector2.one;
            // Zero offsets with full anchors make root fill the health panel exactly.
            rb.offsetMin = rb.offsetMax = Vector2.zero;
            for (int i = 0; i < 6; i++)
            {
                GameObject cell = Object.Instantiate(source.gameObject, root.transform, false);
                cell.name = "AE_cell" + i;
                cell.SetActive(true);
                RectTransform r = (RectTransform)cell.transform;
                r.anchorMin = r.anchorMax = Vector2.zero;
                r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(Cell, Cell);
                cells[i] = r;
                // Cells 0 to 2 sit one step higher than cells 3 to 5; with gap 8 and lift 0, cell
                // 0 is at (113, 106.3) and cell 3 at (113, 60.3).
                r.anchoredPosition = new Vector2(82.5f + offsetX.Value + 22.5f + (i % 3) * Step, 60.3f + (i < 3 ? Step : 0f) + offsetY.Value);
                // The icon and the count are found by the names of the HUD's own food icon and
                // timer children, which the clone keeps.
                icons[i] = cell.transform.Find(hud.m_foodIcons[0].name).GetComponent<Image>();
                TMP_Text count = cell.transform.Find(hud.m_foodTime[0].name).GetComponent<TMP_Text>();
                counts[i] = count;
                icons[i].color = Color.white; count.color = Color.white;
                // The key label is cloned from the count so it shares its font, then pinned to the
                // cell's top-left corner in a 41 by 18 box.
                GameObject key = Object.Instantiate(count.gameObject, cell.transform, false);
                key.name = "AE_key"; key.SetActive(true);
                RectTransform kr = (RectTransform)key.transform;
                kr.pivot = new Vector2(0, 1); kr.anchorMin = kr.anchorMax = new Vector2(0, 1);
                kr.anchoredPosition = new Vector2(2, -1); kr.sizeDelta = new Vector2(41, 18);
                TMP_Text t = key.GetComponent<TMP_Text>();
                t.text = Slots.KeyText(i, 2);
                t.color = Color.white;
                t.alignment = TextAlignmentOptions.TopLeft;
                t.enableAutoSizing = false;
                t.textWrappingMode = TextWrappingModes.NoWrap;
                t.overflowMode = TextOverflowModes.Overflow;
                float w = 41f;
                float fs = count.fontSize;
                t.fontSize = fs;
                float glyphs = t.GetPreferredValues(t.text).x;
                // A label wider than 41 pixels is scaled down to fit, rounded down to one decimal;
                // with font size 16 and a width of 50, 16 * 41 / 50 = 13.12 gives 13.1.
                if (glyphs > w) t.fontSize = Mathf.Floor(fs * w / glyphs * 10f) / 10f;
                shown[i] = -1;
            }
            AdvancedEquipmentPlugin.Log.LogInfo("Advanced Equipment quick bar: cells copied from " + source.name + " (" + source.GetComponent<Image>().color + "), timer " + hud.m_foodTime[0].font.name + " " + hud.m_foodTime[0].fontSize);
            return true;
        }
    }
}
