using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// The rope fittings of a hurt sail, worn where they broke: the lashings along a square sail's yard, the
// lacing along a boom, and the notched boom and gaff themselves.
public static class KwSailDamageRings
{
    // A square sail that is down counts as changed even with no lashing lost.
    public static void Lashings(KwSailDamageCloth cloth, KwRigPiece piece, KwRigCondition condition)
    {
        bool any = false;
        MeshBuilder b = new MeshBuilder(Vector3.zero);

        for (int i = 0; i < piece.Sails.Count; i++)
        {
            KwSailLayout s = piece.Sails[i];

            // A lowered square sail draws no lashings and still forces a new mesh, so the hoisted
            // set is not left showing.
            if (s.Square && condition.SailDown(piece.Index, i))
            {
                any = true;
            }
            else if (s.Square)
            {
                bool[] gone = condition.Sail(piece.Index, i).Lashings;

                any |= System.Array.IndexOf(gone, true) >= 0;
                Bind(b, s, gone);
            }
        }

        // With nothing changed, a null mesh is worn.
        Mesh mesh = any ? b.ToMesh("KW_gen_sail_lashings_hurt") : null;

        cloth.Wear(cloth.transform.Find(KwSailDress.LashingsName), mesh);
    }

    // The lashings along one yard: a ring where each still stands, nothing where each is gone.
    public static void Bind(MeshBuilder b, KwSailLayout s, bool[] gone)
    {
        // One lashing about every 0.45 m, never fewer than three: an 8 m yard gets 18.
        int n = Mathf.Max(3, Mathf.RoundToInt(s.Width / 0.45f));

        for (int i = 0; i < n; i++)
        {
            // The gone array may be shorter than the count drawn; lashings past its end stand.
            if (i < gone.Length && gone[i])
            {
                continue;
            }

            // Lashings sit at the centres of equal slots across the width.
            float y = -s.Width / 2f + (i + 0.5f) * s.Width / n;
            Vector3 at = new Vector3(s.YardX, y, s.At - s.Spar * 0.35f);

            KwRound.Ring(b, at, Vector3.up, s.Spar + 0.035f, 0.013f, 8, 4);
        }
    }

    // The lacing of a sail set along the ship worn, its boom notched and broken where recorded, and a
    // gaff sail's gaff as well.
    public static void Along(KwSailDamageCloth cloth, KwRigPiece piece, int i, KwSailHurt hurt,
        KwRigCondition condition)
    {
        KwSailLayout s = piece.Sails[i];
        Transform boom = cloth.transform.Find("boom" + i);
        bool lacingAny = System.Array.IndexOf(hurt.Lacing, true) >= 0;
        Mesh lacing = lacingAny ? Lace(s, hurt.Lacing) : null;

        cloth.Wear(boom?.Find("lacing"), lacing);

        List<KwRigMark> notches = condition.Notches(piece.Index, 100 + i);
        KwRigSpar spar = KwRigPiece.BoomOf(s, i);
        // An unbroken boom is notched along its whole length.
        float breakAt = hurt.BoomBreak >= 0f ? hurt.BoomBreak : spar.Length;
        // Each spar gets its own seed offset, so neighbouring booms and gaffs do not notch alike.
        Mesh mesh = notches.Count == 0 ? null
            : KwRigDamageSpar.Notched(spar, notches, 0f, breakAt, false, hurt.BoomBreak >= 0f, i + 31);

        cloth.Wear(boom, mesh);

        if (s.Spec.Shape == 2)
        {
            Gaff(cloth, piece, i, hurt, condition.Notches(piece.Index, 200 + i));
        }
    }

    // A ring around the boom at each lacing hole that still holds, every half metre along it.
    private static Mesh Lace(KwSailLayout s, bool[] gone)
    {
        MeshBuilder b = new MeshBuilder(Vector3.zero);
        int j = 0;

        // The first hole sits 0.45 m from the mast, then one each half metre until the width is
        // passed; the j-th hole matches the j-th lacing entry.
        for (float x = -0.45f; x > -s.Width; x -= 0.5f)
        {
            if (j >= gone.Length || !gone[j])
            {
                Vector3 end = new Vector3(x, 0f, s.At + s.Spar * 0.35f);

                KwRound.Ring(b, end, Vector3.right, s.Spar + 0.03f, 0.013f, 8, 4);
            }

            j++;
        }

        return b.ToMesh("KW_gen_sail_lacing_hurt");
    }

    // A gaff notched and broken where recorded. Its marks are taken as shares of its own length.
    private static void Gaff(KwSailDamageCloth cloth, KwRigPiece piece, int i, KwSailHurt hurt,
        List<KwRigMark> notches)
    {
        KwSailLayout s = piece.Sails[i];
        // Same 0.1 floor as the reader, so marks scale against the same length the break share
        // used.
        float length = Mathf.Max(KwRigPiece.GaffOf(s, i, 1f).Length, 0.1f);
        Transform gaff = cloth.transform.Find("gaff" + i);

        if (notches.Count == 0 && hurt.GaffBreak < 0f)
        {
            cloth.Wear(gaff, null);
            return;
        }

        // A unit-long spar; the marks are scaled to shares to match.
        KwRigSpar spar = new KwRigSpar(200 + i, Vector3.zero, new Vector3(1f, 0f, 0f),
            s.Spar * 0.9f, s.Spar * 0.6f, 0f, 8);
        List<KwRigMark> scaled = notches.ConvertAll(n => n.With(n.A / length, n.B, n.C, n.D / length));
        // The break is already a share, so an unbroken gaff runs to 1.
        float breakAt = hurt.GaffBreak >= 0f ? hurt.GaffBreak : 1f;

        cloth.Wear(gaff, KwRigDamageSpar.Notched(spar, scaled, 0f, breakAt, false,
            hurt.GaffBreak >= 0f, i + 57));
    }
}
