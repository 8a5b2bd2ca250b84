/*
 * Entry point of the plugin. Awake moves the settings into the mod's own data folder, binds the
 * shared options and initializes each feature. It then applies every Harmony patch in the
 * assembly, unless a conflicting inventory plugin is active. The active flag set at the end of
 * Awake gates LateUpdate and OnGUI, so a refused start leaves the game unpatched and the per-frame
 * code idle. LateUpdate drives the per-frame ticks, normalizes the slot layout and turns hotkey
 * presses into uses of quick-slot items; OnGUI draws the quick bar and quest window, and OnDestroy
 * runs the features' cleanup and removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace GearAndStorage
{
    [BepInPlugin(Id, "GearAndStorage",Version)]
    [BepInIncompatibility("randyknapp.mods.equipmentandquickslots")]
    [BepInIncompatibility("shudnal.ExtraSlots")]
    [BepInIncompatibility("Azumatt.AzuExtendedPlayerInventory")]
    [BepInIncompatibility("aedenthorn.ExtendedPlayerInventory")]
    [BepInDependency("org.bepinex.plugins.valheim_plus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "cysaza.GearAndStorage", Version = "0.5.17";
        internal static GearAndStorage.Core.ModDataLayout Data;
        internal static ConfigEntry<int> Rows, QuickCount;
        /// <summary>
        /// Six hotkey entries match the largest QuickCount allowed; hotkey i uses quick slot
        /// EquipmentCount + i.
        /// </summary>
        internal static readonly ConfigEntry<KeyboardShortcut>[] Keys=new ConfigEntry<KeyboardShortcut>[6];
        internal static ConfigEntry<bool> ProtectSlots;
        internal static ConfigEntry<bool> AnchorAboveGuardianPower;
        internal static ConfigEntry<Vector2> HudPosition, PanelPosition, GuardianPowerOffset;
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// harmony stays null and active stays false when the start is refused.
        /// </summary>
        Harmony harmony; bool active;
        #pragma warning disable IDE0051
        void Awake()
        {
            Log = Logger; Data=new GearAndStorage.Core.ModDataLayout(Paths.ConfigPath);
            Data.Ensure();
            // Migrate the existing settings file before replacing Config.
            if(!System.IO.File.Exists(Data.SettingsPath)&&System.IO.File.Exists(Config.ConfigFilePath))
                System.IO.File.Copy(Config.ConfigFilePath,Data.SettingsPath);
            // Settings now live in the data folder's file; the copy above runs only when that file
            // does not exist yet.
            var settingsFile=new ConfigFile(Data.SettingsPath,false,Info.Metadata);
            (HarmonyLib.AccessTools.Field(typeof(BaseUnityPlugin),"<Config>k__BackingField")??throw new System.MissingFieldException("BepInEx BaseUnityPlugin.Config backing field")).SetValue(this,settingsFile);
            // Rows is a minimum from 4 to 9; Normalize may use more when saved or recovered rows
            // need them.
            Rows = Config.Bind("Player", "InventoryRows", 6, new ConfigDescription("Minimum normal inventory rows; purchased rows and recovery space are preserved.", new AcceptableValueRange<int>(4, 9)));
            QuickCount = Config.Bind("QuickSlots", "Count", 3, new ConfigDescription("Quick slots. Removed slots return items to normal inventory.", new AcceptableValueRange<int>(0, 6)));
            HudPosition = Config.Bind("QuickSlots", "HudPosition", new Vector2(20, 160), "HUD position in pixels from the lower left corner.");
            AnchorAboveGuardianPower = Config.Bind("QuickSlots", "AnchorAboveGuardianPower", true, "Center the quick bar above the guardian power (Eikthyr) icon. Disable to use HudPosition.");
            GuardianPowerOffset = Config.Bind("QuickSlots", "GuardianPowerOffset", new Vector2(0f, 12f), "Offset in screen pixels from the top of the guardian power display: X horizontal, Y gap above it.");
            PanelPosition = Config.Bind("Equipment", "PanelPosition", new Vector2(12, -20), "Slot panel offset from the upper right corner of the player inventory.");
            ProtectSlots = Config.Bind("Protection", "ProtectFromStackAll", true, "Keep equipment and quick slot items out of bulk container stacking.");
            var defaults=new[]{KeyCode.Y,KeyCode.X,KeyCode.C,KeyCode.None,KeyCode.None,KeyCode.None};
            // The first three hotkeys default to Y, X and C with LeftAlt held; the rest start
            // unbound.
            for (int i=0;i<Keys.Length;i++)Keys[i]=Config.Bind("QuickSlots","Hotkey"+(i+1),
                i<3?new KeyboardShortcut(defaults[i],KeyCode.LeftAlt):new KeyboardShortcut(defaults[i],new KeyCode[0]),
                "Use this quick slot once per key press, also while moving or sprinting. Letters follow the current keyboard layout; hold the specified modifiers (LeftAlt is the left Alt).");
            // Each feature binds its settings on the replaced Config before any patch can read
            // them.
            Storage.Initialize(Config);
            WeightSettings.Initialize(Config);
            StackSettings.Initialize(Config);
            PortalRules.Initialize(Config);
            ChestCrafting.Initialize(Config);
            FurnaceFeeding.Initialize(Config);
            ProductionStorage.Initialize(Config);
            WorkbenchNetwork.Initialize(Config);
            QuickStack.Initialize(Config);
            QuestSystem.Initialize(Config);
            QuestUi.Initialize(Config);
            TrashUi.Initialize(Config);
            CoinPouches.Initialize(Config);
            ServerSettings.Initialize(Config);
            GaS.LanguageRuntime.Register(Config);
            GaS.LanguageRuntime.Register(QuestPreferences.AutoAcceptNext.ConfigFile);
            GaS.LanguageRuntime.Tick();
            // Valheim Plus' inventory feature patches the same grid; refuse to
            // start unless it is known to be disabled.
            if (Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.valheim_plus", out var vPlus))
            {
                var instance=vPlus.Instance;
                // The start is refused when the plugin instance is missing, when its Inventory
                // enabled entry is absent, or when that entry is true.
                if(instance==null||!instance.Config.TryGetEntry<bool>(
                    new ConfigDefinition("Inventory","enabled"),out var flag)||flag.Value)
                { Logger.LogError("GearAndStorage not started: disable Valheim Plus [Inventory] first. Other V+ features may remain enabled."); return; }
            }
            // Patching comes only after every setting is bound, because the patched methods read
            // them.
            harmony=new Harmony(Id); harmony.PatchAll(typeof(Plugin).Assembly); EpicLootCrafting.Initialize(); active=true;
            Logger.LogInfo("GearAndStorage " + Version + " loaded: independent storage, equipment and quick slots.");
        }
        void LateUpdate()
        {
            if (!active) return;
            GaS.LanguageRuntime.Tick();
            TrashUi.Tick(); ServerSettings.Tick(); StackSettings.Tick();
            WorkbenchNetwork.Tick(); QuestNetwork.Tick();
            var player = Player.m_localPlayer; CoinPouchUi.Tick();
            // With no usable local player, pending recovery is cleared, QuickStack gets a tick
            // that is not in play, and the quest window closes.
            if (player == null || player.IsDead() || player.m_isLoading)
            {
                if (player != null) EquipmentRecovery.Clear(player);
                QuickStack.Tick(player,false);
                QuestUi.Close();
                return;
            }
            CoinPouches.Tick(player);
            QuestSystem.Tick(player);
            DualUtility.Validate(player);
            // Normalize the layout every frame except while an item is dragged.
            if (InventoryGui.instance == null||InventoryGui.instance.m_dragItem==null)
            { PlayerSlots.Normalize(player); EquipmentRecovery.Tick(player); }
            // CanAct is evaluated once per frame and shared by the quest UI, QuickStack and the
            // hotkey loop.
            bool play = CanAct(player);
            QuestUi.Tick(play);
            QuickStack.Tick(player,play&&!QuestUi.Open);
            // The QuickStack key takes precedence; on a frame where it fires, no quick-slot hotkey
            // is handled.
            if(play&&!QuestUi.Open&&QuickStack.Key.Value.IsDown())
                QuickStack.Start(player);
            else if(play&&!QuestUi.Open) for (int i = 0; i < QuickCount.Value; i++)
            {
                if (!QuickSlotInput.IsDown(Keys[i].Value)) continue;
                var item = PlayerSlots.GetSlot(player, GearAndStorage.Core.LayoutPlanner.EquipmentCount + i);
                // A hotkey for an empty quick slot does nothing.
                if (item != null) player.UseItem(player.GetInventory(), item, false);
            }
        }
        #pragma warning restore IDE0051
        /// <summary>
        /// True only when the game window has focus, no menu, console, text input, chat focus,
        /// radial menu or large map is open, and the player is neither teleporting nor in a
        /// cutscene.
        /// </summary>
        static bool CanAct(Player player) => Application.isFocused && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible()
            && !TextInput.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus()) && !player.IsTeleporting() && !player.InCutscene()
            && !Hud.InRadial() && (!Minimap.instance || Minimap.instance.m_mode != Minimap.MapMode.Large);
        /// <summary>
        /// Uses the same test as the play check in LateUpdate, plus a live, loaded local player and
        /// a closed quest window, so code outside this class can ask it.
        /// </summary>
        internal static bool CanUseQuickSlots { get { var p=Player.m_localPlayer; return p!=null&&!p.IsDead()&&!p.m_isLoading&&!QuestUi.Open&&CanAct(p); } }
        #pragma warning disable IDE0051
        void OnGUI()
        {
            if (!active) return;
            // The quick-bar HUD is hidden while the quest window is open.
            if (!QuestUi.Open) SlotUi.DrawHud();
            QuestUi.Draw();
        }
        /// <summary>
        /// harmony is null when the start was refused, hence the null-conditional unpatch.
        /// </summary>
        void OnDestroy() { TrashUi.Cancel(); EpicLootCrafting.Shutdown(); ServerSettings.Restore(); harmony?.UnpatchSelf(); }
        #pragma warning restore IDE0051
    }
}
