using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Keeps only the pieces that stand on a ship's hull: inside its measured length
/// and beam, with a margin around them.
public static class KwBpStrays {
    /// The margin around the measured hull, in metres.
    private const float Margin = 3f;

    /// The dock's pieces that stand on its ship's hull, in the dock's order; all
    /// of them when there is no hull to measure.
    public static List<Piece> Aboard(KwBpDockInfo dock) {
        List<Piece> pieces = KwBpDock.Ship(dock);
        // The dock's pieces are captured once so the hull is measured in the dock's frame.
        KwBlueprint marked = KwBlueprint.Capture("", dock.Frame, pieces);
        // With no hull parts nothing is measured, so every piece is kept.
        if (KwBpHull.Parts(marked).Count == 0) return pieces;
        KwBpHull hull = KwBpHull.Measure(marked);
        Quaternion back = Quaternion.Inverse(dock.Frame.rotation);
        // Positions are brought into the dock's frame before testing against the hull.
        return pieces.FindAll(piece =>
            On(hull, back * (piece.transform.position - dock.Frame.position)));
    }

    /// A blueprint with only the pieces that stand on its hull; the whole of it
    /// when it has no hull.
    public static KwBlueprint Trim(KwBlueprint blueprint) {
        if (KwBpHull.Parts(blueprint).Count == 0) return blueprint;
        KwBpHull hull = KwBpHull.Measure(blueprint);
        KwBlueprint trimmed = new KwBlueprint(blueprint.Name);
        trimmed.Pieces.AddRange(blueprint.Pieces.FindAll(piece => On(hull, piece.Position)));
        return trimmed;
    }

    /// The hull's footprint grown by Margin, with no height bound.
    private static bool On(KwBpHull hull, Vector3 at) =>
        at.z > hull.Aft - Margin && at.z < hull.Fore + Margin &&
        Mathf.Abs(at.x) < hull.Beam / 2f + Margin;
}
