// Stand-in for the game's InventoryGui: the inventory screen (Tab) with the player grid, an open container's grid
// and Stack All, the item on the cursor, the split dialog, and the crafting panel with its requirement elements,
// Craft and Repair buttons. Clicks pick up, put down, swap, split, move and drop items as the game does.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player, m_container;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_playerName;
    public Button m_repairButton;
    public GameObject m_splitPanel;
    public Transform[] m_recipeRequirementList = new Transform[4];
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    internal Recipe m_craftRecipe;
    GameObject m_root;
    ItemDrop.ItemData m_splitItem;
    Inventory m_splitInventory;
    bool m_visible;
    int m_hiddenFrames = 9;

    void Awake()
    {
        instance = this;
        m_root = Hud.Part(transform, "Inventory", new Vector2(.5f, .5f), Vector2.zero, new Vector2(1600, 1000)).gameObject;
        var tooltip = Hud.Part(m_root.transform, "InventoryTooltip", Vector2.zero, Vector2.zero, new Vector2(300, 200), typeof(Image)).gameObject;
        Hud.Part(tooltip.transform, "Text", new Vector2(.5f, .5f), Vector2.zero, new Vector2(280, 180), typeof(TextMeshProUGUI));
        tooltip.SetActive(false);
        var element = Hud.Part(m_root.transform, "element", new Vector2(0, 1), Vector2.zero, new Vector2(64, 64), typeof(Image), typeof(InventoryGrid.Element), typeof(UITooltip)).GetComponent<InventoryGrid.Element>();
        element.m_icon = Hud.Part(element.transform, "icon", new Vector2(.5f, .5f), Vector2.zero, new Vector2(56, 56), typeof(Image)).GetComponent<Image>();
        element.m_amount = Hud.Part(element.transform, "amount", new Vector2(1, 0), Vector2.zero, new Vector2(60, 20), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        Hud.Part(element.transform, "binding", new Vector2(0, 1), Vector2.zero, new Vector2(60, 16), typeof(TextMeshProUGUI));
        element.m_equiped = Hud.Part(element.transform, "equiped", Vector2.zero, Vector2.zero, new Vector2(64, 64), typeof(Image)).GetComponent<Image>();
        element.m_noteleport = Hud.Part(element.transform, "noteleport", Vector2.one, Vector2.zero, new Vector2(20, 20), typeof(Image)).GetComponent<Image>();
        element.m_tooltip = element.GetComponent<UITooltip>();
        element.m_tooltip.m_tooltipPrefab = tooltip;
        element.gameObject.SetActive(false);

        m_player = Hud.Part(m_root.transform, "Player", new Vector2(0, 1), new Vector2(100, -100), new Vector2(576, 436), typeof(Image));
        m_playerName = Hud.Part(m_player, "Name", new Vector2(0, 0), new Vector2(8, -24), new Vector2(300, 24), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_playerGrid = Grid(m_player, "PlayerGrid", element.gameObject);
        m_container = Hud.Part(m_root.transform, "Container", new Vector2(0, 0), new Vector2(100, 40), new Vector2(576, 436), typeof(Image));
        m_containerGrid = Grid(m_container, "ContainerGrid", element.gameObject);
        Button(m_container, "StackAll", new Vector2(1, 1), OnStackAll);
        m_container.gameObject.SetActive(false);

        var crafting = Hud.Part(m_root.transform, "Crafting", Vector2.one, new Vector2(-100, -100), new Vector2(500, 400), typeof(Image));
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var requirement = Hud.Part(crafting, "Requirement" + i, new Vector2(0, 0), new Vector2(10 + i * 120, 70), new Vector2(110, 90), typeof(Image));
            Hud.Part(requirement, "res_name", new Vector2(.5f, 1), Vector2.zero, new Vector2(110, 24), typeof(TextMeshProUGUI));
            Hud.Part(requirement, "res_amount", new Vector2(.5f, 0), Vector2.zero, new Vector2(50, 24), typeof(TextMeshProUGUI));
            requirement.gameObject.SetActive(false);
            m_recipeRequirementList[i] = requirement;
        }
        Button(crafting, "Craft", new Vector2(1, 0), OnCraftPressed);
        // The Repair button gets no click listener in this stub, so pressing it does nothing. In
        // the game, it repairs worn items at a nearby crafting station.
        m_repairButton = Button(crafting, "Repair", new Vector2(0, 1), null);
        m_repairButton.gameObject.AddComponent<UITooltip>().Set("", "$inventory_repairbutton");
        m_repairButton.GetComponent<UITooltip>().m_tooltipPrefab = tooltip;

        m_splitPanel = Hud.Part(m_root.transform, "SplitPanel", new Vector2(.5f, .5f), Vector2.zero, new Vector2(400, 200), typeof(Image)).gameObject;
        m_splitPanel.SetActive(false);
        m_root.SetActive(false);
    }

    InventoryGrid Grid(RectTransform panel, string name, GameObject elementPrefab)
    {
        var grid = Hud.Part(panel, name, new Vector2(0, 1), new Vector2(8, -8), Vector2.zero, typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        grid.m_gridRoot = (RectTransform)grid.transform;
        grid.m_elementPrefab = elementPrefab;
        grid.m_onSelected = OnSelectedItem;
        grid.m_onRightClick = OnRightClickItem;
        return grid;
    }

    static Button Button(Transform parent, string name, Vector2 corner, UnityEngine.Events.UnityAction action)
    {
        var button = Hud.Part(parent, name, corner, Vector2.zero, new Vector2(120, 36), typeof(Image), typeof(Button)).GetComponent<Button>();
        Hud.Part(button.transform, "Text", new Vector2(.5f, .5f), Vector2.zero, new Vector2(110, 30), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = name;
        if (action != null) button.onClick.AddListener(action);
        return button;
    }

    public static bool IsVisible() => instance && instance.m_hiddenFrames < 1;

    void Update()
    {
        var player = Player.m_localPlayer;
        m_hiddenFrames = m_visible ? 0 : m_hiddenFrames + 1;
        if (player == null || player.IsDead() || player.IsTeleporting()) { Hide(); return; }
        if (!m_visible)
        {
            if (ZInput.GetButtonDown("Inventory") && player.TakeInput()) Show(null);
            return;
        }
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape)) { Hide(); return; }
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateCraftingPanel();
    }

    public void Show(Container container)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        m_visible = true;
        m_hiddenFrames = 0;
        m_root.SetActive(true);
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        CloseContainer();
        SetupDragItem(null, null, 1);
        m_splitPanel.SetActive(false);
        UITooltip.HideTooltip();
        m_root.SetActive(false);
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    void UpdateInventory(Player player)
    {
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        m_playerName.text = player.GetPlayerName();
    }

    public void UpdateContainer(Player player)
    {
        if (!m_visible) return;
        if (m_currentContainer != null && m_currentContainer.IsOwner())
        {
            m_currentContainer.SetInUse(true);
            m_container.gameObject.SetActive(true);
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        }
        else
        {
            m_container.gameObject.SetActive(false);
            if (m_dragInventory != null && m_dragInventory != player.GetInventory()) SetupDragItem(null, null, 1);
        }
    }

    public void SetInventorySize(int rows) => m_player.sizeDelta = new Vector2(m_player.sizeDelta.x, rows * m_playerGrid.m_elementSpace + 16);

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (player.IsTeleporting()) return;
        if (m_dragItem != null)
        {
            if (!m_dragInventory.ContainsItem(m_dragItem)) { SetupDragItem(null, null, 1); return; }
            bool dragEquipped = player.IsItemEquiped(m_dragItem), itemEquipped = item != null && player.IsItemEquiped(item);
            var dragPos = m_dragItem.m_gridPos;
            player.RemoveEquipAction(item);
            player.RemoveEquipAction(m_dragItem);
            player.UnequipItem(m_dragItem, false);
            player.UnequipItem(item, false);
            bool dropped = grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            if (m_dragItem.m_stack < m_dragAmount) m_dragAmount = m_dragItem.m_stack;
            if (dragEquipped)
            {
                var placed = grid.GetInventory().GetItemAt(pos.x, pos.y);
                if (placed != null) player.EquipItem(placed, false);
                if (player.GetInventory().ContainsItem(m_dragItem)) player.EquipItem(m_dragItem, false);
            }
            if (itemEquipped)
            {
                var swapped = m_dragInventory.GetItemAt(dragPos.x, dragPos.y);
                if (swapped != null) player.EquipItem(swapped, false);
                if (player.GetInventory().ContainsItem(item)) player.EquipItem(item, false);
            }
            if (dropped) { SetupDragItem(null, null, 1); UpdateCraftingPanel(); }
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);
            if (m_currentContainer == null) player.DropItem(grid.GetInventory(), item, item.m_stack);
            else if (grid.GetInventory() == m_currentContainer.GetInventory()) player.GetInventory().MoveItemToThis(grid.GetInventory(), item);
            else m_currentContainer.GetInventory().MoveItemToThis(player.GetInventory(), item);
        }
        else if (mod == InventoryGrid.Modifier.Drop) player.DropItem(grid.GetInventory(), item, item.m_stack);
        else if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1) ShowSplitDialog(item, grid.GetInventory());
        else SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    public void OnDropOutside()
    {
        if (m_dragItem == null) return;
        if (!m_dragInventory.ContainsItem(m_dragItem)) SetupDragItem(null, null, 1);
        else if (Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount)) { SetupDragItem(null, null, 1); UpdateCraftingPanel(); }
    }

    public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item;
        m_splitInventory = fromInventory;
        m_splitPanel.SetActive(true);
    }

    internal void OnSplitOk(int amount)
    {
        if (m_splitItem == null) return;
        SetupDragItem(m_splitItem, m_splitInventory, Mathf.Clamp(amount, 1, m_splitItem.m_stack));
        m_splitItem = null;
        m_splitInventory = null;
        m_splitPanel.SetActive(false);
    }

    internal void OnStackAll()
    {
        if (m_currentContainer != null && m_currentContainer.IsOwner()) m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    internal void Craft(Recipe recipe)
    {
        m_craftRecipe = recipe;
        UpdateCraftingPanel();
        OnCraftPressed();
    }

    void OnCraftPressed() => DoCrafting(Player.m_localPlayer);

    void DoCrafting(Player player)
    {
        // In this stub a press crafts the recipe at once, always at quality 1, with no crafting
        // timer. In the game, crafting runs over a short delay with a progress bar before the item
        // appears.
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe, false, 1) || !player.GetInventory().HaveEmptySlot()) return;
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName());
        player.ConsumeResources(m_craftRecipe.m_resources, 1);
        UpdateCraftingPanel();
    }

    public void UpdateCraftingPanel(bool focusView1 = false)
    {
        var player = Player.m_localPlayer;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var resources = m_craftRecipe?.m_resources;
            m_recipeRequirementList[i].gameObject.SetActive(player != null && resources != null && i < resources.Length && SetupRequirement(m_recipeRequirementList[i], resources[i], player, true, 1));
        }
    }

    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        int amount = req.GetAmount(quality);
        if (req.m_resItem == null || amount <= 0) return false;
        var name = req.m_resItem.m_itemData.m_shared.m_name;
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(name);
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = craft ? player.GetInventory().CountItems(name) + "/" + amount : amount.ToString();
        return true;
    }
}
