using HarmonyLib;
using UnityEngine;

namespace Broadside {
  // The second click's drag reader. It holds the first end and what the
  // second would make; the hammer reads it each frame for the ghost and
  // for which click it is.
  public sealed class KwHammockPlan {
    KwHammockPlan(KwShipRiders ship) { Ship = ship; }

    public KwShipRiders Ship { get; }
    public KwHammockSpec Spec { get; private set; }
    public Vector3 At { get; private set; }
    public Quaternion Turn { get; private set; } = Quaternion.identity;
    /// <summary>
    /// This is the pose in the ship's frame; off a ship it copies At and Turn.
    /// </summary>
    Vector3 localAt;
    Quaternion localTurn = Quaternion.identity;
    public float Apart { get; private set; }
    public string Why { get; private set; }

    public string Says => Spec == null ? "" : $"{Apart:0.0} m, {Spec.Says}";

    // Where this second end stands on the screen now; on a ship it has
    // swayed since the plan was made, and the first end did too.
    public (Vector3 at, Quaternion turn) Drawn {
      get {
        if (Ship == null) return (At, Turn);
        var (position, rotation) = Ship.Pose;
        var (liveAt, liveTurn) = KwShipRiderPose.World(position, rotation, localAt, localTurn);
        return KwHammockAim.Drawn(Ship, liveAt, liveTurn);
      }
    }

    public Vector3 World(Vector3 kit) => At + Turn * KwMesh.ToUnity(kit);
    /// <summary>
    /// Only the first reason is kept, and later refusals are dropped.
    /// </summary>
    public void Refuse(string why) { if (Why == null) Why = why; }

    // Lays a hammock between two clicks, or says why it cannot.
    public static KwHammockPlan Make(KwHammockClick a, KwHammockClick b,
        bool flash) {
      var p = new KwHammockPlan(a.Ship);
      if (a.Ship != b.Ship || a.Aboard != b.Aboard)
        p.Refuse("Both ends on the same ship, or both off it");
      else if (a.Ship != null && a.Ship.Id == 0)
        p.Refuse("This ship is not ready to build on yet; try again in a moment");
      else p.Lay(a, b);
      // The checks run only on a line that has a shape and no refusal yet. A line refused for its
      // spacing still gets a Spec, so the ghost can show it, but it is not checked.
      if (p.Spec != null && p.Why == null) KwHammockChecks.Run(p, flash);
      return p;
    }

    void Lay(KwHammockClick a, KwHammockClick b) {
      var up = a.Up;
      var pa = a.At;
      var pb = b.At;
      var flat = KwHammockRules.Flat(pb - pa, up);
      Apart = flat.magnitude;
      if (Apart < KwHammockRules.MinApart) Refuse(KwHammockWords.TooClose(Apart));
      else if (Apart > KwHammockRules.MaxApart) Refuse(KwHammockWords.TooFar(Apart));
      // Under half a metre Spec stays null, and the line's direction is never taken from so short
      // a span.
      if (Apart < 0.5f) return;

      var (ra, rb) = KwHammockRules.Ropes(
        (pa, a.Face, a.Post), (pb, b.Face, b.Post), up);
      float top = Bars(ra, rb, up, out var floor);
      // Turn follows the rope points, not the clicks.
      flat = KwHammockRules.Flat(rb - ra, up);
      Turn = Quaternion.LookRotation(flat.normalized, up);
      At = floor;
      // Mount reads Turn and At, so both must be set first. The third value is the bars' height
      // over the floor.
      Spec = new KwHammockSpec(
        Mount(a.Post, pa, a.Face, ra),
        Mount(b.Post, pb, b.Face, rb),
        top - KwHammockRules.Height(floor, up));
      // Kept in the ship's own frame, so the hammock moves with it.
      if (Ship != null) {
        var (position, rotation) = Ship.Pose;
        var (at, turn) = KwShipRiderPose.Local(position, rotation, At, Turn);
        localAt = at;
        localTurn = turn;
      } else {
        localAt = At;
        localTurn = Turn;
      }
    }

