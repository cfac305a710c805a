using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The deck's walkable top and outer edge as the chain sees them: planks a slab thick, open at the
/// hatches. They are the generator's own numbers, so they are computed only when the ship changes
/// (`KwAnchorShip.For`). The deck edge follows the hull, a hair inside its reach.</summary>
public sealed class KwAnchorDeck : KwAnchorSolid
{
    public const float Slab = 0.12f;

    private readonly KwAnchorPose pose;
    private readonly Func<float, float> z;
    private readonly List<Vector2> edge;
    private readonly List<Rect> holes;

    public KwAnchorDeck(KwAnchorPose pose, KwDef def, List<Rect> holes) : base("the deck")
    {
        this.pose = pose;
        this.holes = holes;
        z = KwMesh.DeckHeight(def);
        // A ship's own edge, where it has one, wins over one derived from the stations.
        edge = def.Edge ?? KwShapes.DeckEdge(def.Stations, z, KwShapes.InsideWidth);
        // bulk starts at 0.1, so an edge at the centreline still gives the block some width.
        float x0 = def.Stations[0].X, x1 = def.Stations[def.Stations.Count - 1].X, bulk = 0.1f;
        foreach (Vector2 p in edge) bulk = Mathf.Max(bulk, p.y);
        // The block's floor is a slab below the lower end; its top is at the higher end.
        float floor = Mathf.Min(z(x0), z(x1)) - Slab, top = Mathf.Max(z(x0), z(x1));
        // The block spans the deck's edge and a slab below its lower end.
        Round(pose, new Vector3(Mathf.Min(x0, x1), -bulk, floor), new Vector3(Mathf.Max(x0, x1), bulk, top));
    }

    /// <summary>The deck's top at a point, ship space: null over a hatch or off the planking (past either end,
    /// outside the edge), so that nothing stops a cable aimed at the hatch.</summary>
    public float? Top(float x, float y)
    {
        Vector3 k = pose.Local(new Vector3(x, y, 0f));
        // Half returns -1 off the span, and every |y| is at least -1, so a point past either end
        // is treated as off the planking.
        if (Mathf.Abs(k.y) >= Half(k.x))
            return null;
        foreach (Rect h in holes)
            if (h.Contains(new Vector2(k.x, k.y)))
                return null;
        return pose.Out(new Vector3(k.x, k.y, z(k.x))).z;
    }

    /// <summary>A block over the planking: within a slab of the deck's top at that spot, and not over a hatch,
    /// which `Top` leaves clear.</summary>
    public override bool Blocks(Vector3 p, float r, bool outboard)
    {
        float? top = Top(p.x, p.y);
        // outboard is ignored. The block is a band from one slab (plus r) under the top to r above
        // it.
        return top.HasValue && p.z < top.Value + r && p.z > top.Value - Slab - r;
    }

    /// <summary>The half-beam of the deck's edge at a station, interpolated between the edge's points;
    /// off the span, -1.</summary>
    float Half(float x)
    {
        for (int i = 0; i + 1 < edge.Count; i++)
        {
            Vector2 a = edge[i], b = edge[i + 1];
            if (x < Mathf.Min(a.x, b.x) || x > Mathf.Max(a.x, b.x)) continue;
            // A segment square to the centreline takes its wider point.
            return Mathf.Abs(b.x - a.x) < 1e-4f ? Mathf.Max(a.y, b.y) : Mathf.Lerp(a.y, b.y, (x - a.x) / (b.x - a.x));
        }
        return -1f;
    }
}
