using UnityEngine;

namespace Broadside
{
  /// The leaves of a part's openings for a preview: hung as the real ones
  /// are, posed part open so they read as leaves, and touching nothing.

  public static class KwOpeningGhostLooks
  {
    public static void Leaves(Transform leaves, KwOpeningSite site, string text, float open, KwSeatAt seat)
    {
      foreach (KwOpeningWall wall in KwOpeningSurfaces.Of(site.Tool, text, seat))
        foreach (KwOpening o in wall.Openings)
          foreach (KwLeafPlan leaf in KwOpeningLeaves.For(wall.Surface, o))
          {
            GameObject made = KwLeafSwing.Make(leaves, leaf, "leaf", site.Tier);
            Object.Destroy(made.GetComponent<Collider>());
            KwLeafSwing.Pose(made.transform, made.transform.localRotation, leaf, open);
          }
    }
  }
}
