// Stand-in for the game's inventory window and HUD (InventoryGui, InventoryGrid, their elements and
// input handlers, tooltips, bars, Hud), written for this project's tests and example from the
// plug-in's calls. Each builds its own plain UI objects in Awake.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds the inventory window and HUD from plain UI objects in Awake; while the window is open the
/// player's grid is redrawn each frame, and a press on a slot either picks up the item there or
/// puts the held item down through InventoryGrid.DropItem.
/// </summary>
public class UIGroupHandler : MonoBehaviour
{
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";

    /// <summary>
    /// Only the topic is kept; the text and anchor are dropped, whereas the game's tooltip stores
    /// them for display.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
    }
}

public class GuiBar : MonoBehaviour
{
    /// <summary>
    /// These bar methods do nothing in this stub, unlike the game's GuiBar, which resizes and
    /// colours its bar.
    /// </summary>
    public void SetValue(float value) { }
    public void SetColor(Color color) { }
    public void ResetColor() { }
}

// Presses on a UI element, handed on to whoever set the callbacks.
public class UIInputHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IPointerEnterHandler
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onLeftUp;
    public Action<UIInputHandler> m_onRightDown;
    public Action<UIInputHandler> m_onPointerEnter;

    /// <summary>
    /// Only presses reach a callback here, and a middle press reaches none; the left click, left up
    /// and pointer enter callbacks are never invoked, unlike the game's handler, which calls them
    /// on those events.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right) m_onRightDown?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
    }
}

/// <summary>
/// The drag callbacks are held but never called in this stub, unlike the game's handler, which
/// calls them as a drag begins, ends or is released.
/// </summary>
public class UIDragHandler : MonoBehaviour
{
    public Action<UIDragHandler> m_onBeginDrag;
    public Action<UIDragHandler> m_onEndDrag;
    public Action<UIDragHandler> m_onReleasedOn;
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public Image m_noteleport;
    public Image m_food;
    public Image m_dropFocus;
    public GameObject m_selected;
    public GuiBar m_durability;
    public UITooltip m_tooltip;
    public Vector2i m_pos;

