/*
 * L loads a tab-separated resource of rows keyed by source text, with English, Czech and German
 * columns, and T picks a column from the current language code. LanguageRuntime.Tick points L at
 * the game's selected language and, whenever the code changes, replaces the display attributes on
 * every registered config entry with translated labels and descriptions. It then asks a loaded
 * ConfigurationManager plugin to rebuild its setting list so the new texts show up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GaS
{
    internal static class L
    {
        internal static string Code
        {
            get
            {
                // Example: "Deutsch" maps to "de". Anything not recognised as Czech or German
                // falls back to "en".
                string language = Language.Invoke()?.ToLowerInvariant() ?? "";
                return language == "czech" || language == "čeština" || language == "cs" ? "cs"
                    : language == "german" || language == "deutsch" || language == "de" ? "de" : "en";
            }
        }

        private static Dictionary<string, string[]> Load()
        {
            var r = new Dictionary<string, string[]>(StringComparer.Ordinal);
            // Empty lines and lines starting with '#' are skipped.
            using (var s = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("GaS.Translations.tsv"))) for (string l; (l = s.ReadLine()) != null;) if (l.Length > 0 && !l.StartsWith("#"))
            {
                string[] p = l.Split('\t');
                // Each row needs exactly four tab-separated fields. A duplicate key makes Add
                // throw.
                if (p.Length != 4) throw new System.IO.InvalidDataException("Invalid localization row: " + p[0]);
                r.Add(p[0], new[] { p[1], p[2], p[3] });
            }
            return r;
        }

        /// <summary>
        /// Columns are read as 0 English, 1 Czech, 2 German. A missing key returns the source
        /// unchanged, and null returns an empty string.
        /// </summary>
        internal static string T(string source) => source == null ? "" : Catalog.TryGetValue(source, out var v) ? v[Code == "cs" ? 1 : Code == "de" ? 2 : 0] : source;
        internal static string F(string source, params object[] args) => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(source), args);
        /// <summary>
        /// Reverse lookup: text equal to any column of a row is translated again into the current
        /// language. For keys ending in ": ", a matching prefix is replaced and the rest is kept.
        /// </summary>
        internal static string Notice(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            foreach (var row in Catalog)
                foreach (string source in row.Value)
                {
                    if (text == source) return T(row.Key);
                    if (row.Key.EndsWith(": ", StringComparison.Ordinal) && text.StartsWith(source, StringComparison.Ordinal)) return T(row.Key) + text.Substring(source.Length);
                }
            return text;
        }

        /// <summary>
        /// Stays English until Tick swaps in the game's language.
        /// </summary>
        internal static Func<string> Language = () => "English";
        internal static readonly Dictionary<string, string[]> Catalog = Load();
    }

    internal static class LanguageRuntime
    {
        private static readonly List<ConfigFile> files = new List<ConfigFile>();
        private static string language;

        internal static void Register(ConfigFile file) { if (!files.Contains(file)) files.Add(file); }
        internal static void Tick()
        {
            L.Language = () => Localization.instance == null ? "English" : Localization.instance.GetSelectedLanguage();
            // language starts as null, so the first Tick always attaches translated attributes.
            // Later ticks do work only on a change.
            if (language == L.Code) return;
            language = L.Code;
            foreach (var file in files) foreach (var pair in file) Attach(pair.Value);
            // Calls BuildSettingList by reflection on a plugin with that exact type name.
            foreach (var p in Chainloader.PluginInfos.Values) { var plugin = p.Instance; if (plugin != null && plugin.GetType().FullName == "ConfigurationManager.ConfigurationManager") plugin.GetType().GetMethod("BuildSettingList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(plugin, null); }
        }

        private static void Attach(ConfigEntryBase entry)
        {
            var tags = entry.Description.Tags;
            // Drops the earlier attribute first, so repeated language changes never stack several
            // attributes on one entry.
            tags = tags.Where(t => !(t is ConfigurationManagerAttributes)).ToArray();
            // Tags has no setter, so its compiler-generated backing field is written by
            // reflection.
            typeof(ConfigDescription).GetField("<Tags>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(entry.Description, tags.Concat(new object[] { new ConfigurationManagerAttributes(entry) }).ToArray());
        }

        internal static string Label(string key)
        {
            // Example: "Storage.Chest" becomes T("Storage") + ": " + T("Chest"). "Allow" is cut
            // after 5 characters, and the Hotkey suffix stays untranslated.
            if (key.StartsWith("Storage.")) return L.T("Storage") + ": " + L.T(key.Substring(8));
            if (key.StartsWith("Allow") && key.Length > 5) return L.T("Allow") + ": " + L.T(key.Substring(5));
            if (key.StartsWith("Hotkey")) return L.T("Hotkey") + " " + key.Substring(6);
            return L.T(key);
        }
        internal static string Describe(string source)
        {
            const string prefix = "Additionally allow restricted items of ";
            const string suffix = " even before the trophy unlock. False does not revoke an altar unlock.";
            // Portal descriptions with the fixed prefix and suffix are rebuilt from a translated
            // template, with the translated middle part passed in as the argument.
            if (source.StartsWith(prefix) && source.EndsWith(suffix))
                return L.F("portal.allow.description", L.T(source.Substring(prefix.Length, source.Length - prefix.Length - suffix.Length)));
            return L.T(source);
        }
        internal static string Creature(string prefab)
        {
            // Uses the prefab's character name when available, otherwise the prefab name itself,
            // and localizes it once the game's localization exists.
            string name = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<Character>()?.m_name ?? prefab;
            return Localization.instance == null ? name : Localization.instance.Localize(name);
        }

        private sealed class ConfigurationManagerAttributes
        {
            public string DispName, Category, Description;
            public Action<ConfigEntryBase> CustomDrawer;
            private bool expanded;

            public ConfigurationManagerAttributes(ConfigEntryBase entry)
            {
                DispName = Label(entry.Definition.Key);
                Category = Label(entry.Definition.Section);
                Description = Describe(entry.Description.Description);
                // Only an enum entry keyed "Difficulty" gets the custom drawer.
                if (entry.SettingType.IsEnum && entry.Definition.Key == "Difficulty") CustomDrawer = DrawDifficulty;
            }
            private void DrawDifficulty(ConfigEntryBase entry)
            {
                GUILayout.BeginVertical();
                // The button toggles a list of translated enum values. Picking one sets the entry
                // and closes the list.
                if (GUILayout.Button(L.T(entry.BoxedValue.ToString()) + " ▾")) expanded = !expanded;
                if (expanded) foreach (object value in Enum.GetValues(entry.SettingType)) if (GUILayout.Button(L.T(value.ToString()))) { entry.BoxedValue = value; expanded = false; }
                GUILayout.EndVertical();
            }
        }
    }
}
