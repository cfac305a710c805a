using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// The opening's outline cut into horizontal bands, each given by its
  /// centroid, area and sill.

  public static class KwOpeningBands
  {
    public const float Step = 0.25f;

    /// Cuts the outline into equal bands no taller than a step and gives each
    /// band's centroid, area and sill; a band with no area is left out.

    public static List<(Vector2 centre, float width, float sill)> Of(KwOpening o)
    {
      var bands = new List<(Vector2, float, float)>();
      var outline = o.Outline();
      // The 0.01 slack keeps heights a hair over a whole number of steps from gaining an extra
      // sliver band. A height of 0.6 gives 3 bands of 0.2.
      int count = Mathf.Max(1, Mathf.CeilToInt(o.Height / Step - 0.01f));
      float height = o.Height / count;
      for (int i = 0; i < count; i++)
      {
        float sill = o.Sill + i * height;
        var band = Clip(Clip(outline, sill, 1), sill + height, -1);
        float s = KwOpeningShape.Signed(band);
        // The band's area is stored in the width slot.
        if (Mathf.Abs(s) > 1e-5f) bands.Add((Middle(band, s), Mathf.Abs(s), sill));
      }
      return bands;
    }

    /// The ring cut at height `z`: `way` 1 keeps the part at or above it, -1
    /// the part at or below it.

    private static List<Vector2> Clip(List<Vector2> ring, float z, float way)
    {
      var r = new List<Vector2>();
      for (int j = 0; j < ring.Count; j++)
      {
        var p = ring[j];
        var q = ring[(j + 1) % ring.Count];
        float dp = way * (p.y - z), dq = way * (q.y - z);
        if (dp >= 0) r.Add(p);
        // Adds the point where the edge crosses z, between a kept end and a dropped one.
        if (dp * dq < 0) r.Add(Vector2.Lerp(p, q, dp / (dp - dq)));
      }
      return r;
    }

    /// The centroid of the ring's own area.

    private static Vector2 Middle(List<Vector2> ring, float signed)
    {
      var m = Vector2.zero;
      for (int j = 0; j < ring.Count; j++)
      {
        var p = ring[j];
        var q = ring[(j + 1) % ring.Count];
        m += (p + q) * (p.x * q.y - q.x * p.y);
      }
      // The shoelace centroid, the sum over 6 times the signed area; the same sign is used in
      // both, so winding doesn't matter.
      return m / (6 * signed);
    }
  }
}
