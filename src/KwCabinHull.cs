using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside {
  /// Reads the run of hull pieces a cabin could stand over, from planking and
  /// keel decking already built along a deck's keel line.
  public static class KwCabinHull {
    /// How far the read looks for the hull, and how close off the keel line a
    /// piece sits to count as part of the same hull.
    private const float Reach = 60f;
    /// <summary>
    /// Level is also the most two deck sections' heights may differ and still count as one deck.
    /// </summary>
    private const float Level = 0.3f;
    /// How much a deck's two ends may differ in height and still be one
    /// level deck to build the cabin on.
    private const float Slope = 0.15f;
    /// How far apart two deck sections may be and still touch.
    private const float Gap = 0.05f;
    /// <summary>
    /// Ends within 0.3 m of the first or last section count as the hull's ends.
    /// </summary>
    private const float AtEnd = 0.3f;

    private static readonly string Deck = "KW_gen_deck";
    private static readonly string Planking = "KW_gen_planking";

    /// The keel line at the deck selected: every planking and keel-decking
    /// piece on it, with the sections along the keel, or why there isn't
    /// one, for the note when the player clicks there.
    public static KwCabinSite Site(Piece deck, out string why) {
      var origin = deck.transform.position;
      // The keel direction is flattened, so a tilted deck piece still gives a level keel line.
      var forward = Level0(deck.transform.forward);
      var near = new List<Piece>();
      Piece.GetAllPiecesInRadius(origin, Reach, near);
      var decks = new List<KwDeckRun>();
      var sections = new List<(float At, Vector2[] Half, bool Flat)>();
      // The sections are gathered from every piece in reach and sorted along the keel, so the
      // order pieces are found in does not matter.
      foreach (var piece in near) Read(piece, origin, forward, decks, sections);
      sections.Sort((a, b) => a.At.CompareTo(b.At));
      why = "No planking along this deck's keel line to build a cabin in";
      if (sections.Count < 2 ||
          !decks.Exists(d => d.Piece == deck)) return null;
      // The midpoint of the sections is handed on to decide which end is the bow.
      var way = (sections[0].At + sections[sections.Count - 1].At) / 2f;
      return new KwCabinSite(origin, forward, decks, sections,
                             KwCabinBow.Way(near, origin, forward, way));
    }

    /// The direction along the keel, level.
    private static Vector3 Level0(Vector3 way) {
      return new Vector3(way.x, 0f, way.z).normalized;
    }

    /// One piece's reading into the decks or the sections, when it is
    /// planking or keel decking lying along the keel line.
    private static void Read(Piece piece, Vector3 origin, Vector3 forward,
                             List<KwDeckRun> decks,
                             List<(float At, Vector2[] Half, bool Flat)> sections) {
      var prefab = piece != null ? Utils.GetPrefabName(piece.gameObject) : "";
      // Only deck and planking prefabs are read; a null piece gets an empty name and so matches
      // neither.
      var keel = prefab == Deck || prefab == Planking ? piece.m_nview : null;
      var work = keel != null && keel.IsValid() &&
                 InLine(origin, forward, piece.transform.position,
                        piece.transform.forward)
                   ? keel.GetZDO() : null;
      // Only a piece with a readable span counts.
      if (work == null || !KwSpan.TryParse(work.GetString("kw_span", ""), out var span))
        return;
      var frame = piece.transform;
      // Read at the seat the piece stands on.
      span = KwSeatAt.World(frame).Seated(span);
      var start = Vector3.Dot(frame.position - origin, forward);
      // The sign flips the span's own length and stations when the piece faces back along the
      // keel.
      var sign = Mathf.Sign(Vector3.Dot(forward, frame.forward));
      var lift = frame.position.y - origin.y;
      if (prefab == Deck) decks.Add(DeckRun(piece, span, start, sign, lift));
      else Sections(span, start, sign, lift, sections);
    }

    /// True when a piece with the given origin and long axis lies along the
    /// keel line through the origin-and-`forward` pair: on it, near its
    /// height, and not across it.
    public static bool InLine(Vector3 origin, Vector3 forward, Vector3 position,
                              Vector3 way) {
      var along = position - origin;
      var transverse = along - forward * Vector3.Dot(along, forward);
      // The 0.98 dot product allows only a few degrees between the piece's axis and the keel, in
      // either direction.
      return Mathf.Abs(Vector3.Dot(forward, way)) > 0.98f &&
             new Vector2(transverse.x, transverse.z).magnitude < Level &&
             Mathf.Abs(along.y) < 1f;
    }

    /// A keel-decking piece's run along the keel, with its height at each
    /// end.
    private static KwDeckRun DeckRun(Piece piece, KwSpan span, float start, float sign,
                                     float lift) {
      var level = span.Seat?.Level ?? 0f;
      var end = start + sign * span.Length;
      // Deck heights are offset by the piece's height over the clicked deck, so all of them share
      // one reference.
      var lo = KwSpan.Deck(span.DeckA, span.FrameA, level) + lift;
      var hi = KwSpan.Deck(span.DeckB, span.FrameB, level) + lift;
      return new KwDeckRun(piece, Mathf.Min(start, end), Mathf.Max(start, end),
                           Mathf.Min(lo, hi), Mathf.Max(lo, hi));
    }

    /// A planking piece's stations along the keel, one per station of its
    /// span, raised to the piece's height, with whether its ends are flat.
    private static void Sections(KwSpan span, float start, float sign, float lift,
                                 List<(float At, Vector2[] Half, bool Flat)> sections) {
      var def = span.Def("planking");
      for (var s = 0; s < def.Stations.Count; s++) {
        var station = def.Stations[s];
        var flat = s == def.Stations.Count - 1 && def.FlatFore ||
                   s == 0 && def.FlatAft;
        sections.Add((start + sign * station.X,
                      Array.ConvertAll(station.Half, p => p + new Vector2(0f, lift)),
                      flat));
      }
    }

    /// The cabin over the part of the run between two deck sections the
    /// player pointed to.
    public static KwCabinRange Range(KwCabinSite site, Piece first, Piece last,
                                     float way, out string why) {
      var from = site.Find(first);
      var to = site.Find(last);
      why = "That deck section is not on the first one's keel line";
      return from.HasValue && to.HasValue
               ? Between(site, from.Value, to.Value, way, out why)
               : null;
    }

    /// The cabin over the part of the run between two deck sections on it.
    public static KwCabinRange Between(KwCabinSite site, KwDeckRun a, KwDeckRun c,
                                       float way, out string why) {
      why = "Those deck sections are on different decks; a cabin stands on one deck";
      // The two ends must stand within Level of each other, or they are taken to be on different
      // decks.
      if (Mathf.Abs(a.Middle - c.Middle) > Level) return null;
      var from = Mathf.Min(a.From, c.From);
      var to = Mathf.Max(a.To, c.To);
      var level = a.Middle;
      var under = site.Decks.FindAll(d =>
        Mathf.Abs(d.Middle - level) <= Level && d.To > from + Gap && d.From < to - Gap);
      // Covered gives null when the decks pass, so an empty why here means the cabin can be made.
      why = Covered(under, from, to) ?? "";
      return why.Length > 0 ? null : Make(site, from, to,
                                          under.Min(d => d.Low), way);
    }

    /// The pieces covering the whole run, side by side: what counts as one
    /// deck. Pieces with a gap between them, or level differing by too much,
    /// do not make a cabin's floor.
    private static string Covered(List<KwDeckRun> under, float from, float to) {
      under.Sort((a, b) => a.From.CompareTo(b.From));
      var reach = from;
      foreach (var d in under) {
        // Sorted by start, the first gap wider than Gap ends the sweep, and a run not reached by
        // then fails the coverage check.
        if (d.From > reach + Gap) break;
        reach = Mathf.Max(reach, d.To);
      }
      if (reach < to - Gap)
        return "The deck sections between them do not make one deck: there is a gap";
      var high = under.Max(d => d.High);
      var low = under.Min(d => d.Low);
      return high - low > Slope
               ? "Those deck sections are not level; a cabin needs a level deck"
               : null;
    }

    /// The range built over, in the frame the cabin spans it from: `way` is
    /// `1f` where the run is walked forward along the keel and `-1f` where it
    /// is walked back.
    private static KwCabinRange Make(KwCabinSite site, float from, float to,
                                     float floor, float way) {
      var stations = Stations(site.Sections, from, to, way);
      var aft = EndAt(site.Sections, from);
      var fore = EndAt(site.Sections, to);
      // The cabin's origin is the end it is walked from, kept at the clicked deck's height and not
      // the floor's.
      var foot = site.Origin + site.Forward * (way > 0f ? from : to);
      var spec = new KwCabinRange(new Vector3(foot.x, site.Origin.y, foot.z),
                                  site.Forward * way, stations, floor, floor,
                                  way > 0f ? aft : fore, way > 0f ? fore : aft,
                                  0f, 0f);
      return spec;
    }

    /// How an end of the run closes: 0 away from the hull's ends, 1 at a
    /// tapered end of the hull, 2 at a flat one.
    private static int EndAt(List<(float At, Vector2[] Half, bool Flat)> sections,
                             float along) {
      var first = sections[0];
      var last = sections[sections.Count - 1];
      if (Mathf.Abs(along - first.At) < AtEnd) return first.Flat ? 2 : 1;
      if (Mathf.Abs(along - last.At) < AtEnd) return last.Flat ? 2 : 1;
      return 0;
    }

    /// The run's stations, zeroed to the end it is walked from: the hull's
    /// section at either end, and a station at each section between inside
    /// the run.
    private static List<Station> Stations(
      List<(float At, Vector2[] Half, bool Flat)> sections, float from, float to,
      float way) {
      var length = to - from;
      var stations = new List<Station> {
        new Station(0f, At(sections, way > 0f ? from : to))
      };
      var along = sections.ConvertAll(
        s => (At: way > 0f ? s.At - from : to - s.At, s.Half));
      along.Sort((a, b) => a.At.CompareTo(b.At));
      foreach (var (at, half) in along) {
        // Sections within 0.01 m of either end, or of the previous station, are skipped so no two
        // stations share a place.
        if (at <= 0.01f || at >= length - 0.01f) continue;
        if (at - stations[stations.Count - 1].X <= 0.01f) continue;
        stations.Add(new Station(at, half));
      }
      stations.Add(new Station(length, At(sections, way > 0f ? to : from)));
      return stations;
    }

    /// The section at a point along the keel: blended between the two
    /// sections bounding it, or the nearer of them where they cannot be
    /// blended; past either end, the end's own.
    private static Vector2[] At(
      List<(float At, Vector2[] Half, bool Flat)> sections, float along) {
      var beyond = sections.FindIndex(s => s.At >= along);
      // FindIndex gives -1 past the last section, which picks the last; a point at or before the
      // first picks the first.
      if (beyond <= 0) return sections[beyond == 0 ? 0 : sections.Count - 1].Half;
      var under = sections[beyond - 1];
      var over = sections[beyond];
      var gap = over.At - under.At;
      // Sections with different point counts, or at the same place, cannot be blended, so the
      // nearer one is used whole.
      return gap < 0.0001f || under.Half.Length != over.Half.Length
               ? along - under.At < over.At - along ? under.Half : over.Half
               : KwJoints.Blend(under.Half, over.Half, (along - under.At) / gap);
    }

    /// The hull a cabin raised on an existing cabin's roof is read from: the
    /// cabin under it, walked along its own span with its own inside shape.
    /// Null when the piece is not a cabin's roof.
    public static KwCabinRange OnRoof(Piece roof, out string why) {
      why = "This cabin cannot be read to build on";
      return KwCabinRoofs.Spec(roof, out var under)
               ? Over(under, roof.transform.position, roof.transform.forward)
               : null;
    }

    /// A cabin over a cabin under it, in that cabin's own frame: its hull
    /// stations are its own open inside, its section one its roof stands on.
    /// The transoms are whatever the cabin under it closes itself with.
    public static KwCabinRange Over(KwCabinSpec under, Vector3 position,
                                    Vector3 forward) => new KwCabinRange(
      position + forward * under.X0,
      forward,
      KwCabinOutline.Inside(under).ConvertAll(s => new Station(s.X - under.X0, s.Half)),
      under.Top,
      under.Ref,
      KwCabinOutline.Closed(under, under.Back) ? under.Back.Hull : 0,
      KwCabinOutline.Closed(under, under.Front) ? under.Front.Hull : 0,
      under.Left.Total,
      under.Right.Total);
  }
}
