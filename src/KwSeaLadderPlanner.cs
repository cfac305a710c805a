using UnityEngine;

namespace Broadside
{
  /// <summary>
  /// What the tool is aimed at, sorted out of where the aim lands: a hatch to climb out of, or the open
  /// edge of a floor to stand a ladder against. It reads only the ship model it is given.
  /// </summary>
  public static class KwSeaLadderPlanner
  {
    public const string Hint = "Aim at a hatch, or at the open edge of a deck or a cabin's roof";
    private const float OnTop = 0.15f, NearHatch = 0.30f, LadderHalf = 0.32f;

    /// <summary>What the tool would build from aiming from `from` along `way` - `hit` is where that ray met the
    /// mesh, null when it met nothing. A hatch wins over an edge underneath it.</summary>
    public static KwLadderPlan? Plan(KwSeaLadderShip ship, Vector3 from, Vector3 way, Vector3? hit,
      out string why, out string tell)
    {
      tell = "";
      // With no hit the hatch search reaches 50 m along the ray; with a hit, only hatch openings
      // the ray crosses before that hit count.
      float before = hit != null ? Vector3.Distance(from, hit.Value) : 50f;
      int hatch = Hatch(ship, from, way, hit, before, out Vector3 mark);
      // A hatch is tried before any edge, so a hatch cut into a deck wins over that deck's edge.
      if (hatch >= 0) return OnHatch(ship, hatch, mark, out why);
      // Hint stays as the reason when the hit lies on no cabin or deck; Find replaces it with its
      // own reason when it finds no edge.
      why = Hint;
      int part = hit != null ? Part(ship, hit.Value) : -1;
      var edge = part >= 0 ? KwSeaLadderEdges.Find(ship, part, hit!.Value, out why) : null;
      return edge == null ? null : OnEdge(ship, edge, hit!.Value, out why, out tell);
    }

    /// <summary>Which ladder's box holds `point`, or -1.</summary>
    public static int Ladder(KwSeaLadderShip ship, Vector3 point)
    {
      foreach (var (i, piece, len) in ship.Ladders)
        if (Off(piece, len, point) <= 0) return i;
      return -1;
    }

    /// <summary>How far `point` is outside a ladder's box: its width, its depth and its length down.</summary>
    public static float Off(KwBpPiece ladder, float length, Vector3 point)
    {
      // Box in the ladder's kit frame: depth -0.08..0.30, width ±0.32, and from 0.2 above the top
      // down to 0.1 below its length. Any point inside gives 0.
      var off = KwMesh.ToKit(KwAnchorPose.Back(ladder.Rotation) * (point - ladder.Position));
      var inside = new Vector3(Mathf.Clamp(off.x, -0.08f, NearHatch), Mathf.Clamp(off.y, -0.32f, LadderHalf),
        Mathf.Clamp(off.z, -length - 0.1f, 0.2f));
      return (off - inside).magnitude;
    }

    public static Quaternion Turn(Vector3 facing)
    {
      // Yaw-only quaternion built from the half angle. For example, facing +x gives
      // atan2(1,0)=π/2, so half is π/4, which is a 90° turn about y.
      float half = Mathf.Atan2(facing.x, facing.z) / 2f;
      return new Quaternion(0, Mathf.Sin(half), 0, Mathf.Cos(half));
    }

    /// <summary>A hatch whose opening the ray passes through before it meets anything else - the nearest
    /// such one - or, failing that, a hatch the hit lands on or just beside, within 1.5 m of its plane.</summary>
    private static int Hatch(KwSeaLadderShip ship, Vector3 from, Vector3 way, Vector3? hit, float before, out Vector3 at)
    {
      int best = -1;
      at = Vector3.zero;
      foreach (var (i, piece, opening) in ship.Hatches)
      {
        var normal = piece.Rotation * Vector3.up;
        var c = Vector3.Dot(normal, way);
        // A ray parallel to the hatch plane gets -1, so it fails the along > 0 test below.
        var along = Mathf.Abs(c) > 0.0001f ? Vector3.Dot(normal, piece.Position - from) / c : -1f;
        if (along > 0 && along < before && Inside(piece, opening, from + way * along, 0.10f))
        {
          best = i;
          // Shrinking `before` makes any later hatch qualify only if it is nearer, so the nearest
          // crossed opening wins.
          before = along;
          at = from + way * along;
        }
        else if (best < 0 && hit != null && Inside(piece, opening, hit.Value, 0.40f) &&
          Mathf.Abs(KwSeaLadderShip.In(piece, hit.Value).z) < 1.5f)
        {
          best = i;
          at = hit.Value;
        }
      }
      return best;
    }

