/*
 * Builds hull planking meshes in rows of half a metre of girth, measured around each station's
 * section. Gap fills the band between stations s and s+1 by cutting each section segment's quad
 * into the rows it crosses. It splits openings out of each row piece and turns what remains into a
 * board: an outer face standing proud, an inner face 0.08 inside and strips along its row and end
 * edges. EndCap closes the planking at one station by slicing each row across its thickness. Gap
 * and EndCap tag their polygons through MeshBuilder.Row with the row number and side.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public static class KwStrakes
{
    private const float W = 0.5f; // one plank row is half a metre of girth

    /// <summary>
    /// Margin that keeps a girth lying exactly on a row boundary from opening an empty row.
    /// </summary>
    private const float OnEdge = 0.0001f;

    public static void Gap(MeshBuilder b, KwGirth girth, int s, float side)
    {
        float[] lower = girth.Of(s), upper = girth.Of(s + 1);
        for (int j = 0; j + 1 < lower.Length; j++)
        {
            int lo = Mathf.Max(Mathf.FloorToInt(Mathf.Min(lower[j], upper[j]) / W), girth.Lowest);
            // Rows the segment spans at either station. For example, girths from 0.7 to 1.3 give
            // rows floor(1.4) = 1 through floor(2.5998) = 2, and a top of exactly 1.0 stops at row
            // 1.
            int hi = Mathf.Min(Mathf.FloorToInt((Mathf.Max(lower[j + 1], upper[j + 1]) - OnEdge) / W), girth.Highest);
            for (int k = lo; k <= hi; k++)
            {
                b.Row = new Vector2(k, side);
                List<KwGirthPoint> outline = new List<KwGirthPoint>
                {
                    Corner(girth, s, j, side, k), Corner(girth, s, j + 1, side, k),
                    Corner(girth, s + 1, j + 1, side, k), Corner(girth, s + 1, j, side, k)
                };
                // The quad is clipped to the girth band [k·W, (k+1)·W] before openings are split
                // out, so each board lies in one row.
                foreach (List<KwGirthPoint> piece in KwOpeningSkin.Apart(girth, side, KwClip.Between(outline, p => p.Girth, KwGirthPoint.Lerp, k * W, (k + 1) * W)))
                    Board(b, k, piece);
            }
        }
    }

    public static void EndCap(MeshBuilder b, KwGirth girth, int s, float side)
    {
        float keel = girth.Keel(s), sheer = girth.Sheer(s);
        // Rows from the keel's row up to the last row starting below the sheer, kept within the
        // girth's row limits.
        for (int k = Mathf.Max(Mathf.FloorToInt(keel / W + OnEdge), girth.Lowest); k * W < sheer - OnEdge && k <= girth.Highest; k++)
        {
            float lo = Mathf.Max(k * W, keel), hi = Mathf.Min((k + 1) * W, sheer);
            if (hi - lo < OnEdge) continue;
            b.Row = new Vector2(k, side);
            // Interior section points become slice breaks, so each slice follows the section
            // between lo and hi.
            List<float> marks = Marks(girth.Of(s), lo, hi);
            for (int j = 0; j + 1 < marks.Count; j++)
                EndSlice(b, On(girth, s, marks[j], side, k), On(girth, s, marks[j + 1], side, k), k);
        }
    }

    public static float Proud(float girth, int k)
        => 0.025f * (1f - Mathf.Clamp01((girth - k * W) / W));

    public static float Proud(KwGirthPoint p, int k)
        => p.Keel >= 1f ? 0.025f : Proud(p.Girth, k);

    internal static KwGirthPoint Corner(KwGirth girth, int s, int j, float side, int k)
    {
        Station st = girth.Station(s);
        // Along is measured on side 1 whatever side is built, so both sides share the same along
        // coordinate.
        float along = girth.Along(s, k, KwPlanks.Base(st, j, 1f));
        return new KwGirthPoint(
            KwPlanks.Base(st, j, side), KwPlanks.Normal(st, j, side), girth.Of(s)[j], along,
            j == st.Half.Length - 1 ? 1f : 0f, j == 0 ? 1f : 0f);
    }

    private static void Board(MeshBuilder b, int k, List<KwGirthPoint> piece)
    {
        // Clipping can leave slivers of fewer than three points, which make no face.
        if (piece.Count < 3) return;
        b.Polygon(piece.ConvertAll(p => p.At + p.Out * Proud(p, k)),
            piece.ConvertAll(p => KwUv.Strake(true, p.Along, k, p.Girth - k * W)));
        // The inner face sits 0.08 inside the section, giving the board its thickness.
        b.Polygon(piece.ConvertAll(p => p.At - p.Out * 0.08f),
            piece.ConvertAll(p => KwUv.Strake(false, p.Along, k, p.Girth - k * W)));
        for (int i = 0; i < piece.Count; i++)
        {
            KwGirthPoint p = piece[i], q = piece[(i + 1) % piece.Count];
            // Edges lying on the row's start girth, or along the keel, get a lip; edges along the
            // sheer get a cap. All other edges are left open.
            bool top = Mathf.Abs(p.Girth - k * W) < OnEdge && Mathf.Abs(q.Girth - k * W) < OnEdge;
            bool keel = p.Keel >= 1f && q.Keel >= 1f;
            if (top || keel) Lip(b, p, q, k);
            else if (p.Sheer >= 1f && q.Sheer >= 1f) Cap(b, p, q, k);
        }
    }

    private static void Lip(MeshBuilder b, KwGirthPoint p, KwGirthPoint q, int k)
    {
        b.Polygon(
            new List<Vector3> { p.At - p.Out * 0.08f, p.At + p.Out * Proud(p, k), q.At + q.Out * Proud(q, k), q.At - q.Out * 0.08f },
            new List<Vector2> { KwUv.Lip(p.Along, k, false), KwUv.Lip(p.Along, k, true), KwUv.Lip(q.Along, k, true), KwUv.Lip(q.Along, k, false) });
    }

    private static void Cap(MeshBuilder b, KwGirthPoint p, KwGirthPoint q, int k)
    {
        // Same four corners as Lip, in the reverse order.
        b.Polygon(
            new List<Vector3> { p.At + p.Out * Proud(p, k), p.At - p.Out * 0.08f, q.At - q.Out * 0.08f, q.At + q.Out * Proud(q, k) },
            new List<Vector2> { KwUv.Cap(p.Along, k, true), KwUv.Cap(p.Along, k, false), KwUv.Cap(q.Along, k, false), KwUv.Cap(q.Along, k, true) });
    }

    private static List<float> Marks(float[] round, float lo, float hi)
    {
        const float Tiny = 0.0001f;
        List<float> marks = new List<float> { lo };
        foreach (float g in round)
            if (g > lo + Tiny && g < hi - Tiny) marks.Add(g);
        marks.Add(hi);
        return marks;
    }

    private static KwGirthPoint On(KwGirth girth, int s, float g, float side, int k)
    {
        float[] round = girth.Of(s);
        int i = KwGirth.Segment(round, g);
        float span = round[i + 1] - round[i];
        return KwGirthPoint.Lerp(Corner(girth, s, i, side, k), Corner(girth, s, i + 1, side, k),
            span < 1e-6f ? 0f : Mathf.Clamp01((g - round[i]) / span));
    }

    private static void EndSlice(MeshBuilder b, KwGirthPoint p, KwGirthPoint q, int k)
    {
        b.Polygon(
            new List<Vector3> { p.At + p.Out * Proud(p, k), q.At + q.Out * Proud(q, k), q.At - q.Out * 0.08f, p.At - p.Out * 0.08f },
            new List<Vector2> { KwUv.Strake(true, p.Along, k, p.Girth - k * W), KwUv.Strake(true, q.Along, k, q.Girth - k * W),
                KwUv.Strake(true, q.Along + 0.08f, k, q.Girth - k * W), KwUv.Strake(true, p.Along + 0.08f, k, p.Girth - k * W) });
    }
}
