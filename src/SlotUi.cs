/*
 * Lays out the player's gear and quick slots in a side panel of the inventory screen, draws the
 * quick slots on the HUD, and rejects drops into slot cells that do not accept the item.
 * ResizePanel sizes the inventory view by NormalRows before the game rebuilds it, and Decorate
 * then moves every grid element whose cell maps to a slot onto one shared panel, placing and
 * labelling it. ValidateSelection and Drop check, through CanPlace, both the moved item and any
 * item it would swap with. After a successful drop, Retag rewrites each item's slot tag and equips
 * gear left in a valid equipment slot.
 */
using System.Linq;
using BepInEx.Configuration;
using GearAndStorage.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GearAndStorage
{
    internal static class SlotUi
    {
        /// <summary>
        /// Created on the first EnsurePanel call and reused afterwards; it is parented to the
        /// game's player inventory view.
        /// </summary>
        private static RectTransform panel;
        /// <summary>
        /// A shortcut whose only modifier is LeftAlt is shown as "LAlt+" plus its main key; any
        /// other combination uses the shortcut's own text.
        /// </summary>
        private static string KeyLabel(KeyboardShortcut key) =>
            key.Modifiers.Count() == 1 && key.Modifiers.Contains(KeyCode.LeftAlt) ? "LAlt+" + key.MainKey : key.ToString();

        /// <summary>
        /// Indexed by the gear index that Decorate computes (slot number for the first six, 6 for
        /// the trinket, 7 for the pouch), in the same order as GearPositions.
        /// </summary>
        private static readonly string[] Labels = { "HEAD", "CHEST", "LEGS", "CAPE", "UTILITY 1", "UTILITY 2", "TRINKET", "COIN POUCH" };
        /// <summary>
        /// Shared scratch buffer for ScreenRect, so that each call avoids allocating a new array.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// The panel is created once, but its position and size are set again on every call, so
        /// config changes show up on the next inventory update.
        /// </summary>
        private static RectTransform EnsurePanel(InventoryGrid grid)
        {
            if (panel == null)
            {
                var go = new GameObject("GearAndStorage.Panel", typeof(RectTransform), typeof(Image));
                panel = (RectTransform)go.transform;
                panel.SetParent(InventoryGui.instance.m_player, false);
                // Anchored to the parent's top-right corner with a top-left pivot, so the panel's
                // left edge starts at the inventory's right edge, shifted by PanelPosition.
                panel.anchorMin = panel.anchorMax = new Vector2(1f, 1f);
                panel.pivot = new Vector2(0f, 1f);
                var image = go.GetComponent<Image>();
                image.color = new Color(0.08f, 0.09f, 0.10f, 0.95f);
                // With raycasting off, the background does not take clicks meant for the slot
                // elements placed on top of it.
                image.raycastTarget = false;
            }
            panel.anchoredPosition = Plugin.PanelPosition.Value;
            // Gear fills rows 0 to 3, and quick slots start at row 4.6, three per row. With no
            // quick slots the panel is 4 cells tall, with 1 to 3 it is 5.6, and with more it is
            // 6.6 (for example, 5 slots need two rows ending at 6.6).
            var heightInCells = Plugin.QuickCount.Value == 0 ? 4f : Plugin.QuickCount.Value > 3 ? 6.6f : 5.6f;
            // The panel is three cells wide plus 8 px padding on each side, and it gets 46 px of
            // extra height when TrashUi.Enabled is set.
            panel.sizeDelta = new Vector2(grid.m_elementSpace * 3f + 16f, grid.m_elementSpace * heightInCells + 16f + (TrashUi.Enabled.Value ? 46 : 0));
            TrashUi.Attach(panel);
            return panel;
        }

        /// <summary>
        /// Cell coordinates (column, row) inside the panel: head at top centre (1,0), chest below
        /// it, legs at (1,3), and the two utility slots on half columns 0.5 and 1.5 of row 2.
        /// </summary>
        private static readonly Vector2[] GearPositions =
        {
            new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 3f),
            new Vector2(2f, 1f), new Vector2(0.5f, 2f), new Vector2(1.5f, 2f),
            new Vector2(0f, 1f), new Vector2(2f, 3f)
        };

        [HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
        private static class ResizePanel
        {
            /// <summary>
            /// Inventories without slot state are left alone; others have their view sized to
            /// state.NormalRows.
            /// </summary>
            private static void Prefix(InventoryGui __instance, Player player)
            {
                if (PlayerSlots.TryState(player.GetInventory(), out var state))
                    __instance.SetInventorySize(state.NormalRows);
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
        private static class Decorate
        {
            private static void Postfix(InventoryGrid __instance, Inventory inventory, Player player)
            {
                // Runs only for the player's own grid with slot state; other grids keep the game's
                // layout.
                if (player == null || !PlayerSlots.TryState(inventory, out var state)) return;
                var overlay = EnsurePanel(__instance);
                var width = inventory.GetWidth();
                for (var i = 0; i < __instance.m_elements.Count; i++)
                {
                    // Converts the element index to a cell: with width 8, index 19 is x=3, y=2.
                    var x = i % width;
                    var y = i / width;
                    var element = __instance.m_elements[i];
                    // Rows at or past NormalRows are the extra slot rows.
                    var quick = y >= state.NormalRows;
                    var slot = PlayerSlots.SlotAt(state, x, y);
                    // An extra-row cell is hidden unless it maps to a slot or holds an item, so an
                    // item in an unmapped cell stays visible.
                    element.gameObject.SetActive(!quick || slot >= 0 || inventory.GetItemAt(x, y) != null);
                    var label = element.transform.Find("binding")?.GetComponent<TMP_Text>();
                    if (label == null) continue;
                    // Binding labels stay visible only on the top row, which gets numbers 1 to
                    // width, and on slot cells.
                    label.enabled = y == 0 || slot >= 0;
                    if (slot >= 0)
                    {
                        var rect = (RectTransform)element.transform;
                        // The element is moved onto the panel only once; its anchors, pivot and
                        // position are then set again on every update.
                        if (rect.parent != overlay) rect.SetParent(overlay, false);
                        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                        rect.pivot = new Vector2(0.5f, 0.5f);
                        // The offset past the equipment slots; it is only used for non-equipment
                        // slots.
                        var quickSlot = slot - LayoutPlanner.EquipmentCount;
                        var gearIndex = slot == PlayerSlots.PouchTag ? 7 : slot == PlayerSlots.Trinket ? 6 : slot == PlayerSlots.SecondUtility ? 5 : slot;
                        var position = LayoutPlanner.IsEquipment(slot) ? GearPositions[gearIndex] : new Vector2(quickSlot % 3, 4.6f + quickSlot / 3);
                        // Centres the element in its cell inside the 8 px padding: with
                        // elementSpace 70, position (1,0) gives (113, -43).
                        rect.anchoredPosition = new Vector2(8 + __instance.m_elementSpace * (0.5f + position.x), -8 - __instance.m_elementSpace * (0.5f + position.y));
                        // A pouch holding an item shows its balance with thousands separators,
                        // gear shows its translated name, and a quick slot shows its key binding.
                        label.text = slot == PlayerSlots.PouchTag && inventory.GetItemAt(x, y) != null ? CoinPouches.Balance(inventory.GetItemAt(x, y)).ToString("N0") : LayoutPlanner.IsEquipment(slot) ? GaS.L.T(Labels[gearIndex]) : KeyLabel(Plugin.Keys[quickSlot].Value);
                        var labelRect = label.rectTransform;
                        // The label stretches across the top of the cell, inset 4 px on each side,
                        // 16 px tall and 3 px below the top edge. It auto-sizes between 8 and 11
                        // pt and cuts long text with an ellipsis.
                        labelRect.anchorMin = new Vector2(0f, 1f); labelRect.anchorMax = new Vector2(1f, 1f);
                        labelRect.pivot = new Vector2(0.5f, 1f); labelRect.anchoredPosition = new Vector2(0f, -3f);
                        labelRect.sizeDelta = new Vector2(-8f, 16f);
                        label.textWrappingMode = TextWrappingModes.NoWrap;
                        label.enableAutoSizing = true; label.fontSizeMin = 8f; label.fontSizeMax = 11f;
                        label.overflowMode = TextOverflowModes.Ellipsis; label.alignment = TextAlignmentOptions.Top;
                        label.raycastTarget = false;
                    }
                    else if (y == 0) label.text = (x + 1).ToString();
                }
                // The grid root is only as tall as the normal rows, because the extra rows' cells
                // are either hidden or moved onto the panel.
                __instance.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, state.NormalRows * __instance.m_elementSpace);
            }
        }

        /// <summary>
        /// Returns the screen-space bounding box of the rect's four world corners. A null camera is
        /// passed for overlay canvases, as WorldToScreenPoint expects there.
        /// </summary>
        internal static Rect ScreenRect(RectTransform rect)
        {
            var canvas = rect.GetComponentInParent<Canvas>();
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            rect.GetWorldCorners(corners);
            var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            foreach (var point in corners)
            {
                var screen = RectTransformUtility.WorldToScreenPoint(camera, point);
                min = Vector2.Min(min, screen);
                max = Vector2.Max(max, screen);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Returns the bar's bottom-left corner in screen pixels, with y counted up from the
        /// bottom. When anchoring is on and the guardian power icon is active, the bar is centred
        /// on the icon and placed above the higher of the icon and its name, plus the configured
        /// offset.
        /// </summary>
        private static Vector2 HudOrigin(float barWidth, float size)
        {
            var origin = Plugin.HudPosition.Value;
            var hud = Hud.instance;
            if (Plugin.AnchorAboveGuardianPower.Value && hud.m_gpIcon != null && hud.m_gpIcon.gameObject.activeInHierarchy)
            {
                var icon = ScreenRect(hud.m_gpIcon.rectTransform);
                var top = icon.yMax;
                if (hud.m_gpName != null && hud.m_gpName.gameObject.activeInHierarchy) top = Mathf.Max(top, ScreenRect(hud.m_gpName.rectTransform).yMax);
                var offset = Plugin.GuardianPowerOffset.Value;
                origin = new Vector2(icon.center.x - barWidth / 2f + offset.x, top + offset.y);
            }
            // Keeps a 4 px margin. The upper bounds never fall below 4, so on a very small screen
            // the bar sits at 4 instead of taking an inverted range. The top margin of 24 px
            // leaves room for the key labels drawn 17 px above the boxes.
            origin.x = Mathf.Clamp(origin.x, 4f, Mathf.Max(4f, Screen.width - barWidth - 4f));
            origin.y = Mathf.Clamp(origin.y, 4f, Mathf.Max(4f, Screen.height - size - 24f));
            return origin;
        }

        /// <summary>
        /// Uses immediate-mode GUI calls, which Unity accepts only during OnGUI. Nothing is drawn
        /// while the player is missing or dead, or while the inventory or menu is open.
        /// </summary>
        internal static void DrawHud()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || Hud.instance == null || InventoryGui.IsVisible() || Menu.IsVisible()) return;
            // Boxes are 54 px wide with a 4 px gap, so the bar width is count*58-4; for 4 slots
            // that is 228 px.
            var origin = HudOrigin(Plugin.QuickCount.Value * 58f - 4f, 54f);
            for (var i = 0; i < Plugin.QuickCount.Value; i++)
            {
                // GUI rects count y from the top, so origin.y, which is measured from the bottom,
                // is flipped here.
                var rect = new Rect(origin.x + i * 58f, Screen.height - origin.y - 54f, 54f, 54f);
                GUI.Box(rect, GUIContent.none);
                var item = PlayerSlots.GetSlot(player, LayoutPlanner.EquipmentCount + i);
                if (item != null && item.GetIcon() != null)
                {
                    var icon = item.GetIcon();
                    // The sprite may be part of an atlas texture, so its pixel rect is turned into
                    // 0-1 texture coordinates.
                    var c = icon.textureRect; var t = icon.texture;
                    GUI.DrawTextureWithTexCoords(new Rect(rect.x + 5, rect.y + 5, 44, 44), t,
                        new Rect(c.x / t.width, c.y / t.height, c.width / t.width, c.height / t.height));
                    if (item.m_stack > 1) GUI.Label(new Rect(rect.x + 30, rect.y + 32, 30, 20), item.m_stack.ToString());
                }
                GUI.Label(new Rect(rect.x + 3, rect.y - 17, 62, 22), KeyLabel(Plugin.Keys[i].Value));
            }
        }

        /// <summary>
        /// Normal rows, and inventories without slot state, accept any item; extra-row cells defer
        /// to ValidSlot for the slot mapped at that cell.
        /// </summary>
        internal static bool CanPlace(Inventory inventory, ItemDrop.ItemData item, Vector2i position)
        {
            if (!PlayerSlots.TryState(inventory, out var state) || position.y < state.NormalRows) return true;
            return PlayerSlots.ValidSlot(item, PlayerSlots.SlotAt(state, position.x, position.y));
        }

        /// <summary>
        /// Each item's tag becomes the slot at its cell if the item is valid there, and None
        /// otherwise. Valid gear in an equipment slot that is not yet worn is equipped.
        /// </summary>
        private static void Retag(Inventory inventory)
        {
            if (!PlayerSlots.TryState(inventory, out var state)) return;
            foreach (var item in inventory.GetAllItems())
            {
                var slot = PlayerSlots.SlotAt(state, item.m_gridPos.x, item.m_gridPos.y);
                PlayerSlots.SetTag(item, PlayerSlots.ValidSlot(item, slot) ? slot : PlayerSlots.None);
                if (LayoutPlanner.IsEquipment(slot) && PlayerSlots.ValidSlot(item, slot) && !item.m_equipped)
                    state.Player.EquipItem(item, true);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class ValidateSelection
        {
            /// <summary>
            /// Returning false skips the game's handler. The coin pouch UI handles the click first.
            /// Without a dragged item the game proceeds. Otherwise, the dragged item must fit the
            /// target cell, and any item it would displace must fit the dragged item's old cell in
            /// the drag inventory.
            /// </summary>
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
            {
                if (CoinPouchUi.Select(__instance, grid, item, pos, mod)) return false;
                if (__instance.m_dragItem == null) return true;
                if (!CanPlace(grid.GetInventory(), __instance.m_dragItem, pos)) return false;
                if (item != null && item != __instance.m_dragItem && !CanPlace(__instance.m_dragInventory, item, __instance.m_dragItem.m_gridPos)) return false;
                // Gear dropped on its occupied slot replaces the worn item: that item is taken off
                // first, so the game does not put it on again after the swap.
                if (item != null && item != __instance.m_dragItem && item.m_equipped && PlayerSlots.TryState(grid.GetInventory(), out var state)
                    && LayoutPlanner.IsEquipment(PlayerSlots.SlotAt(state, pos.x, pos.y))) state.Player.UnequipItem(item, false);
                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        private static class Drop
        {
            /// <summary>
            /// Checks the same two directions as ValidateSelection. The swap check uses
            /// item.m_gridPos as the displaced item's new cell in fromInventory. On failure it
            /// reports false and skips the game's method.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                var inventory = __instance.GetInventory();
                var destination = inventory.GetItemAt(pos.x, pos.y);
                if (!CanPlace(inventory, item, pos) || (destination != null && destination != item && !CanPlace(fromInventory, destination, item.m_gridPos)))
                { __result = false; return false; }
                return true;
            }

            /// <summary>
            /// Runs only after a successful drop and retags both inventories, or just one when the
            /// item moved inside the same inventory.
            /// </summary>
            private static void Postfix(InventoryGrid __instance, Inventory fromInventory, bool __result)
            {
                if (!__result) return;
                Retag(__instance.GetInventory());
                if (fromInventory != __instance.GetInventory()) Retag(fromInventory);
            }
        }
    }
}
