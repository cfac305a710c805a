using UnityEngine;

namespace Broadside;

/// <summary>Fits a skin slat to a hull quad between two frames, and measures how
/// much of the quad falls outside it.</summary>
public static class KwSkinFit
{
  /// <summary>A slat's thickness, in metres</summary>
  public const float Thick = 0.1f;

  /// <summary>Added on each side of the quad's extent</summary>
  public const float Margin = 0.01f;

  /// <summary>The least a slat measures along and across</summary>
  public const float Least = 0.12f;

  /// <summary>The slat runs along the summed side edges of the quad</summary>
  public const int Along = 0;

  /// <summary>As <see cref="Along"/>, but the slat's up axis is taken first, from
  /// the quad's end edges</summary>
  public const int Upright = 1;

  /// <summary>As <see cref="Along"/>, but the slat runs along the quad's second
  /// side edge alone</summary>
  public const int Top = 2;

  /// <summary>Fits a slat to the quad a0/a1/c1/c0, set in from its outer face by
  /// <paramref name="stand"/></summary>
  /// <param name="off">The farthest any corner lies off the slat's plane</param>
  public static bool Of(Vector3 a0, Vector3 a1, Vector3 c0, Vector3 c1,
    Vector3 outward, float stand, int lay, out KwSkinBox box, out float off)
  {
    box = default;
    off = 0f;

    // Top takes the along axis from the c1–a1 edge alone; the others sum both side edges, and the
    // rise is always the sum of the end edges.
    if (!Axes(lay == Top ? c1 - a1 : c0 - a0 + c1 - a1,
      a1 - a0 + c1 - c0, outward, lay == Upright, out Vector3 along,
      out Vector3 rise, out Vector3 normal)) return false;

    // The corners are measured from their average, so lo and hi straddle zero.
    Vector3 centre = (a0 + a1 + c0 + c1) / 4f;
    Vector2 lo = Vector2.positiveInfinity, hi = Vector2.negativeInfinity;
    Seen(a0 - centre, along, rise, normal, ref lo, ref hi, ref off);
    Seen(a1 - centre, along, rise, normal, ref lo, ref hi, ref off);
    Seen(c0 - centre, along, rise, normal, ref lo, ref hi, ref off);
    Seen(c1 - centre, along, rise, normal, ref lo, ref hi, ref off);

    Rect size = Clamped(Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y));
    // The box is moved to the clamped extent's centre, which can lie off the corner average when
    // the quad is lopsided.
    Vector3 at = centre + along * size.center.x + rise * size.center.y
      + normal * (stand - Thick / 2f);
    // Size is thickness, then rise extent, then along extent, the order KwSkinBox expects.
    box = new KwSkinBox(at, along, rise, normal, new Vector3(Thick, size.height, size.width));
    return true;
  }

  private static void Seen(Vector3 v, Vector3 along, Vector3 rise, Vector3 normal,
    ref Vector2 lo, ref Vector2 hi, ref float off)
  {
    Vector2 p = new(Vector3.Dot(v, along), Vector3.Dot(v, rise));
    lo = Vector2.Min(lo, p);
    hi = Vector2.Max(hi, p);
    off = Mathf.Max(off, Mathf.Abs(Vector3.Dot(v, normal)));
  }

  /// <summary>How far the slat's face reaches outside the hull quad, measured at
  /// the face's corners. The quad is a0/a1/c1/c0, one side edge between a0 and c0,
  /// the other between a1 and c1.</summary>
  public static float Over(KwSkinBox box, Vector3 a0, Vector3 a1,
    Vector3 c0, Vector3 c1)
  {
    KwSkinQuad2 quad = new(On(box, a0), On(box, a1), On(box, c1), On(box, c0));
    Rect face = box.Face;

    return Mathf.Max(
      Mathf.Max(quad.Outside(face.min), quad.Outside(face.max)),
      Mathf.Max(quad.Outside(new Vector2(face.xMin, face.yMax)), quad.Outside(new Vector2(face.xMax, face.yMin))));
  }

  /// <summary>A point on a slat's box plane, in the box's own plane
  /// coordinates, for <see cref="Over"/></summary>
  private static Vector2 On(KwSkinBox box, Vector3 p)
    => new(Vector3.Dot(p - box.Centre, box.Along), Vector3.Dot(p - box.Centre, box.Up));

  /// <summary>A point on the plane the slat was fitted to, from the slat and the
  /// same <paramref name="stand"/></summary>
  public static Vector3 Plane(KwSkinBox box, float stand)
    => box.Centre + box.Out * (Thick / 2f - stand);

  /// <summary>Two orthogonalised axes from a cut's along and rise vectors, with
  /// the normal turned to face <paramref name="outward"/>. With
  /// <paramref name="upright"/>, the rise is kept and the along axis sheared onto it.</summary>
  private static bool Axes(Vector3 along, Vector3 rise, Vector3 outward, bool upright,
    out Vector3 u, out Vector3 v, out Vector3 n)
  {
    Vector3 a = upright ? rise : along;
    Vector3 b = upright ? along : rise;
    // A zero-length first axis leaves no direction to fit to.
    if (a.sqrMagnitude < 1e-8f) { u = v = n = Vector3.zero; return false; }

    a.Normalize();
    // Gram–Schmidt: the second axis loses its part along the first, so the two end up square; if
    // it was parallel, nothing is left.
    b -= a * Vector3.Dot(b, a);
    if (b.sqrMagnitude < 1e-8f) { u = v = n = Vector3.zero; return false; }

    b.Normalize();
    Vector3 alongAxis = upright ? b : a, riseAxis = upright ? a : b;
    u = alongAxis;
    v = riseAxis;

    n = Vector3.Cross(u, v);
    // The normal is flipped toward outward so the slat's outer face does not depend on the quad's
    // winding.
    n = Vector3.Dot(n, outward) < 0f ? -n : n;
    return true;
  }

  /// <summary>The quad's extent grown by <see cref="Margin"/> each side and to at
  /// least <see cref="Least"/> an edge, centred on itself</summary>
  private static Rect Clamped(Rect r)
  {
    // E.g. a quad 0.05 by 0.4 m becomes 0.12 by 0.42 m: the margin adds 0.02 and Least lifts the
    // short edge.
    float w = Mathf.Max(r.width + Margin * 2f, Least), h = Mathf.Max(r.height + Margin * 2f, Least);
    return new Rect(r.center.x - w / 2f, r.center.y - h / 2f, w, h);
  }
}
