/*
 * Holds the names, keys and tuning values that the crane and crate code shares, and adds both
 * cargo pieces to the hammer after ObjectDB.Awake. The hammer patch goes through Refresh, which
 * KwCargoPrefabs.Build also calls once the prefabs exist and are registered. This means the recipe
 * lands whichever of the two runs first and is applied again on the other. Each cost item is
 * looked up by its prefab name in ObjectDB.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

// Crane and crates: prefab and bundle names, RPC names, ZDO keys and the crane's speeds.
public static class KwCargo
{
    /// <summary>
    /// Prefab names are what the network scene registers. Bundle names are what KwCargoModel.Source
    /// and Icon load, and the icon asset is the bundle name plus _icon.
    /// </summary>
    public const string CranePrefab = "KWC_cargo_crane";
    public const string CratePrefab = "KWC_cargo_crate";
    public const string CraneBundle = "kw_cargocrane";
    public const string CrateBundle = "kw_cargocrate";

    public const float Slide = 8.5f;
    public const float MinDrop = 0.6f;
    public const float MaxDrop = 12.0f;

    public const float TurnSpeed = 30.0f;
    public const float SlideSpeed = 1.2f;
    public const float HoistSpeed = 1.5f;
    public const float RunFactor = 2.0f;
    public const string OperateRpc = "KWC_Operate";
    public const string OperateReplyRpc = "KWC_OperateReply";

    /// <summary>
    /// Stable hashes give the same int on every machine, so these keys read the same ZDO field for
    /// all peers.
    /// </summary>
    public static readonly int TurnKey = "kwc_turn".GetStableHashCode();
    public static readonly int SlideKey = "kwc_slide".GetStableHashCode();
    public static readonly int DropKey = "kwc_drop".GetStableHashCode();

    /// <summary>
    /// A ZDOID is stored as two values, so each of these keys is a pair of hashes rather than one
    /// int.
    /// </summary>
    public static readonly KeyValuePair<int, int> OperatorKey = ZDO.GetHashZDOID("kwc_operator");

    public const string HookedRpc = "KWC_Hooked";
    public const string HookRpc = "KWC_Hook";
    public const string ReleaseRpc = "KWC_Release";
    public static readonly KeyValuePair<int, int> CrateKey = ZDO.GetHashZDOID("kwc_crate");
    public static readonly KeyValuePair<int, int> CraneKey = ZDO.GetHashZDOID("kwc_crane");

    public static readonly int HangYawKey = "kwc_hang_yaw".GetStableHashCode();
    public static readonly int AfloatKey = "kwc_afloat".GetStableHashCode();

    private static int solid;
    /// <summary>
    /// Built on first read and cached. A mask of 0 counts as not yet built, so it is asked for
    /// again on each read while none of the named layers exist.
    /// </summary>
    public static int Solid => solid == 0 ? (solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle")) : solid;
}

// The recipes, in the game's own item names.
[HarmonyPatch(typeof(ObjectDB), "Awake")]
public static class KwCargoHammer
{
    // After the other postfixes.
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix() => Refresh();

    // Writes the recipe into the pieces and the hammer's table, in its own guard.
    public static void Refresh() => PatchGuard.Guard.Run("Broadside cargo hammer", Apply);
    private static void Apply()
    {
        var db = ObjectDB.instance;
        // Any missing link (no ObjectDB, no Hammer item, no ItemDrop or no build table) ends the
        // call with nothing changed.
        var hammer = db != null ? db.GetItemPrefab("Hammer") : null;
        var table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
        if (table == null || db == null)
        {
            return;
        }
        var bench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>() : null;
        Add(table, KwCargoPrefabs.Crane, CraneCost, db, bench);
        Add(table, KwCargoPrefabs.Crate, CrateCost, db, bench);
    }

    private static readonly (string, int)[] CraneCost = { ("Wood", 30), ("Stone", 10), ("DeerHide", 4), ("LeatherScraps", 6) };
    private static readonly (string, int)[] CrateCost = { ("Wood", 10), ("LeatherScraps", 4) };

    // The recipe goes into the prefab's requirements, and the prefab into the table.
    private static void Add(PieceTable table, GameObject prefab, (string, int)[] cost, ObjectDB database, CraftingStation workbench)
    {
        if (prefab == null)
        {
            return;
        }
        var piece = prefab.GetComponent<Piece>();
        // If any cost item is missing from ObjectDB the requirements stay as they were, which on
        // these copies are the base game piece's own.
        piece.m_resources = Requirements(cost, database) ?? piece.m_resources;

        // Built at the workbench.
        if (workbench != null)
        {
            piece.m_craftingStation = workbench;
        }
        // Refresh runs from both ObjectDB.Awake and the prefab build, so this check keeps the
        // table from getting the piece twice.
        if (!table.m_pieces.Contains(prefab))
        {
            table.m_pieces.Add(prefab);
        }
    }

    private static Piece.Requirement[] Requirements((string, int)[] cost, ObjectDB database)
    {
        // All or nothing: a single unknown item name returns null rather than a partial recipe.
        // For CrateCost this gives two requirements, 10 Wood and 4 LeatherScraps.
        var result = new Piece.Requirement[cost.Length];
        for (var i = 0; i < cost.Length; i++)
        {
            var item = database.GetItemPrefab(cost[i].Item1)?.GetComponent<ItemDrop>();
            if (item == null)
            {
                return null;
            }
            result[i] = new Piece.Requirement { m_resItem = item, m_amount = cost[i].Item2, m_recover = true };
        }
        return result;
    }
}
