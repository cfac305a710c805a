using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>A cabin as the chain sees it: a rectangle that fattens with the hull from the keel up (so its sides are
/// vertical, standing on the keel there, where the hull parts either side of it),
/// facing the bow and the stern and resting where the hull's topmost deck is flat (so the alleyway's inner
/// windows stop where its roof dips), with what tables and benches it, and, while it blocks a cable,
/// the board that turns a detour round it into a run under its edge rather than a long loop in. Built
/// every time the ship changes, from its slots and frames: touching none of the rope's findings.</summary>
public sealed class KwAnchorCabin : KwAnchorSolid
{
    /// <summary>
    /// Wall, roof and floor thicknesses: they grow the solid in Within and the bounding block, and
    /// shrink the room in Inside.
    /// </summary>
    private const float Wall = 0.1f;
    private const float Roof = 1f;
    private const float Floor = 0.15f;

    private readonly KwAnchorPose pose;
    private List<(float x, float bulk, float top)> outline;

    public KwCabinSpec Spec { get; }
    public KwAnchorPose Pose => pose;

    /// <summary>That a cable could be led in through the middle door: the board the mesh built, where
    /// the centreline door stands.</summary>
    public bool Holds { get; set; }

    /// <summary>That the roof is deck the way a deck cabin's is: built of planks with its own edge,
    /// leaned on, swung and fallen from like any deck station's, where a conn or navigator cabin's is not.</summary>
    public bool Carries { get; set; }

    /// <summary>Whether a point is on this roof, shod and above its camber, for a boarding to stand a bow on.</summary>
    public bool OnRoof(Vector3 p)
    {
        Vector3 k = pose.Local(p);
        // Only a point within 0.12 of the roof's height counts as on it.
        if (Mathf.Abs(k.z - Spec.Top) >= 0.12f) return false;
        var reach = RoofReach(k.x);
        // The point's y must lie between -sheer and top, with 0.05 of give either way. RoofTop
        // below uses the same bounds strictly, with no give.
        return reach.HasValue && k.y < reach.Value.top + 0.05f && k.y > -reach.Value.sheer - 0.05f;
    }

    /// <summary>The ship-space height of this cabin's roof above a point: null off the ends of
    /// the crown and anywhere outside the roof's reach.</summary>
    public float? RoofTop(float x, float y)
    {
        Vector3 k = pose.Local(new Vector3(x, y, 0f));
        var reach = RoofReach(k.x);
        if (!reach.HasValue || k.y >= reach.Value.top || k.y <= -reach.Value.sheer) return null;
        // Mapped back through the pose, so the height returned is in ship space, not the roof's
        // local Top.
        return pose.Out(new Vector3(k.x, k.y, Spec.Top)).z;
    }

    /// <summary>Where this cabin's roof reaches at a station, interpolated between the outline's
    /// defining points; null off its ends.</summary>
    public (float top, float sheer)? RoofReach(float x)
    {
        // The outline is built once, on first use, and kept for this cabin's life.
        outline ??= KwCabinOutline.Roof(Spec);
        for (int i = 0; i + 1 < outline.Count; i++)
        {
            (float x0, float bulk0, float top0) = outline[i];
            (float x1, float bulk1, float top1) = outline[i + 1];
            // The 0.0001 slack lets a station exactly on a knot match. At a shared knot, the
            // earlier segment wins.
            if (x < x0 - 0.0001f || x > x1 + 0.0001f) continue;
            // A zero-length segment takes its first point instead of dividing by zero. Between x0
            // 2 and x1 4, x 3 gives f 0.5.
            float f = x1 - x0 < 0.0001f ? 0f : Mathf.Clamp01((x - x0) / (x1 - x0));
            return (Mathf.Lerp(bulk0, bulk1, f), Mathf.Lerp(top0, top1, f));
        }
        return null;
    }

    public KwAnchorCabin(KwAnchorPose pose, KwCabinSpec spec) : base("a cabin")
    {
        this.pose = pose;
        Spec = spec;
        // The block spans the walls' overhang past the widest station and the roof's thickness above, so a
        // glance down at a guard rail or a spar is stopped by the house's edge.
        float bulk = KwAnchorHull.Widest(spec.Stations) + Wall;
        Round(pose, new Vector3(spec.X0 - Wall, -bulk, spec.Floor - Floor),
            new Vector3(spec.X1 + Wall, bulk, spec.Top + Roof));
    }

    public bool Inside(Vector3 p, float r)
    {
        Vector3 k = pose.Local(p);
        // The room is shrunk by the wall and r at both ends and below the roof, but lets a point
        // sit 0.05 under the floor.
        if (k.x < Spec.X0 + Wall + r || k.x > Spec.X1 - Wall - r || k.z < Spec.Floor - 0.05f || k.z > Spec.Top - Wall - r) return false;
        // The standing width of this side, kept a little back inside the room where the side is not at the hull.
        KwCabinSide side = k.y >= 0f ? Spec.Left : Spec.Right;
        // A side not at the hull is held 0.06 inside its reach: a reach of 1.0 stands 0.94 wide.
        float width = KwCabinOutline.Reach(Spec, side, k.x, k.z) - (side.AtHull ? 0f : 0.06f);
        return Mathf.Abs(k.y) < width - r;
    }

    /// <summary>Whether a point is within this cabin's solid, the walls' and roof's thickness out from its
    /// faces (a cable plied past its rail must not run through one, so the shared outboard test is this and not
    /// <see cref="Inside"/> alone). A roof that is deck adds no thickness above its top.</summary>
    public bool Within(Vector3 p, float r)
    {
        Vector3 k = pose.Local(p);
        // The solid is grown by the wall and r. A carrying roof adds nothing above Top, so a cable
        // can lie on it.
        if (k.x < Spec.X0 - Wall - r || k.x > Spec.X1 + Wall + r
            || k.z < Spec.Floor - Floor - r || k.z > Spec.Top + (Carries ? 0f : Roof) + r) return false;
        KwCabinSide side = k.y >= 0f ? Spec.Left : Spec.Right;
        // At the hull the width is the station's outer half plus 0.025, the same face Faces gives
        // as outer. x is clamped, so points past the ends use the end stations.
        float width = side.AtHull
            ? KwShapes.WidthAt(KwCabinOutline.Up(Spec, Mathf.Clamp(k.x, Spec.X0, Spec.X1)).Half, k.z) + 0.025f
            : KwCabinOutline.Reach(Spec, side, Mathf.Clamp(k.x, Spec.X0, Spec.X1), k.z);
        return Mathf.Abs(k.y) < width + r;
    }

    /// <summary>Whether a cable rising past this point meets this cabin: only on a side at the hull,
    /// within the cabin's length and below its roof.</summary>
    public bool Raises(Vector3 sheer)
    {
        Vector3 k = pose.Local(sheer);
        KwCabinSide side = k.y >= 0f ? Spec.Left : Spec.Right;
        // Needs the roof to stand more than a wall's thickness above the point; a point level with
        // the roof does not count.
        return side.AtHull && k.x > Spec.X0 - Wall && k.x < Spec.X1 + Wall && Spec.Top > k.z + Wall;
    }

    public float Top => Spec.Top;

    /// <summary>The local height of a point within that over the hull.</summary>
    public float Height(Vector3 p) => pose.Local(p).z;

    /// <summary>The inside and outside of this side's house wall at its station: the two faces a tether tucks
    /// between when it shakes free of the wall on this side: only at a side wall, within the
    /// cabin's depth and between its floor and roof.</summary>
    public (Vector3 inner, Vector3 outer)? Faces(Vector3 near)
    {
        Vector3 k = pose.Local(near);
        KwCabinSide side = k.y >= 0f ? Spec.Left : Spec.Right;
        // Null off a hull-side wall, off the length, or outside floor-to-roof, so callers get both
        // faces or neither.
        if (!side.AtHull || k.x < Spec.X0 || k.x > Spec.X1 || k.z < Spec.Floor || k.z > Spec.Top)
            return null;
        float sign = k.y >= 0f ? 1f : -1f;
        // A curved station curves the wall with it: the inside face at the station's inside width, the outside
        // face at its outer width a little further out.
        Vector2[] half = KwCabinOutline.Up(Spec, k.x).Half;
        float outer = KwShapes.WidthAt(half, k.z) + 0.025f;
        float inner = KwShapes.InsideWidth(half, k.z);
        return (pose.Out(new Vector3(k.x, sign * inner, k.z)), pose.Out(new Vector3(k.x, sign * outer, k.z)));
    }

    public override bool Blocks(Vector3 p, float r, bool outboard)
    {
        // A cabin that holds no way through, or a test from outboard, sees the whole solid; otherwise only what
        // is not inside the room blocks.
        if (!Holds || outboard) return Within(p, r);
        return !Inside(p, r);
    }
}
