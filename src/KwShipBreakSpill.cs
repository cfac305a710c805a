using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Boxes up what is in the ship when it is broken up: the doors and shutters,
/// the materials given back, and what the riders held, in crates beside it.
/// </summary>
public static class KwShipBreakSpill
{
    public const string Crate = "CargoCrate";
    private const float Lift = 0.3f;

    /// <summary>How many crates were put down.</summary>
    public static int Spill(KwShipBody body)
    {
        var zdo = body.GetComponent<ZNetView>().GetZDO();
        // A body not yet built falls back to the blueprint stored on its ZDO.
        var blueprint = body.Blueprint ?? KwShipData.Unpack(zdo.GetString("kw_ship", ""));
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Crate) : null;
        // No blueprint or no crate prefab puts nothing down and leaves the stored shields in
        // place.
        if (blueprint == null || prefab == null) return 0;

        var items = new List<ItemDrop.ItemData>();
        items.AddRange(Shields(zdo));
        items.AddRange(Materials(body.GetComponent<Piece>(), blueprint));

        // Shields come first, then the materials, then what the riders held, so that order fills
        // the crates.
        var cargo = items.Concat(KwShipRiderBreak.Gather(body)).ToList();
        // The shields are cleared only after being read into the list, so they cannot be given
        // back twice.
        zdo.Set(KwShieldRecord.Hash, "");
        return Fill(body.transform, body.Hull ?? KwBpHull.Measure(blueprint), prefab, cargo,
            CheatUtils.IsCheated(zdo));
    }

    /// <summary>The doors and shutters, in slot order.</summary>
    private static List<ItemDrop.ItemData> Shields(ZDO zdo)
    {
        var items = new List<ItemDrop.ItemData>();
        var shields = KwShieldRecord.Read(zdo.GetString(KwShieldRecord.Hash, ""));
        // Slots are taken in key order so the crates fill the same way each time.
        foreach (var slot in shields.Keys.OrderBy(s => s))
        {
            var item = KwShieldRecord.Unpack(shields[slot]);
            if (item != null) items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// The build cost from the blueprint, in stacks.
    /// A free build, where the cost was not taken, gives nothing back.
    /// </summary>
    private static List<ItemDrop.ItemData> Materials(Piece piece, KwBlueprint blueprint)
    {
        var items = new List<ItemDrop.ItemData>();
        // Without a piece, or under the free-build key, the cost was never paid and nothing is
        // given back.
        if (piece == null || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            return items;
        foreach (var (id, qty) in KwShipBreakPlan.Stacks(KwBpCost.Of(blueprint), StackSize))
        {
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            (item.m_dropPrefab, item.m_stack) = (prefab, qty);
            items.Add(item);
        }
        return items;
    }

    private static int StackSize(string item)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        // Zero marks an item with no prefab; otherwise a stack holds at least one.
        return drop != null ? Mathf.Max(drop.m_itemData.m_shared.m_maxStackSize, 1) : 0;
    }

    private static int Fill(Transform ship, KwBpHull hull, GameObject crate,
        List<ItemDrop.ItemData> items, bool cheated)
    {
        // At least one slot per crate, so the crate count below never divides by zero.
        var capacity = Mathf.Max(crate.GetComponent<Container>().m_width
                                 * crate.GetComponent<Container>().m_height, 1);
        var places = KwShipBreakPlan.Places(KwShipBreakPlan.Crates(items.Count, capacity),
            hull.Aft, hull.Fore);
        var turn = Quaternion.Euler(0f, ship.eulerAngles.y, 0f);
        for (var c = 0; c < places.Count; c++)
        {
            var item = Object.Instantiate(crate, At(ship, hull, places[c]), turn);
            var inventory = item.GetComponent<Container>().GetInventory();
            // Crate c holds items c*capacity up to (c+1)*capacity; with 20 slots, crate 1 takes
            // items 20 to 39.
            for (var i = c * capacity; i < Mathf.Min(items.Count, (c + 1) * capacity); i++)
            {
                // Items from a cheated ship keep that mark unless the cheat checks are bypassed.
                items[i].m_cheated = items[i].m_cheated || (cheated && !PlayerProfile.s_bypassCheatChecks);
                inventory.AddItem(items[i]);
            }
        }
        return places.Count;
    }

    /// <summary>A spot a little above the keel or the water there, whichever is higher.</summary>
    private static Vector3 At(Transform ship, KwBpHull hull, Vector2 spot)
    {
        var point = ship.TransformPoint(new Vector3(spot.x, hull.Keel, spot.y));
        // On water the crate floats at the surface rather than sinking to the keel height.
        point.y = Mathf.Max(Floating.GetLiquidLevel(point, 1f, LiquidType.All), point.y) + Lift;
        return point;
    }
}
