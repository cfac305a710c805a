using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// The ship panel's two lines: how many barrels are mounted on each side of
// the hull and when each can fire next.
//
// Whether a barrel is to port or starboard is read in the ship's own frame,
// off the ship's right rather than the screen, so turning the helm does not
// turn the counts.
public static class KwReloadCount
{
    // How long past its rest a barrel at step 0 still counts as on its way to
    // a load rather than empty.
    public const float Grace = 1f;

    public static void Count(Transform ship, List<KwArm> aboard,
        out KwSideCount port, out KwSideCount starboard)
    {
        // Both sides start at zero, so with no usable barrels both report All = 0.
        port = default;
        starboard = default;

        foreach (var arm in aboard)
        {
            // A part that just left the ship stays in its list until the
            // walk is re-taken.
            if (arm == null || arm.Frame == null || !arm.Link.Valid) continue;

            var state = arm.State;
            if (Port(ship, arm)) port.Add(Left(in state, arm.Design.Reload));
            else starboard.Add(Left(in state, arm.Design.Reload));
        }
    }

    // Whether the barrel points to the left of the ship's right.
    public static bool Port(Transform ship, KwArm arm)
    {
        // The side comes from which way the barrel faces, not where it stands on the deck.
        return Vector3.Dot(arm.transform.forward, ship.right) < 0;
    }

    // Seconds until the barrel is loaded: zero when it is loaded, minus one
    // when it is empty with no load on its way.
    public static float Left(in MannedWeapons.WeaponState s, MannedWeapons.ReloadCycle reload)
    {
        var steps = reload.Steps;

        if (s.Loaded) return 0f;
        // While busy, Step counts from 1. With steps [2, 3, 1], Step 2 and 1 s into it, this is 3
        // − 1 + 1 = 3 s.
        if (s.Busy) return steps[s.Step - 1] - s.StepTime + After(steps, s.Step);

        // Within Grace of the end of the rest, the barrel still counts as reloading. With a 4 s
        // rest, shot age 3 and steps [2, 3, 1] from stage 0, this is 1 + 6 = 7 s.
        if (s.Step == 0 && s.ShotAge < reload.Rest + Grace)
            return Mathf.Max(0f, reload.Rest - s.ShotAge) + After(steps, s.Stage);

        return -1f;
    }

    static float After(float[] steps, int done)
    {
        var sum = 0f;
        for (var i = done; i < steps.Length; i++) sum += steps[i];
        return sum;
    }
}

// What one side's line is to say of itself. The slowest reload is kept in
// tenths of a second.
public struct KwSideCount
{
    public int All;
    public int Ready;
    public int Reloading;
    public int Empty;

    public int Tenths;

    // Every count and the tenths in one number, so the line is rewritten only
    // when one of them changes.
    public long Shown =>
        (((All * 256L + Ready) * 256L + Reloading) * 256L + Empty) * 100000L + Tenths;

    public void Add(float left)
    {
        All++;

        // Only exactly zero reads as ready. Any time left counts as reloading.
        if (left < 0f) Empty++;
        else if (left == 0f) Ready++;
        else
        {
            Reloading++;
            // Rounding up means 0.01 s left still shows as 0.1, never as none.
            Tenths = Mathf.Max(Tenths, Mathf.CeilToInt(left * 10f));
        }
    }
}
