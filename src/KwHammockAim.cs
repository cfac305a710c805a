using HarmonyLib;
using PatchGuard;
using UnityEngine;

namespace Broadside
{

  public sealed class KwHammockClick
  {
    /* Why is null when the spot is good; Post is which end it would take; Aboard says whether it is measured on a deck, and Local and LocalFace are the point and its side in that deck's space.
     *
     * At and Face work them back out whenever a position in the world is wanted. */
    public bool Post { get; set; }
    public KwShipRiders Ship { get; set; }
    public bool Aboard { get; set; }
    public Vector3 Local { get; set; }
    public Vector3 LocalFace { get; set; }
    public string Why { get; set; }

    // The deck it was measured on is gone, or has left the world.
    public bool Lost => Aboard && (Ship == null || Ship.Zdo == null);

    // Straight up out of the ship's own deck, or out of the world.
    public Vector3 Up => Ship != null ? Ship.Pose.Item2 * Vector3.up : Vector3.up;

    // Where it is now, of the deck as it stands.
    public Vector3 At => Ship != null ? Ship.Pose.Item1 + Ship.Pose.Item2 * Local : Local;

    // Which way the surface faces, now.
    public Vector3 Face => Ship != null ? Ship.Pose.Item2 * LocalFace : LocalFace;

    public string Says => Post ? "a post" : "an iron hook";
    // One per place, fixing and trouble, so the same spot reads as the same.
    public string Key => (Post ? "P" : "H") + (Ship == null ? 0 : Ship.Id)
      + "|" + Local.x.ToString("F2") + "," + Local.y.ToString("F2") + "," + Local.z.ToString("F2")
      + "|" + LocalFace.x.ToString("F2") + "," + LocalFace.y.ToString("F2") + "," + LocalFace.z.ToString("F2") + "|" + Why;
  }

  // Where the game camera points, described as what it would take and whether that is possible.
  // Water is aimed at as well, and turned down afterwards by its layer, so the trouble can be named rather than nothing answering.
  public static class KwHammockAim
  {
    /// <summary>
    /// The layers that count as ground, deck or an obstacle; the hold, clearance and obstruction
    /// tests all use these.
    /// </summary>
    public static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    // Water as well as the solids, for aiming only.
    public static readonly int Aimed = Solid | LayerMask.GetMask("Water");
    // The water and terrain layers, to tell what the ray met.
    private static readonly int Water = LayerMask.NameToLayer("Water");
    private static readonly int Terrain = LayerMask.NameToLayer("terrain");
    /// <summary>
    /// How far the ray from the camera looks. With nothing within 50 units, Click returns null. The
    /// build range is checked separately.
    /// </summary>
    private const float Reach = 50f;
    /// <summary>
    /// Shared by every call and holds at most 16 hits, so any hits past the sixteenth are never
    /// seen.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[16];

    // Null when there is no camera to ask or the ray meets nothing.
    public static KwHammockClick Click(Player player)
    {
      if (GameCamera.instance == null) return null;
      if (!First(GameCamera.instance.transform, out RaycastHit first)) return null;

      // A collider on a rigidbody belongs to something that moves. Only a body that carries
      // KwShipRiders counts as a deck.
      Rigidbody body = first.collider.attachedRigidbody;
      KwShipRiders on = body != null ? body.GetComponent<KwShipRiders>() : null;
      KwHammockClick result = Make(on, first);

      // Only the first trouble found is named, in this order: water, a moving thing that is not a
      // deck, then distance.
      if (first.collider.gameObject.layer == Water) result.Why = "Not on the water";
      else if (body != null && on == null) result.Why = "Not on something that moves";
      else if (Vector3.Distance(player.m_eye.position, first.point) > Range(player)) result.Why = "Too far away";
      return result;
    }

