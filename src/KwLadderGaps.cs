using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // A ladder put through a roof rail cuts a gap in the rail where it stands.
  public static class KwLadderGaps {
    private const float Reach = 20f;
    private const float Level = 0.25f;

    // Rails the ladder's top reaches over are cut first, then the ladder is spawned.
    public static int Build(Player player, KwLadderPlan plan) {
      // Cuts are worked out before the ladder exists, so the new ladder is not among the pieces
      // found.
      var cuts = Cuts(plan.Top);
      // Replace runs only when some rail changes; its warning count is what Build returns.
      var warnings = cuts.Count > 0 ? KwEditWork.Replace(player, "rail", cuts, out _) : 0;
      KwTools.Spawn(player, "ladder", plan.Top, plan.Turn, KwLadder.Save(plan.Length));
      return warnings;
    }

    // A rail kit and its saved span, or false where the piece is something else.
    public static bool RoofRail(Piece piece, out KwRoofRail rail, out string saved) {
      var zdo = piece.m_nview != null && piece.m_nview.IsValid() ? piece.m_nview.GetZDO() : null;
      rail = null;
      saved = zdo?.GetString("kw_span", "") ?? "";
      return zdo != null && Utils.GetPrefabName(piece.gameObject) == Rail && KwRoofRail.TryParse(saved, out rail);
    }

    // The rail with a gap cut for each ladder reaching over it, found within reach of where the rail stands.
    public static KwRoofRail Ladders(KwRoofRail rail, Vector3 origin, Quaternion turn) {
      foreach (var piece in Near(origin)) {
        // Each ladder within 20 cuts its own gap in turn; one that misses the rail leaves it as it
        // is.
        if (Utils.GetPrefabName(piece.gameObject) == Ladder) { rail = WithGap(rail, origin, turn, piece.transform.position) ?? rail; }
      }

      return rail;
    }

    // The rail once a ladder tops it, cut at the run the top reaches over. Where the top is not over a run
    // there is no change, and null comes back.
    public static KwRoofRail WithGap(KwRoofRail rail, Vector3 origin, Quaternion turn, Vector3 top) {
      var over = KwRoofFrame.ToKit(top, origin, turn);
      // A top more than 0.25 above or below the rail plane cuts nothing.
      if (Mathf.Abs(over.z) > Level) { return null; }
      return rail.Near(new Vector2(over.x, over.y), Level) is Vector2 run ? rail.WithGap(run) : null;
    }

    private static List<KwEditPlan> Cuts(Vector3 top) {
      var cuts = new List<KwEditPlan>();
      foreach (var piece in Near(top)) {
        if (!RoofRail(piece, out var rail, out var saved)) { continue; }
        var cut = WithGap(rail, piece.transform.position, piece.transform.rotation, top)?.ToString();
        // A rail the cut leaves as saved is not edited again.
        if (cut == null || cut == saved) { continue; }
      cuts.Add(new KwEditPlan(new KwEditTarget(piece, saved, KwBiomeTiers.Of(piece.m_nview.GetZDO()), new KwPartValues()), cut, null, default));
      }

      return cuts;
    }

    private static readonly string Rail = "KW_gen_rail";
    private static readonly string Ladder = "KW_gen_ladder";
    private static readonly List<Piece> Found = new List<Piece>();

    private static List<Piece> Near(Vector3 point) {
      Found.Clear();
      Piece.GetAllPiecesInRadius(point, Reach, Found);
      var among = Found.FindAll(piece => piece != null);
      Found.Clear();
      return among;
    }
  }
}
