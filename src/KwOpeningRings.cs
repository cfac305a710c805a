using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public static class KwOpeningRings
{
    /// <summary>
    /// Unused by the code shown here.
    /// </summary>
    const float Kept = 0.4f;

    // Added to the frame's width when a band's ring is first set.
    const float Spare = 0.02f;

    // A band narrower than this is no band at all.
    const float Least = 0.005f;

    // How much Fit narrows a band each round.
    const float Narrow = 0.8f;

    // How far a band's ring is kept inside either end of the hull's reach.
    const float End = 0.005f;

    /// <summary>
    /// Each opening bound to its surface. On a hull's planking each one is
    /// bound through a tunnel whose band is as wide as its frame and the slide
    /// its face asks for, narrowed until it lies within the hull's reach and
    /// clear of its neighbours.
    /// </summary>
    public static List<KwOpening> Bind(KwOpeningSurface surface, List<KwOpening> openings)
    {
        if (surface is not KwPlankSurface face || openings.Count == 0)
        {
            return openings.ConvertAll(o => o.On(surface));
        }
        // Every opening gets its own tunnel on the same face before any sizing, because Slide and
        // Fit read the tunnel.
        var bound = openings.ConvertAll(o => o.On(new KwOpeningTunnel(face, o)));
        var space = bound.ConvertAll(Slide);
        var rings = new List<float>();
        for (int i = 0; i < bound.Count; i++)
        {
            // The frame's width, or the slide spread over how hard the tunnel
            // may shove, whichever is more.
            rings.Add(Mathf.Max(KwOpeningFrames.Width(bound[i].Frame).Item1 + Spare, space[i] / 0.6f));
        }

        // Fit only ever shrinks rings, so it runs after the starting widths are all set.
        Fit(face, bound, rings);
        for (int i = 0; i < bound.Count; i++)
        {
            // A band too narrow to matter is none; an opening with no slide
            // shoves at full strength.
            float r = rings[i] < Least ? 0f : rings[i];
            // For example, a slide of 0.03 and a ring of 0.04 give strength 0.04 * 0.6 / 0.03 =
            // 0.8.
            Tunnel(bound[i]).Size(r, space[i] < 0.0001f ? 1f : r * 0.6f / space[i]);
        }
        return bound;
    }

    static KwOpeningTunnel Tunnel(KwOpening o) => (KwOpeningTunnel)o.Surface;

    /// <summary>
    /// How far the band's bend moves the face's fibre at worst round the
    /// opening's outline, times the face's thickness.
    /// </summary>
    static float Slide(KwOpening o)
    {
        var tunnel = Tunnel(o);
        float max = 0f;
        foreach (var own in o.Outline(0f))
        {
            var flat = tunnel.Face.Fibre(own.x, own.y);
            // The bend is taken at full weight, 1, so this is the largest shift the band can make
            // at each outline point.
            max = Mathf.Max(max, (tunnel.Bend(flat, tunnel.Face.Out(own.x, own.y), 1f) - flat).magnitude);
        }
        return max * tunnel.Face.Thick;
    }

    /// <summary>
    /// Each band narrowed until its ring lies within the hull's reach, then
    /// each pair narrowed together until their rings no longer overlap.
    /// </summary>
    static void Fit(KwPlankSurface face, List<KwOpening> bound, List<float> rings)
    {
        var (first, last) = face.Reach;
        for (int i = 0; i < bound.Count; i++)
        {
            // Stops once the band is too narrow to matter, even if it still
            // does not fit.
            while (rings[i] >= Least && !Within(bound[i].Outline(rings[i]), first + End, last - End))
            {
                // Each round keeps 0.8 of the width, so the loop ends within a bounded count
                // before the width drops under Least.
                rings[i] *= Narrow;
            }
        }

        for (int i = 0; i < bound.Count; i++)
        {
            for (int j = i + 1; j < bound.Count; j++)
            {
                // Both are narrowed together even if only one is wide; a pair fixed earlier can be
                // shrunk again by a later pair.
                while (Mathf.Max(rings[i], rings[j]) >= Least && Overlap(bound[i].Outline(rings[i]), bound[j].Outline(rings[j])))
                {
                    rings[i] *= Narrow;
                    rings[j] *= Narrow;
                }
            }
        }
    }

    static bool Within(List<Vector2> ring, float from, float to) => ring.TrueForAll(p => p.x > from && p.x < to);

    /// <summary>Whether two rings overlap: one having a line of the other on its outside says they do not.</summary>
    static bool Overlap(List<Vector2> a, List<Vector2> b) => !Apart(a, b) && !Apart(b, a);

    static bool Apart(List<Vector2> a, List<Vector2> b)
    {
        for (int i = 0; i < a.Count; i++)
        {
            var p = a[i];
            var edge = a[(i + 1) % a.Count] - p;
            // A point lying on the edge line counts as outside, so rings that only touch are taken
            // to be apart.
            if (b.TrueForAll(q => edge.x * (q.y - p.y) - edge.y * (q.x - p.x) <= 0f))
            {
                return true;
            }
        }
        return false;
    }
}
