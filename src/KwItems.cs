using System.Collections.Generic;
using BundlePrefabs;
using HarmonyLib;
using PatchGuard;
using UnityEngine;

namespace Broadside
{
    /// <summary>Cannon balls and powder, registered as game items. Each is
    /// made by copying a vanilla item, restyled, and given a recipe at the
    /// station its definition or tier names.</summary>
    [HarmonyPatch]
    public static class KwItems
    {
        /// <summary>
        /// Prefabs built so far, by item name; an item is made once and kept for every later scene.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Built = new Dictionary<string, GameObject>();
        /// <summary>The recipe built for each item, by item name.</summary>
        private static readonly Dictionary<string, Recipe>
            Recipes = new Dictionary<string, Recipe>();

        /// <summary>The prefab for <paramref name="name"/>, or null.</summary>
        public static GameObject Prefab(string name)
        {
            // Null also for a name whose base item was missing when the items were built.
            return Built.TryGetValue(name, out GameObject built) ? built : null;
        }

        /// <summary>Builds the items and registers them with the scene.</summary>
        public static void Install(ZNetScene scene)
        {
            // Items are made first, so the registration and recipes below see the whole set.
            foreach (KwItemDef def in KwArmory.Items)
            {
                Make(scene, def);
            }
            foreach (GameObject built in Built.Values)
            {
                NetPrefabs.Register(scene, built);
            }
            // The DB may already be awake when a scene is built; the patched Awake and CopyOtherDB
            // cover the DBs that come later.
            if (ObjectDB.instance != null)
            {
                Add(ObjectDB.instance);
            }
        }

        /// <summary>The game knows the items the moment its DB wakes.</summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        private static void Woke(ObjectDB __instance)
        {
            Safely(__instance);
        }

        /// <summary>And again when the DB copies another.</summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        [HarmonyPostfix]
        private static void Copied(ObjectDB __instance)
        {
            Safely(__instance);
        }

        /// <summary>
        /// A failure in adding the items is swallowed, so the game's own Awake or CopyOtherDB still
        /// goes on.
        /// </summary>
        private static void Safely(ObjectDB db)
        {
            try
            {
                Guard.Run("Broadside cannon items", d => Add(d), db);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>One item, copied from the game item its definition names.</summary>
        private static void Make(ZNetScene scene, KwItemDef def)
        {
            // A second scene reuses the item already made, rather than making another copy under
            // the same name.
            if (Built.ContainsKey(def.Name))
            {
                return;
            }
            GameObject source = scene.GetPrefab(def.Base);
            // The base must be a real item, since Describe reads its ItemDrop.
            if (source == null || source.GetComponent<ItemDrop>() == null)
            {
                Log.Warn($"Broadside cannon items: {def.Name} not made: "
                         + $"the game has no item {def.Base} to copy.");
                return;
            }
            GameObject item = PrefabBench.Copy(source, def.Name);
            KwItemModel.Dress(item, def);
            // The definition's own finishing step runs after dressing and before the description,
            // so the label, type and stack set below override anything it sets on those fields.
            def.Finish?.Invoke(item);
            Describe(item.GetComponent<ItemDrop>(), def, Icon(item, def.Name));
            Built[def.Name] = item;
        }

        /// <summary>The item seen by its own camera, or null.</summary>
        private static Sprite Icon(GameObject item, string name)
        {
            if (!KwIcons.CanRender)
            {
                return null;
            }
            // The rig is handed back through ref so it is disposed even if rendering throws.
            KwIconRig rig = null;
            try
            {
                return KwIcons.Icon(ref rig, item.transform, name);
            }
            finally
            {
                rig?.Dispose();
            }
        }

        /// <summary>The game's own account of the item for its menus.</summary>
        private static void Describe(ItemDrop drop, KwItemDef def, Sprite icon)
        {
            // The drop points at the copy itself, not at the vanilla item it was copied from.
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = def.Label;
            shared.m_description = def.Description;
            shared.m_itemType = def.Type;
            shared.m_ammoType = def.AmmoType;
            shared.m_maxStackSize = def.Stack;
            shared.m_weight = def.Weight;
            shared.m_value = def.Value;
            shared.m_teleportable = def.Teleports;
            // The copied item's own damage is cleared.
            shared.m_damages = default;
            // With no icon the copied item's own icons are kept.
            if (icon != null)
            {
                shared.m_icons = new[] { icon };
            }
        }

        /// <summary>Puts the items in the game's lists, unless they are
        /// already there, and sets up their recipes.</summary>
        private static void Add(ObjectDB db)
        {
            foreach (GameObject built in Built.Values)
            {
                // The hash of the name is the game's lookup key; a DB already holding that hash
                // keeps its entry, so adding twice makes no duplicates.
                int hash = built.name.GetStableHashCode();
                if (!db.m_itemByHash.ContainsKey(hash))
                {
                    db.m_items.Add(built);
                    db.m_itemByHash[hash] = built;
                }
            }
            foreach (KwItemDef def in KwArmory.Items)
            {
                Recipe(db, def);
            }
        }

        /// <summary>One item, at its station, from the materials its recipe
        /// names. The game's own panels show it from there.</summary>
        private static void Recipe(ObjectDB db, KwItemDef def)
        {
            // No recipe for an item that was not built, that costs nothing, or whose tier has not
            // appeared yet.
            if (!Built.TryGetValue(def.Name, out GameObject item)
                || def.Cost.Count == 0 || !KwTiers.Shown(def.Tier))
            {
                return;
            }
            // One recipe object per item, reused across DBs, so a later scene updates it rather
            // than adding another.
            if (!Recipes.TryGetValue(def.Name, out Recipe recipe))
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + def.Name;
                recipe.m_item = item.GetComponent<ItemDrop>();
                // An amount of zero or less still crafts one.
                recipe.m_amount = Mathf.Max(1, def.Amount);
                Recipes[def.Name] = recipe;
            }
            (string station, int level) = def.Station == null
                ? KwTiers.Station(def.Tier) : (def.Station, def.StationLevel);
            // An empty station name means the item is made by hand, with no station.
            GameObject stationPrefab = station.Length > 0 && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(station) : null;
            recipe.m_craftingStation = stationPrefab != null
                ? stationPrefab.GetComponent<CraftingStation>() : null;
            recipe.m_minStationLevel = level;
            recipe.m_resources = Cost(db, def);
            // A named station the game lacks disables the recipe rather than leaving it craftable
            // anywhere.
            recipe.m_enabled = recipe.m_craftingStation != null || station.Length == 0;
            // The same object may already be in this DB's list from an earlier pass.
            if (!db.m_recipes.Contains(recipe))
            {
                db.m_recipes.Add(recipe);
            }
        }

        /// <summary>A recipe's materials, by item name; a name the game does
        /// not have is left out, with a note.</summary>
        private static Piece.Requirement[] Cost(ObjectDB db, KwItemDef def)
        {
            var resources = new List<Piece.Requirement>();
            // Materials keep the order the definition lists them in.
            foreach ((string name, int amount) in def.Cost)
            {
                ItemDrop drop = db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    resources.Add(new Piece.Requirement
                    {
                        m_resItem = drop, m_amount = amount, m_recover = true,
                    });
                }
                else
                {
                    Log.Warn($"Broadside cannon items: {def.Name} costs {name}, "
                             + "which the game does not have; left out.");
                }
            }
            return resources.ToArray();
        }
    }
}
