using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // Part of a rail's run, and the sides it carries.
  public readonly struct KwRailPiece {
    public KwRailPiece(float from, float to, string sides) {
      From = from;
      To = to;
      Sides = sides;
    }

    public float From { get; }
    public float To { get; }
    public string Sides { get; }
  }

  // Where a rail run is cut short of its span's own ends rather than carried
  // across them, so it gives over the sides a cabin takes at the hull.
  public static class KwRailCut {
    // How close counts as the same point along a run.
    const float Near = 0.05f;

    // The sides a cabin takes at the hull, as seen from the rail's way.
    public static string Taken(KwCabinSpec spec, bool sameWay) {
      var taken = "";
      if (spec.Left.AtHull) taken += sameWay ? "l" : "r";
      // Taken from the other way, the cabin's left becomes the rail's right.
      if (spec.Right.AtHull) taken += sameWay ? "r" : "l";
      return taken;
    }

    // Only a rib-ended span starting at its end and framed alike at both ends
    // is cut between ribs.
    public static bool Cuts(KwSpan span) => span.RibEnded && span.EndFrom == 0f && span.FrameA.Same(span.FrameB);

    public static List<KwRailPiece> Plan(KwSpan span, float lo, float hi, List<float> ribs, string taken) {
      var sides = KwRailText.Sides(span.Rail);
      var left = Less(sides, taken);
      // When nothing is taken the rail is not split, and null tells the caller to leave it as it
      // is.
      if (left == sides) return null;
      float length = span.Length;
      float cut_lo;
      float cut_hi;
      if (!Cuts(span)) { cut_hi = length; cut_lo = 0f; }
      else {
        cut_lo = Below(ribs, lo, length);
        cut_hi = Above(ribs, hi, length);
      }

      // Cuts shorter than 0.1 fall back to the whole span, so no sliver is left.
      if (cut_hi - cut_lo < 0.1f) { cut_hi = length; cut_lo = 0f; }

      var pieces = new List<KwRailPiece>();
      // Pieces shorter than Near are dropped at either end; the middle piece is dropped when every
      // side is taken.
      if (cut_lo > Near) pieces.Add(new KwRailPiece(0f, cut_lo, sides));
      if (left.Length > 0) pieces.Add(new KwRailPiece(cut_lo, cut_hi, left));
      if (cut_hi < length - Near) pieces.Add(new KwRailPiece(cut_hi, length, sides));
      return pieces;
    }

    // The sides that are not taken.
    static string Less(string sides, string taken) {
      var left = "";
      foreach (var c in sides) left += taken.IndexOf(c) < 0 ? c.ToString() : "";
      return left;
    }

    // The last rib at or short of the cut, or the start when there is none.
    static float Below(List<float> ribs, float at, float length) {
      float lo = 0f;
      // Ribs within Near of the span's ends never count, so a cut can't produce a sliver piece
      // there.
      foreach (float x in ribs) if (x > Near && x < length - Near && x <= at + Near) lo = Mathf.Max(lo, x);
      return lo;
    }

    // The first rib at or past the cut, or the end when there is none.
    static float Above(List<float> ribs, float at, float length) {
      float hi = length;
      foreach (float x in ribs) if (x > Near && x < length - Near && x >= at - Near) hi = Mathf.Min(hi, x);
      return hi;
    }

    // Whether a cut rail lies along a cut plank of the same family and frame,
    // within the plank's length.
    public static bool Covers(Vector3 railAt, Vector3 railWay, string railText, Vector3 plankAt, Vector3 plankWay,
      string plankText) {
      KwSpan rail, plank;
      // The runs must point almost exactly the same way: a dot of 0.999 is about 2.6 degrees.
      if (Vector3.Dot(railWay, plankWay) < 0.999f || !KwSpan.TryParse(railText, out rail) ||
          !KwSpan.TryParse(plankText, out plank) || !Cuts(rail) || !Cuts(plank) ||
          rail.Family != plank.Family || !rail.FrameA.Same(plank.FrameA)) return false;
      Vector3 delta = railAt - plankAt;
      float along = Vector3.Dot(delta, plankWay);
      // The rail must sit on the plank's line and start no earlier and end no later than the
      // plank, each within Near.
      return (delta - plankWay * along).magnitude < Near && along > -Near &&
             along + rail.Length < plank.Length + Near;
    }

    // The saved text for one piece: the whole run's text with its sides when
    // it spans the run, otherwise a span of its own at the piece's length.
    public static string Text(string saved, KwSpan span, KwRailPiece piece) {
      float spacing = KwRailText.Spacing(span.Rail);
      if (piece.From <= Near && piece.To >= span.Length - Near)
        return KwRailText.With(saved, spacing, piece.Sides);
      // The new span uses FrameA at both ends, as Cuts only passes spans framed alike at both
      // ends.
      return new KwSpan(span.Family, span.FrameA, span.FrameA, piece.To - piece.From, span.End, span.DeckA,
        span.DeckB, span.Seed) {
        Paint = span.Paint, Rail = KwRailText.Write(spacing, piece.Sides)
      }.ToString();
    }
  }
}
