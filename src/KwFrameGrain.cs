using UnityEngine;

namespace Broadside
{
  /// The grain laid along one run of a frame piece, mapping points on it to
  /// texture coordinates.

  public readonly struct KwFrameGrain
  {
    private readonly Vector3 a;
    private readonly Vector3 way;
    private readonly float along;
    private readonly float perMetre;
    private readonly Vector2 shift;

    public KwFrameGrain(Vector3 a, Vector3 c, float along, Vector2 shift, float perMetre)
    {
      this.a = a;
      this.along = along;
      this.shift = shift;
      this.perMetre = perMetre;
      Length = Vector3.Distance(a, c);
      // A zero-length run falls back to a fixed direction, so Uv never divides by zero.
      way = Length > 1e-6f ? (c - a) / Length : Vector3.right;
    }

    public float Length { get; }

    /// U along the run, V across it.

    public Vector2 Uv(Vector3 p)
    {
      var d = p - a;
      float u = Vector3.Dot(d, way);
      var v = d - way * u;
      // `along` carries on the distance already covered on the board, so U runs on across
      // segments. For example, along 1 and u 0.2 at 0.5 per metre give U 0.6.
      return new Vector2((along + u) * perMetre, v.magnitude * perMetre) + shift;
    }
  }
}
