using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
  /// <summary>The railing: a wooden rail topping a deck skin, one piece the whole length,
  /// its sides read off the railing's text - <see cref="KwRailText"/>.</summary>
  public static class KwRailing
  {
    /// <summary>The rail's height above the deck: the posts reach from the cap's top to
    /// here, and the top rail rests on them across the run.</summary>
    public const float RailHeight = 0.7f;

    /// <summary>
    /// The cap's height: the lower rail runs from the deck up to here, and the posts stand on it.
    /// </summary>
    public const float CapTop = 0.12f;

    /// <summary>
    /// The top rail's depth, from RailHeight up to 0.78.
    /// </summary>
    public const float TopRail = 0.08f;

    /// <summary>
    /// Half the rail's width across, either side of the deck's edge; the roof rail also runs its
    /// pipes this far past a segment's ends so corners close.
    /// </summary>
    public const float Half = 0.06f;

    /// <summary>Half the post's footstep.</summary>
    public const float Post = 0.05f;

    /// <summary>The least gap between posts stood at stations: less and the posts stand
    /// in a row.</summary>
    private const float StationGap = 0.9f;

    /// <summary>
    /// Builds a railing for a deck skin; the skin's name loses its first three characters, so it
    /// must have at least three. Snaps go at both ends on each drawn side.
    /// </summary>
    public static KwDef Railing(KwDef skin, float spacing = 0f, string sides = KwRailText.Both)
    {
      KwDef def = new KwDef("KW_rail_" + skin.Name.Substring(3), "Railing on " + skin.Label, "railing") { Wood = true, Stations = skin.Stations };
      def.Shape = b => RailShape(b, skin.Stations, spacing, sides);
      // The pivot sits at the first station and at the lowest edge height of all stations.
      def.Pivot = new Vector2(skin.Stations[0].X, skin.Stations.Min(st => Edge(st).y));
      Station first = skin.Stations[0];
      Station last = skin.Stations[skin.Stations.Count - 1];
      foreach (Station end in new[] { first, last })
      {
        Vector2 at = Edge(end);
        foreach (float side in Drawn(sides)) def.Snaps.Add(("Rail end", new Vector3(end.X, side * at.x, at.y)));
      }
      return def;
    }

    /// <summary>
    /// The side signs to draw, +1 portside then -1 starboard, kept only where the sides text has
    /// them.
    /// </summary>
    public static List<float> Drawn(string sides) => new[] { 1f, -1f }.Where(side => KwRailText.Has(sides, side)).ToList();

    /// <summary>The outboard edge at a station.</summary>
    private static Vector2 Edge(Station s) => s.Half[s.Half.Length - 1];

    /// <summary>The rails and posts, over each side it is kept on.</summary>
    private static void RailShape(MeshBuilder b, List<Station> st, float spacing, string sides)
    {
      List<float> posts = PostsAlong(st, spacing);
      foreach (float side in Drawn(sides))
      {
        for (int i = 0; i + 1 < st.Count; i++)
        {
          Vector2 a = Edge(st[i]), c = Edge(st[i + 1]);
          // Stations are walked in pairs, so a single station gives no rail at all, only posts.
          Solid.Hexa(b, Beam(st[i].X, st[i + 1].X, side * a.x, side * c.x, a.y, c.y, 0f, CapTop));
          Solid.Hexa(b, Beam(st[i].X, st[i + 1].X, side * a.x, side * c.x, a.y, c.y, RailHeight, 0.78f));
        }
        foreach (float x in posts) PostAt(b, st, x, side);
      }
    }

    private static void PostAt(MeshBuilder b, List<Station> st, float x, float side)
    {
      Vector2 edge = EdgeAt(st, x); float out_ = side * edge.x;
      // Posts are pulled a half-footstep inside the ends, so the end posts never overhang the
      // rail.
      float inside = Mathf.Clamp(x, st[0].X + Post, st[st.Count - 1].X - Post);
      Solid.Box(b, new Vector3(inside - Post, out_ - Post, edge.y + CapTop), new Vector3(inside + Post, out_ + Post, edge.y + RailHeight));
    }

    /// <summary>Where the posts stand along the rail: with a spacing, spaced evenly over
    /// the length from end to end; without one, at the stations, none closer than
    /// <see cref="StationGap"/> to the last, and always at the final station.</summary>
    public static List<float> PostsAlong(List<Station> st, float spacing)
    {
      List<float> posts = new List<float>();
      if (st.Count == 0) return posts;
      float ends = st[0].X, up = st[st.Count - 1].X - ends;
      if (spacing > 0f)
      {
        // The small subtraction keeps an exact multiple from gaining a gap: 3 m at 1 m spacing is
        // 3 gaps and 4 posts, not 4 gaps.
        int gaps = Mathf.Max(1, Mathf.CeilToInt(up / spacing - 0.001f));
        for (int i = 0; i <= gaps; i++) posts.Add(ends + up * i / gaps);
        return posts;
      }
      float last = float.MinValue;
      for (int i = 0; i < st.Count; i++)
      {
        // The final station always gets a post, even when it is nearer than StationGap to the one
        // before.
        if (st[i].X - last < StationGap && i != st.Count - 1) continue;
        posts.Add(last = st[i].X);
      }
      return posts;
    }

    /// <summary>The outboard edge at a given point along the deck, interpolated over the
    /// stations either side of it.</summary>
    public static Vector2 EdgeAt(List<Station> st, float x)
    {
      for (int i = 0; i + 1 < st.Count; i++)
      {
        // A point past the last station falls into the last pair, and the clamp below holds it at
        // that end.
        if (x > st[i + 1].X && i + 2 < st.Count) continue;
        float span = st[i + 1].X - st[i].X;
        // Stations sharing one X would divide by zero; there the first edge is taken.
        float u = span > 0.0001f ? Mathf.Clamp01((x - st[i].X) / span) : 0f;
        return Vector2.Lerp(Edge(st[i]), Edge(st[i + 1]), u);
      }
      // Reached only with fewer than two stations; an empty list throws here.
      return Edge(st[0]);
    }

    /// <summary>A rail segment's eight corners between two stations - laid along each
    /// station's own outboard edge, so it runs the line the deck's edge runs.</summary>
    private static Vector3[] Beam(float x0, float x1, float y0, float y1, float z0, float z1, float low, float high) => new[]
    {
      new Vector3(x0, y0 - Half, z0 + low), new Vector3(x1, y1 - Half, z1 + low), new Vector3(x1, y1 + Half, z1 + low), new Vector3(x0, y0 + Half, z0 + low),
      new Vector3(x0, y0 - Half, z0 + high), new Vector3(x1, y1 - Half, z1 + high), new Vector3(x1, y1 + Half, z1 + high), new Vector3(x0, y0 + Half, z0 + high)
    };
  }
}
