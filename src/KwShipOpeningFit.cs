namespace Broadside;

using System.Collections.Generic;
using UnityEngine;

/// <summary> One opening fitted against the waterline: its lowest point,
/// whether it floods, the leaves it carries and the bands through which it
/// lets water in. </summary>
public sealed class KwShipOpeningFit
{
  private KwShipOpeningFit(KwOpening opening, float lowest, bool floods)
  { Opening = opening; Lowest = lowest; Floods = floods; }

  public KwOpening Opening { get; }
  public float Lowest { get; }
  public bool Floods { get; }

  /// <summary> The openings of a generated planking or house piece, each fitted
  /// against the waterline; empty for anything else. </summary>
  public static List<KwShipOpeningFit> Of(KwBpPiece piece, KwKeelLines keels, float waterline)
  {
    List<KwShipOpeningFit> fits = new List<KwShipOpeningFit>();
    // Only generated pieces are looked at; planking and house kinds are the only ones with
    // openings.
    if (!piece.Prefab.StartsWith("KW_gen_")) return fits;
    string kind = piece.Prefab.Substring("KW_gen_".Length);
    if (kind != "planking" && !KwHouses.Owns(kind)) return fits;
    KwSeatAt heading = new KwSeatAt(keels, piece.Position, piece.Rotation * Vector3.forward);
    foreach (KwOpeningWall wall in KwOpeningSurfaces.Of(kind, KwShipParts.Saved(piece), heading))
      foreach (KwOpening opening in wall.Openings)
        fits.Add(Fitted(piece, wall.Surface, opening, waterline));
    return fits;
  }

  private static KwShipOpeningFit Fitted(KwBpPiece piece, KwOpeningSurface surface,
    KwOpening o, float waterline)
  {
    KwShipOpeningFit fit = new KwShipOpeningFit(o, LowestOf(piece, surface, o),
      surface is KwPlankSurface);
    fit.Leaves.AddRange(KwOpeningLeaves.For(surface, o));
    if (fit.Floods && fit.Lowest < waterline + KwShipOpeningPlan.Reach)
      fit.Band(piece, surface, waterline);
    return fit;
  }

  /// <summary> The bands of the opening that reach below waterline + Reach, as
  /// hull holes with the radius of a circle of the band's area. </summary>
  private void Band(KwBpPiece piece, KwOpeningSurface surface, float waterline)
  {
    foreach ((Vector2 centre, float area, float trim) in KwOpeningBands.Of(Opening))
    {
      // Skipped where the band's trim stands at or above the reach.
      if (KwShipOpeningPlan.Ship(piece, surface.Point(centre.x, trim, 0f)).y >= waterline + KwShipOpeningPlan.Reach) continue;
      Vector3 ship = KwShipOpeningPlan.Ship(piece, surface.Point(centre.x, centre.y, 0f));
      Vector3 outward = piece.Rotation * KwMesh.ToUnity(surface.Out(centre.x, centre.y));
      // Radius of a circle of equal area: an area of 3.14 gives a radius of 1.
      Bands.Add(new KwHullHole(-1, ship, outward, Mathf.Sqrt(area / Mathf.PI)));
    }
  }

  public List<KwLeafPlan> Leaves { get; } = new List<KwLeafPlan>();
  public List<KwHullHole> Bands { get; } = new List<KwHullHole>();

  /// <summary> The lowest point of an opening once it is in the ship. </summary>
  private static float LowestOf(KwBpPiece piece, KwOpeningSurface surface, KwOpening o)
  {
    // An empty outline leaves float.MaxValue, which counts as never below any waterline.
    float lowest = float.MaxValue;
    foreach (Vector2 p in o.Outline(0f))
      lowest = Mathf.Min(lowest, KwShipOpeningPlan.Ship(piece, surface.Point(p.x, p.y, 0f)).y);
    return lowest;
  }
}
