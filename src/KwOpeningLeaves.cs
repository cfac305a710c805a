using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// The leaves an opening's cover is made of: a door or a pair, a lid
  /// hinged at its top or its foot, a pair of shutters, or a porthole's lid.

  public static class KwOpeningLeaves
  {
    public const float Thick = 0.05f;

    public static IEnumerable<KwLeafPlan> For(KwOpeningSurface s, KwOpening o)
    {
      float mid = o.Sill + o.Height / 2f;
      switch (o.Cover)
      {
        case KwOpening.Leaf:
          yield return Side(s, o, o.U0, o.Width, 1f, 95f);
          break;
        case KwOpening.DoubleDoor:
        case KwOpening.Shutters:
          float angle = o.Cover == KwOpening.Shutters ? 110f : 95f;
          yield return Side(s, o, o.U0, o.Width / 2f, 1f, angle);
          yield return Side(s, o, o.U0 + o.Width, o.Width / 2f, -1f, angle);
          break;
        case KwOpening.Up:
          // Hinged along its top, hanging down over the opening.
          yield return Plan(o, s.Point(o.U, o.Top, 0f), -s.Up(o.U, mid), s.Out(o.U, mid), new Vector3(o.Width, o.Height, Thick), 1f, 75f);
          break;
        case KwOpening.Down:
          yield return Plan(o, s.Point(o.U, o.Sill, 0f), s.Up(o.U, mid), s.Out(o.U, mid), new Vector3(o.Width, o.Height, Thick), 1f, 90f);
          break;
        case KwOpening.Lid:
          yield return Side(s, o, o.U0, o.Width, 1f, 100f);
          break;
      }
    }

    /// A leaf hinged upright at u, reaching along the wall (back along it for the second of a pair).
    static KwLeafPlan Side(KwOpeningSurface s, KwOpening o, float u, float reach, float rise, float angle)
    {
      float mid = o.Sill + o.Height / 2f;
      return Plan(o, s.Point(u, mid, 0f), s.Along(u, mid) * rise, s.Out(u, mid), new Vector3(o.Height, reach, Thick), rise, angle);
    }

    static KwLeafPlan Plan(KwOpening o, Vector3 hinge, Vector3 away, Vector3 out_, Vector3 size, float rise, float angle)
    {
      // The leaf's forward is away from the hinge and its up is outward; its x then lies along the hinge.
      Quaternion turn = Quaternion.LookRotation(KwMesh.ToUnity(away), KwMesh.ToUnity(out_));
      return new KwLeafPlan(o, hinge, turn, size, rise, angle);
    }
  }
}
