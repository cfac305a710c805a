using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
  /// The openings cut from a span's planking, and the slabs left once
  /// openings are cut out of them.

  public static class KwOpeningBoxes
  {
    public const float Least = 0.002f;

    /// Every opening the span's saved text places on its planking; none when
    /// it has no text.

    public static List<KwOpening> Planking(KwSpan span)
    {
      var all = new List<KwOpening>();
      // Spans with no saved opening text never parse anything.
      if (span.Openings.Length == 0) return all;
      foreach (var wall in KwOpeningSurfaces.Planking(span.Stations(), KwOpeningText.Read(span.Openings)))
        all.AddRange(wall.Openings);
      return all;
    }

    /// What's left of a slab once the holes are cut out of it, one hole at a
    /// time, with slivers thinner than `Least` dropped.

    public static List<Rect> Apart(Rect slab, List<Rect> holes)
    {
      var left = new List<Rect> { slab };
      foreach (var hole in holes)
      {
        var apart = new List<Rect>();
        foreach (var r in left) Cut(r, hole, apart);
        left = apart;
      }
      // Dropped only after every hole is cut, so a sliver can still be cut further before it goes.
      left.RemoveAll(r => r.width < Least || r.height < Least);
      return left;
    }

    /// The pieces of `r` left once `hole` is cut from it; `r` whole when the
    /// two don't overlap.

    private static void Cut(Rect r, Rect hole, List<Rect> into)
    {
      if (!r.Overlaps(hole)) { into.Add(r); return; }
      float y0 = Mathf.Max(r.yMin, hole.yMin), y1 = Mathf.Min(r.yMax, hole.yMax);
      // The full-width piece below the hole and the one above it take the corners, so the side
      // pieces below only span the overlap's height.
      if (hole.yMin > r.yMin) into.Add(Rect.MinMaxRect(r.xMin, r.yMin, r.xMax, y0));
      if (hole.yMax < r.yMax) into.Add(Rect.MinMaxRect(r.xMin, y1, r.xMax, r.yMax));
      if (hole.xMin > r.xMin) into.Add(Rect.MinMaxRect(r.xMin, y0, hole.xMin, y1));
      if (hole.xMax < r.xMax) into.Add(Rect.MinMaxRect(hole.xMax, y0, r.xMax, y1));
    }
  }
}
