using System.Collections.Generic;

namespace Broadside;

/// <summary>Round the cut a plan made: what was cut or changed or filled in, what was asked for that it could not say, and what lies below the waterline.</summary>
public static class KwOpeningNotes
{
    /// <summary>The line the tool says about a plan: the lead and the plan's own notes, what was refused or skipped and why,
    /// a summary when several were done, and what lies below the waterline.</summary>
    public static string Of(KwOpeningPlan plan, KwOpeningWorld world, string lead, string one = "opening", string many = "openings")
    {
        var bits = new List<string>();
        // An empty lead adds nothing, so no stray leading space.
        if (lead.Length > 0) bits.Add(lead);
        bits.AddRange(plan.Notes);
        var did = plan.Made + plan.Changed + plan.Filled;
        // When nothing was done the refusal is the whole story; otherwise it counts what was left
        // out beside what was done.
        if (plan.Refused > 0) bits.Add(did == 0 ? "Cannot: " + plan.Why + "." : $"{plan.Refused} left out: {plan.Why}.");
        else if (plan.Skipped == 0 && did > 1) bits.Add($"OK {Does(plan)} {many.ToLowerInvariant()}.");
        if (plan.Skipped > 0) bits.Add($"{plan.Made} of {plan.Made + plan.Skipped} fit; skipped: {plan.SkipWhy}.");
        bits.AddRange(Sea(plan, world));
        return string.Join(" ", bits);
    }

    /// <summary>What a set of cuts has done, in the same words the click line uses for what happened.</summary>
    private static string Does(KwOpeningPlan plan)
    {
        var done = new List<string>();
        if (plan.Made > 0) done.Add($"cuts {plan.Made}");
        if (plan.Changed > 0) done.Add($"changes {plan.Changed}");
        if (plan.Filled > 0) done.Add($"fills in {plan.Filled}");
        return string.Join(" and ", done);
    }

    /// <summary>The lines kept below the waterline: those that can be shut at sea, and those left open to the water.</summary>
    private static List<string> Sea(KwOpeningPlan plan, KwOpeningWorld world)
    {
        var bits = new List<string>();
        // With no waterline test known, nothing is said about the sea.
        if (world.Below == null) return bits;
        var open = 0;
        var shut = 0;
        foreach (var cut in plan.Parts)
            foreach (var (site, op) in cut.Shown)
                if (world.Below(site, op)) { if (op.Covered) shut++; else open++; }
        if (shut > 0) bits.Add(shut == 1 ? "Below the waterline: shut it at sea." : $"{shut} below the waterline: shut them at sea.");
        if (open > 0) bits.Add(open == 1 ? "Below the waterline: it lets the sea in." : $"{open} below the waterline with nothing to shut: they let the sea in.");
        return bits;
    }

    /// <summary>The build-mode line the opening tools say when what was cut is done, naming each kind that was made, changed or filled.</summary>
    public static string Done(KwOpeningPlan plan, string one, string many, int kept)
    {
        var bits = new List<string>();
        if (plan.Made > 0) bits.Add(plan.Made == 1 ? one + " cut" : $"{plan.Made} {many} cut");
        if (plan.Changed > 0) bits.Add(plan.Changed == 1 ? one + " changed" : $"{plan.Changed} {many} changed");
        if (plan.Filled > 0) bits.Add(plan.Filled == 1 ? one + " filled in" : $"{plan.Filled} {many} filled in");
        var msg = bits.Count == 0 ? "Nothing changed" : string.Join(", ", bits);
        if (plan.Skipped > 0) msg += $"\n{plan.Skipped} skipped: {plan.SkipWhy}";
        if (plan.Refused > 0) msg += $"\n{plan.Refused} left out: {plan.Why}";
        // Kept counts parts held back by a ward, added after the plan's own reasons.
        if (kept > 0) msg += $"\n{kept} part{(kept == 1 ? "" : "s")} left out: a ward you have no access to";
        return msg;
    }
}
