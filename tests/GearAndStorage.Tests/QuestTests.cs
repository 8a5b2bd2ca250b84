/*
 * Tests quests in two ways. End-to-end sessions go through Program.Run, fed by a Script reader
 * whose steps mix command text with actions that rewrite quest files mid-run. Other tests call the
 * plugin's quest types directly, loaded by reflection into their own load context from the game
 * folder. Dir builds a temporary directory with JSON files under the plugin's config folder, Run
 * captures the output, and Ordered asserts that texts appear in sequence. Call, Parse, Field and
 * Book reach members only by name, so a renamed plugin member fails these tests at run time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Newtonsoft.Json;
using Xunit;

namespace GearAndStorage.Tests
{
    public class QuestTests
    {
        /// <summary>
        /// Three chained quests: m_grey needs m_wood and m_neck needs m_grey. Rewards mix items and
        /// a skill.
        /// </summary>
        const string Meadows = "{'Quests':[{'ID':'m_wood','Title':'Firewood','GatherReqs':[{'Prefab':'Wood','Amount':10}],'RewardItems':[{'Prefab':'Coins','Amount':25},{'Prefab':'Stone','Amount':3}],"
            + "'SkillRewards':[{'Skill':'WoodCutting','Amount':10}]},{'ID':'m_grey','Title':'Greyling hunt','PreReqID':'m_wood','KillReqs':[{'Prefab':'Greyling','Amount':2}],'RewardItems':[{'Prefab':'Wood','Amount':5}]},"
            + "{'ID':'m_neck','PreReqID':'m_grey','KillReqs':[{'Prefab':'Neck','Amount':1}]}]}";
        /// <summary>
        /// Holds an unknown reward item and a second m_wood, so loading it exercises both the
        /// missing-item label and the duplicate-ID warning.
        /// </summary>
        const string Forest = "{'Quests':[{'ID':'f_bad','RewardItems':[{'Prefab':'NoSuchItem','Amount':1}]},{'ID':'m_wood'}]}";
        /// <summary>
        /// Ten gather quests s1–s10 needing i Guck. Only s10 is titled "Guck hoard", so a search
        /// for hoard matches exactly one.
        /// </summary>
        static readonly string Swamp = JsonConvert.SerializeObject(new { Quests = Enumerable.Range(1, 10).Select(i => new { ID = "s" + i, Title = i < 10 ? "Swamp task " + i : "Guck hoard", GatherReqs = new[] { new { Prefab = "Guck", Amount = i } } }) });

        static string Data(string dir) => Path.Combine(dir, "BepInEx", "config", "GearAndStorage");

        internal static string Dir(params (string name, string json)[] files)
        {
            var dir = Start.NewDir();
            // Each name may include a subfolder; CreateDirectory returns that folder whether or
            // not it exists, and the file goes inside it.
            foreach (var (name, json) in files) File.WriteAllText(Directory.CreateDirectory(Path.Combine(Data(dir), Path.GetDirectoryName(name))).FullName + "/" + Path.GetFileName(name), json);
            return dir;
        }

        // A console script of command lines and actions that run when the start reaches them.
        sealed class Script(object[] steps) : TextReader
        {
            readonly Queue<string> lines = new();
            int i;
            /// <summary>
            /// Only when the queue is empty does it advance through steps. A string is split into
            /// queued lines. Any other step is cast to Action and run at that point, so it runs
            /// only after every earlier line has been read. Once steps run out, null is returned,
            /// which ends the session.
            /// </summary>
            public override string ReadLine()
            {
                while (lines.Count == 0 && i < steps.Length) if (steps[i++] is string s) foreach (var l in s.Split('\n')) lines.Enqueue(l); else ((Action)steps[i - 1])();
                return lines.TryDequeue(out var line) ? line : null;
            }
        }

        static string Run(string dir, params object[] steps)
        {
            var output = new StringWriter();
            Program.Run(["--dir", dir], new Script(steps), output);
            return output.ToString();
        }

        static void Ordered(string output, params string[] parts)
        {
            // Each search starts at the position of the previous match, so parts must occur in the
            // given order.
            int at = 0;
            foreach (var p in parts) Assert.True((at = output.IndexOf(p, at, StringComparison.Ordinal)) >= 0, "missing in order: " + p);
        }

        [Fact]
        public void Q1_QuestFiles()
        {
            // The first load should give 4 quests: 3 from meadows plus f_bad, with the second
            // m_wood ignored and quest_3_bad rejected for its empty ID. The action then adds 10
            // swamp quests, deletes forest and renames Firewood, giving 3 + 10 = 13 after the
            // wait.
            var dir = Dir(("Quests/quest_1_meadows.json", Meadows), ("Quests/quest_2_forest.json", Forest), ("Quests/quest_3_bad.json", "{'Quests':[{'ID':''}]}"));
            string Quest(string name) => Path.Combine(Data(dir), "Quests", name);
            var output = Run(dir, "frames 1", () =>
            {
                File.WriteAllText(Quest("quest_4_swamp.json"), Swamp);
                File.Delete(Quest("quest_2_forest.json"));
                File.WriteAllText(Quest("quest_1_meadows.json"), Meadows.Replace("Firewood", "Kindling wood"));
            }, "wait 5.1\nkey L\nscreen\nquit");
            Ordered(output, "Duplicate quest ID ignored: m_wood in quest_2_forest.json", "quest_3_bad.json: Missing/duplicate quest ID", "Loaded 4 GearAndStorage quests",
                "Loaded 13 GearAndStorage quests", "LINE 1 / 2", "1. Kindling wood");
            // The journal opens only after the rename, so the old title must never show.
            Assert.DoesNotContain("Firewood", output);
        }

        [Fact]
        public void Q2_Journal()
        {
            var dir = Dir(("Quests/quest_1_meadows.json", Meadows), ("Quests/quest_2_forest.json", Forest), ("Quests/quest_4_swamp.json", Swamp));
            var output = Run(dir, "frames 1\nkey L\nscroll 3\nkey X\ncamera\ngui Automatically\ngui Next line\ngui Accept\nframes 1\nscreen\ngui Next line\nframes 1\nscreen\n"
                + "gui Page →\nframes 1\nscreen\ntype hoard\nframes 1\ngui Accept\nframes 1\nscreen\ngui Abandon quest\nframes 1\nscreen\nkey Escape\nui\ncamera\nquit");
            // The first page lists eight quests, so quest 9 cannot appear before paging. Typing
            // hoard narrows the list to 1 quest.
            Ordered(output, "camera: distance 4 cursor None shown", "Toggle [x]: Automatically", "LINE 2 / 3", "Label: Missing reward item: NoSuchItem", "Button: Accept",
                "LINE 3 / 3", "1 / 2   ·   10 quests", "8. Swamp task 8", "> gui Page", "2 / 2   ·   10 quests", "10. Guck hoard", "> type hoard",
                "TextField [focused]: hoard", "1 / 1   ·   1 quests", "10. Guck hoard", "Button: Abandon quest", "Label: Quest abandoned.", "> key Escape", "camera: distance 4 cursor Locked");
            // Key X is pressed while the journal is open and must not make the player sit.
            Assert.DoesNotContain("Sitting", output);
            Assert.DoesNotContain("9. Swamp task 9", output.Substring(0, output.IndexOf("> gui Page")));
            Assert.DoesNotContain("Menu", output.Substring(output.IndexOf("> key Escape")));
            // The Automatically toggle is saved to QuestPreferences.cfg.
            Assert.Contains("AutoAcceptNext = true", File.ReadAllText(Path.Combine(Data(dir), "QuestPreferences.cfg")));
        }

        [Fact]
        public void Q3_TrackerAndBanner()
        {
            var output = Run(Dir(("Quests/quest_1_meadows.json", Meadows)), "frames 1\nscreen\ngive Wood 3\nkey L\ngui Accept\nkey L\ngive Wood 4\nscreen\ngive Wood 2400\nwait 1.1\nscreen\n"
                + "key Tab\nclick player 0 0\noutside\nclick player 1 0\noutside\nkey Tab\nwait 1.1\nscreen\nwait 8\nscreen\nquit");
            // Wood given before accepting does not count, so 3 + 4 shows 4 / 10. The 2400 Wood
            // leaves no room for the reward until two stacks are dropped outside. The completion
            // banner then shows, and it is gone after eight seconds.
            Ordered(output, "No active quest. Journal: L", "> give Wood 4", ": Firewood", "Gather: Wood  4 / 10", "Reward: 25× Coins, 3× Stone, Wood cutting +10 XP",
                "Completed — make room in your normal inventory for the reward.", "> key Tab", "QUEST COMPLETE: Firewood", "Reward: 25× Coins, 3× Stone, Wood cutting +10 XP", "No active quest", "> wait 8");
            Assert.DoesNotContain("QUEST COMPLETE", output.Substring(0, output.IndexOf("> key Tab")) + output.Substring(output.IndexOf("> wait 8")));
        }

        [Fact]
        public void Q4_ProgressAndRewards()
        {
            // The imported progress already holds 9 of the 10 Wood, so giving 1 completes m_wood.
            // Its 25 Coins go into the equipped pouch.
            var dir = Dir(("Quests/quest_1_meadows.json", Meadows.Replace("'Neck','Amount':1}]", "'Neck','Amount':1}],'GatherReqs':[{'Prefab':'Coins','Amount':30}]")),
                ("Progress/progress_Player1.json", "{'AcceptedQuestIDs':['m_wood'],'GatherCounts':{'m_wood:Wood':9}}"));
            var first = Run(dir, "frames 1\ngive GaS_CoinPouch_1\nkey Tab\nclick player 0 0\nclick player 7 6\nkey Tab\nkey L\ngui Automatically\nkey L\n"
                + "give Wood 1\nwait 1.1\ninv\nskills\nspawn Greyling\nkill #2\nquester\nquit");
            Ordered(first, "Imported quest progress for Player1", "7,6 GaS_CoinPouch_1 \"Meadows pouch\" 1/1 equipped GearAndStorage.pouch.coins.v1=25", "skill WoodCutting level 3",
                "quester: loaded True active m_grey", "quester: Greyling 1/2");
            Assert.Contains("Stone \"Stone\" 3/50", first);
            // The second run resumes from saved progress without importing again. The Greyling
            // count carries over, and the hunt's 5 Wood reward plus the 1 left over gives 6.
            var second = Run(dir, "frames 1\nquester\nspawn Greyling\nkill #2\nwait 1.1\ninv\nquester\nkey L\nscreen\nkey L\ngive Coins 20\nscreen\nquit");
            Ordered(second, "quester: Greyling 1/2", "Wood \"Wood\" 6/50", "active m_neck", "COMPLETED", "Label: Firewood", "Label: Greyling hunt", "> give Coins 20", "Gather: Coins  20 / 30");
            Assert.DoesNotContain("Imported", second);
        }

        [Fact]
        public void Q5_IntegrationApi()
        {
            // Five Greylings are spawned and killed under different quester settings. Only three
            // kills are credited, and the suppressed kill is reported.
            var output = Run(Dir(("Quests/quest_k.json", "{'Quests':[{'ID':'k','KillReqs':[{'Prefab':'Greyling','Amount':5}],'GatherReqs':[{'Prefab':'Wood','Amount':3}]}]}")),
                "frames 1\nkey L\ngui Accept\nkey L\ngive Wood 2\nquester\n" + string.Concat(Enumerable.Repeat("spawn Greyling\n", 5))
                + "kill #2\nquester suppress\nkill #3\nquester scope 0 k stale\nkill #4\nquester scope 1001\nkill #5\nquester killer 999\nkill #6\nquester\nquit");
            Ordered(output, "quester: loaded True active k attempt ", "quester: Greyling 0/5", "quester: Wood 2/3", "Greyling kill suppressed", "quester: Greyling 3/5");
        }

        // The plugin's own quest rules, loaded as the start loads it.
        static readonly string Game = Path.Combine(AppContext.BaseDirectory, "game");
        /// <summary>
        /// Dependencies of the plugin are looked up in the game folder; the handler returns null
        /// when no matching dll is there.
        /// </summary>
        static readonly AssemblyLoadContext Context = new("quest rules");
        static readonly Assembly Plugin = Context.LoadFromAssemblyPath(Path.Combine(Game, "GearAndStorage.dll"));
        static QuestTests() => Context.Resolving += (c, name) => File.Exists(Path.Combine(Game, name.Name + ".dll")) ? c.LoadFromAssemblyPath(Path.Combine(Game, name.Name + ".dll")) : null;

        static object Call(string type, string method, params object[] args)
        {
            // The inner exception is rethrown so tests see the plugin's own exception type, such
            // as InvalidDataException.
            try { return Plugin.GetType("GearAndStorage." + type, true).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static dynamic Parse(string json) => Call("QuestFiles", "Parse", json);
        static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        /// <summary>
        /// The progress JSON is deserialized into the plugin's own QuestProgress type before the
        /// QuestBook constructor receives it.
        /// </summary>
        static dynamic Book(dynamic quests, string progress) => Activator.CreateInstance(Plugin.GetType("GearAndStorage.Core.QuestBook"), quests, JsonConvert.DeserializeObject(progress, Plugin.GetType("GearAndStorage.Core.QuestProgress")));

        [Theory]
        [InlineData("{'Quests':[{'ID':'a','KillReqs':[{'Prefab':'Neck','Amount':1}],'GatherReqs':[{'Prefab':'neck','Amount':1}]}]}", true)]
        [InlineData("{'Quests':null}", false)]
        [InlineData("{'Quests':[{'ID':'a'},{'ID':'a'}]}", false)]
        [InlineData("{'Quests':[{'ID':'a','KillReqs':[null]}]}", false)]
        [InlineData("{'Quests':[{'ID':'a','GatherReqs':[{'Prefab':'Wood','Amount':0}]}]}", false)]
        [InlineData("{'Quests':[{'ID':'a','GatherReqs':[{'Prefab':'Wood','Amount':1},{'Prefab':'WOOD','Amount':2}]}]}", false)]
        [InlineData("{'Quests':[{'ID':'a','SkillRewards':[{'Skill':'Run','Amount':'NaN'}]}]}", false)]
        public void QuestFilesParseChecksEachQuest(string json, bool valid)
        {
            if (!valid) { Assert.Throws<InvalidDataException>(() => Parse(json)); return; }
            Assert.Equal("a", (string)Parse(json).Quests[0].Title);
        }

        [Fact]
        public void QuestBookAdoptsOneQuestAndCapsCredit()
        {
            // Progress accepts a, b and the unknown gone, but a still waits for b, so b is the
            // active quest. Its stored Wood count comes out as 1. Crediting 5 WOOD caps it at 3,
            // and a further Wood is refused. Complete fails while Neck is at 1 of 2 and succeeds
            // after the second kill. Only then can a be accepted.
            var book = Book(Parse("{'Quests':[{'ID':'a','PreReqID':'b'},{'ID':'b','KillReqs':[{'Prefab':'Neck','Amount':2}],'GatherReqs':[{'Prefab':'Wood','Amount':3}]}]}").Quests,
                "{'AcceptedQuestIDs':['a','b','gone'],'TrackedQuestIDs':['b'],'CompletedQuestIDs':['gone'],'GatherCounts':{'b:wood':-4,'B:Wood':1}}");
            var b = book.Active;
            Assert.Equal(new object[] { "b", 1, true, false, 3, true, false, true, false, true, true }, new object[] { (string)b.ID, (int)book.Count(b, b.GatherReqs[0], false),
                (bool)book.Credit("WOOD", 5, false), (bool)book.Credit("Wood", 1, false), (int)book.Count(b, b.GatherReqs[0], false), (bool)book.Credit("neck", 1, true),
                (bool)book.Complete(), (bool)book.Credit("Neck", 1, true), (bool)book.Accept("a"), (bool)book.Complete(), (bool)book.Accept("a") });
        }

        [Fact]
        public void QuestNavigationOrdersChainsByPrerequisite()
        {
            // The chain c→b→a is ordered a, b, c regardless of file order. A line's title comes
            // from its source file name, or from the first quest when it has none, as for the x/y
            // cycle.
            var quests = Parse("{'Quests':[{'ID':'c','PreReqID':'b','SourceFile':'quest_1_meadows'},{'ID':'a','SourceFile':'quest_1_meadows'},{'ID':'b','PreReqID':'a','SourceFile':'quest_1_meadows'},"
                + "{'ID':'x','PreReqID':'y'},{'ID':'y','PreReqID':'x'},{'ID':'z','SourceFile':'quest_my_line'}]}").Quests;
            var lines = ((IEnumerable)Call("Core.QuestNavigation", "ForJournal", quests)).Cast<object>()
                .Select(l => Field(l, "Title") + ": " + string.Join(",", ((IEnumerable)Field(l, "Quests")).Cast<dynamic>().Select(q => (string)q.ID)));
            Assert.Equal(["Meadows: a,b,c", "x: x,y", "my line: z"], lines);
        }

        [Theory]
        [InlineData("['a','b','c']", "b", true, "d")]
        [InlineData("['a','b','c','d']", "d", true, null)]
        [InlineData("['a']", "a", false, null)]
        [InlineData("['a'],'AcceptedQuestIDs':['d']", "a", true, null)]
        public void QuestAutoAcceptOffersTheNextOpenQuest(string completed, string id, bool enabled, string next)
        {
            // a→b→c and d share quest_x, while e needs o from quest_y. After b, with c already
            // done, d is offered. Nothing is offered when every quest left in the file is blocked,
            // when auto-accept is off, or when a quest is already accepted.
            var book = Book(Parse("{'Quests':[{'ID':'a','SourceFile':'quest_x'},{'ID':'b','PreReqID':'a','SourceFile':'quest_x'},{'ID':'c','PreReqID':'b','SourceFile':'quest_x'},"
                + "{'ID':'d','SourceFile':'quest_x'},{'ID':'e','PreReqID':'o','SourceFile':'quest_x'},{'ID':'o','SourceFile':'quest_y'}]}").Quests, "{'CompletedQuestIDs':" + completed + "}");
            var offer = Call("Core.QuestAutoAccept", "Next", book, id, enabled);
            Assert.Equal(next, offer == null ? null : (string)Field(offer, "ID"));
        }
    }
}
