using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

public static class KwSeaLadderEdges
{
  /// How far past an edge a point is pushed to ask whether anything carries under it.
  const float Past = 0.2f;
  /// <summary>
  /// Cache holds one ship's edges; asking with another ship empties it first.
  /// </summary>
  static KwSeaLadderShip measured;
  static readonly Dictionary<int, List<KwLadderEdge>> edges = [];

  /// Choose the line the ladder is put on from a part, by where it is aimed.
  public static KwLadderEdge Find(KwSeaLadderShip ship, int part, Vector3 aim, out string why) => KwLadderEdges.Choose(Of(ship, part), aim, KwSeaLadderShip.IsDeck(ship.Blueprint.Pieces[part]), out why);

  /// Every line the ship carries, per part. A ship's are read once.
  public static List<KwLadderEdge> Of(KwSeaLadderShip ship, int part)
  {
    if (ship != measured) { measured = ship; edges.Clear(); }
    // A part that is neither deck nor cabin gets an empty list, which is cached too.
    return edges.TryGetValue(part, out var e) ? e : edges[part] = Measure(ship, part);
  }

  static List<KwLadderEdge> Measure(KwSeaLadderShip ship, int part)
  {
    foreach (var (index, piece, def, _) in ship.Decks)
      if (index == part) { return DeckEnds(ship, index, piece, def); }

    foreach (var (index, piece, spec, _) in ship.Cabins)
      if (index == part) { return RoofEdges(piece, spec, index); }

    return [];
  }

  /// A deck's ends, each with its normal turned in plan only.
  static List<KwLadderEdge> DeckEnds(KwSeaLadderShip ship, int index, KwBpPiece deck, KwDef def)
  => KwLadderEdges.Ends(def).Select(end =>
  {
    var outward = KwLadderEdges.Flat(deck.Rotation * KwMesh.ToUnity(end.Normal)).normalized;
    var from = KwSeaLadderShip.Out(deck, end.From);
    var to = KwSeaLadderShip.Out(deck, end.To);
    // Whether another deck carries on past the middle of the line.
    var clear = !Carried(ship, index, (from + to) / 2f + outward * Past);
    return new KwLadderEdge([from, to], [outward], null, clear, "hull side", "hull side", index);
  }).ToList();

  static bool Carried(KwSeaLadderShip ship, int index, Vector3 point) => ship.Decks.Exists(d => d.Index != index && KwLadderEdges.Carries(d.Def, KwSeaLadderShip.In(d.Piece, point)));

  /// A cabin's roof edges.
  static List<KwLadderEdge> RoofEdges(KwBpPiece cabin, KwCabinSpec spec, int index)
  {
    // Roof height in world space, from the cabin's kit top.
    var t = KwSeaLadderShip.Out(cabin, new(0f, 0f, spec.Top)).y;
    var raw = KwCabinRoofs.KitEdges(spec).Select(e =>
    {
      var run = e.To - e.From;
      // Normal is the run turned a quarter in kit plane, then flattened into plan.
      var outward = KwLadderEdges.Flat(cabin.Rotation * KwMesh.ToUnity(new(-run.y, run.x, 0f)));
      return new KwRoofEdge(KwSeaLadderShip.Out(cabin, e.From), KwSeaLadderShip.Out(cabin, e.To), outward.normalized, e.Face);
    }).ToList();
    return KwLadderEdges.RoofRuns(raw, t, spec, null, index);
  }
}
