using UnityEngine;

namespace Broadside;

/// <summary>
///     What a form may be sent onto a ship that is in the water, and the edit that carries it
///     out: one changed part at a time, each a change of its own.
/// </summary>
public static class KwSeaOpeningSend
{
    /// <summary>The sea ship a plan belongs to, or none when no changed part of the plan is at sea.</summary>
    public static KwSeaOpeningShip Of(KwOpeningPlan plan)
    {
        KwSeaOpeningShip ship = KwOpeningReads.Sea;
        // A plan with no changed part on a sea piece is not a sea plan, even while a sea ship is
        // being read.
        return ship == null || !plan.Parts.Exists(c => c.Changed && KwSeaOpeningPart.Of(c.Site) != null)
            ? null
            : ship;
    }

    /// <summary>Whether the sea rules allow this player to cut at this point of the part, said to the player if not.</summary>
    public static bool May(Player player, KwOpeningSite site)
    {
        KwSeaShip ship = KwOpeningReads.Sea?.Ship;
        KwSeaOpeningPart part = KwSeaOpeningPart.Of(site);
        if (ship == null || part == null)
            return false;
        // The rules are asked about the point in world space, so reach and ownership are judged
        // where the cut will be.
        string why = KwSeaRules.Why(player, ship, ship.World(part.Ship(site.Surface.Point(site.U, site.Z, 0))));
        if (why != null)
            KwOpeningSession.Say(player, why);
        return why == null;
    }

    /// <summary>
    ///     Sends the form's plan as a sea edit with its news line, or says that nothing changed.
    ///     False when the plan does not belong to a ship at sea.
    /// </summary>
    public static bool Sent(Player player, KwOpeningPlan plan, string one, string many)
    {
        KwSeaOpeningShip sea = Of(plan);
        if (sea == null || sea.Ship == null)
            return false;
        KwSeaEdit edit = Edit(sea, plan, KwOpeningNotes.Done(plan, one, many, 0));
        if (edit == null)
            KwOpeningSession.Say(player, "Nothing changed");
        else
            KwSeaAsk.Send(player, sea.Ship, edit, Middle(plan));
        return true;
    }

    /// <summary>Every changed part of the plan whose saved value differs, as one sea edit.</summary>
    public static KwSeaEdit Edit(KwSeaOpeningShip sea, KwOpeningPlan plan, string done)
    {
        System.Collections.Generic.List<KwSeaPart> parts = [];
        int revision = sea.Revision;
        foreach (KwPartCut cut in plan.Parts)
        {
            KwSeaOpeningPart part = KwSeaOpeningPart.Of(cut.Site);
            string text = cut.Changed && part != null ? cut.Site.Text(cut.Openings) : null;
            // A part whose text comes out the same as saved is left out, so an edit with nothing
            // changed is null.
            if (part != null && text != null && text != part.Saved)
            {
                parts.Add(KwSeaPart.Change(part.Index, KwSeaPiece.With(part.Piece, text, null)));
                // The edit carries the revision of the last changed part; with none, the ship's
                // own.
                revision = part.Revision;
            }
        }

        return parts.Count == 0 ? null : new KwSeaEdit(KwSeaOpenings.Kind, revision, done, parts);
    }

    /// <summary>Roughly where the form's changes are, for the line their news is printed under.</summary>
    private static Vector3 Middle(KwOpeningPlan plan)
    {
        foreach (KwPartCut cut in plan.Parts)
        {
            KwSeaOpeningPart part = KwSeaOpeningPart.Of(cut.Site);
            if (part == null || !cut.Changed)
                continue;
            // A shown opening marks where the change is; failing that, the first opening that was
            // removed; failing that, the piece itself.
            if (cut.Shown.Count > 0)
                return On(part, cut.Shown[0].Item1, cut.Shown[0].Item2);
            KwOpening gone = cut.Site.Openings.Find(o =>
                !cut.Openings.Exists(n => n.Id == o.Id));
            KwOpeningSite site = gone == null ? null : part.Wall(gone.Wall);
            return gone != null && site != null ? On(part, site, gone) : part.Piece.Position;
        }

        return Vector3.zero;
    }

    private static Vector3 On(KwSeaOpeningPart part, KwOpeningSite site, KwOpening o)
    {
        return part.Ship(site.Surface.Point(o.U, o.Sill + (o.Height / 2), 0));
    }
}
