/*
 * Keeps a HUD block of six cells in step with this mod's slots on every call to Tick. Build copies
 * the game's first food cell once per slot under the health panel, keeps each copy's icon, count
 * text and transform, and adds a key label from Slots.KeyText. Tick reads Slots.At(index, 2) for
 * every cell and hides the whole block when no cell holds an item. It then calls Place, which
 * moves the cells sideways only when their left edge has changed. All arrays are indexed by cell,
 * and shown caches the last count written so the text changes only when the stack does.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AdvancedEquipment;

// Two rows of three cells right of the HUD health bar, showing this mod's extra slots with their keys. Every cell is a
// copy of a food icon, so the frame and its look are the game's own.
internal static class QuickBar
{
    /// <summary>
    /// Cell is the cell size and Step the distance between cell centres, leaving one pixel between
    /// cells; BarRight and BarBottom mark where the first column and the lower row begin inside the
    /// health panel.
    /// </summary>
    private const float Cell = 45f, Step = 46f, BarRight = 82.5f, BarBottom = 37.8f;
    private static ConfigEntry<bool> enabled = null!;
    private static ConfigEntry<float> offsetX = null!, offsetY = null!;

    private static readonly Image[] icons = new Image[Slots.W];
    private static readonly TMP_Text[] counts = new TMP_Text[Slots.W];
    private static readonly int[] shown = new int[Slots.W];
    private static readonly RectTransform[] cells = new RectTransform[Slots.W];
    private static GameObject? root;
    /// <summary>
    /// Stays NaN until Place first runs after a Build, so the first placement is always applied.
    /// </summary>
    private static float lastLeft = float.NaN;

    internal static void Init(ConfigFile config)
    {
        enabled = config.Bind("Hud", "Quick bar", true, "Shows the food and potion cells (with their keys) on the HUD, right of the health bar.");
        offsetX = config.Bind("Hud", "Quick bar gap", 8f, "The gap (pixels) between the health bar and the cells.");
        offsetY = config.Bind("Hud", "Quick bar lift", 0f, "Moves the cells up (pixels); 0 = the lower row starts at the foot of the red bar.");
    }
    internal static void Tick(Player player)
    {
        // When the bar is off or there is no slot inventory, an existing block is hidden and Tick
        // does nothing else.
        if (!enabled.Value || Slots.Inv == null) { if (root != null) { root.SetActive(false); } return; }
        // Build runs once; while the HUD is not ready it returns false and is tried again on the
        // next tick.
        if (root == null && !Build()) return;
        var any = false;
        for (var index = 0; index < Slots.W; index++) { if (Slots.At(index, 2) != null) { any = true; } }
        if (root.activeSelf != any) { root.SetActive(any); }
        if (!any) return;
        Place();
        for (var index = 0; index < Slots.W; index++)
        {
            var item = Slots.At(index, 2);
            icons[index].gameObject.SetActive(item != null);
            counts[index].gameObject.SetActive(item != null);
            // A value of -1 marks an empty cell, so the next item to appear always writes its
            // count.
            if (item == null) { shown[index] = -1; continue; }
            icons[index].sprite = item.GetIcon();
            if (shown[index] != item.m_stack) { shown[index] = item.m_stack; counts[index].text = item.m_stack.ToString(); }
        }
    }

    // The cells start right of the guardian power panel and its texts while those are shown, else right of the bar.
    private static void Place()
    {
        var hud = Hud.instance;
        var rootRect = root != null ? (RectTransform)root.transform : null;
        if (hud == null || rootRect == null) return;
        var left = BarRight + offsetX.Value;
        var powerPanel = hud.m_gpRoot;
        if (powerPanel != null && powerPanel.gameObject.activeInHierarchy)
        {
            var corners = new Vector3[4];
            powerPanel.GetWorldCorners(corners);
            var right = float.MinValue;
            // Corners are converted into the block's local space and measured from its left edge,
            // which is the same scale as the cells' anchoredPosition, so right becomes the
            // panel's rightmost point.
            foreach (var corner in corners) { right = Mathf.Max(right, rootRect.transform.InverseTransformPoint(corner).x - rootRect.rect.xMin); }
            foreach (var text in new[] { hud.m_gpName, hud.m_gpCooldown })
            {
                if (text == null || !text.gameObject.activeInHierarchy) continue;
                var textRect = text.rectTransform;
                var textCorners = new Vector3[4];
                textRect.GetWorldCorners(textCorners);
                // For each visible text, the centre of its rect plus half its preferred width is
                // used, so text wider than its rect still pushes the cells to the right.
                var center = (rootRect.transform.InverseTransformPoint(textCorners[0]).x + rootRect.transform.InverseTransformPoint(textCorners[2]).x) * 0.5f - rootRect.rect.xMin;
                var half = Mathf.Max(text.preferredWidth, 0f) * 0.5f;
                right = Mathf.Max(right, center + half);
            }
            // The gap is added after the panel as well, and the cells never move left of the
            // default edge.
            left = Mathf.Max(left, right + offsetX.Value);
        }
        // Shifts under half a pixel are ignored, so the cells are not moved on every frame.
        if (!float.IsNaN(lastLeft) && Mathf.Abs(left - lastLeft) < 0.5f) return;
        lastLeft = left;
        for (var index = 0; index < Slots.W; index++)
        {
            // Only x changes here and the row heights set by Build stay; with the default gap,
            // left is 82.5 + 8 = 90.5, so index 4 (column 1) lands at 90.5 + 22.5 + 46 = 159.
            if (cells[index] != null) { cells[index].anchoredPosition = new Vector2(left + Cell * 0.5f + index % 3 * Step, cells[index].anchoredPosition.y); }
        }
    }

    private static bool Build()
    {
        var hud = Hud.instance;
        if (hud == null || hud.m_healthPanel == null || hud.m_foodIcons == null || hud.m_foodIcons.Length == 0 || hud.m_foodIcons[0] == null || hud.m_foodTime == null || hud.m_foodTime.Length == 0) return false;
        var template = hud.m_foodIcons[0].transform.parent;
        var healthPanel = hud.m_healthPanel;
        root = new GameObject("AE_QuickBar", typeof(RectTransform));
        // The block stretches over the whole health panel, so cell positions are measured from the
        // panel's bottom-left corner.
        root.transform.SetParent(healthPanel, false);
        var rootRect = (RectTransform)root.transform;
        lastLeft = float.NaN;
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        rootRect.offsetMin = rootRect.offsetMax = Vector2.zero;
        for (var index = 0; index < Slots.W; index++)
        {
            var cell = Object.Instantiate(template.gameObject, root.transform, false);
            cell.name = "AE_cell" + index;
            cell.SetActive(true);
            var cellRect = (RectTransform)cell.transform;
            cellRect.anchorMin = cellRect.anchorMax = Vector2.zero;
            cellRect.pivot = new Vector2(0.5f, 0.5f);
            cellRect.sizeDelta = new Vector2(Cell, Cell);
            cells[index] = cellRect;
            // Indexes 0 to 2 form the upper row, raised by one Step, and 3 to 5 form the lower
            // row: with default settings cell 0 sits at 113, 106.3 and cell 3 at 113, 60.3.
            cellRect.anchoredPosition = new Vector2(BarRight + offsetX.Value + Cell * 0.5f + index % 3 * Step, BarBottom + Cell * 0.5f + (index < 3 ? Step : 0f) + offsetY.Value);
            // The icon and count are found in the copy by the names of the first food icon and the
            // first food timer.
            icons[index] = cell.transform.Find(hud.m_foodIcons[0].name).GetComponent<Image>();
            var count = cell.transform.Find(hud.m_foodTime[0].name).GetComponent<TMP_Text>();
            counts[index] = count;
            icons[index].color = Color.white;
            count.color = Color.white;
            // The key label is a copy of the count text, so it uses the same font, and it is
            // pinned to the cell's top-left corner.
            var key = Object.Instantiate(count.gameObject, cell.transform, false);
            key.name = "AE_key";
            key.SetActive(true);
            var keyRect = (RectTransform)key.transform;
            keyRect.pivot = new Vector2(0f, 1f);
            keyRect.anchorMin = keyRect.anchorMax = new Vector2(0f, 1f);
            keyRect.anchoredPosition = new Vector2(2f, -1f);
            keyRect.sizeDelta = new Vector2(41f, 18f);
            var keyText = key.GetComponent<TMP_Text>();
            keyText.text = Slots.KeyText(index, 2);
            keyText.color = Color.white;
            keyText.alignment = TextAlignmentOptions.TopLeft;
            keyText.enableAutoSizing = false;
            keyText.textWrappingMode = TextWrappingModes.NoWrap;
            keyText.overflowMode = TextOverflowModes.Overflow;
            var keySpace = 41f;
            var timerSize = count.fontSize;
            keyText.fontSize = timerSize;
            var keyWidth = keyText.GetPreferredValues(keyText.text).x;
            // The key font only ever shrinks, to fit 41 pixels, and is rounded down to a tenth: a
            // 50-pixel key at size 20 becomes 20 × 41 / 50 = 16.4.
            if (keyWidth > keySpace) { keyText.fontSize = Mathf.Floor(timerSize * keySpace / keyWidth * 10f) / 10f; }
            shown[index] = -1;
        }
        AdvancedEquipmentPlugin.Log.LogInfo("Advanced Equipment quick bar: cells copied from " + template.name + " (" + template.GetComponent<Image>().color + "), timer " + hud.m_foodTime[0].font.name + " " + hud.m_foodTime[0].fontSize);
        return true;
    }
}
