namespace Broadside;

using UnityEngine;
using System.Collections.Generic;

// The rig kind's hover pick and its removal edit.
public static class KwSeaRigPick
{
    // The rig part the aim points at exactly, or else the nearest standing part to the hit point.
    public static KwSeaPick Of(KwSeaKind kind, KwSeaAim aim)
    {
        KwBlueprint blueprint = aim.Ship.Blueprint;
        // An exact rig hit wins with distance 0 over any other kind's pick.
        int exact = aim.Rig != null ? aim.Rig.Piece : -1;
        if (exact >= 0 && exact < blueprint.Pieces.Count && KwSeaRig.Is(blueprint.Pieces[exact].Prefab))
        {
            return new KwSeaPick(kind, exact, -1, 0f, KwSeaRigWords.What(blueprint.Pieces[exact].Prefab), Reached(aim, exact));
        }

        return aim.Hit ? Nearest(kind, aim.Ship, aim.Point) : null;
    }

    private static KwSeaPick Nearest(KwSeaKind kind, KwSeaShip ship, Vector3 point)
    {
        KwRigDamage damage = ship.GetComponent<KwRigDamage>();
        KwSeaPick best = null;
        foreach (KwRigPiece piece in damage != null ? damage.Parts.Pieces : KwRigParts.Of(ship.Blueprint).Pieces)
        {
            // Rudders are never picked here.
            if (piece.Kind == "rudder")
            {
                continue;
            }

            float distance = Off(piece, Standing(damage, piece), point);
            // The 0.75 reach matches the removal's Near limit.
            if (distance < 0.75f && (best == null || distance < best.Distance))
            {
                best = new KwSeaPick(kind, piece.Index, -1, distance, KwSeaRigWords.What(piece.Piece.Prefab), point);
            }
        }

        return best;
    }

    private static KwRigSpar Standing(KwRigDamage damage, KwRigPiece piece)
    {
        KwRigMark? fall = damage != null && damage.Condition != null ? damage.Condition.FallOf(piece.Index) : null;
        // A fallen piece is measured from its stump, so aiming where the lost spar used to be
        // finds nothing.
        return fall.HasValue ? KwRigHitFind.Stump(piece.Main, fall.Value.A) : piece.Main;
    }

    public static Vector3 Reached(KwSeaAim aim, int index)
    {
        Vector3 center = aim.Ship.Blueprint.Pieces[index].Position;
        // The rig hit point is used only when it is nearer the eye than the piece's center.
        return aim.Rig == null || aim.Rig.Piece != index || (aim.RigPoint - aim.From).sqrMagnitude >= (center - aim.From).sqrMagnitude ? center : aim.RigPoint;
    }

    // How far a point lies outside the piece's standing spar, with the along-spar coordinate
    // clamped to its ends.
    public static float Off(KwRigPiece piece, KwRigSpar spar, Vector3 point)
    {
        Vector3 relative = piece.ToKit(point);
        float along = Mathf.Clamp(spar.Along(relative), 0f, spar.Length);
        // A point inside the spar's radius gives 0.
        return Mathf.Max(0f, (relative - spar.At(along)).magnitude - spar.Radius(along));
    }

    // The edit that removes a rig part, worded by whether the part had fallen.
    public static KwSeaEdit Removal(KwSeaShip ship, int index)
    {
        string what = KwSeaRigWords.What(ship.Blueprint.Pieces[index].Prefab);
        KwRigDamage damage = ship.GetComponent<KwRigDamage>();
        bool fallen = damage != null && damage.Condition != null && damage.Condition.Fallen(index);
        return new KwSeaEdit("rig", ship.Revision, KwSeaRigWords.Removed(what, fallen), new List<KwSeaPart> { KwSeaPart.Remove(index) });
    }
}
