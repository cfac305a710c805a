using UnityEngine;

namespace Broadside
{
/// <summary>
/// A box-shaped slab: its centre, its three axes and half-extents, with its
/// thinnest axis picked out and the other two as A and B.
/// </summary>
public readonly struct KwHoleSlab
{
    private readonly Vector3 x;
    private readonly Vector3 y;
    private readonly Vector3 z;

    public KwHoleSlab(Vector3 centre, Vector3 x, Vector3 y, Vector3 z, Vector3 half)
    {
        Centre = centre;
        this.x = x;
        this.y = y;
        this.z = z;
        Half = half;
        // Ties go to the lower axis: half (0.1, 0.1, 2) picks 0.
        Thin = half.x <= half.y && half.x <= half.z ? 0 : half.y <= half.z ? 1 : 2;
        // A and B are always the two remaining axes in increasing order: Thin 0 gives 1,2; Thin 1
        // gives 0,2; Thin 2 gives 0,1.
        A = Thin == 0 ? 1 : 0;
        B = Thin == 2 ? 1 : 2;
    }

    public Vector3 Centre { get; }
    public Vector3 Half { get; }
    /// <summary>The axis the slab is thinnest along.</summary>
    public int Thin { get; }
    /// <summary>The first of the other two axes.</summary>
    public int A { get; }
    /// <summary>The second of the other two axes.</summary>
    public int B { get; }

    /// <summary>
    /// Any i other than 0 or 1 gives z.
    /// </summary>
    public Vector3 Axis(int i) => i == 0 ? x : i == 1 ? y : z;
}
}
