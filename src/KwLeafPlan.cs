using UnityEngine;

namespace Broadside
{
  /// One leaf that covers an opening: a door, a lid or a shutter. Its own
  /// frame has its hinge along x, reaches away from the hinge along z and is
  /// thick along y, outward; Size is its length along the hinge, its reach
  /// away from it and its thickness.

  public sealed class KwLeafPlan
  {
    public KwLeafPlan(KwOpening opening, Vector3 hinge, Quaternion turn, Vector3 size, float rise, float angle)
    {
      Opening = opening;
      Hinge = hinge;
      Turn = turn;
      Size = size;
      Rise = rise;
      Angle = angle;
    }

    public KwOpening Opening { get; }

    /// The middle of the hinge line, in the part's kit space.
    public Vector3 Hinge { get; }

    /// The leaf's turn, shut, in the part's own frame.
    public Quaternion Turn { get; }

    public Vector3 Size { get; }

    /// 1, or -1 for the second leaf of a pair, whose hinge runs the other way.
    public float Rise { get; }

    /// Degrees it swings open.
    public float Angle { get; }

    public bool Door => Opening.HasDoor;

    /// Only doors make a sound.
    public bool Quiet => !Door;

    public bool Round => Opening.Shape == KwOpening.Round;

    /// The collider's centre and size in the leaf's own frame.
    public (Vector3, Vector3) Box => (new Vector3(0f, Size.z / 2f, Size.y / 2f), new Vector3(Size.x, Size.z, Size.y));

    /// The line it turns about: its outer face going out, its inner face coming in.
    public Vector3 Pivot(float stage) => new Vector3(0f, stage >= 0f ? Size.z : 0f, 0f);
  }
}
