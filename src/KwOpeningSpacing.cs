using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The opening tools' shared memory of the spacing the player has been keeping, by tool: where their last
/// cuts stood, so the next one is pitched to the gap between them.</summary>
public static class KwOpeningSpacing
{
    /// <summary>How near together two pitched openings may sit.</summary>
    public const float Closest = .5f;

    /// <summary>How far apart two pitched openings may sit and still count as one spread.</summary>
    public const float Furthest = 8f;

    /// <summary>
    /// Static, so the memory lasts across clicks and lines until Forget.
    /// </summary>
    private static readonly Dictionary<string, List<Vector3>> placed = new();

    /// <summary>Remembers the middles just cut with a tool, keeping the last two.</summary>
    public static void Placed(string tool, IEnumerable<Vector3> middles)
    {
        if (!placed.TryGetValue(tool, out var last)) placed[tool] = last = new List<Vector3>();
        last.AddRange(middles);
        // Only the two most recent middles are kept; a cut of three keeps its last two.
        if (last.Count > 2) last.RemoveRange(0, last.Count - 2);
    }

    /// <summary>The gap between the last two cuts when both still stand on the line, else the gap between the nearest
    /// opening and its neighbour, else the fallback.</summary>
    public static float Of(string tool, KwOpeningLine line, System.Func<KwLineOpening, Vector3> middle, KwLineOpening nearest, float fallback)
    {
        // The gap between the two most recent cuts among the openings still there.
        if (placed.TryGetValue(tool, out var last) && last.Count == 2)
        {
            // A remembered middle matches an opening within 5 cm, since 0.05 squared is 0.0025.
            var a = line.Openings.Find(o => (middle(o) - last[0]).sqrMagnitude < .0025f);
            var b = line.Openings.Find(o => (middle(o) - last[1]).sqrMagnitude < .0025f);
            // Both cuts must still be there, be different openings and sit between 0.5 and 8 m
            // apart; else the nearest pair is tried.
            if (a != null && b != null && !ReferenceEquals(a, b) && Spaced(Mathf.Abs(a.U - b.U))) return Mathf.Abs(a.U - b.U);
        }
        // Otherwise the gap between the nearest opening and its own nearest neighbour.
        var neighbour = nearest != null ? Neighbour(line, nearest) : null;
        // Without a nearest opening, a neighbour, or a gap in range, the fallback is used.
        return neighbour != null && Spaced(Mathf.Abs(neighbour.U - nearest.U)) ? Mathf.Abs(neighbour.U - nearest.U) : fallback;
    }

    /// <summary>The one nearest the given one, along the same line.</summary>
    private static KwLineOpening Neighbour(KwOpeningLine line, KwLineOpening of)
    {
        KwLineOpening best = null;
        foreach (var lo in line.Openings)
        {
            if (ReferenceEquals(lo, of)) continue;
            if (best == null || Mathf.Abs(lo.U - of.U) < Mathf.Abs(best.U - of.U)) best = lo;
        }
        return best;
    }

    /// <summary>Noticeably apart, but not so far apart that they would not belong to one spread.</summary>
    private static bool Spaced(float gap) => gap >= Closest && gap <= Furthest;

    /// <summary>Drops every remembered cut.</summary>
    public static void Forget() => placed.Clear();
}
