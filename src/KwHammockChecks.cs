using PatchGuard;
using UnityEngine;

namespace Broadside
{

  public static class KwHammockChecks
  {
    // The surface straight below a point, within the same depth the clearance is measured to.
    public static bool Floor(Vector3 from, Vector3 up, out Vector3 floor)
    {
      // Below matches the clearance depth. On a miss the floor is left at the starting point.
      bool deck = Physics.Raycast(from, -up, out RaycastHit hit, Below, KwHammockAim.Aimed, QueryTriggerInteraction.Ignore);
      floor = deck ? hit.point : from;
      return deck;
    }

    // Whether the spot may take the hammock: clearance below, nothing in the way, and the place allows building.
    public static void Run(KwHammockPlan plan, bool flash)
    {
      KwHammockSling sling = new KwHammockSling(plan.Spec);

      // Each check runs only while nothing has refused yet, so the first reason found stands.
      // Places runs last, so a ward flashes only once the spot is otherwise fine.
      Clearance(plan, sling);
      if (plan.Why == null) InTheWay(plan, sling);
      if (plan.Why == null) Places(plan, flash);
    }

    private const float Below = 6f;
    /// <summary>
    /// The half-width of the obstruction box, and how far it reaches above the bars.
    /// </summary>
    private const float Room = 0.4f;
    private const float RopeRoom = 0.02f;
    /// <summary>
    /// The first 0.12 of each rope, at its tail, is left out of the rope test.
    /// </summary>
    private const float RopeFree = 0.12f;
    /// <summary>
    /// The radius of the post capsule, also trimmed off each end of the box.
    /// </summary>
    private const float PostRoom = 0.05f;
    // Lifted off the cloth before measuring, so the ray does not start inside what it is looking for.
    private const float Lift = 0.02f;
    // Rays cast across nine tenths of the sling's length, at the ends and between.
    private const int Samples = 5;

    private static readonly Collider[] touching = new Collider[32];

    // The cloth's clearance over what lies below it, and the bars' height.
    private static void Clearance(KwHammockPlan plan, KwHammockSling sling)
    {
      Vector3 deck = plan.Turn * Vector3.up;
      float limit = float.MaxValue;
      for (int i = 0; i < Samples; i++) {
        // Example: for a length of 2, the samples fall at -0.9, -0.45, 0, 0.45 and 0.9.
        float along = sling.Length * 0.9f * (i / (float)(Samples - 1) - 0.5f);
        Vector3 over = plan.World(sling.ClothPoint(along, 0)) + deck * Lift;
        // A sample that meets nothing within Below is skipped. If none hit, the limit stays at
        // MaxValue and the spot passes.
        if (!Physics.Raycast(over, -deck, out RaycastHit deckCeiling, Below, KwHammockAim.Aimed, QueryTriggerInteraction.Ignore)) continue;

        limit = Mathf.Min(limit, deckCeiling.distance - Lift);
      }

      float bars = plan.Spec.Bars - 0.15f;
      // Refused with less than 0.2 of clearance anywhere, or with the lowered bars more than 1.3
      // up.
      if (limit < 0.2f) plan.Refuse(KwHammockWords.TooLow(limit));
      else if (bars > 1.3f) plan.Refuse(KwHammockWords.TooHigh(bars));
    }

    private static void InTheWay(KwHammockPlan plan, KwHammockSling sling)
    {
      KwHammockSpec spec = plan.Spec;

      // A box over the space the bars and cloth fill, then the ropes, then each post.
      float low = spec.Bars - 0.15f - RopeRoom;
      float high = spec.Bars + Room;
      Vector3 middle = plan.World(new Vector3(0f, 0f, (low + high) * 0.5f));
      Vector3 half = new Vector3(Room, (high - low) * 0.5f, sling.Length * 0.5f - PostRoom);
      string found = Name(UnityEngine.Physics.OverlapBoxNonAlloc(middle, half, touching, plan.Turn, KwHammockAim.Solid, QueryTriggerInteraction.Ignore));

      // The first thing found, in this order, is the one named.
      if (found == null) found = Ropes(plan, sling) ?? Post(plan, spec.A) ?? Post(plan, spec.B);
      if (found != null) plan.Refuse(KwHammockWords.InTheWay(found));
    }

    // Whatever stands along a rope, as one thin capsule each, starting a little way off its tail.
    private static string Ropes(KwHammockPlan plan, KwHammockSling sling)
    {
      foreach ((Vector3 tail, Vector3 ring) in sling.Ropes()) {
        Vector3 from = plan.World(tail), to = plan.World(ring);
        int count = UnityEngine.Physics.OverlapCapsuleNonAlloc(from + (to - from).normalized * RopeFree, to, 0.02f, touching, KwHammockAim.Solid, QueryTriggerInteraction.Ignore);
        string found = Name(count);
        if (found != null) return found;
      }
      return null;
    }

    private static string Post(KwHammockPlan plan, KwHammockMount end)
    {
      if (!end.Post) return null;

      // The capsule starts 0.15 above the base, so the ground the post stands on is not counted.
      Vector3 lower = plan.World(end.Base + new Vector3(0f, 0f, 0.15f));
      Vector3 upper = plan.World(end.Base + new Vector3(0f, 0f, end.Peg + 0.17f));
      return Name(UnityEngine.Physics.OverlapCapsuleNonAlloc(lower, upper, PostRoom, touching, KwHammockAim.Solid, QueryTriggerInteraction.Ignore));
    }

    private static string Name(int count)
    {
      // Only the first collider present is named. A piece gives its localized name, and terrain
      // reads as the ground.
      for (int i = 0; i < count; i++) {
        Collider hit = touching[i];
        if (hit == null) continue;
        Piece piece = hit.GetComponentInParent<Piece>();
        if (piece != null && Localization.instance != null) return Localization.instance.Localize(piece.m_name);
        return hit.GetComponent<Heightmap>() != null ? "The ground" : "Something";
      }
      return null;
    }

    // No-build locations and other players' wards turn a place away at either end or at the spot; the ward flashes only when asked to.
    private static void Places(KwHammockPlan plan, bool flash)
    {
      KwHammockSpec spec = plan.Spec;
      // Both ends and the aimed spot are tested.
      Vector3[] ends = { plan.World(spec.A.Base), plan.World(spec.B.Base), plan.At };

      foreach (Vector3 point in ends) {
        if (Location.IsInsideNoBuildLocation(point)) plan.Refuse("$msg_nobuildzone");
        else if (!PrivateArea.CheckAccess(point, flash: flash)) plan.Refuse("$msg_privatezone");
      }
    }
  }
}
