// Stand-in for the game's developer console and the player's hands: each console command of the README acts
// through the game's own methods (so the plugin's patches see it) and prints plain, greppable lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    static class Commands
    {
        internal static Action After;
        static void Out(string line) => Session.Out(line);
        static Player Me => Player.m_localPlayer ?? throw new InvalidOperationException("no local player");
        static InventoryGui Gui => InventoryGui.instance;
        static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string Rest(string line, int words) => string.Join(" ", line.Split(new[] { ' ' }, words + 1, StringSplitOptions.RemoveEmptyEntries).Skip(words));

        // Returns whether the command acted, so that one frame runs after it.
        internal static bool Run(string line)
        {
            var a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int n = a.Length;
            switch (a[0])
            {
                // The two optional numbers here are an X and Z position at height zero; the game's
                // own spawn console command takes an amount and a level instead.
                case "spawn" when n == 2 || n == 4:
                    {
                        var prefab = ZNetScene.instance.GetPrefab(a[1]) ?? throw new ArgumentException("unknown prefab " + a[1]);
                        var go = Object.Instantiate(prefab, n == 4 ? new Vector3(Float(a[2]), 0, Float(a[3])) : Me.transform.position + Me.transform.forward, Quaternion.identity);
                        Out(Describe(go));
                        return true;
                    }
                case "give" when n == 2 || n == 3:
                    {
                        int amount = n == 3 ? Int(a[2]) : 1;
                        var prefab = ObjectDB.instance.GetItemPrefab(a[1]) ?? throw new ArgumentException("unknown item " + a[1]);
                        int given = Items.Add(Me.GetInventory(), prefab, amount);
                        Out($"give: {given} {a[1]}" + (given < amount ? $" ({amount - given} did not fit)" : ""));
                        return true;
                    }
                case "pickup" when n == 2 || n == 3 && a[2] == "auto":
                    {
                        // The game's automatic pickup takes a drop only when the whole stack can be added.
                        var go = Find(a[1]);
                        bool fits = n == 2 || go.GetComponent<ItemDrop>() is ItemDrop drop && Me.GetInventory().CanAddItem(drop.m_itemData);
                        Out("pickup: " + (fits && Me.Pickup(go) ? "picked up" : "nothing picked up"));
                        return true;
                    }
                case "put" when n == 3 || n == 4:
                    {
                        var container = Find(a[1]).GetComponent<Container>() ?? throw new ArgumentException(a[1] + " is no container");
                        int amount = n == 4 ? Int(a[3]) : 1;
                        Out($"put: {Pieces.Put(container, a[2], amount)} of {amount} {a[2]}");
                        return true;
                    }
                case "move" when n == 3:
                    Me.transform.position = new Vector3(Float(a[1]), 0, Float(a[2]));
                    return true;
                case "config" when n >= 4:
                    {
                        var entry = Chainloader.PluginInfos.Values.Where(p => p.Instance != null).SelectMany(p => p.Instance.Config)
                            .FirstOrDefault(e => e.Key.Section == a[1] && e.Key.Key == a[2]).Value ?? throw new ArgumentException($"no setting [{a[1]}] {a[2]}");
                        entry.BoxedValue = TomlTypeConverter.ConvertToValue(Rest(line, 3), entry.SettingType);
                        Out($"config: [{a[1]}] {a[2]} = {entry.GetSerializedValue()}");
                        return true;
                    }
                case "language" when n == 2:
                    Localization.instance.SetLanguage(a[1]);
                    return true;
                case "key" when n == 2:
                    Keys.Press(a[1]);
                    return true;
                case "scroll" when n == 2:
                    Keys.Scroll(Float(a[1]));
                    return true;
                case "open" when n == 2:
                    Pieces.Interact(Find(a[1]), Me);
                    return true;
                case "click" when n == 4 || n == 5:
                case "rightclick" when n == 4 || n == 5:
                    {
                        if (a[0] == "rightclick" && n == 5) Keys.Press(a[4]);
                        var mod = n == 5 && a[0] == "click" ? (InventoryGrid.Modifier)Enum.Parse(typeof(InventoryGrid.Modifier), a[4], true) : InventoryGrid.Modifier.Select;
                        if (!Grid(a[1]).Click(new Vector2i(Int(a[2]), Int(a[3])), mod, a[0] == "rightclick")) Out($"{a[0]}: no cell {a[2]},{a[3]} in the {a[1]} grid on screen");
                        return true;
                    }
                case "outside" when n == 1:
                    Gui.OnDropOutside();
                    return true;
                case "split" when n == 2:
                    Gui.OnSplitOk(Int(a[1]));
                    return true;
                case "stackall" when n == 1:
                    if (!Ui.ClickButton("StackAll")) Out("stackall: no Stack All button on screen");
                    return true;
                case "button" when n == 2:
                    if (!Ui.ClickButton(a[1])) Out("button: no button " + a[1] + " on screen");
                    return true;
                case "release" when n == 2:
                    {
                        var target = Object.FindObjectsOfType<UIDragHandler>().FirstOrDefault(h => h.name == a[1]);
                        if (target == null) Out("release: no drop target " + a[1] + " on screen");
                        else target.ReleasedOn();
                        return true;
                    }
                case "gui" when n >= 2:
                case "type" when n >= 2:
                    {
                        var text = Rest(line, 1);
                        if (a[0] == "gui") StandIn.Gui.Click(text); else StandIn.Gui.Type(text);
                        After = () => { if (StandIn.Gui.Missed) Out(a[0] == "gui" ? "gui: no button or toggle starts with " + text : "type: no text field takes input"); };
                        return true;
                    }
                case "hover" when n == 2 || n == 4:
                    {
                        var tip = n == 4 ? Grid(a[1]).GetElement(Int(a[2]), Int(a[3]), Grid(a[1]).GetInventory()?.GetWidth() ?? 0)?.m_tooltip
                            : Object.FindObjectsOfType<UITooltip>().FirstOrDefault(t => t.name == a[1]);
                        if (tip == null) Out("hover: nothing to hover at " + Rest(line, 1));
                        else tip.OnHoverStart(tip.gameObject);
                        return true;
                    }
                case "craft" when n == 2:
                    {
                        var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == a[1]) ?? throw new ArgumentException("no recipe for " + a[1]);
                        var name = recipe.m_item.m_itemData.m_shared.m_name;
                        int before = Me.GetInventory().CountItems(name);
                        Gui.Craft(recipe);
                        Out("craft: " + a[1] + (Me.GetInventory().CountItems(name) > before ? " crafted" : " not crafted"));
                        return true;
                    }
                case "build" when n == 4:
                    {
                        var piece = ZNetScene.instance.GetPrefab(a[1])?.GetComponent<Piece>() ?? throw new ArgumentException("unknown piece " + a[1]);
                        var before = new HashSet<ZNetView>(ZNetScene.instance.m_instances.Values);
                        Me.SetPlacement(piece, new Vector3(Float(a[2]), 0, Float(a[3])));
                        After = () =>
                        {
                            var built = ZNetScene.instance.m_instances.Values.FirstOrDefault(v => v && !before.Contains(v) && Utils.GetPrefabName(v.gameObject) == a[1]);
                            Out(built != null ? "build: " + Describe(built.gameObject) : "build: " + a[1] + " not placed");
                        };
                        return true;
                    }
                case "kill" when n == 2:
                    {
                        var target = Find(a[1]).GetComponent<Character>() ?? throw new ArgumentException(a[1] + " is no creature");
                        var hit = new HitData { m_damage = 1e6f };
                        hit.SetAttacker(Me);
                        target.Damage(hit);
                        return true;
                    }
                case "buy" when n == 3:
                    {
                        var inventory = Me.GetInventory();
                        var coins = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                        if (ObjectDB.instance.GetItemPrefab(a[1]) == null) throw new ArgumentException("unknown item " + a[1]);
                        int price = Int(a[2]);
                        if (!inventory.HaveItem(coins) || inventory.CountItems(coins) < price) { Out("buy: not enough coins"); return true; }
                        if (!inventory.HaveEmptySlot()) { Out("buy: inventory full"); return true; }
                        inventory.RemoveItem(coins, price);
                        inventory.AddItem(a[1], 1, 1, 0, 0L, "");
                        Out($"buy: {a[1]} for {price} coins");
                        return true;
                    }
                case "teleport" when n == 1:
                    Out("teleport: " + (Me.GetInventory().IsTeleportable() ? "allowed" : "refused"));
                    return false;
                case "hang" when n == 3:
                    {
                        var item = Me.GetInventory().GetItem(a[2], -1, true) ?? throw new ArgumentException("no " + a[2] + " in the inventory");
                        Out("hang: " + (Pieces.Use(Find(a[1]), Me, item) ? a[2] + " hung" : a[2] + " refused"));
                        return true;
                    }
                case "rows" when n == 2:
                    Me.SetInventorySize(Int(a[1]));
                    return true;
                case "inv" when n <= 2:
                    {
                        var inventory = n == 1 ? Me.GetInventory() : Find(a[1]).GetComponent<Container>()?.GetInventory() ?? throw new ArgumentException(a[1] + " has no inventory");
                        Out($"inventory {inventory.m_name} {inventory.GetWidth()}x{inventory.GetHeight()} items {inventory.GetAllItems().Count} weight {inventory.GetTotalWeight():0.##}");
                        foreach (var item in inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)) Out("  " + Item(item));
                        return false;
                    }
                case "gear" when n == 1:
                    {
                        var me = Me;
                        foreach (var (slot, item) in new[] { ("helmet", me.m_helmetItem), ("chest", me.m_chestItem), ("legs", me.m_legItem), ("cape", me.m_shoulderItem),
                            ("utility", me.m_utilityItem), ("trinket", me.m_trinketItem), ("right", me.m_rightItem), ("left", me.m_leftItem) })
                            Out($"{slot}: {(item == null ? "-" : Item(item))}");
                        Out("equipped: " + string.Join(", ", me.GetInventory().GetAllItems().Where(i => i.m_equipped).Select(i => Prefab(i))));
                        Out($"weight: inventory {me.GetInventory().GetTotalWeight():0.##} equipment {me.GetEquipmentWeight():0.##} max carry {me.GetMaxCarryWeight():0.##}");
                        Out("modifiers: " + string.Join(", ", Player.s_equipmentModifierSourceFields.Select((f, i) => $"{f.Name} {me.m_equipmentModifierValues[i]:0.##}")) + $", eitr regen {me.GetEquipmentEitrRegenModifier():0.##}");
                        Out("status effects: " + string.Join(", ", me.m_seman.GetStatusEffects().Select(s => s.name)));
                        return false;
                    }
                case "screen" when n == 1:
                    foreach (var l in StandIn.Gui.Lines) Out(l);
                    return false;
                case "ui" when n == 1:
                    foreach (var l in Ui.Dump()) Out(l);
                    return false;
                case "objects" when n == 1:
                    foreach (var view in ZNetScene.instance.m_instances.Values.Where(v => v).ToList()) Out(Describe(view.gameObject));
                    return false;
                case "stations" when n == 1:
                    foreach (var l in Pieces.Stations().DefaultIfEmpty("stations: none")) Out(l);
                    return false;
                case "settings" when n == 1:
                    foreach (var l in Chainloader.PluginInfos.Values.Select(p => p.Instance).OfType<ConfigurationManager.ConfigurationManager>().SelectMany(m => m.SettingLines())) Out(l);
                    return false;
                case "epicloot" when n >= 2:
                    {
                        var terminal = Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot", out var epicLoot) && epicLoot.Instance != null ? epicLoot.Instance.GetType().Assembly.GetType("EpicLoot.Terminal") : null;
                        if (terminal == null) { Out("epicloot: Epic Loot is not loaded (start with --epicloot)"); return false; }
                        object[] args = a[1] == "effects" && n == 2 ? new object[0] : a[1] == "count" && n == 3 ? new object[] { a[2] } : a[1] == "take" && n == 4 ? new object[] { a[2], Int(a[3]) } : null;
                        if (args == null) { Out("epicloot: effects | count NAME | take NAME AMOUNT"); return false; }
                        foreach (var l in (string[])terminal.GetMethod(char.ToUpper(a[1][0]) + a[1].Substring(1)).Invoke(null, args)) Out("epicloot: " + l);
                        return a[1] == "take";
                    }
                case "skills" when n == 1:
                    foreach (var skill in Me.GetSkills().GetSkillList()) Out($"skill {skill.m_type} level {skill.m_level:0} xp {skill.m_accumulator:0.##}");
                    return false;
                case "camera" when n == 1:
                    Out($"camera: distance {GameCamera.instance.m_distance:0.##} cursor {ZCursor.LockState} {(ZCursor.Visible ? "shown" : "hidden")}");
                    return false;
                case "quester":
                    foreach (var l in Quester.QuesterPlugin.Command(a.Skip(1).ToArray())) Out(l);
                    return false;
                default:
                    Out(Usage.Any(u => u.StartsWith(a[0] + " ")) ? "usage: " + string.Join(" | ", Usage.Where(u => u.StartsWith(a[0] + " "))) : "unknown command: " + line);
                    return false;
            }
        }

        static readonly string[] Usage = { "spawn PREFAB [X Z]", "give ITEM [AMOUNT]", "pickup #ID [auto]", "put #ID ITEM [AMOUNT]", "move X Z", "rows N", "config SECTION KEY VALUE",
            "language NAME", "key COMBO", "scroll AMOUNT", "open #ID", "click GRID X Y [Select|Split|Move|Drop]", "rightclick GRID X Y [KEYS]", "outside ", "split AMOUNT",
            "stackall ", "button NAME", "release NAME", "gui TEXT", "type TEXT", "hover NAME|GRID X Y", "craft ITEM", "build PIECE X Z", "kill #ID", "buy ITEM PRICE",
            "teleport ", "hang #ID ITEM", "inv [#ID]", "gear ", "screen ", "ui ", "objects ", "stations ", "settings ", "epicloot effects|count NAME|take NAME AMOUNT", "skills ", "camera ", "quester [off|suppress|scope|killer ...]" };

        static InventoryGrid Grid(string name) => name == "player" ? Gui.m_playerGrid : name == "container" ? Gui.m_containerGrid : throw new ArgumentException("grid is player or container");

        static string Prefab(ItemDrop.ItemData item) => item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

        static string Item(ItemDrop.ItemData item) =>
            $"{item.m_gridPos.x},{item.m_gridPos.y} {Prefab(item)} \"{Localization.instance.Localize(item.m_shared.m_name)}\" {item.m_stack}/{item.m_shared.m_maxStackSize}"
            + (item.m_shared.m_useDurability ? $" durability {item.m_durability:0.#}" : "") + (item.m_equipped ? " equipped" : "")
            + string.Concat(item.m_customData.Select(d => $" {d.Key}={d.Value}"));

        // An object's #id: the number of its ZDO, with the creating game's number for objects the client made.
        static string Id(ZDO zdo) => "#" + (zdo.m_uid.UserID == 1 ? "" : zdo.m_uid.UserID + ":") + zdo.m_uid.ID;

        static GameObject Find(string id)
        {
            var parts = id.TrimStart('#').Split(':');
            var uid = new ZDOID(parts.Length == 2 ? long.Parse(parts[0]) : 1, uint.Parse(parts[parts.Length - 1]));
            return ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(uid)) ?? throw new ArgumentException("no object " + id);
        }

        static string Describe(GameObject go)
        {
            var zdo = go.GetComponent<ZNetView>()?.GetZDO();
            var p = go.transform.position;
            var owner = zdo == null ? "" : zdo.IsOwner() ? " owner this game" : $" owner game {zdo.GetOwner()}";
            var drop = go.GetComponent<ItemDrop>();
            return $"{(zdo == null ? "#?" : Id(zdo))} {(drop != null ? Utils.GetPrefabName(go) + " x" + drop.m_itemData.m_stack : Pieces.Describe(go))} at ({p.x:0.#}, {p.z:0.#}){owner}";
        }
    }
}
