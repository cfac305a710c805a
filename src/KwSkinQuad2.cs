using UnityEngine;

namespace Broadside;

/// <summary>A quad on a slat's own plane, wound either way, in the box's
/// plane coordinates: what <see cref="KwSkinFit.Over"/> asks of a hull quad.</summary>
public readonly struct KwSkinQuad2(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
{
  /// <summary>How far outside the quad <paramref name="p"/> sits, zero inside,
  /// by a ray-cast parity test and the distance to the nearest edge.</summary>
  public float Outside(Vector2 p)
  {
    bool inside = false;
    float near = float.MaxValue;
    Edge(p, p0, p1, ref inside, ref near);
    Edge(p, p1, p2, ref inside, ref near);
    Edge(p, p2, p3, ref inside, ref near);
    Edge(p, p3, p0, ref inside, ref near);
    return inside ? 0f : near;
  }

  private static void Edge(Vector2 p, Vector2 a, Vector2 b, ref bool inside, ref float near)
  {
    Vector2 d = b - a;
    // Parity test: each edge crossing the horizontal ray to the right of p toggles inside;
    // comparing the y signs first rules out a horizontal edge, so d.y is never zero in the
    // division.
    if ((a.y > p.y) != (b.y > p.y) && p.x < d.x * (p.y - a.y) / d.y + a.x) inside = !inside;
    // A zero-length edge is measured from its start point instead of dividing by zero.
    float t = d.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude) : 0f;
    // The distance is kept from every edge, since a point outside can be nearest any one.
    near = Mathf.Min(near, (a + d * t - p).magnitude);
  }
}
