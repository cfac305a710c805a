using UnityEngine;

namespace Broadside {
  // The measurements a hammock line must keep to.
  public static class KwHammockRules {
    /// <summary>
    /// Standard (about 0.79) is the bars' height over the floor. MaxDrop is the most the rope ends
    /// may stand over the bars. Hook is the rope height over the higher base when both ends are
    /// posts.
    /// </summary>
    public const float MinApart = 2.2f, MaxApart = 4f, Walkable = 0.7f,
      Hook = 1.25f, StandardApart = 2.6f,
      MinPeg = 0.9f, MaxPeg = 2.2f, MinDrop = 0.46f,
      RopeSlope = 0.6f, MaxDrop = 3.2f, Standard = 0.78999996f,
      Clear = 0.2f, MostOver = 1.3f;

    /// <summary>
    /// up must be of unit length.
    /// </summary>
    public static Vector3 Flat(Vector3 v, Vector3 up)
      => v - up * Vector3.Dot(v, up);
    public static float Height(Vector3 p, Vector3 up) => Vector3.Dot(p, up);

    // Where each end's ropes meet. A hook holds them at its eye; a post
    // holds them on its peg, PegIn along the line from its base.
    public static (Vector3 a, Vector3 b) Ropes(
        (Vector3 at, Vector3 face, bool post) a,
        (Vector3 at, Vector3 face, bool post) b, Vector3 up) {
      var along = Flat(b.at - a.at, up).normalized;
      var hookA = KwHammockParts.HookRope(a.at, a.face, up);
      var hookB = KwHammockParts.HookRope(b.at, b.face, up);
      var (pa, pb) = Pegs(a, b, hookA, hookB, up);
      var ropeA = a.post ? a.at + along * KwHammockParts.PegIn + up * pa : hookA;
      // B's peg sits PegIn back towards A, which is why the sign is minus.
      var ropeB = b.post ? b.at - along * KwHammockParts.PegIn + up * pb : hookB;
      return (ropeA, ropeB);
    }

    // How high each post's peg stands over its base. Two posts hold their
    // ropes a set height over the higher base; a post facing a hook
    // matches the hook's eye.
    static (float a, float b) Pegs(
        (Vector3 at, Vector3 face, bool post) a,
        (Vector3 at, Vector3 face, bool post) b,
        Vector3 hookA, Vector3 hookB, Vector3 up) {
      float groundA = Height(a.at, up);
      float groundB = Height(b.at, up);
      // Bases at 0 and 0.5 want 1.75, giving pegs of 1.75 and 1.25. A clamp into 0.9–2.2 can leave
      // the two ropes at different heights.
      float wanted = a.post && b.post
        ? Mathf.Max(groundA, groundB) + Hook
        : Height(a.post ? hookB : hookA, up);
      return (Mathf.Clamp(wanted - groundA, MinPeg, MaxPeg),
        Mathf.Clamp(wanted - groundB, MinPeg, MaxPeg));
    }

    // The lowest and highest the bars may hang between these rope ends.
    public static (float min, float max) Bars(Vector3 ropeA, Vector3 ropeB,
        Vector3 up) {
      var span = Flat(ropeB - ropeA, up).magnitude;
      var ha = Height(ropeA, up);
      var hb = Height(ropeB, up);
      // lo keeps the higher rope within MaxDrop, and hi keeps the lower rope at least Drop above
      // the bars.
      return (Mathf.Max(ha, hb) - MaxDrop,
        Mathf.Min(ha, hb) - Drop(span));
    }

    // How far the ropes fall to the bars, for the cloth that fits this span.
    public static float Drop(float span)
      => Mathf.Max(MinDrop, RopeSlope * (span
        - KwHammockShape.ClothFor(span)) * 0.5f);
  }
}
