using System.Collections.Generic;

namespace Broadside;

/// One kind of editable part of a ship.
public abstract class KwSeaKind
{
  /// The part, as the point editor names it.
  public abstract string Name { get; }

  /// Whether this kind works on that piece of a saved ship.
  public abstract bool Owns(KwBpPiece piece);

  /// Whether it serves that tool too.
  public abstract bool Serves(string tool);

  /// Handle a point edit made with it. False when the tool is none this kind's.
  public abstract bool Click(Player player, string tool, KwSeaAim aim);

  /// Make the rendered ship agree with <paramref name="mine"/>.
  public abstract void Redraw(KwSeaShip ship, KwSeaChanges mine);

  /// Whether this kind already draws that piece itself.
  public virtual bool DrawsOwn(KwBpPiece piece) => false;

  /// Build the part's own look onto a ship. The default does nothing.
  public virtual void Build(KwSeaShip ship) { }

  /// <see cref="Build"/> as it is run: as a step, measured under this kind's name.
  public virtual IEnumerable<bool> Building(KwSeaShip ship)
  {
    // Kinds that override Building instead of Build can yield over several steps.
    KwShipBody.Step($"Broadside sea {Name}", () => Build(ship));
    yield return true;
  }

  /// The part under the cursor. False when it points at none.
  public virtual bool Hover(Player player, string tool, KwSeaAim aim) => false;

  /// Hover has left everything.
  public virtual void Unhover() { }

  /// What takes this part off, found directly. Null when it is not one.
  public virtual KwSeaPick Pick(KwSeaAim aim) => null;

  /// The edit that takes this part off, or null when it is not one of this kind's parts.
  public virtual KwSeaEdit Removal(KwSeaShip ship, KwSeaPick pick) => null;

  /// The reason a change cannot be posted; null when it can.
  public virtual string Check(KwSeaShip ship, KwSeaEdit edit) => null;

  /// Whether a change's material answers for it at all.
  public virtual bool NewWood(KwSeaChange change) => true;

  /// Write down the part's owners on the ZDO.
  public virtual void Owner(KwSeaShip ship, KwSeaChanges mine, ZDO zdo) { }

  ///<summary>
  /// Ask each kind to add what its changes cost, for <see cref="KwSeaShip"/> to apply once.
  ///</summary>
  /// <param name="delta">
  /// (<c>prefab</c>, <c>Σchange×uses − Σold×uses</c>).
  /// </param>
  public virtual void Cost(KwSeaShip ship, KwSeaChanges mine, List<(string Prefab, int Delta)> delta) { }

  /// After the kinds have drawn.
  public virtual void After(KwSeaShip ship, KwSeaChanges all) { }
}
