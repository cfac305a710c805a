using HarmonyLib;
using UnityEngine;

namespace Broadside;

// What aiming at part of a damaged rig asks of the ship: a fallen piece is put back once it is paid for,
// and a mark on a standing piece is mended.
internal static class KwRigMendAsk
{
    // The piece aimed at, found by its tag or, for the rudder, by its hit frame: put back when it has fallen,
    // otherwise mended where it was aimed at.
    public static bool Part(KwRigDamage damage, Collider aimed, Player me)
    {
        KwShipHitPart tag = aimed.GetComponentInParent<KwShipHitPart>();
        KwRigPiece piece = damage.Parts.Get(tag != null ? tag.Piece : Rudder(damage, aimed));
        if (piece == null) return false;

        // A fallen piece is raised whatever part was aimed at, never mended.
        if (damage.Condition.Fallen(piece.Index)) return Raise(damage, piece, me);
        var what = What(piece, tag);
        return Mend(damage, piece.Index, what.part, what.kind);
    }

    // Which kind of mark a tap mends, and on which part: a cap its chips, a rudder its chunk, a sail its hole
    // in the tagged part, any other spar its notch in the tagged yard part, or in every part.
    static (char kind, int part) What(KwRigPiece piece, KwShipHitPart tag)
    {
        // A part of -1 means every part of the piece.
        if (piece.Kind == "cap") return ('c', -1);
        if (piece.Kind == "rudder") return ('r', -1);
        if (tag != null && tag.Kind == "sail") return ('h', tag.Part);
        return ('n', tag != null && tag.Kind == "yard" ? tag.Part : -1);
    }

    // The rudder piece whose place matches the parent of the aimed collider's hit frame, or -1.
    static int Rudder(KwRigDamage damage, Collider aimed)
    {
        Transform frame = KwRigHitFrame.Of(aimed);
        foreach (KwRigPiece piece in damage.Parts.Pieces)
            if (frame != null && piece.Kind == "rudder" && (piece.Piece.Position - frame.parent.localPosition).sqrMagnitude < 0.01f)
                return piece.Index;
        return -1;
    }

    // Put back a fallen piece whose foot is within a step of the point aimed at on the deck, measured across
    // the ship's own room.
    public static bool Deck(KwRigDamage damage, Vector3 point, Player me)
    {
        // Only x and z are compared, so the deck's height against the foot does not matter.
        Vector3 local = damage.Frame.InverseTransformPoint(point);
        foreach (KwRigPiece piece in damage.Parts.Pieces)
        {
            Vector3 datum = piece.ToShip(piece.Main.A);
            if (!damage.Condition.Fallen(piece.Index)) continue;
            if (new Vector2(local.x - datum.x, local.z - datum.z).magnitude >= KwRigDamageMend.Step) continue;
            // The first fallen piece in list order that is within a step is the one raised.
            return Raise(damage, piece, me);
        }
        return false;
    }

    // Ask the ship to mend a mark on a piece, if there is one. True only once the ask is sent. The part and
    // the kind name the mark: 'h' a hole through one part, `part < 0` every part, 'n' a notch in a spar,
    // 'c' a chip, 'r' the rudder's blade.
    public static bool Mend(KwRigDamage damage, int piece, int part, char type)
    {
        // Nothing is sent unless a matching mark exists locally.
        if (!damage.Marks.Exists(m => KwRigDamage.Mends(m, piece, type, part))) return false;

        ZPackage write = new ZPackage();
        // The piece, the part and the type as an int must be read back in this order.
        write.Write(piece);
        write.Write(part);
        write.Write((int)type);
        damage.GetComponent<ZNetView>()?.InvokeRPC("KW_RigMend", write);
        return true;
    }

    // A fallen piece is put back only when the player has what it costs; otherwise they are told what is
    // missing and nothing is asked.
    public static bool Raise(KwRigDamage damage, KwRigPiece piece, Player me)
    {
        // A null means the player has everything it costs.
        string missing = KwBpCost.Missing(me, piece.Cost);
        if (missing != null)
        {
            me.Message(MessageHud.MessageType.Center, piece.Called + " needs " + missing + " to put back");
            return false;
        }
        // Nothing is taken from the player here.
        damage.GetComponent<ZNetView>()?.InvokeRPC("KW_RigRaise", piece.Index);
        return true;
    }
}
