using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// the wall between two tanks at a seam: the narrower section of the two, with the floor and top the water meets it at
public readonly struct KwFloodWall
{
    public float Z { get; }
    public float Foot { get; }      // the floor across it, at its lowest point
    public float Top { get; }
    public float Width { get; }     // its breadth at the top
    public Vector2[] Shape { get; }

    private KwFloodWall(float z, float foot, float top, float width, Vector2[] shape) =>
        (Z, Foot, Top, Width, Shape) = (z, foot, top, width, shape);

    // the wall at the seam before slice s, shaped as the narrower of the two sections meeting there
    public static KwFloodWall Before(List<KwHullSlice> slices, int s, float top)
    {
        Vector2[] a = slices[s - 1].Shape, b = slices[s].Shape;
        float wa = KwSectionMath.Breadth(a, top), wb = KwSectionMath.Breadth(b, top);
        // The narrower section is taken for the wall; ties pick the fore side.
        Vector2[] narrow = wa <= wb ? a : b;   // the water stands as low as the narrower side's floor
        float low = float.MaxValue;
        foreach (var p in narrow) low = Mathf.Min(low, p.y);
        return new KwFloodWall(KwBulkheads.Edge(slices, s), low, top, Mathf.Min(wa, wb), narrow);
    }

    // the opening a standing water of this height meets the wall with: the wetted section times the seep rate,
    // plus the overpour across the breadth above its top
    public float Opening(float high, float seep, float over)
    {
        // Water height is measured from the foot and capped at the wall top.
        float into = KwSectionMath.Wet(Shape, 0f, 1f, Foot + Mathf.Min(high, Top - Foot), out _);
        // Overpour grows with the height above the wall; e.g. 0.2 above a 1.5 wide wall adds over
        // × 0.3.
        return seep * into + over * Width * Mathf.Max(0f, high - (Top - Foot));
    }
}
