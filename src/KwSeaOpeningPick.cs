using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
///     Pointing at a door or a window on a ship at sea. A pick is the piece's blueprint index and
///     the opening's own id, found from a numbered opening's collider, from an opening the aim
///     passes through, or from the nearest opening on the wall that was hit.
/// </summary>
public static class KwSeaOpeningPick
{
    /// <summary>What the aim points at, on either opening tool. Null is nothing.</summary>
    public static KwSeaPick Of(KwSeaKind kind, KwSeaOpeningShip ship, KwSeaAim aim)
    {
        KwShipOpeningLeaf leaf = aim.Collider != null
            ? aim.Collider.GetComponentInParent<KwShipOpeningLeaf>()
            : null;
        // A negative number or a ship with no plan gives no numbered opening, so the aim falls
        // through to the ray.
        KwShipOpening numbered = leaf != null ? Numbered(aim.Ship, leaf.Number) : null;
        if (numbered != null)
            return Picked(kind, ship, numbered.Piece, numbered.Opening.Id, 0);
        (KwOpeningSite, KwOpening, float)? standing = KwSeaOpeningAim.Through(ship, aim.From, aim.Way, aim.Hit ? aim.Distance + 0.15f : 50f);
        if (standing != null)
            return Picked(kind, ship, KwSeaOpeningPart.Of(standing.Value.Item1).Index, standing.Value.Item2.Id, 0);

        KwOpeningSite site = aim.Hit
            ? KwSeaOpeningAim.Nearest(ship, aim.Point, out _)
            : null;
        (KwOpening opening, float off) = site == null ? (null, 0) : Nearest(site);
        // An opening more than 1 outside its outline is too far from the aim to be picked.
        if (opening == null || off > 1)
            return null;
        return Picked(kind, ship, KwSeaOpeningPart.Of(site).Index, opening.Id, off);
    }

    /// <summary>The opening with this number in the plan this ship holds.</summary>
    private static KwShipOpening Numbered(KwSeaShip ship, int number)
    {
        KwShipOpenings live = ship.GetComponent<KwShipOpenings>();
        KwShipOpeningPlan plan = live != null ? live.Plan : null;
        return number < 0 || plan == null ? null : plan.Openings.Find(o => o.Number == number);
    }

    private static KwSeaPick Picked(KwSeaKind kind, KwSeaOpeningShip ship, int index, int id, float off)
    {
        KwSeaOpeningPart part = ship.Part(index);
        KwOpening opening = part?.Cut.Find(w => w.Openings.Exists(o => o.Id == id))?.Openings
            .Find(o => o.Id == id);
        // The opening's wall must exist on the piece too, or there is no point to place the pick
        // at.
        if (opening == null || part.Wall(opening.Wall) == null)
            return null;
        Vector3 onShip = part.Ship(part.Wall(opening.Wall).Surface.Point(
            opening.U, opening.Sill + (opening.Height / 2), 0));
        return new KwSeaPick(kind, index, id, off, opening.IsDoorway ? "doorway" : "window", onShip);
    }

    private static (KwOpening, float) Nearest(KwOpeningSite site)
    {
        float best = float.MaxValue;
        KwOpening which = null;
        foreach (KwOpening opening in site.Openings)
        {
            // Only openings on the hit wall count; a site may hold openings of other walls.
            if (opening.Wall != site.Wall)
                continue;
            float width = KwOpeningFrames.Width(opening.Frame).Item1;
            float distance = Outside(opening.Outline(width), new Vector2(site.U, site.Z));
            if (distance < best)
            {
                best = distance;
                which = opening;
            }
        }

        return (which, best);
    }

    /// <summary>Zero inside the outline, the distance to it otherwise, measured along the wall's own plane.</summary>
    private static float Outside(List<Vector2> ring, Vector2 p)
    {
        if (KwOpeningAim.Inside(ring, p))
            return 0;
        float best = float.MaxValue;
        for (int i = 0; i < ring.Count; i++)
        {
            Vector2 a = ring[i];
            Vector2 ab = ring[(i + 1) % ring.Count] - a;
            // A zero-length edge would divide by zero, so its distance is taken from its first
            // corner.
            float t = ab.sqrMagnitude > 0.0000000001f
                ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude)
                : 0;
            best = Mathf.Min(best, Vector2.Distance(p, a + (ab * t)));
        }

        return best;
    }

    /// <summary>
    ///     An edit that fills the picked opening in, with nothing in its place. A doorway's twins on
    ///     its partner pieces are filled in at the same time.
    /// </summary>
    public static KwSeaEdit Removal(KwSeaOpeningShip ship, int index, int id)
    {
        KwSeaOpeningPart part = ship.Part(index);
        KwOpening opening = part == null ? null : KwOpeningText.Of(part.Saved).Find(o => o.Id == id);
        // The site is found one above the sill, inside the opening, so the partner maps start from
        // a point in it.
        KwOpeningSite site = opening == null ? null : part.Wall(opening.Wall)?.At(opening.U, opening.Sill + 1);
        if (opening == null || site == null)
            return null;
        KwOpeningPlan plan = new();
        plan.Part(site).Fill(opening);
        if (opening.IsDoorway)
            foreach (KwPartMap map in KwSeaOpeningMaps.Partners(ship, site))
            {
                // A doorway runs through both kinds of piece, so its twins are filled too, or a
                // half doorway would be left.
                KwOpening twin = KwDoorwayPlan.Twin(map, opening);
                if (twin != null)
                    plan.Part(map.Site).Fill(twin);
            }

        plan.Filled = 1;
        return KwSeaOpeningSend.Edit(ship, plan, opening.IsDoorway ? "Doorway filled in" : "Window filled in");
    }
}
