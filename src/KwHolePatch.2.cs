using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>What one hole adds to a mesh's outside.</summary>
public sealed class KwHolePatch
{
    /// <summary>
    /// Makes one empty corner list and one empty triangle list per sub-mesh, so the patch lines up
    /// with the mesh it cuts.
    /// </summary>
    public KwHolePatch(int subs)
    {
        for (int sub = 0; sub < subs; sub++)
        {
            Gone.Add([]);
            Added.Subs.Add([]);
        }
    }

    /// <summary>Corners of the whole mesh cut off, by sub-mesh.</summary>
    public List<List<int>> Gone { get; } = [];

    /// <summary>The bit of the inside that is shown instead.</summary>
    public KwHoleMesh Added { get; } = new();

    public bool Empty => Added.Count == 0 && Gone.TrueForAll(g => g.Count == 0);
}
