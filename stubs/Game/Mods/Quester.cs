// Stand-in for the Quester mod, the caller that GearAndStorage's QuestIntegration is made for: it reads the API's quest
// state and answers ResolveKill for the next kill as the start's `quester` command asks, reaching the API by reflection
// through the loaded GearAndStorage plugin's assembly.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace Quester
{
    [BepInPlugin("quester", "Quester", "1.0.0")]
    [BepInDependency("cysaza.GearAndStorage", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class QuesterPlugin : BaseUnityPlugin
    {
        static Type api;
        static string mode, quest, attempt;
        static long recipient;
        static BepInEx.Logging.ManualLogSource log;

        void Awake()
        {
            log = Logger;
            api = Chainloader.PluginInfos.TryGetValue("cysaza.GearAndStorage", out var gas) && gas.Instance != null ? gas.Instance.GetType().Assembly.GetType("GearAndStorage.QuestIntegration") : null;
            var resolve = api?.GetEvent("ResolveKill");
            if (resolve == null) return;
            var victim = Expression.Parameter(typeof(ZDO));
            var attacker = Expression.Parameter(typeof(ZDOID));
            var call = Expression.Call(typeof(QuesterPlugin).GetMethod(nameof(Resolve), BindingFlags.NonPublic | BindingFlags.Static), victim, attacker);
            resolve.AddEventHandler(null, Expression.Lambda(resolve.EventHandlerType, Expression.Convert(call, api.GetNestedType("KillCredit")), victim, attacker).Compile());
        }

        static object Get(string name) => api.GetProperty(name).GetValue(null);
        static object Field(object o, string name) => o.GetType().GetField(name).GetValue(o);

        static object Resolve(ZDO victim, ZDOID attacker)
        {
            var m = mode;
            mode = null;
            if (m == null) return null;
            var credit = Activator.CreateInstance(api.GetNestedType("KillCredit"));
            var prefab = ZNetScene.instance.GetPrefab(victim.GetPrefab())?.name;
            var active = Get("Active");
            var values = new Dictionary<string, object> { ["Suppress"] = m == "suppress", ["CreditKiller"] = m == "killer", ["RecipientPlayerID"] = recipient, ["Prefab"] = prefab,
                ["QuestID"] = quest ?? (active == null ? null : Field(active, "ID")), ["AttemptID"] = attempt ?? Get("AttemptID") };
            foreach (var v in values) credit.GetType().GetField(v.Key).SetValue(credit, v.Value);
            log.LogInfo(m == "suppress" ? $"{prefab} kill suppressed"
                : $"{prefab} kill for player {recipient} quest {values["QuestID"]} attempt {values["AttemptID"]}" + (m == "killer" ? ", killer credited too" : ""));
            return credit;
        }

        /// <summary>The start's `quester` command: no words print the API's state; suppress, scope or killer arm the next kill.</summary>
        public static IEnumerable<string> Command(string[] a)
        {
            if (api == null) { yield return "quester: GearAndStorage is not loaded"; yield break; }
            if (a.Length == 0)
            {
                var active = Get("Active");
                yield return $"quester: loaded {Get("IsLoaded")} active {(active == null ? "-" : Field(active, "ID"))} attempt {Get("AttemptID") ?? "-"}";
                if (active != null) foreach (var list in new[] { "KillReqs", "GatherReqs" }) foreach (var o in (System.Collections.IEnumerable)Field(active, list)) yield return $"quester: {Field(o, "Prefab")} {api.GetMethod("Count").Invoke(null, new[] { o })}/{Field(o, "Amount")}";
                yield break;
            }
            if (a[0] != "off" && a[0] != "suppress" && a[0] != "scope" && a[0] != "killer" || a.Length > 4) { yield return "quester: off | suppress | scope|killer [PLAYERID [QUESTID [ATTEMPTID]]]"; yield break; }
            mode = a[0] == "off" ? null : a[0];
            recipient = a.Length > 1 ? long.Parse(a[1]) : 0;
            quest = a.Length > 2 ? a[2] : null;
            attempt = a.Length > 3 ? a[3] : null;
            yield return "quester: next kill " + (mode ?? "passed on");
        }
    }
}
