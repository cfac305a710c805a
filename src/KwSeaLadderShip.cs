using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
  /// <summary>
  /// The ship's walked and standing surfaces as a climber meets them, laid down from the blueprint alone.
  /// </summary>
  public sealed class KwSeaLadderShip
  {
    private readonly List<KwAnchorHull> hulls;
    /// <summary>
    /// The walked floors: each deck with its hatch openings cut out, and each planking segment's sole
    /// with the decks' gaps. See <see cref="Floors" />.
    /// </summary>
    private readonly List<KwAnchorDeck> walked = new List<KwAnchorDeck>();

    public KwSeaLadderShip(KwBlueprint blueprint)
    {
      Blueprint = blueprint;
      var hull = new KwBpPiece("", Vector3.zero, Quaternion.identity, new List<KwBpValue>());
      hulls = new KwAnchorShip(blueprint.Pieces, hull).Hulls;
      // Take fills Hatches before Floors runs, and Floors needs them to cut openings.
      for (int i = 0; i < blueprint.Pieces.Count; i++) Take(i, blueprint.Pieces[i]);
      Floors(blueprint);
    }

    public KwBlueprint Blueprint { get; }

    /// <summary>The boxes of every fitting that is neither hull nor ladder, by piece index.</summary>
    public List<(int Index, KwAnchorSolid Solid)> Solids { get; } = new List<(int, KwAnchorSolid)>();
    public List<(int Index, KwBpPiece Piece, KwDef Def, KwAnchorDeck Deck)> Decks { get; } = new List<(int, KwBpPiece, KwDef, KwAnchorDeck)>();
    public List<(int Index, KwBpPiece Piece, KwCabinSpec Spec, KwRigCabin State)> Cabins { get; } = new List<(int, KwBpPiece, KwCabinSpec, KwRigCabin)>();
    public List<(int Index, KwBpPiece Piece, Vector2 Opening)> Hatches { get; } = new List<(int, KwBpPiece, Vector2)>();
    public List<(int Index, KwBpPiece Piece, float Length)> Ladders { get; } = new List<(int, KwBpPiece, float)>();
    /// <summary>Every railing piece, with its own saved text kept so a rewrite can tell whether it
    /// changed anything.</summary>
    public List<(int Index, KwBpPiece Piece, KwRoofRail Spec, string Text)> RoofRails { get; } =
      new List<(int, KwBpPiece, KwRoofRail, string)>();
    /// <summary>Every planking segment with an <c>|open=</c> cut, with its own saved text.</summary>
    public List<(KwBpPiece Piece, string Text)> Cut { get; } = new List<(KwBpPiece, string)>();

    private void Take(int index, KwBpPiece piece)
    {
      string prefab = piece.Prefab;
      string text = KwShipParts.Saved(piece);
      // Through the else-if chain a piece lands in at most one of these lists; the solids test
      // below is separate.
      if (KwHatch.Opening(prefab) is Vector2 opening) Hatches.Add((index, piece, opening));
      else if (prefab == LadderPrefab && KwLadder.TryLength(text, out float length))
        Ladders.Add((index, piece, length));
      else if (KwHouses.IsPart(prefab) && KwCabinSpec.TryParse(text, out var spec))
        Cabins.Add((index, piece, spec, new KwRigCabin(Pose(piece), spec, KwBiomeTiers.Of(piece.Data))));
      else if (prefab == Rail && KwRoofRail.TryParse(text, out var rail)) RoofRails.Add((index, piece, rail, text));
      else if (prefab == Planking && text.Contains("|open=")) Cut.Add((piece, text));
      // Ladders never become solids, so no ladder blocks a drop or another ladder.
      if (prefab != LadderPrefab && KwSeaLadderSolids.Fitting(prefab)) KwSeaLadderSolids.Add(Solids, index, piece, Blueprint);
    }

    /// <summary>
    /// Lays down the walked floors: each deck, once whole and once with the hatch openings cut out of it,
    /// and each planking segment's sole with the gaps the decks (<see cref="KwSole.Decks" />) leave in it.
    /// </summary>
    private void Floors(KwBlueprint blueprint)
    {
      var decks = KwSole.Decks(blueprint);
      var openings = Openings();
      foreach (var (piece, prefab, span) in KwBpHull.Parts(blueprint))
      {
        var pose = Pose(piece);
        if (prefab == "deck")
        {
          var def = span.Def(prefab);
          var back = KwAnchorPose.Back(piece.Rotation);
          // Decks keeps each deck whole, so aim over a hatch still finds its top. Walked has the
          // holes, so a drop passes through a hatch.
          Decks.Add((blueprint.Pieces.IndexOf(piece), piece, def, new KwAnchorDeck(pose, def, new List<Rect>())));
          walked.Add(new KwAnchorDeck(pose, def, KwDeckHoles.Of(p => back * (p - piece.Position), def, openings)));
        }
        else if (prefab == "planking")
        {
          var def = KwSole.Def(span, span.Stations(), 0);
          if (def != null)
            walked.Add(new KwAnchorDeck(pose, def, KwSole.Gaps(piece.Position, piece.Rotation * Vector3.forward, def, decks)));
        }
      }
    }

    private List<(Vector3 Position, Vector3[] Corners)> Openings()
    {
      var list = new List<(Vector3, Vector3[])>();
      foreach (var (_, piece, opening) in Hatches)
      {
        float x = opening.x / 2, z = opening.y / 2;
        var corners = new Vector3[4];
        // Corners run around the opening: (-x,-z), (x,-z), (x,z), (-x,z), with opening.y as the
        // kit y.
        for (int i = 0; i < 4; i++) corners[i] = Out(piece, new Vector3(i == 1 || i == 2 ? x : -x, i >= 2 ? z : -z, 0));
        list.Add((piece.Position, corners));
      }
      return list;
    }

    public static bool IsDeck(KwBpPiece piece) => piece.Prefab == DeckPrefab;

    public static KwAnchorPose Pose(KwBpPiece piece) => new KwAnchorPose(piece.Position, piece.Rotation);
    public static Vector3 Out(KwBpPiece piece, Vector3 kit) => piece.Position + piece.Rotation * KwMesh.ToUnity(kit);
    public static Vector3 In(KwBpPiece piece, Vector3 local) =>
      KwMesh.ToKit(KwAnchorPose.Back(piece.Rotation) * (local - piece.Position));

    /// <summary>The highest walked top - a floor or a cabin's roof - under a point, below `under`, or none
    /// when nothing of the ship stands there.</summary>
    public float? Floor(Vector3 local, float under)
    {
      var kit = KwMesh.ToKit(local);
      float? best = null;
      // The bound is exclusive: a top at or above `under` is ignored.
      foreach (var deck in walked) best = Higher(best, deck.Top(kit.x, kit.y), under);
      foreach (var (_, _, _, cabin) in Cabins) best = Higher(best, cabin.RoofTop(kit), under);
      return best;
    }

    /// <summary>
    /// What stands in the way of a point - a hull's box first, then the fittings' solids
    /// (<see cref="Solids" />), skipping the piece at `leave`.
    /// </summary>
    public KwAnchorSolid? Blocked(Vector3 local, float r, int leave)
    {
      var kit = KwMesh.ToKit(local);
      // Hulls are tested before fittings and are never skipped by `leave`.
      var hull = hulls.Find(h => h.Blocks(kit, r, false));
      if (hull != null) return hull;
      foreach (var (index, solid) in Solids)
        if (index != leave && Near(solid, kit, r) && solid.Blocks(kit, r, false)) return solid;
      return null;
    }

    /// <summary>A bounding-sphere test before the full one; an unbounded solid always passes.</summary>
    private static bool Near(KwAnchorSolid solid, Vector3 kit, float r)
    {
      // An unbounded radius would square to infinity, so it passes directly.
      if (solid.Radius == float.MaxValue) return true;
      return (kit - solid.Middle).sqrMagnitude <= (solid.Radius + r) * (solid.Radius + r);
    }

    /// <summary>Is a point inside any cabin's standing box.</summary>
    public bool InCabin(Vector3 local, float r)
    {
      var kit = KwMesh.ToKit(local);
      return Cabins.Exists(c => c.State.Blocks(kit, r, false));
    }

    private static float? Higher(float? best, float? top, float under)
    {
      if (top == null || top.Value >= under) return best;
      return best == null || top.Value > best.Value ? top : best;
    }

    private static readonly string DeckPrefab = "KW_gen_deck";

    private static readonly string LadderPrefab = "KW_gen_ladder";

    private static readonly string Rail = "KW_gen_rail", Planking = "KW_gen_planking";
  }

  /// <summary>
  /// Which pieces stand in a climber's way as fittings, and their boxes turned into solids.
  /// </summary>
  public static class KwSeaLadderSolids
  {
    private static readonly string[] Hull = { "planking", "deck", "rail" };

    public static bool Fitting(string prefab)
    {
      if (KwHouses.IsPart(prefab)) return false;
      // A prefab without the KW_gen_ prefix maps to "", which is not in Hull, so it counts as a
      // fitting.
      string kit = prefab.StartsWith("KW_gen_", StringComparison.Ordinal) ? prefab.Substring("KW_gen_".Length) : "";
      return Array.IndexOf(Hull, kit) < 0;
    }

    /// <summary>Lands a fitting's boxes as solids at the piece's own index.</summary>
    public static void Add(List<(int Index, KwAnchorSolid Solid)> into, int index, KwBpPiece piece, KwBlueprint ship)
    {
      var solids = new List<KwAnchorSolid>();
      KwAnchorFixtures.Add(solids, piece, KwSeaLadderShip.Pose(piece), ship);
      foreach (var solid in solids) into.Add((index, solid));
    }

    /// <summary>Whether a solid is a hatch's coaming.</summary>
    public static bool Coaming(KwAnchorSolid solid) => solid.What == "a hatch";

    public static string Word(KwAnchorSolid solid)
    {
      if (solid is KwAnchorHull) return "deck end";
      string what = solid.What;
      // Each article is stripped in turn, so "a " and "another " both drop off.
      foreach (var article in Articles) if (what.StartsWith(article, StringComparison.Ordinal)) what = what.Substring(article.Length);
      // An empty or generic name shows as "obstacle".
      return what == "fitting" || what.Length == 0 ? "obstacle" : what;
    }

    private static readonly string[] Articles = { "a ", "an ", "the ", "another " };
  }
}
