using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// <summary>
  /// The sea ladder's controls: a hatch or an open edge gets a ladder down from it, with its railing
  /// opened for it, and an existing ladder gets edited or removed.
  /// </summary>
  public static class KwSeaLadderTool
  {
    private static KwSeaLadderShip? model;
    private static KwSeaShip? modelShip;
    /// <summary>
    /// -1 matches no ship version, so the first call always builds a model.
    /// </summary>
    private static int modelVersion = -1;

    public static bool Click(KwSeaLadders kind, Player player, KwSeaAim aim)
    {
      var ship = Model(aim.Ship);
      int onLadder = Aimed(ship, aim);
      if (onLadder >= 0) { Edit(kind, player, aim.Ship, onLadder); return true; }
      var plan = KwSeaLadderPlanner.Plan(ship, aim.From, aim.Way, aim.Hit ? aim.Point : (Vector3?)null,
        out string why, out string tell);
      if (plan == null)
      {
        player.Message(MessageHud.MessageType.Center, why);
        return true;
      }
      if (KwSeaAsk.Send(player, aim.Ship, Built(ship, plan, aim.Ship.Revision), plan.Top)) KwLadderTool.Quiet();
      return true;
    }

    /// <summary>Shows the ladder the aim would build as a ghost and passes on what the planner tells;
    /// false over an existing ladder or where nothing would be built.</summary>
    public static bool Hover(KwSeaAim aim)
    {
      var ship = Model(aim.Ship);
      if (Aimed(ship, aim) >= 0) return false;
      var plan = KwSeaLadderPlanner.Plan(ship, aim.From, aim.Way, aim.Hit ? aim.Point : (Vector3?)null,
        out var why, out var tell);
      KwLadderTool.Told(tell);
      if (plan == null) return false;
      var would = KwSeaPiece.Make(KwSeaLadders.Made, plan.Top, plan.Turn, KwLadder.Save(plan.Length), null);
      KwSeaGhost.Show(aim.Ship, "ladder|" + plan, new[] { would }, false);
      return true;
    }

    public static void Unhover() => KwLadderTool.Told("");

    public static KwSeaPick? Pick(KwSeaLadders kind, KwSeaAim aim)
    {
      var ship = Model(aim.Ship);
      int ladder = Aimed(ship, aim);
      // An aimed ladder returns at distance 0; with no hit there is nothing to pick. Otherwise the
      // nearest ladder by Off is returned, even one far away.
      if (ladder >= 0 || !aim.Hit) return ladder < 0 ? null : new KwSeaPick(kind, ladder, 0, 0, "ladder", aim.Point);
      KwSeaPick? best = null;
      foreach (var (i, piece, length) in ship.Ladders)
      {
        float off = KwSeaLadderPlanner.Off(piece, length, aim.Point);
        if (best == null || off < best.Distance) best = new KwSeaPick(kind, i, 0, off, "ladder", aim.Point);
      }
      return best;
    }

    private static KwSeaLadderShip Model(KwSeaShip ship)
    {
      // One model is shared by hover, click and pick, and is rebuilt only when the ship or its
      // version changes.
      if (model == null || modelShip != ship || modelVersion != ship.Version)
        (model, modelShip, modelVersion) = (new KwSeaLadderShip(ship.Blueprint), ship, ship.Version);
      return model;
    }

    /// <summary>Which ladder sits under the aim: its collider first, then the ladder whose box holds the
    /// hit point.</summary>
    private static int Aimed(KwSeaLadderShip ship, KwSeaAim aim)
    {
      var climb = aim.Collider != null ? aim.Collider.GetComponent<KwLadderClimb>() : null;
      // IndexOf gives -1 for a piece missing from the blueprint, which reads as no ladder aimed.
      if (climb != null && climb.Piece != null) return ship.Blueprint.Pieces.IndexOf(climb.Piece);
      return aim.Hit ? KwSeaLadderPlanner.Ladder(ship, aim.Point) : -1;
    }

    /// <summary>
    /// What building the proposed ladder builds, railing and all: the new piece, plus one change per existing
    /// rail piece the ladder's opening reaches, with that piece's text rewritten with a gap for it.
    /// Those changes and the ladder land as one edit.
    /// </summary>
    public static KwSeaEdit Built(KwSeaLadderShip seen, KwLadderPlan plan, int revision)
    {
      var railing = Gaps(seen, plan.Top);
      // Rail changes counted before the ladder is added decide whether the message mentions a gap.
      int railChanges = railing.Count;
      railing.Add(KwSeaPart.Add(KwSeaPiece.Make(KwSeaLadders.Made, plan.Top, plan.Turn, KwLadder.Save(plan.Length), null)));
      // The note is appended after a comma with its first letter lowered.
      string note = plan.Note.Length > 0 ? ", " + char.ToLowerInvariant(plan.Note[0]) + plan.Note.Substring(1) : "";
      string made = $"Ladder built ({plan.Length:0.0} m){note}" + (railChanges > 0 ? "; the railing above it has a gap for it" : "");
      return new KwSeaEdit(KwSeaLadders.Kind, revision, made, railing);
    }

    /// <summary>The changes that carve a ladder's opening at `top` into every railing that it touches -
    /// only the rails whose text actually changes.</summary>
    private static List<KwSeaPart> Gaps(KwSeaLadderShip seen, Vector3 top)
    {
      var edits = new List<KwSeaPart>();
      foreach (var (index, piece, rail, text) in seen.RoofRails)
      {
        string? after = KwLadderGaps.WithGap(rail, piece.Position, piece.Rotation, top)?.ToString();
        // A null result means the rail is not touched; unchanged text is skipped so no empty
        // change is sent.
        if (after != null && after != text)
          edits.Add(KwSeaPart.Change(index, KwSeaPiece.With(piece, after, null)));
      }
      return edits;
    }

    private static void Edit(KwSeaLadders kind, Player player, KwSeaShip ship, int index)
    {
      var piece = ship.Blueprint.Pieces[index];
      var shape = new KwLadderEdit();
      var saved = shape.Read(KwSeaPiece.Text(piece), KwBiomeTiers.Meadows);
      // Sea rules are checked before readability, so a ruled-out spot reports that reason first.
      string? stop = KwSeaRules.Why(player, ship, ship.World(piece.Position)) ??
        (saved == null ? "This ladder cannot be read to change it" : null);
      if (stop != null)
      {
        player.Message(MessageHud.MessageType.Center, stop);
        return;
      }
      KwSeaWindow.Open(player, ship, index, shape, saved!, "Edit " + shape.Words(1), KwSeaLadderLook.Renderers(ship, piece),
        () => KwSeaAsk.Send(player, ship, kind.Removal(ship, new KwSeaPick(kind, index, 0, 0, "ladder", piece.Position)), piece.Position),
        kind.Name, "Ladder changed", piece.Position);
    }
  }
}
