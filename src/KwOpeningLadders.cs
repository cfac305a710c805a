using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The ladders a hatch can stand against: on the hull, or up a cabin, their rungs met from outside.</summary>
public static class KwOpeningLadders
{
    /// <summary>Half the across a ladder claims on a side.</summary>
    public const float Half = .25f;

    /// <summary>How near the foot of a rung must come to the side for a hatch beside it to be flush.</summary>
    public const float Near = .5f;

    /// <summary>Where a hatch may be cut beside the loaded ladders, in one part's metres: one across range for each
    /// ladder that stands against the site between z0 and z1.</summary>
    public static List<(float, float)> Along(KwOpeningSite site, float z0, float z1)
    {
        var at = new List<(float, float)>();
        var part = site.Piece;
        if (part == null) return at;
        foreach (var ladder in KwOpeningReads.Ladders)
        {
            // A ladder whose saved span gives no length is passed over.
            if (ladder == null || !KwLadder.TryLength(ladder.m_nview.GetZDO().GetString("kw_span", ""), out var length)) continue;
            var here = ladder.transform;
            if (Against(site, p => KwOpeningHull.Kit(part, p), w => KwMesh.ToKit(part.transform.InverseTransformDirection(w)),
                new KwLadderPose(here.position, here.up, here.forward, here.right, length), z0, z1) is { } gap) at.Add(gap);
        }
        return at;
    }

    /// <summary>The across range a ladder claims on the site, whatever its parts are measured in, or nothing: when its run
    /// misses z0..z1, its middle lies off the surface's reach, stands too far off the surface, or does not run along it.</summary>
    public static (float From, float To)? Against(KwOpeningSite site, Func<Vector3, Vector3> kit, Func<Vector3, Vector3> kitWay, KwLadderPose at,
        float z0, float z1)
    {
        var top = kit(at.Top);
        // The ladder's run from foot to top, in Z, must overlap z0..z1; an empty overlap, or one
        // that only touches, claims nothing.
        var max = Mathf.Max(kit((at.Top - at.Up * at.Length)).z, z0); if (max >= Mathf.Min(top.z, z1)) return null;
        // The middle is taken 6.5 cm forward of the ladder's line, where its rungs stand, not
        // along its stiles.
        var mid = kit(at.Top - at.Up * (at.Length / 2f) + at.Forward * .065f);
        var across0 = site.AlongOf(mid);
        var (low, high) = site.Surface.Reach;
        // A middle up to Half past either end of the reach still claims, since part of its width
        // lies on the surface.
        if (across0 < low - Half || across0 > high + Half) return null;     // no rung meets it in the room
        var across = Mathf.Clamp(across0, low, high);
        var (from, to) = site.Surface.Range(across);
        var along = site.Surface.Point(across, Mathf.Clamp(mid.z, from, to), 0f);
        var way = kitWay(at.Right);
        // The middle must be within half a metre of the surface, and the ladder's across must run
        // within about 37 degrees of the surface's along.
        if (Vector3.Distance(along, mid) > .5f || Mathf.Abs(Vector3.Dot(way, site.Surface.Along(across, Mathf.Clamp(mid.z, from, to)))) < .8f) return null;
        // The claim keeps the unclamped middle, so one hanging past an end claims past it too.
        return (across0 - Half, across0 + Half);
    }
}

/// <summary>A ladder, its rungs' top and the direction each one comes and the hull's the same way, in metres — in one
/// part's own measure, or one shared between two parts, the same type either way.</summary>
public readonly struct KwLadderPose
{
    public KwLadderPose(Vector3 top, Vector3 up, Vector3 forward, Vector3 right, float length) => (Top, Up, Forward, Right, Length) = (top, up, forward, right, length);

    public Vector3 Top { get; }
    public Vector3 Up { get; }
    public Vector3 Forward { get; }
    public Vector3 Right { get; }
    public float Length { get; }
}
