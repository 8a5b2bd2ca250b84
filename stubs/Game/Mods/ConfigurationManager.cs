// Stand-in for the Configuration Manager mod: its settings list, built from every loaded plugin's config entries
// and the DispName/Category/Description/CustomDrawer fields of a ConfigurationManagerAttributes tag, as printable lines.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "18.0")]
    public sealed class ConfigurationManager : BaseUnityPlugin
    {
        sealed class Setting { public string Plugin, Category, Name, Description; public ConfigEntryBase Entry; public bool CustomDrawer; }
        List<Setting> settings;

        public void BuildSettingList()
        {
            settings = new List<Setting>();
            foreach (var plugin in Chainloader.PluginInfos.Values.Where(p => p.Instance != null))
                foreach (var pair in plugin.Instance.Config)
                {
                    var s = new Setting { Plugin = plugin.Metadata.Name, Category = pair.Key.Section, Name = pair.Key.Key, Description = pair.Value.Description.Description, Entry = pair.Value };
                    // Only DispName, Category, Description and CustomDrawer are read here; the
                    // Configuration Manager plugin also honours other fields of this tag, such as
                    // Browsable, Order and IsAdvanced.
                    foreach (var tag in pair.Value.Description.Tags.Where(t => t?.GetType().Name == "ConfigurationManagerAttributes"))
                    {
                        object Field(string name) => tag.GetType().GetField(name)?.GetValue(tag);
                        s.Name = Field("DispName") as string ?? s.Name;
                        s.Category = Field("Category") as string ?? s.Category;
                        s.Description = Field("Description") as string ?? s.Description;
                        s.CustomDrawer |= Field("CustomDrawer") is Action<ConfigEntryBase>;
                    }
                    settings.Add(s);
                }
            settings = settings.OrderBy(s => s.Plugin, StringComparer.Ordinal).ThenBy(s => s.Category, StringComparer.Ordinal).ThenBy(s => s.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>The list as last built (built first if the window was never opened), with current values.</summary>
        public string[] SettingLines()
        {
            if (settings == null) BuildSettingList();
            return settings.Select(s => $"{s.Plugin} | {s.Category} | {s.Name} = {s.Entry.GetSerializedValue()}{(s.CustomDrawer ? " (custom drawer)" : "")} | {s.Description}").ToArray();
        }
    }
}
