using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Where a ladder's reach along a line is interrupted: the runs of it that hold, and what stops the
/// rest.
public static class KwSeaLadderNear
{
  /// <summary>
  /// One edge cached; a different edge remeasures, and the same edge reuses bounds even after the
  /// ship changes.
  /// </summary>
  static KwLadderEdge measured;
  static List<KwLadderBound> bounds = [];

  /// The line's bounds, from the ship as it is. Cached for one edge.
  public static List<KwLadderBound> Of(KwSeaLadderShip ship, KwLadderEdge edge)
  {
    if (edge != measured) { (measured, bounds) = (edge, Measure(ship, edge)); }
    return bounds;
  }

  static List<KwLadderBound> Measure(KwSeaLadderShip ship, KwLadderEdge edge)
  {
    // The floor found under each sample, remembered along the way.
    var floors = new List<(float Along, float Y)>();
    // Sampling both finds runs and fills floors, which the finders after it read through Floor.
    var found = KwLadderBelow.Runs(edge, s => Sample(ship, edge, s, floors));

    // Floor used where no sample applies, six below the edge middle, as in the drop.
    var none = edge.Middle.y - 6f;
    float Floor(float s) => KwLadderBelow.Floor(floors, s, none);

    foreach (var (_, piece, spec, _) in ship.Cabins)
    {
      Vector3 Out(Vector3 kit) => KwSeaLadderShip.Out(piece, kit);

      KwLadderFinds.Posts(edge, KwCabinPosts.Of(spec), Out, Floor, found);
      if (spec.Openings.Count > 0) { KwLadderFinds.Openings(edge, KwOpeningSurfaces.Cabin(spec), Out, Floor, found); }
    }
    foreach (var (piece, spec) in ship.Cut)
    {
      var surface = KwOpeningSurfaces.Of("planking", spec, null);
      KwLadderFinds.Openings(edge, surface, kit => KwSeaLadderShip.Out(piece, kit), Floor, found);
    }
    foreach (var (_, piece, _) in ship.Ladders)
    {
      KwLadderFinds.Ladder(edge, piece.Position, piece.Rotation * Vector3.forward, found);
    }

    return found;
  }

  /// What stops a ladder at one point along the line, if anything.
  static (KwLadderBoundKind?, string) Sample(KwSeaLadderShip ship, KwLadderEdge edge, float s, List<(float Along, float Y)> floors)
  {
    var foot = KwSeaLadderDrop.Under(ship, edge.At(s), edge.OutwardAt(s), edge.Part, onFloor: true);
    floors.Add((s, foot.Y));
    // Empty word with no kind means this point holds.
    if (foot.Stands) { return (null, ""); }

    // Nothing under it, or only the hull: no deck for a ladder to come down to.
    if (foot.What == null || foot.What is KwAnchorHull)
      return (KwLadderBoundKind.NoFloor, "deck end");

    return (KwLadderBoundKind.Solid, KwSeaLadderSolids.Word(foot.What));
  }
}
