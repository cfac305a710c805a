using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// where a hull gets cut into separate tanks: at the ends of each plank run, and evenly where a run would still be
// longer than Longest; a cut goes in only at a seam that stands walled, and tanks left too short are merged back
public static class KwBulkheads
{
    public const float Longest = 4f;    // the longest run a tank keeps: past this it is cut evenly
    public const float Shortest = 1.2f; // a tank shorter than this is merged into its neighbour
    public const float LowestWall = 0.3f; // the least wall height above a seam's floor for a cut to close anything off
    public const float Near = 0.3f;      // how close a cut has to lie to a seam

    public static int[] Starts(KwBlueprint blueprint, List<KwHullSlice> slices, float top)
    {
        List<int> cuts = new();
        // No slices gives two zero starts: one empty tank.
        if (slices.Count == 0) return new int[2];
        if (blueprint != null) foreach (float end in Ends(blueprint))
            Cut(cuts, slices, Nearest(slices, end, 1, slices.Count - 1), end, top);
        // Split runs after the run-end cuts so it only divides runs that are still too long.
        Split(cuts, slices, top);           // first so the runs it makes are then joined
        // Merging last lets short tanks from either pass be joined.
        Merge(cuts, slices);
        List<int> starts = new() { 0 }; starts.AddRange(cuts); starts.Add(slices.Count);
        return starts.ToArray();
    }

    // a seam's place along the hull: the start of slice b, or the end of the last slice past it
    public static float Edge(List<KwHullSlice> slices, int b)
    {
        // b equal to the count gives the stern end of the last slice.
        return b < slices.Count ? slices[b].Z - slices[b].Length / 2 : slices[b - 1].Z + slices[b - 1].Length / 2;
    }

    // where every plank run along the hull starts and ends
    private static List<float> Ends(KwBlueprint blueprint)
    {
        List<float> z = new();
        foreach ((KwBpPiece piece, string path, KwSpan span) in KwBpHull.Parts(blueprint))
        {
            if (path != "planking") continue;
            float facing = (piece.Rotation * Vector3.forward).z;
            z.Add(piece.Position.z);
            // The far end follows the plank's facing, so a plank laid backwards still gives its
            // true end.
            z.Add(piece.Position.z + facing * span.Length);
        }
        return z;
    }

    // adds a cut at seam b if it lies at z and stands walled
    private static void Cut(List<int> cuts, List<KwHullSlice> slices, int b, float z, float top)
    {
        // A cut more than Near from its seam, a repeat or an unwalled seam is ignored.
        if (b <= 0 || b >= slices.Count || Mathf.Abs(Edge(slices, b) - z) > Near || cuts.Contains(b) || !Walled(slices, b, top)) return;
        cuts.Add(b);
        // Kept sorted so the tank starts are in order along the hull.
        cuts.Sort();
    }

    private static int Nearest(List<KwHullSlice> slices, float z, int from, int to)
    {
        int best = -1;
        float off = float.MaxValue;
        for (int k = from; k <= to && k < slices.Count; k++)
        {
            float d = Mathf.Abs(Edge(slices, k) - z);
            // Ties keep the earlier seam.
            if (d >= off) continue;
            off = d; best = k;
        }
        // Returns -1 for an empty range, which Cut rejects.
        return best;
    }

    private static bool Walled(List<KwHullSlice> slices, int b, float top)
    {
        // Uses the higher of the two floors, so the shallower side decides the wall.
        return top - Mathf.Max(Bottom(slices[b - 1].Shape), Bottom(slices[b].Shape)) >= LowestWall;
    }

    private static float Bottom(Vector2[] shape)
    {
        float low = float.MaxValue;
        foreach (var p in shape) low = Mathf.Min(low, p.y);
        return low;
    }

    // runs still longer than Longest are cut evenly, each cut at the nearest walled seam
    private static void Split(List<int> cuts, List<KwHullSlice> slices, float top)
    {
        List<int> from = new() { 0 }; from.AddRange(cuts); from.Add(slices.Count);
        for (int k = 0; k + 1 < from.Count; k++)
        {
            float start = Edge(slices, from[k]), span = Edge(slices, from[k + 1]) - start;
            // The small subtraction stops a run of exactly Longest, e.g. 8.0 m, rounding up to
            // three sections; it gives two.
            int sections = Mathf.CeilToInt(span / Longest - 0.001f);
            for (int s = 1; s < sections; s++)
            {
                // For a 9 m run: three sections, target cuts at 3 m and 6 m from its start.
                float z = start + span * s / sections;
                // Searched only between this run's own cuts so it can't land on one of them.
                Cut(cuts, slices, Nearest(slices, z, from[k] + 1, from[k + 1] - 1), z, top);
            }
        }
    }

    // cuts that leave a tank shorter than Shortest are taken out again, starting over after each
    private static void Merge(List<int> cuts, List<KwHullSlice> slices)
    {
        // k equal to the count checks the last tank, up to the stern.
        for (int k = 0, prev = 0; k <= cuts.Count && cuts.Count > 0;)
        {
            int next = k < cuts.Count ? cuts[k] : slices.Count;
            if (Edge(slices, next) - Edge(slices, prev) >= Shortest) { prev = next; k++; continue; }
            // The last tank removes the cut before it; any other short tank removes its own
            // closing cut.
            cuts.RemoveAt(k < cuts.Count ? k : k - 1);
            // Starts over because removing a cut changes the tank lengths before it.
            k = 0; prev = 0;
        }
    }
}
