namespace Broadside;

using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

// One place where a rail's stretches and its planking can see each other.
public static class KwSeaRailSite
{
    /// <summary>
    /// Only pieces of this prefab are traced as sheer lines; any other prefab is skipped.
    /// </summary>
    private const string Planking = "KW_gen_planking";

    // Memo per looked-up blueprint; the weak table lets an entry go together with its blueprint.
    private static readonly ConditionalWeakTable<KwBlueprint, List<(int planking, float side, Vector3[] line)>> edges = new();

    // The nearest sheer line within reach of a point; null when nothing is near enough.
    public static KwSeaSheer? Sheer(KwBlueprint blueprint, KwKeelLines keels, Vector3 point, float reach)
    {
        KwSeaSheer? best = null;
        // A later line replaces the best only when strictly nearer, so on a tie the earlier piece
        // and the left side (+1) win.
        foreach ((int planking, float side, Vector3[] line) in Edges(blueprint, keels))
        {
            Vector3 on = Nearest(line, point);
            float distance = (on - point).magnitude;
            // Any line farther than reach is dropped, so a zero reach accepts only a point lying
            // on a line.
            if (distance > reach || best.HasValue && distance >= best.Value.Distance)
            {
                continue;
            }
            best = new KwSeaSheer(planking, side, distance, on);
        }
        return best;
    }

    // Every planking piece of the blueprint as the two sheer lines it traces, one per side.
    public static List<(int planking, float side, Vector3[] line)> Edges(KwBlueprint blueprint, KwKeelLines keels)
    {
        // The memo is never cleared, so a blueprint edited in place keeps returning its old lines.
        if (edges.TryGetValue(blueprint, out List <(int, float, Vector3[])> memo))
        {
            return memo;
        }
        List<(int, float, Vector3[])> fresh = new();
        for (int i = 0; i < blueprint.Pieces.Count; i++)
        {
            KwBpPiece piece = blueprint.Pieces[i];
            // A planking piece whose text does not parse as a span gives no lines.
            if (piece.Prefab != Planking || !KwSpan.TryParse(KwSeaPiece.Text(piece), out KwSpan sp))
            {
                continue;
            }
            KwSeatAt at = new KwSeatAt(keels, piece.Position, piece.Rotation * Vector3.forward);
            List<Station> stations = at.Seated(sp).Stations();
            foreach (float side in new[] { 1f, -1f })
            {
                // Each plank yields two entries with the same index, side +1 then -1.
                fresh.Add((i, side, stations.ConvertAll(s => KwSeaApply.OnShip(piece, Top(s, side))).ToArray()));
            }
        }

        edges.Add(blueprint, fresh);
        return fresh;
    }

    // A station's top corner on the given side: the last point of its half-breadth.
    private static Vector3 Top(Station station, float side)
    {
        // Assumes every station has at least one half-breadth point; an empty Half throws.
        Vector2 half = station.Half[station.Half.Length - 1];
        return new Vector3(station.X, side * half.x, half.y);
    }

    // The point of a polyline nearest to point, by projecting onto each segment.
    private static Vector3 Nearest(Vector3[] line, Vector3 point)
    {
        // Starts from the first point, so a one-point line returns that point; an empty line
        // throws.
        Vector3 best = line[0];
        float bestDist = (best - point).sqrMagnitude;
        for (int j = 0; j + 1 < line.Length; j++)
        {
            Vector3 segment = line[j + 1] - line[j];
            // A segment shorter than 1e-3 units is treated as a single point, which avoids
            // dividing by a near-zero length.
            float t = segment.sqrMagnitude > 1e-6f
                ? Mathf.Clamp01(Vector3.Dot(point - line[j], segment) / segment.sqrMagnitude)
                : 0f;
            Vector3 on = line[j] + segment * t;
            float d = (on - point).sqrMagnitude;
            if (d < bestDist)
            {
                best = on;
                bestDist = d;
            }
        }

        return best;
    }

    // The index of the rail that sits over a planking piece, or -1: one standing at the same
    // place along the same axis on the same span, or one whose cut covers the plank.
    public static int Over(KwBlueprint blueprint, int planking)
    {
        KwBpPiece plank = blueprint.Pieces[planking];
        string text = KwSeaPiece.Text(plank);
        string line = Line(text);
        Vector3 axis = plank.Rotation * Vector3.forward;
        for (int i = 0; i < blueprint.Pieces.Count; i++)
        {
            KwBpPiece rail = blueprint.Pieces[i];
            if (!KwRailStretches.IsRail(rail.Prefab))
            {
                continue;
            }
            string railText = KwSeaPiece.Text(rail);
            Vector3 railAxis = rail.Rotation * Vector3.forward;
            // 0.0025 is 0.05 squared, so "same place" means within 5 cm; a dot above 0.999 allows
            // roughly 2.5 degrees between axes.
            bool exact = (rail.Position - plank.Position).sqrMagnitude < 0.0025f && Vector3.Dot(railAxis, axis) > 0.999f;
            // An exact match also needs the same span text; a cut that covers the plank counts on
            // its own.
            if ((exact && Line(railText) == line) || KwRailCut.Covers(rail.Position, railAxis, railText, plank.Position, axis, text))
            {
                // The first matching rail in piece order wins.
                return i;
            }
        }

        return -1;
    }

    // A plank's rail spec: the same span and ends with the given spacing and sides.
    public static string Text(string plankText, float spacing, string sides)
    {
        if (!KwSpan.TryParse(plankText, out KwSpan sp))
        {
            return null;
        }
        // Both NaN fields and the zero are blanked, so only the span, the ends and the rail part
        // carry over.
        return new KwSpan(sp.Family, sp.FrameA, sp.FrameB, sp.Length, sp.End, float.NaN, float.NaN, 0) { Rail = KwRailText.Write(spacing, sides) }.ToString();
    }

    // The span alone: the first five fields of a saved text.
    private static string Line(string saved)
    {
        // Comparing only these fields lets a rail and its plank match even when their later fields
        // differ.
        return string.Join("|", saved.Split('|').Take(5));
    }

    // Which way along a piece the hull runs: +1, or -1 when the local axis points backward.
    public static float Runs(KwBpPiece piece)
    {
        Vector3 world = piece.Rotation * Vector3.forward;
        // A local axis lying flat on z counts as running forward.
        return world.z >= 0f ? 1f : -1f;
    }

    // The letter for a side.
    public static string Letter(float side)
    {
        // Positive is "l"; zero and negative are "r".
        return side > 0f ? "l" : "r";
    }
}
