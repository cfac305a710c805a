/*
 * Fits a built ship's damage parts in a fixed order. A hole record is made from the blueprint and
 * the hydrostatics' waterline; patches, hole boxes, shot routing and railings are then built on
 * it, and flooding and bailing are tied to the same holes. The looks for holes, railings and flood
 * water are added only when the ship is drawn.
 */
using UnityEngine;

namespace Broadside;

// Gives a built ship its holes: remembers them, patches them closed,
// shows them on the hull, and puts the damage and the railings on.
public static class KwShipDamage
{
    public static void Add(Transform ship, KwBlueprint blueprint, KwBpHull hull)
    {
        KwShipHydro hydro = ship.GetComponent<KwShipHydro>();
        // A ship without KwShipHydro gets no damage parts at all, since the hole record needs its
        // waterline.
        if (hydro == null)
        {
            return;
        }
        KwHullHoles holes = ship.gameObject.AddComponent<KwHullHoles>();
        holes.Set(blueprint, hydro.Waterline);
        KwShipBody.Step("Broadside ship hull patches", () =>
            KwHullPatches.Add(ship, holes));
        KwShipBody.Step("Broadside ship holes' boxes", () =>
            KwHoleBoxes.Add(ship, holes));
        KwShipBody.Step("Broadside ship shots", () =>
            KwShipHitRouter.Add(ship, blueprint, holes, hull));
        // Stays null unless the railings step sets it; in that case the railing look further down
        // is skipped.
        KwShipRails rails = null;
        KwShipBody.Step("Broadside ship railings", () =>
            rails = KwShipRails.Add(ship, blueprint));
        KwShipFlood flood = ship.gameObject.AddComponent<KwShipFlood>();
        flood.Set(hydro, holes, hull);
        ship.gameObject.AddComponent<KwShipBail>().Set(flood, hull);
        // When the ship is not drawn, only the looks below are left out; everything above has
        // already run.
        if (!KwShipBody.Drawn)
        {
            return;
        }
        KwShipBody.Step("Broadside ship holes look", () =>
            KwHoleLooks.Watch(ship, holes));
        if (rails != null)
        {
            KwShipBody.Step("Broadside ship railings look", () =>
                KwShipRailLooks.Watch(ship, rails));
        }
        KwShipBody.Step("Broadside ship flood look", () =>
            KwFloodSurface.Add(ship, flood, KwHullSlices.Rings(
                blueprint, hull)));
    }
}
