using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

// What a mast's sails take, fitted so that they are placeable at all: at
// most four squares stacked under the mast's head and one sail along the
// mast.  A mast too short for its sails is raised; sails too tall for the
// mast are cut, and the notes say what changed.
internal static class KwSailFit
{
    private const float Head = 0.45f;
    private const float Foot = 0.15f;
    private const float Gap = 0.02f;
    private const float AlongHead = 0.3f;
    private const float Boom = 0.3f;
    private const float Under = 0.1f;

    // The mast held, or raised to carry the sails, with every sail fitted
    // under it.  Never past 20 m.
    public static KwMastSpec Fit(float asked, IEnumerable<KwSailSpec> sails)
    {
        (List<KwSailSpec> squares, KwSailSpec? along) = Sorted(sails);
        // An asked height over 20 m is taken as 20 before anything is measured.
        float mast = Mathf.Min(asked, 20f);
        float need = Needed(mast, squares.Count, along.HasValue);
        List<string> notes = [];
        // A raise lands on the next half metre.
        if (need > mast + 0.001f)
        {
            // A need of 6.2 m raises the mast to 6.5 m; a need past 20 m still stops at 20, and
            // Stack then cuts the sails.
            mast = Mathf.Min(Mathf.Ceil(need * 2) / 2, 20f);
            notes.Add($"The mast is raised to {mast:0.##} m to carry these sails.");
        }
        // Squares are placed first because the sail along the mast hangs from the lowest square's
        // top.
        List<KwSailSpec> sailed = Stack(mast, squares, along.HasValue, notes);
        if (along.HasValue) sailed.Add(Along(mast, along.Value, sailed, notes));
        return new KwMastSpec(mast, sailed, string.Join(" ", notes));
    }

    // The height one more square could take on the mast; none once four
    // squares stand.
    public static float Room(KwMastSpec mast)
    {
        int squares = mast.Squares;
        if (squares >= 4) return 0;
        float sparred = mast.Mast;
        float standing = 0f;
        for (int n = 0; n < squares; n++) standing += mast.Sails[n].Height;
        // Gaps is counted for squares + 1, so the spars the new square would add are taken off
        // already.
        float room = sparred - Head - Foot - Gaps(sparred, squares + 1) - standing;
        if (squares > 0 && mast.Sails.Count > squares)
        {
            // a sail along the mast keeps its own room under the squares
            float beside = sparred - Head - Gaps(sparred, squares + 1)
                - CourseYardLeast(sparred) - (standing - mast.Sails[0].Height);
            room = Mathf.Min(room, beside);
        }
        return Mathf.Max(0, room);
    }

    // The height a sail along the mast can take: under the lowest square's
    // yard, or under the mast's head when there is no square.
    public static float AlongRoom(KwMastSpec mast)
    {
        float most = mast.Squares > 0
            ? mast.Sails[0].Top - Spar(mast.Mast, 0) - Under
            : mast.Mast - AlongHead;
        // The same 0.3 m kept clear as in Along, so the room shown matches what Along would keep.
        return Mathf.Max(0, most - 0.3f);
    }

    // The thickness a yard spar takes at a tier, from the mast's radius.
    public static float Spar(float mast, int tier)
        => KwSailLayout.RadiusOf(mast) * 0.62f * Mathf.Pow(0.85f, tier);

    private static (List<KwSailSpec>, KwSailSpec?) Sorted(IEnumerable<KwSailSpec> sails)
    {
        List<KwSailSpec> squares = [];
        KwSailSpec? along = null;
        foreach (KwSailSpec sail in sails)
            if (sail.Square && squares.Count < 4) squares.Add(sail);
            else if (!sail.Square && along == null) along = sail;
        return (squares, along);
    }

    // The least mast that carries the sails.
    private static float Needed(float mast, int squares, bool along)
    {
        // With no squares the mast only needs 1.1 m.
        if (squares == 0) return 1.1f;
        float least = 0.6f + squares * 0.5f + Gaps(mast, squares);
        float needed = Head + (squares - 1) * 0.5f + Gaps(mast, squares);
        return along ? Mathf.Max(least, needed + CourseYardLeast(mast)) : least;
    }

