/*
 * Combines the rule and collision checks into one placement test. It also finds how far along a
 * step the ground stays level and unblocked.
 */
using UnityEngine;

namespace Broadside {
  public static class KwDecorWorld {

    public static bool Allows(KwDecorGrid grid, KwDecorPlan plan) {
      return KwDecorRules.Allowed(grid, plan) && KwDecorSolids.Clear(plan);
    }

    /// <summary>
    /// Five halvings over 0 to 0.5 of way give steps of 0.5/32, about 0.016 of it. The last proven
    /// point is returned, which is on itself if every test fails.
    /// </summary>
    public static Vector3 Line(Vector3 on, Vector3 way, float tolerance) {
      var low = 0f; var high = 0.5f;
      for (var pass = 0; pass < 5; pass++) {
        var mid = (low + high) / 2f;
        if (Floor(on, way, mid, tolerance)) low = mid; else high = mid;
      }
      return on + way * low;
    }

    /// <summary>
    /// Passes when no ray from 0.3 m above the start hits along the way, ground lies within 0.5 m
    /// plus tolerance below a point lifted 0.5 m, and that ground is within tolerance of the
    /// start's height.
    /// </summary>
    private static bool Floor(Vector3 on, Vector3 way, float mid, float tolerance) {
      var at = on + way * mid;
      RaycastHit ground;
      return !Physics.Raycast(on + Vector3.up * 0.3f, way, way.magnitude * mid, KwDecorSurface.RayMask, QueryTriggerInteraction.Ignore)
        && Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out ground, 0.5f + tolerance, KwDecorSurface.RayMask, QueryTriggerInteraction.Ignore)
        && Mathf.Abs(ground.point.y - on.y) <= tolerance;
    }
  }    // KwDecorWorld
}      // Broadside
