using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Keeps the panel's port and starboard rows in step with the arms aboard, redrawing a row only
/// when its figures change.
/// </summary>
public static class KwReloadRows
{
    private static readonly string[] Ids = { "cannons.port", "cannons.starboard" };
    /// <summary>
    /// The last packed figure written per row; -1 is never a packed value, so the next write always
    /// goes through.
    /// </summary>
    private static readonly long[] written = { -1L, -1L };

    // The rows refresh at most this often, in seconds.
    public const float Every = 0.1f;
    private static float next;
    private static bool shown;

    /// <summary>
    /// Fill the two cannon rows with each side's count: how many arms aim each side and how
    /// long the last of them needs. The rows are hidden when there is no ship or no arm aboard.
    /// </summary>
    public static void Tick(Ship ship, List<KwArm> aboard)
    {
        if (ship == null || aboard == null || aboard.Count == 0)
        {
            Hide();
            return;
        }

        // The throttle only applies while shown, so the first tick after hiding redraws at once.
        if (shown && Time.time < next)
        {
            return;
        }

        next = Time.time + Every;
        shown = true;
        KwReloadCount.Count(ship.transform, aboard, out KwSideCount port, out KwSideCount starboard);
        Write(0, port);
        Write(1, starboard);
    }

    /// <summary>
    /// Fill one side's row, or leave it alone when its figures have not changed.
    /// </summary>
    private static void Write(int side, in KwSideCount c)
    {
        KwPanelLine line = KwShipPanel.Row(Ids[side]);
        // A side with no arms hides only its own row; the other row can still show.
        if (c.All == 0)
        {
            line.Hide();
            written[side] = -1L;
            return;
        }

        // A row hidden from elsewhere is written again even when its figures are the same.
        if (c.Shown == written[side] && line.Shown)
        {
            line.Keep();
            return;
        }

        written[side] = c.Shown;
        bool port = side == 0;
        line.Set(KwArmWords.SideLabel(port), KwArmWords.Side(c), KwArmWords.SideLabel(port),
            KwArmWords.SideTip(port));
    }

    private static void Hide()
    {
        // Keeps every tick without a ship from hiding the rows over and over.
        if (!shown)
        {
            return;
        }

        shown = false;
        for (int i = 0; i < Ids.Length; i++)
        {
            KwShipPanel.Row(Ids[i]).Hide();
            // Resetting the cache makes the rows redraw in full when they show again.
            written[i] = -1L;
        }
    }
}
