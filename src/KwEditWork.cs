using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public static class KwEditWork
{
  //An old part is taken away before its new one goes in rather than after, and keeps its blueprint values and ship stamp, so a piece must not be placed on top of one that is still there
  public static int Replace(Player player, string tool, List<KwEditPlan> plans, out int kept, List<Piece> gone = null)
  {
    // kept counts plans that did not go through, made those that did; a plan that Follows another
    // counts for neither, so each edit is counted once.
    kept = 0;
    int made = 0;
    foreach (KwEditPlan plan in Ordered(plans))
    {
      Piece old = plan.Target.Piece;
      // A part already destroyed or no longer networked is skipped and counts neither as made nor
      // kept.
      if (old == null || old.m_nview == null || !old.m_nview.IsValid())
        continue;
      bool done = plan.Take ? Take(player, old) : One(player, tool, plan);
      // Only parts actually removed are reported back as gone, so a caller never drops a piece
      // that is still standing.
      if (done)
        gone?.Add(old);
      if (!plan.Follows)
      {
        if (done)
          ++made;
        else
          ++kept;
      }
    }
    return made;
  }

  //Replacements go first, takes last
  static List<KwEditPlan> Ordered(List<KwEditPlan> plans)
  {
    // Takes run after every replacement, so removals never come between an old part and the new
    // one placed in its spot.
    List<KwEditPlan> list = plans.FindAll(plan => !plan.Take);
    list.AddRange(plans.FindAll(plan => plan.Take));
    return list;
  }

  static bool One(Player player, string tool, KwEditPlan plan)
  {
    Piece old = plan.Target.Piece;
    Transform t = old.transform;
    Vector3 pos;
    Quaternion rot;
    pos = t.position + plan.Shift;
    rot = t.rotation;
    // The undo record and ship stamp are read before removal, because once the part is gone its
    // ZDO can no longer be read.
    KwUndoPiece seed = KwUndoWork.Kept(old);
    string ship = old.m_nview.GetZDO().GetString(KwBlueprintStation.ShipHash, "");
    // If removal fails nothing is placed, so the new part is never set on top of the old one.
    if (!KwUndoWork.RemoveOne(old))
      return false;
    List<KwBpValue> data = Keep(seed.Data, ship);
    // A plan's own tool wins over the shared tool; an empty name rebuilds the same prefab from its
    // undo record instead.
    string gets = plan.Tool ?? tool;
    if (gets.Length > 0)
      KwTools.Spawn(player, gets, pos, rot, plan.Text, plan.Tier, data);
    else
      KwUndoWork.Place(player, new KwUndoPiece(seed.Id, pos) { Rotation = rot, Prefab = seed.Prefab, Data = data });
    KwUndo.Replaced(player, seed);
    return true;
  }

  static bool Take(Player player, Piece piece)
  {
    KwUndoPiece seed = KwUndoWork.Kept(piece);
    if (!KwUndoWork.RemoveOne(piece))
      return false;
    KwUndo.Taken(player, seed);
    return true;
  }

  static List<KwBpValue> Keep(List<KwBpValue> data, string ship)
  {
    // Copies the list so adding the ship stamp leaves the undo record's data untouched.
    List<KwBpValue> list = new(data);
    // An empty stamp is not written, so a part from no ship stays unstamped.
    if (ship.Length > 0)
      list.Add(new KwBpValue(KwBlueprintStation.ShipHash, ship));
    return list;
  }
}
