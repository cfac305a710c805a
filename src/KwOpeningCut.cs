using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
  /// A flat piece with openings cut out of it, left as pieces without holes:
  /// the piece below and above each hole, and beside it the piece on each
  /// side, strip by strip between the hole's corners. Holes are taken as
  /// convex, as every opening's outline is.

  public static class KwOpeningCut
  {
    /// Whether the piece's bounds reach into the rectangle at all.
    public static bool Touches<T>(List<T> part, Func<T, Vector2> at, Rect bound)
    {
      var points = part.ConvertAll(p => at(p));
      return points.Max(p => p.x) > bound.xMin && points.Min(p => p.x) < bound.xMax
        && points.Max(p => p.y) > bound.yMin && points.Min(p => p.y) < bound.yMax;
    }

    /// The piece with every hole that reaches it cut out; no holes leave it whole.
    public static List<List<T>> Apart<T>(List<T> part, Func<T, Vector2> at, Func<T, T, float, T> lerp, List<List<Vector2>> holes)
    {
      var pieces = new List<List<T>> { part };
      foreach (var hole in holes ?? new List<List<Vector2>>())
      {
        Rect bound = Rect.MinMaxRect(hole.Min(p => p.x), hole.Min(p => p.y), hole.Max(p => p.x), hole.Max(p => p.y));
        pieces = pieces.SelectMany(p => Touches(p, at, bound) ? Apart(p, at, lerp, hole) : new List<List<T>> { p }).ToList();
      }
      return pieces;
    }

    public static List<List<T>> Apart<T>(List<T> part, Func<T, Vector2> at, Func<T, T, float, T> lerp, List<Vector2> hole)
    {
      const float Far = 1e6f;
      float bottom = hole.Min(p => p.y), top = hole.Max(p => p.y);
      var pieces = new List<List<T>>
      {
        KwClip.Between(part, p => at(p).y, lerp, -Far, bottom),
        KwClip.Between(part, p => at(p).y, lerp, top, Far),
      };
      var heights = hole.Select(p => p.y).Distinct().OrderBy(y => y).ToList();
      for (int k = 0; k + 1 < heights.Count; k++)
      {
        float y0 = heights[k], y1 = heights[k + 1];
        if (y1 - y0 < 1e-5f) continue;
        var strip = KwClip.Between(part, p => at(p).y, lerp, y0, y1);
        if (strip.Count < 3) continue;
        // The hole's sides are straight between two corner heights, so each is a line there.
        var (l0, r0) = Across(hole, y0 + 1e-5f);
        var (l1, r1) = Across(hole, y1 - 1e-5f);
        Func<T, float> share = p => (at(p).y - y0) / (y1 - y0);
        pieces.Add(KwClip.Between(strip, p => at(p).x - (l0 + (l1 - l0) * share(p)), lerp, -Far, 0f));
        pieces.Add(KwClip.Between(strip, p => at(p).x - (r0 + (r1 - r0) * share(p)), lerp, 0f, Far));
      }
      return pieces.FindAll(p => p.Count >= 3);
    }

    /// Where the hole's edges cross a height: its left and right.
    static (float, float) Across(List<Vector2> hole, float y)
    {
      float left = float.MaxValue, right = float.MinValue;
      for (int k = 0; k < hole.Count; k++)
      {
        Vector2 p = hole[k], q = hole[(k + 1) % hole.Count];
        if ((p.y - y) * (q.y - y) > 0f || Mathf.Approximately(p.y, q.y)) continue;
        float x = Mathf.Lerp(p.x, q.x, (y - p.y) / (q.y - p.y));
        left = Mathf.Min(left, x);
        right = Mathf.Max(right, x);
      }
      return (left, right);
    }
  }
}
