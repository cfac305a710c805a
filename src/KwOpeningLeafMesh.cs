using System;
using UnityEngine;

namespace Broadside
{
  /// A leaf's wood and its irons: a door's boards, ledges and straps as its
  /// tier has them, or the boards of a lid or a shutter.

  public static class KwOpeningLeafMesh
  {
    /// The leaf's own frame, from its drawing's (along the hinge, away from it, thickness).
    public static readonly Func<Vector3, Vector3> Own = p => new Vector3(p.y, p.x, p.z);

    public static void Draw(MeshBuilder wood, MeshBuilder iron, KwLeafPlan leaf, Func<Vector3, Vector3> place, KwBiomeTier tier)
    {
      if (leaf.Door)
        KwDoorMesh.Draw(wood, iron, leaf, KwDoorLooks.Style(tier), place);
      else
        KwLeafBoards.Draw(wood, KwLeafBoards.Outline(leaf), leaf.Size.y, leaf.Size.z, place);
    }
  }
}
