using UnityEngine;

namespace Broadside {
  // Climbing a ladder: from below you come out on the floor at its top, facing away from it; from above you
  // go down to its foot, or onto whatever floor lies nearer below.
  public sealed class KwLadderClimb : MonoBehaviour, Interactable, Hoverable {
    /// <summary>
    /// Kit offsets from the ladder: Out is how far out the rungs stand, Behind how far back the
    /// landings start, Reach the hand range, Under how far above its top you may stand and still
    /// grab it.
    /// </summary>
    private const float Out = 0.45f;
    private const float Behind = 0.55f;
    private const float Reach = 2.5f;
    private const float Under = 0.3f;
    /// <summary>
    /// Landings tried in order, nearest behind the ladder first, then to the sides, in front, and
    /// further back; the first that fits the body wins.
    /// </summary>
    private static readonly Vector2[] Spots = {
      new Vector2(-Behind, 0), new Vector2(0, 0.7f), new Vector2(0, -0.7f), new Vector2(Behind, 0),
      new Vector2(-Behind, 0.6f), new Vector2(-Behind, -0.6f), new Vector2(Behind, 0.6f),
      new Vector2(Behind, -0.6f), new Vector2(-0.85f, 0), new Vector2(-0.85f, 0.5f), new Vector2(-0.85f, -0.5f),
      new Vector2(-1.2f, 0), new Vector2(-1.6f, 0)
    };

    // A fixed span, used instead of the saved one when set.
    public float FixedLength;
    public KwBpPiece Piece;
    // Hung down into the water: going down lets you off at the surface, not at the sunk foot.
    public bool IntoWater;

    private float Length {
      get {
        // A set FixedLength overrides the saved span; zero or less falls back to the saved one.
        if (FixedLength > 0) return FixedLength;
        var zdo = GetComponent<ZNetView>()?.GetZDO();
        // With no view, no saved span or one that does not parse, the length is zero and Climb
        // refuses.
        return zdo != null && KwLadder.TryLength(zdo.GetString("kw_span", ""), out var length) ? length : 0;
      }
    }

    public bool Interact(Humanoid user, bool hold, bool alt) {
      return PatchGuard.Guard.Run("Broadside ladder", () => Climb(user, hold));
    }

    private bool Climb(Humanoid user, bool hold) {
      var length = Length;
      // Holding the key, a non-player, a zero span, being seated or out of reach all refuse. It
      // returns false every time, so the game never treats the use as a held interaction.
      if (hold || !(user is Player player) || length <= 0 || player.IsAttached() || !Near(player, length)) { return false; }
      var up = Up(player);
      // The hatch opens before the landing is searched, so an opened cover does not count as
      // floor.
      if (up) { OpenAbove(); }
      var landed = up ? Top(player) : Foot(player, length);
      var away = up ? Away(landed) : transform.forward;
      player.transform.rotation = Quaternion.LookRotation(away);
      player.SetLookDir(away);
      KwClimbRoom.Place(player, landed);
      return false;
    }

    // The floor is found where the ladder is, ignoring the ladder itself. Where nothing stands above the
    // ladder's foot, your feet go to the foot.
    private Vector3 Foot(Player player, float length) {
      // The ray starts just below the top so the deck the ladder leans on is not taken as the
      // floor.
      var from = Point(Out, -0.3f);
      var target = Point(Out, -length + 0.02f);
      if (IntoWater) target.y = Mathf.Max(target.y, Floating.GetLiquidLevel(target, 0f, LiquidType.Water));
      var floor = float.MaxValue;
      foreach (var hit in Physics.RaycastAll(from, Vector3.down, length, player.m_placeRayMask, QueryTriggerInteraction.Ignore)) {
        // The ladder's own colliders are skipped, or the ray would stop on its rungs.
        if (hit.distance < floor && !hit.collider.transform.IsChildOf(transform)) { floor = hit.distance; }
      }

      // A floor counts only if it lies above the foot; 0.02 keeps the feet just clear of it. A hit
      // below the foot, or none at all, lands you at the foot.
      return floor < float.MaxValue && from.y - floor > target.y ? from + Vector3.down * (floor - 0.02f) : target;
    }

