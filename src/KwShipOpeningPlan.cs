namespace Broadside;

using System.Collections.Generic;
using UnityEngine;

/// <summary> The openings a ship is built with, each with the number its seat's
/// toggle hangs under, and the bands through which they let water in. </summary>
public sealed class KwShipOpeningPlan
{
  /// <summary>
  /// Given to openings that flood and lie lower than 0.2 m above the waterline.
  /// </summary>
  public const string Below = "Below the waterline: shut it at sea";
  /// <summary> How far above the waterline an opening still counts as below it,
  /// in metres. </summary>
  public const float Margin = 0.2f;
  /// <summary>
  /// Openings that flood and lie lower than 1 m above the waterline get bands, a wider reach than
  /// the note's margin.
  /// </summary>
  public const float Reach = 1f;
  /// <summary>
  /// At most 48 bands leak at once; since bands are sorted lowest first, the highest are the ones
  /// dropped.
  /// </summary>
  public const int Most = 48;

  private readonly float waterline;
  private readonly KwKeelLines keels;
  private readonly List<(KwHullHole Band, int Seat)> bands = new();

  private KwShipOpeningPlan(float waterline, KwKeelLines keels)
  {
    this.waterline = waterline; this.keels = keels;
  }

  public List<KwShipOpening> Openings { get; } = new();
  /// <summary> Each leaf found on an opening, with the piece it is in, the number
  /// its toggle hangs under and the hint the hover gives ("" above the waterline). </summary>
  public List<(int Piece, KwLeafPlan Leaf, int Number, string Hint)> Leaves { get; } = new();
  /// <summary>
  /// Count of toggled openings, and the length of the states array.
  /// </summary>
  public int Covered { get; private set; }

  /// <summary> The bands of the openings, lowest first, each with the number of
  /// the opening it belongs to. </summary>
  public IReadOnlyList<(KwHullHole Band, int Seat)> Bands => bands;

  public static KwShipOpeningPlan Of(KwBlueprint blueprint, float waterline,
    KwShipOpeningCache cache = null)
  {
    KwShipOpeningPlan plan = new KwShipOpeningPlan(waterline, KwKeelLines.Of(blueprint));
    for (int index = 0; index < blueprint.Pieces.Count; index++)
    {
      KwBpPiece piece = blueprint.Pieces[index];
      foreach (KwShipOpeningFit fit in cache != null
        ? cache.Of(piece, plan.keels, waterline)
        : KwShipOpeningFit.Of(piece, plan.keels, waterline))
        plan.Opening(index, fit);
    }
    // Lowest first, so the cap in Leaks keeps the deepest bands.
    plan.bands.Sort((a, b) => a.Band.Place.y.CompareTo(b.Band.Place.y));
    return plan;
  }

  /// <summary> The states of an old plan carried over to a new one by their
  /// numbers; numbers without a match come shut. </summary>
  public static int[] States(KwShipOpeningPlan was, int[] states, KwShipOpeningPlan now)
  {
    // New numbers with no match stay 0, which is shut.
    int[] o = new int[now.Covered];
    foreach (KeyValuePair<int, int> pair in Renumber(was, now))
      if (pair.Key < states.Length && pair.Value < o.Length) o[pair.Value] = states[pair.Key];
    return o;
  }

  /// <summary> Old number to new for each numbered opening found in both plans,
  /// matched by piece, opening id and wall. </summary>
  public static Dictionary<int, int> Renumber(KwShipOpeningPlan was, KwShipOpeningPlan now)
  {
    Dictionary<(int, int, string), int> seats = new();
    foreach (KwShipOpening seat in now.Openings)
      if (seat.Number >= 0) seats[(seat.Piece, seat.Opening.Id, seat.Opening.Wall)] = seat.Number;
    Dictionary<int, int> map = new();
    foreach (KwShipOpening seat in was.Openings)
      if (seat.Number >= 0 && seats.TryGetValue((seat.Piece, seat.Opening.Id, seat.Opening.Wall), out int number))
        map[seat.Number] = number;
    return map;
  }

  /// <summary> The bands that let water in under these states: those without a
  /// toggle and those whose opening is open, at most <see cref="Most"/>. </summary>
  public void Leaks(int[] states, List<KwHullHole> into)
  {
    into.Clear();
    for (int i = 0; i < bands.Count && into.Count < Most; i++)
      if (bands[i].Seat < 0 || bands[i].Seat < states.Length && states[bands[i].Seat] != 0)
        into.Add(bands[i].Band);
  }

  private void Opening(int index, KwShipOpeningFit fit)
  {
    KwOpening o = fit.Opening;
    // Numbers are given in piece order, so rebuilding the same blueprint gives the same numbers.
    int number = o.Covered ? Covered++ : -1;
    string note = fit.Floods && fit.Lowest < waterline + Margin ? Below : "";
    Openings.Add(new KwShipOpening(index, o, number, fit.Lowest, fit.Floods, note));
    foreach (KwLeafPlan leaf in fit.Leaves)
      Leaves.Add((index, leaf, number, note));
    foreach (KwHullHole hole in fit.Bands) bands.Add((hole, number));
  }

  public static Vector3 Ship(KwBpPiece piece, Vector3 kit)
    => piece.Position + piece.Rotation * KwMesh.ToUnity(kit);
}
