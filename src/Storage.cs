/*
 * Gives the listed container prefabs configurable grid sizes and grows a container's inventory
 * whenever items occupy cells beyond that size, so shrinking the setting keeps every item in
 * place. Create applies the size before Awake and registers a Context for the container's
 * inventory. Load counts loads in progress and refreshes once they finish. While loading, LoadCell
 * widens the grid to fit each added cell, and CheckForChanges refreshes the size on every call.
 * Containers under a TombStone are left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GearAndStorage
{
    internal static class Storage
    {
        private sealed class Dimensions
        {
            /// <summary>
            /// Columns range from 1 to 8 and rows from 1 to 20.
            /// </summary>
            internal ConfigEntry<int> Columns, Rows;
        }

        private sealed class Context
        {
            internal Container Container;
            internal Dimensions Size;
            /// <summary>
            /// Depth of Container.Load calls in progress; Refresh does nothing until it returns to
            /// zero.
            /// </summary>
            internal int Loading;
        }

        /// <summary>
        /// Keyed by prefab name without "(Clone)".
        /// </summary>
        private static readonly Dictionary<string, Dimensions> Types = new();
        private static readonly ConditionalWeakTable<Inventory, Context> Inventories = new();

        internal static void Initialize(ConfigFile config)
        {
            Bind(config, "piece_chest_wood", "WoodChest", 5, 3);
            Bind(config, "piece_chest_private", "PersonalChest", 3, 3);
            Bind(config, "piece_chest", "ReinforcedChest", 6, 5);
            Bind(config, "piece_chest_blackmetal", "BlackMetalChest", 8, 5);
            Bind(config, "Cart", "Cart", 8, 4);
            Bind(config, "Karve", "Karve", 2, 3);
            Bind(config, "VikingShip", "Longship", 8, 4);
        }

        private static void Bind(ConfigFile config, string prefab, string section, int columns, int rows)
        {
            Types[prefab] = new Dimensions
            {
                Columns = config.Bind("Storage." + section, "Columns", columns, new ConfigDescription("Requested columns. Occupied cells are preserved when shrinking.", new AcceptableValueRange<int>(1, 8))),
                Rows = config.Bind("Storage." + section, "Rows", rows, new ConfigDescription("Requested rows. Occupied cells are preserved when shrinking.", new AcceptableValueRange<int>(1, 20)))
            };
        }

        /// <summary>
        /// The instance name is matched with "(Clone)" removed, so "piece_chest_wood(Clone)" finds
        /// "piece_chest_wood". Unlisted names give null.
        /// </summary>
        private static Dimensions Identify(Container container)
        {
            if (container.GetComponentInParent<TombStone>() != null) return null;
            return Types.TryGetValue(container.gameObject.name.Replace("(Clone)", "").Trim(), out var size) ? size : null;
        }

        /// <summary>
        /// The size is the configured size raised to cover the furthest occupied cell: with 5x3
        /// configured and an item at (6,1), the result is 7x3. Both the inventory and the container
        /// are updated.
        /// </summary>
        private static void Refresh(Context context)
        {
            if (context.Loading > 0 || context.Container == null) return;
            var inventory = context.Container.m_inventory;
            int width = context.Size.Columns.Value, height = context.Size.Rows.Value;
            foreach (var item in inventory.GetAllItems())
            {
                width = Math.Max(width, item.m_gridPos.x + 1);
                height = Math.Max(height, item.m_gridPos.y + 1);
            }
            inventory.m_width = context.Container.m_width = width;
            inventory.m_height = context.Container.m_height = height;
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class Create
        {
            private static void Prefix(Container __instance)
            {
                var size = Identify(__instance);
                if (size == null) return;
                // Set before Awake runs, so Awake reads the configured size.
                __instance.m_width = size.Columns.Value; __instance.m_height = size.Rows.Value;
            }
            private static void Postfix(Container __instance)
            {
                var size = Identify(__instance);
                if (size == null || __instance.m_inventory == null) return;
                // GetValue adds a Context only if the inventory has none yet.
                Inventories.GetValue(__instance.m_inventory, _ => new Context { Container = __instance, Size = size });
            }
        }

        [HarmonyPatch(typeof(Container), "Load")]
        private static class Load
        {
            /// <summary>
            /// __state passes the context to the finalizer, which runs even when Load throws, so
            /// Loading always returns to its earlier value.
            /// </summary>
            private static void Prefix(Container __instance, out Context __state)
            {
                __state = null;
                if (__instance.m_inventory != null && Inventories.TryGetValue(__instance.m_inventory, out __state)) __state.Loading++;
            }
            private static void Finalizer(Context __state) { if (__state != null) { __state.Loading--; Refresh(__state); } }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        private static class LoadCell
        {
            [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
            private static void Prefix(Inventory __instance, int x, int y)
            {
                // Acts only during a Load. It grows the grid to fit the incoming cell, so a saved
                // item placed beyond a reduced size still has a cell.
                if (!Inventories.TryGetValue(__instance, out var context) || context.Loading == 0) return;
                __instance.m_width = Math.Max(__instance.m_width, x + 1);
                __instance.m_height = Math.Max(__instance.m_height, y + 1);
            }
        }

        [HarmonyPatch(typeof(Container), "CheckForChanges")]
        private static class Tick
        {
            private static void Postfix(Container __instance)
            {
                // Runs on every CheckForChanges call, so setting changes and newly occupied cells
                // are picked up without reopening the container.
                if (__instance.m_inventory != null && Inventories.TryGetValue(__instance.m_inventory, out var context)) Refresh(context);
            }
        }
    }
}
