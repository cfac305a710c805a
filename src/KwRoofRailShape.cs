using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
  /// <summary>Building the roof's railing from its fixed edges, one pipe run at a time.
  /// A deck's perimeter is not one loop - fore, aft, and each side are separate stretches
  /// that only meet at the corners - so the edges are chained back together where their
  /// ends meet. One piece for the whole roof either way.</summary>
  public static class KwRoofRailShape
  {
    /// <summary>
    /// Every roof rail shares one name; the roof's own settings travel in its text, not the name.
    /// </summary>
    public static KwDef Def(KwRoofRail rail) => new KwDef("KW_gen", "Railing", "railing") { Wood = true, Shape = b => Shape(b, rail) };

    public static void Shape(MeshBuilder b, KwRoofRail rail)
    {
      Vector2 middle = Middle(rail.Edges);
      // Only railed edges are chained, so an unrailed side splits the perimeter into separate
      // runs.
      foreach (List<Vector2> line in Runs(rail.Railed))
      {
        KwRoofRun run = new KwRoofRun(line, middle, rail.Gaps);
        Rails(b, run);
        foreach (float at in Posts(run, rail.Spacing)) Column(b, run, at);
      }
    }

    /// <summary>The edges chained into runs of points, each run as long as its ends keep
    /// meeting another edge's.</summary>
    public static List<List<Vector2>> Runs(List<KwRoofSegment> edges)
    {
      // Edges under 1 cm are dropped, as they give no direction to chain or build along.
      List<KwRoofSegment> left = new List<KwRoofSegment>(edges.Where(e => e.Length > 0.01f));
      List<List<Vector2>> runs = new List<List<Vector2>>();
      while (left.Count > 0)
      {
        List<Vector2> run = new List<Vector2> { left[0].A, left[0].B };
        left.RemoveAt(0);
        // Grows at the end first, then the start, until no leftover edge touches either end.
        while (Grow(run, left, true) || Grow(run, left, false)) { }
        runs.Add(run);
      }
      return runs;
    }

    /// <summary>
    /// How close two ends must be to count as one point; also the post's half-width in Column.
    /// </summary>
    private const float Join = 0.05f;

    /// <summary>Joins a segment's end to the end of the run it touches, whichever way round.</summary>
    private static bool Grow(List<Vector2> run, List<KwRoofSegment> left, bool atEnd)
    {
      Vector2 end = atEnd ? run[run.Count - 1] : run[0];
      for (int i = 0; i < left.Count; i++)
      {
        bool same = (left[i].A - end).magnitude < Join, flip = (left[i].B - end).magnitude < Join;
        if (!same && !flip) continue;
        // A segment touching by its B end is taken reversed, so runs need no consistent winding.
        Vector2 next = same ? left[i].B : left[i].A;
        left.RemoveAt(i);
        if (atEnd) run.Add(next); else run.Insert(0, next);
        return true;
      }
      return false;
    }

    private const float Corner = 25f;

    /// <summary>Where posts stand along the run, in metres along it: at each corner of
    /// Corner degrees or more, and between corners at the posts' own pitch, rounded up
    /// across each stretch so the pitch never stretches.</summary>
    public static List<float> Posts(KwRoofRun run, float spacing)
    {
      List<float> posts = new List<float>();
      List<int> corners = run.Corners(Corner);
      for (int c = 0; c + 1 < corners.Count; c++)
      {
        float from = run.Along[corners[c]], to = run.Along[corners[c + 1]], span = to - from;
        // The pitch floor of 0.1 keeps a zero spacing from dividing by zero; rounding up keeps
        // posts no further apart than spacing.
        int pitches = Mathf.Max(1, Mathf.CeilToInt(span / Mathf.Max(spacing, 0.1f) - 0.001f));
        // Each stretch after the first skips its first post, which the previous stretch already
        // placed at the shared corner.
        for (int i = c != 0 ? 1 : 0; i <= pitches; i++) posts.Add(from + span * i / pitches);
      }
      // A ring's two ends are one point - the post at the far end coincides with the one
      // at the first.
      if ((run.Points[0] - run.Points[run.Points.Count - 1]).magnitude < Join) posts.RemoveAll(at => at > run.Length - 0.02f);
      // A gap has no rail, so no posts stand in it.
      posts.RemoveAll(at => run.Gaps.Any(g => at > g.x - Join && at < g.y + Join));
      // A rail end at a gap still needs a post of its own under it.
      foreach (Vector2 g in run.Gaps)
      {
        // A post just outside each gap end, added only inside the run and not within 0.1 of an
        // existing post.
        float[] ends = { g.x - Join, g.y + Join };
        posts.AddRange(ends.Where(at => at > 0.02f && at < run.Length - 0.02f && posts.All(p => Mathf.Abs(p - at) > 0.1f)));
      }
      posts.Sort();
      return posts;
    }

    /// <summary>The run's pipes, each carried a rail's half-width past the ends of its
    /// segment so the corners close.</summary>
    private static void Rails(MeshBuilder b, KwRoofRun run)
    {
      for (int s = 0; s + 1 < run.Points.Count; s++)
      {
        foreach (Vector2 part in run.Pieces(s))
        {
          // Only a piece that starts at the segment's own start is carried past it; a piece ending
          // at a gap stops flush.
          float first = part.x <= run.Along[s] + 0.001f ? -KwRailing.Half : 0f;
          float last = part.y >= run.Along[s + 1] - 0.001f ? KwRailing.Half : 0f;
          Vector2 a2 = run.At(s, part.x) + run.Way(s) * first, b2 = run.At(s, part.y) + run.Way(s) * last;
          Beam(b, a2, b2, run.Inward(s), 0f, 0.12f);
          Beam(b, a2, b2, run.Inward(s), 0.7f, 0.78f);
        }
      }
    }

    private static void Beam(MeshBuilder b, Vector2 a, Vector2 c, Vector2 inward, float low, float high)
    {
      // The pipe is a full rail width deep, built inward from the edge line.
      Vector2 back = inward * 2f * KwRailing.Half;
      Vector3[] box = { V(a, low), V(c, low), V(c + back, low), V(a + back, low), V(a, high), V(c, high), V(c + back, high), V(a + back, high) };
      Solid.Hexa(b, box);
    }

    /// <summary>A post standing between the cap and the top rail.</summary>
    private static void Column(MeshBuilder b, KwRoofRun run, float at)
    {
      int s = run.Segment(at);
      // The post is set inward by half a rail width to stand under the pipe's middle.
      Vector2 way = run.Way(s) * Join, inward = run.Inward(s), foot = run.At(s, at) + inward * KwRailing.Half;
      Vector2[] flat = { foot - way - inward * Join, foot + way - inward * Join, foot + way + inward * Join, foot - way + inward * Join };
      Vector3[] box = flat.Select(p => V(p, 0.12f)).Concat(flat.Select(p => V(p, 0.7f))).ToArray();
      Solid.Hexa(b, box);
    }

    /// <summary>
    /// The average of the edge midpoints, or the origin with no edges.
    /// </summary>
    public static Vector2 Middle(List<KwRoofSegment> edges)
    {
      Vector2 sum = Vector2.zero;
      foreach (KwRoofSegment e in edges) sum += (e.A + e.B) / 2f;
      return edges.Count > 0 ? sum / edges.Count : Vector2.zero;
    }

    private static Vector3 V(Vector2 p, float z) => new Vector3(p.x, p.y, z);
  }
}