    // The nearest thing the ray meets, leaving out triggers other than water.
    private static bool First(Transform eye, out RaycastHit first)
    {
      first = new RaycastHit();
      // Triggers are collected so water can be hit. The non-allocating results come in no set
      // order, so the nearest is picked by the loop.
      int count = Physics.RaycastNonAlloc(eye.position, eye.forward, hits, Reach, Aimed, QueryTriggerInteraction.Collide);
      float shortest = float.MaxValue;
      for (int i = 0; i < count; i++) {
        Collider hit = hits[i].collider;
        if (hit == null || hits[i].distance >= shortest) continue;
        if (hit.isTrigger && hit.gameObject.layer != Water) continue;
        first = hits[i]; shortest = hits[i].distance;
      }
      // Still at MaxValue when no hit qualified.
      return shortest < float.MaxValue;
    }

    private static KwHammockClick Make(KwShipRiders ship, RaycastHit hit)
    {
      // On land the pose is identity, so Local and LocalFace are simply the world point and
      // normal.
      Vector3 pos = ship != null ? ship.Pose.Item1 : Vector3.zero;
      Quaternion rot = ship != null ? ship.Pose.Item2 : Quaternion.identity;
      Quaternion inverse = Quaternion.Inverse(rot);

      // Terrain, or a surface facing up out of the deck, takes a post; anything else an iron hook.
      bool post = hit.collider.gameObject.layer == Terrain || Vector3.Dot(hit.normal, rot * Vector3.up) >= 0.7f;
      return new KwHammockClick {
        Post = post, Ship = ship, Aboard = ship != null,
        Local = inverse * (hit.point - pos), LocalFace = inverse * hit.normal
      };
    }

    private static float Range(Player player)
    {
      Piece selected = player.GetSelectedPiece();
      // Example: a place distance of 8 with 2 extra from the selected piece allows 10.
      return player.m_maxPlaceDistance + (selected != null ? selected.m_extraPlacementDistance : 0);
    }

    /* Where a spot measured on a deck is drawn once that deck has moved on, and how far it has turned, so the ghost stays where the deck carries it.
     *
     * Unchanged when the spot is not on a deck. */
    public static (Vector3, Quaternion) Drawn(KwShipRiders ship, Vector3 at, Quaternion turn)
    {
      if (ship == null) return (at, turn);

      (Vector3 seen, Quaternion bow) = ship.Pose;
      // The ship's Pose is where the deck stood when the spot was measured, and its transform is
      // where the deck stands now.
      Vector3 carried = KwShipRiderPose.Carry(seen, bow, ship.transform.position, ship.transform.rotation, at);
      // The turn keeps its offset from the deck. If the deck has swung 10 degrees since it was
      // measured, the ghost swings 10 degrees with it.
      return (carried, ship.transform.rotation * (Quaternion.Inverse(bow) * turn));
    }
  }

  /* Letting go of a pending hammock with Escape or the build menu button.
   *
   * Both are read before the game's own menu and build menu see them, and a press that lets go is kept from them. */
  [HarmonyPatch]
  public static class KwHammockCancel
  {
    /// <summary>
    /// A Harmony prefix that returns false skips the game's method, so a press that was taken never
    /// reaches the menu this frame.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    [HarmonyPrefix]
    static bool Escape(Menu __instance)
      => !Guard.Run("Broadside hammock cancel", () => Takes(__instance));

    [HarmonyPatch(typeof(Player), "UpdateBuildGuiInput")]
    [HarmonyPrefix]
    static bool RightClick(Player __instance)
      => !Guard.Run("Broadside hammock cancel", () => Clicked(__instance));

    // Only while the menu or the piece selection is closed and nothing is being typed, so those keep their keys.
    private static bool Takes(Menu menu)
    {
      // An active m_root means the menu is open, and Escape is then left to the menu.
      if (KwHammockTool.Pending == null || menu.m_root == null || menu.m_root.gameObject.activeSelf || Hotkeys.Typing.Active || !ZInput.GetKeyDown(KeyCode.Escape)) return false;
      KwHammockTool.Cancel("Hammock cancelled");
      return true;
    }

    private static bool Clicked(Player player)
    {
      // Only the local player counts. While the piece selection is open, the button is left to
      // close it.
      if (player != Player.m_localPlayer || KwHammockTool.Pending == null || Hud.IsPieceSelectionVisible() || Hotkeys.Typing.Active || !ZInput.GetButtonDown("BuildMenu")) return false;
      KwHammockTool.Cancel("Hammock cancelled");
      return true;
    }
  }
}