    // The deck above is whatever carries at the ladder's own height. A landing where the body fits wins
    // outright; otherwise the first landing found, and without any the spot behind the ladder.
    private Vector3 Top(Player player) {
      var deck = Point(0f, 0f).y;
      Vector3? fallback = null;
      foreach (var spot in Spots) {
        var landing = Floor(player, spot, deck);
        if (landing.HasValue && KwClimbRoom.Fits(player, landing.Value)) {
          return landing.Value;
        }
        // Only the first landing is kept as fallback; ??= leaves later ones aside.
        fallback ??= landing;
      }

      return fallback ?? Point(-Behind, 0.02f);
    }

    private Vector3? Floor(Player player, Vector2 spot, float deck) {
      // Cast from 0.6 above the spot for 1.2, so floors up to 0.6 below the deck are reached. A
      // normal.y above 0.7 means a surface under about 45 degrees, and it must lie within 0.35 of
      // the deck height.
      if (Physics.Raycast(FromPoint(spot.x, spot.y, 0.6f), Vector3.down, out var hit, 1.2f,
                          player.m_placeRayMask, QueryTriggerInteraction.Ignore)
          && hit.normal.y > 0.7f && Mathf.Abs(hit.point.y - deck) < 0.35f
          && !hit.collider.transform.IsChildOf(transform)) {
        return hit.point + Vector3.up * 0.02f;
      }

      return null;
    }

    // You face away from the ladder toward where you landed.
    private Vector3 Away(Vector3 landed) {
      var toward = landed - Point(Out, 0f);
      toward.y = 0;
      // A landing within 0.1 of the rungs gives no direction, so you face back from the ladder's
      // front instead.
      return toward.sqrMagnitude > 0.01f ? toward.normalized : -transform.forward;
    }

    // Climbing up opens the hatch cover or ship hatch nearest the ladder.
    private void OpenAbove() {
      const float Near = 1.6f;
      var cover = KwHatchCover.Nearest(transform.position, Near);
      // A hatch cover takes precedence; a ship hatch is only tried when no cover lies within 1.6.
      if (cover != null) { cover.OpenUp(); return; }
      KwShipHatch.Nearest(transform.position, Near)?.OpenUp();
    }

    // Whether you are below the ladder picks the way.
    private bool Up(Player player) { return player.transform.position.y < transform.position.y - 0.5f; }

    private bool Near(Player player, float length) {
      // Your height along the ladder is clamped to its span, from its foot up to 0.3 above the
      // top. You are measured against the nearest point on it, so the whole length can be grabbed.
      var behind = Mathf.Clamp(transform.InverseTransformPoint(player.transform.position).y, -length, Under);
      return Vector3.Distance(player.transform.position, Point(0.05f, behind)) < Reach;
    }

    // Kit coordinates relative to the ladder, turned into world space.
    private Vector3 Point(float x, float z) { return FromPoint(x, 0f, z); }

    private Vector3 FromPoint(float x, float y, float z) {
      return transform.TransformPoint(KwMesh.ToUnity(new Vector3(x, y, z)));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    public string GetHoverText() {
      var player = Player.m_localPlayer;
      // With no local player the reach check is skipped and the text says "Climb down".
      if (player != null && !Near(player, Length)) { return Localization.instance.Localize("<color=#888888>$piece_toofar</color>"); }
      var hold = player != null && Up(player) ? "Climb up" : "Climb down";
      return Localization.instance.Localize("Ladder\n[<color=yellow><b>$KEY_Use</b></color>] " + hold);
    }

    public string GetHoverName() { return "Ladder"; }

    public float GetHoverOffset() { return 0; }
  }
}
