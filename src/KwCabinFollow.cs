using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The roof-lift follow of the edit chain: what stands over a changed hull is measured where it is
/// and moved with it. The part each plan changed is matched by the piece it names.
/// </summary>
public static class KwCabinFollow
{
    /// <summary>Plans what stands over the changed hull and writes it into the follow set.</summary>
    public static void Plan(List<KwEditPlan> plans,
        List<string> changed, KwEditFollow follow)
    {
        // Cleared first so that no move from an earlier planning survives. With no plans, the set
        // stays empty.
        follow.Clear();
        // Only the first plan's piece locates the stack to measure.
        var piece = plans.Count > 0 ? plans[0].Target.Piece : null;
        if (piece == null) return;
        var near = KwStackPart.Near(piece.transform.position);
        var lift = KwCabinLift.Edit(near, Planned(plans, near), changed);
        foreach (var move in lift.Moves) Place(move, plans, follow);
        follow.Note = KwStackWords.Note(lift);
        follow.Told = KwStackWords.Told(lift);
    }

    private static Dictionary<KwStackPart, KwCabinSpec> Planned(
        List<KwEditPlan> plans, List<KwStackPart> parts)
    {
        var planned = new Dictionary<KwStackPart, KwCabinSpec>();
        foreach (var plan in plans)
        {
            // Matched by piece reference. A plan whose piece is not among the near parts, or is
            // not a cabin, is left out.
            var part = parts.Find(p => p.Piece == plan.Target.Piece);
            // A later plan for the same part replaces an earlier one.
            if (part?.Cabin != null && KwCabinSpec.TryParse(plan.Text, out var spec)) planned[part] = spec;
        }
        return planned;
    }

    private static void Place(KwStackMove move, List<KwEditPlan> plans, KwEditFollow follow)
    {
        var piece = move.Part.Piece;
        // Pieces gone or without a valid network view are skipped, since the ZDO is read below.
        if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid()) return;
        // A piece this edit already plans keeps its plan, taking the move's text and shift.
        var found = plans.FindIndex(plan => plan.Target.Piece == piece);
        if (found >= 0)
        {
            var mine = plans[found];
            // Replacing the plan in place keeps one plan per piece. A move with no text falls back
            // to the target's saved text.
            plans[found] = new KwEditPlan(mine.Target, move.Text ?? mine.Target.Saved, mine.Tier,
                move.Shift, move.Taken);
            return;
        }
        // The tier is read from the piece's own ZDO. The values start empty.
        var target = new KwEditTarget(piece, move.Part.Text, KwBiomeTiers.Of(piece.m_nview.GetZDO()),
            new KwPartValues());
        follow.Moved.Add(new KwEditPlan(target, move.Text ?? move.Part.Text, null, move.Shift, move.Taken)
            { Follows = true, Tool = KwEditPlan.ToolOf(move.Part.Prefab) });
    }
}

/// <summary>
/// The words the lift is spoken in: the cabins it carried, and what went with them or was taken
/// away.
/// </summary>
public static class KwStackWords
{
    /// <summary>The note naming the carriages a hull's change took along.</summary>
    public static string Note(KwCabinLift lift)
    {
        var words = new List<string>();
        if (lift.Carried.Count > 0) words.Add(Carried(lift));
        // Non-cabin moves only. Carried cabins are told by Carried, and cabins taken away are told
        // separately below.
        var placed = lift.Moves.FindAll(m => m.Part.Cabin == null);
        var staying = placed.FindAll(m => !m.Taken);
        var taken = placed.FindAll(m => m.Taken);
        if (staying.Count > 0) words.Add($"What stands on the roofs goes with them: {Count(staying)}.");
        var dropped = lift.Moves.FindAll(m => m.Part.Cabin != null && m.Taken);
        if (dropped.Count > 0) words.Add($"{Many(dropped.Count, "cabin")} on it no longer fit" +
            $"{(dropped.Count == 1 ? "s" : "")} there: taken away with what stands on it.");
        if (taken.Count > 0) words.Add($"Taken away, no longer on its roof: {Count(taken)}.");
        return string.Join(" ", words);
    }

    /// <summary>The report's line: what went with the hull and what was taken away.</summary>
    public static string Told(KwCabinLift lift)
    {
        var with = lift.Moves.FindAll(m => !m.Taken);
        var taken = lift.Moves.FindAll(m => m.Taken);
        var a = with.Count > 0 ? $"With it: {Count(with)}" : "";
        var b = taken.Count > 0 ? $"taken away: {Count(taken)}" : "";
        if (a.Length > 0 && b.Length > 0) return a + "; " + b;
        // Only taken parts leads the line, so its first letter is raised, as in "Taken away: 2
        // ladders".
        return a.Length > 0 ? a : b.Length > 0 ? char.ToUpperInvariant(b[0]) + b[1..] : "";
    }

    private static string Carried(KwCabinLift lift)
    {
        var part = lift.Carried[0];
        // The rise is read from the first carried cabin. Every carried part must have an entry in
        // Now.
        var rise = lift.Now[part].Top - part.At.Top;
        var even = lift.Carried.TrueForAll(c => Mathf.Abs(lift.Now[c].Top - c.At.Top - rise) < 0.005f);
        // A height is named only when all cabins rose alike within 5 mm and the rise is at least 5
        // mm. For example, 0.3 gives " up 0.3 m".
        var header = even && Mathf.Abs(rise) >= 0.005f
            ? $" {(rise > 0 ? "up" : "down")} {Mathf.Abs(rise):0.##} m" : "";
        var cabins = lift.Carried.Count == 1
            ? "The cabin on its roof moves" : $"{lift.Carried.Count} cabins on its roof move";
        var refitted = lift.Refitted.Count;
        var refit = refitted == 0 ? ""
            : lift.Carried.Count == 1 ? ", its walls moved to fit the new roof"
            : $", {refitted} with walls moved to fit the new roofs";
        // What each carried cabin gained in its new place.
        var above = new List<string>();
        foreach (var cabin in lift.Carried)
        {
            above.AddRange(Fitted(cabin.Cabin, lift.Now[cabin].Spec));
        }
        return $"{cabins}{header} with it{refit}." +
               (above.Count > 0 ? " Above: " + string.Join(" ", above) : "");
    }

    // What a cabin ends with that it did not start with, each once.
    private static List<string> Fitted(KwCabinSpec was, KwCabinSpec now)
    {
        var gained = new List<string>();
        foreach (var word in now.Fitted)
            if (!gained.Contains(word) && !System.Linq.Enumerable.Contains(was.Fitted, word))
                gained.Add(word);
        return gained;
    }

    private static string Count(List<KwStackMove> moves)
    {
        var kinds = new Dictionary<string, int>();
        foreach (var move in moves)
        {
            var kind = Kind(move.Part);
            kinds[kind] = kinds.TryGetValue(kind, out var n) ? n + 1 : 1;
        }
        var words = new List<string>();
        foreach (var pair in kinds) words.Add(Many(pair.Value, pair.Key));
        return string.Join(", ", words);
    }

    /// <summary>
    /// The checks run in order, so a cabin that also has a roof rail counts as a cabin.
    /// </summary>
    private static string Kind(KwStackPart part) =>
        part.Cabin != null ? "cabin" : part.RoofRail != null ? "roof railing"
        : part.IsLadder ? "ladder" : part.Prefab == "KW_gen_sail" ? "mast" : "piece";

    /// <summary>
    /// The plural only adds "s".
    /// </summary>
    private static string Many(int count, string kind) => count == 1 ? $"1 {kind}" : $"{count} {kind}s";
}
