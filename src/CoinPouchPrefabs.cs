/*
 * Builds eight coin pouch item prefabs by cloning the "BeltStrength" item, registers them with the
 * object database and the network scene, and adds one workbench recipe per pouch. Each pouch gets
 * its own copy of the shared item data, with its own name, weight, icon and a zero balance. The
 * clones sit under an inactive root that survives scene loads, so later calls to Register reuse
 * them instead of cloning again. Upgrade moves an equipped pouch to the next tier by paying that
 * tier's recipe and swapping its shared data and drop prefab.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GearAndStorage;

internal static class CoinPouchPrefabs
{
    /// <summary>
    /// Names, Materials and Costs are parallel tables indexed by tier 0 to 7, and Costs[i][j] is
    /// the amount of Materials[i][j]; for example, the Plains pouch costs 6 LoxPelt, 20 Flax and 6
    /// BlackMetal.
    /// </summary>
    internal static readonly string[] Names = ["Meadows pouch", "Black Forest pouch", "Swamp pouch", "Mountain pouch", "Plains pouch", "Mistlands pouch", "Ashlands pouch", "Deep North pouch"];
    internal static readonly string[][] Materials = [["LeatherScraps","Wood"], ["DeerHide","Bronze"], ["Guck","Iron"], ["WolfPelt","Silver"], ["LoxPelt","Flax","BlackMetal"], ["ScaleHide","Carapace","Softtissue"], ["AskHide","FlametalNew"], ["SealHide","ElakingHairBundle"]];
    internal static readonly int[][] Costs = [[10,5],[10,4],[10,4],[10,4],[6,20,6],[10,10,10],[10,6],[10,10]];
    internal static readonly GameObject?[] Prefabs = new GameObject?[8];
    static GameObject? root; static string? language; static Sprite[]? icons;
    static void Icons()
    {
        // The array is assigned before loading, so a missing resource or a failed decode is never
        // retried: all eight entries stay null and the pouches keep the cloned model's icon.
        if (icons != null) return; icons = new Sprite[8];
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("GaS.Pouches.png"); if (stream == null) return;
        var bytes = new byte[stream.Length]; stream.Read(bytes, 0, bytes.Length); var atlas = new Texture2D(2,2,TextureFormat.RGBA32,false);
        if (!ImageConversion.LoadImage(atlas, bytes)) return;
        // The atlas is cut into 4 columns by 2 rows, and Unity rects start at the bottom left, so
        // i < 4 takes the top row; for example, i = 5 gives x = width/4 and y = 0, which is the
        // second cell of the bottom row.
        for (int i=0;i<8;i++) icons[i] = Sprite.Create(atlas, new Rect(i%4 * atlas.width/4, (1-i/4) * atlas.height/2, atlas.width/4, atlas.height/2), new Vector2(.5f,.5f));
    }
    internal static void Register(ObjectDB db)
    {
        // Without the BeltStrength model, nothing is registered on this call.
        var model = db.m_items.FirstOrDefault(p => p != null && p.name == "BeltStrength"); if (model == null) return; Icons();
        // The inactive parent keeps the template clones out of the live scene, and
        // DontDestroyOnLoad keeps them across scene changes.
        if (root == null) { root = new GameObject("GaS.CoinPouchPrefabs"); root.SetActive(false); Object.DontDestroyOnLoad(root); }
        for (int i=0;i<8;i++)
        {
            if (Prefabs[i] == null)
            {
                var o = Object.Instantiate(model, root.transform); o.name = "GaS_CoinPouch_" + (i+1);
                // MemberwiseClone makes a shallow copy of the shared data, so the edits below
                // change only this pouch and not the belt it was cloned from.
                var item = o.GetComponent<ItemDrop>().m_itemData; item.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object),"MemberwiseClone").Invoke(item.m_shared,null);
                item.m_dropPrefab = o; item.m_customData = []; item.m_stack = 1; item.m_shared.m_name = GaS.L.T(Names[i]); item.m_shared.m_description = GaS.L.T("Coin storage. Equip in the pouch slot. Coins inside add no weight.");
                // Weight rises by 0.25 per tier, from 1 at tier 0 to 2.75 at tier 7.
                item.m_shared.m_weight = 1 + i *.25f; item.m_shared.m_maxStackSize = 1; item.m_shared.m_maxQuality = 1; item.m_shared.m_equipStatusEffect = null; item.m_shared.m_setStatusEffect = null; item.m_shared.m_setName = ""; item.m_shared.m_useDurability = false; item.m_shared.m_value = 0; item.m_shared.m_questItem = false;
                // Icons() has already created the array, so only its entries can be null here;
                // writing a zero balance also makes CoinPouches.Read succeed on a fresh pouch.
                if (icons![i] != null) item.m_shared.m_icons = [icons[i]]; CoinPouches.Set(item, 0); Prefabs[i] = o;
            }
            // These registration steps run on every call and only add or overwrite entries, so
            // running Register again leaves no duplicates.
            var prefab = Prefabs[i]!; if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            db.m_itemByHash[prefab.name.GetStableHashCode()] = prefab; db.m_itemByData[prefab.GetComponent<ItemDrop>().m_itemData.m_shared] = prefab;
            // A recipe that already exists is kept, so repeated Awake or CopyOtherDB calls add
            // each recipe only once.
            if (db.m_recipes.Any(r => r != null && r.name == "Recipe_" + prefab.name)) continue;
            var mats = Materials[i].Select(n => db.GetItemPrefab(n)?.GetComponent<ItemDrop>()).ToArray();
            // A pouch whose materials are not all in the database stays registered but gets no
            // recipe.
            if (mats.Any(m => m == null)) { Plugin.Log.LogWarning("Pouch recipe unavailable: missing materials for "+Names[i]); continue; }
            var r = ScriptableObject.CreateInstance<Recipe>(); r.name = "Recipe_" + prefab.name; r.m_item = prefab.GetComponent<ItemDrop>(); r.m_amount = 1; r.m_enabled = true; r.m_minStationLevel = 1;
            // The workbench station is taken from any existing recipe that uses it; if no such
            // recipe exists, the new recipe is destroyed.
            r.m_craftingStation = db.m_recipes.FirstOrDefault(r => r?.m_craftingStation?.name == "piece_workbench")?.m_craftingStation;
            if (r.m_craftingStation == null) { Object.Destroy(r); continue; }
            r.m_resources = mats.Select((m,j) => new Piece.Requirement{m_resItem=m!,m_amount=Costs[i][j],m_amountPerLevel=0,m_recover=true}).ToArray(); db.m_recipes.Add(r);
        }
        // ZNetScene may not exist yet, in which case RegisterNetwork returns at once and the
        // ZNetScene.Awake patch registers the prefabs later.
        RegisterNetwork(ZNetScene.instance);
    }
    static void RegisterNetwork(ZNetScene scene)
    {
        if (scene == null) return; foreach (var p in Prefabs) if (p != null) { if (!scene.m_prefabs.Contains(p)) scene.m_prefabs.Add(p); scene.m_namedPrefabs[p.name.GetStableHashCode()] = p; }
    }
    internal static void RefreshNames()
    {
        // Names are rewritten only when the language code changes, which keeps the Tick call from
        // CoinPouches cheap.
        if (language == GaS.L.Code) return; language = GaS.L.Code;
        for (int i=0;i<8;i++) if (Prefabs[i] != null) { var s = Prefabs[i]!.GetComponent<ItemDrop>().m_itemData.m_shared; s.m_name = GaS.L.T(Names[i]); s.m_description = GaS.L.T("Coin storage. Equip in the pouch slot. Coins inside add no weight."); }
    }
    internal static bool Upgrade(Player player, ItemDrop.ItemData item)
    {
        // Here tier is the index of the next pouch: a non-pouch gives 0 and the top pouch gives 8,
        // so both are rejected; for example, the Swamp pouch (tier 2) becomes 3 and looks up
        // "Recipe_GaS_CoinPouch_4".
        int tier = CoinPouches.Tier(item) + 1; if (tier is < 1 or >= 8 || CoinPouches.Equipped(player) != item || !CoinPouches.Read(item, out _)) return false;
        var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.name == "Recipe_GaS_CoinPouch_" + (tier+1)); if (recipe == null || !player.HaveRequirements(recipe, false, 1, 1)) return false;
        // Only the shared data and the drop prefab are replaced, so the balance in the item's
        // custom data carries over, and Tier and Capacity now report the new level.
        player.ConsumeResources(recipe.m_resources, 1); item.m_dropPrefab = Prefabs[tier]; item.m_shared = recipe.m_item.m_itemData.m_shared; CoinPouchEpicLoot.Invalidate(player); player.GetInventory().Changed(false,false); return true;
    }
    [HarmonyPatch]
    static class Database
    {
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() => new[] {"Awake","CopyOtherDB"}.Select(n => AccessTools.Method(typeof(ObjectDB),n));
        /// <summary>
        /// Priority.Last runs this postfix after other postfixes on the same methods.
        /// </summary>
        [HarmonyPriority(Priority.Last), HarmonyPostfix] static void Postfix(ObjectDB __instance) => Register(__instance);
    }
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    static class Network
    {
        static void Postfix(ZNetScene __instance) { if (ObjectDB.instance != null) Register(ObjectDB.instance); RegisterNetwork(__instance); }
    }
}
