/*
 * Cuts holes through a triangle mesh. Patch clips each candidate triangle of each submesh against
 * every hole it reaches, records the triangles it replaces and their new pieces, and can add rims
 * along the touched triangles. Join copies the original triangles, drops every replaced one and
 * appends each patch's pieces. Cut is the one-patch case.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Broadside
{
public static class KwHoleCut
{
    /// <summary>
    /// These bound the depth band around a hole in which triangles are clipped.
    /// </summary>
    public const float Outside = 0.08f;
    public const float Inside = 0.15f;
    public static KwHoleMesh Cut(KwHoleMesh mesh, List<KwHoleShape> holes,
        bool rims = true, KwHoleIndex index = null) =>
        Join(mesh, new List<KwHolePatch> { Patch(mesh, holes, rims, index) });
    public static KwHolePatch Patch(KwHoleMesh mesh, List<KwHoleShape> holes,
        bool rims = true, KwHoleIndex index = null)
    {
        var patch = new KwHolePatch(mesh.Subs.Count);
        // Per hole, this lists the submesh and triangle start of each triangle the hole reached,
        // for the rim builder.
        var touched = holes.ConvertAll(_ => new List<(int, int)>());
        for (var s = 0; s < mesh.Subs.Count; s++)
        {
            IEnumerable<int> pick;
            if (index == null)
            {
                pick = KwHoleIndex.All(mesh, s);
            }
            else
            {
                pick = index.Near(s, holes);
            }
            foreach (var t in pick)
                if (Triangle(mesh, patch.Added, s, t, holes, touched))
                    patch.Gone[s].Add(t);
        }
        for (var h = 0; h < holes.Count && rims; h++)
            KwHoleRim.Add(mesh, patch.Added, holes[h], touched[h]);
        return patch;
    }
    public static KwHoleMesh Join(KwHoleMesh mesh,
        List<KwHolePatch> patches)
    {
        var cut = mesh.Vertices();
        for (var s = 0; s < mesh.Subs.Count; s++)
        {
            cut.Subs[s].AddRange(mesh.Subs[s]);
            var gone = new List<int>();
            // Gone lists from all patches are pooled, and Drop ignores repeats.
            patches.ForEach(p => gone.AddRange(p.Gone[s]));
            Drop(cut.Subs[s], gone);
        }
        foreach (var patch in patches) cut.Append(patch.Added);
        return cut;
    }
    private static bool Triangle(KwHoleMesh mesh, KwHoleMesh added, int s,
        int t, List<KwHoleShape> holes,
        List<List<(int, int)>> touched)
    {
        var tris = mesh.Subs[s];
        List<List<KwHoleVertex>> into = null;
        List<KwHoleVertex> one = null;
        for (var h = 0; h < holes.Count; h++)
        {
            var a = mesh.Points[tris[t]];
            var b = mesh.Points[tris[t + 1]];
            var c = mesh.Points[tris[t + 2]];
            if (!Reaches(holes[h], a, b, c)) continue;
            touched[h].Add((s, t));
            // The list is built lazily, so a triangle that no hole reaches allocates nothing.
            if (into == null)
            {
                into = new List<List<KwHoleVertex>> {
                    (one = new List<KwHoleVertex>
                    {
                        mesh.Vertex(tris[t]), mesh.Vertex(tris[t + 1]),
                        mesh.Vertex(tris[t + 2])
                    })
                };
            }
            into = KwHoleClip.Minus(into, holes[h]);
        }
        // Minus returns the same ring when it is untouched, so a lone original means nothing
        // changed. An empty result still returns true, which removes the triangle.
        if (into == null || into.Count == 1 && into[0] == one) return false;
        foreach (var piece in into) Fan(added, added.Subs[s], piece);
        return true;
    }
    /// <summary>
    /// Takes the ones a list names off a triangle list, highest first,
    /// the last used to fill the hole one leaves, untouched.
    /// </summary>
    private static void Drop(List<int> tris, List<int> gone)
    {
        gone.Sort();
        // Walks from the highest start down and skips duplicates; every larger entry is already
        // gone, so the last triangle is never one still to remove. For starts 0, 3, 6 and 9 with
        // gone 3 and 9: 9 is simply removed, then 6 moves into slot 3, so the triangle order
        // changes.
        for (var i = gone.Count - 1; i >= 0; i--)
            if (i + 1 >= gone.Count || gone[i] != gone[i + 1])
            {
                var last = tris.Count - 3;
                for (var k = 0; k < 3 && gone[i] != last; k++)
                    tris[gone[i] + k] = tris[last + k];
                tris.RemoveRange(last, 3);
            }
    }
    public static bool Reaches(KwHoleShape hole, Vector3 a, Vector3 b, Vector3 c)
    {
        var (d, e, f) = (hole.Depth(a), hole.Depth(b), hole.Depth(c));
        // Rejects triangles outside the depth band, then those whose flat bounds miss the square
        // of half-width Reach.
        if (Mathf.Min(d, Mathf.Min(e, f)) > KwHoleCut.Outside
            || Mathf.Max(d, Mathf.Max(e, f)) < -KwHoleCut.Inside) return false;
        var (g, k, l) = (hole.Flat(a), hole.Flat(b), hole.Flat(c));
        var reach = hole.Reach;
        return Mathf.Max(g.x, Mathf.Max(k.x, l.x)) > -reach
            && Mathf.Min(g.x, Mathf.Min(k.x, l.x)) < reach
            && Mathf.Max(g.y, Mathf.Max(k.y, l.y)) > -reach
            && Mathf.Min(g.y, Mathf.Min(k.y, l.y)) < reach;
    }
    private static void Fan(KwHoleMesh cut, List<int> into,
        List<KwHoleVertex> piece)
    {
        var at = cut.Count;
        foreach (var v in piece) cut.Add(v);
        // A fan from the first vertex turns n vertices into n-2 triangles, which is correct for
        // the convex rings that clipping produces.
        for (var i = 1; i + 1 < piece.Count; i++)
        {
            into.Add(at);
            into.Add(at + i);
            into.Add(at + i + 1);
        }
    }
}
}
