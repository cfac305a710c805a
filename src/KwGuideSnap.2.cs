using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Snapping a guide onto another guide: the ghost turns to the nearest guide end's
/// guide, and its own end on the opposite side meets that end.
/// </summary>
public static class KwGuideSnap
{
    /// <summary>The prefab name a guide's end-snap names.</summary>
    public const string Prefab = "KW_dockguide";

    /// <summary>How close a ghost must come to a guide end for it to take direction.</summary>
    private const float Reach = 2.5f;

    /// <summary>Turns <paramref name="ghost"/> to the guide whose end is nearest and
    /// picks the ghost's own end that meets it; false while no guide end is close
    /// enough.</summary>
    public static bool Find(Transform ghost, List<Transform> theirs, List<Transform> mine, out Transform axis, out Transform seat)
    {
        axis = seat = null;
        Transform near = NearestEnd(ghost.position, theirs), parent = near != null ? near.parent : null;
        if (near == null || parent == null) return false;
        // The ghost takes the target guide's rotation before its own ends are chosen, so their
        // local positions line up.
        ghost.rotation = parent.rotation;
        // The ghost's end on the other side from the guide end it meets.
        bool late = near.localPosition.z > 2f;
        foreach (var end in mine)
            if (end.name == "Guide end" && (end.localPosition.z < 2f) == late) axis = end;
        seat = near;
        return axis != null;
    }

    private static Transform NearestEnd(Vector3 at, List<Transform> theirs)
    {
        Transform near = null;
        // The limit shrinks to each closer match, so the nearest end within 2.5 m wins.
        float limit = Reach;
        foreach (var snap in theirs) {
            float apart = Vector3.Distance(snap.position, at);
            if (snap.name != "Guide end" || apart >= limit || snap.parent == null
                || Utils.GetPrefabName(snap.parent.gameObject) != Prefab) continue;
            limit = apart;
            near = snap;
        }
        return near;
    }
}
