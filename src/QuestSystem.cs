/*
 * Keeps per-character quest progress and drives acceptance, progress credit and rewards. For each
 * local player, progress is loaded once from custom data or a legacy JSON file into a QuestBook
 * built from the current definitions. It is written back after each change and before the game
 * saves the player. Gather progress comes from Harmony hooks on every Inventory.AddItem overload,
 * which compare item counts before and after; kill progress arrives through Credit. About once a
 * second Tick checks whether the active quest is ready, then grants all items or none, marks it
 * complete, raises skills and may accept the next quest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace GearAndStorage;

internal static class QuestSystem
{
    private const string ProgressKey = "GearAndStorage.questProgress";
    internal static ConfigEntry<bool> Enabled;

    internal static void Initialize(ConfigFile config)
    {
        Enabled = config.Bind("Quests", "Enabled", true,
            "Read quest JSON files from GearAndStorage/Quests. One accepted quest, cumulative gather objectives and automatic rewards.");
    }
    internal static Core.QuestBook Book;
    internal static Core.QuestList Definitions = new();
    internal static void SetDefinitions(Core.QuestList list)
    {
        Definitions = list;
        // Rebuilds the book around the existing progress, so a catalog update keeps the player's
        // progress; before any player is loaded, only the list is stored.
        if (Book != null) Book = new Core.QuestBook(list.Quests, Book.Progress);
    }
    internal static void Reset()
    {
        // Clearing loadedPlayer makes the next Tick or spawn reload progress from the player.
        Book = null;
        loadedPlayer = null;
        Definitions = new Core.QuestList();
        notice = "";
        QuestUi.Close();
        QuestUi.ClearCompletion();
    }
    private static string notice = "";
    internal static string Notice { get => GaS.L.Notice(notice); set => notice = value; }
    internal static string Folder => Plugin.Data.Quests;
    private static Player loadedPlayer;
    private static float rewardCheck;

    private static void Load(Player player)
    {
        // Progress is loaded once per player. Without saved custom data, a
        // legacy progress file is imported and saved to the player.
        if (loadedPlayer == player) return;
        // Set before reading. After a failed load, Book stays null and this player is not reloaded
        // on later ticks.
        loadedPlayer = player;
        Notice = "";
        QuestUi.ClearCompletion();
        try
        {
            Core.QuestProgress progress = null;
            if (player.m_customData.TryGetValue(ProgressKey, out string json))
                progress = JsonConvert.DeserializeObject<Core.QuestProgress>(json, QuestFiles.Json);
            else
            {
                string name = player.GetPlayerName();
                // Invalid file-name characters in the player name become underscores when building
                // the legacy path.
                foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                string legacy = Path.Combine(Plugin.Data.Progress, "progress_" + name + ".json");
                if (File.Exists(legacy))
                {
                    progress = JsonConvert.DeserializeObject<Core.QuestProgress>(
                        File.ReadAllText(legacy), QuestFiles.Json);
                    Plugin.Log.LogInfo("Imported quest progress for " + player.GetPlayerName() +
                        " from GearAndStorage/Progress.");
                }
            }
            // Only sets a notice when the saved progress lists more than one accepted quest.
            if (progress?.AcceptedQuestIDs?.Count > 1)
                Notice = GaS.L.T("Převzat jeden aktivní quest; ostatní lze přijmout později.");
            Book = new Core.QuestBook(Definitions.Quests, progress);
            // Saves at once, so progress imported from the legacy file is written into the
            // player's custom data.
            Save();
        }
        catch (Exception e)
        {
            Book = null;
            Notice = GaS.L.T("Postup questů nelze načíst. Podrobnosti jsou v logu.");
            Plugin.Log.LogError("Quest progress not modified: " + e.Message);
        }
    }
    internal static void Save()
    {
        // Nothing is written until a book has been loaded for a player.
        if (loadedPlayer != null && Book != null)
            loadedPlayer.m_customData[ProgressKey] = JsonConvert.SerializeObject(Book.Progress, QuestFiles.Json);
    }
    internal static void Credit(string prefab, int amount, bool kill)
    { if (Enabled.Value && Book != null && Book.Credit(prefab, amount, kill)) Save(); }

    internal static void Accept(Core.QuestDefinition q)
    {
        if (Book == null || !Enabled.Value) return;
        // Checks in order: reward items and skills, then gather item prefabs, then kill prefabs
        // carrying a Character. The first problem becomes the notice and nothing is accepted.
        string problem = RewardProblem(q);
        if (problem == null)
            foreach (var g in q.GatherReqs)
                if (ObjectDB.instance.GetItemPrefab(g.Prefab) == null)
                { problem = GaS.L.T("Chybí předmět úkolu: ") + g.Prefab; break; }
        if (problem == null)
            foreach (var k in q.KillReqs)
                if (ZNetScene.instance?.GetPrefab(k.Prefab)?.GetComponent<Character>() == null)
                { problem = GaS.L.T("Chybí tvor úkolu: ") + k.Prefab; break; }
        if (problem != null) { Notice = problem; return; }
        if (Book.Accept(q.ID)) { Notice = GaS.L.T("Přijato: ") + QuestUi.QuestTitle(q); Save(); }
    }

    internal static void Abandon()
    {
        if (Book == null) return;
        Book.Abandon();
        Notice = GaS.L.T("Quest zrušen.");
        Save();
    }

    internal static void Tick(Player player)
    {
        if (!Enabled.Value || player == null || player.m_isLoading || player.IsDead()) return;
        Load(player);
        // Reward readiness is rechecked at most once per real-time second.
        if (Book == null || !Book.Ready || Time.realtimeSinceStartup < rewardCheck) return;
        rewardCheck = Time.realtimeSinceStartup + 1;
        // No reward is granted while an item is being dragged in the inventory UI; the check
        // repeats a second later.
        if (InventoryGui.instance != null && InventoryGui.instance.m_dragItem != null) return;
        Reward();
    }

    internal static string RewardProblem(Core.QuestDefinition q)
    {
        if (ObjectDB.instance == null) return GaS.L.T("Předměty ještě nejsou načtené.");
        foreach (var r in q.RewardItems)
            if (ObjectDB.instance.GetItemPrefab(r.Prefab)?.GetComponent<ItemDrop>() == null)
                return GaS.L.T("Chybí předmět odměny: ") + r.Prefab;
        foreach (var skill in q.SkillRewards)
            if (!Enum.TryParse(skill.Skill, true, out Skills.SkillType type) ||
                !Enum.IsDefined(typeof(Skills.SkillType), type) ||
                type == Skills.SkillType.None)
                    return GaS.L.T("Neznámá dovednost: ") + skill.Skill;
        return null;
    }

    private static void Reward()
    {
        var q = Book.Active;
        string problem = RewardProblem(q);
        // A missing prefab or unknown skill leaves the quest ready and only sets the notice, so
        // the next check tries again.
        if (problem != null) { Notice = problem; return; }
        var inventory = loadedPlayer.GetInventory();
        var layout = PlayerSlots.Track(loadedPlayer);
        var rewards = new List<ItemDrop.ItemData>();
        foreach (var reward in q.RewardItems)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(reward.Prefab);
            var source = prefab.GetComponent<ItemDrop>().m_itemData;
            int remaining = reward.Amount;
            // Splits each reward into full stacks: 250 of an item with a max stack size of 100
            // becomes 100, 100 and 50.
            while (remaining > 0)
            {
                var clone = source.Clone();
                clone.m_dropPrefab = prefab;
                clone.m_stack = Math.Min(remaining, Math.Max(1, clone.m_shared.m_maxStackSize));
                // Each clone gets the current world level and full durability.
                clone.m_worldLevel = Game.m_worldLevel;
                clone.m_durability = clone.GetMaxDurability();
                remaining -= clone.m_stack; rewards.Add(clone);
            }
        }
        // All or nothing: if the rewards do not all fit in the normal rows, the quest stays ready
        // and the grant is retried at the next check.
        if (!CoinPouches.Grant(inventory, layout.NormalRows, rewards))
        { Notice = GaS.L.T("Splněno — uvolni místo v běžném inventáři pro odměnu."); return; }
        // Marked complete only after the items are placed; a failing skill reward below is logged
        // without undoing completion.
        Book.Complete();
        Save();
        inventory.Changed(false, false);
        var summary = q.RewardItems.Select(r => r.Amount + "× " + QuestUi.ItemName(r.Prefab)).ToList();
        foreach (var skill in q.SkillRewards)
        {
            try
            {
                loadedPlayer.RaiseSkill((Skills.SkillType)Enum.Parse(
                    typeof(Skills.SkillType), skill.Skill, true), skill.Amount);
                summary.Add(QuestUi.SkillName(skill.Skill) + " +" + skill.Amount + " XP");
            }
            catch (Exception e) { Plugin.Log.LogError("Quest skill reward failed: " + e.Message); }
        }
        Notice = GaS.L.T("Splněno: ") + QuestUi.QuestTitle(q);
        QuestUi.ShowCompletion(QuestUi.QuestTitle(q), summary);
        // Any returned quest goes through Accept, which runs the full validation again.
        var next = Core.QuestAutoAccept.Next(Book, q.ID, QuestPreferences.AutoAcceptNext.Value);
        if (next != null) Accept(next);
    }

    private static Dictionary<string, int> Counts(Inventory inventory)
    {
        // Prefab is the stable identity; display names are localized and not unique.
        var counts = inventory.GetAllItems().Where(i => i.m_dropPrefab != null)
            .GroupBy(i => i.m_dropPrefab.name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack), StringComparer.OrdinalIgnoreCase);
        // Coins reported by CoinPouches.Available are added under "Coins", so they count toward
        // gather objectives alongside loose coin stacks.
        int coins = CoinPouches.Available(inventory, "$item_coins", -1, true);
        if (coins > 0) { counts.TryGetValue("Coins", out int current); counts["Coins"] = current + coins; }
        return counts;
    }

    // Vanilla does not notify quest gather progress. Bracket each inventory
    // operation once instead of rescanning after every patched AddItem overload.
    [HarmonyPatch]
    private static class Gather
    {
        private sealed class Scope { internal Dictionary<string, int> Before; }

        /// <summary>
        /// Targets every instance AddItem overload on Inventory, public or not.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return typeof(Inventory).GetMethods(System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Where(m => m.Name == nameof(Inventory.AddItem));
        }

        /// <summary>
        /// Nesting depth of patched AddItem calls. Only the outermost call takes the before
        /// snapshot, so an overload that calls another is counted once.
        /// </summary>
        private static int gatherDepth;
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Inventory __instance, out Scope __state)
        {
            __state = null;
            if (!Enabled.Value || Book?.Active == null ||
                loadedPlayer == null || loadedPlayer.m_isLoading ||
                __instance != loadedPlayer.GetInventory()) return;
            __state = new Scope();
            // An inner call still gets a Scope with Before left null, so its finalizer only
            // decrements the depth and the outer call does the diff.
            if (gatherDepth++ == 0) __state.Before = Counts(__instance);
        }

        /// <summary>
        /// As a Harmony finalizer it also runs when AddItem throws, keeping gatherDepth balanced
        /// with the prefix.
        /// </summary>
        private static void Finalizer(Inventory __instance, Scope __state)
        {
            if (__state == null) return;
            gatherDepth--;
            if (__state.Before == null) return;
            var after = Counts(__instance);
            foreach (var pair in after)
            {
                __state.Before.TryGetValue(pair.Key, out int old);
                // Only increases are credited, as gather progress. Example: 3 of a prefab before
                // and 8 after credits 5; decreases are ignored.
                if (pair.Value > old) Credit(pair.Key, pair.Value - old, false);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Spawn
    {
        private static void Postfix(Player __instance)
        { if (__instance == Player.m_localPlayer && Enabled.Value) Load(__instance); }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    private static class Persist
    {
        /// <summary>
        /// Writes progress into custom data just before the player is saved, so the save includes
        /// it.
        /// </summary>
        private static void Prefix(Player __instance)
        { if (__instance == loadedPlayer) Save(); }
    }
}
