// Runs the start (stubs/Host) in-process on a script of console commands, in a fresh folder per run.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GearAndStorage.Tests
{
    static class Start
    {
        internal static string NewDir() => Directory.CreateTempSubdirectory("gas-test-").FullName;

        internal static string Run(string script, params string[] args)
        {
            if (Array.IndexOf(args, "--dir") < 0) args = [.. args, "--dir", NewDir()];
            var output = new StringWriter();
            Program.Run(args, new StringReader(script), output);
            return output.ToString();
        }
    }
}
