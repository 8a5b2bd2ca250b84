/*
 * Extends the local player's recipe checks and material payment to nearby chests by patching the
 * game's requirement, crafting and building methods. Each patched entry point calls Enter, which
 * stores a list of accessible chests in the shared sources field and raises queryDepth, and its
 * Finalizer calls Exit, which clears sources once the outermost call unwinds. While sources is
 * set, postfixes on HaveItem, CountItems, GetItem and ItemCheated add chest contents to answers
 * about the player's own inventory. Only inside DoCrafting and ConsumeResources, which also raise
 * craftingDepth, does the RemoveItem prefix take payment from the player and chests together. The
 * chest list is rebuilt at most every three seconds or after the player moves over a metre, unless
 * a call forces it.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GearAndStorage.Core;
using HarmonyLib;
using UnityEngine;

namespace GearAndStorage
{
    /// <summary>
    /// Native recipe checking and payment over nearby chests.
    /// Craft/build paths force one chest rescan. Local player only.
    /// </summary>
    internal static class ChestCrafting
    {
        /// <summary>
        /// All containers whose Awake ran with an inventory. Destroyed Unity objects compare equal
        /// to null, so stale entries stay here until RemoveWhere prunes them.
        /// </summary>
        private static readonly HashSet<Container> Containers = new HashSet<Container>();
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> Radius;
        /// <summary>
        /// nextScan, scanPosition and scanningPlayer decide whether Scan may reuse the cached
        /// nearby list.
        /// </summary>
        private static float nextScan;
        private static Vector3 scanPosition;
        private static Player scanningPlayer;
        private static List<Container> nearby = new List<Container>();
        /// <summary>
        /// queryDepth counts nested Enter calls that are still open. craftingDepth counts open
        /// calls during which RemoveItem may take payment from chests.
        /// </summary>
        private static int queryDepth, craftingDepth;
        /// <summary>
        /// Holds a value only while queryDepth is above zero. Nested calls reuse the list built by
        /// the outermost Enter.
        /// </summary>
        private static List<Container> sources;

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class Register
        {
            private static void Postfix(Container __instance)
            {
                // Setting nextScan to 0 makes the next Scan rebuild, because Time.time is never
                // below 0.
                if (__instance.m_inventory != null) { Containers.Add(__instance); nextScan = 0; }
            }
        }

        internal static IEnumerable<Container> LoadedContainers => Containers.Where(c => c != null);

        internal static void Initialize(ConfigFile config)
        {
            Enabled = config.Bind("Crafting", "CraftFromChests", false,
                "Use materials from nearby accessible closed chests for crafting, upgrades and building. One toggle and range for all three. Furnace feeding is separate.");
            Radius = config.Bind("Crafting", "ChestRange", 20f, new ConfigDescription(
                "Maximum distance from the player in metres.", new AcceptableValueRange<float>(1f, 100f)));
        }

        /// <summary>
        /// Rejects tombstones, invalid network views, wagons in use, and chests open here or
        /// flagged in use in their shared data. It then requires Radius range, container access,
        /// and ward access when the chest checks guard stones.
        /// </summary>
        internal static bool Eligible(Container c, Player player)
        {
            if (c == null || c.m_inventory == null || c.GetComponentInParent<TombStone>() != null || player == null ||
                c.m_nview == null || !c.m_nview.IsValid() || c.IsInUse() || c.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0)
                return false;
            if (c.m_wagon != null && c.m_wagon.InUse()) return false;
            return Vector3.Distance(player.transform.position, c.transform.position) <= Radius.Value &&
                   c.CheckAccess(player.GetPlayerID()) &&
                   (!c.m_checkGuardStone || PrivateArea.CheckAccess(c.transform.position, 0f, false, false));
        }
        private static bool Accessible(Container c, Player player)
        {
            if (!Eligible(c, player)) return false;
            // A chest that another game owns is requested from it and counts once its data arrived.
            CraftingChestSync.Request(c, player);
            // The chest counts only after the sync step reports ready and this game owns its
            // network object, so reads and saves happen on the owner's copy.
            return CraftingChestSync.Ready(c) && c.m_nview.IsOwner();
        }

        /// <summary>
        /// Save writes the inventory into the chest's data, and Changed then notifies the
        /// inventory's listeners.
        /// </summary>
        internal static void SaveChest(Container chest)
        {
            chest.Save();
            chest.m_inventory.Changed();
        }

        internal static bool IsEnabled => Enabled.Value;
        internal static float ChestRadius => Radius.Value;

        /// <summary>
        /// Returns an empty list when the feature is off or there is no local player. Otherwise it
        /// reloads each scanned chest before handing it out.
        /// </summary>
        internal static List<Container> ExternalSources()
        {
            var player = Player.m_localPlayer;
            if (!Enabled.Value || player == null) return new List<Container>();
            var result = Scan(player, false);
            foreach (var chest in result) chest.Load();
            return result;
        }

        /// <summary>
        /// Takes the first matching ward that belongs to or permits the creator. Example: inside
        /// one foreign ward only gives false, inside a foreign ward and an own ward gives true, and
        /// outside all enabled wards gives true.
        /// </summary>
        internal static bool MachineAccess(Vector3 position, long creator)
        {
            bool confined = false;
            foreach (var area in PrivateArea.m_allAreas)
            {
                if (area == null || !area.IsEnabled() || !area.IsInside(position, 0)) continue;
                if (area.m_piece.GetCreator() == creator || area.IsPermitted(creator)) return true;
                confined = true;
            }
            return !confined;
        }

        internal static List<Container> ForMachine(Vector3 center, long creator, float range = 10)
        {
            Containers.RemoveWhere(c => c == null);
            // The list is sorted nearest first by squared distance, which keeps the same order as
            // true distance.
            return Containers.Where(c => MachineChestAccess.Allowed(c, center, creator, range))
                .OrderBy(c => (c.transform.position - center).sqrMagnitude).ToList();
        }

        private static List<Container> Scan(Player player, bool force)
        {
            // Example: 1 second after a scan, with the player moved 0.5 m, the cached list is
            // reused. A new player, 3 seconds passing, a move over 1 m or force triggers a
            // rebuild.
            if (force || player != scanningPlayer || Time.time >= nextScan || Vector3.Distance(scanPosition, player.transform.position) > 1f)
            {
                Containers.RemoveWhere(c => c == null); CraftingChestSync.Prune();
                nearby = Containers.Where(c => Accessible(c, player))
                    .OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude).ToList();
                // Each chest is reloaded from its stored data so its counts are current before
                // recipes are checked.
                foreach (var chest in nearby) chest.Load();
                scanningPlayer = player;
                scanPosition = player.transform.position;
                nextScan = Time.time + 3f;
            }
            // Even a cached list is filtered again, so a chest opened or moved out of range since
            // the scan drops out.
            return nearby.Where(c => Accessible(c, player)).ToList();
        }

        /// <summary>
        /// Returns false for remote players or when the feature is off, and Exit then does nothing.
        /// Only the outermost or a forced call rebuilds sources, and forced calls also reload every
        /// chest again.
        /// </summary>
        private static bool Enter(Player player, bool force = false)
        {
            if (!Enabled.Value || player == null || player != Player.m_localPlayer) return false;
            if (queryDepth == 0 | force)
            {
                sources = Scan(player, force);
                if (force) foreach (var chest in sources) chest.Load();
            }
            queryDepth++;
            return true;
        }

        /// <summary>
        /// Pairs with Enter. It only decrements when Enter returned true, which keeps queryDepth
        /// balanced.
        /// </summary>
        private static void Exit(bool entered)
        {
            if (!entered) return;
            queryDepth--;
            if (queryDepth == 0) sources = null;
        }

        /// <summary>
        /// Answers only for the local player's own inventory. The chest inventories queried inside
        /// the postfixes fail this check, so those calls are not extended again.
        /// </summary>
        private static bool Query(Inventory inventory) => queryDepth > 0 && sources != null &&
            Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory();

        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        private static class Requirements
        {
            /// <summary>
            /// With discover set, the check uses the player's inventory alone.
            /// </summary>
            private static void Prefix(Player __instance, bool discover, out bool __state) =>
                __state = !discover && Enter(__instance);
            private static void Finalizer(bool __state) => Exit(__state);
        }
        [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
        private static class OneIngredient
        {
            private static void Prefix(Player __instance, out bool __state) => __state = Enter(__instance);
            private static void Finalizer(bool __state) => Exit(__state);
        }
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        private static class RequirementLabel
        {
            private static void Prefix(Player player, bool craft, out bool __state) => __state = Enter(player);
            private static void Finalizer(bool __state) => Exit(__state);
        }
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class Craft
        {
            /// <summary>
            /// Crafting forces a fresh, reloaded chest list and raises craftingDepth so that
            /// RemoveItem calls made inside it take from chests.
            /// </summary>
            private static void Prefix(Player player, out bool __state) { __state = Enter(player, true); if (__state) craftingDepth++; }
            private static void Finalizer(bool __state) { if (__state) craftingDepth--; Exit(__state); }
        }
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class BuildRequirements
        {
            // IsKnown checks are left to the player's own items.
            private static void Prefix(Player __instance, Player.RequirementMode mode, out bool __state) =>
                __state = mode != Player.RequirementMode.IsKnown && Enter(__instance);
            private static void Finalizer(bool __state) => Exit(__state);
        }
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class Build
        {
            /// <summary>
            /// Extends checks only while placement takes input in build mode.
            /// </summary>
            private static void Prefix(Player __instance, bool takeInput, out bool __state) =>
                __state = takeInput && __instance.InPlaceMode() && Enter(__instance);
            private static void Finalizer(bool __state) => Exit(__state);
        }
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class Place
        {
            /// <summary>
            /// Forces a fresh chest list and repeats the CanBuild check against player and chests,
            /// unless placement is free by player flag or global key. On failure it sets the result
            /// to false and skips the native placement.
            /// </summary>
            private static bool Prefix(Player __instance, Piece piece, ref bool __result, out bool __state)
            {
                __state = Enter(__instance, true);
                if (__state && !__instance.m_noPlacementCost &&
                    !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()) &&
                    !__instance.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                { __result = false; return false; }
                return true;
            }
            private static void Finalizer(bool __state) => Exit(__state);
        }
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static class Consume
        {
            private static void Prefix(Player __instance, out bool __state)
            {
                // Forces a rescan only when no query is already open. Inside DoCrafting this call
                // reuses the crafting snapshot. Free placement skips chests.
                __state = !__instance.m_noPlacementCost && Enter(__instance, queryDepth == 0);
                if (__state) craftingDepth++;
            }
            private static void Finalizer(bool __state) { if (__state) craftingDepth--; Exit(__state); }
        }
        [HarmonyPatch(typeof(Inventory), "HaveItem", new[] { typeof(string), typeof(bool) })]
        private static class HaveMaterial
        {
            private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
            {
                // Chests are searched only when the player's own inventory lacks the item.
                if (__result || !Query(__instance)) return;
                foreach (var chest in sources)
                    if (Accessible(chest, Player.m_localPlayer) && chest.m_inventory.HaveItem(name, matchWorldLevel)) { __result = true; return; }
            }
        }
        [HarmonyPatch(typeof(Inventory), "CountItems")]
        private static class Count
        {
            private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
            {
                // Adds chest stock to the player's count. Example: the player holds 3, and chests
                // hold 5 and 4, so the result is 12.
                if (!Query(__instance)) return;
                foreach (var chest in sources)
                    if (Accessible(chest, Player.m_localPlayer)) __result += chest.m_inventory.CountItems(name, quality, matchWorldLevel);
            }
        }
        [HarmonyPatch(typeof(Inventory), "GetItem", new[] { typeof(string), typeof(int), typeof(bool) })]
        private static class Lookup
        {
            private static void Postfix(Inventory __instance, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData __result)
            {
                // Returns the first match in nearest-first chest order.
                if (__result != null || !Query(__instance)) return;
                foreach (var chest in sources)
                    if (Accessible(chest, Player.m_localPlayer))
                    {
                        __result = chest.m_inventory.GetItem(name, quality, isPrefabName);
                        if (__result != null) return;
                    }
            }
        }
        [HarmonyPatch(typeof(Inventory), "ItemCheated", new[] { typeof(string), typeof(int), typeof(bool) })]
        private static class CheatedIngredients
        {
            private static void Postfix(Inventory __instance, string itemName, int quality, bool matchWorldLevel, ref bool __result)
            {
                if (__result || !Query(__instance)) return;
                foreach (var chest in sources)
                    if (Accessible(chest, Player.m_localPlayer) && chest.m_inventory.ItemCheated(itemName, quality, matchWorldLevel))
                    { __result = true; return; }
            }
        }
        [HarmonyPatch(typeof(Inventory), "ItemCheated", new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) })]
        private static class CheatedRecipe
        {
            private static void Postfix(Inventory __instance, Piece.Requirement[] resources, int quality, bool matchWorldLevel, ref bool __result)
            {
                if (__result || !Query(__instance)) return;
                foreach (var chest in sources)
                    if (Accessible(chest, Player.m_localPlayer) && chest.m_inventory.ItemCheated(resources, quality, matchWorldLevel))
                    { __result = true; return; }
            }
        }
        [HarmonyPatch(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        private static class Payment
        {
            private static bool Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
            {
                // Outside crafting or resource consumption, the native removal runs on the
                // player's inventory alone.
                if (craftingDepth == 0 || !Query(__instance)) return true;
                // The player's inventory comes first, then accessible chests nearest first.
                // Matching stacks are collected in that order, with any quality when itemQuality
                // is negative.
                var inventories = new List<Inventory> { __instance };
                inventories.AddRange(sources.Where(c => Accessible(c, Player.m_localPlayer)).Select(c => c.m_inventory));
                var entries = new List<System.Tuple<Inventory, ItemDrop.ItemData>>();
                foreach (var inventory in inventories)
                    foreach (var item in inventory.GetAllItems())
                        if (item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality) &&
                            (!worldLevelBased || item.m_worldLevel >= Game.m_worldLevel))
                            entries.Add(System.Tuple.Create(inventory, item));
                // Allocate receives the stack sizes in entry order and returns an amount per
                // entry. A null result throws before any stack changes.
                int[] allocation = PaymentPlanner.Allocate(entries.Select(entry => entry.Item2.m_stack).ToArray(), amount);
                if (allocation == null) throw new System.InvalidOperationException("GearAndStorage: crafting materials changed during native crafting; payment aborted.");
                var changed = new HashSet<Inventory>();
                // Example: for stacks 4 and 8 and an allocation of 4 and 6, the player's stack
                // reaches 0 and the chest keeps 2.
                for (int i = 0; i < allocation.Length; i++) if (allocation[i] != 0)
                    { entries[i].Item2.m_stack -= allocation[i]; changed.Add(entries[i].Item1); }
                // Emptied stacks are removed straight from each inventory's item list.
                foreach (var inventory in changed) inventory.m_inventory.RemoveAll(item => item.m_stack <= 0);
                // Touched chests are saved and the player's inventory is notified. Returning false
                // then skips the native RemoveItem.
                foreach (var chest in sources.Where(c => changed.Contains(c.m_inventory))) SaveChest(chest);
                if (changed.Contains(__instance)) __instance.Changed();
                return false;
            }
        }
    }
}
