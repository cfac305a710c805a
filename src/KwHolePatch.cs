using System.Collections.Generic;
using UnityEngine;
 
namespace Broadside
{
/// <summary>
/// What a cut changed of a mesh: per sub-mesh, the triangles it took away, and
/// the pieces it added.
/// </summary>
public sealed class KwHolePatch
{
    public List<List<int>> Gone { get; } = new List<List<int>>();
    public KwHoleMesh Added { get; } = new KwHoleMesh();

    /// <summary>
    /// There is one Gone list and one Added sub-mesh per sub-mesh, so s lines up with the mesh
    /// being cut.
    /// </summary>
    public KwHolePatch(int subs)
    {
        for (int s = 0; s < subs; s++)
        {
            Gone.Add(new List<int>());
            Added.Subs.Add(new List<int>());
        }
    }

    /// <summary>Left the mesh exactly as it found it — nothing gone, nothing added.</summary>
    public bool Empty
    {
        get
        {
            // Added points count as a change even when no triangle uses them.
            if (Added.Count > 0) return false;
            return Gone.TrueForAll(g => g.Count == 0);
        }
    }
}
}
