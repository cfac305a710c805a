using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>A dragged rudder or keel lifts the other onto its mount: a rudder follows the keel's
/// post, and a keel follows the rudder (post keels only).</summary>
internal sealed class KwBpPosts
{
    /// <summary>
    /// The largest distance in metres at which a fitting snaps to a mate.
    /// </summary>
    private const float Reach = 1.5f;

    /// <summary>Where a dragged fitting should rest now: moved onto the nearest mate within
    /// reach, or null when no mate is in reach.</summary>
    public Vector3? Moved(KwBpPiece fitting)
    {
        bool rudder = KwRudder.Is(fitting.Prefab);
        float reach = Reach;
        Vector3? moved = null;
        foreach ((Vector3 top, Vector3 mount, Vector3 newTop, Vector3 newMount) in posts)
        {
            Vector3 mate = rudder ? mount : top;
            float gap = Vector3.Distance(mate, fitting.Position);
            // The reach shrinks to each accepted gap, so the nearest mate wins; a tie keeps the
            // earlier one.
            if (gap >= reach) { continue; }
            reach = gap;
            // The fitting moves by the offset from the old mount to the new one, so it keeps its
            // own offset from the mount.
            moved = fitting.Position + (rudder ? newMount : newTop) - mate;
        }
        return moved;
    }

    private readonly List<(Vector3 top, Vector3 mount, Vector3 newTop, Vector3 newMount)>
        posts = new List<(Vector3, Vector3, Vector3, Vector3)>();

    public void Add(KwBpPiece keel, Vector3 at, string text)
    {
        // Both the keel's current text and its new text must parse; otherwise no post is recorded.
        if (!KwKeelSpec.TryParse(KwShipParts.Saved(keel), out KwKeelSpec current)
            || !KwKeelSpec.TryParse(text, out KwKeelSpec one))
        {
            return;
        }
        if (Points(keel.Position, keel.Rotation, current, out Vector3 top, out Vector3 mount)
            && Points(at, keel.Rotation, one, out Vector3 newTop, out Vector3 newMount))
        {
            posts.Add((top, mount, newTop, newMount));
        }
    }

    /// <summary>The post's top and the mount a rudder hangs from behind it (false when the keel
    /// has no post).</summary>
    private static bool Points(Vector3 at, Quaternion turn, KwKeelSpec spec,
        out Vector3 top, out Vector3 rudder)
    {
        top = rudder = Vector3.zero;
        if (!spec.Post) { return false; }
        float half = spec.Body.PostDepth / 2f;
        // A flat keel puts the post half a post depth past its length; any other keel puts it half
        // a depth short of it.
        float perpendicular = spec.Length + (spec.Flat ? half : -half);
        top = at + turn * new Vector3(0f, spec.Body.Depth + spec.RiseAt(perpendicular) + spec.PostAbove, perpendicular);
        // The rudder mount sits half a post depth behind the post, at the keel's rise at its full
        // length.
        rudder = at + turn * new Vector3(0f, spec.RiseAt(spec.Length), perpendicular + half);
        return true;
    }
}
