using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace Broadside;

// The pieces stacked on or under an edited cabin, moved along with it.
public static class KwCabinFollow {
  public static void Plan(List<KwEditPlan> plans, List<string> changed, KwEditFollow follow) {
    // Cleared first so moves from an earlier plan do not linger when there is no piece.
    follow.Clear();
    var piece = plans.Count > 0 ? plans[0].Target.Piece : null;
    if (piece == null) return;
    var parts = KwStackPart.Near(piece.transform.position);
    var lift = KwCabinLift.Edit(parts, Planned(plans, parts), changed);
    foreach (var move in lift.Moves) Place(move, plans, follow);
    follow.Note = KwStackWords.Note(lift);
    follow.Told = KwStackWords.Told(lift);
  }

  // The new shape each planned cabin among the parts is given.
  private static Dictionary<KwStackPart, KwCabinSpec> Planned(List<KwEditPlan> plans,
      List<KwStackPart> parts) {
    var specs = new Dictionary<KwStackPart, KwCabinSpec>();
    foreach (var plan in plans) {
      var part = parts.Find(p => p.Piece == plan.Target.Piece);
      // Only parts that are cabins with a readable new shape are planned.
      if (part?.Cabin != null && KwCabinSpec.TryParse(plan.Text, out var spec)) specs[part] = spec;
    }
    return specs;
  }

  // A move folded into the piece's own plan where it has one, else added as a following plan.
  private static void Place(KwStackMove move, List<KwEditPlan> plans, KwEditFollow follow) {
    var piece = move.Part.Piece;
    // Pieces no longer live in the world are not moved.
    if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid()) return;
    var at = plans.FindIndex(plan => plan.Target.Piece == piece);
    if (at >= 0) {
      var was = plans[at];
      // Folding keeps one plan per piece; a move without new text keeps the plan's saved text.
      plans[at] = new KwEditPlan(was.Target, move.Text ?? was.Target.Saved, was.Tier, move.Shift,
        move.Taken);
      return;
    }
    // A following piece gets its own tier read from its saved data and empty values.
    var target = new KwEditTarget(piece, move.Part.Text, KwBiomeTiers.Of(piece.m_nview.GetZDO()),
      new KwPartValues());
    follow.Moved.Add(new KwEditPlan(target, move.Text ?? move.Part.Text, null, move.Shift,
      move.Taken) {Follows = true, Tool = KwEditPlan.ToolOf(move.Part.Prefab)});
  }
}
