using UnityEngine;

namespace Broadside;

/// <summary>
/// One edge of the rig where someone may take hold.
/// </summary>
public sealed class KwRigEdge
{
    public KwRigEdge(Vector3 at, Vector3 outward, Vector3 below, float face, bool railed, KwRigCabin roof, KwBiomeTier tier)
    {
        At = at;
        Out = outward;
        Below = below;
        Face = face;
        Railed = railed;
        Roof = roof;
        Tier = tier;
    }

    /// <summary>
    /// Where the edge is, in the rig's own space.
    /// </summary>
    public Vector3 At { get; }

    /// <summary>
    /// The way out from the edge.
    /// </summary>
    public Vector3 Out { get; }

    /// <summary>
    /// <see cref="Out"/> turned a right angle about the vertical: the way along
    /// the edge.
    /// </summary>
    public Vector3 Way => new(-Out.y, Out.x, 0f);

    /// <summary>
    /// The way down from the edge.
    /// </summary>
    public Vector3 Below { get; }

    /// <summary>
    /// How square the face is.
    /// </summary>
    public float Face { get; }

    /// <summary>
    /// Whether the edge has a rail to catch hold of.
    /// </summary>
    public bool Railed { get; }

    /// <summary>
    /// The cabin the edge belongs to.
    /// </summary>
    public KwRigCabin Roof { get; }

    /// <summary>
    /// The tier the edge belongs to.
    /// </summary>
    public KwBiomeTier Tier { get; }

    /// <summary>
    /// Where along the edge the spot lies.
    /// </summary>
    public float Along { get; set; }

    /// <summary>
    /// Where across the edge the spot lies.
    /// </summary>
    public float Side { get; set; }
}
