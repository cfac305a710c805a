using UnityEngine;

namespace Broadside;

// the hammer rules for editing a launched ship's parts: in build range of the player, not in a no-build location,
// not in a private area, and a workbench near at hand unless building costs nothing
public static class KwSeaRules
{
    public static string Why(Player player, KwSeaShip ship, Vector3 worldPoint)
    {
        // The extra metre past the player's own place distance gives a little slack at the edge of
        // reach.
        if (Vector3.Distance(player.m_eye.position, worldPoint) > player.m_maxPlaceDistance + 1f) return "Too far away";
        if (Location.IsInsideNoBuildLocation(worldPoint)) return "$msg_nobuildzone";
        if (!PrivateArea.CheckAccess(worldPoint, 0f, true, false)) return "$msg_privatezone";
        // The workbench check is skipped only under the no-cost cheat; every other reason applies
        // to all players.
        if (!player.NoCostCheat()) return Station(ship, worldPoint);
        return null;
    }

    private static string Station(KwSeaShip ship, Vector3 worldPoint)
    {
        // A ship whose piece names no crafting station needs no workbench at all.
        CraftingStation station = ship.GetComponent<Piece>()?.m_craftingStation;
        return station == null || CraftingStation.HaveBuildStationInRange(station.m_name, worldPoint) != null
            ? null : "Changing a ship needs a workbench in range (one built aboard counts)";
    }
}
