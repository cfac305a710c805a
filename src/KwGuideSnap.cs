using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// One dock guide's snap onto another's end, so guides lengthen a dock.
/// </summary>
public static class KwGuideSnap
{
    /// <summary>The guide's prefab name.</summary>
    public const string Prefab = "KW_dockguide";

    /// <summary>How close another guide's end may be.</summary>
    private const float Reach = 2.5f;

    /// <summary>
    /// The other guide's nearest end in reach, and the ghost's end that meets it: the ghost is first
    /// turned the way the other guide faces, then its end on the opposite side is chosen.
    /// </summary>
    public static bool Find(Transform ghost, List<Transform> theirs, List<Transform> mine, out Transform a, out Transform b)
    {
        a = b = null;
        Transform end = NearestEnd(ghost.position, theirs);
        Transform guide = end != null ? end.parent : null;
        if (end == null || guide == null) return false;
        ghost.rotation = guide.rotation;  // facing first, so both ends read as they will sit

        // An end past 2 m is the other guide's far end. The ghost then takes its end below 2 m, so
        // far end meets near end and near meets far.
        bool facing = end.localPosition.z > 2f;
        foreach (Transform marker in mine)
        {
            bool forward = marker.localPosition.z < 2f;
            // If several markers match, the last one wins.
            if (marker.name == "Guide end" && forward == facing) a = marker;
        }
        b = end;
        return a != null;   // a guide with no marker left is no snap at all
    }

    /// <summary>The nearest other guide's end in reach.</summary>
    private static Transform NearestEnd(Vector3 at, List<Transform> theirs)
    {
        Transform best = null;
        // Starts at Reach, so only ends closer than 2.5 m count; on a tie, the first end found
        // stays.
        float near = Reach;
        foreach (Transform marker in theirs)
        {
            float at_ = Vector3.Distance(marker.position, at);
            if (marker.name != "Guide end" || at_ >= near) continue;
            if (marker.parent == null || Utils.GetPrefabName(marker.parent.gameObject) != Prefab) continue;
            near = at_;
            best = marker;
        }
        return best;
    }
}
