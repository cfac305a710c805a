using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>Where the points of a fore-and-aft sail's render go when its hoops, lacing or gaff break.</summary>
internal static class KwSailDroopAlong
{
    /// The angle the cloth swings through past a break.
    private const float hang = 1.134464f;
    /// How far the cloth sags between two fastenings still there, as a fraction of the gap between them.
    private const float sag = 0.3f;

    /// The sag from gone hoops and lacing, plus the swing of the part past a gaff's break.
    public static Vector3 Move(KwSailLayout s, KwSailHurt hurt, Vector3 kit, float shown)
    {
        float along = Mathf.Max(0f, -kit.x);
        float above = Mathf.Max(shown, 0.2f);
        // Nought at the mast, one at the sail's full width.
        float into = Mathf.Clamp01(along / Mathf.Max(s.Width, 0.1f));
        // The hoops' sag is strongest at the luff and gone by the far edge.
        float drop = Run(Hoops(s), hurt.Hoops, kit.z, 0f, above) * Mathf.Pow(1f - into, 2f);
        // With the boom broken the lacing run is open at the far end, so the sag grows past the
        // last lacing still there.
        float pull = Run(Lacing(s), hurt.Lacing, along, 0f, hurt.BoomBreak >= 0f ? float.NaN : s.Width) * Mathf.Pow(1f - Mathf.Clamp01(kit.z / above), 2f);
        Vector3 move = new Vector3(-drop, 0f, -sag * drop - pull);
        // A gaff break is a fraction of the width; points before it are not swung.
        if (hurt.GaffBreak < 0f || into <= hurt.GaffBreak) return move;
        float after = (into - hurt.GaffBreak) * s.Width;
        float up = Mathf.Clamp01(kit.z / above);
        // The swing is scaled by height, so the foot stays and the head falls most.
        return move + new Vector3(after * (1f - Mathf.Cos(hang)), 0f, -after * Mathf.Sin(hang)) * up;
    }

    /// Where each hoop sits up the luff, in kit space.
    private static List<float> Hoops(KwSailLayout s)
    {
        return KwRigPiece.Hoops(s).ConvertAll(at => at - 0.1f - s.ClothOrigin.z);
    }

    /// Where each boom lacing sits along the boom, in kit space: out past the mast plus the boom's radius.
    private static List<float> Lacing(KwSailLayout s)
    {
        return KwRigPiece.Lacing(s).ConvertAll(at => at + s.Radius + s.ClothOrigin.x);
    }

    /// How far a point at this position sags: along a sine between the nearest fastenings still there when one between them is gone, or growing past the last one when the run is open at that end.
    private static float Run(List<float> at, bool[] gone, float x, float low, float high)
    {
        // NaN as the upper bound means open at that end; a non-NaN bound is narrowed to the
        // nearest fastening still there.
        float before = low, after = high;
        for (int i = 0; i < at.Count && i < gone.Length; i++)
        {
            if (gone[i]) continue;
            if (at[i] <= x) before = Mathf.Max(before, at[i]);
            else if (float.IsNaN(after) || at[i] < after) after = at[i];
        }
        // Nothing gone between the neighbours still there means no sag, even if one gone lies
        // elsewhere.
        if (!Broken(at, gone, before, after)) return 0f;
        if (float.IsNaN(after)) return Mathf.Max(0f, x - before) * Mathf.Sin(hang);
        float span = Mathf.Max(after - before, 0.01f);
        return sag * span * Mathf.Sin(Mathf.PI * Mathf.Clamp01((x - before) / span));
    }

    /// Whether any of the ones gone lies between the nearest still there on either side.
    private static bool Broken(List<float> at, bool[] gone, float before, float after)
    {
        for (int i = 0; i < at.Count && i < gone.Length; i++)
            if (gone[i] && at[i] > before && (float.IsNaN(after) || at[i] < after)) return true;
        return false;
    }
}
