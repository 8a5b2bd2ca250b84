/*
 * Refuels coal-burning smelters and queues raw ore from nearby chests just before the game's own
 * smelter update runs on the owning client. Initialize must bind the setting before the patch
 * runs, because Prefix reads Enabled.Value. The prefix resolves the creator of the smelter's piece
 * and checks machine access. It then works out the remaining fuel and ore capacity and walks the
 * chests from ChestCrafting.ForMachine, moving units until both capacities reach zero.
 * MachineChestAccess holds the per-chest test: owned here, not in use, not a tombstone or a wagon
 * in use, within range, and permitted for the creator.
 */
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using System;
using GearAndStorage.Core;

namespace GearAndStorage
{
    internal static class FurnaceFeeding
    {
        static ConfigEntry<bool> Enabled;
        internal static void Initialize(ConfigFile config) =>
            Enabled = config.Bind("Furnaces", "AutoFeedCoalAndOre", false,
            "Automatically supply coal and raw ore from accessible closed chests within a fixed 10 metres of the furnace. Only coal-fuelled furnaces and accepted raw ores; no wood, food or refined bars. Output collection has its own Production setting.");

        /// <summary>Feed coal and ore before the vanilla owner update consumes fuel.</summary>
        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        static class Feed
        {
            static void Prefix(Smelter __instance)
            {
                // Only the network owner feeds, so a single client changes the fuel and the queue;
                // smelters whose fuel item is not named Coal are left alone.
                if (!Enabled.Value || __instance.m_nview == null || !__instance.m_nview.IsValid() ||
                    !__instance.m_nview.IsOwner() || __instance.m_fuelItem == null ||
                    __instance.m_fuelItem.gameObject.name != "Coal")
                    return;
                var piece = __instance.GetComponent<Piece>() ?? __instance.GetComponentInParent<Piece>();
                // Without a Piece the creator is 0, and the next check stops feeding.
                long creator = piece ? piece.GetCreator() : 0L;
                if (creator == 0L || !ChestCrafting.MachineAccess(__instance.transform.position, creator))
                    return;
                int fuelSpace = FurnacePolicy.FuelSpace(__instance.GetFuel(), __instance.m_maxFuel);
                // Free ore capacity comes from the current queue; e.g. a maximum of 10 with 7
                // queued gives 3, and an overfull queue clamps to 0.
                int oreSpace = Math.Max(0, __instance.m_maxOre - __instance.GetQueueSize());
                if (fuelSpace == 0 && oreSpace == 0) return;
                foreach (var container in ChestCrafting.ForMachine(__instance.transform.position,creator,10f))
                {
                    var inv = container.GetInventory(); bool moved = false;
                    // The array copy keeps the loop stable while stacks shrink; emptied entries
                    // are removed only after the loop.
                    foreach (var item in inv.GetAllItems().ToArray())
                    {
                        string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
                        int take = 0;
                        // Each item feeds either fuel or ore, never both; coal goes to fuel even
                        // while ore space remains.
                        if (prefab == "Coal" && fuelSpace > 0)
                        { take = Math.Min(item.m_stack, fuelSpace);
                          __instance.SetFuel(__instance.GetFuel() + take);
                          fuelSpace -= take; }
                        else if (oreSpace > 0 && FurnacePolicy.IsRawOre(prefab) &&
                                 __instance.IsItemAllowed(prefab))
                        { take = Math.Min(item.m_stack, oreSpace);
                          // Ore is queued one unit per call, so taking 3 ore adds three queue
                          // entries, each carrying the cheated flag of the source stack.
                          for (int n = 0; n < take; n++)
                              __instance.QueueOre(prefab, item.m_cheated);
                          oreSpace -= take; }
                        if (take == 0) continue;
                        item.m_stack -= take; moved = true;
                    }
                    if (moved)
                    {
                        // Stacks brought down to zero are dropped in one pass, and a single change
                        // notification is then raised for this chest.
                        inv.m_inventory.RemoveAll(item => item.m_stack <= 0);
                        inv.Changed(false, false);
                    }
                    // Searching further chests stops once both fuel and ore are full.
                    if (fuelSpace == 0 && oreSpace == 0) return;
                }
            }
        }
    }

    internal static class MachineChestAccess
    {
        /// <summary>
        /// Returns true only when every condition holds; the guard-stone test applies only to
        /// chests flagged to respect it, and it reuses the same machine access check as the
        /// smelter.
        /// </summary>
        internal static bool Allowed(Container chest, Vector3 center, long creator, float range)
        {
            if (chest != null && !(chest.m_inventory is null) &&
                !chest.GetComponentInParent<TombStone>() && chest.m_nview != null &&
                chest.m_nview.IsValid() && chest.m_nview.IsOwner() && !chest.IsInUse() &&
                chest.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0 &&
                (chest.m_wagon == null || !chest.m_wagon.InUse()) &&
                Vector3.Distance(center, chest.transform.position) <= range &&
                chest.CheckAccess(creator) &&
                (!chest.m_checkGuardStone ||
                 ChestCrafting.MachineAccess(chest.transform.position, creator)))
                return true;
            return false;
        }
    }
}
