using System;
using UnityEngine;

namespace Broadside {
  /// <summary>Plans saved from a ship that faced backward on its dock are turned end for end, so the bow of the plans is the bow of the ship.</summary>
  public static class KwBpBow {
    private static readonly Quaternion Round = Quaternion.Euler(0f, 180f, 0f);

    /// <summary>Turns every piece half round about the middle of the plans when they face backward.</summary>
    public static void Fix(KwBlueprint blueprint) {
      if (blueprint.Pieces.Count == 0 || !Backward(blueprint)) return;
      // Mirroring z about the middle m is z' = 2m - z; with z from 0 to 10, m = 5 and a piece at 2
      // goes to 8.
      float target = 2f * Middle(blueprint);
      for (int i = 0; i < blueprint.Pieces.Count; i++) {
        KwBpPiece piece = blueprint.Pieces[i];
        // x is negated too, since a half turn about the up axis swaps port and starboard as well
        // as bow and stern.
        var at = new Vector3(-piece.Position.x, piece.Position.y, target - piece.Position.z);
        blueprint.Pieces[i] = new KwBpPiece(piece.Prefab, at, Round * piece.Rotation, piece.Data);
      }

      // Sorted again, because mirroring reverses the order by z.
      blueprint.Pieces.Sort((a, b) => a.Position.z.CompareTo(b.Position.z));
    }

    /// <summary>What the pieces' drive adds up to - backward if minus - as drawn.</summary>
    public static float Pull(KwBlueprint blueprint) {
      float pull = 0f;
      foreach (KwBpPiece piece in blueprint.Pieces) {
        float drive = piece.Prefab == "KW_gen_bowsprit" ? KwJibPlan.Power(blueprint, piece) :
            piece.Prefab == "KW_gen_sail" && KwMastSpec.TryParse(KwShipParts.Saved(piece), out var mast) ? mast.Power :
            0;
        // Sideways-facing drive (|dot| under 0.1) adds nothing, so a square-rigged sail across the
        // hull does not tip the sign.
        float fore = Vector3.Dot(piece.Rotation * Vector3.forward, Vector3.forward);
        pull += Mathf.Abs(fore) < 0.1f ? 0 : Mathf.Sign(fore) * drive;
      }

      return pull;
    }

    /// <summary>By where the rudder sits when there is one, by which way the sails pull otherwise.</summary>
    private static bool Backward(KwBlueprint blueprint) {
      KwBpPiece rudder = blueprint.Pieces.Find(p => KwRudder.Is(p.Prefab));
      // A rudder past the middle towards +z means the stern is at +z; without a rudder, only a
      // clear negative pull (under -0.01) counts as backward.
      return rudder != null ? rudder.Position.z > Middle(blueprint) : Pull(blueprint) < -0.01f;
    }

    private static float Middle(KwBlueprint blueprint) {
      // Only called with at least one piece; empty plans return before this in Fix.
      float low = float.MaxValue;
      float high = float.MinValue;
      foreach (KwBpPiece piece in blueprint.Pieces) {
        low = Mathf.Min(low, piece.Position.z);
        high = Mathf.Max(high, piece.Position.z);
      }

      return (low + high) / 2;
    }
  }
}
