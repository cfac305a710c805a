using Splatform;
using UnityEngine;

namespace Broadside;

/// <summary>
/// When a ship may be broken up: a place that allows it, a ward not in the
/// way, a workbench near, and nobody on it.
/// </summary>
public static class KwShipBreakRules
{
    public const string Everyone = "Everyone must leave the ship first";
    /// <summary>
    /// How far past the hull's footprint, fore, aft and abeam, someone still counts as on the ship.
    /// </summary>
    private const float Margin = 1f;
    /// <summary>
    /// How high above the deck someone still counts as on the ship, so a player jumping or standing
    /// on a house is caught.
    /// </summary>
    private const float Above = 25f;

    /// <summary>The reason it cannot be broken up, or null if it can.</summary>
    public static string Why(Player player, Piece piece, Ship ship, KwBpHull hull)
    {
        var here = piece.transform.position;
        if (!piece.m_canBeRemoved || Location.IsInsideNoBuildLocation(here))
            return "The ship can't be broken up here";
        if (!PrivateArea.CheckAccess(here, 0f, false, false))
            return "A ward keeps you from breaking up the ship";
        if (!Station(player, piece))
            return "A workbench must be near to break up the ship";
        // Someone aboard is checked last, so the place, ward and workbench reasons are given
        // first.
        return Aboard(ship, hull) ? Everyone : null;
    }

    private static bool Station(Player player, Piece piece)
    {
        return player.m_noPlacementCost
               || piece.m_craftingStation == null
               || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
               || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name,
                   player.transform.position) != null;
    }

    public static bool Aboard(Ship ship, KwBpHull hull)
    {
        // Riders the ship already tracks are enough; the footprint test only catches those it does
        // not track.
        if (ship.m_players.Count > 0) return true;
        // Without a measured hull there is no footprint to test, so only tracked riders block it.
        if (hull == null) return false;
        foreach (var player in Player.GetAllPlayers())
            if (player != null
                && Over(ship.transform.InverseTransformPoint(player.transform.position), hull))
                return true;
        return false;
    }

    /// <summary>
    /// Within the hull's footprint, with a margin, and in the air above its deck.
    /// </summary>
    public static bool Over(Vector3 local, KwBpHull hull)
    {
        // The footprint is in the ship's local frame: x across the beam, z from aft to fore, y up
        // from the keel.
        return Mathf.Abs(local.x) <= hull.Beam / 2f + Margin
               && local.z >= hull.Aft - Margin && local.z <= hull.Fore + Margin
               && local.y >= hull.Keel + hull.Depth
               && local.y <= hull.Keel + hull.Depth + Above;
    }
}
