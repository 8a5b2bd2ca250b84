// Stand-in for the Valheim Plus mod: a plugin whose config has the [Inventory] enabled setting only when the start asks for it.
using BepInEx;

namespace ValheimPlus
{
    [BepInPlugin("org.bepinex.plugins.valheim_plus", "ValheimPlus", "0.9.9")]
    public sealed class ValheimPlusPlugin : BaseUnityPlugin
    {
        /// <summary>Set by the start before loading: the value of [Inventory] enabled, or null to leave it unbound.</summary>
        public static bool? InventoryEnabled;

        void Awake() { if (InventoryEnabled is bool on) Config.Bind("Inventory", "enabled", on).Value = on; }
    }
}