    // The bars' height: a set height over the floor under the middle, kept
    // within what the ropes allow.
    float Bars(Vector3 ropeA, Vector3 ropeB, Vector3 up, out Vector3 floor) {
      var (lo, hi) = KwHammockRules.Bars(ropeA, ropeB, up);
      // Here no height fits both ends. For example, ropes at 3 and 0 give lo = 3 - 3.2 = -0.2 and
      // hi = 0 - 0.46 = -0.46, which reports a 3 m drop against 2.74 allowed. Setting lo to hi
      // keeps the clamp below valid.
      if (lo > hi) {
        var drop = Mathf.Abs(KwHammockRules.Height(ropeA - ropeB, up));
        Refuse(KwHammockWords.Uneven(drop, drop - (lo - hi)));
        lo = hi;
      }
      var mid = (ropeA + ropeB) * 0.5f;
      // Where the floor is under this point of the line.
      if (KwHammockChecks.Floor(mid, up, out floor))
        return Mathf.Clamp(
          KwHammockRules.Height(floor, up) + KwHammockRules.Standard, lo, hi);
      Refuse("Hang it over a floor, a deck or the ground");
      floor = mid - up * (KwHammockRules.Height(mid, up) - hi
        + KwHammockRules.Standard);
      return hi;
    }

    KwHammockMount Mount(bool post, Vector3 at, Vector3 face, Vector3 rope) {
      // This goes from world to kit space about At. A post always faces straight up in kit space.
      var back = Quaternion.Inverse(Turn);
      var lie = post ? new Vector3(0f, 0f, 1f)
        : KwHammockShape.Kit(back * face).normalized;
      return new KwHammockMount(post,
        KwHammockShape.Kit(back * (rope - At)),
        KwHammockShape.Kit(back * (at - At)), lie);
    }
  }

  // What the ghost shows while a hammock is underway: the first click's
  // own ghost until the line has a second end, and the whole line after.
  [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
  public static class KwHammockPreview {
    static KwHammockPlan planned;
    static string asked = "";
    static Piece shown;

    [HarmonyPostfix]
    static void Postfix(Player __instance, bool flashGuardStone) {
      // Only the local player's regular ghost update is handled, not the guard-stone flash pass.
      if (__instance == Player.m_localPlayer && !flashGuardStone)
        PatchGuard.Guard.Run("Broadside hammock preview", Refresh, __instance);
    }

    static void Refresh(Player player) {
      var piece = KwHammockTool.Held(player);
      // The clean-up runs once, on the first frame after the tool is put away.
      if (piece == null) { if (shown != null) Away(); return; }
      shown = piece;
      // The hammock keeps its own ghost so both ends can be set down.
      Unghost(player);
      // A lost first end is cancelled before Pending is read below.
      if (KwHammockTool.Pending != null && KwHammockTool.Pending.Lost)
        KwHammockTool.Cancel("The ship the first end was on is gone; hammock cancelled");
      var pending = KwHammockTool.Pending;
      var aim = KwHammockAim.Click(player);
      var plan = pending != null && aim != null && aim.Why == null
        ? Plan(pending, aim) : null;
      Show(pending, aim, plan);
      var word = KwHammockWords.Live(pending, aim, plan);
      // It is set only when changed, not on every frame.
      if (piece.m_description != word) piece.m_description = word;
    }

    // The tool left: the unplaced half goes with it.
    static void Away() {
      if (KwHammockTool.Pending != null) KwHammockTool.Cancel(null);
      KwHammockView.Hide();
      asked = "";
      planned = null;
      if (shown != null) shown.m_description = KwHammockWords.Description;
      shown = null;
    }

    static void Unghost(Player player) {
      if (player.m_placementGhost != null && player.m_placementGhost.activeSelf)
        player.m_placementGhost.SetActive(false);
      if (player.m_placementMarkerInstance != null
          && player.m_placementMarkerInstance.activeSelf)
        player.m_placementMarkerInstance.SetActive(false);
    }

    static KwHammockPlan Plan(KwHammockClick first, KwHammockClick aim) {
      // The plan is rebuilt only when either click changes. It runs with flash off.
      var key = first.Key + "#" + aim.Key;
      if (key != asked || planned == null) {
        asked = key;
        planned = KwHammockPlan.Make(first, aim, flash: false);
      }
      return planned;
    }

    static void Show(KwHammockClick first, KwHammockClick aim, KwHammockPlan plan) {
      if (plan != null && plan.Spec != null) KwHammockView.Whole(plan);
      else if (first != null) KwHammockView.End(first);
      else if (aim != null && aim.Why == null) KwHammockView.End(aim);
      else KwHammockView.Hide();
    }
  }
}
