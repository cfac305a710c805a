using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// <summary>Finding the railing a click is over: where several railings are in reach,
  /// the one the click lies furthest inside along its length is the one meant - never
  /// the nearer centre.</summary>
  public static class KwRailOver
  {
    /// <summary>How far around a click railings are looked for.</summary>
    private const float Reach = 30f;

    /// <summary>How far in along a railing a click must be for it to count on a hull
    /// piece where that railing is the only one found.</summary>
    private const float Inside = 0.25f;

    /// <summary>How far past the railing's own end a click may land and still be this
    /// railing's.</summary>
    private const float Past = 0.3f;

    /// <summary>How far out past the deck's edge a click may land and still be this
    /// railing's.</summary>
    private const float Wide = 0.75f;

    /// <summary>
    /// Only a hull rib, keel end or planking click may pick a railing; any other piece yields none.
    /// </summary>
    public static Piece At(KwClick click)
    {
      bool hull = KwTools.IsRib(click.Piece) || KwKeelEnds.Of(click.Piece) != null;
      if (!hull && Utils.GetPrefabName(click.Piece.gameObject) != "KW_gen_planking") return null;
      List<(Piece rail, float depth)> at = Over(click.Point);
      if (at.Count == 0) return null;
      // Deepest first: the railing whose ends the click lies furthest inside wins.
      at.Sort((a, b) => b.depth.CompareTo(a.depth));
      // On a hull piece, a single railing found barely inside its end is taken to mean the hull,
      // not the rail.
      if (at[0].depth <= Inside && hull && at.Count == 1) return null;
      return at[0].rail;
    }

    /// <summary>
    /// Shared search buffer, cleared before and after use, so Over must not be re-entered.
    /// </summary>
    private static readonly List<Piece> Found = new List<Piece>();
    private static readonly string RailPrefab = "KW_gen_rail";

    private static List<(Piece rail, float depth)> Over(Vector3 point)
    {
      List<(Piece rail, float depth)> found = new List<(Piece, float)>();
      Found.Clear();
      Piece.GetAllPiecesInRadius(point, Reach, Found);
      foreach (Piece p in Found)
      {
        if (p == null || Utils.GetPrefabName(p.gameObject) != RailPrefab) continue;
        // A railing whose saved span cannot be read is left out rather than failing the search.
        if (Depth(p, point) is float depth) found.Add((p, depth));
      }
      Found.Clear();
      return found;
    }

    /// <summary>How far a point is over a railing - and whether it is over this one at
    /// all.</summary>
    public static float? Depth(Piece rail, Vector3 point)
    {
      ZDO zdo = rail.m_nview != null && rail.m_nview.IsValid() ? rail.m_nview.GetZDO() : null;
      if (zdo == null || !KwSpan.TryParse(zdo.GetString("kw_span", ""), out KwSpan span)) return null;
      List<Station> stations = KwSpanEnds.Live(span, rail.transform).Def("rail").Stations;
      // The click is brought into the railing's local frame, then into kit axes, before judging.
      Vector3 kit = KwMesh.ToKit(Quaternion.Inverse(rail.transform.rotation) * (point - rail.transform.position));
      return Depth(stations, KwRailText.Sides(span.Rail), kit);
    }

    /// <summary>The judgement in kit: how far along the railing the point is, or none
    /// where it lies off the railing's ends, on a side without rail, or too far out past
    /// the deck's edge.</summary>
    public static float? Depth(List<Station> stations, string sides, Vector3 kit)
    {
      if (stations.Count < 2) return null;
      float first = stations[0].X, last = stations[stations.Count - 1].X;
      // Distance inside the nearer end: positive inside, negative past it, down to -Past.
      float out_ = Mathf.Min(kit.x - first, last - kit.x);
      // A click at y exactly 0 counts as portside.
      if (out_ < -Past || !KwRailText.Has(sides, kit.y >= 0f ? 1f : -1f)) return null;
      float edge = KwRailing.EdgeAt(stations, Mathf.Clamp(kit.x, first, last)).x;
      // Compared against the edge's half-width, so y is judged by its size, on either side.
      if (Mathf.Abs(kit.y) > edge + Wide) return null;
      return out_;
    }
  }
}
