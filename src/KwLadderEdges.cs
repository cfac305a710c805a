using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside {
  // Where a ladder could be put, found nearest where you aim:
  //  - a deck's two ends, each saying whether it stands in the open or another deck carries on from it,
  //  - a cabin's roof, one run per side of its edge, with what each end of the run is called.
  public static class KwLadderEdges {
    // How near you must be to a deck's end to take it.
    public const float EndReach = 1.5f;
    // How near a point must be to a deck's height for the deck to carry it.
    public const float Carry = 0.35f;
    private const float Past = 0.2f;
    private const float Again = 1f;
    private static Piece measured;
    private static float measuredAt;
    private static readonly string DeckPrefab = "KW_gen_deck";
    private static readonly List<Piece> Found = new List<Piece>();
    private static List<KwLadderEdge> edges = new List<KwLadderEdge>();

    // The edge being aimed at, or null with why saying what can be aimed at instead.
    // Each piece's edges are read again at most once a second.
    public static KwLadderEdge Find(Piece piece, Vector3 aim, out string why) {
      var deck = Utils.GetPrefabName(piece.gameObject) == DeckPrefab;
      // The cache holds one piece. Aiming at another piece, or a second passing, remeasures.
      if (piece != measured || Time.time - measuredAt > Again) {
        var on = piece;
        var now = Time.time;
        var found = deck ? DeckEnds(piece) : RoofEdges(piece);
        KwLadderEdges.measured = on;
        measuredAt = now;
        edges = found;
      }

      return Choose(edges, aim, deck, out why);
    }

    public static KwLadderEdge Choose(List<KwLadderEdge> among, Vector3 aim, bool deck, out string why) {
      why = deck ? "Aim at a deck's end, where it stops over a drop" : "Aim at a hatch, or at the open edge of a deck or a cabin's roof";
      var edge = Nearest(among, aim, deck);
      // A closed end is still chosen as nearest, so the reason names it instead of falling through
      // to another end.
      if (edge != null && !edge.Open) { why = "Another deck carries on from that end"; }
      return edge != null && edge.Open ? edge : null;
    }

    // Drops the cached edges, and the nearby ladders' too.
    public static void Forget() {
      measured = null;
      KwLadderNear.Forget();
    }

    // On a deck an end only counts within reach of it; runs too short for a ladder never count.
    private static KwLadderEdge Nearest(List<KwLadderEdge> among, Vector3 aim, bool deck) {
      KwLadderEdge best = null;
      // A deck's ends beyond 1.5 are never taken; a roof has no limit.
      var nearest = deck ? EndReach : float.MaxValue;
      foreach (var edge in among) {
        var off = edge.Off(aim);
        // Runs shorter than 0.54 are skipped, even when they lie nearest.
        if (off >= nearest || edge.Length < 0.54f) { continue; }
        nearest = off;
        best = edge;
      }

      return best;
    }

    // The two ends of the deck, from one hull side to the other, in the deck piece's own kit frame, with
    // the way out of each end.
    public static List<(Vector3 From, Vector3 To, Vector3 Normal)> Ends(KwDef deck) {
      var height = KwMesh.DeckHeight(deck);
      var stations = KwShapes.DeckEdge(deck.Stations, height, KwShapes.InsideWidth);
      var ends = new List<(Vector3, Vector3, Vector3)>();
      if (stations.Count < 2) { return ends; }
      // -1 sends the first station's end aft and +1 the last one's forward, along kit x.
      foreach (var station in new[] { (stations[0], -1f), (stations[stations.Count - 1], 1f) }) {
        var hull = station.Item1;
        var send = station.Item2;
        // Each end runs between mirrored hull points, -y to +y, raised to the deck's height at
        // that station.
        ends.Add((new Vector3(hull.x, -hull.y, height(hull.x)), new Vector3(hull.x, hull.y, height(hull.x)),
                  new Vector3(send, 0, 0)));
      }

      return ends;
    }

    // Whether a deck reaches over a point, at the height the deck was built to.
    public static bool Carries(KwDef deck, Vector3 kit) {
      var stations = KwShapes.DeckEdge(deck.Stations, KwMesh.DeckHeight(deck), KwShapes.InsideWidth);
      // Points more than 0.05 past either end station never count.
      if (stations.Count < 2 || kit.x < stations[0].x - 0.05f || kit.x > stations[stations.Count - 1].x + 0.05f) { return false; }
      return Mathf.Abs(kit.z - KwMesh.DeckHeight(deck)(kit.x)) < Carry;
    }

    // Both ends of a deck.
    private static List<KwLadderEdge> DeckEnds(Piece deck) {
      var edges = new List<KwLadderEdge>();
      var def = DeckDef(deck);
      var me = deck.transform;
      foreach (var end in def != null ? Ends(def) : new List<(Vector3, Vector3, Vector3)>()) {
        var to = end.Item1;
        var from = end.Item2;
        var send = end.Item3;
        var way = Flat(me.TransformDirection(KwMesh.ToUnity(send))).normalized;
        var start = me.TransformPoint(KwMesh.ToUnity(to));
        var finish = me.TransformPoint(KwMesh.ToUnity(from));
        // The end is probed 0.2 beyond its middle; another deck there closes it.
        var out0 = !Carried(deck, (start + finish) / 2 + way * Past);
        edges.Add(new KwLadderEdge(new List<Vector3> { start, finish }, new List<Vector3> { way }, deck, out0, "hull side", "hull side"));
      }

      return edges;
    }

    // Whether any other deck carries over a point beyond an end of this one.
    private static bool Carried(Piece deck, Vector3 point) {
      Found.Clear();
      // The search radius is 6 (four times EndReach) so long neighbouring decks are still found by
      // their pieces.
      Piece.GetAllPiecesInRadius(point, EndReach * 4, Found);
      var carried = Found.Exists(other =>
        other != null && other != deck && Utils.GetPrefabName(other.gameObject) == DeckPrefab && DeckDef(other) is KwDef def
        && Carries(def, KwMesh.ToKit(other.transform.InverseTransformPoint(point))));
      Found.Clear();
      return carried;
    }

    private static KwDef DeckDef(Piece deck) {
      var zdo = deck.m_nview != null && deck.m_nview.IsValid() ? deck.m_nview.GetZDO() : null;
      return zdo != null && KwSpan.TryParse(zdo.GetString("kw_span", ""), out var span)
               ? KwSpanEnds.Live(span, deck.transform).Def("deck")
               : null;
    }

    // The runs of a cabin's roof, or none where the piece has no roof.
    private static List<KwLadderEdge> RoofEdges(Piece cabin) {
      return KwCabinRoofs.Roof(cabin, out var top, out var roof) && roof != null && KwCabinRoofs.Spec(cabin, out var spec) ? RoofRuns(roof, top, spec, cabin) : new List<KwLadderEdge>();
    }

    // Each run of a cabin's roof, one run per side, made of the roof edges that lie along that side.
    public static List<KwLadderEdge> RoofRuns(List<KwRoofEdge> roof, float top, KwCabinSpec spec, Piece piece, int part = -1) {
      var edges = new List<KwLadderEdge>();
      {
      var run = 0;
      // Roof edges must be ordered so each side's edges come together. A side that shows up twice
      // gives two runs.
      while (run < roof.Count) {
        // Every point is set to the roof top height, so a run is level even when the edges are
        // not.
        var points = new List<Vector3> { Level(roof[run].A, top) };
        var outs = new List<Vector3>();
        var next = run;
        while (next < roof.Count && roof[next].Side == roof[run].Side) {
          points.Add(Level(roof[next].B, top));
          outs.Add(Flat(roof[next].Outward).normalized);
          next++;
        }
        var side = roof[run].Side;
        var names = Named(spec, side);
        var start = names.Item1;
        var end = names.Item2;
        // Roof runs are always marked open; their ends are only named.
        edges.Add(new KwLadderEdge(points, outs, piece, true, start, end, part));
        run = next;
      }
      }

      return edges;
    }

    // What the two ends of a roof run are called: a hull side, or a corner.
    private static (string, string) Named(KwCabinSpec spec, string side) {
      switch (side) {
        case "aft": return (OfSide(spec.Right), OfSide(spec.Left));
        case "fore": return (OfSide(spec.Left), OfSide(spec.Right));
        case "port": return (OfEnd(spec, spec.Back), OfEnd(spec, spec.Front));
        default: return (OfEnd(spec, spec.Front), OfEnd(spec, spec.Back));
      }
    }

    private static string OfSide(KwCabinSide side) { return side.AtHull ? "hull side" : "corner"; }

    private static string OfEnd(KwCabinSpec spec, KwCabinEnd end) {
      // Only an end at hull 1 whose outline is closed is called a hull side.
      return end.Hull == 1 && KwCabinOutline.Closed(spec, end) ? "hull side" : "corner";
    }

    private static Vector3 Level(Vector3 v, float y) { return new Vector3(v.x, y, v.z); }
    public static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0, v.z); }
  }
}