    private static bool Inside(KwBpPiece hatch, Vector2 opening, Vector3 point, float rim)
    {
      var local = KwSeaLadderShip.In(hatch, point);
      return Mathf.Abs(local.x) <= opening.x / 2 + rim && Mathf.Abs(local.y) <= opening.y / 2 + rim;
    }

    /// <summary>Which part of the ship carries the floor the aim is on: a cabin that holds the hit first,
    /// then a deck whose top lies close to it.</summary>
    private static int Part(KwSeaLadderShip ship, Vector3 hit)
    {
      var kit = KwMesh.ToKit(hit);
      foreach (var (i, _, _, cabin) in ship.Cabins)
        if (cabin.Blocks(kit, OnTop, false)) return i;
      foreach (var (i, _, _, deck) in ship.Decks)
      {
        var top = deck.Top(kit.x, kit.y);
        if (top != null && Mathf.Abs(top.Value - kit.z) < OnTop) return i;
      }
      return -1;
    }

    /// <summary>A ladder at the spot of a hatch's rim nearest the aim, reaching down to whatever of the
    /// ship stands below it.</summary>
    private static KwLadderPlan? OnHatch(KwSeaLadderShip ship, int index, Vector3 point, out string why)
    {
      var piece = ship.Blueprint.Pieces[index];
      // A prefab not known as a hatch falls back to a 1×1 opening.
      var opening = KwHatch.Opening(piece.Prefab) ?? Vector2.one;
      var off = KwSeaLadderShip.In(piece, point);
      var spot = KwLadderSpots.Nearest(KwLadderSpots.Hatch(opening), new Vector2(off.x, off.y));
      var top = KwSeaLadderShip.Out(piece, new Vector3(spot.At.x, spot.At.y, 0));
      var facing = piece.Rotation * KwMesh.ToUnity(new Vector3(spot.Facing.x, spot.Facing.y, 0));
      float length = KwSeaLadderDrop.Drop(ship, top, facing, index, false);
      // A drop under 0.6 m counts as nothing to stand on.
      why = length < 0.6f ?
        $"Nothing to stand a ladder on within {6f:0} m below the hatch" : "";
      return why.Length > 0 ? null : new KwLadderPlan(top, Turn(facing), length, "");
    }

    /// <summary>A ladder down from the open edge the aim landed on: where along it, whether the way down is
    /// clear, how far it reaches - and why none at all when nothing stands below within a climb.</summary>
    private static KwLadderPlan? OnEdge(KwSeaLadderShip ship, KwLadderEdge edge, Vector3 aim, out string why, out string tell)
    {
      var pick = KwLadderSpans.Pick(edge, KwSeaLadderNear.Of(ship, edge), edge.Along(aim));
      (why, tell) = (pick.Why, pick.Tell);
      if (pick.At == null) return null;
      var top = edge.At(pick.At.Value);
      var away = edge.OutwardAt(pick.At.Value);
      // Clear gives a reason or null. Drop is only measured when the way down is clear.
      why = KwSeaLadderDrop.Clear(ship, top, away, edge.Part) ?? "";
      float length = why.Length == 0 ? KwSeaLadderDrop.Drop(ship, top, away, edge.Part, true) : 0;
      if (length >= 0.6f) return new KwLadderPlan(top, Turn(away), length, pick.Note);
      if (why.Length == 0) why =
        $"Nothing to stand a ladder on within {6f:0} m below that edge (a deck, a cabin or the hold's floor)";
      // The hint is cleared so a failed pick leaves no stale hint.
      tell = "";
      return null;
    }
  }
}
