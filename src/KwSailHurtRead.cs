using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// How badly one sail is hurt, read off the breaks, notches and holes its mast has recorded.
internal static class KwSailHurtRead
{
    /// <summary>
    /// How far a recorded mark may lie from a fitting and still take it, added to the mark's own
    /// reach; also the floor for a gaff length so its break share never divides by zero.
    /// </summary>
    public const float Reach = 0.1f;
    /// <summary>
    /// A notch shallower than this never breaks a fitting, however close it lies.
    /// </summary>
    public const float Least = 0.12f;

    public static KwSailHurt Of(KwRigCondition c, KwRigPiece mast, int i)
    {
        KwSailLayout s = mast.Sails[i];
        KwSailHurt hurt = new KwSailHurt();

        if (s.Square)
        {
            Square(c, mast.Index, i, s, hurt);
        }
        else
        {
            Along(c, mast.Index, i, s, hurt);
        }

        hurt.Holed = Holed(c.Holes(mast.Index, i), s.Spec.Area);
        hurt.Droop = s.Square ? SquareDroop(hurt.Lashings) : AlongDroop(hurt);
        return hurt;
    }

    // A broken yard lets go of every lashing on the far side of the break from the mast.
    private static void Square(KwRigCondition c, int piece, int i, KwSailLayout s, KwSailHurt hurt)
    {
        float? broken = c.BrokenAt(piece, i);
        KwRigSpar yard = KwRigPiece.Yard(s, i);

        hurt.YardBreak = broken ?? -1f;
        // A break short of the yard's middle frees the lashings on the low side, one at or past it
        // those on the high side.
        hurt.YardSide = broken.HasValue && broken.Value < yard.Length / 2f ? -1 : 1;
        hurt.Lashings = Broken(KwRigPiece.Lashings(s), c.Notches(piece, i), broken, hurt.YardSide);
    }

    private static void Along(KwRigCondition c, int piece, int i, KwSailLayout s, KwSailHurt hurt)
    {
        // Booms and gaffs are recorded against the mast under their own indices, the sail's index
        // offset by 100 and 200.
        float? boom = c.BrokenAt(piece, 100 + i);
        float? gaff = c.BrokenAt(piece, 200 + i);

        // Mast hoops are read off the mast's own notches, recorded under -1, and no spar break
        // ever frees them.
        hurt.Hoops = Broken(KwRigPiece.Hoops(s), c.Notches(piece, -1), null, 0);
        hurt.Lacing = Broken(KwRigPiece.Lacing(s), c.Notches(piece, 100 + i), boom, 1);
        hurt.BoomBreak = boom ?? -1f;

        // The gaff's break is kept as a share of its length.
        if (gaff.HasValue && s.Spec.Shape == 2)
        {
            hurt.GaffBreak = Mathf.Clamp01(gaff.Value / Mathf.Max(KwRigPiece.GaffOf(s, i, 1f).Length, Reach));
        }
    }

    private static bool[] Broken(List<float> at, List<KwRigMark> cuts, float? through, int side)
    {
        bool[] gone = new bool[at.Count];

        for (int i = 0; i < at.Count; i++)
        {
            // A fitting goes either to a nearby cut or by lying on the given side of the break:
            // side times its offset from the break is positive only there.
            gone[i] = Near(at[i], cuts) || through.HasValue && side * (at[i] - through.Value) > 0f;
        }

        return gone;
    }

    // A cut deep enough, close enough to the fitting, takes it.
    private static bool Near(float s, List<KwRigMark> cuts)
    {
        return cuts.Exists(n => n.C >= Least && Mathf.Abs(s - n.A) < n.D + Reach);
    }

    // Each run of lost lashings counts by its share of the yard; a run reaching either end counts whole,
    // one between standing lashings half.
    private static float SquareDroop(bool[] gone)
    {
        float droop = 0f;
        int n = gone.Length;
        int i = 0;

        while (i < n)
        {
            if (!gone[i])
            {
                i++;
                continue;
            }

            int start = i;

            while (i < n && gone[i])
            {
                i++;
            }

            // Example: ten lashings with a run of two in the middle add 2/10 × 0.5 = 0.1; the same
            // run at one end adds 0.2.
            droop += (float)(i - start) / n * (start == 0 || i == n ? 1f : 0.5f);
        }

        return Mathf.Clamp01(droop);
    }

    private static float AlongDroop(KwSailHurt hurt)
    {
        // A broken gaff weighs more the nearer the mast it breaks: a break at a quarter of its
        // length adds 0.6 × 0.75 = 0.45.
        return Mathf.Clamp01(0.5f * Share(hurt.Hoops) + 0.3f * Share(hurt.Lacing)
            + (hurt.GaffBreak >= 0f ? 0.6f * (1f - hurt.GaffBreak) : 0f)
            + (hurt.BoomBreak >= 0f ? 0.25f : 0f));
    }

    private static float Share(bool[] gone)
    {
        int count = 0;

        foreach (bool g in gone)
        {
            count += g ? 1 : 0;
        }

        // No fittings counts as none lost, not a division by zero.
        return gone.Length == 0 ? 0f : (float)count / gone.Length;
    }

    // The share of the sail's area shot away, never more than nine tenths.
    private static float Holed(List<KwRigMark> holes, float area)
    {
        float open = 0f;

        foreach (KwRigMark hole in holes)
        {
            open += Mathf.PI * hole.C * hole.C;
        }

        // Areas under half a square metre are taken as half, so a tiny sail cannot read wildly
        // holed.
        return Mathf.Min(0.9f, open / Mathf.Max(area, 0.5f));
    }
}
