using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
///     Opening parts staying where the shipyard put them, and the holes their edits cut dropped
///     from the ship.
/// </summary>
public static class KwSeaOpeningOwner
{
    /// <summary>
    /// How far, in kit units, a hole may lie off the surface's front or back face and still count
    /// as in the opening.
    /// </summary>
    private const float Face = 0.35f;

    /// <summary>Hull and cabins are dry-dock work: a sea change may only say how they are cut.</summary>
    public static string Check(KwBlueprint blueprint, KwSeaEdit edit)
    {
        foreach (KwSeaPart part in edit.Parts)
        {
            // An index past the blueprint's end is a new piece, so there is no old one to compare.
            KwBpPiece old = part.Index >= 0 && part.Index < blueprint.Pieces.Count
                ? blueprint.Pieces[part.Index]
                : null;

            // Only changes that touch an opening piece, before or after, are judged; all other
            // pieces pass here.
            string bad = (old != null && KwSeaOpeningPart.Takes(old) || part.Piece != null && KwSeaOpeningPart.Takes(part.Piece))
                ? Changed(old, part.Piece)
                : null;
            if (bad != null)
                return bad;
        }

        return null;
    }

    private static string Changed(KwBpPiece old, KwBpPiece now)
    {
        // Adding, removing or turning a piece into or out of an opening piece is refused outright.
        if (old == null || now == null || !KwSeaOpeningPart.Takes(old) || !KwSeaOpeningPart.Takes(now))
            return "The hull's planking and cabins are built on the dry dock: only their doors and windows change at sea";
        // Position must match within 0.001 and rotation within a dot of 0.9999; the absolute value
        // lets q and -q count as the same turn.
        if (old.Prefab != now.Prefab || (old.Position - now.Position).sqrMagnitude > 0.000001f ||
            Mathf.Abs(Quaternion.Dot(old.Rotation, now.Rotation)) < 0.9999f)
            return "Only the part's doors and windows change at sea";
        if (KwBiomeTiers.Of(old.Data).Id != KwBiomeTiers.Of(now.Data).Id)
            return "Only the part's doors and windows change at sea";
        string left = Rest(KwSeaOpeningPart.ToolOf(old), KwShipParts.Saved(old));
        string right = Rest(KwSeaOpeningPart.ToolOf(now), KwShipParts.Saved(now));
        // Both saved values must read once openings are stripped; a part that does not parse is
        // refused rather than let through.
        if (left != null && right != null)
            return left == right ? null : "Only the part's doors and windows change at sea";
        return "That part does not read";
    }

    /// <summary>What is left of a saved value once its numbered openings and their blocks are off it.</summary>
    public static string Rest(string tool, string saved)
    {
        // The stripped openings are dropped, so two values that differ only in doors and windows
        // give the same rest.
        string text = KwOpeningText.Strip(saved, out _);
        if (tool == "planking")
            return KwSpan.TryParse(text, out KwSpan span) ? span.ToString() : null;
        return KwCabinSpec.TryParse(text, out KwCabinSpec cabin) ? cabin.ToString() : null;
    }

    /// <summary>
    ///     The owner's word: the opening states moved from the plan before this change to the plan
    ///     after it, and the hull holes this change cut or filled dropped.
    /// </summary>
    public static void Owner(KwSeaShip ship, KwSeaChanges mine, ZDO zdo)
    {
        float draught = KwShipTuning.Draught(ship.Hull);
        KwShipOpenings live = ship.GetComponent<KwShipOpenings>();
        // The live plan is taken as the plan before the change; without one, it is rebuilt from
        // the blueprint with this change undone.
        KwShipOpeningPlan was = (live != null ? live.Plan : null) ?? KwShipOpeningPlan.Of(Before(ship.Blueprint, mine), draught, null);
        KwShipOpeningPlan now = KwShipOpeningPlan.Of(ship.Blueprint, draught, live != null ? live.Cache : null);
        States(zdo, was, now);

        KwSeaMarks.DropHoles(zdo, hole => Cut(ship.Keels, mine, hole));
    }

    /// <summary>The ship as it stood before these changes.</summary>
    private static KwBlueprint Before(KwBlueprint blueprint, KwSeaChanges changes)
    {
        KwBlueprint copy = KwSeaApply.Copy(blueprint);
        foreach (KwSeaChange change in changes.All)
            copy.Pieces[change.Index] = change.Old ?? KwSeaApply.Tombstone(change.New);
        return copy;
    }

