using System.Collections.Generic;

namespace Broadside
{
  /// The sea's ladder as its own part in the shared blueprint: the same ladder piece the workbench
  /// writes, owned here while the ship is at sea.
  public sealed class KwSeaLadders : KwSeaKind
  {
    public const string Made = "KW_gen_ladder", Kind = "ladder";

    public override string Name => Kind;
    public override bool Owns(KwBpPiece piece) => piece.Prefab == Made;
    public override bool Serves(string tool) => tool == Kind;

    // Its own drawing lives on KwSeaLadderLook, so the shared mesh draws nothing over it.
    public override bool DrawsOwn(KwBpPiece piece) => Owns(piece);
    public override bool Click(Player player, string tool, KwSeaAim aim) => KwSeaLadderTool.Click(this, player, aim);
    public override bool Hover(Player player, string tool, KwSeaAim aim) => KwSeaLadderTool.Hover(aim);
    public override void Unhover() => KwSeaLadderTool.Unhover();
    public override KwSeaPick Pick(KwSeaAim aim) => KwSeaLadderTool.Pick(this, aim);

    public override KwSeaEdit Removal(KwSeaShip ship, KwSeaPick pick) => Removed(pick.Index, ship.Revision);

    public static KwSeaEdit Removed(int index, int revision) => new KwSeaEdit(Kind, revision, "Ladder removed",
      new List<KwSeaPart> { KwSeaPart.Remove(index) });

    public override string? Check(KwSeaShip ship, KwSeaEdit edit)
    {
      foreach (var part in edit.Parts)
      {
        // A null ship or an index outside the pieces means there is no earlier piece to compare
        // against.
        var was = ship != null && part.Index >= 0 && part.Index < ship.Blueprint.Pieces.Count ?
          ship.Blueprint.Pieces[part.Index] : null;
        // Any ladder added or changed must carry a length that reads.
        if (part.Piece != null && Owns(part.Piece) && !KwLadder.TryLength(KwSeaPiece.Text(part.Piece), out _))
          return "That ladder does not read";
        // An existing ladder may only be rewritten as a ladder within 1 cm (0.01² = 0.0001) of
        // where it was. A removal, which has a null piece, passes.
        if (was != null && Owns(was) && part.Piece != null &&
          !(Owns(part.Piece) && (part.Piece.Position - was.Position).sqrMagnitude <= 0.0001f))
          return "A ladder changed at sea stays a ladder where it is";
      }
      return null;
    }

    public override void Redraw(KwSeaShip ship, KwSeaChanges mine) => KwSeaLadderLook.Redraw(ship, mine);
  }
}
