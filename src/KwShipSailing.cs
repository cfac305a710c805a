using System;
using UnityEngine;

namespace Broadside;

/// Fits a launched hull with its keys and cargo, and with its anchor and windlass where the
/// blueprint has an anchor piece.
public static class KwShipSailing {
    /// Adds the keys and the cargo, then the anchor with its lead overboard, and the windlasses
    /// where the hull is drawn.
    public static void Add(Transform ship, KwBlueprint blueprint, KwBpHull hull) {
        Ship sailing = ship.GetComponent<Ship>();
        KwShipHydro hydro = ship.GetComponent<KwShipHydro>();
        // Without both Ship and KwShipHydro nothing is fitted, keys and cargo included.
        if (sailing == null || hydro == null) return;
        ship.gameObject.AddComponent<KwShipKeys>();
        ship.gameObject.AddComponent<KwShipCargo>().Set(sailing, hydro, hull);
        // Only the first anchor piece places the anchor. Without one the hull keeps its keys and
        // cargo but gets no anchor.
        KwBpPiece spare = blueprint.Pieces.Find(p => KwAnchor.Is(p.Prefab));
        if (spare == null) return;
        KwAnchorLead lead = Lead(blueprint, spare);
        Transform holder = ship.Find("ship/fittings");
        // The hawse goes from the anchor piece's frame through the fittings holder into hull
        // space. With no lead found, rest stays null.
        Vector3? rest = !lead.Found ? null : ship.InverseTransformPoint(
            holder.TransformPoint(spare.Position + spare.Rotation * KwMesh.ToUnity(lead.Hawse)));
        KwShipAnchor anchor = ship.gameObject.AddComponent<KwShipAnchor>();
        anchor.Set(sailing, hydro, rest, ship.InverseTransformPoint(holder.TransformPoint(spare.Position)));
        // Windlasses are copied only where the hull is drawn.
        if (KwShipBody.Drawn) KwShipBody.Step("Broadside ship windlass", () => Windlasses(holder, blueprint, anchor, lead));
    }

    /// Works out where the anchor cable goes over the side; where that fails, a warning is logged
    /// and the lead is stowed.
    private static KwAnchorLead Lead(KwBlueprint blueprint, KwBpPiece windlass) {
        try { return KwAnchorPlan.For(blueprint.Pieces, windlass); }
        catch (Exception ex) {
            Log.Warn("Broadside anchor: no lead overboard worked out (" + ex.Message + "); its cable goes over the side abeam of the windlass.");
            // A failed lead does not stop the fitting: the anchor gets a stowed lead instead.
            return KwAnchorLead.Stowed("its lead could not be worked out");
        }
    }

    /// Copies each anchor piece onto the hull as a windlass.
    private static void Windlasses(Transform holder, KwBlueprint blueprint, KwShipAnchor anchor, KwAnchorLead lead) {
        KwAnchorLead carrier = lead;
        foreach (KwBpPiece piece in blueprint.Pieces) {
            if (!KwAnchor.Is(piece.Prefab)) continue;
            // Every anchor piece becomes a windlass tied to the same anchor.
            KwShipWindlass.Make(KwShipParts.Copy(holder, piece, "windlass"), anchor, carrier);
            // Only the first one carries the cable.
            carrier = null;
        }
    }
}
