/*
 * Turns a requested window, or an edit of windows already cut, into a KwOpeningPlan. Each opening
 * is checked by KwOpeningRules against the openings already on its part of the plan and against
 * the world's crossings, and it is only added or put when nothing refuses it. New shapes and
 * places one opening. Change applies just the fields that differ between two value sets to every
 * target, and counts fills, changes and refusals on one shared plan.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// One window, decided: the opening it makes on its part of the wall, or the changes to openings already there.
public static class KwWindowPlan
{
    public static KwOpening Shape(KwOpeningSite site, KwOpeningAsk ask, float sill, int id)
    {
        return new KwOpening(id, site.Wall, ask.Kind, site.U, sill, ask.Wide, ask.High, ask.Framed, ask.Covered);
    }

    public static KwOpeningPlan New(KwOpeningSite site, KwOpeningAsk ask, float sill, KwOpeningWorld world)
    {
        KwOpeningPlan made = new KwOpeningPlan();
        // The new opening's id comes from KwOpening.Next over the openings this part of the plan
        // already holds, so it is read before Into adds anything.
        string refusal = Into(made, site, Shape(site, ask, sill, KwOpening.Next(made.Part(site).Openings)), world);
        if (refusal != null)
        {
            made.Refuse(refusal);
        }
        else
        {
            made.Made = 1;
        }
        return made;
    }

    /// <summary>
    /// Returns the refusal text, or null once the opening has been added to the site's part; a
    /// refused opening leaves the plan untouched.
    /// </summary>
    public static string Into(KwOpeningPlan plan, KwOpeningSite site, KwOpening o, KwOpeningWorld world)
    {
        KwPartCut part = plan.Part(site);
        string refusal = KwOpeningRules.Refused(site, o, part.Openings, world.Crosses);
        if (refusal == null)
        {
            part.Add(site, o);
        }
        return refusal;
    }

    // Every opening picked, changed as one.
    public static KwOpeningPlan Change(List<KwOpeningTarget> targets, KwPartValues first, KwPartValues now, KwOpeningWorld world)
    {
        KwOpeningPlan all = new KwOpeningPlan();
        // Only the fields that differ between first and now are merged into each target, so every
        // target keeps its own values elsewhere. With nothing touched, or no targets, the plan
        // comes back empty.
        List<string> touched = KwPartValues.Changed(first, now);
        if (touched.Count == 0 || targets.Count == 0)
        {
            return all;
        }
        // Only the first target decides ground. For targets with floors [yes, no] and sill among
        // the touched fields, keepSill comes out false for the first target and true for the
        // second.
        bool ground = targets[0].Floor.HasValue;
        bool sill = touched.Contains("sill");
        foreach (KwOpeningTarget target in targets)
        {
            Change(all, target, target.Values.With(now, touched), sill && ground && !target.Floor.HasValue, world);
        }
        return all;
    }

    private static void Change(KwOpeningPlan plan, KwOpeningTarget target, KwPartValues merged, bool keepSill, KwOpeningWorld world)
    {
        KwPartCut part = plan.Part(target.Site);
        // A fill takes the existing opening out without any rule check, and counts it as filled
        // rather than changed.
        if (KwOpeningAsk.Fills(merged))
        {
            part.Fill(target.Opening);
            ++plan.Filled;
            return;
        }
        KwOpening made = KwOpeningAsk.Made(target.Opening, merged, target.Floor, keepSill);
        string refusal = KwOpeningRules.Refused(target.Site, made, part.Openings, world.Crosses);
        if (refusal != null)
        {
            plan.Refuse(refusal);       // the other targets are unaffected
            return;
        }
        part.Put(target.Site, made);
        ++plan.Changed;
    }
}
