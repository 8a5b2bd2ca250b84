/*
 * When EpicLoot's types are found by name, adds one magic effect for the equipped coin pouch's
 * tier to the list EpicLoot's active-effect method returns. Invalidate calls EpicLoot's cache
 * reset for a player so the extra effect gets picked up.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace GearAndStorage
{
    internal static class CoinPouchEpicLoot
    {
        /// <summary>
        /// Effects and Values are parallel arrays indexed by pouch tier. Example: tier 2 adds the
        /// effect at position 2 with value 5.
        /// </summary>
        internal static readonly string[] Effects = { "ModifyStaminaRegen", "ModifyMovementSpeed", "AddPoisonResistancePercentage", "AddFrostResistancePercentage", "ModifyStaminaRegen", "ModifyEitrRegen", "AddFireResistancePercentage", "ModifyHealthRegen" };
        internal static readonly float[] Values = { 3, 2, 5, 5, 6, 6, 8, 8 };
        private static readonly Type Extensions = AccessTools.TypeByName("EpicLoot.PlayerExtensions");
        private static readonly MethodInfo Aggregate = Extensions == null ? null : AccessTools.Method(Extensions, "GetAllActiveMagicEffects");
        private static readonly Type Cache = Extensions == null ? null : AccessTools.TypeByName("EpicLoot.EquipmentEffectCache");
        private static readonly MethodInfo Reset = Cache == null ? null : AccessTools.Method(Cache, "Reset", new[] { typeof(Player) });
        private static readonly Type Effect = Extensions == null ? null : AccessTools.TypeByName("EpicLoot.MagicItemEffect");
        private static readonly ConstructorInfo CreateEffect = Effect == null ? null : Effect.GetConstructor(new[] { typeof(string), typeof(float) });
        internal static bool Available => Aggregate != null && CreateEffect != null;
        internal static void Invalidate(Player player) { if (player != null) Reset?.Invoke(null, new object[] { player }); }

        [HarmonyPatch]
        private static class Passive
        {
            /// <summary>
            /// Without the aggregation method or the effect constructor, Harmony skips this patch.
            /// </summary>
            private static bool Prepare() => CoinPouchEpicLoot.Available;
            private static MethodBase TargetMethod() => CoinPouchEpicLoot.Aggregate;
            private static void Postfix(Player player, string effectType, object __result)
            {
                int tier = CoinPouches.Tier(CoinPouches.Equipped(player));
                // A negative tier adds nothing. A null effectType asks for all effects, and
                // otherwise only the tier's matching effect is added.
                if (tier < 0 || (effectType != null && effectType != Effects[tier])) return;
                // The effect is added only when the returned value is a list.
                if (!(__result is IList effects)) return;
                effects.Add(CreateEffect.Invoke(new object[] { Effects[tier], Values[tier] }));
            }
        }
    }
}
