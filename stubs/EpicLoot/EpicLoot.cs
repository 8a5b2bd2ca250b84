// Stand-in for the Epic Loot mod: its inventory-provider API, the player's active magic effects with their cache,
// and console entry points (Terminal) that print effects and call the registered providers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EpicLoot
{
    // The mod as BepInEx loads it, under the id that GearAndStorage names as a soft dependency.
    [BepInEx.BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "1.0.0")]
    public sealed class EpicLootPlugin : BepInEx.BaseUnityPlugin { }

    public class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;
        public MagicItemEffect(string type, float value) { EffectType = type; EffectValue = value; }
    }

    internal sealed class Provider
    {
        public Func<string, int> Count;
        public Func<string, int, int> Remove;
    }

    public static class API
    {
        internal static readonly Dictionary<string, Provider> Providers = new Dictionary<string, Provider>();

        public static bool RegisterInventoryProvider(string id, Func<List<ItemDrop.ItemData>> items, Func<string, int> count, Func<string, int, int> remove, Func<ItemDrop.ItemData, int, int> removeExact)
        {
            if (id == null || Providers.ContainsKey(id)) return false;
            Providers[id] = new Provider { Count = count, Remove = remove };
            return true;
        }
        public static bool UnregisterInventoryProvider(string id) => Providers.Remove(id);
    }

    public static class PlayerExtensions
    {
        // No item of the stand-in game carries magic data; effects come only from other mods' patches.
        public static List<MagicItemEffect> GetAllActiveMagicEffects(this Player player, string effectType = null) => new List<MagicItemEffect>();
    }

    public static class EquipmentEffectCache
    {
        static readonly Dictionary<Player, List<MagicItemEffect>> cache = new Dictionary<Player, List<MagicItemEffect>>();
        public static List<MagicItemEffect> Get(Player player) => cache.TryGetValue(player, out var effects) ? effects : cache[player] = player.GetAllActiveMagicEffects();
        public static void Reset(Player player) => cache.Remove(player);
    }

    public static class Terminal
    {
        /// <summary>The local player's active magic effects as Epic Loot's cache holds them.</summary>
        public static string[] Effects()
        {
            var player = Player.m_localPlayer;
            if (player == null) return new[] { "no local player" };
            var effects = EquipmentEffectCache.Get(player);
            return effects.Count == 0 ? new[] { "no active magic effects" } : effects.Select(e => e.EffectType + " " + e.EffectValue).ToArray();
        }
        /// <summary>How many of the material (its m_shared.m_name) each registered provider offers.</summary>
        public static string[] Count(string name) => Call(p => p.Count(name));
        /// <summary>Takes the material from each registered provider; prints the amount each removed.</summary>
        public static string[] Take(string name, int amount) => Call(p => p.Remove(name, amount));
        static string[] Call(Func<Provider, int> call) =>
            API.Providers.Count == 0 ? new[] { "no inventory provider registered" } : API.Providers.Select(p => p.Key + ": " + call(p.Value)).ToArray();
    }
}