    public void Initialize(int x, int y)
    {
        m_pos = new Vector2i(x, y);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select
    }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public UIGroupHandler m_uiGroup;
    public RectTransform m_tooltipAnchor;
    public Inventory m_inventory;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private const float Pitch = 70f;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // Lays out one element per slot, then shows each item of the inventory in its element.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        int count = width * m_inventory.GetHeight();
        while (m_elements.Count < count)
        {
            int index = m_elements.Count;
            var go = Instantiate(m_elementPrefab, m_gridRoot != null ? m_gridRoot : transform, false);
            go.SetActive(true);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(index % width * Pitch, -(index / width) * Pitch);
            var element = go.GetComponent<InventoryElement>();
            element.Initialize(index % width, index / width);
            var pos = new Vector2i(index % width, index / width);
            var input = go.GetComponent<UIInputHandler>();
            input.m_onLeftDown = h => m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Modifier.Select);
            m_elements.Add(element);
        }
        foreach (var element in m_elements)
        {
            element.m_icon.enabled = false;
            element.m_amount.enabled = false;
            element.m_equiped.enabled = false;
        }
        foreach (var item in m_inventory.GetAllItems())
        {
            var element = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = item == dragItem ? Color.grey : Color.white;
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            element.m_equiped.enabled = player != null && item.m_equipped;
            element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
        }
    }

    private InventoryElement GetElement(int x, int y, int width) => m_elements[y * width + x];

    // Puts a held item down at pos: onto its own kind, into an empty slot, or in exchange for
    // another item when the whole stack is held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item) return true;
        if (there != null && (there.m_shared.m_name != item.m_shared.m_name || there.m_shared.m_maxStackSize == 1) && item.m_stack == amount)
        {
            var from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            m_inventory.RemoveItem(there);
            bool placed = m_inventory.AddItem(item, pos);
            if (placed && fromInventory.AddItem(there, from)) return true;
            if (placed) m_inventory.RemoveItem(item);
            fromInventory.AddItem(item, from);
            m_inventory.AddItem(there, pos);
            return false;
        }
        int before = item.m_stack;
        m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        return item.m_stack != before || !fromInventory.ContainsItem(item);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        ((RectTransform)transform).sizeDelta = new Vector2(1920f, 1080f);
        m_player = Rect("Player", transform, new Vector2(600f, 330f));
        var bkg = Rect("Bkg", m_player, Vector2.zero);
        bkg.anchorMin = Vector2.zero;
        bkg.anchorMax = Vector2.one;
        bkg.gameObject.AddComponent<Image>();
        var gridObject = Rect("PlayerGrid", m_player, new Vector2(560f, 280f)).gameObject;
        m_playerGrid = gridObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_uiGroup = gridObject.AddComponent<UIGroupHandler>();
        m_playerGrid.m_tooltipAnchor = Rect("TooltipAnchor", m_player, Vector2.zero);
        m_playerGrid.m_elementPrefab = ElementPrefab();
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_player.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 size)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        return rect;
    }

    // The slot element the grids copy: a back image with the icon, texts and marks as children.
    private GameObject ElementPrefab()
    {
        // Active, as a prefab asset is, but under an inactive holder that keeps it out of the scene.
        var holder = new GameObject("Prefabs", typeof(RectTransform));
        holder.SetActive(false);
        holder.transform.SetParent(transform, false);
        var prefab = new GameObject("InventoryElement", typeof(RectTransform));
        prefab.transform.SetParent(holder.transform, false);
        ((RectTransform)prefab.transform).sizeDelta = new Vector2(64f, 64f);
        prefab.AddComponent<Image>();
        var element = prefab.AddComponent<InventoryElement>();
        prefab.AddComponent<UIInputHandler>();
        prefab.AddComponent<UIDragHandler>();
        element.m_icon = Rect("icon", prefab.transform, new Vector2(56f, 56f)).gameObject.AddComponent<Image>();
        element.m_amount = Text("amount", prefab.transform);
        element.m_quality = Text("quality", prefab.transform);
        element.m_equiped = Rect("equiped", prefab.transform, new Vector2(64f, 64f)).gameObject.AddComponent<Image>();
        element.m_queued = Rect("queued", prefab.transform, new Vector2(64f, 64f)).gameObject.AddComponent<Image>();
        element.m_noteleport = Rect("noteleport", prefab.transform, new Vector2(20f, 20f)).gameObject.AddComponent<Image>();
        element.m_food = Rect("foodicon", prefab.transform, new Vector2(20f, 20f)).gameObject.AddComponent<Image>();
        element.m_dropFocus = Rect("dropfocus", prefab.transform, new Vector2(64f, 64f)).gameObject.AddComponent<Image>();
        element.m_selected = Rect("selected", prefab.transform, new Vector2(64f, 64f)).gameObject;
        element.m_durability = Rect("durability", prefab.transform, new Vector2(56f, 4f)).gameObject.AddComponent<GuiBar>();
        element.m_tooltip = prefab.AddComponent<UITooltip>();
        Text("binding", prefab.transform);
        return prefab;
    }

    private static TMP_Text Text(string name, Transform parent)
    {
        var text = Rect(name, parent, new Vector2(60f, 20f)).gameObject.AddComponent<TextMeshProUGUI>();
        text.fontSize = 16f;
        return text;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container = null)
    {
        m_visible = true;
        m_currentContainer = container;
        m_player.gameObject.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
        m_player.gameObject.SetActive(false);
    }

    // While open, the player's grid follows the inventory every frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    // A press on a slot: puts the held item down there, or picks up what lies there.
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (m_dragItem != null)
        {
            if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem) && grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos))
            {
                SetupDragItem(null, null, 1);
            }
            return;
        }
        if (item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public RectTransform m_rootObject;
    public RectTransform m_healthPanel;
    public Image[] m_foodIcons;
    public TMP_Text[] m_foodTime;
    public RectTransform m_gpRoot;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;

    // A 1920 x 1080 screen: the health panel at the lower left, three food cells above it, and the
    // guardian power panel (hidden until a power is chosen) at its right.
    private void Awake()
    {
        instance = this;
        m_rootObject = (RectTransform)transform;
        m_rootObject.sizeDelta = new Vector2(1920f, 1080f);
        m_healthPanel = Rect("HealthPanel", m_rootObject, new Vector2(0f, 0f), new Vector2(120f, 120f), new Vector2(90f, 90f));
        m_foodIcons = new Image[3];
        m_foodTime = new TMP_Text[3];
        var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = "Valheim-AveriaSerifLibre";
        for (int i = 0; i < 3; i++)
        {
            var cell = Rect("food" + i, m_healthPanel, new Vector2(0f, 0f), new Vector2(36f, 36f), new Vector2(20f + i * 40f, 140f));
            cell.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            m_foodIcons[i] = Rect("foodicon" + i, cell, new Vector2(0.5f, 0.5f), new Vector2(32f, 32f), Vector2.zero).gameObject.AddComponent<Image>();
            var time = Rect("foodtime" + i, cell, new Vector2(0.5f, 0f), new Vector2(36f, 14f), Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
            time.font = font;
            time.fontSize = 14f;
            m_foodTime[i] = time;
        }
        m_gpRoot = Rect("GuardianPower", m_rootObject, new Vector2(0f, 0f), new Vector2(80f, 80f), new Vector2(190f, 60f));
        m_gpName = Rect("Name", m_gpRoot, new Vector2(0.5f, 0f), new Vector2(80f, 20f), new Vector2(0f, -10f)).gameObject.AddComponent<TextMeshProUGUI>();
        m_gpCooldown = Rect("Cooldown", m_gpRoot, new Vector2(0.5f, 0f), new Vector2(80f, 20f), new Vector2(0f, -30f)).gameObject.AddComponent<TextMeshProUGUI>();
        m_gpName.fontSize = m_gpCooldown.fontSize = 16f;
        m_gpRoot.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 size, Vector2 position)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = anchor;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    // The guardian power panel shows the chosen power's name and cooldown.
    public void SetGuardianPower(string name, string cooldown)
    {
        m_gpName.text = name;
        m_gpCooldown.text = cooldown;
        m_gpRoot.gameObject.SetActive(!string.IsNullOrEmpty(name));
    }
}
