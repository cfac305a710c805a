using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// An opening's frame by its kind: how wide it stands round the opening
  /// and how far it stands out of the wall, and the outline it reaches to.

  public static class KwOpeningFrames
  {
    public static (float Width, float Depth) Width(string frame) => frame switch
    {
      KwOpening.Heavy => (0.09f, 0.05f),
      KwOpening.Iron  => (0.06f, 0.04f),
      _               => (0.05f, 0.03f),
    };

    /// The outline grown by the frame; a doorway's frame stops at its floor.
    public static List<Vector2> Grown(KwOpening o, float frame) =>
      o.Outline(frame).ConvertAll(p => o.IsDoorway ? new Vector2(p.x, Mathf.Max(p.y, o.Sill)) : p);
  }
}
