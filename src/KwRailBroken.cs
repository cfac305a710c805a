/*
 * Builds the mesh of a broken railing, either a hull rail that follows the ship's stations or a
 * roof rail that follows runs of points. Each stretch between two posts is numbered through
 * KwRailStretches.Part, and the set of broken numbers decides what is drawn. The low beam always
 * stays. The top rail is left out over broken stretches, which are merged where they meet and cut
 * back by a stub at each post that still stands. A post with every stretch beside it broken is
 * drawn half height with a splintered top, and a splinter closes each cut end lying between posts.
 * Def only hands a Shape closure to KwDef; the geometry is made when KwMesh.Build runs it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// What remains of a railing that has been broken, cut back to what still stands.
public static class KwRailBroken
{
    // What is left of a broken rail at a post that still stands.
    private const float Stub = 0.1f;

    // How far a splintered end reaches out.
    private const float Splinter = 0.08f;

    private const float Snapped = 0.22f;

    // The mesh of a railing with its broken stretches taken out; null when the saved piece is no
    // railing.
    public static Mesh Build(KwBpPiece piece, KwKeelLines keels, ICollection<int> broken)
    {
        // When the measures are neither a roof rail nor a hull span, Def returns null and that
        // null is passed straight back in place of a mesh.
        KwDef def = Def(piece, keels, broken);
        return def == null ? null : KwMesh.Build(def, false);
    }

    /// <summary>
    /// The roof form is tried before the hull form. The closures capture the broken collection
    /// itself, so it is read when the shape is built, not when Def is called.
    /// </summary>
    public static KwDef Def(KwBpPiece piece, KwKeelLines keels, ICollection<int> broken)
    {
        string measures = KwShipParts.Saved(piece);
        KwDef def = new("KW_gen", "Railing", "railing") { Wood = true };
        if (KwRoofRail.TryParse(measures, out KwRoofRail roof))
        {
            def.Shape = b => Roof(b, roof, broken);
        }
        else if (KwSpan.TryParse(measures, out KwSpan hull))
        {
            // The stations are kept on the def as well as captured by the shape that draws along
            // them.
            List<Station> stations = KwRailStretches.Stations(piece, hull, keels);
            float spacing = KwRailText.Spacing(hull.Rail);
            string sides = KwRailText.Sides(hull.Rail);
            def.Stations = stations;
            def.Shape = b => Hull(b, stations, spacing, sides, broken);
        }
        else
        {
            return null;
        }
        return def;
    }

    /// <summary>
    /// Draws each side from KwRailText.Sides in turn, and the side's index serves as the run number
    /// for KwRailStretches.Part, so each side breaks on its own. Bottom beams run along every
    /// station segment, the top rail only where Left leaves it, and a post stands at every spacing
    /// point.
    /// </summary>
    private static void Hull(MeshBuilder b, List<Station> st, float spacing, string sides, ICollection<int> broken)
    {
        List<float> posts = KwRailing.PostsAlong(st, spacing);
        List<float> drawn = KwRailing.Drawn(sides);
        for (int i = 0; i < drawn.Count; i++)
        {
            List<Vector2> gone = Gone(posts, broken, i, null, false);
            for (int s = 0; s + 1 < st.Count; s++)
            {
                HullSegment(b, st, s, drawn[i], gone);
            }
            foreach (Vector2 at in gone)
            {
                HullBreaks(b, st, drawn[i], at, posts);
            }
            for (int p = 0; p < posts.Count; p++)
            {
                // A hull rail is never treated as closed, so the first and last posts have only
                // one stretch beside them.
                HullPost(b, st, posts[p], drawn[i], Snaps(posts.Count - 1, false, broken, i, p, null, null));
            }
        }
    }

    private static void HullSegment(MeshBuilder b, List<Station> st, int s, float side, List<Vector2> gone)
    {
        float x0 = st[s].X, x1 = st[s + 1].X;
        // Edge is the outermost point of a station's half section: its x, times side, gives the
        // across coordinate, and its y gives the deck height.
        Vector2 e0 = Edge(st[s]), e1 = Edge(st[s + 1]);
        // The bottom beam, from 0 to 0.12 above the edge, spans the whole segment whatever is
        // broken.
        Solid.Hexa(b, Beam(x0, x1, side * e0.x, side * e1.x, e0.y, e1.y, 0f, 0.12f));
        foreach (Vector2 run in Left(x0, x1, gone))
        {
            // Heights are read with EdgeAt at the cut points, not at the stations, so a rail that
            // ends mid segment still sits on the edge there.
            Vector2 r0 = KwRailing.EdgeAt(st, run.x), r1 = KwRailing.EdgeAt(st, run.y);
            Solid.Hexa(b, Beam(run.x, run.y, side * r0.x, side * r1.x, r0.y, r1.y, 0.7f, 0.78f));
        }
    }

    private static void HullBreaks(MeshBuilder b, List<Station> st, float side, Vector2 gone, List<float> posts)
    {
        // The start of a gone stretch splinters forward (+x) into the gap, and its end splinters
        // backward (−x).
        foreach ((float at, float direction) in new[] { (gone.x, 1f), (gone.y, -1f) })
        {
            // An end that lies on a post belongs to a snapped post, which carries its own
            // splinter, so none is added here.
            if (AtPost(posts, at))
            {
                continue;
            }
            Vector2 edge = KwRailing.EdgeAt(st, at);
            // A height of 0.74 is mid height of the top rail (0.7 to 0.78), and the half sizes
            // 0.06 and 0.04 match the rail's cross section.
            Vector3 end = new(at, side * edge.x, edge.y + 0.7f + 0.04f);
            Splintered(b, end, new Vector3(direction, 0f, 0f), new Vector3(0f, 1f, 0f), 0.06f, 0.04f);
        }
    }

    private static void HullPost(MeshBuilder b, List<Station> st, float x, float side, bool snapped)
    {
        Vector2 e = KwRailing.EdgeAt(st, x);
        float y = side * e.x;
        // The post is kept its own half width, 0.05, inside the first and last stations so it does
        // not stand out past the rail's ends.
        float at = Mathf.Clamp(x, st[0].X + 0.05f, st[st.Count - 1].X - 0.05f);
        float almost = 0.05f;
        // A post starts on top of the bottom beam at 0.12, and a snapped one is cut to 0.34
        // instead of reaching the top rail at 0.7.
        float up = e.y + (snapped ? 0.34f : 0.7f);
        Solid.Box(b, new Vector3(at - almost, y - almost, e.y + 0.12f), new Vector3(at + almost, y + almost, up));
        if (snapped)
        {
            Splintered(b, new Vector3(at, y, up), new Vector3(0f, 0f, 1f), new Vector3(1f, 0f, 0f), almost, almost);
        }
    }

    /// <summary>
    /// Each roof run is a rail of its own, and its index is the run number for broken stretches.
    /// Posts are drawn only at the framed positions, while the stretch posts set the stretches that
    /// can break.
    /// </summary>
    private static void Roof(MeshBuilder b, KwRoofRail rail, ICollection<int> broken)
    {
        List<KwRoofRun> runs = KwRailStretches.Runs(rail);
        for (int r = 0; r < runs.Count; r++)
        {
            KwRoofRun run = runs[r];
            List<float> framed = KwRoofRailShape.Posts(run, rail.Spacing);
            List<float> posts = KwRailStretches.Posts(run, rail.Spacing);
            // More stretch posts than framed posts marks a run that closes on itself. Its last
            // stretch then joins back to post 0, which Gone and Snaps wrap around.
            bool closed = posts.Count > framed.Count;
            List<Vector2> gone = Gone(posts, broken, r, run, closed);
            for (int i = 0; i + 1 < run.Points.Count; i++)
            {
                RoofEdge(b, run, i, gone);
            }
            foreach (Vector2 at in gone)
            {
                RoofBreaks(b, run, at, posts);
            }
            for (int p = 0; p < framed.Count; p++)
            {
                // p indexes framed, but Snaps checks the stretches on either side of post p in the
                // stretch-post list.
                RoofPost(b, run, framed[p], Snaps(posts.Count - 1, closed, broken, r, p, run, posts));
            }
        }
    }

    private static void RoofEdge(MeshBuilder b, KwRoofRun run, int i, List<Vector2> gone)
    {
        // A segment can come in several pieces; each gets a bottom beam and the top rail less the
        // gone stretches.
        foreach (Vector2 piece in run.Pieces(i))
        {
            RoofBeam(b, run, i, piece, 0f, 0.12f);
            foreach (Vector2 span in Left(piece.x, piece.y, gone))
            {
                RoofBeam(b, run, i, span, 0.7f, 0.78f);
            }
        }
    }

    private static void RoofBeam(MeshBuilder b, KwRoofRun run, int i, Vector2 piece, float low, float high)
    {
        // A piece that starts or ends at a segment's corner, within 1e-3, is lengthened by 0.06,
        // half the beam width, so beams meeting at a corner overlap rather than leave a notch.
        float a = piece.x <= run.Along[i] + 1e-3f ? -0.06f : 0f;
        float e = piece.y >= run.Along[i + 1] - 1e-3f ? 0.06f : 0f;
        Vector2 at = run.At(i, piece.x) + run.Way(i) * a;
        Vector2 to = run.At(i, piece.y) + run.Way(i) * e;
        // The beam is 0.12 thick, laid inward from the run's line, so its centre lies 0.06 inside
        // the line, where posts and splinters are centred.
        Vector2 across = run.Inward(i) * 2f * 0.06f;
        Solid.Hexa(b, new[] { V(at, low), V(to, low), V(to + across, low), V(at + across, low), V(at, high), V(to, high), V(to + across, high), V(at + across, high) });
    }

    private static void RoofBreaks(MeshBuilder b, KwRoofRun run, Vector2 gone, List<float> posts)
    {
        foreach ((float at, float direction) in new[] { (gone.x, 1f), (gone.y, -1f) })
        {
            if (AtPost(posts, at))
            {
                continue;
            }
            // at is clamped to run.Length so that an end at the very last post still finds a
            // segment.
            int i = run.Segment(Mathf.Min(at, run.Length));
            Vector2 end = run.At(i, Mathf.Min(at, run.Length)) + run.Inward(i) * 0.06f;
            Vector2 outward = run.Way(i) * direction, across = run.Inward(i);
            Vector3 tip = V(end, 0.74f);
            Splintered(b, tip, new Vector3(outward.x, outward.y, 0f), new Vector3(across.x, across.y, 0f), 0.06f, 0.04f);
        }
    }

    private static void RoofPost(MeshBuilder b, KwRoofRun run, float at, bool snapped)
    {
        int i = run.Segment(at);
        Vector2 width = run.Way(i) * 0.05f, depth = run.Inward(i) * 0.05f;
        // The post's 0.1 square foot is centred on the beam's centreline and turned to the
        // segment's direction.
        Vector2 centre = run.At(i, at) + run.Inward(i) * 0.06f;
        Vector2[] foot = { centre - width - depth, centre + width - depth, centre + width + depth, centre - width + depth };
        float up = snapped ? 0.34f : 0.7f;
        Solid.Hexa(b, new[]
        {
            V(foot[0], 0.12f), V(foot[1], 0.12f), V(foot[2], 0.12f), V(foot[3], 0.12f),
            V(foot[0], up), V(foot[1], up), V(foot[2], up), V(foot[3], up)
        });
        if (snapped)
        {
            Splintered(b, V(centre, up), new Vector3(0f, 0f, 1f), new Vector3(width.x, width.y, 0f).normalized, 0.05f, 0.05f);
        }
    }

    // The broken stretches, joined where they meet, and cut back short of the posts that still
    // stand.
    private static List<Vector2> Gone(List<float> posts, ICollection<int> broken, int run, KwRoofRun roof, bool closed)
    {
        List<(Vector2 at, int first, int last)> runs = new();
        // Consecutive broken stretches merge: when the last run ended at post i, it is lengthened
        // to post i+1. Example: with posts at 0, 1, 2 and 3 and stretches 1 and 2 broken, this
        // gives one run from 1 to 3, with first post 1 and last post 3.
        for (int i = 0; i + 1 < posts.Count; i++)
        {
            if (!broken.Contains(KwRailStretches.Part(run, i)))
            {
                continue;
            }
            // On a roof, a broken stretch that only spans a gap has no rail, so it starts no run.
            if (roof != null && Gapped(roof, posts[i], posts[i + 1]))
            {
                continue;
            }
            if (runs.Count > 0 && runs[runs.Count - 1].last == i)
            {
                runs[runs.Count - 1] = (new Vector2(runs[runs.Count - 1].at.x, posts[i + 1]), runs[runs.Count - 1].first, i + 1);
            }
            else
            {
                runs.Add((new Vector2(posts[i], posts[i + 1]), i, i + 1));
            }
        }
        int count = posts.Count - 1;
        // Each end is cut back by Stub unless its post snaps. In the example, stretch 0 stands, so
        // post 1 does not snap and the run starts at 1.1. Post 3 has only stretch 2 beside it,
        // which is broken, so it snaps and the run ends at 3. On a closed run the last post is
        // post 0 again. A run left with no length is dropped.
        return runs.ConvertAll(g => new Vector2(
            g.at.x + (Snaps(count, closed, broken, run, g.first, roof, posts) ? 0f : Stub),
            g.at.y - (Snaps(count, closed, broken, run, closed && g.last == count ? 0 : g.last, roof, posts) ? 0f : Stub))).FindAll(p => p.y > p.x);
    }

    private static bool AtPost(List<float> posts, float at)
    {
        return posts.Exists(p => Mathf.Abs(p - at) < 0.01f);
    }

    // Whether a stretch lies over a gap in the run, where there is no rail to break.
    private static bool Gapped(KwRoofRun run, float from, float to)
    {
        // A gap counts only when it lies wholly within the stretch, allowing 0.01 at either end.
        return run.Gaps.Exists(g => g.x > from - 0.01f && g.y < to + 0.01f);
    }

    /// <summary>
    /// Checks the stretches k−1 and k on either side of post k, and on a closed run k−1 wraps to
    /// the last stretch. Stretches past the ends, and on a roof those over a gap, are skipped. Any
    /// remaining stretch that stands keeps the post whole, and with none left the post does not
    /// snap. Example with 3 stretches and 1 and 2 broken: posts 2 and 3 snap, post 1 does not.
    /// </summary>
    private static bool Snaps(int stretches, bool closed, ICollection<int> broken, int run, int k, KwRoofRun roof, List<float> posts = null)
    {
        bool any = false;
        foreach (int part in new[] { k - 1 < 0 && closed ? stretches - 1 : k - 1, k })
        {
            if (part < 0 || part >= stretches)
            {
                continue;
            }
            if (roof != null)
            {
                if (posts != null && Gapped(roof, posts[part], posts[part + 1]))
                {
                    continue;
                }
            }
            if (!broken.Contains(KwRailStretches.Part(run, part)))
            {
                return false;
            }
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Subtracts each gone interval from [from, to], keeping what lies before and after it, and
    /// drops pieces shorter than 1e-3. Example: from 0 to 2 with gone (1.1, 1.9) leaves (0, 1.1)
    /// and (1.9, 2), while a gone interval outside the range leaves it whole.
    /// </summary>
    private static List<Vector2> Left(float from, float to, List<Vector2> gone)
    {
        List<Vector2> left = new() { new(from, to) };
        foreach (Vector2 g in gone)
        {
            List<Vector2> next = new();
            foreach (Vector2 s in left)
            {
                if (g.x > s.x + 1e-3f)
                {
                    next.Add(new(s.x, Mathf.Min(s.y, g.x)));
                }
                if (g.y < s.y - 1e-3f)
                {
                    next.Add(new(Mathf.Max(s.x, g.y), s.y));
                }
            }
            left = next.FindAll(p => p.y - p.x > 1e-3f);
        }
        return left;
    }

    /// <summary>
    /// Makes a tapering block from a face at end, halfAcross by halfUp, to a tip face a quarter as
    /// wide and 0.15 as high. The tip is pushed Splinter out along outward and lifted by 0.4 of
    /// halfUp.
    /// </summary>
    private static void Splintered(MeshBuilder b, Vector3 end, Vector3 outward, Vector3 across, float halfAcross, float halfUp)
    {
        Vector3 up = Vector3.Cross(outward, across).normalized;
        Vector3 tip = end + outward.normalized * Splinter + up * (halfUp * 0.4f);
        Vector3 w = across.normalized * halfAcross, u = up * halfUp;
        Vector3 w0 = w * 0.25f, u0 = u * 0.15f;
        Solid.Hexa(b, new[] { end - w - u, tip - w0 - u0, tip + w0 - u0, end + w - u, end - w + u, tip - w0 + u0, tip + w0 + u0, end + w + u });
    }

    /// <summary>
    /// Gives the eight corners of a beam 0.12 wide across y, bottom four then top four. Its heights
    /// follow z0 at x0 and z1 at x1, each raised by low and high.
    /// </summary>
    private static Vector3[] Beam(float x0, float x1, float y0, float y1, float z0, float z1, float low, float high)
    {
        return new[]
        {
            new Vector3(x0, y0 - 0.06f, z0 + low), new Vector3(x1, y1 - 0.06f, z1 + low), new Vector3(x1, y1 + 0.06f, z1 + low), new Vector3(x0, y0 + 0.06f, z0 + low),
            new Vector3(x0, y0 - 0.06f, z0 + high), new Vector3(x1, y1 - 0.06f, z1 + high), new Vector3(x1, y1 + 0.06f, z1 + high), new Vector3(x0, y0 + 0.06f, z0 + high)
        };
    }

    private static Vector2 Edge(Station s)
    {
        return s.Half[s.Half.Length - 1];
    }

    private static Vector3 V(Vector2 p, float z)
    {
        return new Vector3(p.x, p.y, z);
    }
}
