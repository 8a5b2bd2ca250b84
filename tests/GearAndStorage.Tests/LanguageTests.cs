/*
 * Checks localisation in two ways. One test runs a scripted session through Start.Run that
 * switches the language between Czech, German and English. It then asserts that the quick-stack
 * message, pouch name, journal labels and a settings line of each segment appear in that language.
 * The other test scans every source file for calls written as L.T or L.F with a string literal and
 * requires each literal to be a key of Translations.tsv.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace GearAndStorage.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void S2_EveryTextFollowsTheGameLanguage()
        {
            var dir = QuestTests.Dir(("Quests/quest_example.json", "{'Quests':[{'ID':'gearandstorage_first_supplies','Title':'První zásoby'},{'ID':'more','PreReqID':'gearandstorage_first_supplies'}]}"));
            // The single Stone put in the chest lets the B key store matching Stone: 3 in the
            // Czech segment and 2 in the German one. The English segment first moves to 100 100,
            // out of the chest's range, so only the no-chest message can appear there.
            var output = Start.Run(
                "spawn piece_chest_wood 2 0\nput #2 Stone 1\ngive GaS_CoinPouch_1\n" +
                "language Czech\ngive Stone 3\nkey B\nwait 0.3\ninv\nkey L\nscreen\nkey L\nsettings\n" +
                "language German\ngive Stone 2\nkey B\nwait 0.3\ninv\nkey L\nscreen\nkey L\nsettings\n" +
                "language English\nmove 100 100\nkey B\nwait 0.3\ninv\nkey L\nscreen\nkey L\nsettings\nquit", "--dir", dir);
            // Splitting on the echoed command leaves the text before the first switch plus one
            // part per language, four in all, which is why expected[i] is checked against parts[i
            // + 1].
            var parts = output.Split("> language ");
            Assert.Equal(4, parts.Length);
            string[][] expected =
            {
                ["message Center: Uloženo kusů: 3 (truhly: 1).", "\"Měšec z Luk\"", "Label: Ukázkový quest", "Label: 1. První zásoby", "Button: Přijmout",
                    "GearAndStorage | Portály | Povolit: Bažiny = false | Povolit omezené předměty biomu Bažiny i před odemčením trofejí."],
                ["message Center: 2 Stück in 1 Truhe(n) verstaut.", "\"Wiesenbeutel\"", "Label: Beispielquest", "Label: 1. Erste Vorräte", "Button: Annehmen",
                    "GearAndStorage | Portale | Erlauben: Sumpf = false | Gesperrte Gegenstände des Bioms Sumpf schon vor"],
                ["message Center: No accessible chest in range.", "\"Meadows pouch\"", "Label: Example quest", "Label: 1. First Supplies", "Label: Complete first: First Supplies", "Button: Accept",
                    "GearAndStorage | Portals | Allow: Swamp = false | Additionally allow restricted items of Swamp even before"],
            };
            for (int i = 0; i < 3; i++) foreach (var text in expected[i]) Assert.Contains(text, parts[i + 1]);
        }

        [Fact]
        public void EveryLiteralTextHasATranslationRow()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "GearAndStorage.sln"))) root = Path.GetDirectoryName(root);
            var src = Path.Combine(root, "src");
            // Keys are the first tab-separated column of every non-empty line that does not start
            // with '#'.
            var keys = File.ReadAllLines(Path.Combine(src, "GaS", "Translations.tsv")).Where(l => l.Length > 0 && !l.StartsWith('#')).Select(l => l.Split('\t')[0]).ToHashSet();
            var missing = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories).Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\bL\.[TF]\(\s*""([^""]*)""").Select(m => m.Groups[1].Value)).Where(k => !keys.Contains(k)).Distinct();
            Assert.Empty(missing);
        }
    }
}
