/*
 * Draws the quest journal window, the compact tracker beside the minimap and a timed completion
 * banner, all with Unity's immediate-mode GUI. Tick runs the open/close logic, and Draw renders
 * either the journal or the tracker; the Harmony patches read the shared Open flag to keep input,
 * mouse capture and the game menu away from the game while the journal is up. The journal's line
 * list is rebuilt from QuestSystem.Book.Definitions only when that list or the language code
 * changes, and selection, page, search and scroll positions persist in static fields between
 * frames. Quest actions go back through QuestSystem.Accept and Abandon.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GearAndStorage.Core;
using UnityEngine;

namespace GearAndStorage
{
internal static class QuestUi
{
    /// <summary>
    /// Shared with the patches below; while true, player input is dropped, the cursor stays free
    /// and the game menu's Update is skipped.
    /// </summary>
    internal static bool Open;
    private static ConfigEntry<KeyboardShortcut> key;
    private static ConfigEntry<Vector2> offset;
    private static ConfigEntry<float> width;
    /// <summary>
    /// Separate scroll positions for the journal list, the tracker and the completed panel, so
    /// resetting one leaves the others alone.
    /// </summary>
    private static Vector2 scroll, hudScroll, completedScroll;
    private static int page;
    private static string search = "";
    private static bool editingSearch;
    /// <summary>
    /// Quest lines built for the journal; navigationSource and navigationLanguage record what they
    /// were built from so UpdateNavigation can skip rebuilding.
    /// </summary>
    private static List<QuestLine> lines = new List<QuestLine>();
    private static List<QuestDefinition> navigationSource;
    private static string selectedLine, navigationLanguage;
    private static GUIStyle body, title, small, button, panel;
    private static string completionTitle, completionRewards;
    /// <summary>
    /// Unscaled-time deadline for the completion banner; the banner shows while Time.unscaledTime
    /// is below it.
    /// </summary>
    private static float completionUntil;

    /// <summary>
    /// Forcing the result to false while the journal is open makes the player ignore keyboard
    /// input.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    private static class BlockInput { private static void Postfix(ref bool __result) { if (Open) __result = false; } }

    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
    private static class BlockController { private static void Postfix(ref bool __result) { if (Open) __result = false; } }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    private static class Mouse
    {
        /// <summary>
        /// Returning false skips the game's own mouse capture, so the cursor stays unlocked and
        /// visible over the journal.
        /// </summary>
        private static bool Prefix()
        {
            if (!Open) return true;
            ZCursor.LockState = CursorLockMode.None; ZCursor.Show();
            return false;
        }
    }

    /// <summary>
    /// Skipping Menu.Update while open keeps Escape from opening the game menu, leaving Tick to use
    /// Escape to close the journal.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    private static class Escape { private static bool Prefix() => !Open; }

    internal static void ClearCompletion() { completionUntil = 0f; }

    /// <summary>
    /// Shows the title and rewards for 8 seconds of unscaled time, so the banner still expires
    /// while the game's time scale is zero; an empty reward list shows the "none" text.
    /// </summary>
    internal static void ShowCompletion(string questTitle, IEnumerable<string> rewards)
    {
        completionTitle = questTitle;
        var rewardText = string.Join(", ", rewards);
        completionRewards = GaS.L.T("Odměna: ") + (rewardText.Length == 0 ? GaS.L.T("žádná") : rewardText);
        completionUntil = Time.unscaledTime + 8f;
    }

    private static void DrawCompletion()
    {
        if (Time.unscaledTime >= completionUntil) return;
        // The banner is up to 460 px wide and shrinks to leave 12 px each side on narrow screens;
        // its height is the title plus reward text measured at the inner width, plus padding and a
        // 6 px gap, and it sits 18% down the screen.
        var width = Mathf.Min(460, Screen.width - 24);
        var contentWidth = width - panel.padding.horizontal;
        var titleHeight = title.CalcHeight(new GUIContent(GaS.L.T("QUEST SPLNĚN: ") + completionTitle), contentWidth);
        var rewardHeight = body.CalcHeight(new GUIContent(completionRewards), contentWidth);
        var rect = new Rect((Screen.width - width) / 2f, Screen.height * 0.18f, width, titleHeight + rewardHeight + panel.padding.vertical + 6f);
        GUI.Box(rect, GUIContent.none, panel);
        GUI.Label(new Rect(rect.x + panel.padding.left, rect.y + panel.padding.top, contentWidth, titleHeight), GaS.L.T("QUEST SPLNĚN: ") + completionTitle, title);
        GUI.Label(new Rect(rect.x + panel.padding.left, rect.y + panel.padding.top + titleHeight + 6f, contentWidth, rewardHeight), completionRewards, body);
    }

    internal static void Initialize(ConfigFile config)
    {
        QuestPreferences.Initialize(config);
        // Binds the journal shortcut and the tracker placement; Width is limited to 220–600 px by
        // the acceptable range.
        key = config.Bind("Controls", "QuestJournal", new KeyboardShortcut(KeyCode.L), "Open the quest journal.");
        offset = config.Bind("QuestsUI", "Offset", Vector2.zero, "Quest tracker offset from its position to the left of the minimap: X right, Y down, in screen pixels.");
        width = config.Bind("QuestsUI", "Width", 280f, new ConfigDescription("Compact quest tracker width in pixels. Height follows its content.", new AcceptableValueRange<float>(220f, 600f)));
    }

    internal static void Close()
    {
        if (!Open) return;
        Open = false;
        // Open is cleared first so the Mouse prefix lets this call through and the game recaptures
        // the mouse.
        if (GameCamera.instance) GameCamera.instance.UpdateMouseCapture();
    }

    internal static void Tick(bool canOpen)
    {
        // Turning the quest system off also closes an open journal.
        if (!QuestSystem.Enabled.Value) { Close(); return; }
        // Journal keys are polled directly.
        if (Open && (Input.GetKeyDown(KeyCode.Escape) || (!editingSearch && key.Value.IsDown()))) { Close(); return; }
        // Opening resets the list scroll and search focus, then jumps to the line and page of the
        // active quest.
        if (canOpen && key.Value.IsDown() && !Open) { Open = true; scroll = Vector2.zero; editingSearch = false; FocusActive(); }
        if (Open) { ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); }
    }

    private static void Styles()
    {
        // Built once on first use; this runs inside the GUI pass because GUI.skin is only usable
        // there.
        if (body != null) return;
        body = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, richText = false, padding = new RectOffset(4, 4, 3, 3) };
        body.normal.textColor = new Color(.91f, .93f, .95f);
        title = new GUIStyle(body) { fontSize = 19, fontStyle = FontStyle.Bold };
        title.normal.textColor = new Color(1f, .78f, .36f);
        small = new GUIStyle(body) { fontSize = 13 }; small.normal.textColor = new Color(.71f, .77f, .81f);
        button = new GUIStyle(GUI.skin.button) { fontSize = 15, wordWrap = true, padding = new RectOffset(10, 10, 8, 8) };
        panel = new GUIStyle(GUI.skin.box) { padding = new RectOffset(14, 14, 12, 12) };
        // A 1×1 texture gives the panel a flat, mostly opaque dark background.
        var background = new Texture2D(1, 1);
        background.SetPixel(0, 0, new Color(.045f, .055f, .07f, .93f));
        background.Apply();
        panel.normal.background = background;
    }

    internal static string ItemName(string prefab)
    {
        // Looks for an item prefab first, then any network prefab, so both items and creatures
        // resolve; the name falls back to the prefab string itself.
        GameObject gameObject = ObjectDB.instance?.GetItemPrefab(prefab) ?? ZNetScene.instance?.GetPrefab(prefab);
        var raw = gameObject?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name
            ?? gameObject?.GetComponent<Character>()?.m_name ?? prefab;
        return Localization.instance == null ? raw : Localization.instance.Localize(raw);
    }

    internal static string QuestTitle(QuestDefinition quest) => QuestDisplay.Title(quest);

    private static string QuestGoal(QuestDefinition quest) => QuestDisplay.Goal(quest);

    internal static string SkillName(string skill)
    {
        // Skill names use the "$skill_" token with a lowercased skill; a result that is empty,
        // equal to the token or the token wrapped in brackets counts as untranslated, and the raw
        // skill name is returned instead.
        var key = "$skill_" + skill.ToLowerInvariant();
        var localized = Localization.instance?.Localize(key);
        if (!string.IsNullOrEmpty(localized) && localized != key &&
            localized != "[" + key.Substring(1) + "]") return localized;
        return skill;
    }

    private static string Objectives(QuestDefinition q, bool progress)
    {
        var s = new StringBuilder();
        // Kill requirements are listed before gather requirements. With progress on, a row reads
        // like "name  2 / 5", otherwise just "name  5"; TrimEnd drops the trailing newline.
        foreach (var kill in new[] { true, false })
            foreach (var o in kill ? q.KillReqs : q.GatherReqs)
            {
                var done = progress ? QuestSystem.Book.Count(q, o, kill) : 0;
                s.Append(kill ? GaS.L.T("Zabít: ") : GaS.L.T("Získat: ")).Append(ItemName(o.Prefab)).Append("  ");
                if (progress) s.Append(done).Append(" / ");
                s.Append(o.Amount).AppendLine();
            }
        return s.ToString().TrimEnd();
    }

    private static string Rewards(QuestDefinition q)
    {
        var s = new StringBuilder(GaS.L.T("Odměna: "));
        // Item rewards come first as "3× name", then skill rewards as "name +10 XP", all joined
        // with commas.
        s.Append(string.Join(", ", q.RewardItems.Select(r => r.Amount + "× " + ItemName(r.Prefab))
            .Concat(q.SkillRewards.Select(r => SkillName(r.Skill) + " +" + r.Amount + " XP"))));
        if (q.RewardItems.Count == 0 && q.SkillRewards.Count == 0) s.Append(GaS.L.T("žádná"));
        return s.ToString();
    }

    internal static void Draw()
    {
        // Nothing is drawn without a live local player and the HUD; the completion banner is drawn
        // on top of the journal or alone above the tracker.
        if (!QuestSystem.Enabled.Value || Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || Hud.instance == null) return;
        Styles();
        if (Open) { Journal(); DrawCompletion(); return; }
        DrawCompletion();
        // The tracker hides behind the inventory and menu and whenever the small minimap is not
        // active.
        if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.instance == null ||
            !Minimap.instance.m_smallRoot.activeInHierarchy) return;

        var map = SlotUi.ScreenRect((RectTransform)Minimap.instance.m_smallRoot.transform);
        var panelWidth = Math.Min(width.Value, Screen.width - 16);
        // The tracker sits 12 px left of the minimap and is kept 8 px inside the screen; for
        // example, a minimap starting at x 1600 with width 280 and no offset puts it at x 1308.
        var panelX = Mathf.Clamp(map.xMin - panelWidth - 12f + offset.Value.x, 8, Screen.width - panelWidth - 8);
        var panelY = Mathf.Clamp(Screen.height - map.yMax + offset.Value.y, 8, Screen.height - 100);

        // The tracker is rendered only on the player's display and never modifies server quest state.
        var lines = new List<(string text, GUIStyle style)>
        {
            (GaS.L.T("AKTIVNÍ QUEST"), small)
        };
        var active = QuestSystem.Book?.Active;
        if (active == null) lines.Add((GaS.L.T("Žádný aktivní quest. Deník: ") + key.Value, body));
        else
        {
            lines.Add((QuestTitle(active), title));
            lines.Add((Objectives(active, true), body));
            lines.Add((Rewards(active), small));
        }
        // A notice that only repeats the acceptance of the shown active quest is left out.
        if (!string.IsNullOrEmpty(QuestSystem.Notice) && QuestSystem.Notice != GaS.L.T("Přijato: ") + QuestTitle(active))
            lines.Add((QuestSystem.Notice, small));
        // Each line is measured at the same inner width used for drawing, so the measured heights
        // match the labels.
        var innerWidth = panelWidth - panel.padding.horizontal - 16;
        var heights = lines.Select(c => c.style.CalcHeight(new GUIContent(c.text), innerWidth)).ToArray();
        // Lines are separated by 3 px; heights 20, 28, 40 and 20 give 117 px of content, or 141 px
        // with 12 px top and bottom padding.
        var contentHeight = heights.Sum() + 3 * (lines.Count - 1);
        // The box stops 8 px above the screen bottom; taller content scrolls inside it.
        var height = Mathf.Min(contentHeight + panel.padding.vertical, Screen.height - panelY - 8);
        GUI.Box(new Rect(panelX, panelY, panelWidth, height), GUIContent.none, panel);
        hudScroll = GUI.BeginScrollView(new Rect(panelX + panel.padding.left, panelY + panel.padding.top,
            panelWidth - panel.padding.horizontal, height - panel.padding.vertical),
            hudScroll, new Rect(0, 0, innerWidth, contentHeight));
        var cursor = 0f;
        for (var i = 0; i < lines.Count; i++)
        {
            GUI.Label(new Rect(0, cursor, innerWidth, heights[i]), lines[i].text, lines[i].style);
            cursor += heights[i] + 3;
        }
        GUI.EndScrollView();
    }

    private static void UpdateNavigation()
    {
        var source = QuestSystem.Book?.Definitions;
        // Reference equality on the definitions list plus the language code decide whether the
        // cached lines are still valid.
        if (ReferenceEquals(source, navigationSource) && navigationLanguage == GaS.L.Code) return;
        navigationLanguage = GaS.L.Code;
        navigationSource = source;
        lines = source == null ? new List<QuestLine>() : QuestNavigation.ForJournal(source);
        // Keeps the selected line when it still exists, otherwise falls back to the first line or
        // to null when there are none.
        if (!lines.Any(l => l.ID == selectedLine)) selectedLine = lines.FirstOrDefault()?.ID;
        page = 0;
        scroll = completedScroll = Vector2.zero;
    }

    private static void SelectLine(QuestLine line)
    {
        // Changing line also clears the search and returns to the first page.
        selectedLine = line.ID;
        page = 0;
        search = "";
        scroll = completedScroll = Vector2.zero;
    }

    private static void FocusActive()
    {
        UpdateNavigation();
        var active = QuestSystem.Book?.Active;
        if (active == null) return;
        var line = lines.FirstOrDefault(l => l.Quests.Contains(active));
        if (line == null) return;
        SelectLine(line);
        // After selecting the line, jumps to the page that holds the active quest.
        page = new QuestLineProgress(line, QuestSystem.Book.Progress).PageOf(active);
    }

    private static void CompletedPanel(Rect rect, QuestLine line, QuestLineProgress progress, bool loading)
    {
        GUILayout.BeginArea(rect, panel);
        GUILayout.Label(GaS.L.T("DOKONČENO"), title);
        if (line != null) GUILayout.Label(line.Title, small);
        GUILayout.Space(8);
        completedScroll = GUILayout.BeginScrollView(completedScroll);
        // With no book yet, only a loading label is shown instead of reading progress.
        if (loading) GUILayout.Label(GaS.L.T("Načítání postupu…"), small);
        else if (progress.Completed.Count == 0) GUILayout.Label(GaS.L.T("Zatím žádné dokončené úkoly."), small);
        else foreach (var quest in progress.Completed) { GUILayout.Label(QuestTitle(quest), body); GUILayout.Space(6); }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    private static void Journal()
    {
        var book = QuestSystem.Book;
        UpdateNavigation();
        var line = lines.FirstOrDefault(l => l.ID == selectedLine);
        var progress = new QuestLineProgress(line, book?.Progress);
        // The journal fills up to 1040×760 px with a 16 px margin; on 1920×1080 that is 1040 wide,
        // the completed panel min(248, 249.6) = 248, leaving 780 px for the main panel at x 440, y
        // 160.
        var w = Mathf.Min(1040, Screen.width - 32); var h = Mathf.Min(760, Screen.height - 32);
        var completedWidth = Mathf.Min(248f, w * 0.24f);
        var gap = 12f;
        var mainWidth = w - completedWidth - gap;
        var x = (Screen.width - w) / 2f; var y = (Screen.height - h) / 2f;
        var completedRect = new Rect(x, y, completedWidth, h);
        CompletedPanel(completedRect, line, progress, book == null);
        GUILayout.BeginArea(new Rect(x + completedWidth + gap, y, mainWidth, h), panel);
        GUILayout.BeginHorizontal();
        GUILayout.Label(GaS.L.T("DENÍK QUESTŮ"), title);
        // The button label includes the configured shortcut so the close key is visible.
        if (GUILayout.Button(GaS.L.T("Zavřít [") + key.Value + "]", button, GUILayout.Width(Mathf.Min(190, mainWidth * .4f)))) Close();
        GUILayout.EndHorizontal();
        GUILayout.Label(GaS.L.T("Současně můžeš mít přijatý jeden quest. Sběr se počítá od přijetí; předměty se neodevzdávají."), small);
        var auto = GUILayout.Toggle(QuestPreferences.AutoAcceptNext.Value, GaS.L.T("Automaticky přijmout další quest v této linii"));
        if (auto != QuestPreferences.AutoAcceptNext.Value) QuestPreferences.AutoAcceptNext.Value = auto;
        if (line != null)
        {
            var lineIndex = lines.IndexOf(line);
            GUILayout.BeginHorizontal();
            GUI.enabled = lineIndex > 0;
            if (GUILayout.Button(GaS.L.T("← Předchozí linka"), button, GUILayout.Width(Mathf.Min(190, (mainWidth - 148) / 2f))))
            { SelectLine(lines[lineIndex - 1]); GUIUtility.ExitGUI(); }
            GUI.enabled = true;
            GUILayout.Label(GaS.L.T("LINKA ") + (lineIndex + 1) + " / " + lines.Count, small);
            GUI.enabled = lineIndex + 1 < lines.Count;
            if (GUILayout.Button(GaS.L.T("Další linka →"), button, GUILayout.Width(Mathf.Min(190, (mainWidth - 148) / 2f))))
            { SelectLine(lines[lineIndex + 1]); GUIUtility.ExitGUI(); }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            line = lines.First(l => l.ID == selectedLine);
            GUILayout.BeginHorizontal();
            GUILayout.Label(line.Title, title);
            // The "active quest" button is usable only while a quest is active.
            GUI.enabled = book.Active != null;
            if (GUILayout.Button(GaS.L.T("Aktivní quest"), button, GUILayout.Width(170))) { FocusActive(); GUIUtility.ExitGUI(); }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
        GUILayout.Label(GaS.L.T("Hledat v nedokončených úkolech této linky:"), small);
        // Naming the text field lets the focus check below tell when the player is typing in it.
        GUI.SetNextControlName("GearAndStorage.QuestSearch");
        var next = GUILayout.TextField(search ?? "", GUILayout.Height(28));
        // A changed search resets to the first page and the top of the list.
        if (next != search) { page = 0; scroll = Vector2.zero; search = next; }
        editingSearch = GUI.GetNameOfFocusedControl() == "GearAndStorage.QuestSearch";
        if (!string.IsNullOrEmpty(QuestSystem.Notice)) GUILayout.Label(QuestSystem.Notice, small);
        var matches = progress.Matches(search);
        // Page count rounds up and is at least 1: with a page size of 5, 12 matches give (12 + 4)
        // / 5 = 3 pages, and 0 matches still give 1; the page is then clamped in case the match
        // count fell.
        var count = Math.Max(1, (matches.Length + QuestLineProgress.PageSize - 1) / QuestLineProgress.PageSize);
        page = Math.Min(page, count - 1);
        GUILayout.BeginHorizontal();
        GUI.enabled = page > 0;
        if (GUILayout.Button(GaS.L.T("← Strana"), button, GUILayout.Width(120))) { page--; scroll = Vector2.zero; GUIUtility.ExitGUI(); }
        GUI.enabled = true;
        GUILayout.Label((page + 1) + " / " + count + "   ·   " + matches.Length + GaS.L.T(" questů"), small);
        GUI.enabled = page + 1 < count;
        if (GUILayout.Button(GaS.L.T("Strana →"), button, GUILayout.Width(120))) { page++; scroll = Vector2.zero; GUIUtility.ExitGUI(); }
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        scroll = GUILayout.BeginScrollView(scroll);
        if (book == null)
            GUILayout.Label(GaS.L.T("Načítání postupu…"), body);
        else
        {
            // An accepted quest ID with no resolved active quest means the quest is not in the
            // loaded definitions; the button lets the player drop it.
            if (book.Progress.AcceptedQuestIDs.Count > 0 && book.Active == null)
            {
                GUILayout.Label(GaS.L.T("Aktivní quest chybí v serverových souborech."), body);
                if (GUILayout.Button(GaS.L.T("Zrušit nedostupný quest"), button))
                    QuestSystem.Abandon();
            }
            foreach (var q in matches.Skip(page * QuestLineProgress.PageSize).Take(QuestLineProgress.PageSize))
            {
                GUILayout.BeginVertical("box");
                // Numbers each quest by its position in the whole line, not on the page.
                GUILayout.Label((line.Quests.IndexOf(q) + 1) + ". " + QuestTitle(q), title);
                GUILayout.Label(QuestGoal(q) ?? "", body);
                // Live counts are shown only for the active quest; other quests show just the
                // required amounts.
                GUILayout.Label(Objectives(q, book.Active == q), body);
                GUILayout.Label(Rewards(q), small);
                if (book.Active == q)
                {
                    if (GUILayout.Button(GaS.L.T("Zrušit quest"), button)) { QuestSystem.Abandon(); GUIUtility.ExitGUI(); }
                }
                else if (!book.Available(q))
                    GUILayout.Label(GaS.L.T("Nejprve dokonči: ") +
                        (book.Definitions.Where(p => p.ID == q.PreReqID).Select(QuestTitle).FirstOrDefault() ?? q.PreReqID), small);
                else
                {
                    // Accepting is allowed only while no quest is accepted, matching the
                    // one-quest-at-a-time rule shown at the top.
                    GUI.enabled = book.Progress.AcceptedQuestIDs.Count == 0;
                    if (GUILayout.Button(GaS.L.T("Přijmout"), button)) { QuestSystem.Accept(q); GUIUtility.ExitGUI(); }
                    GUI.enabled = true;
                }
                GUILayout.EndVertical();
                GUILayout.Space(8);
            }
            // Only one empty-state message is shown, checked in order: no definitions at all,
            // every quest in the line finished, then no search matches.
            if (book.Definitions.Count == 0) GUILayout.Label(GaS.L.T("Server nemá quest*.json v BepInEx/config/GearAndStorage/Quests."), body);
            else if (line != null && progress.Pending.Count == 0)
                GUILayout.Label(GaS.L.T("Všechny úkoly této linky jsou dokončené."), body);
            else if (matches.Length == 0)
                GUILayout.Label(GaS.L.T("Hledání neodpovídá žádný nedokončený úkol."), body);
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }
}
}
