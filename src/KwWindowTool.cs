/*
 * Handles a click with the window tool. A sight with no site reports its reason. Empty hull starts
 * placing a new window, and a window the player may edit opens a change form, while doorways are
 * sent to their own tool. The form reads its fields on each pass, plans the change through
 * KwWindowPlan.Change against the values from its first read, and keeps the last window that is
 * not a fill.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// Click empty hull to cut a window and ask for its size and frame, click one of ours to change it again.
public static class KwWindowTool
{
    public const string Tool = "window";

    public static void Click(Player player)
    {
        Clicked(player, KwOpeningAimed.Of(player));
    }

    public static void Clicked(Player player, KwOpeningSight sight)
    {
        // While any form is open the click does nothing, so a second form is never started on top
        // of it.
        if (KwForm.IsOpen)
        {
            return;
        }
        KwOpeningReads.Use(sight.Sea);
        KwOpeningSite site = sight.Site;
        if (site == null)
        {
            KwOpeningSession.Say(player, sight.Why);
            return;
        }
        if (sight.Opening == null)
        {
            KwOpeningHover.Place(player, Tool, sight, KwTools.Slant());
            return;
        }
        if (KwOpeningSession.May(player, site))
        {
            if (sight.Opening.IsDoorway)
            {
                KwOpeningSession.Say(player, "This is a doorway: change it with the Doorway tool");
            }
            else
            {
                Change(player, site, sight.Opening, KwTools.Slant());
            }
        }
    }

    private static void Change(Player player, KwOpeningSite site, KwOpening was, bool row)
    {
        // The floor is looked up at the window's own U and sill. Whether one was found goes to
        // both the ask and the form rows.
        float? floor = KwOpeningRays.Floor(site, was.U, was.Sill);
        KwOpeningAsk ask = KwOpeningAsk.Of(was, floor);
        Func<KwOpeningAsk, List<KwField>> rows = a => KwOpeningForm.Window(a, floor.HasValue);
        // With the slant key down, the row editor may take over; when it opens, the single-window
        // form is not started.
        if (row && KwOpeningRowEdit.Open(player, Tool, site, was, ask, rows))
        {
            return;
        }
        List<KwOpeningTarget> target = new List<KwOpeningTarget> { new KwOpeningTarget(site, was, floor) };
        KwOpeningWorld world = KwOpeningSession.World(site);
        // first stays null until the form's first read, which then stores it. On that first pass
        // first equals now, so nothing is touched and the plan is empty. Later reads apply only
        // the fields changed since then.
        KwPartValues first = null;
        KwOpeningSession.Start(player, "Change window", rows(ask), site, world,
            form =>
            {
                KwPartValues now = KwOpeningRowEdit.Values(KwOpeningForm.Read(form, ask));
                return KwWindowPlan.Change(target, first ?? (first = now), now, world);
            },
            form => Lead(KwOpeningForm.Read(form, ask)),
            ("Window", "windows"),
            form => Keep(KwOpeningForm.Read(form, ask)),
            KwOpeningForm.Reshaper("Change window", ask, (next, _) => rows(next)),
            KwOpeningSession.Still((site, was)));
    }

    private static void Keep(KwOpeningAsk ask)
    {
        // A fill is never stored as the current window values.
        if (!ask.Filled)
        {
            KwOpeningCurrent.Window.Keep(ask);
        }
    }

    public static string Lead(KwOpeningAsk ask)
    {
        return ask.Filled ? "Fill in: the wall is made whole again." : "";
    }

    // The tool's own mark: two beams with two posts between them, and a ledge underneath.
    public static void Mark(MeshBuilder b)
    {
        // Two thin beams span y ±0.40, one at height 0.6 to 0.7 and one at 1.3 to 1.4.
        Solid.Box(b, new Vector3(-0.03f, -0.40f, 0.6f), new Vector3(0.03f, 0.40f, 0.7f));
        Solid.Box(b, new Vector3(-0.03f, -0.40f, 1.3f), new Vector3(0.03f, 0.40f, 1.4f));
        foreach (float z in new[] { -0.35f, 0.35f })
        {
            // The posts at y ±0.35 run from 0.7 to 1.3, exactly filling the gap between the beams.
            Solid.Box(b, new Vector3(-0.03f, z - 0.05f, 0.7f), new Vector3(0.03f, z + 0.05f, 1.3f));
        }
        // The ledge sits just in front of the beams, at x 0.03 to 0.08, and runs from the ground
        // up to the lower beam.
        Solid.Box(b, new Vector3(0.03f, -0.36f, 0f), new Vector3(0.08f, 0.36f, 0.6f));
    }
}
