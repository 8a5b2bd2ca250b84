/*
 * Lets the local player delete an item dragged from their own inventory, but only after a
 * confirmation dialog. Dropping on or clicking the trash button stages a TrashRequest from the
 * current drag and clears the drag. Confirming in the modal dialog re-runs every check before
 * removing the items. One pending request lives in shared static state, and Cancel clears it when
 * the inventory hides, Escape is pressed or the context changes.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GearAndStorage;

/// <summary>
/// Captures one deletion and remembers the stack size and quality seen at staging, so Confirm can
/// refuse an item that changed in the meantime.
/// </summary>
internal sealed class TrashRequest {
  internal readonly Player Owner;
  internal readonly Inventory Inventory;
  internal readonly ItemDrop.ItemData Item;
  internal readonly int Amount;
  private readonly int stack;
  private readonly int quality;

  private TrashRequest(Player owner, Inventory inventory, ItemDrop.ItemData item, int amount) {
    Owner = owner;
    Inventory = inventory;
    Item = item;
    Amount = amount;
    stack = item.m_stack;
    quality = item.m_quality;
  }

  internal static bool TryCreate(Player player, Inventory inventory, ItemDrop.ItemData item, int amount, out TrashRequest request, out string error) {
    request = null;
    error = Problem(player, inventory, item, amount);
    if (error != null) return false;
    request = new TrashRequest(player, inventory, item, amount);
    return true;
  }

  /// <summary>
  /// Returns a localized error for the first failed rule, or null when the item may be deleted;
  /// both staging and confirming use it.
  /// </summary>
  private static string Problem(Player player, Inventory inventory, ItemDrop.ItemData item, int amount) {
    if (player == null || player.IsDead() || player.IsTeleporting()) return GaS.L.T("Koš nyní nelze použít.");
    if (inventory == null || inventory != player.GetInventory()) return GaS.L.T("Do koše vlož předmět ze svého inventáře.");
    // The amount must be from 1 to the current stack size, and the item must still be in that
    // inventory.
    if (item == null || !inventory.ContainsItem(item) || amount <= 0 || amount > item.m_stack) return GaS.L.T("Předmět nebo počet kusů už není dostupný.");
    // Equipped items and any item for which PlayerSlots.Tag returns a non-negative value are
    // refused.
    if (item.m_equipped || player.IsItemEquiped(item) || PlayerSlots.Tag(item) >= 0) return GaS.L.T("Vybavení a rychlé sloty jsou chráněné. Nejdříve předmět přesuň do běžného inventáře.");
    // A pouch is deletable only with no balance entry or with the exact text "0"; "00" or any
    // other value blocks it.
    if (item.m_customData.TryGetValue(Core.CoinPouchState.BalanceKey, out var balance) && balance != "0") return GaS.L.T("Empty the coin pouch before deleting it.");
    // Questové předměty jsou hráči skuteční; jejich stavové hodnoty nejsou bezpečný hráčský podklad pro trvalé odstranění.
    if (item.m_shared.m_questItem) return GaS.L.T("Questový předmět nelze odstranit.");
    return null;
  }

  internal bool Confirm(Player current, out string error) {
    // If a different local player is present than at staging, the request is cancelled outright;
    // otherwise all staging checks run again on current state.
    error = current != Owner ? GaS.L.T("Postava se změnila. Odstranění zrušeno.") : Problem(current, Inventory, Item, Amount);
    if (error != null) return false;
    if (Item.m_stack != stack || Item.m_quality != quality) { error = GaS.L.T("Předmět se mezitím změnil. Vlož jej do koše znovu."); return false; }
    // All checks run before removal, so a refused request never reaches the inventory.
    if (!Inventory.RemoveItem(Item, Amount)) { error = GaS.L.T("Předmět se nepodařilo odstranit."); return false; }
    return true;
  }
}

internal static class TrashUi {
  internal static ConfigEntry<bool> Enabled;
  private static GameObject button, overlay;
  /// <summary>
  /// The staged request awaiting confirmation; null means no dialog is open.
  /// </summary>
  private static TrashRequest pending;
  private static string language;

  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
  private static class Hide {
    /// <summary>
    /// Closing the inventory drops any pending request and its dialog.
    /// </summary>
    private static void Prefix() {
      Cancel();
    }
  }

  [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
  private static class TrashHover {
    /// <summary>
    /// Only handles the trash button. It refreshes the button's tooltip first, then skips the
    /// original hover when no tooltip prefab could be borrowed.
    /// </summary>
    private static bool Prefix(UITooltip __instance) {
      if (button == null || __instance.gameObject != button) return true;
      UpdateTooltip();
      return __instance.m_tooltipPrefab != null;
    }
  }

  internal static void Initialize(ConfigFile config) {
    Enabled = config.Bind("Trash", "Enabled", true, "Show the inventory trash button. Removing dragged items always requires confirmation. Equipment, quick slots and game quest items are protected. No recycling rewards.");
  }

  internal static void Attach(RectTransform panel) {
    if (button == null) {
      // Created once and reused on later Attach calls, anchored to the bottom centre of the panel
      // it is first attached to.
      button = MakeButton(panel, "GearAndStorage.Trash", GaS.L.T("KOŠ"), new Vector2(0, 23), new Vector2(136, 34), Stage).gameObject;
      var rt = (RectTransform)button.transform;
      rt.anchorMin = rt.anchorMax = new Vector2(.5f, 0);
      // Releasing a drag on the button stages it the same way a click does.
      button.AddComponent<UIDragHandler>().m_onReleasedOn += (UIDragHandler _) => Stage();
    }
    button.SetActive(Enabled.Value);
    button.GetComponentInChildren<TMP_Text>(true).text = GaS.L.T("KOŠ");
    UpdateTooltip();
  }

  private static void UpdateTooltip() {
    if (button == null) return;
    var tooltip = button.GetComponent<UITooltip>();
    // The tooltip prefab is borrowed once, from the repair button or else from the player grid
    // element. With neither available, the text is blanked and the next call tries again.
    if (tooltip == null || tooltip.m_tooltipPrefab == null) {
      // Tytéž instance tooltipů používají nativní hlavní tlačítka inventáře, včetně sladěného stínu a velikostí.
      var gui = InventoryGui.instance;
      if (gui == null) { if (tooltip != null) tooltip.m_text = ""; return; }
      var source = gui.m_repairButton != null ? gui.m_repairButton.GetComponent<UITooltip>() : null;
      if (source == null || source.m_tooltipPrefab == null) source = gui.m_playerGrid != null && gui.m_playerGrid.m_elementPrefab != null ? gui.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>() : null;
      if (source == null || source.m_tooltipPrefab == null) { if (tooltip != null) tooltip.m_text = ""; return; }
      if (tooltip == null) tooltip = button.AddComponent<UITooltip>();
      tooltip.m_tooltipPrefab = source.m_tooltipPrefab;
    }
    tooltip.m_text = GaS.L.T("Přetáhni sem nepotřebný předmět. Odstranění nejdříve potvrdíš.");
  }

  private static void Stage() {
    // Only one request at a time, and only while the feature is on and the inventory is open.
    if (pending != null || !Enabled.Value || !InventoryGui.IsVisible()) return;
    var gui = InventoryGui.instance;
    // Builds the request from whatever InventoryGui is currently dragging; a failed check shows
    // its reason and leaves the drag as is.
    if (!TrashRequest.TryCreate(Player.m_localPlayer, gui.m_dragInventory, gui.m_dragItem, gui.m_dragAmount, out var request, out var error)) { Message(error); return; }
    pending = request;
    // Clears the drag state so the cursor no longer holds the item while the dialog is open.
    gui.SetupDragItem(null, null, 1);
    BuildDialog();
  }

  private static RectTransform Panel(Transform parent, string name, Color color) {
    var obj = new GameObject(name, typeof(RectTransform), typeof(Image));
    var rt = (RectTransform)obj.transform;
    rt.SetParent(parent, false);
    obj.GetComponent<Image>().color = color;
    return rt;
  }

  private static TMP_Text Label(Transform parent, string name, string text, Vector2 position, Vector2 size, int fontSize) {
    var obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
    var rt = (RectTransform)obj.transform;
    rt.SetParent(parent, false);
    rt.anchoredPosition = position;
    rt.sizeDelta = size;
    var label = obj.GetComponent<TextMeshProUGUI>();
    label.font = InventoryGui.instance.m_playerName.font;
    label.text = text;
    // Rich text is off so item names show literally, and text shrinks down to size 12 to fit its
    // box.
    label.richText = false;
    label.fontSize = fontSize;
    label.enableAutoSizing = true;
    label.fontSizeMin = 12;
    label.fontSizeMax = fontSize;
    label.alignment = TextAlignmentOptions.Center;
    label.color = new Color(1, .87f, .63f);
    label.raycastTarget = false;
    return label;
  }

  private static Button MakeButton(Transform parent, string name, string text, Vector2 pos, Vector2 size, UnityAction action) {
    var rt = Panel(parent, name, new Color(.23f, .16f, .12f));
    rt.anchoredPosition = pos;
    rt.sizeDelta = size;
    var button = rt.gameObject.AddComponent<Button>();
    button.targetGraphic = rt.GetComponent<Image>();
    button.navigation = new Navigation { mode = Navigation.Mode.None };
    button.onClick.AddListener(action);
    Label(rt, "Text", text, Vector2.zero, size - new Vector2(12, 4), 18);
    return button;
  }

  private static void BuildDialog() {
    var gui = InventoryGui.instance;
    // A full-screen dimmed backdrop on the inventory canvas, drawn last so it covers the rest of
    // the UI. It reads pending, which must already be set.
    var backdrop = Panel(gui.GetComponentInParent<Canvas>().transform, "GearAndStorage.TrashConfirm", new Color(0, 0, 0, .65f));
    backdrop.anchorMin = Vector2.zero;
    backdrop.anchorMax = Vector2.one;
    backdrop.offsetMin = backdrop.offsetMax = Vector2.zero;
    backdrop.SetAsLastSibling();
    overlay = backdrop.gameObject;
    var panel = Panel(backdrop, "Dialog", new Color(.09f, .08f, .07f));
    panel.sizeDelta = new Vector2(460, 240);
    Label(panel, "Title", GaS.L.T("ODSTRANIT PŘEDMĚT?"), new Vector2(0, 78), new Vector2(420, 32), 23);
    var itemName = Localization.instance.Localize(pending.Item.m_shared.m_name);
    Label(panel, "Item", pending.Amount + "× " + itemName, new Vector2(0, 26), new Vector2(420, 60), 21);
    Label(panel, "Warning", GaS.L.T("Trvalé odstranění bez vrácení surovin."), new Vector2(0, -25), new Vector2(420, 30), 16);
    MakeButton(panel, "Cancel", GaS.L.T("ZRUŠIT"), new Vector2(-106, -78), new Vector2(180, 38), Cancel);
    MakeButton(panel, "Confirm", GaS.L.T("ODSTRANIT"), new Vector2(106, -78), new Vector2(180, 38), Confirm);
  }

  private static void Confirm() {
    var request = pending;
    // The dialog is closed and pending cleared first, so a failed confirmation never leaves it
    // open.
    Cancel();
    // Nothing is removed if the feature was disabled or the inventory hidden by the time of the
    // click.
    if (request == null || !Enabled.Value || !InventoryGui.IsVisible()) return;
    if (!request.Confirm(Player.m_localPlayer, out var error)) { Message(error); return; }
    InventoryGui.instance.UpdateCraftingPanel(false);
    Message($"{GaS.L.T("Odstraněno: ")}{request.Amount}× {Localization.instance.Localize(request.Item.m_shared.m_name)}");
  }

  internal static void Cancel() {
    pending = null;
    if (overlay != null) UnityEngine.Object.Destroy(overlay);
    overlay = null;
  }

  private static void Message(string message) {
    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
  }

  internal static void Tick() {
    if (language != GaS.L.Code) {
      language = GaS.L.Code;
      // On a language change, an open dialog is rebuilt so its texts use the new language.
      if (pending != null && InventoryGui.IsVisible()) { if (overlay != null) UnityEngine.Object.Destroy(overlay); BuildDialog(); }
    }
    if (pending == null) return;
    // Any of these conditions dismisses the pending request without deleting anything.
    if (!Enabled.Value || !InventoryGui.IsVisible() || Player.m_localPlayer != pending.Owner || pending.Owner.IsDead() || Input.GetKeyDown(KeyCode.Escape)) Cancel();
  }
}
