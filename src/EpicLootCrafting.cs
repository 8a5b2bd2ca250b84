/*
 * Offers materials from nearby chests to Epic Loot's inventory provider API when that mod is
 * loaded. The API type is found by name across loaded assemblies and called through reflection, so
 * there is no compile-time dependency. The registered callbacks list, count and remove Material
 * items from ChestCrafting.ExternalSources, and each chest changed by a removal is saved. Shutdown
 * unregisters if registration succeeded.
 */
using System; using System.Linq; using System.Reflection; using GearAndStorage.Core;
namespace GearAndStorage;
// Reflection keeps Epic Loot optional.
internal static class EpicLootCrafting
{
    private static MethodInfo unregister;
    internal static void Initialize()
    {
        try
        {
            // Takes the first loaded assembly that defines the API type.
            Type api = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("EpicLoot.API", false)).FirstOrDefault(t => t is not null);
            if (api is null) return;
            Type[] sig = { typeof(string), typeof(Func<System.Collections.Generic.List<ItemDrop.ItemData>>), typeof(Func<string,int>), typeof(Func<string,int,int>), typeof(Func<ItemDrop.ItemData,int,int>) };
            MethodInfo register = api.GetMethod("RegisterInventoryProvider", sig);
            // The exact signature, static binding and bool return are required before invoking;
            // otherwise the integration is skipped with a warning.
            if (register is null || !register.IsStatic || register.ReturnType != typeof(bool))
            { Plugin.Log.LogWarning("Epic Loot inventory API unavailable; chest integration skipped."); return; }
            if ((bool)register.Invoke(null, new object[]{ Plugin.Id, new Func<System.Collections.Generic.List<ItemDrop.ItemData>>(Items), new Func<string,int>(Count), new Func<string,int,int>(Remove), new Func<ItemDrop.ItemData,int,int>(RemoveExact)}))
            { unregister = api.GetMethod("UnregisterInventoryProvider", new[]{ typeof(string) }); Plugin.Log.LogInfo("Epic Loot optional crafting-material provider registered."); }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Epic Loot integration skipped: " + ex.GetBaseException().Message); }
    }
    internal static void Shutdown()
    { try { unregister?.Invoke(null, new object[]{ Plugin.Id }); } catch (Exception ex) { Plugin.Log.LogWarning(ex.GetBaseException().Message); } unregister = null; }
    private static bool Material(ItemDrop.ItemData item) => item?.m_shared is not null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
    internal static System.Collections.Generic.List<ItemDrop.ItemData> Items()
        => ChestCrafting.ExternalSources().SelectMany(c => c.m_inventory.GetAllItems()).Where(Material).ToList();
    internal static int Count(string name) => Items().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    internal static int Remove(string name, int amount) => Spend(name, null, amount);
    internal static int RemoveExact(ItemDrop.ItemData item, int amount) => Material(item) ? Spend(null, item, amount) : 0;
    /// <summary>
    /// Drains matching stacks chest by chest until the amount is met and returns how much was
    /// actually removed. An exact item is matched by reference, otherwise by name. Example: 10
    /// requested, chest A holds 4, chest B holds 8, so A's stack is removed, B keeps 2, and 10 is
    /// returned.
    /// </summary>
    private static int Spend(string name, ItemDrop.ItemData exact, int amount)
    {
        if (amount <= 0) return 0;
        int remaining = amount;
        foreach (var chest in ChestCrafting.ExternalSources())
        {
            bool changed = false;
            // ToArray takes a snapshot, so removing emptied stacks does not disturb the loop.
            foreach (ItemDrop.ItemData item in chest.m_inventory.GetAllItems().Where(i => Material(i)
                && (exact is not null ? i == exact : i.m_shared.m_name == name)).ToArray())
            {
                int used = Math.Min(remaining, item.m_stack); item.m_stack -= used; remaining -= used;
                changed |= used > 0; if (item.m_stack == 0) chest.m_inventory.m_inventory.Remove(item);
                if (remaining == 0) break;
            }
            // Only chests that actually changed are saved.
            if (changed) ChestCrafting.SaveChest(chest);
            if (remaining == 0) break;
        }
        return amount - remaining;
    }
}
