using UnityEngine;

namespace Broadside {
  // What lies below and around a ladder's top: how far down it reaches to the floor under it, and whether
  // the edge it stands on is open.
  public static class KwLadderDrop {
    /// <summary>
    /// Below is both how far under the top the ray starts and the extra added to the drop.
    /// </summary>
    public const float Below = 0.3f;
    public const float Inset = 0.065f;
    private const float Carry = 0.35f;
    private const float Stands = 0.25f;
    private const float Beyond = 0.25f;
    private const float Over = 0.5f;
    private const float Above = 1.5f;

    private static readonly string Deck = "KW_gen_deck";
    private static readonly RaycastHit[] Hits = new RaycastHit[32];

    // How far the top of the ladder sits above the floor below it, plus a little more, or zero where nothing
    // carries it there.
    public static float Drop(Vector3 top, Vector3 facing, Transform from, bool onFloor) {
      // When onFloor is set, a hit that is not a floor gives zero, as nothing was found.
      if (!Under(top, facing, from, out var hit) || onFloor && !Floor(hit)) { return 0; }
      return hit.distance + Below;
    }

    // The nearest thing below the top, leaving out the given transform's own colliders.
    public static bool Under(Vector3 top, Vector3 facing, Transform from, out RaycastHit hit) {
      // Inset moves the ray a little out from the edge so it misses the edge's own piece.
      return First(top + facing * Inset + Vector3.down * Below, 6f, from, out hit);
    }

    // Why the edge cannot take a ladder: something carrying on beyond it, or something standing on it.
    public static string Clear(Vector3 top, Vector3 outward, Transform from) {
      // A hit just beyond the edge, from 0.5 above it down to 0.35 below it, means the surface
      // carries on.
      if (First(top + outward * Beyond + Vector3.up * Over, 0.85f, from, out _)) {
        return "That edge is not open there: something carries on from it";
      }

      // Here no transform is left out, so anything inside the edge from 1.5 above it down to 0.25
      // above it counts.
      return First(top - outward * Beyond + Vector3.up * Above, 1.25f, null, out _) ? "Something stands on the edge there" : null;
    }

    // The nearest hit straight down, skipping anything under the transform to leave out.
    private static bool First(Vector3 from, float length, Transform leave, out RaycastHit first) {
      first = default;
      var nearest = float.MaxValue;
      // Without a local player the mask is -5, every layer but layer 2.
      var mask = Player.m_localPlayer != null ? Player.m_localPlayer.m_placeRayMask : -5;
      // RaycastNonAlloc fills a shared buffer of 32, so hits past 32 are dropped and calls must
      // stay on one thread.
      var count = Physics.RaycastNonAlloc(from, Vector3.down, Hits, length, mask, QueryTriggerInteraction.Ignore);
      for (var i = 0; i < count; i++) {
        var hit = Hits[i];
        if (hit.distance >= nearest || leave != null && hit.collider.transform.IsChildOf(leave)) { continue; }
        nearest = hit.distance;
        first = hit;
      }

      return nearest < float.MaxValue;
    }

    // Floors are a deck's sole, a deck piece, a hatch, or a cabin's roof.
    public static bool Floor(RaycastHit hit) {
      if (hit.collider.name == "sole") { return true; }
      var piece = hit.collider.GetComponentInParent<Piece>();
      return piece != null && (Utils.GetPrefabName(piece.gameObject) == Deck
                               || Utils.GetPrefabName(piece.gameObject).StartsWith("KW_hatch_", System.StringComparison.Ordinal)
                               || KwCabinRoofs.Roof(piece, out _, out _));
    }
  }
}
