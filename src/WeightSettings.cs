/*
 * Scales item weights by a configured percentage and shifts the player's base carry limit, through
 * Harmony postfixes on the game's weight methods.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace GearAndStorage;

internal static class WeightSettings {
  internal static ConfigEntry<int> Reduction;
  internal static ConfigEntry<int> BaseCapacity;

  [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
  private static class Weight { private static void Postfix(ref float __result) { __result *= 1 - Reduction.Value / 100f; } }
  [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetNonStackedWeight))]
  private static class UnitWeight { private static void Postfix(ref float __result) { __result *= 1 - Reduction.Value / 100f; } }
  [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetTotalWeight))]
  private static class TotalWeight { private static void Postfix(Inventory __instance, ref float __result) { __result = __instance.GetAllItems().Sum(item => item.GetWeight()); } }
  [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
  private static class Capacity { private static void Postfix(ref float __result) { __result += (BaseCapacity.Value - 300) * Game.m_carryWeightRate; } }
  internal static void Initialize(ConfigFile config) {
    Reduction = config.Bind("Weight", "ReductionPercent", 0, new ConfigDescription("Reduce all item weights by this percentage. 100 means zero weight.", new AcceptableValueList<int>(0, 25, 50, 70, 100)));
    // Allowed values run from 6 × 50 = 300 to 40 × 50 = 2000 in steps of 50.
    BaseCapacity = config.Bind("Weight", "BaseCarryCapacity", 300, new ConfigDescription("Base carry capacity in steps of 50 (vanilla 300). Equipment bonuses and the world carry modifier remain separate.", new AcceptableValueList<int>(Enumerable.Range(6, 35).Select(x => x * 50).ToArray())));
  }
}
