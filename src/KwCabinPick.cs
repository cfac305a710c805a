using UnityEngine;

namespace Broadside {
  /// What the player aims at to build on it: the open deck of a ship, or the
  /// roof of one of its cabins.
  public static class KwCabinPick {
    private static readonly string Deck = "KW_gen_deck";

    /// The open deck or roof the player is looking at, named by its piece,
    /// with the point hit, or null when away from one.
    public static KwClick? Section(Player player) {
      var view = GameCamera.instance.transform;
      if (!Physics.Raycast(view.position, view.forward, out var hit, 50f,
                           player.m_placeRayMask) || hit.normal.y < 0.7f)
        return null;
      var piece = hit.collider.GetComponentInParent<Piece>();
      return piece != null && Is(piece, hit.point)
               ? new KwClick(piece, hit.point, float.NaN) : (KwClick?)null;
    }

    /// True when a piece is deck, or the roof of one of a cabin's rows.
    public static bool Is(Piece piece, Vector3 point) {
      var prefab = Utils.GetPrefabName(piece.gameObject);
      return prefab == Deck ||
             KwHouses.IsPart(prefab) && KwCabinRoofs.OnRoof(piece, point);
    }

    public static bool IsCabin(Piece piece) =>
      KwHouses.IsPart(Utils.GetPrefabName(piece.gameObject));
  }
}
