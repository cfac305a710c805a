using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Counts a side's arms as ready, reloading or empty and keeps the longest wait, for the status
/// panel.
/// </summary>
public static class KwReloadCount
{
    // Seconds past the rest after a shot during which an arm that has not started its next
    // reload step still counts as reloading.
    public const float Grace = 1f;

    /// <summary>
    /// The rounds left per side of the ship: the seconds until the arm with the most left loads
    /// and fires.
    /// </summary>
    public static void Count(Transform ship, List<KwArm> aboard,
        out KwSideCount port, out KwSideCount starboard)
    {
        port = new KwSideCount();
        starboard = new KwSideCount();
        foreach (KwArm arm in aboard)
        {
            // Arms without a frame or a valid link are left out of both sides, so they never raise
            // All.
            if (arm == null || arm.Frame == null || !arm.Link.Valid)
            {
                continue;
            }

            // An arm aiming exactly along the ship's forward gives a dot of zero and counts as
            // starboard.
            if (Port(ship, arm))
            {
                port.Add(Left(arm.State, arm.Design.Reload));
            }
            else
            {
                starboard.Add(Left(arm.State, arm.Design.Reload));
            }
        }
    }

    /// <summary>
    /// Whether the arm aims to port: an arm aiming against the ship's right points to its left.
    /// </summary>
    public static bool Port(Transform ship, KwArm arm)
    {
        return Vector3.Dot(arm.transform.forward, ship.right) < 0f;
    }

    /// <summary>
    /// The seconds the arm needs to fire, 0 when it can now, -1 when it has nothing loaded.
    /// </summary>
    public static float Left(in MannedWeapons.WeaponState s, MannedWeapons.ReloadCycle reload)
    {
        float[] steps = reload.Steps;
        if (s.Loaded)
        {
            return 0f;
        }

        if (s.Busy)
        {
            // Step is one-based while busy: the current step's length less its elapsed time, plus
            // every later step. With steps {2, 3} at step 1 after 0.5 s, that is 1.5 + 3 = 4.5.
            return steps[s.Step - 1] - s.StepTime + After(steps, s.Step);
        }

        // Right after a shot the arm sits at step 0 until the grace runs out; after that it counts
        // as empty.
        if (s.Step == 0 && s.ShotAge < reload.Rest + KwReloadCount.Grace)
        {
            // The rest left never goes below zero, so an arm inside the grace still counts the
            // full step time after it.
            return Mathf.Max(0f, reload.Rest - s.ShotAge) + After(steps, s.Stage);
        }

        return -1f;
    }

    /// <summary>
    /// The total of the steps from index done onward; zero when done is at or past the end.
    /// </summary>
    private static float After(float[] steps, int done)
    {
        float left = 0f;
        for (int i = done; i < steps.Length; i++)
        {
            left += steps[i];
        }

        return left;
    }
}

/// <summary>
/// One side of the ship: how many arms aim that way and how long the last of them needs.
/// No arm on a side leaves All at zero.
/// </summary>
public struct KwSideCount
{
    public int All;
    public int Ready;
    public int Reloading;
    public int Empty;

    // Whole tenths, the unit the Hud shows, so the packed value only changes when the figure does.
    public int Tenths;

    /// <summary>
    /// Packs the four counts at 8 bits each above five decimal digits of tenths, so one comparison
    /// finds any change. A count over 255 or a wait of 10000 seconds or more spills into the next
    /// field.
    /// </summary>
    public long Shown =>
        (((All * 256L + Ready) * 256L + Reloading) * 256L + Empty) * 100000L + Tenths;

    /// <summary>
    /// Add one arm: its seconds left, 0 when it can fire, -1 when it has nothing loaded.
    /// </summary>
    public void Add(float left)
    {
        All++;
        if (left < 0f)
        {
            Empty++;
            return;
        }

        // Only an exact zero counts as ready; any positive time left, however small, counts as
        // reloading.
        if (left == 0f)
        {
            Ready++;
            return;
        }

        Reloading++;

        // The arm with the most left decides the wait.
        Tenths = Mathf.Max(Tenths, Mathf.CeilToInt(left * 10f));
    }
}
