// Two games in one start (M1–M4): game 1 is the server with its player, game 2 the client that `join` starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace GearAndStorage.Tests
{
    public class TwoGamesTests
    {
        // A script made while it runs: a step can read what was printed so far or edit a file between commands.
        static string Run(string dir, Func<StringWriter, IEnumerable<string>> script, params string[] args)
        {
            var output = new StringWriter();
            // The enumerator is pulled one line at a time as Program.Run reads input, so code
            // between two yields runs only after the earlier commands were handled; this is what
            // lets a step check files or edit them mid-run.
            using var lines = script(output).GetEnumerator();
            // "--dir" and the folder are added after the caller's own arguments.
            Program.Run([.. args, "--dir", dir], new Feed(lines), output);
            return output.ToString();
        }

        sealed class Feed(IEnumerator<string> lines) : TextReader
        {
            /// <summary>
            /// Returning null once the script has no more steps tells the reader that input has
            /// ended.
            /// </summary>
            public override string ReadLine() => lines.MoveNext() ? lines.Current : null;
        }

        static string Cfg(string dir) => Path.Combine(dir, "BepInEx", "config", "GearAndStorage", "GearAndStorage.cfg");
        /// <summary>
        /// Returns capture group 1 of every match, in the order the matches appear in the output.
        /// </summary>
        static string[] Found(string output, string pattern) => Regex.Matches(output, pattern).Select(m => m.Groups[1].Value).ToArray();

        [Fact]
        public void M1_ServerSettings()
        {
            var dir = Start.NewDir();
            // Game 2's files live in a "client" folder inside game 1's folder, so Cfg(client) is
            // the client's own config file.
            var client = Path.Combine(dir, "client");
            IEnumerable<string> Steps()
            {
                yield return "config Weight ReductionPercent 50";
                yield return "join";
                yield return "frames 3";
                yield return "config Weight ReductionPercent 25";
                yield return "config QuickSlots Hotkey4 V";
                // While joined, the client's own file must still hold its local values: neither
                // the value set in game 1 nor the hotkey set at step 42 may be written into it
                // yet.
                Assert.Contains("ReductionPercent = 0", File.ReadAllText(Cfg(client)));
                Assert.DoesNotContain("Hotkey4 = V", File.ReadAllText(Cfg(client)));
                // Editing game 1's file on disk between commands, followed by "wait 3", tests
                // whether a changed file reaches the joined client.
                File.WriteAllText(Cfg(dir), File.ReadAllText(Cfg(dir)).Replace("ReductionPercent = 50", "ReductionPercent = 70"));
                yield return "wait 3";
                yield return "config Weight ReductionPercent 0";
                yield return "leave";
                yield return "give Wood 10";
                yield return "inv";
            }
            var output = Run(dir, _ => Steps());
            // Game 2 must print exactly two value lines, 50 after joining and 70 after the file
            // edit.
            Assert.Equal(["50", "70"], Found(output, @"\[2\] config: \[Weight\] ReductionPercent = (\d+)"));
            var cfg = File.ReadAllText(Cfg(client));
            Assert.Contains("ReductionPercent = 0", cfg);
            // After "leave", the client's file holds the hotkey that was not written while it was
            // joined.
            Assert.Contains("Hotkey4 = V", cfg);
            Assert.Contains("items 1 weight 6", output);
        }

        [Theory]
        [InlineData("none")]
        [InlineData("version:0.5.16")]
        public void M1_OtherClientTurnedAway(string client)
        {
            // The client reports either no mod ("none") or a different version, and both cases
            // must end in a version error.
            var output = Start.Run("join\nframes 3\nquit", "--client", client);
            Assert.Contains("GearAndStorage 0.5.17 is required on the server and every client.", output);
            Assert.Contains("Got connection error msg ErrorVersion", output);
            Assert.DoesNotContain("Server configuration applied", output);
        }

        [Fact]
        public void M2_QuestsAcrossGames()
        {
            var dir = Start.NewDir();
            var quests = Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config", "GearAndStorage", "Quests")).FullName;
            File.WriteAllText(Path.Combine(quests, "quest_hunt.json"),
                """{"Quests":[{"ID":"hunt","Title":"Hunt","Goal":"Kill necks","KillReqs":[{"Prefab":"Neck","Amount":3}],"RewardItems":[{"Prefab":"Coins","Amount":5}]}]}""");
            // This script takes the output so far, because the attempt id printed by "quester" is
            // needed to build a later command.
            IEnumerable<string> Steps(StringWriter output)
            {
                foreach (var line in new[] { "join", "key L", "gui Accept", "key L", "spawn Neck 2 2", "kill #2:2", "frames 3", "quester" }) yield return line;
                // Last() takes the attempt printed most recently.
                var attempt = Found(output.ToString(), @"attempt (\w+)").Last();
                foreach (var line in new[] { "use 1", "quester scope 1002 hunt " + attempt, "spawn Neck 3 3", "kill #2", "frames 3", "use 2", "quester",
                    "use 1", "quester scope 1002 hunt", "spawn Neck 4 4", "kill #3", "frames 3", "use 2", "quester" }) yield return line;
            }
            var text = Run(dir, Steps);
            Assert.DoesNotContain("gui: no button", text);
            // Progress per "quester" in game 2: the first kill gives 1/3, the kill after the scope
            // with the attempt id gives 2/3, and the kill after the scope without it leaves 2/3.
            Assert.Equal(["1/3", "2/3", "2/3"], Found(text, @"\[2\] quester: Neck (\S+)"));
            Assert.DoesNotContain("kill: ", text);
        }

        [Fact]
        public void M3_StationsAcrossGames()
        {
            var output = Start.Run("config Workstations SharedBuildArea true\njoin\ngive Wood 20\ngive Stone 16\nbuild piece_workbench 0 5\nbuild piece_stonecutter 10 5\n"
                + "wait 3\nstations\nbuild stone_wall_1x1 35 5\nbuild stone_wall_1x1 45 5\nquit");
            Assert.Matches(@"\[2\] piece_workbench .* build range 40 ", output);
            // The wall at 35 must be placed as #2:4 and the wall at 45 must not be placed, in that
            // order.
            Assert.Equal(["#2:4 stone_wall_1x1", "stone_wall_1x1 not placed"], Found(output, @"\[2\] build: (#\S+ stone_wall_1x1|stone_wall_1x1 not placed)"));
        }

        [Fact]
        public void M4_ChestsOfTheOtherGame()
        {
            // In a raw string literal the indentation before the closing quotes is removed from
            // every line, so each command starts at column 0.
            var output = Start.Run("""
                config Crafting CraftFromChests true
                config Crafting ChestRange 5
                give Wood 10
                build piece_workbench 0 3
                spawn piece_chest_wood 2 2
                put #3 DeerHide 10
                spawn piece_chest_wood 10 0
                put #4 Resin 1
                join
                give DeerHide 2
                use 1
                open #3
                use 2
                craft HelmetLeather
                use 1
                key Escape
                frames 2
                use 2
                craft HelmetLeather
                frames 3
                craft HelmetLeather
                give DeerHide 3
                give Resin 4
                key B
                use 1
                open #4
                frames 5
                key Escape
                frames 2
                use 2
                key B
                frames 5
                use 1
                inv #3
                inv #4
                build piece_chest_wood 4 4
                leave
                craft HelmetLeather
                quit
                """);
            // Only the third craft in game 2 may succeed, and the two earlier attempts must fail.
            Assert.Equal(["not crafted", "not crafted", "crafted"], Found(output, @"\[2\] craft: HelmetLeather (.+)"));
            // Carriage returns are removed so the check works with either line ending; the line
            // has no "[2]" because it comes from game 1 after "leave".
            Assert.Contains("\n> craft HelmetLeather\ncraft: HelmetLeather crafted", output.Replace("\r", ""));
            Assert.Contains("[2] message Center: Stored 3 item(s) in 1 chest(s). Skipped chests: 1.", output);
            Assert.Contains("[2] message Center: Stored 4 item(s) in 1 chest(s).", output);
            Assert.Matches(@"DeerHide "".*"" 9/", output);
            // Chest #4 starts with 1 Resin, and storing game 2's 4 Resin (the "Stored 4" message)
            // brings it to 5.
            Assert.Matches(@"Resin "".*"" 5/", output);
        }
    }
}
