using UnityEngine;

#nullable disable
namespace Broadside;

// A sheet's cell as four triangles fanned from its middle, for testing how near a point lies.
public readonly struct KwSkinQuad {
  private readonly Vector3 mid;
  private readonly Vector3 plane;
  private readonly Vector3[] corners;
  private readonly Vector3[] normals;
  private readonly float radius;
  private readonly float bend;  // how far a corner strays off the cell's mean plane

  public KwSkinQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) {
    corners = new[] {a, b, c, d};
    mid = (a + b + c + d) / 4;
    normals = new Vector3[4];
    radius = 0;
    // The diagonals' cross gives a mean normal even when the four corners are not flat.
    plane = Vector3.Cross(c - a, d - b).normalized;
    bend = 0;
    for (var k = 0; k < 4; k++) {
      var normal = Vector3.Cross(corners[k] - mid, corners[(k + 1) % 4] - mid);
      // Degenerate triangles keep a zero normal; Triangle then falls back to edge distances.
      normals[k] = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.zero;
      radius = Mathf.Max(radius, (corners[k] - mid).magnitude);
      // Bend widens the plane test below, so a warped cell is not rejected where its corners stray
      // from the mean plane.
      bend = Mathf.Max(bend, Mathf.Abs(Vector3.Dot(corners[k] - mid, plane)));
    }
  }

  // Whether a point lies within reach of any of the cell's four triangles.
  public bool Near(Vector3 p, float reach) {
    // A default quad has no corners and is never near.
    if (corners == null || (p - mid).sqrMagnitude > (radius + reach) * (radius + reach))
      return false;
    if (plane != Vector3.zero && Mathf.Abs(Vector3.Dot(p - mid, plane)) > reach + bend)
      return false;
    for (var k = 0; k < 4; k++)
      if (Triangle(p, corners[k], corners[(k + 1) % 4], normals[k], reach)) return true;
    return false;
  }

  // Whether a point lies within reach of the triangle mid, a, b: over its face, or near an edge.
  private bool Triangle(Vector3 p, Vector3 a, Vector3 b, Vector3 n, float reach) {
    var depth = Vector3.Dot(p - mid, n);
    if (Mathf.Abs(depth) > reach) return false;
    var q = p - n * depth;
    // The projected point inside all three edges lies over the face; with a zero normal only edges
    // count.
    if (n != Vector3.zero && Side(q, mid, a, n) && Side(q, a, b, n) && Side(q, b, mid, n))
      return true;
    return Segment(p, mid, a) <= reach || Segment(p, a, b) <= reach || Segment(p, b, mid) <= reach;
  }

  private static bool Side(Vector3 q, Vector3 a, Vector3 b, Vector3 n) =>
    Vector3.Dot(Vector3.Cross(b - a, q - a), n) >= 0;

  // The distance from a point to the segment a, b.
  private static float Segment(Vector3 p, Vector3 a, Vector3 b) {
    var ab = b - a;
    // A zero-length segment measures to its start point.
    var t = ab.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0;
    return (a + ab * t - p).magnitude;
  }
}
