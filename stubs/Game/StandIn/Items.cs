// Stand-in for the game's item prefabs, workbench recipes and player prefab: each item a GameObject with
// ZNetView and ItemDrop under an inactive parent, its $item_ name added to the Localization in English.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace StandIn
{
    public static class Items
    {
        // prefab, English name, item type, max stack, weight, and "noport" for items that cannot pass a portal or "quest" for a quest item
        static readonly string[] Table =
        {
            "Wood,Wood,Material,50,2", "Stone,Stone,Material,50,2", "FineWood,Fine wood,Material,50,2", "RoundLog,Core wood,Material,50,2",
            "Resin,Resin,Material,50,0.3", "Coins,Coins,Material,999,0.1", "Coal,Coal,Material,50,2", "SurtlingCore,Surtling core,Material,50,1",
            "LeatherScraps,Leather scraps,Material,50,0.5", "DeerHide,Deer hide,Material,50,1", "Guck,Guck,Material,50,1",
            "WolfPelt,Wolf pelt,Material,50,1", "LoxPelt,Lox pelt,Material,50,1", "Flax,Flax,Material,50,0.5", "LinenThread,Linen thread,Material,50,0.2",
            "Barley,Barley,Material,50,0.5", "BarleyFlour,Barley flour,Material,20,0.5", "ScaleHide,Scale hide,Material,50,1",
            "Carapace,Carapace,Material,50,1", "Softtissue,Soft tissue,Material,50,1", "Sap,Sap,Material,50,0.3", "Eitr,Refined eitr,Material,50,0.5",
            "AskHide,Asksvin hide,Material,50,1", "SealHide,Seal hide,Material,50,1", "ElakingHairBundle,Elaking hair bundle,Material,50,1",
            "BronzeNails,Bronze nails,Material,100,0.01", "CopperOre,Copper ore,Material,30,10,noport", "Copper,Copper,Material,30,12,noport",
            "TinOre,Tin ore,Material,30,10,noport", "Tin,Tin,Material,30,12,noport", "Bronze,Bronze,Material,30,12,noport",
            "IronScrap,Scrap iron,Material,30,10,noport", "Iron,Iron,Material,30,12,noport", "Silver,Silver,Material,30,12,noport",
            "BlackMetal,Black metal,Material,30,12,noport", "FlametalNew,Flametal,Material,30,12,noport",
            "TrophyEikthyr,Eikthyr trophy,Trophy,20,2", "TrophyBonemass,Bonemass trophy,Trophy,20,2",
            "RawMeat,Boar meat,Material,20,1", "CookedMeat,Cooked boar meat,Consumable,20,1", "NeckTail,Neck tail,Material,20,0.5",
            "NeckTailGrilled,Grilled neck tail,Consumable,20,0.5", "Honey,Honey,Consumable,50,0.2", "BreadDough,Bread dough,Material,20,1",
            "Bread,Bread,Consumable,10,0.5", "MeadBaseTasty,Tasty mead base,Material,10,1", "MeadTasty,Tasty mead,Consumable,10,1",
            "HelmetLeather,Leather helmet,Helmet,1,1", "ArmorLeatherChest,Leather tunic,Chest,1,5", "ArmorLeatherLegs,Leather pants,Legs,1,5",
            "CapeDeerHide,Deer hide cape,Shoulder,1,1", "BeltStrength,Megingjord,Utility,1,1", "Wishbone,Wishbone,Utility,1,0.5",
            "Demister,Wisp light,Utility,1,0.5", "TrinketBronzeHealth,Bronze trinket,Trinket,1,0.5", "QuestLetter,Sealed letter,Misc,1,0.1,quest",
        };

        public static List<GameObject> Create(Transform root)
        {
            var items = new List<GameObject>();
            var shared = new Dictionary<string, ItemDrop.ItemData.SharedData>();
            foreach (var row in Table.Select(r => r.Split(',')))
            {
                var go = new GameObject(row[0]);
                go.transform.SetParent(root, false);
                go.AddComponent<ZNetView>();
                var item = go.AddComponent<ItemDrop>().m_itemData;
                var s = shared[row[0]] = item.m_shared;
                var token = "item_" + row[0].ToLowerInvariant();
                Localization.instance.AddWord(token, row[1]);
                // Every description is only the English name followed by a full stop, unlike the
                // game's own item texts.
                Localization.instance.AddWord(token + "_description", row[1] + ".");
                s.m_name = "$" + token;
                s.m_description = "$" + token + "_description";
                s.m_itemType = (ItemDrop.ItemData.ItemType)System.Enum.Parse(typeof(ItemDrop.ItemData.ItemType), row[2]);
                s.m_maxStackSize = int.Parse(row[3]);
                s.m_weight = float.Parse(row[4], CultureInfo.InvariantCulture);
                s.m_teleportable = !row.Contains("noport");
                s.m_questItem = row.Contains("quest");
                // Each icon is a blank 64 by 64 texture named after the prefab, not the game's
                // artwork.
                s.m_icons = new[] { Sprite.Create(new Texture2D(64, 64) { name = row[0] }, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
                // Every equipable item gets the same durability of 200 and maximum quality 4,
                // where the game sets these per item.
                if (item.IsEquipable()) { s.m_useDurability = true; s.m_maxDurability = 200f; s.m_maxQuality = 4; }
                item.m_durability = s.m_maxDurability;
                item.m_dropPrefab = go;
                items.Add(go);
            }
            foreach (var name in new[] { "BeltStrength", "Wishbone", "Demister", "CapeDeerHide", "TrinketBronzeHealth" }) shared[name].m_useDurability = false;
            shared["BeltStrength"].m_equipStatusEffect = Effect("BeltStrength", "Megingjord", 150f);
            shared["Wishbone"].m_equipStatusEffect = Effect("Wishbone", "Wishbone");
            shared["Demister"].m_equipStatusEffect = Effect("Demister", "Wisp light");
            var seeker = Effect("SetEffect_Seeker", "Seeker");
            foreach (var name in new[] { "Wishbone", "Demister" }) { shared[name].m_setName = "seeker"; shared[name].m_setSize = 2; shared[name].m_setStatusEffect = seeker; }
            shared["Wishbone"].m_useDurability = true;
            shared["Wishbone"].m_maxDurability = 100f;
            items.First(i => i.name == "Wishbone").GetComponent<ItemDrop>().m_itemData.m_durability = 100f;
            shared["Wishbone"].m_durabilityDrain = 1f;
            shared["Wishbone"].m_eitrRegenModifier = 0.1f;
            shared["Demister"].m_movementModifier = 0.05f;
            shared["ArmorLeatherChest"].m_movementModifier = -0.02f;
            return items;
        }

        static StatusEffect Effect(string name, string label, float carry = 0f)
        {
            var effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = name;
            effect.m_name = label;
            effect.m_addMaxCarryWeight = carry;
            return effect;
        }

        // A few workbench recipes; needs ObjectDB.instance with the items.
        public static List<Recipe> Recipes(CraftingStation workbench)
        {
            ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
            var recipes = new List<Recipe>();
            foreach (var row in new[] { "HelmetLeather:DeerHide 6", "ArmorLeatherChest:DeerHide 6", "ArmorLeatherLegs:DeerHide 6", "CapeDeerHide:DeerHide 4,LeatherScraps 2" })
            {
                var parts = row.Split(':');
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + parts[0];
                recipe.m_item = Item(parts[0]);
                recipe.m_craftingStation = workbench;
                recipe.m_resources = parts[1].Split(',').Select(c => c.Split(' '))
                    .Select(c => new Piece.Requirement { m_resItem = Item(c[0]), m_amount = int.Parse(c[1]) }).ToArray();
                recipes.Add(recipe);
            }
            return recipes;
        }

        // Adds amount of the item prefab in full stacks through Inventory.AddItem(ItemData); returns how many fit.
        public static int Add(Inventory inventory, GameObject prefab, int amount)
        {
            int added = 0;
            while (added < amount)
            {
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                int stack = item.m_stack = Mathf.Min(amount - added, Mathf.Max(1, item.m_shared.m_maxStackSize));
                if (inventory.AddItem(item)) added += stack;
                else { added += stack - item.m_stack; break; }
            }
            return added;
        }

        public static GameObject PlayerPrefab(Transform root)
        {
            var go = new GameObject("Player");
            go.transform.SetParent(root, false);
            go.AddComponent<ZNetView>();
            go.AddComponent<Player>().m_name = "Human";
            return go;
        }
    }
}
