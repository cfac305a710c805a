using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// the shields hung on rail pieces, carried through an edit by the slot they sat in; whatever a changed stretch
// no longer hosts is dropped beside the ship
public static class KwSeaShields
{
    /// <summary>
    /// In ship units: a slot that moved more than this between before and after counts as a
    /// different slot.
    /// </summary>
    public const float Keep = 0.05f;   // how near a shield's slot has to lie to follow the rail

    public static void Owner(KwSeaShip ship, KwSeaChanges mine, ZDO zdo)
    {
        Dictionary<int, string> hung = KwShieldRecord.Read(zdo.GetString(KwShieldRecord.Hash, ""));
        // A ship with no hung shields writes nothing back and drops nothing.
        if (hung.Count == 0) return;

        // Both lists come from the same blueprint, so slot numbering matches only where pieces
        // kept their indices, which is why removed pieces stay as nulls.
        List<(int, Vector3)> before = Hooks(Before(ship.Blueprint, mine)), after = Hooks(Pieces(ship.Blueprint));
        (Dictionary<int, string> kept, List<(string, Vector3)> lost) = Remap(hung, before, after);
        // The record is rewritten before lost shields are dropped, so a drop never sees them still
        // listed as hung.
        zdo.Set(KwShieldRecord.Hash, KwShieldRecord.Write(kept));

        foreach ((string standard, Vector3 at) in lost)
            KwShieldRecord.Drop(standard, ship.World(at) + Vector3.up * 0.3f, Quaternion.identity);
    }

    // a hung shield follows the rail it hangs on to the slot that now lies where it sat; one with no such slot
    // (or whose slot another shield already took) is lost at the place it hung
    public static (Dictionary<int, string> kept, List<(string standard, Vector3 at)> lost) Remap(
        Dictionary<int, string> hung, List<(int index, Vector3 at)> before, List<(int index, Vector3 at)> after)
    {
        Dictionary<int, string> kept = new();
        List<(string, Vector3)> lost = new();

        foreach (KeyValuePair<int, string> held in hung)
        {
            // A stale record whose slot no longer exists in the before layout is neither kept nor
            // dropped.
            if (held.Key < 0 || held.Key >= before.Count) continue;   // slot numbers out of range are skipped
            (int rail, Vector3 seen) = before[held.Key];

            // The first matching slot wins; slots closer together than Keep would be ambiguous.
            int now = after.FindIndex(h => h.index == rail && (h.at - seen).magnitude <= Keep);   // at most one slot
            // Two shields remapped to one slot: the second is dropped rather than overwriting the
            // first.
            if (now >= 0 && !kept.ContainsKey(now)) kept[now] = held.Value;
            else lost.Add((held.Value, seen));
        }

        return (kept, lost);
    }

    // the rail pieces' slot points, each with its piece's index, in the ship's frame
    public static List<(int index, Vector3 at)> Hooks(List<KwBpPiece> pieces)
    {
        List<(int, Vector3)> hooks = new();
        for (int i = 0; i < pieces.Count; i++)
        {
            KwBpPiece piece = pieces[i];
            // Removed pieces are nulls here, so they add no slots but still advance the index.
            if (piece == null || !KwRailStretches.IsRail(piece.Prefab)) continue;

            foreach (Vector3 slot in KwShieldSlots.Places(KwSeaPiece.Text(piece)))
                hooks.Add((i, piece.Position + piece.Rotation * slot));
        }
        return hooks;
    }

    // the ship's pieces with removed ones taken out (null in their place keeps the rest's numbering)
    public static List<KwBpPiece> Pieces(KwBlueprint blueprint) =>
        blueprint.Pieces.ConvertAll<KwBpPiece>(p => KwSeaApply.IsGone(p) ? null : p);

    // the ship as it sat before these changes
    public static List<KwBpPiece> Before(KwBlueprint blueprint, KwSeaChanges changes)
    {
        List<KwBpPiece> pieces = Pieces(blueprint);

        foreach (KwSeaChange change in changes.All)
            if (change.Index < pieces.Count) pieces[change.Index] = change.Old;

        return pieces;
    }
}
