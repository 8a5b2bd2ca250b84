// Stand-in for the game's world prefabs (chests, cart, ships, tombstone, stations, machines, ward, item stands,
// creatures) and the console's way to use them: interact, feed, store, describe, list station ranges.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace StandIn
{
    public static class Pieces
    {
        public static List<GameObject> Create(Transform root)
        {
            var list = new List<GameObject>();
            // Words are registered in English only, and each piece and creature name is added to
            // the Localization as it is created.
            string Word(string token, string english) { Localization.instance.AddWord(token, english); return "$" + token; }
            ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
            GameObject Bare(string name)
            {
                var go = new GameObject(name);
                go.transform.SetParent(root, false);
                go.AddComponent<ZNetView>();
                list.Add(go);
                return go;
            }
            GameObject Make(string name, string english, CraftingStation station = null, params (string item, int amount)[] cost)
            {
                var piece = Bare(name).AddComponent<Piece>();
                piece.m_name = Word("piece_" + (name.StartsWith("piece_") ? name.Substring(6) : name).ToLowerInvariant(), english);
                piece.m_craftingStation = station;
                piece.m_resources = cost.Select(i => new Piece.Requirement { m_resItem = Item(i.item), m_amount = i.amount }).Where(r => r.m_resItem != null).ToArray();
                return piece.gameObject;
            }
            Transform Point(GameObject go, string name)
            {
                var point = new GameObject(name).transform;
                point.SetParent(go.transform, false);
                // Every output, slot and spawn point sits one unit forward of its piece, rather
                // than at a position taken from a model.
                point.localPosition = Vector3.forward;
                return point;
            }
            Container Chest(GameObject go, int width, int height)
            {
                var c = go.AddComponent<Container>();
                var piece = go.GetComponent<Piece>();
                c.m_name = piece?.m_name ?? Word("piece_tombstone", "Tombstone");
                c.m_width = width; c.m_height = height; c.m_checkGuardStone = piece != null;
                return c;
            }
            CraftingStation Station(string name, string english, CraftingStation station, params (string, int)[] cost)
            {
                var go = Make(name, english, station, cost);
                var s = go.AddComponent<CraftingStation>();
                s.m_name = go.GetComponent<Piece>().m_name; s.m_rangeBuild = 20f;
                s.m_areaMarker = new GameObject("AreaMarker");
                s.m_areaMarker.transform.SetParent(go.transform, false);
                s.m_areaMarker.SetActive(false);
                s.m_areaMarkerCircle = s.m_areaMarker.AddComponent<CircleProjector>();
                return s;
            }
            void AddSmelter(string name, string english, string fuel, int maxOre, int maxFuel, int fuelPerProduct, float seconds, params string[] conversions)
            {
                var go = Make(name, english);
                var s = go.AddComponent<Smelter>();
                s.m_fuelItem = fuel == null ? null : Item(fuel);
                s.m_maxOre = maxOre; s.m_maxFuel = maxFuel; s.m_fuelPerProduct = fuelPerProduct; s.m_secPerProduct = seconds;
                s.m_outputPoint = Point(go, "output");
                foreach (var c in conversions.Select(c => c.Split('>')).Where(c => Item(c[0]) != null && Item(c[1]) != null))
                    s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(c[0]), m_to = Item(c[1]) });
            }
            void AddCooking(string name, string english, int slots, params (string from, string to, float time)[] conversions)
            {
                var go = Make(name, english);
                var c = go.AddComponent<CookingStation>();
                c.m_overCookedItem = Item("Coal");
                c.m_slots = Enumerable.Range(0, slots).Select(i => Point(go, "slot" + i)).ToArray();
                foreach (var (from, to, time) in conversions.Where(c => Item(c.from) != null && Item(c.to) != null))
                    c.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item(from), m_to = Item(to), m_cookTime = time });
            }

            Word("msg_inuse", "In use");
            Word("msg_cantopen", "You cannot open this");
            var workbench = Station("piece_workbench", "Workbench", null, ("Wood", 10));
            var stonecutter = Station("piece_stonecutter", "Stonecutter", workbench, ("Wood", 10), ("Stone", 4));
            Chest(Make("piece_chest_wood", "Chest", workbench, ("Wood", 10)), 5, 2);
            Chest(Make("piece_chest_private", "Personal chest", workbench, ("FineWood", 10), ("Iron", 2)), 3, 2).m_privacy = Container.PrivacySetting.Private;
            Chest(Make("piece_chest", "Reinforced chest", workbench, ("FineWood", 10), ("Iron", 2)), 6, 4);
            Chest(Make("piece_chest_blackmetal", "Black metal chest", workbench, ("FineWood", 10), ("BlackMetal", 6)), 8, 4);
            Make("stone_wall_1x1", "Stone wall", stonecutter, ("Stone", 6));
            var cart = Make("Cart", "Cart", workbench, ("BronzeNails", 10), ("Wood", 20));
            var wagon = cart.AddComponent<Vagon>();
            wagon.m_container = Chest(cart, 6, 3);
            wagon.m_container.m_wagon = wagon;
            Chest(Make("Karve", "Karve"), 2, 2).gameObject.AddComponent<Ship>();
            Chest(Make("VikingShip", "Longship"), 6, 3).gameObject.AddComponent<Ship>();
            Chest(Bare("Player_tombstone"), 8, 4).gameObject.AddComponent<TombStone>();
            Make("guard_stone", "Ward", workbench, ("Wood", 5), ("Stone", 5)).AddComponent<PrivateArea>().m_radius = 32f;
            // The smelter here never takes SilverOre or CopperScrap, unlike the game's smelter,
            // which accepts both. Items defines neither of them, and AddSmelter drops any
            // conversion whose source or product item is missing.
            AddSmelter("smelter", "Smelter", "Coal", 10, 20, 2, 30f, "CopperOre>Copper", "TinOre>Tin", "IronScrap>Iron", "SilverOre>Silver", "CopperScrap>Copper");
            AddSmelter("charcoal_kiln", "Charcoal kiln", null, 25, 0, 0, 15f, "Wood>Coal", "FineWood>Coal", "RoundLog>Coal");
            AddSmelter("windmill", "Windmill", null, 50, 0, 0, 10f, "Barley>BarleyFlour");
            AddSmelter("piece_spinningwheel", "Spinning wheel", null, 40, 0, 0, 30f, "Flax>LinenThread");
            AddSmelter("eitrrefinery", "Eitr refinery", "Sap", 20, 20, 1, 40f, "Softtissue>Eitr");
            AddCooking("piece_cookingstation", "Cooking station", 2, ("RawMeat", "CookedMeat", 25f), ("NeckTail", "NeckTailGrilled", 20f));
            AddCooking("piece_oven", "Stone oven", 4, ("BreadDough", "Bread", 50f));
            var fermenter = Make("fermenter", "Fermenter").AddComponent<Fermenter>();
            fermenter.m_outputPoint = Point(fermenter.gameObject, "output");
            if (Item("MeadBaseTasty") != null && Item("MeadTasty") != null)
                fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("MeadBaseTasty"), m_to = Item("MeadTasty"), m_producedItems = 6 });
            var sap = Make("piece_sapcollector", "Sap extractor").AddComponent<SapCollector>();
            sap.m_spawnItem = Item("Sap");
            sap.m_spawnPoint = Point(sap.gameObject, "spawn");
            Make("itemstand", "Item stand").AddComponent<ItemStand>();
            var altar = Make("BossStone_Bonemass", "Sacrificial stone").AddComponent<ItemStand>();
            altar.m_canBeRemoved = false;
            altar.m_guardianPower = ScriptableObject.CreateInstance<StatusEffect>();
            altar.m_guardianPower.name = "GP_Bonemass";
            if (Item("TrophyBonemass") != null) altar.m_supportedItems.Add(Item("TrophyBonemass"));
            // Creatures are bare Humanoid objects that carry only a localized name, with none of
            // the game's creature setup.
            Bare("Greyling").AddComponent<Humanoid>().m_name = Word("enemy_greyling", "Greyling");
            Bare("Neck").AddComponent<Humanoid>().m_name = Word("enemy_neck", "Neck");
            return list;
        }

        public static bool Interact(GameObject target, Humanoid user) =>
            target.GetComponent<Container>()?.Interact(user, false, false) ?? target.GetComponent<Smelter>()?.Interact(user, false, false) ??
            target.GetComponent<Fermenter>()?.Interact(user, false, false) ?? target.GetComponent<CookingStation>()?.Interact(user, false, false) ??
            target.GetComponent<SapCollector>()?.Interact(user, false, false) ?? target.GetComponent<ItemStand>()?.Interact(user, false, false) ??
            target.GetComponent<PrivateArea>()?.Interact(user, false, false) ?? false;

        public static bool Use(GameObject target, Humanoid user, ItemDrop.ItemData item) =>
            target.GetComponent<Smelter>()?.UseItem(user, item) ?? target.GetComponent<Fermenter>()?.UseItem(user, item) ??
            target.GetComponent<CookingStation>()?.UseItem(user, item) ?? target.GetComponent<ItemStand>()?.UseItem(user, item) ?? false;

        public static int Put(Container container, string itemName, int amount)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(itemName);
            return prefab == null || container.m_inventory == null || !container.IsOwner() ? 0 : Items.Add(container.m_inventory, prefab, amount);
        }

        public static string Describe(GameObject target)
        {
            var text = new StringBuilder(Utils.GetPrefabName(target));
            var zdo = target.GetComponent<ZNetView>()?.GetZDO();
            var c = target.GetComponent<Container>();
            if (c != null) text.Append($" {c.m_width}x{c.m_height} items {c.m_inventory?.GetAllItems().Count ?? 0}{(c.IsInUse() || zdo != null && zdo.GetInt(ZDOVars.s_inUse) != 0 ? " in use" : "")}");
            var s = target.GetComponent<Smelter>();
            if (s != null)
            {
                var queue = string.Join(",", Enumerable.Range(0, s.GetQueueSize()).Select(i => zdo.GetString("item" + i)));
                text.Append($" fuel {s.GetFuel():0.##}/{s.m_maxFuel} ore {s.GetQueueSize()}/{s.m_maxOre} [{queue}] processed {s.GetProcessedQueueSize()} {zdo.GetString(ZDOVars.s_spawnOre)}".TrimEnd());
            }
            var f = target.GetComponent<Fermenter>();
            if (f != null) text.Append($" {f.GetStatus()} {f.GetContent()}".TrimEnd()).Append($" {System.Math.Max(0, f.GetFermentationTime()):0}/{f.m_fermentationDuration:0}s");
            var k = target.GetComponent<CookingStation>();
            if (k != null)
                for (int i = 0; i < k.m_slots.Length; i++)
                {
                    k.GetSlot(i, out var item, out var time, out var status, out _);
                    text.Append($" slot{i} {(item == "" ? "empty" : $"{item} {status} {time:0}s")}");
                }
            var sap = target.GetComponent<SapCollector>();
            if (sap != null) text.Append($" level {sap.GetLevel()}/{sap.m_maxLevel}");
            var stand = target.GetComponent<ItemStand>();
            if (stand != null) text.Append($" holds {(stand.HaveAttachment() ? stand.GetAttachedItem() : "nothing")}{(stand.m_guardianPower != null ? " power " + stand.m_guardianPower.name : "")}");
            var ward = target.GetComponent<PrivateArea>();
            if (ward != null) text.Append($" {(ward.IsEnabled() ? "enabled" : "disabled")} radius {ward.m_radius} creator {ward.m_piece.GetCreator()} permitted [{string.Join(",", ward.GetPermittedPlayers())}]");
            var station = target.GetComponent<CraftingStation>();
            if (station != null) text.Append($" build range {station.GetStationBuildRange():0.#}");
            var around = Object.FindObjectsOfType<ItemDrop>().Where(d => Vector3.Distance(d.transform.position, target.transform.position) <= 3f).ToList();
            if (around.Count > 0) text.Append(" around: ").Append(string.Join(", ", around.Select(d => $"{d.m_itemData.m_dropPrefab?.name ?? d.name} x{d.m_itemData.m_stack}")));
            return text.ToString();
        }

        public static List<string> Stations() => CraftingStation.m_allStations.Where(s => s != null).Select(s =>
        {
            var p = s.transform.position;
            return $"{Utils.GetPrefabName(s.gameObject)} {s.m_name} at ({p.x:0.#}, {p.z:0.#}) build range {s.GetStationBuildRange():0.#} marker {s.m_areaMarkerCircle?.m_radius ?? 0f:0.#}" + (s.m_areaMarker != null && s.m_areaMarker.activeSelf ? " shown" : "");
        }).ToList();
    }
}
