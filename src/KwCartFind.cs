using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>A cart somewhere in the world, asked for by its id.</summary>
public static class KwCartFind
{
    /// <summary>
    /// Shared across calls and cleared on each, so a search makes no new lists; results are only
    /// good until the next call.
    /// </summary>
    private static readonly List<ZDO> found = new();

    private static readonly HashSet<ZoneSystem.SectorIndex> seen = new();

    /// <summary>
    /// The data of the cart this id belongs to, searched in the sectors around
    /// a point, whether or not the cart's object is loaded.
    /// </summary>
    public static ZDO Near(long id, Vector3 at)
    {
        // Id 0 marks a cart with no id yet, so nothing can match it.
        if (id == 0 || ZDOMan.instance == null) return null;

        var zone = ZoneSystem.GetZone(at);

        found.Clear();
        seen.Clear();

        // The 3×3 block of sectors around the point, so a cart just over a sector edge is still
        // found.
        for (var dx = -1; dx <= 1; dx++)
        for (var dz = -1; dz <= 1; dz++)
            ZDOMan.instance.FindObjects(new Vector2s(zone.x + dx, zone.y + dz), found, seen);

        foreach (var zdo in found)
            if (zdo.GetPrefab() == KwCargoCart.PrefabHash && zdo.GetLong(KwCargoCart.IdHash, 0) == id) return zdo;

        return null;
    }
}
