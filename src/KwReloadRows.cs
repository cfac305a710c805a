using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// The ship panel's two reload lines, one for each side of the hull. They show
// only while the helm is steering a ship with barrels on it, and are
// refreshed at most every Every seconds.
public static class KwReloadRows
{
    public const float Every = 0.1f;

    static readonly string[] Ids = ["cannons.port", "cannons.starboard"];
    /// <summary>
    /// -1 never matches a packed count, since those are never negative, so it forces the next
    /// write.
    /// </summary>
    static readonly long[] written = [-1, -1];

    static float next;
    static bool shown;

    public static void Tick(Ship ship, List<KwArm> aboard)
    {
        if (ship == null || aboard == null || aboard.Count == 0) { Hide(); return; }
        // The wait only applies while shown. The first tick after hiding writes at once.
        if (shown && Time.time < next) return;

        next = Time.time + Every;
        shown = true;

        KwReloadCount.Count(ship.transform, aboard, out var port, out var starboard);
        Write(0, in port);
        Write(1, in starboard);
    }

    static void Write(int side, in KwSideCount c)
    {
        var line = KwShipPanel.Row(Ids[side]);
        // A side with no barrels is hidden and forgotten, so it is written afresh when barrels
        // return.
        if (c.All == 0) { line.Hide(); written[side] = -1; return; }

        // An unchanged line is only kept if it is still up. One hidden elsewhere is rewritten.
        if (c.Shown == written[side] && line.Shown) { line.Keep(); return; }

        written[side] = c.Shown;

        var starboard = side == 0;
        line.Set(KwArmWords.SideLabel(starboard), KwArmWords.Side(in c),
            KwArmWords.SideLabel(starboard), KwArmWords.SideTip(starboard));
    }

    // Both lines go together.
    static void Hide()
    {
        if (!shown) return;

        shown = false;
        for (var i = 0; i < Ids.Length; i++)
        {
            KwShipPanel.Row(Ids[i]).Hide();
            written[i] = -1;
        }
    }
}