    /// <summary>
    ///     The states a change of plan makes: what is saved under the old plan's numbers is carried
    ///     to the new plan's, and only the numbers whose state differs are written.
    /// </summary>
    public static void States(ZDO zdo, KwShipOpeningPlan was, KwShipOpeningPlan now)
    {
        // Only as many states as the old plan covers are read from the ZDO.
        int[] held = new int[was.Covered];
        for (int i = 0; i < held.Length; i++)
            held[i] = zdo.GetInt(KwShipOpenings.Key(i), 0);
        int[] owned = KwShipOpeningPlan.States(was, held, now);
        // Runs to the longer of the two, so numbers the new plan no longer has are reset to 0;
        // unchanged values are not written again.
        for (int i = 0; i < Mathf.Max(owned.Length, held.Length); i++)
        {
            int state = i < owned.Length ? owned[i] : 0;
            if (zdo.GetInt(KwShipOpenings.Key(i), 0) != state)
                zdo.Set(KwShipOpenings.Key(i), state);
        }
    }

    /// <summary>Whether a hole is in an opening this change removed or added.</summary>
    public static bool Cut(KwKeelLines keels, KwSeaChanges changes, KwHullHole hole)
    {
        foreach (KwSeaChange change in changes.All)
        {
            // Only changes that keep the piece and began as an opening piece can cut or fill a
            // hole.
            if (change.Index != hole.Part || change.Old == null || change.New == null ||
                !KwSeaOpeningPart.Takes(change.Old))
                continue;
            foreach ((KwSeaOpeningPart part, KwOpening opening) in Touched(keels, change))
                if (In(part, opening, hole.Place))
                    return true;
        }

        return false;
    }

    /// <summary>Every window and doorway one change removes or adds, with the part it stands on.</summary>
    private static List<(KwSeaOpeningPart, KwOpening)> Touched(KwKeelLines keels, KwSeaChange change)
    {
        KwSeaOpeningPart before = new(change.Index, change.Old, KwSeaOpeningPart.ToolOf(change.Old), keels);
        KwSeaOpeningPart after = new(change.Index, change.New, KwSeaOpeningPart.ToolOf(change.New), keels);
        List<(KwSeaOpeningPart, KwOpening)> found = [];
        List<KwOpening> was = Fitted(before);
        List<KwOpening> now = Fitted(after);
        // An opening in both lists is untouched; one only before was filled, one only after was
        // cut.
        foreach (KwOpening opening in was)
            if (!now.Exists(n => Same(n, opening)))
                found.Add((before, opening));
        foreach (KwOpening opening in now)
            if (!was.Exists(n => Same(n, opening)))
                found.Add((after, opening));
        return found;
    }

    private static List<KwOpening> Fitted(KwSeaOpeningPart part)
    {
        List<KwOpening> all = [];
        part.Cut.ForEach(w => all.AddRange(w.Openings));
        return all;
    }

    /// <summary>Same hole, by where it went and how big: the saved order after a remove is not kept.</summary>
    private static bool Same(KwOpening a, KwOpening b)
    {
        // Ids alone are not enough, so position and size must also match within 0.0001.
        return a.Id == b.Id && a.Wall == b.Wall && a.Shape == b.Shape && a.Frame == b.Frame
            && Mathf.Abs(a.U - b.U) < 0.0001f && Mathf.Abs(a.Sill - b.Sill) < 0.0001f
            && Mathf.Abs(a.Width - b.Width) < 0.0001f && Mathf.Abs(a.Height - b.Height) < 0.0001f;
    }

    /// <summary>Whether a point is just on the surface's front or back face, on that opening's wall, within the hole's outline.</summary>
    private static bool In(KwSeaOpeningPart part, KwOpening opening, Vector3 place)
    {
        KwOpeningSite site = part.Wall(opening.Wall);
        if (site == null || opening.Surface == null)
            return false;
        Vector3 own = part.Kit(place);
        float along = site.AlongOf(own);
        Vector3 front = opening.Surface.Point(along, own.z, 0);
        Vector3 back = opening.Surface.Point(along, own.z, -opening.Surface.Thick);
        // A point further than Face from both faces is some other part of the wall.
        if (Mathf.Min(Vector3.Distance(front, own), Vector3.Distance(back, own)) > Face)
            return false;
        float width = KwOpeningFrames.Width(opening.Frame).Item1;
        return KwOpeningAim.Inside(opening.Outline(width), new Vector2(along, own.z));
    }
}
