// The start: loads the stand-in game (Game.dll) and the plugin into one AssemblyLoadContext per game,
// drives their frames and the link between them, and reads console commands (see the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Text;
using System.Threading;

public static class Program
{
    public static int Main(string[] args) => Run(args, Console.In, Console.Out);

    public static int Run(string[] args, TextReader input, TextWriter output)
    {
        var opts = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) { output.WriteLine("usage: [--dir DIR] [--vplus true|false|missing] [--epicloot] [--client none|version:X.Y.Z]"); return 2; }
            opts[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
        }
        var dir = Path.GetFullPath(opts.GetValueOrDefault("dir", "run"));
        var games = new List<Game> { new Game(1, dir, opts, output) };
        var current = games[0];
        void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                if (games.Count > 1) { var toClient = games[0].Send(); games[0].Receive(games[1].Send()); games[1].Receive(toClient); }
                foreach (var g in games) g.Frame();
            }
        }
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            output.WriteLine("> " + line);
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "frames" when words.Length == 2 && int.TryParse(words[1], out var n): Frames(n); break;
                case "wait" when words.Length == 2 && float.TryParse(words[1], System.Globalization.CultureInfo.InvariantCulture, out var s):
                    Frames((int)Math.Ceiling(s * 50)); break;
                case "join":
                    if (games.Count > 1) { output.WriteLine("join: game 2 is running"); break; }
                    games.Add(current = new Game(2, Path.Combine(dir, "client"), opts, output));
                    Frames(1); break;
                case "use" when words.Length == 2 && int.TryParse(words[1], out var g) && g >= 1 && g <= games.Count:
                    current = games[g - 1]; output.WriteLine("game " + g); break;
                case "use": output.WriteLine("use: no such game"); break;
                case "leave":
                    if (games.Count < 2) { output.WriteLine("leave: no game 2"); break; }
                    games[1].Quit(); games[0].Receive(games[1].Send()); games.RemoveAt(1); current = games[0]; Frames(1); break;
                case "quit":
                    foreach (var game in games.AsEnumerable().Reverse()) game.Quit();
                    return 0;
                default:
                    if (current.Command(line)) Frames(1);
                    break;
            }
        }
        foreach (var game in games.AsEnumerable().Reverse()) game.Quit();
        return 0;
    }

    sealed class Game : AssemblyLoadContext
    {
        static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "game");
        static int copies;
        readonly string version;
        readonly Type session;
        readonly MethodInfo frame, command, send, receive;

        public Game(int number, string folder, Dictionary<string, string> opts, TextWriter output) : base("game" + number)
        {
            var client = number == 2 ? opts.GetValueOrDefault("client", "") : "";
            version = client.StartsWith("version:") ? client.Substring(8) : null;
            var options = new List<string> { "vplus=" + opts.GetValueOrDefault("vplus", ""), "profile=" + Path.Combine(folder, "characters", "player.fch") };
            if (opts.ContainsKey("epicloot")) options.Add("plugin=EpicLoot");
            if (client != "none") options.Add("plugin=GearAndStorage");
            session = LoadFromAssemblyName(new AssemblyName("Game")).GetType("StandIn.Session", true);
            frame = session.GetMethod("Frame"); command = session.GetMethod("Command");
            send = session.GetMethod("Send"); receive = session.GetMethod("Receive");
            Action<string> log = number == 1 ? output.WriteLine : s => output.WriteLine("[2] " + s);
            Call(session.GetMethod("Start"), number, Path.Combine(folder, "BepInEx", "config"), options.ToArray(), log);
        }

        // Each game loads its own copy of the assemblies from bytes, with a module id and an assembly version of its own:
        // Harmony finds patch methods again by module id, and MonoMod types by assembly name, which would otherwise
        // name the first game's copy. A client of another version gets the plugin's version texts changed.
        protected override Assembly Load(AssemblyName name)
        {
            var path = Path.Combine(Folder, name.Name + ".dll");
            if (!File.Exists(path)) return null;
            var image = File.ReadAllBytes(path);
            using (var pe = new PEReader(new MemoryStream(image)))
            {
                var metadata = pe.GetMetadataReader();
                int revision = pe.PEHeaders.MetadataStartOffset + metadata.GetTableMetadataOffset(TableIndex.Assembly) + 10;
                BitConverter.GetBytes((ushort)Interlocked.Increment(ref copies)).CopyTo(image, revision);
                Replace(image, metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray(), Guid.NewGuid().ToByteArray());
            }
            if (version != null && name.Name == "GearAndStorage")
            {
                const string own = "0.5.17";
                if (version.Length != own.Length) throw new ArgumentException("--client version:X.Y.Z must have " + own.Length + " characters");
                Replace(image, Encoding.Unicode.GetBytes(own), Encoding.Unicode.GetBytes(version));
                Replace(image, Encoding.UTF8.GetBytes(own), Encoding.UTF8.GetBytes(version));
            }
            var pdb = Path.ChangeExtension(path, ".pdb");
            return LoadFromStream(new MemoryStream(image), File.Exists(pdb) ? new MemoryStream(File.ReadAllBytes(pdb)) : null);
        }

        static void Replace(byte[] image, byte[] from, byte[] to)
        {
            for (int i = 0; i + from.Length <= image.Length; i++)
                if (image.AsSpan(i, from.Length).SequenceEqual(from)) to.CopyTo(image, i);
        }

        // MonoMod (in the shared 0Harmony) caches resolved members by name, without the assembly of a generic
        // argument (List<ItemData>.GetEnumerator); the cache is emptied before each game runs, so patches made then
        // resolve to that game's types.
        static readonly System.Collections.IDictionary resolved = (System.Collections.IDictionary)typeof(HarmonyLib.Harmony).Assembly
            .GetType("MonoMod.Utils.ReflectionHelper").GetField("ResolveReflectionCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        object Call(MethodInfo m, params object[] args)
        {
            resolved.Clear();
            try { return m.Invoke(null, args); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        public void Frame() => Call(frame);
        public bool Command(string line) => (bool)Call(command, line);
        public void Quit() => Call(session.GetMethod("Quit"));
        public byte[][] Send() => (byte[][])Call(send);
        public void Receive(byte[][] messages) => Call(receive, (object)messages);
    }
}