    // The spars spent between stacked squares.
    private static float Gaps(float mast, int squares)
    {
        float gaps = 0;
        // Each gap takes the spar of the tier above, the spar below and a 0.02 m gap.
        for (int n = 1; n < squares; n++) gaps += Spar(mast, n) + Gap + Spar(mast, n - 1);
        return gaps;
    }

    // The room a sail along the mast needs under the lowest square.
    private static float CourseYardLeast(float mast)
        => Spar(mast, 0) + Under + 0.3f + 0.5f;

    // The squares, fitted under the head: the first is cut to leave half a
    // metre for each square above it; the rest share what is left.
    private static List<KwSailSpec> Stack(float mast, List<KwSailSpec> squares, bool along,
        List<string> notes)
    {
        int count = squares.Count;
        float[] heights = new float[count];
        if (count == 0) return [];
        float underHead = mast - Head - Foot - Gaps(mast, count);
        // With three squares on a 6 m mast the first may take what is under the head less 1 m, so
        // the two above still get half a metre each.
        heights[0] = Cut(squares[0].Height, underHead - (count - 1) * 0.5f);
        float under = underHead - heights[0];
        // the sail along the mast must keep its room too
        if (along)
            under = Mathf.Min(under, mast - Head - Gaps(mast, count) - CourseYardLeast(mast));
        for (int n = 1; n < count; n++)
        {
            heights[n] = Cut(squares[n].Height, under - (count - 1 - n) * 0.5f);
            under -= heights[n];
        }
        Told(squares, heights, notes);
        return Yards(mast, squares, heights);
    }

    // One note for the lowest square cut, and whether others were cut with it.
    private static void Told(List<KwSailSpec> squares, float[] heights,
        List<string> notes)
    {
        int cut = -1;
        int told = 0;
        for (int n = 0; n < heights.Length; n++)
            if (heights[n] >= squares[n].Height - 0.0005f) continue;
            else
            {
                cut = cut < 0 ? n : cut;
                told++;
            }
        if (cut >= 0)
            notes.Add($"{KwMastSpec.SquareName(cut)} cut to {heights[cut]:0.##} m"
                + $"{(told > 1 ? " and the sails above it with it" : "")}"
                + ": the sails fill the mast up to 0.45 m under its head.");
    }

    // The yards, placed from the head down.
    private static List<KwSailSpec> Yards(float mast,
        List<KwSailSpec> squares, float[] heights)
    {
        KwSailSpec[] adjusted = new KwSailSpec[squares.Count];
        float last = mast - Head;
        // Built from the top square down, so each yard hangs under the spars and sail of the
        // square above it.
        for (int n = squares.Count - 1; n >= 0; n--)
        {
            adjusted[n] = squares[n].Placed(mast, heights[n], last, n);
            if (n > 0) last -= Spar(mast, n) + Gap + heights[n] + Spar(mast, n - 1);
        }
        return [.. adjusted];
    }

    // The sail along the mast: under the lowest square's yard when there is
    // one, else under the head.
    private static KwSailSpec Along(float mast, KwSailSpec sail, List<KwSailSpec> squares,
        List<string> notes)
    {
        float most = squares.Count > 0
            ? squares[0].Top - Spar(mast, 0) - Under
            : mast - AlongHead;
        // 0.3 m is kept under the sail, where its boom clears the deck when there is no square.
        float height = Cut(sail.Height, most - 0.3f);
        if (height < sail.Height - 0.0005f)
            notes.Add($"{(sail.Shape == 1 ? "Triangle" : "Gaff")} sail cut to {height:0.##} m "
                + $"{(squares.Count > 0 ? "to set under the course's yard" : "to keep its boom over the deck")}.");
        return sail.Placed(mast, height, most, 0);
    }

    // A height kept when it fits, else cut down to the centimetre; never
    // under half a metre.
    private static float Cut(float height, float most)
        => height <= most + 0.0005f
            ? Mathf.Max(height, 0.5f)
            : Mathf.Max(Mathf.Floor(most * 100f + 0.001f) / 100f, 0.5f);
}
