/*
 * Decides which items may pass through portals and makes the game's own teleport checks and item
 * displays follow that decision. Initialize builds one Rule per biome from config entries, and
 * CanTransport tests an item against those rules, their manual flags and per-world keys. The altar
 * postfix sets a biome's world key when its listed trophy is mounted. The Inventory.IsTeleportable
 * postfix and the rewritten grid and tooltip reads all consult CanTransport. Initialize has to run
 * before any patched method executes, because the rules and AutoUnlock are read without null
 * checks.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace GearAndStorage;

// Server-configurable portal rules. Restricted items of a biome become teleportable once
// that biome's boss trophy is mounted on a guardian-power altar, which sets a permanent
// world key. The manual entries are an additional override and never revoke an unlock.
internal static class PortalRules
{
  /// <summary>
  /// Gates both halves of the trophy unlock: setting keys at the altar and honouring them in
  /// CanTransport. Turning it off makes keys already set ignored, but it does not remove them.
  /// </summary>
  static ConfigEntry<bool> AutoUnlock;
  sealed class Rule
  {
    internal string Biome;
    /// <summary>
    /// The key is derived from the biome name, so "BlackForest" gives
    /// "gearandstorage_portals_blackforest".
    /// </summary>
    internal string WorldKey => "gearandstorage_portals_" + Biome.ToLowerInvariant();
    internal ConfigEntry<bool> Manual;
    internal ConfigEntry<string> Items, Trophy;
  }
  /// <summary>
  /// Filled in Initialize order. An item listed under several biomes passes as soon as any one of
  /// those rules is unlocked.
  /// </summary>
  static readonly List<Rule> Rules = new();

  internal static void Initialize(ConfigFile config)
  {
    AutoUnlock = config.Bind("Portals", "UnlockOnTrophyAtAltar", true, "Permanently unlock the biome for this world when its boss trophy is mounted at the sacrificial stones. Boss kills and decorative item stands do not count.");
    Add(config, "Meadows", "TrophyEikthyr", "");
    Add(config, "BlackForest", "TrophyTheElder", "CopperOre,TinOre,Copper,Tin,Bronze");
    Add(config, "Swamp", "TrophyBonemass", "IronScrap,Iron");
    Add(config, "Mountain", "TrophyDragonQueen", "SilverOre,Silver,DragonEgg");
    Add(config, "Plains", "TrophyGoblinKing", "BlackMetalScrap,BlackMetal");
    Add(config, "Mistlands", "TrophySeekerQueen", "DvergrNeedle,CopperScrap");
    Add(config, "AshLands", "TrophyFader", "FlametalOreNew,FlametalNew,FlametalOre,Flametal");
    // DeepNorth and Ocean have no default trophy, so only their manual flag can unlock them.
    Add(config, "DeepNorth", "", "Gold");
    Add(config, "Ocean", "", "");
  }

  static void Add(ConfigFile config, string biome, string trophy, string items) => Rules.Add(new Rule {
    Biome = biome,
    Manual = config.Bind("Portals", "Allow" + biome, false, "Additionally allow restricted items of " + biome + " even before the trophy unlock. False does not revoke an altar unlock."),
    Items = config.Bind("Portals.Items", biome, items, "Comma-separated item prefab names assigned to this biome. Unknown items remain blocked; extend for modded items."),
    Trophy = config.Bind("Portals.Trophies", biome, trophy, "Boss trophy prefab mounted on a guardian-power altar. Empty means no automatic trophy unlock for this biome.")
  });

  /// <summary>
  /// Matches whole comma-separated entries after trimming, ignoring case, so "CopperOre, Tin"
  /// contains "tin" but not "Ti".
  /// </summary>
  static bool Contains(string csv, string value)
  {
    foreach(var candidate in csv.Split(','))
      if(string.Equals(candidate.Trim(), value, System.StringComparison.OrdinalIgnoreCase)) return true;
    return false;
  }

  internal static bool CanTransport(ItemDrop.ItemData item)
  {
    // Items with a tool tier of 1000 or more are refused before the game's own teleport flag is
    // even checked.
    if(item?.m_shared == null || item.m_shared.m_toolTier >= 1000) return false;
    if(item.m_shared.m_teleportable) return true;
    // Rules match on the drop prefab's name, so an item without a drop prefab can never be
    // unlocked by a rule.
    if(item.m_dropPrefab == null) return false;
    // When ZoneSystem is absent, no world key is read and only the manual flags can unlock a rule.
    foreach(var rule in Rules)
      if(Contains(rule.Items.Value, item.m_dropPrefab.name)
          && (rule.Manual.Value || (AutoUnlock.Value && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(rule.WorldKey))))
        return true;
    return false;
  }

  // Replaces the single m_shared.m_teleportable read with CanTransport so the display
  // matches the transport rules.
  internal static IEnumerable<CodeInstruction> RewriteDisplay(IEnumerable<CodeInstruction> instructions)
  {
    var code = instructions.ToList();
    var shared = typeof(ItemDrop.ItemData).GetField("m_shared");
    var teleportable = typeof(ItemDrop.ItemData.SharedData).GetField("m_teleportable");
    var method = typeof(PortalRules).GetMethod("CanTransport", BindingFlags.NonPublic | BindingFlags.Static);
    var rewrote = 0;
    // Looks for the pair ldfld m_shared, ldfld m_teleportable. The ItemData reference is already
    // on the stack, so turning the first into a nop and the second into a call passes it to the
    // static CanTransport, whose bool takes the field's place. Editing the instructions in place
    // keeps their labels and blocks.
    for(var i = 0; i + 1 < code.Count; i++)
    {
      if(code[i].opcode != OpCodes.Ldfld || !Equals(code[i].operand, shared)) continue;
      if(code[i + 1].opcode != OpCodes.Ldfld || !Equals(code[i + 1].operand, teleportable)) continue;
      code[i].opcode = OpCodes.Nop;
      code[i].operand = null;
      code[i + 1].opcode = OpCodes.Call;
      code[i + 1].operand = method;
      rewrote++;
    }
    // Anything other than exactly one match throws, so the patch fails instead of leaving a
    // display that disagrees with transport.
    if(rewrote != 1) throw new System.InvalidOperationException("Portal display patch expected one teleport flag read, found " + rewrote);
    return code;
  }

  [HarmonyPatch]
  static class Display
  {
    /// <summary>
    /// Each target is transpiled separately, so each one must contain exactly one such read. The
    /// tooltip is chosen by its six-parameter overload.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
      yield return AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui));
      yield return AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });
    }
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => RewriteDisplay(instructions);
  }

  [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
  static class Altar
  {
    static void Postfix(ItemStand __instance)
    {
      // Only item stands that carry a guardian power count as altars.
      if(!AutoUnlock.Value || ZoneSystem.instance == null || __instance.m_guardianPower == null || !__instance.HaveAttachment() || ObjectDB.instance == null) return;
      var item = ObjectDB.instance.GetItemPrefab(__instance.GetAttachedItem());
      if(item == null) return;
      // Every rule is checked, so a trophy listed for several biomes unlocks all of them. A key
      // that is already set is skipped, so the log line appears only once per biome.
      foreach(var rule in Rules)
        if(!string.IsNullOrWhiteSpace(rule.Trophy.Value) && Contains(rule.Trophy.Value, item.name) && !ZoneSystem.instance.GetGlobalKey(rule.WorldKey))
        {
          ZoneSystem.instance.SetGlobalKey(rule.WorldKey);
          Plugin.Log.LogInfo("Portal transport unlocked for this world: " + rule.Biome + " (trophy at altar).");
        }
    }
  }

  [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
  static class Teleport
  {
    static void Postfix(Inventory __instance, ref bool __result)
    {
      // Only turns a false result into true. A single item that fails CanTransport leaves the
      // game's refusal in place.
      if(__result) return;
      foreach(var item in __instance.GetAllItems()) if(!CanTransport(item)) return;
      __result = true;
    }
  }
}
