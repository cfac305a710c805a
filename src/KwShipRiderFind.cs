using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // A pose is only as good as the ship it is measured from, so the ship is
    // looked up among the zones around the piece.
    public static class KwShipRiderFind
    {
        private static readonly int ShipPrefab = "KW_ship".GetStableHashCode();
        private static readonly List<ZDO> found = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> seen = new HashSet<ZoneSystem.SectorIndex>();

        public static ZDO Near(long id, Vector3 at)
        {
            if (id == 0 || ZDOMan.instance == null) { return null; }
            Vector2s zone = ZoneSystem.GetZone(at);
            found.Clear();
            seen.Clear();
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    // Searches the piece's zone and the eight around it, so a ship just over a
                    // zone edge is still found.
                    ZDOMan.instance.FindObjects(new Vector2s(zone.x + dx, zone.y + dz), found, seen);
                }
            }
            foreach (ZDO zdo in found)
            {
                // The prefab and the ship id must both match; id 0 never matches, as it returns
                // early.
                if (zdo.GetPrefab() == ShipPrefab && zdo.GetLong(KwShipRiders.IdHash, 0L) == id)
                {
                    return zdo;
                }
            }
            return null;
        }
    }
}
