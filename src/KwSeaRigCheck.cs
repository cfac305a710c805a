/*
 * Validates rig edits and works out refunds. Why reads the down marks from the ship's ZDO once,
 * then runs each part through Part in edit order and stops at the first reason. Part refuses to
 * change a part that is down. A new rig piece must round-trip through its edit kind, keep its
 * position, and, unless it is a sail, be the only one of its sort on a post top. Refund adds the
 * cost of removed fallen parts to a running delta.
 */
namespace Broadside;

using System;
using System.Collections.Generic;

// The rig's rules for an edit, and the refund for fallen parts that are removed.
public static class KwSeaRigCheck
{
    // The first reason an edit may not go ahead, or null.
    public static string Why(KwSeaShip ship, KwSeaEdit edit)
    {
        HashSet<int> down = Down(ship);
        foreach (KwSeaPart part in edit.Parts)
        {
            // An index outside the blueprint gives no old piece, so the part is judged as an
            // addition.
            KwBpPiece old = part.Index >= 0 && part.Index < ship.Blueprint.Pieces.Count ? ship.Blueprint.Pieces[part.Index] : null;
            string why = Part(ship.Blueprint, part, old, down);
            if (why != null)
            {
                return why;
            }
        }

        return null;
    }

    // The pieces whose rig marks say they are down.
    private static HashSet<int> Down(KwSeaShip ship)
    {
        HashSet<int> down = new();
        // Without a valid network view there are no marks to read, so nothing counts as down.
        if (ship.View == null || !ship.View.IsValid())
        {
            return down;
        }

        foreach (KwRigMark mark in KwRigMarks.Read(ship.View.GetZDO().GetString(KwRigMarks.Hash, "")))
        {
            if (mark.Type == 'x')
            {
                down.Add(mark.Piece);
            }
        }

        return down;
    }

    public static string Part(KwBlueprint blueprint, KwSeaPart part, KwBpPiece old, ICollection<int> down)
    {
        // Only a change to a down part is refused. A removal carries no piece, so a down part can
        // still be taken off.
        if (old != null && KwSeaRig.Is(old.Prefab) && part.Piece != null && down.Contains(part.Index))
        {
            return KwSeaRigWords.Down(KwSeaRigWords.What(old.Prefab));
        }

        KwBpPiece piece = part.Piece;
        if (piece == null || !KwSeaRig.Is(piece.Prefab))
        {
            return null;
        }

        string why = Reads(piece);
        // The limit is a squared distance: 0.0001 allows a shift of up to 0.01.
        if (why == null && old != null && (old.Position - piece.Position).sqrMagnitude > 0.0001f)
        {
            why = "A change keeps the part where it stands";
        }

        if (why != null)
        {
            return why;
        }

        return piece.Prefab == "KW_gen_sail" ? null : OnPost(blueprint, piece, part.Index);
    }

    // Null when the piece's text reads and writes back; otherwise why not.
    private static string Reads(KwBpPiece piece)
    {
        string what = KwSeaRigWords.What(piece.Prefab);
        KwEditKind kind = KwEditKinds.For(piece.Prefab == "KW_gen_sail" ? "sail" : piece.Prefab == "KW_gen_bowsprit" ? "bowsprit" : "cap");
        string text = KwSeaPiece.Text(piece);
        // A cap whose prefab is not KW_gen_cap is not read here, so it is reported as unread.
        bool known = piece.Prefab == "KW_gen_sail" || piece.Prefab == "KW_gen_bowsprit" || piece.Prefab == "KW_gen_cap";
        KwPartValues values = known && kind != null ? kind.Read(text, KwBiomeTiers.Of(piece.Data)) : null;
        if (kind == null || values == null)
        {
            return KwSeaRigWords.Unread(what, "its text does not read");
        }

        // Reading alone is not enough, because the values must also write back to text.
        if (kind.Write(values, text, out string why) == null)
        {
            return KwSeaRigWords.Unread(what, why);
        }

        return null;
    }

    // A bowsprit or cap must stand on a post's top, and only one of each per post.
    private static string OnPost(KwBlueprint blueprint, KwBpPiece piece, int index)
    {
        KwSeaPost post = KwSeaRigSites.Under(blueprint, piece.Position);
        if (post == null)
        {
            return "It stands on a stem or stern post's top only";
        }

        bool cap = KwCaps.Is(piece.Prefab);
        Func<string, bool> same = cap ? KwCaps.Is : (string p) => p == "KW_gen_bowsprit";
        if (KwSeaRigSites.On(blueprint, post.Top, same, index) >= 0)
        {
            return cap ? "This post has a cap already" : "This post has a bowsprit already";
        }

        return null;
    }

    public static void Refund(KwSeaShip ship, KwSeaChanges mine, List<(string, int)> delta)
    {
        KwRigDamage damage = ship.GetComponent<KwRigDamage>();
        // Without a damage component or its condition nothing is known to have fallen, so no
        // refund is added.
        if (damage == null || damage.Condition == null)
        {
            return;
        }

        HashSet<int> down = new();
        foreach (KwSeaChange change in mine.All)
        {
            if (damage.Condition.Fallen(change.Index))
            {
                down.Add(change.Index);
            }
        }

        Refund(mine, down, damage.Parts, delta);
    }

    // A removed part that had fallen gives back its cost.
    public static void Refund(KwSeaChanges mine, ICollection<int> down, KwRigParts before, List<(string, int)> delta)
    {
        foreach (KwSeaChange change in mine.All)
        {
            // A part counts only when it was removed and had fallen. Its cost is looked up in
            // before under the same index.
            KwRigPiece piece = change.Removed && down.Contains(change.Index) ? before.Get(change.Index) : null;
            if (piece == null)
            {
                continue;
            }

            foreach ((string item, int amount) in piece.Cost)
            {
                KwBpCost.Add(delta, item, amount);
            }
        }
    }
}
