// Stand-in for BepInEx's chainloader start and the game's scene setup: the start (stubs/Host) calls these by
// reflection for each game; only BCL types cross. Plugins load first, then the world is made as the game does
// after mods load, then the local player spawns with the saved profile; Quit saves it and destroys everything.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Session
    {
        internal static Action<string> Out;
        static int printed;

        public static void Start(int game, string configPath, string[] options, Action<string> output)
        {
            Out = output;
            BepInEx.Logging.Logger.Output = output;
            Paths.ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            string Option(string key) => options.Where(o => o.StartsWith(key + "=")).Select(o => o.Substring(key.Length + 1)).LastOrDefault() ?? "";
            var plugins = new List<Type>();
            if (Option("vplus") != "")
            {
                ValheimPlus.ValheimPlusPlugin.InventoryEnabled = Option("vplus") == "missing" ? null : (bool?)(Option("vplus") == "true");
                plugins.Add(typeof(ValheimPlus.ValheimPlusPlugin));
            }
            // The plugin list is assembled by hand from the options and fixed types, where
            // BepInEx's chainloader finds plugins by scanning assemblies in its plugins folder.
            foreach (var name in options.Where(o => o.StartsWith("plugin=")))
                plugins.AddRange(Assembly.Load(name.Substring(7)).GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false)));
            plugins.Add(typeof(ConfigurationManager.ConfigurationManager));
            plugins.Add(typeof(Quester.QuesterPlugin));
            Chainloader.Load(plugins);

            var prefabs = new GameObject("_Prefabs");
            prefabs.SetActive(false);
            var items = Items.Create(prefabs.transform);
            var main = new GameObject("_GameMain");
            main.SetActive(false);
            var db = main.AddComponent<ObjectDB>();
            db.m_items.AddRange(items);
            ObjectDB.instance = db;
            db.UpdateRegisters();
            var pieces = Pieces.Create(prefabs.transform);
            db.m_recipes.AddRange(Items.Recipes(pieces.Select(p => p.GetComponent<CraftingStation>()).First(s => s != null && s.name == "piece_workbench")));
            var world = main.AddComponent<Game>();
            world.m_playerPrefab = Items.PlayerPrefab(prefabs.transform);
            world.m_playerProfile = new PlayerProfile(Option("profile"), "Player" + game, 1000 + game);
            main.AddComponent<ZoneSystem>();
            main.SetActive(true);
            Link.Start(game == 1, game, items.Concat(pieces).Append(world.m_playerPrefab));
            Hud.CreateGui();
            world.SpawnPlayer(Vector3.zero);
            if (game != 1) Link.Connect();
        }

        public static void Frame()
        {
            Frames.Run();
            var messages = MessageHud.instance != null ? MessageHud.instance.m_messages : new List<string>();
            for (printed = Math.Min(printed, messages.Count); printed < messages.Count; printed++) Out("message " + messages[printed]);
            var after = Commands.After;
            Commands.After = null;
            after?.Invoke();
        }

        public static bool Command(string line)
        {
            try { return Commands.Run(line); }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Out(line.Split(' ')[0] + ": " + (e is ArgumentException || e is FormatException || e is InvalidOperationException ? e.Message : e.ToString()));
                return false;
            }
        }

        public static byte[][] Send() => Link.TakeOutgoing();

        public static void Receive(byte[][] messages) => Link.Deliver(messages);

        public static void Quit()
        {
            if (Game.instance != null) Frames.Catch(Game.instance.SavePlayerProfile);
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null).Reverse().ToArray()) Frames.Catch(() => Object.DestroyImmediate(go));
        }
    }
}
