/*
 * Puts a recipe for the repair kit into the game's item database after ObjectDB.Awake and
 * ObjectDB.CopyOtherDB. A single Recipe is built from KwRepairKit.Prefab on first use and reused
 * for every database. Each install looks up the workbench and the cost items again in the database
 * it is given, and the recipe is added to that database's list.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Makes the kit at a workbench, spending wood and resin. Installed at ObjectDB.Awake and again at
/// CopyOtherDB, so the recipe is there whichever database the game uses.
/// </summary>
[HarmonyPatch]
public static class KwRepairKitRecipe {
    const string Workbench = "piece_workbench";

    /// <summary>What it costs: wood and resin.</summary>
    public static readonly (string Item, int Amount)[] Cost = {
        ("Wood", 4), ("Resin", 2),
    };

    static Recipe recipe;

    [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
    static void Awoke(ObjectDB __instance) => PatchGuard.Guard.Run("Broadside repair kit recipe", () => Install(__instance));

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), HarmonyPostfix]
    static void Copied(ObjectDB __instance) => PatchGuard.Guard.Run("Broadside repair kit recipe", () => Install(__instance));

    public static void Install(ObjectDB db) {
        GameObject kit = KwRepairKit.Prefab;
        // Until KwRepairKit has built its prefab, nothing is installed.
        if (db == null || kit == null) return;

        // The recipe object is shared. Its station and resources are refreshed below on every
        // call, because each call can bring a different database.
        if (recipe is null) recipe = Make(kit);

        // The game's workbench.
        GameObject bench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Workbench) : null;
        recipe.m_craftingStation = bench != null ? bench.GetComponent<CraftingStation>() : null;
        recipe.m_resources = Requirements(db);
        // Enabled only when the bench is found and every Cost entry resolves. If Resin is missing,
        // Requirements returns one entry against two, and the recipe is turned off.
        recipe.m_enabled = recipe.m_craftingStation != null && recipe.m_resources.Length == Cost.Length;
        // With no ZNetScene there is no bench either, so the recipe stays off without a warning.
        if (!recipe.m_enabled && ZNetScene.instance != null) {
            Log.Warn("Broadside: the Wooden Repair Kit cannot be made (no piece_workbench, or an item of its cost is missing).");
        }

        // A second install on the same database does not add the recipe twice.
        if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
    }

    static Recipe Make(GameObject kit) {
        var made = ScriptableObject.CreateInstance<Recipe>();
        made.name = "Recipe_KW_RepairKit_Wood";
        made.m_item = kit.GetComponent<ItemDrop>();
        made.m_amount = 1;
        made.m_minStationLevel = 1;
        return made;
    }

    static Piece.Requirement[] Requirements(ObjectDB db) {
        var reqs = new System.Collections.Generic.List<Piece.Requirement>();
        foreach (var (item, amount) in Cost) {
            ItemDrop prefab = db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            // An item the database lacks is skipped, so the array comes out shorter than Cost.
            if (prefab == null) continue;
            reqs.Add(new Piece.Requirement {
                m_resItem = prefab,
                m_amount = amount,
                m_recover = true,
            });
        }
        return reqs.ToArray();
    }
}
