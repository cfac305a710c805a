/*
 * Builds a part's opening meshes into three builders, one per material: frames in the tier's wood,
 * door leaves in the door wood, and irons. Every opening on every wall from KwOpeningSurfaces gets
 * a frame face and a lining through the wall's thickness. Leaves are added only when the part is
 * shut. The result always holds three meshes, even when a builder received nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// The meshes round a part's openings: each frame faced on the wall and
  /// lined through it, and, shut, each leaf in its place; with the wood of
  /// the part's tier and the irons.

  public static class KwOpeningLooks
  {
    public static Material Iron => KwTierMaterials.Of(KwLook.Iron);

    public static Material Wood(KwBiomeTier tier) => KwBiomeLooks.For(KwPart.Hull, tier);

    public static List<(Material, Mesh)> Dressed(string tool, string saved, bool shut, KwBiomeTier tier, KwSeatAt? seat)
    {
      var frames = new MeshBuilder(Vector3.zero);
      var doors = new MeshBuilder(Vector3.zero);
      var irons = new MeshBuilder(Vector3.zero);
      foreach (KwOpeningWall wall in KwOpeningSurfaces.Of(tool, saved, seat))
      {
        KwOpeningSurface s = wall.Surface;
        foreach (KwOpening o in wall.Openings)
        {
          (float width, float depth) = KwOpeningFrames.Width(o.Frame);
          (float low, float high) = s.Range(o.U);
          var ring = KwFrameRing.Of(o.Outline(0f), KwOpeningFrames.Grown(o, width), o.IsDoorway, o.Sill);
          // Iron-framed openings put their face into the irons builder, while the lining always
          // goes to frames.
          var pen = new KwFramePen(o.Frame == KwOpening.Iron ? irons : frames, s, low, high);
          pen.Face(ring, s.Proud + depth, s.Proud, 1);
          new KwFramePen(frames, s, low, high).Lining(ring, s.Proud, s.Proud - s.Thick);
          if (!shut) continue;
          foreach (KwLeafPlan leaf in KwOpeningLeaves.For(s, o))
            KwOpeningLeafMesh.Draw(leaf.Door ? doors : frames, irons, leaf,
              p => leaf.Hinge + KwMesh.ToKit(leaf.Turn * KwMesh.ToUnity(KwOpeningLeafMesh.Own(p))), tier);
        }
      }
      return new List<(Material, Mesh)>
      {
        (Wood(tier), frames.ToMesh("KW_opening_frames")),
        (KwDoorLooks.Wood(tier), doors.ToMesh("KW_opening_doors")),
        (Iron, irons.ToMesh("KW_opening_irons")),
      };
    }
  }
}
