/*
 * Raises the stack limits of item types by a configured percentage while remembering each type's
 * original limit, so the limit can be recomputed whenever the setting changes. SharedData objects
 * are tracked weakly: known finds each one's State, and the states list lets Refresh visit them
 * all, dropping any that were collected. Apply is hooked into ObjectDB setup, ItemDrop Awake,
 * ItemData.Clone and inventory Load/AddItem. Refresh repeats it over prefabs, tracked inventories,
 * ground drops and every state, both when the setting changes and through Tick at most every 2 s.
 * A transpiler and a SetStack prefix deal with stacks that are already larger than the current
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using GearAndStorage.Core;
using HarmonyLib;
using UnityEngine;

namespace GearAndStorage;

internal static class StackSettings
{
    /// <summary>
    /// Restricted to multiples of 50 from 0 to 500.
    /// </summary>
    internal static ConfigEntry<int> Increase;
    /// <summary>
    /// Weak keys, so tracking a SharedData does not keep it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, State> known = new();
    private static readonly List<State> states = new();
    private static readonly ConditionalWeakTable<Inventory, object> inventories = new();
    private static readonly List<WeakReference<Inventory>> inventoryRefs = new();
    /// <summary>
    /// Makes a nested Refresh call return at once instead of running a second pass.
    /// </summary>
    private static bool refreshing;
    private static float nextRefresh;
    /// <summary>
    /// Reads as 0 until Initialize has bound the entry.
    /// </summary>
    private static int Percent => Increase?.Value ?? 0;

    internal static void Initialize(ConfigFile config)
    {
        Increase = config.Bind("Stacks", "IncreasePercent", 0, new ConfigDescription("Extra stack capacity: 0 disables; 50 = 1.5x, 100 = 2x, 500 = 6x. Stackable items only. Fractions round up. Existing larger stacks are preserved when lowering the limit.", new AcceptableValueList<int>(Enumerable.Range(0, 11).Select(n => n * 50).ToArray())));
        Increase.SettingChanged += (_, _) => Refresh();
    }

    private sealed class State
    {
        internal WeakReference<ItemDrop.ItemData.SharedData> Shared;
        internal StackBaseline Baseline;
    }

    /// <summary>
    /// Only the first call for a SharedData records a baseline; it also writes that original value
    /// back as the limit. Later calls return the existing state and ignore the original passed in.
    /// </summary>
    private static State Track(ItemDrop.ItemData.SharedData shared, int original)
    {
        if (known.TryGetValue(shared, out var existing)) return existing;
        var state = new State { Shared = new(shared), Baseline = new(original) };
        shared.m_maxStackSize = original;
        known.Add(shared, state);
        states.Add(state);
        return state;
    }

    /// <summary>
    /// The new limit is computed by StackBaseline.Update from the current limit and the percent.
    /// </summary>
    private static void Update(State state, ItemDrop.ItemData.SharedData shared) => shared.m_maxStackSize = state.Baseline.Update(shared.m_maxStackSize, Percent);

    /// <summary>
    /// An item whose SharedData differs from its drop prefab's first has the prefab tracked and
    /// updated. The copy's baseline then comes from the prefab's state through OriginalForCopy,
    /// rather than from the copy's current limit alone.
    /// </summary>
    internal static void Apply(ItemDrop.ItemData item)
    {
        var shared = item?.m_shared;
        if (shared == null) return;
        // Coins always get the pouch stack size and are never tracked.
        if (shared.m_name == "$item_coins")
        {
            shared.m_maxStackSize = CoinPouchState.StackSize;
            return;
        }
        if (!known.TryGetValue(shared, out var state))
        {
            var original = shared.m_maxStackSize;
            var sourceShared = item.m_dropPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (sourceShared != null && sourceShared != shared)
            {
                var sourceState = Track(sourceShared, sourceShared.m_maxStackSize);
                Update(sourceState, sourceShared);
                original = sourceState.Baseline.OriginalForCopy(original);
            }
            state = Track(shared, original);
        }
        Update(state, shared);
    }

    /// <summary>
    /// Each inventory is recorded once; the weak references let Refresh skip inventories that have
    /// been collected.
    /// </summary>
    private static void TrackInventory(Inventory inventory)
    {
        if (inventory == null || inventories.TryGetValue(inventory, out _)) return;
        inventories.Add(inventory, new());
        inventoryRefs.Add(new(inventory));
    }

    private static void Prefabs(ObjectDB db)
    {
        if (db == null) return;
        foreach (var prefab in db.m_items)
            if (prefab != null) Apply(prefab.GetComponent<ItemDrop>()?.m_itemData);
    }

    /// <summary>
    /// Prefabs come first so that copies met later find their prefab's state. The lists are walked
    /// backwards so RemoveAt does not skip entries. The finally block clears the guard even if an
    /// Apply throws.
    /// </summary>
    internal static void Refresh()
    {
        if (refreshing) return;
        refreshing = true;
        try
        {
            Prefabs(ObjectDB.instance);
            for (var i = inventoryRefs.Count - 1; i >= 0; i--)
            {
                if (!inventoryRefs[i].TryGetTarget(out var inventory)) { inventoryRefs.RemoveAt(i); continue; }
                foreach (var item in inventory.m_inventory) Apply(item);
            }
            foreach (var drop in ItemDrop.s_instances) if (drop != null) Apply(drop.m_itemData);
            for (var i = states.Count - 1; i >= 0; i--)
                if (states[i].Shared.TryGetTarget(out var shared)) Update(states[i], shared);
                else states.RemoveAt(i);
        }
        finally { refreshing = false; }
    }

    internal static void Tick()
    {
        if (Time.realtimeSinceStartup < nextRefresh) return;
        // Uses real time, so pausing or time scaling does not change the 2 s interval.
        nextRefresh = Time.realtimeSinceStartup + 2f;
        Refresh();
    }

    [HarmonyPatch]
    private static class Database
    {
        private static IEnumerable<MethodBase> TargetMethods() => new[] { "Awake", "CopyOtherDB", "UpdateRegisters" }
            .Select(name => AccessTools.Method(typeof(ObjectDB), name));
        /// <summary>
        /// Last priority makes this run after other postfixes on ObjectDB setup, so items they
        /// register are covered.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void Postfix(ObjectDB __instance) => Prefabs(__instance);
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static class Spawn
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void Postfix(ItemDrop __instance) => Apply(__instance.m_itemData);
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "Clone")]
    private static class Clone
    {
        /// <summary>
        /// The source item's limit is brought up to date before it is copied.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData __instance) => Apply(__instance);
    }

    [HarmonyPatch]
    private static class InventoryItems
    {
        /// <summary>
        /// Targets every Load overload and every AddItem overload that takes an ItemData.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == "Load" || (m.Name == "AddItem" && m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))));
        /// <summary>
        /// VeryHigh priority runs this ahead of most other prefixes, so each ItemData argument has
        /// its limit applied first.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)] private static void Prefix(Inventory __instance, object[] __args)
        {
            TrackInventory(__instance);
            foreach (var arg in __args) if (arg is ItemDrop.ItemData item) Apply(item);
        }
    }

    /// <summary>
    /// Redirects every call to Mathf.Min(int, int) to StackPolicy.LoadedAmount. The count check
    /// runs only after the last instruction has been yielded, and it throws unless exactly one call
    /// was found, so a changed method fails to patch instead of being rewritten wrongly.
    /// </summary>
    internal static IEnumerable<CodeInstruction> RewriteLoadClamp(IEnumerable<CodeInstruction> instructions)
    {
        var min = typeof(Mathf).GetMethod(nameof(Mathf.Min), new[] { typeof(int), typeof(int) });
        var preserve = typeof(StackPolicy).GetMethod(nameof(StackPolicy.LoadedAmount), BindingFlags.NonPublic | BindingFlags.Static);
        var count = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, min))
            { instruction.operand = preserve; count++; }
            yield return instruction;
        }
        if (count != 1) throw new InvalidOperationException("Inventory stack load clamp changed; expected one call, found " + count);
    }

    [HarmonyPatch]
    private static class PreserveLoadedStack
    {
        /// <summary>
        /// Single throws unless exactly one non-public AddItem has 14 parameters with an int first.
        /// </summary>
        private static MethodBase TargetMethod() => typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(m => m.Name == "AddItem" && m.GetParameters().Length == 14 && m.GetParameters()[0].ParameterType == typeof(int));
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => RewriteLoadClamp(instructions);
    }

    [HarmonyPatch(typeof(ItemDrop), "SetStack")]
    private static class PreserveGroundRemainder
    {
        private static bool Prefix(ItemDrop __instance, int stack)
        {
            Apply(__instance.m_itemData);
            // The stack is kept directly only when the new size is above the limit and not above
            // the current stack, and this client owns a valid network view. For example, with a
            // limit of 50 and a stack of 80, SetStack(70) keeps 70. Every other case goes to the
            // game's method.
            if (stack <= __instance.m_itemData.m_shared.m_maxStackSize || stack > __instance.m_itemData.m_stack || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return true;
            __instance.m_itemData.m_stack = stack;
            __instance.Save();
            return false;
        }
    }
}
