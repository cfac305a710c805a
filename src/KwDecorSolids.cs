/*
 * Tests whether a planned decoration's space is free of colliders using overlap boxes on a fixed
 * set of layers. Standing pieces are lifted 0.06 m, hanging ones pushed 0.04 m along their facing,
 * and each half-extent shrinks by 0.04 so merely touching neighbours do not count.
 */
using System.Linq;
using UnityEngine;

namespace Broadside {
  public static class KwDecorSolids {
    private const float Shrink = 0.04f;
    private const float Lift = 0.06f;
    private const float Off = 0.04f;
    private static int mask;
    /// <summary>
    /// Only the hit count matters; zero means free.
    /// </summary>
    private static readonly Collider[] found = new Collider[4];

    private static int Mask {
      get {
        // Zero marks the mask as not yet built, so it is computed on first use.
        if (mask == 0)
          mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle",
                                   "character", "character_net", "character_noenv");
        return mask;
      }
    }

    public static bool Clear(KwDecorPlan plan) {
      var fit = plan.Kind.Fit;
      var shift = fit.Hangs ? plan.Rotation * Vector3.forward * Off : Vector3.up * Lift;
      var pose = Matrix4x4.TRS(plan.Position + shift, plan.Rotation, Vector3.one);
      var solids = plan.Kind.Solids;
      // With no listed solids, one box of the fit's size is used, centred half its height up and,
      // for hanging pieces, half its depth forward.
      if (solids.Count == 0)
        return Free(pose, new Vector3(0f, fit.Height / 2f, fit.Hangs ? fit.Depth / 2f : 0f), new Vector3(fit.Width, fit.Height, fit.Depth));
      foreach (var solid in solids)
        if (!Free(pose * solid.Item1, solid.Item2, solid.Item3)) return false;
      return true;
    }

    private static bool Free(Matrix4x4 pose, Vector3 centre, Vector3 size) {
      // Each half-extent keeps at least 0.01 m after shrinking.
      var half = Vector3.Max(Vector3.Scale(size * 0.5f, pose.lossyScale) - Vector3.one * Shrink, Vector3.one * 0.01f);
      return Physics.OverlapBoxNonAlloc(pose.MultiplyPoint3x4(centre), half, found, pose.rotation, Mask, QueryTriggerInteraction.Ignore) == 0;
    }
  }
}      // Broadside
