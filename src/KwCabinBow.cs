using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Which way the bow lies, read from the pieces standing along the hull's line. A rudder decides
/// by which side of the middle it stands; without one, each sail adds the way it faces, and a
/// reading with no clear lead says nothing.
/// </summary>
public static class KwCabinBow
{
    private const float Aside = 1.5f; // How far a mast or rudder may stand off the hull's line.

    /// <summary>
    /// Forward (1), aft (-1), or unknown (0), seen from <paramref name="origin"/>
    /// looking along <paramref name="forward"/>.
    /// </summary>
    public static float Way(List<Piece> near, Vector3 origin, Vector3 forward, float middle)
    {
        var push = 0f;
        foreach (var piece in near)
        {
            var named = piece != null ? Utils.GetPrefabName(piece.gameObject) : "";
            if (named.Length == 0 ||
                !Near(origin, forward, piece.transform.position)) continue;
            var along = Vector3.Dot(piece.transform.position - origin, forward);
            // The first rudder near the line decides alone. Standing past the middle along forward
            // means the bow lies aft.
            if (KwRudder.Is(named)) return along > middle ? -1f : 1f;
            var cross = Vector3.Dot(piece.transform.forward, forward);
            // Sails within 0.1 of side-on are ignored. Each other sail adds exactly +1 or -1.
            if (named == "KW_gen_sail" && Mathf.Abs(cross) > 0.1f) push += Mathf.Sign(cross);
        }
        // Push is a whole-number sum, so this gives 0 only when the sails cancel. For example, two
        // facing forward and one aft gives 1.
        return Mathf.Abs(push) > 0.5f ? Mathf.Sign(push) : 0f;
    }

    private static bool Near(Vector3 origin, Vector3 forward, Vector3 at)
    {
        var across = at - origin;
        // Removes the along-line part, which is exact only when forward has unit length. The rest
        // is then measured flat in x and z.
        across -= forward * Vector3.Dot(across, forward);
        return new Vector2(across.x, across.z).magnitude < Aside;
    }
}
