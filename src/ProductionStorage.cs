/*
 * Moves the finished output of production stations straight into nearby chests. ProductionOptions
 * maps base prefab names to per-station switches, and CanRun gates every path on that switch, on
 * network ownership and on the creator's chest access. CaptureOutput brackets each machine's spawn
 * method, CaptureItem records ItemDrops awakened inside that bracket, and the bracket's postfix
 * passes them to Store. The Flush and Collect postfixes trigger a machine's own release only after
 * CanStoreAll confirms the chests in range can hold the whole yield. ProductionTransfer computes
 * the free room and moves the stacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GearAndStorage;

// Master toggle plus one permission per exact producing-station prefab/piece. Base prefab
// names are used, so "(Clone)" instances share the prefab's configuration.
internal static class ProductionOptions
{
  /// <summary>
  /// Keyed by config key, not by prefab name; Keys translates between the two.
  /// </summary>
  internal static readonly Dictionary<string, ConfigEntry<bool>> Stations = new(StringComparer.Ordinal);
  /// <summary>
  /// Lower-case base prefab names mapped to config keys. The comparison is ordinal, so the case
  /// must match exactly.
  /// </summary>
  internal static readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal)
  {
    ["smelter"] = "Smelter", ["blastfurnace"] = "BlastFurnace", ["charcoal_kiln"] = "CharcoalKiln",
    ["windmill"] = "Windmill", ["piece_spinningwheel"] = "SpinningWheel", ["eitrrefinery"] = "EitrRefinery",
    ["piece_cookingstation"] = "CookingStation", ["piece_cookingstation_iron"] = "IronCookingStation",
    ["piece_oven"] = "Oven", ["fermenter"] = "Fermenter", ["piece_sapcollector"] = "SapCollector"
  };

  internal static void Initialize(ConfigFile config)
  {
    // The legacy master switch seeds the default of every station, then its entry is
    // removed from the config file.
    var global = config.Bind("Production", "StoreOutputInChests", false);
    // Read before the entry is removed. An old file with true makes true the default for every
    // station, while stations already saved in the file keep their own values.
    var enabled = global.Value;
    foreach(var key in Keys.Values)
      Stations[key] = config.Bind("Production", key, enabled, "Automatically store finished output from this station in accessible closed chests. Server controlled.");
    config.Remove(global.Definition);
  }

  internal static bool Allows(string prefab)
  {
    if(prefab == null) return false;
    const string clone = "(Clone)";
    // Strips a single suffix, so "smelter(Clone)" looks up "smelter".
    if(prefab.EndsWith(clone, StringComparison.Ordinal)) prefab = prefab.Substring(0, prefab.Length - clone.Length);
    return Keys.TryGetValue(prefab, out var key) && Stations.TryGetValue(key, out var enabled) && enabled.Value;
  }
}

internal static class ProductionStorage
{
  internal static ConfigEntry<float> Range;
  /// <summary>
  /// One level of a nested capture stack. Parent restores the outer batch, Prefabs names the
  /// outputs that may be captured, and Drops collects them.
  /// </summary>
  sealed class OutputBatch { internal Component Machine; internal OutputBatch Parent; internal HashSet<string> Prefabs; internal readonly HashSet<ItemDrop> Drops = new(); }
  /// <summary>
  /// Each thread has its own stack, so drops awakened on another thread are never attributed to a
  /// batch.
  /// </summary>
  [ThreadStatic] static OutputBatch current;

  internal static void Initialize(ConfigFile config)
  {
    ProductionOptions.Initialize(config);
    Range = config.Bind("Production", "ChestRange", 10f, new ConfigDescription("Maximum distance from the producing machine to a chest in metres. Server controlled.", new AcceptableValueRange<float>(1f, 100f)));
  }

  /// <summary>
  /// On any failure the result is false with creator 0. The creator comes from a Piece on the
  /// machine or one of its parents and is then used to choose which chests are searched.
  /// </summary>
  internal static bool CanRun(Component machine, out long creator)
  {
    creator = 0L;
    if(machine == null || !ProductionOptions.Allows(machine.gameObject.name)) return false;
    var nview = machine.GetComponent<ZNetView>();
    if(nview == null || !nview.IsValid() || !nview.IsOwner()) return false;
    var piece = machine.GetComponent<Piece>() ?? machine.GetComponentInParent<Piece>();
    creator = piece != null ? piece.GetCreator() : 0L;
    return creator != 0L && ChestCrafting.MachineAccess(machine.transform.position, creator);
  }

  /// <summary>
  /// Only simulates; nothing moves. Capacities are summed chest by chest until the amount is
  /// covered: 30 wanted with chests holding 20 and 15 leaves 10 and then -5, so the result is true.
  /// World level matters because stacks only merge at an equal level.
  /// </summary>
  internal static bool CanStoreAll(Component machine, ItemDrop prefab, long amount, bool newWorldLevel = true)
  {
    if(prefab == null || amount <= 0 || !CanRun(machine, out var creator)) return false;
    var item = prefab.m_itemData.Clone(); StackSettings.Apply(item);
    if(newWorldLevel) item.m_worldLevel = (byte)Game.m_worldLevel;
    foreach(var container in ChestCrafting.ForMachine(machine.transform.position, creator, Range.Value))
    {
      container.Load(); amount -= ProductionTransfer.Capacity(container.GetInventory(), item);
      if(amount <= 0) return true;
    }
    return false;
  }

  internal static void Store(Component machine, ItemDrop drop)
  {
    if(drop == null || drop.m_itemData == null || drop.m_itemData.m_stack <= 0 || drop.m_nview == null || !drop.m_nview.IsValid() || !drop.m_nview.IsOwner() || ZNetScene.instance == null || !CanRun(machine, out var creator)) return;
    // Recorded so the finally block saves the drop only if something actually moved.
    var original = drop.m_itemData.m_stack;
    try
    {
      StackSettings.Apply(drop.m_itemData);
      foreach(var container in ChestCrafting.ForMachine(machine.transform.position, creator, Range.Value))
      {
        container.Load();
        var deposited = ProductionTransfer.Deposit(container.GetInventory(), drop.m_itemData);
        if(deposited > 0) container.Save();
        // Stops at the first chest that empties the drop; later chests are not loaded.
        if(drop.m_itemData.m_stack == 0) break;
      }
    }
    catch(Exception e) { Plugin.Log.LogWarning("Production storage: output kept at machine: " + e.Message); }
    finally
    {
      // Saves the reduced stack, and removes the world object through ZNetScene once nothing is
      // left.
      if(drop.m_itemData.m_stack != original)
      {
        try
        {
          drop.Save();
          if(drop.m_itemData.m_stack == 0) ZNetScene.instance.Destroy(drop.gameObject);
        }
        catch(Exception e) { Plugin.Log.LogError("Production storage: cannot save/remove output remainder: " + e.Message); }
      }
    }
  }

  /// <summary>
  /// Names the prefabs that a capture may collect. Any component outside these four types yields an
  /// empty set, so nothing is captured for it.
  /// </summary>
  static HashSet<string> OutputNames(Component machine)
  {
    IEnumerable<ItemDrop> outputs = machine switch
    {
      Smelter s => s.m_conversion.Select(c => c.m_to),
      Fermenter f => f.m_conversion.Select(c => c.m_to),
      CookingStation cooking => cooking.m_conversion.Select(c => c.m_to).Concat(new[] { cooking.m_overCookedItem }),
      SapCollector s => new[] { s.m_spawnItem },
      _ => Array.Empty<ItemDrop>()
    };
    return new HashSet<string>(outputs.Where(i => i != null).Select(i => i.name), StringComparer.Ordinal);
  }

  [HarmonyPatch]
  static class CaptureOutput
  {
    static IEnumerable<MethodBase> TargetMethods()
    {
      const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
      // These spawn methods create the finished drops; the drops made during them are
      // collected instead of duplicating each machine's recipe multipliers.
      yield return typeof(Smelter).GetMethod("Spawn", flags);
      yield return typeof(Fermenter).GetMethod("DelayedTap", flags);
      yield return typeof(CookingStation).GetMethod("SpawnItem", flags);
      yield return typeof(SapCollector).GetMethod("RPC_Extract", flags);
    }
    static void Prefix(Component __instance, out OutputBatch __state)
    {
      // When CanRun fails, a batch with no prefabs is still pushed. It shadows any outer batch so
      // that drops from this call are not claimed by it.
      __state = new OutputBatch { Machine = __instance, Parent = current, Prefabs = CanRun(__instance, out _) ? OutputNames(__instance) : new() };
      current = __state;
    }
    /// <summary>
    /// Because it runs last, drops created by other mods' postfixes on the same method are still
    /// captured.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(OutputBatch __state)
    {
      // The parent is restored before storing, so drops created while storing are not captured by
      // this batch.
      current = __state.Parent;
      foreach(var drop in __state.Drops) Store(__state.Machine, drop);
    }
    /// <summary>
    /// Restores the stack when the patched method throws and Postfix is skipped. Without an
    /// exception it runs too, and the repeated assignment does no harm.
    /// </summary>
    static void Finalizer(OutputBatch __state) { if(__state != null) current = __state.Parent; }
  }
  [HarmonyPatch(typeof(ItemDrop), "Awake")]
  static class CaptureItem
  {
    static void Postfix(ItemDrop __instance)
    {
      // Matching uses the drop prefab name stored in the item data.
      if(current != null && __instance.m_itemData?.m_dropPrefab != null && current.Prefabs.Contains(__instance.m_itemData.m_dropPrefab.name)) current.Drops.Add(__instance);
    }
  }

  [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
  static class FlushSmelter
  {
    static void Postfix(Smelter __instance)
    {
      if(!CanRun(__instance, out _)) return;
      // Flushes only when the whole processed queue fits, so output is never split between chests
      // and the ground. The spawned items go through Spawn, which CaptureOutput brackets.
      var count = __instance.GetProcessedQueueSize();
      if(count <= 0) return;
      var conversion = __instance.GetItemConversion(__instance.m_nview.GetZDO().GetString(ZDOVars.s_spawnOre, ""));
      if(conversion != null && CanStoreAll(__instance, conversion.m_to, count)) __instance.SpawnProcessed();
    }
  }
  [HarmonyPatch(typeof(Fermenter), "SlowUpdate")]
  static class CollectFermenter
  {
    static void Postfix(Fermenter __instance)
    {
      if(!CanRun(__instance, out _) || __instance.GetStatus() != Fermenter.Status.Ready) return;
      // For example, 6 produced items with a stack of 1 need room for 6 units.
      var conversion = __instance.GetItemConversion(__instance.GetContent());
      // Expected amount: producedItems * stack.
      if(conversion?.m_to != null && CanStoreAll(__instance, conversion.m_to, (long)conversion.m_producedItems * conversion.m_to.m_itemData.m_stack)) __instance.RPC_Tap(0L);
    }
  }
  [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.UpdateTick))]
  static class CollectSap
  {
    static void Postfix(SapCollector __instance)
    {
      if(!CanRun(__instance, out _) || Game.instance == null || __instance.m_spawnItem == null) return;
      // For example, ScaleDrops returning 1 at level 3 gives 3. The world level is left as in the
      // prefab.
      var yield = (long)Game.instance.ScaleDrops(__instance.m_spawnItem.m_itemData, 1) * __instance.GetLevel();
      // RPC_Extract is itself a CaptureOutput target, so the drops it creates reach Store.
      if(CanStoreAll(__instance, __instance.m_spawnItem, yield, false)) __instance.RPC_Extract(0L);
    }
  }
  [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
  static class CollectCooking
  {
    static void Postfix(CookingStation __instance)
    {
      // Stations that record a crafter are skipped, as is the case where no player profile is
      // loaded.
      if(!CanRun(__instance, out _) || Game.instance == null || Game.instance.GetPlayerProfile() == null || __instance.m_recordCrafter) return;
      for(var i = 0; i < __instance.m_slots.Length; i++)
      {
        __instance.GetSlot(i, out var item, out _, out _, out _);
        // An empty string marks an empty slot. Each finished slot needs room for one prefab stack,
        // and the first slot that does not fit ends the pass for this tick.
        if(item != "" && __instance.IsItemDone(item))
        {
          var drop = ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>();
          if(!CanStoreAll(__instance, drop, drop != null ? drop.m_itemData.m_stack : 0)) break;
          __instance.RPC_RemoveDoneItem(0L, __instance.transform.position + __instance.transform.forward, 1);
        }
      }
    }
  }
}

internal static class ProductionTransfer
{
  /// <summary>
  /// Empty slots times the maximum stack, plus the room left in existing stacks with the same name,
  /// quality and world level. With a maximum of 50, two empty slots and one stack of 30, that is
  /// 100 + 20 = 120. Items that do not stack only count empty slots.
  /// </summary>
  internal static long Capacity(Inventory inventory, ItemDrop.ItemData item)
  {
    if(item?.m_shared == null || item.m_shared.m_maxStackSize < 1) return 0L;
    var space = (long)Math.Max(0, inventory.GetEmptySlots()) * item.m_shared.m_maxStackSize;
    if(item.m_shared.m_maxStackSize > 1)
      foreach(var existing in inventory.GetAllItems())
        if(existing.m_shared.m_name == item.m_shared.m_name && existing.m_quality == item.m_quality && existing.m_worldLevel == item.m_worldLevel)
          space += Math.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
    return space;
  }

  // Adds the source in chunks that fit and measures the inventory's item count around each
  // normal AddItem call, so only what was actually taken is removed from the source.
  internal static int Deposit(Inventory inventory, ItemDrop.ItemData source)
  {
    var original = source.m_stack;
    while(source.m_stack > 0)
    {
      // The smallest of the remaining stack, one full stack and the free room. With 120 left, a
      // maximum of 50 and room for 70, the chunks are 50 and then 20, after which room is 0 and
      // the loop ends.
      var chunk = (int)Math.Min(Math.Min(source.m_stack, source.m_shared.m_maxStackSize), Capacity(inventory, source));
      if(chunk <= 0) break;
      var trial = source.Clone(); trial.m_stack = chunk;
      var before = Count(inventory);
      var callbackFailed = false;
      int got;
      try { inventory.AddItem(trial); }
      catch (Exception e) {
        callbackFailed = true; Plugin.Log.LogWarning("Production storage: inventory callback failed: " + e.Message);
      }
      // The measured change, clamped to between 0 and the chunk, is what leaves the source.
      got = (int)Math.Max(0L, Math.Min(chunk, Count(inventory) - before));
      source.m_stack -= got;
      // Ends after a thrown callback or a partial acceptance rather than trying again.
      if(callbackFailed || got < chunk) break;
    }
    return original - source.m_stack;
  }
  /// <summary>
  /// Sums as long, so many large stacks cannot overflow int.
  /// </summary>
  static long Count(Inventory inventory) => inventory.GetAllItems().Sum(item => (long)item.m_stack);
}
