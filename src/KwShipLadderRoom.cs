using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// Whether a boarding ladder can go at a spot along the hull, and whether a player stepping off
// it has a floor to stand on with room above it, measured against what stands on the ship
// (`KwShipLadderShip`).

public static class KwShipLadderRoom
{
    // Half the ladder's width, also used as the step when testing along it.
    public const float Half = 0.3f;
    /// <summary>
    /// The extra clearance around openings, also used as the hull margin and the room margin in
    /// `Free`.
    /// </summary>
    private const float HoleGap = 0.15f;

    // How far along the ship the anchor's cable keeps a ladder away.
    private const float AnchorGap = 1.4f;

    // How far along the ship a rudder keeps a ladder away.
    private const float RudderGap = 1.6f;

    // How far shield hooks and railing posts are kept from the ladder.
    private const float ShieldGap = 0.48f;
    /// <summary>
    /// A post counts as in the way only between 0.12 and 0.32 from the point along the rail; a post
    /// nearer than 0.12 is not reported.
    /// </summary>
    private const float PostIn = 0.12f;
    private const float PostOut = 0.32f;
    private const float Body = 0.22f;

    // How far to each side the floor is checked to be level.
    private const float Stride = 0.25f;

    // Heights above the floor that must be free.
    private static readonly float[] Heights = { 0.35f, 0.95f, 1.55f };

    // Why a ladder cannot go at that spot: an opening, the anchor's cable, a rudder or a fitting;
    // null when nothing is in the way.
    public static string Blocked(KwShipLadderShip ship, float x, float side, float foot, float top, float outward)
    {
        foreach (KwLadderHole hole in ship.Holes)
            if (hole.Overlaps(x, Half + HoleGap, side, foot, top - 0.05f)) return "an opening";
        foreach (Vector3 end in ship.Cable)
            if (Mathf.Abs(end.x - x) < AnchorGap && (Mathf.Abs(end.y) < Half || Mathf.Sign(end.y) == side)) return "the anchor's cable";
        // A rudder blocks on either side, whichever side it is on.
        if (ship.Posts.Exists(post => Mathf.Abs(post.x - x) < RudderGap)) return "a rudder";
        return Fitting(ship, x, side, foot, top, outward);
    }

    // A fitting just outboard of the ladder anywhere from its foot to its top, or null.
    private static string Fitting(KwShipLadderShip ship, float x, float side, float foot, float top, float outward)
    {
        // Tested every 0.3 from the foot to 0.15 past the top, at the ladder's middle and each
        // edge, just outboard of its reach.
        for (float z = foot; z <= top + 0.15f; z += Half)
            foreach (float d in new[] { -0.3f, 0f, 0.3f })
            {
                string windlass = KwAnchorShip.Blocker(new Vector3(x + d, side * (outward + 0.05f), z), 0.1f, true, ship.Fixtures);
                if (windlass != null) return windlass;
            }
        return null;
    }

    // A shield hook or a railing post on a rail covering that point of the sheer, or null.
    public static string Railing(KwShipLadderShip ship, Vector3 sheer)
    {
        foreach (KwAnchorRail rail in ship.Rig.Hull.Rails)
        {
            if (!rail.Covers(sheer, out float onTheRow, out float drop)) continue;
            if (rail.Hooked(onTheRow, drop, ShieldGap, 1f, 1f) > 0f) return "a shield hook";
            // A post counts only in the ring between `PostIn` and `PostOut`.
            if (rail.Near(onTheRow, PostOut) && !rail.Near(onTheRow, PostIn)) return "a railing post";
        }
        return null;
    }

    // The highest floor under the limit at that spot that is level around it and has room
    // above it, or null when there is none.
    public static float? Stand(KwShipLadderShip ship, Vector3 at, float limit, Predicate<KwRigCabin> into, bool holds, bool roofs)
    {
        float? floor = Floor(ship, at, limit, holds, roofs);
        // Unlevel ground fails before any headroom is tested.
        if (floor == null || !Firm(ship, at, floor.Value, holds, roofs)) return null;
        foreach (float head in Heights)
            if (!Free(ship, new Vector3(at.x, at.y, floor.Value + head), into)) return null;
        return floor;
    }

    // The top of the highest floor at this spot under the limit, or null if there is none.
    private static float? Floor(KwShipLadderShip ship, Vector3 at, float limit, bool holds, bool roofs)
    {
        float? floor = null;
        // The flag marks planking; planking counts only when `holds` is set.
        foreach ((KwAnchorDeck deck, bool sole) in ship.Walked)
            // Planking laid over a deck only counts when asked for.
            if (holds || !sole)
                floor = Higher(floor, deck.Top(at.x, at.y), limit);
        foreach (KwRigCabin cabin in ship.Rig.Cabins)
            if (roofs) floor = Higher(floor, cabin.RoofTop(at), limit);
        return floor;
    }

    // The floor is at about the same height a stride away in each direction.
    private static bool Firm(KwShipLadderShip ship, Vector3 at, float floor, bool holds, bool roofs)
    {
        foreach (Vector3 step in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down })
        {
            // The neighbour's limit is 10 cm over this floor, so a higher floor beside it is
            // ignored and a step of more than 6 cm fails.
            float? beside = Floor(ship, at + step * Stride, floor + 0.1f, holds, roofs);
            if (beside == null || Mathf.Abs(beside.Value - floor) > 0.06f) return false;
        }
        return true;
    }

    private static float? Higher(float? best, float? top, float limit)
        => top != null && top.Value <= limit && (best == null || top.Value > best.Value) ? top : best;

    // Nothing at `p`: no fitting, hull, rail, roof rail or deck, and no cabin unless `into`
    // allows that cabin and the point is inside its room.
    private static bool Free(KwShipLadderShip ship, Vector3 p, Predicate<KwRigCabin> into)
    {
        KwAnchorShip body = ship.Rig.Hull;
        if (KwAnchorShip.Blocker(p, Body, false, ship.Fixtures) != null ||
            body.Hulls.Exists(h => h.Blocks(p, HoleGap, false))) return false;
        if (body.Rails.Exists(r => r.Blocks(p, Body, false)) || ship.Rig.RoofRails.Exists(r => r.Blocks(p, Body, false))) return false;
        // The 5 cm margin lets the floor itself sit just below the lowest test height without
        // blocking.
        if (ship.Walked.Exists(w => w.Item1.Blocks(p, 0.05f, false))) return false;
        List<KwRigCabin> cabins = ship.Rig.Cabins;
        for (int i = 0; i < cabins.Count; i++)
            if (cabins[i].Blocks(p, 0f, false) && (into == null || !into(cabins[i]) || !ship.Rooms[i].Inside(p, HoleGap))) return false;
        return true;
    }
}
