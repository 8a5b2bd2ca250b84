// Runs the start (stubs/Host) in-process on a script of console commands, in a fresh folder per run.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GearAndStorage.Tests
{
    static class Start
    {
        internal static string NewDir() => Directory.CreateTempSubdirectory("gas-test-").FullName;

        // What each run of COMMAND printed, in order.
        internal static string[] Blocks(string output, string command) => ("\n" + output).Split("\n> ").Where(b => b.Split('\n')[0] == command).ToArray();
        internal static string Out(string output, string command, int nth = 0) => Blocks(output, command)[nth];

        internal static string Run(string script, params string[] args)
        {
            if (Array.IndexOf(args, "--dir") < 0) args = [.. args, "--dir", NewDir()];
            var output = new StringWriter();
            Program.Run(args, new StringReader(script), output);
            return output.ToString();
        }

        // Epic Loot in a process of its own: the plugin looks for it among all loaded assemblies, where an earlier game's copy would come first.
        internal static string RunAlone(string script, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--dir", NewDir() }.Concat(args)) start.ArgumentList.Add(arg);
            using var host = Process.Start(start);
            host.StandardInput.Write(script);
            host.StandardInput.Close();
            var output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return output;
        }
    }
}
